/*
 * The camera operations the analytics page needs: connecting with the stored credentials, reading
 * what the device can do, applying or deleting the analytics scenario, and controlling the
 * analytics application. AcapDeviceService implements it over the device's CGI interface.
 */
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper.CgiClient;
using SDKHelper.CgiClient.Network.Applications;
using SDKHelper.UI.Services;
using MultiDeviceConfiguration.UI.Models;
using MultiDeviceConfiguration.UI.ViewModels;

namespace MultiDeviceConfiguration.UI.Services
{
    public interface IAcapDeviceService
    {
        Task<Device> CreateDeviceAsync(IClientCredentialService clientCredentialService, VideoUnit videoUnit, CancellationToken cancellationToken);

        Task<DeviceCapabilities> GetCapabilitiesAsync(IClientCredentialService clientCredentialService, IEngine engine, VideoUnit videoUnit, CancellationToken cancellationToken);

        Task<bool> ApplyObjectClassificationAsync(EntityItemACAPSnapshot currentSnapshot, Device device, IEngine engine, VideoUnit videoUnit, CancellationToken cancellationToken);

        Task DeleteScenarioAsync(Device device, string scenarioName, CancellationToken cancellationToken);

        Task<bool> IsMultiSensorDeviceAsync(Device device, CancellationToken cancellationToken);

        Task<ApplicationStatusResult> GetObjectAnalyticsStatusAsync(Device device, CancellationToken cancellationToken);

        Task<bool> ControlObjectAnalyticsAsync(Device device, ApplicationControlAction action, CancellationToken cancellationToken);

        Task<bool> ReconnectAsync(IEngine engine, VideoUnit videoUnit, CancellationToken cancellationToken);
    }
}
