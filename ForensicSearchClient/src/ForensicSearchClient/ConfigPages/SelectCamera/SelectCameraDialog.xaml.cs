/*
 * Code-behind for the camera picker window. It configures the CameraTreeSelector, enables OK only
 * while the tree has selected items, and drives searches from the text box. The box treats the
 * literal text "Search" as an empty placeholder: typing replaces it, clicking clears it, emptying
 * the box restores it and refreshes the full tree, and Enter runs a search or a refresh. It also
 * handles dragging the borderless window by its title bar and swapping the maximize and restore
 * buttons.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Genetec.Sdk.Entities;
using Telvonex.ApplicationTracking;
using System.Windows.Controls;
using System;
using Genetec.Sdk;

namespace ForensicSearchClient.ConfigPages.SelectCamera
{
    /// <summary>
    /// Interaction logic for SelectCameraDialog.xaml
    /// </summary>
    public partial class SelectCameraDialog
    {
        /// <summary>
        /// InitializeComponent must run first because CameraTree is a named XAML element.
        /// </summary>
        public SelectCameraDialog(Genetec.Sdk.Engine engine, List<CameraData> alreadyAddedCameras)
        {
            InitializeComponent();

            // Set before Initialize because Expand reads Tree.EntityFilter; ServerSource is not
            // listed, so server nodes are dropped here even though Expand would otherwise accept
            // them.
            CameraTree.EntityFilter = new List<EntityType> { EntityType.RootSource, EntityType.Camera, };

            this.CameraTree.Initialize(engine, alreadyAddedCameras);
            CameraTree.SelectedItemChanged += CameraTree_SelectedItemChanged;
            StateChanged += MainWindowStateChangeRaised;
        }

        public void DisableButtonInput()
        {
            this.CancelButton.IsEnabled = false;
            this.OK_Button.IsEnabled = false;
            this.InputText.IsEnabled = false;
        }

        /// <summary>
        /// Besides re-enabling the controls, this moves keyboard focus back to the search box. OK
        /// comes back only while the tree has selected items, as in CameraTree_SelectedItemChanged.
        /// </summary>
        public void EnableButtonInput()
        {
            this.CancelButton.IsEnabled = true;
            this.OK_Button.IsEnabled = CameraTree.SelectedItemList.Count > 0;
            this.InputText.IsEnabled = true;
            this.InputText.Focus();
        }

        /// <summary>
        /// OK is enabled exactly while SelectedItemList has at least one entry.
        /// </summary>
        private void CameraTree_SelectedItemChanged(object sender, EventArgs e)
        {
            if (CameraTree.SelectedItemList.Count > 0)
            {
                OK_Button.IsEnabled = true;
            } else
            {
                OK_Button.IsEnabled = false;
            }
        }

        /// <summary>
        /// All three title-bar commands are always available.
        /// </summary>
        private void CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        /// <summary>
        /// Shows Restore only while maximized and Maximize otherwise.
        /// </summary>
        private void MainWindowStateChangeRaised(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Setting DialogResult to true lets the code that showed the dialog tell OK apart from a
        /// close or cancel.
        /// </summary>
        private void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this) as SelectCameraDialog;            
            window.DialogResult = true;
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Stops any running search before closing; DialogResult is left unset.
        /// </summary>
        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            CameraTree.CancelSearch();
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// The first typed character replaces the placeholder; marking the event handled keeps the
        /// character from being inserted twice, and the caret goes after it.
        /// </summary>
        private void SearchTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var viewModel = DataContext as SelectCameraViewModel;
            if (viewModel.SearchInputText == "Search")
            {
                viewModel.SearchInputText = e.Text;
                e.Handled = true;
                ((TextBox)sender).SelectionStart = 1;
            }
        }

        /// <summary>
        /// An empty box or the placeholder restores the full tree through Refresh; any other text
        /// searches.
        /// </summary>
        private void SearchForCameras(string searchString)
        {
            if (searchString == string.Empty || searchString == "Search")
            {
                CameraTree.Refresh();
            }
            else
            {
                CameraTree.Search(searchString, this);
            }
        }

        /// <summary>
        /// Searches run only on Enter, not on each keystroke.
        /// </summary>
        private void SearchTextBox_KeyDownHandler(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as SelectCameraViewModel;
            if (e.Key == Key.Return)
            {
                SearchForCameras(viewModel.SearchInputText);
            }
        }

        /// <summary>
        /// Strips trailing CR/LF; when the box becomes empty, e.g. after deleting the last
        /// character, the placeholder is restored with the caret at 0 and the full tree is
        /// refreshed.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var viewModel = DataContext as SelectCameraViewModel;
            viewModel.SearchInputText = viewModel.SearchInputText.TrimEnd(new char[] { '\r', '\n' });
            if (viewModel.SearchInputText.Length == 0)
            {
                viewModel.SearchInputText = "Search";
                ((TextBox)sender).SelectionStart = 0;
                SearchForCameras(viewModel.SearchInputText);
            }
            else if(viewModel.SearchInputText == "Search")
            {
                ((TextBox)sender).SelectionStart = 0;

            }
        }

        /// <summary>
        /// Clearing the text triggers the TextChanged path, which restores the placeholder and
        /// refreshes the tree.
        /// </summary>
        private void Cancel_Search_Button_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SelectCameraViewModel;
            viewModel.SearchInputText = string.Empty;
        }

        /// <summary>
        /// Runs on left mouse down; clicking while the placeholder is shown clears it and focuses
        /// the box.
        /// </summary>
        private void SearchTextBox_PreviewGotFocus(object sender, MouseButtonEventArgs e)
        {
            var viewModel = DataContext as SelectCameraViewModel;
            if (viewModel.SearchInputText == "Search")
            {
                viewModel.SearchInputText = string.Empty;
                e.Handled = true;
                ((TextBox)sender).SelectionStart = 0;
                ((TextBox)sender).Focus();
            }
        }

        /// <summary>
        /// Drags only when the click lands on GridBar itself; clicks on its buttons have a button
        /// as Source, and the title text isn't hit-testable, so it counts as the bar.
        /// </summary>
        private void GridLeftClick(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Source == GridBar)
            {
                DragMove();
            }
        }
    }
}
