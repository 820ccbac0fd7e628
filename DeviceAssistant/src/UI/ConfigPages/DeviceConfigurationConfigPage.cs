/*
 * Config page that shows the selected device's own web page, through the same main browser view
 * model as the Device Assistant page. The page shows for any entity that resolves to a video unit.
 * The view model, its browser included, is made before the view, so that the browser starts when
 * the view loads; each activation opens the unit's page once the Accelerator plug-in's credential service answers, and
 * deactivation clears it. Nothing is edited here, so Save has nothing to write.
 */
using System;
using System.Windows.Media;
using DeviceAssistant.UI.ViewModels;
using DeviceAssistant.UI.Views;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Pages;
using SDKHelper;

namespace DeviceAssistant.UI.ConfigPages
{
    public sealed class DeviceConfigurationConfigPage : ConfigPage, IDisposable
    {
        private readonly IEngine engine;
        private readonly MainBrowserVM viewModel;
        private Guid entityGuid;
        private VideoUnit unit;

        public DeviceConfigurationConfigPage(IEngine engine)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            viewModel = new MainBrowserVM(engine, true);
            viewModel.Initialize();
            View = new MainBrowser(viewModel);
        }

        protected override EntityType EntityType => EntityType.VideoUnit;

        protected override string Name => new DeviceAssistantDescriptor().Name;

        protected override ImageSource Image => Properties.Resources.telvonex_device_assistant_for_genetec_24px.ConvertBitmapToImageSource();

        protected override Guid Entity
        {
            get => entityGuid;
            set
            {
                entityGuid = value;
                unit = engine.GetEntity(value)?.GetVideoUnitFromEntity(engine);
                IsVisible = unit != null;
            }
        }

        protected override void Refresh()
        {
        }

        protected override void Activate()
        {
            try
            {
                viewModel.ClearDeviceWebPage();
                if (unit != null && viewModel.InitializeCredentialService())
                {
                    viewModel.OpenDeviceWebPage(unit);
                }
            }
            catch (Exception exception)
            {
                Tracker.Instance.TrackException(exception, "DeviceConfigurationConfigPage Activate Exception");
            }
        }

        protected override void Deactivate()
        {
            viewModel.ClearDeviceWebPage();
        }

        protected override void Save()
        {
        }

        public void Dispose()
        {
            viewModel.Dispose();
        }
    }
}
