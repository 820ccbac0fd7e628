/*
 * Lets a double-click on a GridSplitter resize the neighbouring Grid column to fit the widest
 * visible item of a TreeView found there. The handler picks the column left of the splitter, or
 * right of it when the splitter is in column 0. It looks for a TreeView under the Grid child whose
 * index equals that column number and measures realized tree items recursively. It then adds
 * Padding, clamps the result between the attached MinWidth and MaxWidth, and applies it. The width
 * is also stored in application settings when the splitter carries a persist key from
 * GridSplitterSimplePersistBehavior.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MultiDeviceConfiguration.Properties;

namespace MultiDeviceConfiguration.UI.Behaviors
{
    /// <summary>
    /// Behavior that adds auto-fit functionality to GridSplitter.
    /// Double-clicking the splitter will expand the adjacent TreeView column to show full content.
    /// </summary>
    public static class GridSplitterAutoFitBehavior
    {
        public static readonly DependencyProperty EnableAutoFitProperty =
            DependencyProperty.RegisterAttached(
                "EnableAutoFit",
                typeof(bool),
                typeof(GridSplitterAutoFitBehavior),
                new PropertyMetadata(false, OnEnableAutoFitChanged));

        /// <summary>
        /// Defaults of 100, 800 and 40 are read from the splitter itself on each double-click, so
        /// they can be set per splitter.
        /// </summary>
        public static readonly DependencyProperty MinWidthProperty =
            DependencyProperty.RegisterAttached(
                "MinWidth",
                typeof(double),
                typeof(GridSplitterAutoFitBehavior),
                new PropertyMetadata(100.0));

        public static readonly DependencyProperty MaxWidthProperty =
            DependencyProperty.RegisterAttached(
                "MaxWidth",
                typeof(double),
                typeof(GridSplitterAutoFitBehavior),
                new PropertyMetadata(800.0));

        public static readonly DependencyProperty PaddingProperty =
            DependencyProperty.RegisterAttached(
                "Padding",
                typeof(double),
                typeof(GridSplitterAutoFitBehavior),
                new PropertyMetadata(40.0));

        public static void SetEnableAutoFit(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableAutoFitProperty, value);
        }

        public static bool GetEnableAutoFit(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableAutoFitProperty);
        }

        public static void SetMinWidth(DependencyObject obj, double value)
        {
            obj.SetValue(MinWidthProperty, value);
        }

        public static double GetMinWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(MinWidthProperty);
        }

        public static void SetMaxWidth(DependencyObject obj, double value)
        {
            obj.SetValue(MaxWidthProperty, value);
        }

        public static double GetMaxWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(MaxWidthProperty);
        }

        public static void SetPadding(DependencyObject obj, double value)
        {
            obj.SetValue(PaddingProperty, value);
        }

        public static double GetPadding(DependencyObject obj)
        {
            return (double)obj.GetValue(PaddingProperty);
        }

        /// <summary>
        /// The double-click handler is always detached first, so setting the flag again never adds
        /// a second handler; only GridSplitters are affected.
        /// </summary>
        private static void OnEnableAutoFitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GridSplitter splitter)
            {
                splitter.MouseDoubleClick -= OnSplitterDoubleClick;

                if ((bool)e.NewValue)
                {
                    splitter.MouseDoubleClick += OnSplitterDoubleClick;
                }
            }
        }

        private static void OnSplitterDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens unless the splitter's logical parent is a Grid.
            if (!(sender is GridSplitter splitter) || !(splitter.Parent is Grid parentGrid))
                return;

            var splitterColumn = Grid.GetColumn(splitter);
            // For a splitter in column 2 the target is column 1; for a splitter in column 0 it is
            // also column 1.
            var targetColumn = splitterColumn > 0 ? splitterColumn - 1 : splitterColumn + 1;

            // Guards against a target past the last column, such as a splitter in column 0 of a
            // single-column grid.
            if (targetColumn < 0 || targetColumn >= parentGrid.ColumnDefinitions.Count)
                return;

            // Find the TreeView in the target column (search recursively through visual tree);
            // children are matched by their Grid.Column, not by their order in the grid.
            var treeView = parentGrid.Children.Cast<UIElement>()
                .Where(child => Grid.GetColumn(child) == targetColumn)
                .Select(child => FindVisualChild<TreeView>(child))
                .FirstOrDefault(found => found != null);
            // Without a TreeView the double-click is left unhandled and the column keeps its
            // width.
            if (treeView == null)
            {
                return;
            }

            // Calculate the required width based on the longest visible item
            var requiredWidth = CalculateRequiredTreeViewWidth(treeView);
            var minWidth = GetMinWidth(splitter);
            var maxWidth = GetMaxWidth(splitter);
            // Example with the default limits: a required width of 300 gives 340, inside 100 to
            // 800; 900 gives 940, cut to 800; an empty measurement gives 40, raised to 100.
            var padding = GetPadding(splitter);

            // Clamp to min/max and add padding
            var newWidth = Math.Max(minWidth, Math.Min(maxWidth, requiredWidth + padding));

            // Apply the new width
            parentGrid.ColumnDefinitions[targetColumn].Width = new GridLength(newWidth);

            // Save to settings if needed
            SaveColumnWidth(splitter, newWidth);

            // Marking the event handled stops the double-click from bubbling further once the
            // width is applied.
            e.Handled = true;
        }

        /// <summary>
        /// Only items whose containers have been generated are measured; with none, the result is 0
        /// and the minimum width wins.
        /// </summary>
        private static double CalculateRequiredTreeViewWidth(TreeView treeView)
        {
            var maxWidth = 0.0;

            // Iterate through all top-level items
            foreach (var item in treeView.Items)
            {
                var container = treeView.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (container != null)
                {
                    var width = CalculateTreeViewItemWidth(container, 0);
                    maxWidth = Math.Max(maxWidth, width);
                }
            }

            return maxWidth;
        }

        /// <summary>
        /// Measures the first StackPanel found in the item's visual tree at unlimited size to get
        /// its natural width. Example: a 150-wide panel at depth 2 gives 150 + 38 + 19 = 207.
        /// Expanded items then take the largest of their own width and their children's widths.
        /// </summary>
        private static double CalculateTreeViewItemWidth(TreeViewItem item, int depth)
        {
            var width = 0.0;

            var textBlock = FindVisualChild<StackPanel>(item);
            if (textBlock != null)
            {
                // Measure the desired size
                textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Account for indentation (19px per level)
                width = textBlock.DesiredSize.Width + depth * 19 + 19;
            }

            // Include children recursively
            if (item.IsExpanded)
            {
                // Collapsed items skip their children, so hidden nodes never widen the column.
                foreach (var child in item.Items)
                {
                    var childContainer = item.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
                    if (childContainer != null)
                    {
                        var childWidth = CalculateTreeViewItemWidth(childContainer, depth + 1);
                        width = Math.Max(width, childWidth);
                    }
                }
            }

            return width;
        }

        /// <summary>
        /// Depth-first search that returns the first match, including the starting element itself,
        /// or null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            if (parent is T match)
            {
                return match;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var result = FindVisualChild<T>(child);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Skipped when the splitter has no persist key. The width is stored as an
        /// invariant-culture string, so 340.5 is saved as 340.5 whatever the user's decimal
        /// separator, and the settings are saved at once.
        /// </summary>
        private static void SaveColumnWidth(GridSplitter splitter, double width)
        {
            var persistKey = GridSplitterSimplePersistBehavior.GetPersistKey(splitter);
            if (!string.IsNullOrWhiteSpace(persistKey))
            {
                MultiDeviceConfiguration.Properties.Settings.Default[persistKey] = width.ToString(CultureInfo.InvariantCulture);
                MultiDeviceConfiguration.Properties.Settings.Default.Save();
            }
        }
    }
}
