/*
 * Clears keyboard focus from a TextBox when the mouse is pressed anywhere inside an element that
 * has ClearFocusOnClick set to true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MultiDeviceConfiguration.UI.Behaviors
{
    public static class FocusBehavior
    {
        public static readonly DependencyProperty ClearFocusOnClickProperty =
            DependencyProperty.RegisterAttached(
                "ClearFocusOnClick",
                typeof(bool),
                typeof(FocusBehavior),
                new PropertyMetadata(false, OnClearFocusOnClickChanged));

        public static bool GetClearFocusOnClick(DependencyObject obj)
        {
            return (bool)obj.GetValue(ClearFocusOnClickProperty);
        }

        public static void SetClearFocusOnClick(DependencyObject obj, bool value)
        {
            obj.SetValue(ClearFocusOnClickProperty, value);
        }

        private static void OnClearFocusOnClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
                return;

            if ((bool)e.NewValue)
            {
                // The preview event tunnels down from the root, so this handler runs before the
                // clicked child sees the press.
                element.PreviewMouseDown += OnPreviewMouseDown;
            }
            else
            {
                element.PreviewMouseDown -= OnPreviewMouseDown;
            }
        }

        /// <summary>
        /// Only a focused TextBox is cleared; other focused controls keep focus. The event is left
        /// unhandled, so the click still proceeds.
        /// </summary>
        private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.FocusedElement is TextBox)
            {
                Keyboard.ClearFocus();
            }
        }
    }
}
