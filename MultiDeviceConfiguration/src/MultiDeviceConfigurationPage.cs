/*
 * Workspace page tied by its attribute to the descriptor. Initialize builds the main view model
 * from the SDK engine and hands it to a new view. Dispose releases that view model and clears the
 * view. If construction fails, the partly built view model is disposed and the error is tracked,
 * leaving View unset.
 */
using Genetec.Sdk.Workspace.Pages;
using System;
using MultiDeviceConfiguration.UI.Views;
using MultiDeviceConfiguration.UI.ViewModels;

namespace MultiDeviceConfiguration
{
    [Page(typeof(MultiDeviceConfigurationDescriptor))]
    public class MultiDeviceConfigurationPage : Page, IDisposable
    {
        /// <summary>
        /// Guards Dispose so the view model is released at most once.
        /// </summary>
        private bool disposed;
        private MultiDeviceConfigurationMainVM viewModel;

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected override void Initialize()
        {
            MultiDeviceConfigurationMainVM mainViewModel = null;

            try
            {
                // Create main ViewModel
                mainViewModel = new MultiDeviceConfigurationMainVM(Workspace.Sdk);

                // Create main View with ViewModel
                View = new MultiDeviceConfigurationMainView(mainViewModel);

                // Store reference for disposal
                viewModel = mainViewModel;
            }
            catch (Exception ex)
            {
                // Covers a failure in the view constructor. viewModel is assigned only after View
                // succeeds, so the field never holds an instance disposed here.
                mainViewModel?.Dispose();
                Tracker.Instance.TrackException(ex, "MultiDeviceConfigurationPage Initialize Exception");
            }
        }

        /// <summary>
        /// With disposing false only the flag is set and nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                viewModel?.Dispose();
                viewModel = null;
                View = null;
            }

            disposed = true;
        }
    }
}
