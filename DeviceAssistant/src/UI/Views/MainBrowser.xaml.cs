/*
 * Hosts the embedded browser inside the page. The parameterless constructor leaves DataContext to
 * be bound or inherited, while the other constructor sets it to the given MainBrowserVM and
 * rejects null.
 */
using DeviceAssistant.UI.ViewModels;
using System;
using System.Windows.Controls;

namespace DeviceAssistant.UI.Views
{
    /// <summary>
    /// Hosts the main browser content of the Device Assistant page.
    /// </summary>
    public partial class MainBrowser : UserControl
    {
        /// <summary>
        /// Used from XAML, where DeviceAssistantMainView binds DataContext to MainBrowserViewModel.
        /// </summary>
        public MainBrowser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the control with an externally owned view model. The caller owns the view model lifetime and
        /// is responsible for disposing it when this content is no longer needed.
        /// </summary>
        /// <param name="viewModel">Existing Device Assistant main browser view model.</param>
        /// <exception cref="ArgumentNullException"> Thrown when <paramref name="viewModel"/> is null.</exception>
        public MainBrowser(MainBrowserVM viewModel)
        {
            InitializeComponent();
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }
    }
}
