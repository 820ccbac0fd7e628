/*
 * Limits a TextBox to ASCII digits 0-9 while the attached flag is true, filtering both typed text
 * and pasted text. The regex matches any character that is not a digit, so a match means the input
 * is rejected. Enabling also makes the box focusable and editable. Disabling removes the handlers
 * but leaves those two properties as they are.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MultiDeviceConfiguration.UI.Behaviors
{
    public static class NumericInputBehavior
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(NumericInputBehavior), new PropertyMetadata(false, OnIsEnabledChanged));

        private static readonly Regex NumericOnlyRegex = new("[^0-9]"); // Do NOT allow negative signs

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox textBox) return;
            if ((bool)e.NewValue)
            {
                textBox.PreviewTextInput  += OnPreviewTextInput;
                DataObject.AddPastingHandler(textBox, OnPasting);
                // Allow typing
                textBox.Focusable  = true;
                textBox.IsReadOnly = false;
            }
            else
            {
                textBox.PreviewTextInput  -= OnPreviewTextInput;
                DataObject.RemovePastingHandler(textBox, OnPasting);
            }
        }

        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // e.Text is the composed chunk, so "7" passes while "-" or "a" is blocked.
            e.Handled = NumericOnlyRegex.IsMatch(e.Text);
        }

        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var pastedText = (string)e.DataObject.GetData(typeof(string));
                // A single non-digit rejects the whole paste, so "12a" is cancelled. An empty
                // string has no match and is let through.
                if (NumericOnlyRegex.IsMatch(pastedText))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // Clipboard data with no text form is always refused.
                e.CancelCommand();
            }
        }
    }
}
