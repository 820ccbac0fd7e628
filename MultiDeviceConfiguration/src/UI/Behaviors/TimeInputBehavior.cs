/*
 * Turns an 8-character TextBox in the form "00:00:00" into an overwrite-only editor. Digit keys
 * replace the digit at the caret, and the caret then moves to the next digit, skipping the
 * separators. Arrow keys and Backspace only move the caret, while Delete, other keys, text input
 * and paste are swallowed, so the text length never changes. Caret changes made after focus,
 * clicks and edits are queued at Input priority so they run after the TextBox's own handling of
 * the event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MultiDeviceConfiguration.UI.Behaviors;

public static class TimeInputBehavior
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(TimeInputBehavior), new PropertyMetadata(false, OnIsEnabledChanged));

    // Digit positions in the text "00:00:00"
    private static readonly int[] DigitPositions = [0, 1, 3, 4, 6, 7];

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox) return;

        if ((bool)e.NewValue)
        {
            textBox.PreviewKeyDown      += OnPreviewKeyDown;
            textBox.PreviewTextInput    += OnPreviewTextInput;
            textBox.GotKeyboardFocus    += OnGotKeyboardFocus;
            textBox.PreviewMouseDown    += OnPreviewMouseDown;
            DataObject.AddPastingHandler(textBox, OnPasting);
        }
        else
        {
            textBox.PreviewKeyDown      -= OnPreviewKeyDown;
            textBox.PreviewTextInput    -= OnPreviewTextInput;
            textBox.GotKeyboardFocus    -= OnGotKeyboardFocus;
            textBox.PreviewMouseDown    -= OnPreviewMouseDown;
            DataObject.RemovePastingHandler(textBox, OnPasting);
        }
    }

    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox textBox) return;
        // Whatever caret or selection focus produces, the edit always starts on the first hour
        // digit.
        textBox.Dispatcher.BeginInvoke(() =>
        {
            textBox.SelectionLength = 0;
            textBox.CaretIndex      = 0;
        }, DispatcherPriority.Input);
    }

    private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox textBox) return;
        textBox.Dispatcher.BeginInvoke(() =>
        {
            textBox.SelectionLength = 0;
            // Queued so the click has already placed the caret. A click at index 2 snaps to 3, and
            // a click at the end (8) snaps to 7.
            textBox.CaretIndex      = GetNearestDigitPosition(textBox.CaretIndex);
        }, DispatcherPriority.Input);
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        // Tab and Return pass through, so focus navigation and default buttons still work.
        if (e.Key == Key.Tab || e.Key == Key.Return)
            return;

        if (e.Key == Key.Left)
        {
            MoveToPreviousDigit(textBox);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Right)
        {
            MoveToNextDigit(textBox);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Back)
        {
            // Backspace only steps back one digit and never clears it. Delete is blocked so
            // characters are never removed.
            MoveToPreviousDigit(textBox);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete)
        {
            e.Handled = true;
            return;
        }

        // Digits are applied here on key down, which is why OnPreviewTextInput can reject every
        // text input.
        var digit = GetDigitFromKey(e.Key);
        if (digit != null)
        {
            ReplaceDigitAtCaret(textBox, digit.Value);
            e.Handled = true;
        }
        else
        {
            e.Handled = true; // swallow Space, letters, etc.
        }
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Always handled: OnPreviewKeyDown handles digit keys; IME and composition
        // input must be handled entirely by the custom logic to avoid inconsistencies.
        e.Handled = true;
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        e.CancelCommand();
    }

    // Convert Key (D0–D9 or NumPad0–NumPad9) → 0-9, returns null if not a digit key.
    private static int? GetDigitFromKey(Key key)
    {
        // D0 to D9 and NumPad0 to NumPad9 are contiguous in the Key enum, so subtraction yields
        // 0-9.
        if (key >= Key.D0 && key <= Key.D9)        return key - Key.D0;
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return key - Key.NumPad0;
        return null;
    }

    private static void ReplaceDigitAtCaret(TextBox textBox, int digit)
    {
        var text = textBox.Text;
        // Text of any other length, including empty, cannot be edited, because every other key is
        // swallowed as well.
        if (text.Length != 8) return;

        var pos = GetNearestDigitPosition(textBox.CaretIndex);
        // A rejected digit changes nothing and the caret stays put.
        if (!IsDigitValidAtPosition(pos, digit)) return;

        var chars = text.ToCharArray();
        chars[pos] = (char)('0' + digit);
        var newText = new string(chars);

        var nextPos = GetNextDigitPosition(pos);

        // SetCurrentValue updates Text without replacing a binding on it with a local value.
        textBox.SetCurrentValue(TextBox.TextProperty, newText);
        textBox.Dispatcher.BeginInvoke(() =>
        {
            textBox.SelectionLength = 0;
            textBox.CaretIndex      = nextPos;
        }, DispatcherPriority.Input);
    }

    private static bool IsDigitValidAtPosition(int position, int digit)
    {
        // The tens of minutes and of seconds (indices 3 and 6) accept only 0-5. Indices 0, 1, 4
        // and 7 accept any digit.
        if ((position == 3 || position == 6) && digit > 5) return false;
        return true;
    }

    // Return the nearest valid digit position to the given caretIndex
    // Always returns a value from DigitPositions: {0, 1, 3, 4, 6, 7}
    private static int GetNearestDigitPosition(int caretIndex)
    {
        // Returns the first digit index at or after the caret: 5 gives 6, 2 gives 3, and anything
        // past 7 gives 7.
        foreach (var digitPosition in DigitPositions)
        {
            if (caretIndex <= digitPosition) return digitPosition;
        }
        return DigitPositions[DigitPositions.Length - 1];
    }

    private static int GetNextDigitPosition(int currentPos)
    {
        // The last digit maps to itself, so typing at index 7 leaves the caret on 7 (4 gives 6).
        for (var i = 0; i < DigitPositions.Length - 1; i++)
        {
            if (DigitPositions[i] == currentPos) return DigitPositions[i + 1];
        }
        return DigitPositions[DigitPositions.Length - 1];
    }

    private static void MoveToPreviousDigit(TextBox textBox)
    {
        var currentPos = textBox.CaretIndex;
        // Moves to the closest digit strictly before the caret: 6 gives 4, 3 gives 1, and 0 stays
        // at 0.
        for (var i = DigitPositions.Length - 1; i >= 0; i--)
        {
            if (DigitPositions[i] < currentPos)
            {
                textBox.CaretIndex = DigitPositions[i];
                return;
            }
        }
        textBox.CaretIndex = DigitPositions[0];
    }

    private static void MoveToNextDigit(TextBox textBox)
    {
        var currentPos = textBox.CaretIndex;
        // Moves to the closest digit strictly after the caret: 1 gives 3, 0 gives 1, and 7 stays
        // at 7.
        for (var i = 0; i < DigitPositions.Length; i++)
        {
            if (DigitPositions[i] > currentPos)
            {
                textBox.CaretIndex = DigitPositions[i];
                return;
            }
        }
        textBox.CaretIndex = DigitPositions[DigitPositions.Length - 1];
    }
}
