/*
 * Drives the device assistant's main browser view model with no Accelerator role started. In that
 * state, setting up the credential service fails and leaves an error message. An offline video
 * unit gives the VideoUnitOffline text. An online unit is expected to end neither loading nor ok,
 * with the WebView2RuntimeMissing text.
 */
using System.Resources;
using System.Threading.Tasks;
using DeviceAssistant.UI.ViewModels;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Xunit;

namespace Telvonex.Tests
{
    public class DeviceAssistantTests
    {
        [Fact]
        public async Task DeviceWebPageIsRefusedWithoutThePluginForAnOfflineUnitAndWithoutABrowser()
        {
            var resources = new ResourceManager("DeviceAssistant.Properties.Resources", typeof(MainBrowserVM).Assembly);
            var engine = new Engine();
            engine.LogOn("localhost", "admin");
            using (var viewModel = new MainBrowserVM(engine, true))
            {
                // Host is not used here, so no credential plug-in answers and initialization is
                // expected to report failure.
                Assert.False(viewModel.InitializeCredentialService());
                Assert.False(viewModel.IsOkState);
                Assert.False(string.IsNullOrEmpty(viewModel.ErrorMessage));

                var unit = (VideoUnit)engine.CreateEntity("Door camera", EntityType.VideoUnit);
                unit.IsOnline = false;
                await viewModel.OpenDeviceWebPageAsync(unit);
                Assert.True(viewModel.IsUnitOffline);
                Assert.Equal(resources.GetString("VideoUnitOffline"), viewModel.ErrorMessage);

                // The same unit is flipped online so the second call gets past the offline check
                // and reaches the browser step.
                unit.IsOnline = true;
                await viewModel.OpenDeviceWebPageAsync(unit);
                Assert.False(viewModel.IsUnitOffline);
                Assert.False(viewModel.IsOkState);
                Assert.False(viewModel.IsLoading);
                Assert.Equal(resources.GetString("WebView2RuntimeMissing"), viewModel.ErrorMessage);
            }
        }
    }
}
