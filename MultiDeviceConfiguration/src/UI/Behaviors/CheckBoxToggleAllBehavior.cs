/*
 * Lets a CheckBox marked with IsHeaderToggle set every row toggle button in its ListView to its
 * own checked state. Marking the header attaches Checked and Unchecked handlers. When either
 * fires, the code walks up the visual tree to the nearest ListView, then down through all its
 * descendants, and sets IsChecked on each ToggleButton marked with IsRowToggleTarget. Only the
 * header flag has a change callback; the row flag is just read at toggle time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;

namespace MultiDeviceConfiguration.UI.Behaviors
{
    /// <summary>
    /// Behavior that makes a header CheckBox toggle all row toggle buttons in the same ListView.
    /// </summary>
    public static class CheckBoxToggleAllBehavior
    {
        public static readonly DependencyProperty IsHeaderToggleProperty =
            DependencyProperty.RegisterAttached(
                "IsHeaderToggle",
                typeof(bool),
                typeof(CheckBoxToggleAllBehavior),
                new PropertyMetadata(false, OnIsHeaderToggleChanged));

        public static readonly DependencyProperty IsRowToggleTargetProperty =
            DependencyProperty.RegisterAttached(
                "IsRowToggleTarget",
                typeof(bool),
                typeof(CheckBoxToggleAllBehavior),
                new PropertyMetadata(false));

        public static void SetIsHeaderToggle(DependencyObject obj, bool value) => obj.SetValue(IsHeaderToggleProperty, value);

        public static bool GetIsHeaderToggle(DependencyObject obj) => (bool)obj.GetValue(IsHeaderToggleProperty);

        public static void SetIsRowToggleTarget(DependencyObject obj, bool value) => obj.SetValue(IsRowToggleTargetProperty, value);

        public static bool GetIsRowToggleTarget(DependencyObject obj) => (bool)obj.GetValue(IsRowToggleTargetProperty);

        /// <summary>
        /// Handlers are removed before being added, so turning the flag on never stacks duplicate
        /// subscriptions and turning it off leaves none. Elements that are not CheckBoxes are
        /// ignored.
        /// </summary>
        private static void OnIsHeaderToggleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CheckBox checkBox)
            {
                checkBox.Checked -= OnHeaderChecked;
                checkBox.Unchecked -= OnHeaderUnchecked;

                if ((bool)e.NewValue)
                {
                    checkBox.Checked += OnHeaderChecked;
                    checkBox.Unchecked += OnHeaderUnchecked;
                }
            }
        }

        private static void OnHeaderChecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                ApplyToRowToggles(checkBox, true);
            }
        }

        private static void OnHeaderUnchecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                ApplyToRowToggles(checkBox, false);
            }
        }

        /// <summary>
        /// A header outside any ListView does nothing. Only toggle buttons present in the
        /// ListView's visual tree at that moment are reached. The header CheckBox, itself a
        /// ToggleButton, changes only if it is also marked as a row target.
        /// </summary>
        private static void ApplyToRowToggles(CheckBox headerCheckBox, bool isChecked)
        {
            var listView = FindAncestor<ListView>(headerCheckBox);

            if (listView == null)
            {
                return;
            }

            foreach (var toggleButton in FindVisualChildren<System.Windows.Controls.Primitives.ToggleButton>(listView))
            {
                if (GetIsRowToggleTarget(toggleButton))
                {
                    toggleButton.IsChecked = isChecked;
                }
            }
        }

        /// <summary>
        /// Tests the starting element too, so a ListView passed in returns itself; reaching the
        /// root gives null.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null)
            {
                if (element is T match)
                {
                    return match;
                }

                element = VisualTreeHelper.GetParent(element);
            }

            return null;
        }

        /// <summary>
        /// Yields lazily in depth-first order, each child before its own descendants, and matches
        /// at any depth.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                yield break;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
