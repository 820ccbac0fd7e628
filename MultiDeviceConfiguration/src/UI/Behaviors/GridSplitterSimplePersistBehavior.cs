/*
 * Saves and restores the size of the panel next to a GridSplitter, using the splitter's attached
 * key as the name of a string application setting. Setting a non-blank key subscribes to the
 * splitter's Loaded and Unloaded events. Loaded restores the stored pixel size and hooks drag
 * completion. Each finished drag writes the neighbour's rendered size back to the settings and
 * saves them at once. Both directions pick the same neighbour, so what is saved is what is later
 * restored.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MultiDeviceConfiguration.Properties;

namespace MultiDeviceConfiguration.UI.Behaviors
{
    public static class GridSplitterSimplePersistBehavior
    {
        public static readonly DependencyProperty PersistKeyProperty =
            DependencyProperty.RegisterAttached("PersistKey", typeof(string),
                typeof(GridSplitterSimplePersistBehavior),
                new PropertyMetadata(null, OnPersistKeyChanged));

        public static void SetPersistKey(DependencyObject obj, string value) => obj.SetValue(PersistKeyProperty, value);
        public static string GetPersistKey(DependencyObject obj) => (string)obj.GetValue(PersistKeyProperty);

        private static void OnPersistKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GridSplitter gs)
            {
                // Unsubscribing first means changing the key several times never stacks handlers,
                // and a null or blank key leaves the splitter detached.
                gs.Loaded -= SplitterOnLoaded;
                gs.Unloaded -= SplitterOnUnloaded;

                if (!string.IsNullOrWhiteSpace(e.NewValue as string))
                {
                    gs.Loaded += SplitterOnLoaded;
                    gs.Unloaded += SplitterOnUnloaded;
                }
            }
        }

        private static void SplitterOnLoaded(object sender, RoutedEventArgs e)
        {
            var gs = (GridSplitter)sender;
            // key of the panel
            var key = GetPersistKey(gs);
            //find the Grid
            var grid = gs.Parent as Grid;
            if (grid == null || string.IsNullOrWhiteSpace(key)) return;

            // Attach the drag completed handler to persist the layout (safe to re-attach)
            var handler = new DragCompletedEventHandler(SplitterOnDragCompleted);
            // Removing before adding keeps a single DragCompleted subscription when Loaded fires
            // again, for example after the splitter is unloaded and reloaded.
            gs.RemoveHandler(Thumb.DragCompletedEvent, handler);
            gs.AddHandler(Thumb.DragCompletedEvent, handler);

            // This is the splitter's own row or column; the panel whose size is stored is derived
            // from it.
            var isRows = ResizesRows(gs);
            var actualIndex = isRows
                ? Grid.GetRow(gs)
                : Grid.GetColumn(gs);
            //Restore saved value
            var s = Settings.Default[key] as string;
            // The setting holds an invariant-culture number such as "250.5", which becomes 250.5
            // px. An empty, unparsable, zero or negative value leaves the XAML size in place.
            if (!string.IsNullOrEmpty(s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var pixels) && pixels > 0)
            {
                RestorePanelSize(grid, isRows, actualIndex, pixels);
            }
        }

        private static void SplitterOnUnloaded(object sender, RoutedEventArgs e)
        {
            var gs = (GridSplitter)sender;
            var handler = new DragCompletedEventHandler(SplitterOnDragCompleted);
            gs.RemoveHandler(Thumb.DragCompletedEvent, handler);
        }

        private static void SplitterOnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            var gs = (GridSplitter)sender;
            var key = GetPersistKey(gs);
            var grid = gs.Parent as Grid;
            if (grid == null || string.IsNullOrWhiteSpace(key)) return;

            // Use ResizeDirection to determine the value of row/column
            var isRows = ResizesRows(gs);
            var actualIndex = isRows
                ? Grid.GetRow(gs)
                : Grid.GetColumn(gs);

            SavePanelSize(grid, isRows, actualIndex, key);
        }

        /// <summary>
        /// An Auto direction is resolved as the splitter itself resolves it: a splitter not
        /// stretched across resizes columns, one stretched across but not down resizes rows, and
        /// one stretched both ways resizes rows only when it is wider than tall.
        /// </summary>
        private static bool ResizesRows(GridSplitter gs)
        {
            if (gs.ResizeDirection != GridResizeDirection.Auto)
            {
                return gs.ResizeDirection == GridResizeDirection.Rows;
            }

            if (gs.HorizontalAlignment != HorizontalAlignment.Stretch)
            {
                return false;
            }

            return gs.VerticalAlignment != VerticalAlignment.Stretch || gs.ActualWidth > gs.ActualHeight;
        }

        private static void SavePanelSize(Grid grid, bool isRows, int splitterIndex, string key)
        {
            // The adjacent panel to be saved
            var panelIndex = splitterIndex > 0 ? splitterIndex - 1 : splitterIndex + 1;

            if (isRows)
            {
                if (panelIndex >= 0 && panelIndex < grid.RowDefinitions.Count)
                {
                    // ActualHeight is the rendered height, so a star-sized row is stored as pixels
                    // and comes back as a fixed pixel height on restore.
                    var h = grid.RowDefinitions[panelIndex].ActualHeight;
                    var s = h.ToString(CultureInfo.InvariantCulture);
                    Settings.Default[key] = s;
                    // The settings are saved on every completed drag, not only when the
                    // application closes.
                    Settings.Default.Save();
                }
            }
            else
            {
                if (panelIndex >= 0 && panelIndex < grid.ColumnDefinitions.Count)
                {
                    var w = grid.ColumnDefinitions[panelIndex].ActualWidth;
                    var s = w.ToString(CultureInfo.InvariantCulture);
                    Settings.Default[key] = s;
                    Settings.Default.Save();
                }
            }
        }

        private static void RestorePanelSize(Grid grid, bool isRows, int splitterIndex, double pixels)
        {
            // Same index rule as the save, so the restored size lands on the panel that was
            // measured.
            var panelIndex = splitterIndex > 0 ? splitterIndex - 1 : splitterIndex + 1;

            if (isRows)
            {
                if (panelIndex >= 0 && panelIndex < grid.RowDefinitions.Count)
                    grid.RowDefinitions[panelIndex].Height = new GridLength(pixels, GridUnitType.Pixel);
            }
            else
            {
                if (panelIndex >= 0 && panelIndex < grid.ColumnDefinitions.Count)
                    grid.ColumnDefinitions[panelIndex].Width = new GridLength(pixels, GridUnitType.Pixel);
            }
        }
    }
}
