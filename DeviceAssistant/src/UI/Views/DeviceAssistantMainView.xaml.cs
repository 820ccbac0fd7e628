/*
 * Code-behind for the page's root view, which places a fixed 300-unit entity tree column beside
 * the browser column, both bound to properties of the given DeviceAssistantMainVM.
 */
using DeviceAssistant.UI.ViewModels;
using System;
using System.Windows.Controls;

namespace DeviceAssistant.UI.Views
{
    /// <summary>
    /// Page view that hosts the Device Assistant content.
    /// </summary>
    public partial class DeviceAssistantMainView : UserControl
    {
        /// <summary>
        /// Initializes the page view with its view model.
        /// </summary>
        /// <param name="viewModel">Owning page view model. The caller owns disposal.</param>
        public DeviceAssistantMainView(DeviceAssistantMainVM viewModel)
        {
            // Null is rejected before InitializeComponent, so no controls are built when the model
            // is missing.
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
