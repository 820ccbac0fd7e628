/*
 * Code-behind that takes the main view model through its constructor and uses it as DataContext,
 * so the tree and ACAP panes bind to its EntityTreeViewModel and ACAPViewModel properties.
 */
using System;
using System.Windows.Controls;
using MultiDeviceConfiguration.UI.ViewModels;
using SDKHelper.UI.EntityTree.Views;

namespace MultiDeviceConfiguration.UI.Views
{
    public partial class MultiDeviceConfigurationMainView : UserControl
    {
        public MultiDeviceConfigurationMainView(MultiDeviceConfigurationMainVM viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            InitializeComponent();

            // Set the ViewModel as DataContext
            DataContext = viewModel;
        }
    }
}
