/*
 * Declares three attached properties that XAML can set on any element and that styles or templates
 * can read: a primary flag, an icon size and an icon geometry. Each is a registered static field
 * with the static Get/Set pair that WPF needs to resolve the attached-property syntax in XAML.
 */
using System.Windows;
using System.Windows.Media;

namespace DeviceAssistant.UI.Util
{
    internal static class IconButton
    {
        public static readonly DependencyProperty IsPrimaryProperty =
            DependencyProperty.RegisterAttached("IsPrimary", typeof(bool), typeof(IconButton), new PropertyMetadata(false));

        public static bool GetIsPrimary(DependencyObject obj) => (bool)obj.GetValue(IsPrimaryProperty);
        public static void SetIsPrimary(DependencyObject obj, bool value) => obj.SetValue(IsPrimaryProperty, value);

        /// <summary>
        /// Elements that never set it read 18. GetIconSize casts to int, so any value set must be
        /// an int.
        /// </summary>
        public static readonly DependencyProperty IconSizeProperty =
            DependencyProperty.RegisterAttached("IconSize", typeof(int), typeof(IconButton), new FrameworkPropertyMetadata(18));

        public static int GetIconSize(DependencyObject obj) => (int)obj.GetValue(IconSizeProperty);
        public static void SetIconSize(DependencyObject obj, int value) => obj.SetValue(IconSizeProperty, value);

        /// <summary>
        /// Registered without a default, so GetIconPath returns null until a geometry is set.
        /// </summary>
        public static readonly DependencyProperty IconPathProperty =
            DependencyProperty.RegisterAttached("IconPath", typeof(PathGeometry), typeof(IconButton), new PropertyMetadata());

        public static PathGeometry GetIconPath(DependencyObject obj) => (PathGeometry)obj.GetValue(IconPathProperty);
        public static void SetIconPath(DependencyObject obj, PathGeometry value) => obj.SetValue(IconPathProperty, value);
    }
}
