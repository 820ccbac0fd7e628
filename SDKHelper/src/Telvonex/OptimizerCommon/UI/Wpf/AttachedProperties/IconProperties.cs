/*
 * Lets a WPF element choose an icon either through the Icon enum or by setting a PathGeometry
 * directly. Setting Icon fires OnIconChanged, which builds a resource key named after the enum
 * member plus "Path", looks that key up in a freshly initialized icon resource dictionary and
 * writes the geometry into IconPath. GetIconPath also favours the enum whenever it is not None.
 * IconSize is independent of both and defaults to 18.
 */
using System.Windows;
using System.Windows.Media;

namespace Telvonex.OptimizerCommon.UI.Wpf.AttachedProperties;

public static class IconProperties
{
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.RegisterAttached("IconSize", typeof(int), typeof(IconProperties),
            new FrameworkPropertyMetadata(18));

    public static readonly DependencyProperty IconPathProperty =
        DependencyProperty.RegisterAttached("IconPath", typeof(PathGeometry), typeof(IconProperties),
            new PropertyMetadata());

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(Icons), typeof(IconProperties),
            new FrameworkPropertyMetadata
            {
                DefaultValue = Icons.None,
                PropertyChangedCallback = OnIconChanged,
            });

    public static int GetIconSize(DependencyObject obj) => (int)obj.GetValue(IconSizeProperty);

    public static void SetIconSize(DependencyObject obj, int value) => obj.SetValue(IconSizeProperty, value);

    public static PathGeometry GetIconPath(DependencyObject obj)
    {
        // Whenever Icon is set, the enum-derived geometry wins over any IconPath set directly, and
        // the lookup runs again on every call.
        if ((Icons)obj.GetValue(IconProperty) != Icons.None)
        {
            return GetPathFromEnum(GetIcon(obj));
        }

        return (PathGeometry)obj.GetValue(IconPathProperty);
    }

    public static void SetIconPath(DependencyObject obj, PathGeometry value) => obj.SetValue(IconPathProperty, value);

    public static Icons GetIcon(DependencyObject obj) => (Icons)obj.GetValue(IconProperty);

    public static void SetIcon(DependencyObject obj, Icons value) => obj.SetValue(IconProperty, value);

    private static PathGeometry GetPathFromEnum(Icons icon)
    {
        var iconString = $"{icon}Path";
        // A new dictionary is built and initialized on each lookup, so nothing is cached between
        // calls.
        var placeholder = new ResourceDictionaries.Icons();

        placeholder.InitializeComponent();

        if (placeholder.Contains(iconString))
        {
            // A missing key, or a key whose value is not a PathGeometry, yields an empty geometry
            // rather than null.
            return placeholder[iconString] as PathGeometry ?? new PathGeometry();
        }

        return new PathGeometry();
    }

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Storing the result in IconPath lets bindings on IconPath update. Resetting to None
        // stores whatever the lookup finds for the "NonePath" key.
        d.SetValue(IconPathProperty, GetPathFromEnum((Icons)e.NewValue));
    }
}
