/*
 * Workspace page that builds the Device Assistant view model and view when the workspace
 * initializes it, and releases both in Dispose.
 */
using System;

using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Pages;
using Page = Genetec.Sdk.Workspace.Pages.Page;
using SDKHelper;
using DeviceAssistant.Properties;
using DeviceAssistant.UI.ViewModels;
using DeviceAssistant.UI.Views;

namespace DeviceAssistant
{
    /// <summary>
    /// The attribute ties this page to DeviceAssistantDescriptor, which supplies its name, icons,
    /// category and privilege check.
    /// </summary>
    [PageAttribute(typeof(DeviceAssistantDescriptor))]
    public sealed class DeviceAssistantPage : Page, IDisposable
    {
        // View model built for the current page instance.
        private DeviceAssistantMainVM? viewModel;

        /// <summary>
        /// Disposes page-owned resources.
        /// </summary>
        public void Dispose()
        {
            // Also works when Initialize failed, because viewModel stays null in that case.
            viewModel?.Dispose();
            viewModel = null;
            View = null;
        }

        /// <summary>
        /// Builds the Device Assistant page after the workspace initializes it.
        /// </summary>
        protected override void Initialize()
        {
            // The model is held in a local and copied to the field only after the view is built. A
            // failure in either constructor therefore leaves viewModel null, and the half-built
            // model is disposed here rather than in Dispose.
            DeviceAssistantMainVM? pageViewModel = null;

            try
            {
                pageViewModel = new DeviceAssistantMainVM(Workspace.Sdk);

                View = new DeviceAssistantMainView(pageViewModel);
                viewModel = pageViewModel;
            }
            catch (Exception exception)
            {
                pageViewModel?.Dispose();
                Tracker.Instance.TrackException(exception, "DeviceAssistantPage Initialize Exception");
            }
        }
    }
}
