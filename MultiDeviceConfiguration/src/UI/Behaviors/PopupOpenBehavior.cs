/*
 * Makes a button toggle a Popup: attaching a Popup to any ButtonBase subscribes to its Click
 * event, and each click flips the popup's IsOpen.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace MultiDeviceConfiguration.UI.Behaviors
{
    public static class PopupOpenBehavior
    {
        public static readonly DependencyProperty TargetPopupProperty =
            DependencyProperty.RegisterAttached("TargetPopup", typeof(Popup), typeof(PopupOpenBehavior),
                new PropertyMetadata(null, OnTargetPopupChanged));

        public static Popup GetTargetPopup(DependencyObject obj)
        {
            return (Popup)obj.GetValue(TargetPopupProperty);
        }

        public static void SetTargetPopup(DependencyObject obj, Popup value)
        {
            obj.SetValue(TargetPopupProperty, value);
        }

        private static void OnTargetPopupChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is not ButtonBase buttonBase)
                return;

            // Removing first keeps at most one subscription. Two subscriptions would flip IsOpen
            // twice per click and so change nothing. A null target leaves the button unsubscribed.
            buttonBase.Click -= OnClick;
            if (e.NewValue is Popup)
                buttonBase.Click += OnClick;
        }

        private static void OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not DependencyObject dependencyObject)
                return;

            // The popup is read at click time, so retargeting the property takes effect without
            // resubscribing.
            var popup = GetTargetPopup(dependencyObject);
            if (popup == null)
                return;

            popup.IsOpen = !popup.IsOpen;
        }
    }
}
