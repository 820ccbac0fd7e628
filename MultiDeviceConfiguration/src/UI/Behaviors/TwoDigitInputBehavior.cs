/*
 * Filters a TextBox at three points. Key down blocks non-digit keys early, text input checks the
 * characters actually produced, and paste accepts at most two digits. Focusing selects all the
 * text, so typing replaces it. When a keystroke would fill MaxLength, focus is queued to move to
 * the next control, so the character still lands in this box first.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MultiDeviceConfiguration.UI.Behaviors
{
    /// <summary>
    /// Attached behavior that restricts a TextBox to decimal digits (at most two when pasting).
    /// Reaching the MaxLength automatically advances focus to the next control.
    /// </summary>
    public static class TwoDigitInputBehavior
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(TwoDigitInputBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj) =>
            (bool)obj.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(DependencyObject obj, bool value) =>
            obj.SetValue(IsEnabledProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox textBox) return;

            if ((bool)e.NewValue)
            {
                textBox.PreviewTextInput += OnPreviewTextInput;
                textBox.PreviewKeyDown   += OnPreviewKeyDown;
                textBox.GotKeyboardFocus += OnGotKeyboardFocus;
                DataObject.AddPastingHandler(textBox, OnPasting);
            }
            else
            {
                textBox.PreviewTextInput   -= OnPreviewTextInput;
                textBox.PreviewKeyDown     -= OnPreviewKeyDown;
                textBox.GotKeyboardFocus   -= OnGotKeyboardFocus;
                DataObject.RemovePastingHandler(textBox, OnPasting);
            }
        }

        private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            // Queued so the selection is applied once the current focus processing has finished.
            textBox.Dispatcher.BeginInvoke(
                () => textBox.SelectAll(),
                DispatcherPriority.Input);
        }

        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
            if (!e.Text.All(char.IsDigit))
            {
                e.Handled = true;
                return;
            }

            // Text "1" with nothing selected plus "2" gives 2, so with MaxLength 2 focus advances.
            // With "12" fully selected after focus, typing "3" gives 1 and focus stays. A
            // MaxLength of 0 never advances.
            var resultingLength = textBox.Text.Length - textBox.SelectionLength + e.Text.Length;
            if (textBox.MaxLength > 0 && resultingLength >= textBox.MaxLength)
            {
                // The input is not handled, so the character is inserted before the queued focus
                // move runs.
                textBox.Dispatcher.BeginInvoke(() =>
                {
                    var tr = new TraversalRequest(FocusNavigationDirection.Next);
                    textBox.MoveFocus(tr);
                }, DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Shift+1 arrives as Key.D1 and passes here, but it produces "!", which the text-input
        /// check then rejects.
        /// </summary>
        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Always allow structural navigation keys.
            if (e.Key == Key.Tab || e.Key == Key.Return ||
                e.Key == Key.Back || e.Key == Key.Delete ||
                e.Key == Key.Left || e.Key == Key.Right ||
                e.Key == Key.Home || e.Key == Key.End)
                return;

            // Allow digit keys — OnPreviewTextInput will validate the final character.
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
                return;

            // Block everything else (letters, symbols, space, etc.).
            e.Handled = true;
        }

        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var pasted = (string)e.DataObject.GetData(typeof(string));
                // "12" is accepted, while "123", "1a" and non-text data are cancelled. An empty
                // string passes.
                if (pasted != null && pasted.Length <= 2 && pasted.All(char.IsDigit))
                    return;
            }

            e.CancelCommand();
        }
    }
}
