/*
 * Connects to a camera through its secure command port using the stored credentials, reports
 * whether the object analytics app is installed and running, and reads, creates or updates the
 * object classes of the "GenetecEvent" scenario. GetCapabilitiesAsync goes from credential to
 * Device, app status, multi-sensor check, classifications, get-or-create scenario and event
 * enabling, and returns early whenever a step fails. ApplyObjectClassificationAsync records
 * whether the scenario existed before writing, so the event enabler knows whether a new event must
 * be created. Operations wrapped in the retry helper get five attempts, two seconds apart, on
 * connection failures. Each public method builds its own CGI clients; only the builder and the
 * enabler are shared fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper.CgiClient;
using SDKHelper.CgiClient.JsonParsing.Aoa.Scenario;
using SDKHelper.CgiClient.Network.Applications;
using SDKHelper.CgiClient.Network.Certificate;
using SDKHelper.CgiClient.Network.Exceptions;
using SDKHelper.Devices;
using SDKHelper.RequestManager.Credential;
using SDKHelper.UI.Services;
using MultiDeviceConfiguration.UI.Models;
using MultiDeviceConfiguration.UI.ViewModels;

namespace MultiDeviceConfiguration.UI.Services
{
    /// <summary>
    /// Encapsulates all SDKHelper / CGI interactions with a camera.
    /// Dependencies injected via constructor for full unit-testability.
    /// </summary>
    public class AcapDeviceService : IAcapDeviceService
    {
        /// <summary>
        /// Pause between failed attempts. With five attempts there are four pauses, so a call that
        /// always fails spends about 8 seconds waiting before the error is rethrown.
        /// </summary>
        private static readonly TimeSpan ApplyRetryDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Total number of attempts, including the first one, not the number of extra retries.
        /// </summary>
        private const int ApplyRetryCount = 5;

        /// <summary>
        /// Shared by both paths: it builds classifications from a snapshot when applying, and the
        /// default set when the scenario has to be created.
        /// </summary>
        private readonly ObjectClassificationBuilder classificationBuilder;
        /// <summary>
        /// Turns a scenario into an enabled event for the video unit; also handles reconnection.
        /// </summary>
        private readonly ScenarioEventEnabler scenarioEventEnabler;

        /// <summary>
        /// Default constructor used in production (DI-free).
        /// </summary>
        public AcapDeviceService()
            : this(new ObjectClassificationBuilder(), new ScenarioEventEnabler())
        {
        }

        /// <summary>
        /// Constructor with explicit dependencies for testability.
        /// </summary>
        /// <param name="classificationBuilder">Builds object classification lists and tree nodes.</param>
        /// <param name="scenarioEventEnabler">Enables the scenario event in a hotspot workspace.</param>
        internal AcapDeviceService(ObjectClassificationBuilder classificationBuilder, ScenarioEventEnabler scenarioEventEnabler)
        {
            // With these guards both fields are non-null for the whole life of the instance, so no
            // other method checks them.
            this.classificationBuilder = classificationBuilder ?? throw new ArgumentNullException(nameof(classificationBuilder));
            this.scenarioEventEnabler = scenarioEventEnabler ?? throw new ArgumentNullException(nameof(scenarioEventEnabler));
        }

        /// <inheritdoc />
        public async Task<Device> CreateDeviceAsync(IClientCredentialService clientCredentialService, VideoUnit videoUnit, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the argument checks, so a cancelled token raises
            // OperationCanceledException even when the service argument is null.
            cancellationToken.ThrowIfCancellationRequested();

            if (clientCredentialService == null)
            {
                throw new ArgumentNullException(nameof(clientCredentialService));
            }

            CredentialInfo credential = await clientCredentialService.GetCredentialForItemAsync(videoUnit.Guid, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Only a discovered credential leads to a device. A null credential or any other state
            // is logged and the method returns null, so callers must handle a null Device.
            if (credential == null || credential.CredentialsState != CredentialsState.Active)
            {
                Telvonex.LoggerRegistryConfig.Log.Error(
                    $"Failed to get credentials for {videoUnit.Name}. State={credential?.CredentialsState.ToString() ?? "null"}. Cannot create device connection.");
                return null;
            }

            return CreateDevice(videoUnit, credential.UserName, credential.Password);
        }

        /// <inheritdoc />
        public async Task<DeviceCapabilities> GetCapabilitiesAsync(
            IClientCredentialService clientCredentialService,
            IEngine engine,
            VideoUnit videoUnit,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (clientCredentialService == null)
            {
                throw new ArgumentNullException(nameof(clientCredentialService));
            }
            if (videoUnit == null)
            {
                throw new ArgumentNullException(nameof(videoUnit));
            }

            // Same credential lookup as CreateDeviceAsync, but a failure returns a capabilities
            // object instead of null.
            CredentialInfo credential = await clientCredentialService.GetCredentialForItemAsync(videoUnit.Guid, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            if (credential == null || credential.CredentialsState != CredentialsState.Active)
            {
                Telvonex.LoggerRegistryConfig.Log.Error(
                    $"Failed to get credentials for {videoUnit.Name}. State={credential?.CredentialsState.ToString() ?? "null"}. Cannot create device connection.");
                // UnsupportedDevice and AdministratorRequired are passed through unchanged. A null
                // credential or any other non-discovered state is reported as Error.
                return new DeviceCapabilities
                {
                    CredentialsState = credential != null && (credential.CredentialsState == CredentialsState.UnsupportedDevice || credential.CredentialsState == CredentialsState.AdministratorRequired)
                        ? credential.CredentialsState
                        : CredentialsState.Error,
                };
            }

            Device device = CreateDevice(videoUnit, credential.UserName, credential.Password);
            // The status query is not retried, so a ConnectionException here reaches the caller.
            ApplicationStatusResult applicationStatus = await GetObjectAnalyticsStatusAsync(device, cancellationToken);

            // Filled in before the running check, so an app that is installed but stopped still
            // reports AOAInstalled and its version.
            DeviceCapabilities deviceCapabilities = CreateCapabilities(applicationStatus);
            if (applicationStatus.Status != Status.Running)
            {
                return deviceCapabilities;
            }

            IObjectAnalyticsCgiClient objectAnalyticsCgiClient = new ObjectAnalyticsCgiClient(device);
            // This check is not wrapped in the retry helper, unlike IsMultiSensorDeviceAsync.
            // Multi-sensor devices return without classifications or a scenario.
            if (await objectAnalyticsCgiClient.IsMultiSensorAsync(cancellationToken))
            {
                Telvonex.LoggerRegistryConfig.Log.Info($"{videoUnit.Name} is a multi-sensor device, which is not supported.");
                deviceCapabilities.IsMultiSensor = true;
                return deviceCapabilities;
            }

            // The list of classes the camera supports; never null, since the helper replaces null
            // with an empty list.
            deviceCapabilities.ObjectClassifications = await GetObjectClassificationsAsync(objectAnalyticsCgiClient, cancellationToken);
            (ApiResponseScenario telvonexAccScenario, bool shouldCreateEvent) = await GetOrCreateGenetecScenarioAsync(objectAnalyticsCgiClient, videoUnit, cancellationToken);
            deviceCapabilities.TelvonexAccScenario = telvonexAccScenario;

            // Null means the scenario was neither found nor visible after creation.
            // ScenarioEventReady then keeps its default value.
            if (deviceCapabilities.TelvonexAccScenario == null)
            {
                Telvonex.LoggerRegistryConfig.Log.Error($"GenetecEvent could not be created on {videoUnit.Name}.");
                return deviceCapabilities;
            }

            // shouldCreateEvent is true only when the scenario was created during this call, so
            // the event is not created twice for a scenario that already existed.
            deviceCapabilities.ScenarioEventReady = await scenarioEventEnabler.EnsureEnabledAsync(
                engine,
                videoUnit,
                deviceCapabilities.TelvonexAccScenario,
                shouldCreateEvent,
                cancellationToken);

            return deviceCapabilities;
        }

        /// <inheritdoc />
        public async Task<bool> ApplyObjectClassificationAsync(EntityItemACAPSnapshot currentSnapshot, Device device, IEngine engine, VideoUnit videoUnit, CancellationToken cancellationToken)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (videoUnit == null)
            {
                throw new ArgumentNullException(nameof(videoUnit));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Built before any network call, so a snapshot the builder cannot handle fails before
            // the camera is touched.
            List<ApiRequestObjectClassification> classifications = this.classificationBuilder.BuildClassifications(currentSnapshot);
            IObjectAnalyticsCgiClient objectAnalyticsCgiClient = new ObjectAnalyticsCgiClient(device);
            // This read is used only to learn whether the scenario existed before the write; the
            // scenario is read again after the write.
            ApiResponseScenario initialScenario = await GetGenetecScenarioWithRetryAsync(objectAnalyticsCgiClient, cancellationToken);
            bool scenarioExisted = initialScenario != null;

            // If all five attempts fail, the ConnectionException propagates and the method does
            // not return false.
            await SetScenarioClassificationWithRetryAsync(objectAnalyticsCgiClient, classifications, cancellationToken);
            // The re-read confirms that the write took effect; unlike the first read, it is not
            // retried.
            ApiResponseScenario telvonexAccScenario = await GetGenetecScenarioAsync(objectAnalyticsCgiClient, cancellationToken);

            if (telvonexAccScenario == null)
            {
                Telvonex.LoggerRegistryConfig.Log.Error($"GenetecEvent not found on {videoUnit.Name} after apply.");
                return false;
            }

            // The event is created only when the scenario did not exist before this apply.
            // Otherwise the existing event is only ensured to be enabled.
            return await scenarioEventEnabler.EnsureEnabledAsync(
                engine,
                videoUnit,
                telvonexAccScenario,
                !scenarioExisted,
                cancellationToken);
        }

        /// <inheritdoc />
        public async Task DeleteScenarioAsync(Device device, string scenarioName, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            IObjectAnalyticsCgiClient objectAnalyticsCgiClient = new ObjectAnalyticsCgiClient(device);
            // The name is passed unchanged; nothing here checks it against "GenetecEvent".
            await objectAnalyticsCgiClient.DeleteScenarioAsync(scenarioName, cancellationToken);
        }

        /// <inheritdoc />
        public Task<bool> IsMultiSensorDeviceAsync(Device device, CancellationToken cancellationToken)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            ObjectAnalyticsCgiClient objectAnalyticsCgiClient = new ObjectAnalyticsCgiClient(device);
            // Connection failures are retried up to five times before being rethrown.
            return RetryOnConnectionExceptionAsync(
                () => objectAnalyticsCgiClient.IsMultiSensorAsync(cancellationToken),
                "Multi-Sensor Check",
                cancellationToken);
        }

        /// <inheritdoc />
        public async Task<ApplicationStatusResult> GetObjectAnalyticsStatusAsync(Device device, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            IApplicationsCgiClient applicationsCgiClient = new ApplicationsCgiClient(device);
            // TelvonexApplicationNames.ObjectAnalytics is the application identifier that the
            // status query uses.
            return await applicationsCgiClient.GetApplicationStatusAsync(TelvonexApplicationNames.ObjectAnalytics, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<bool> ControlObjectAnalyticsAsync(Device device, ApplicationControlAction action, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            IApplicationsCgiClient applicationsCgiClient = new ApplicationsCgiClient(device);
            // Sends start, stop or another action to the same application identifier and returns
            // the client's success flag.
            return await applicationsCgiClient.ControlApplicationAsync(TelvonexApplicationNames.ObjectAnalytics, action, cancellationToken);
        }

        /// <inheritdoc />
        public Task<bool> ReconnectAsync(IEngine engine, VideoUnit videoUnit, CancellationToken cancellationToken)
        {
            if (videoUnit == null)
            {
                throw new ArgumentNullException(nameof(videoUnit));
            }

            // Reconnection is entirely the enabler's job; only videoUnit is checked here.
            return this.scenarioEventEnabler.ReconnectAsync(engine, videoUnit, cancellationToken);
        }

        // ---------------------------------------------------------------------------
        // Private helpers — all SDK / CGI interaction belongs here, not in the VM
        // ---------------------------------------------------------------------------

        private static Device CreateDevice(VideoUnit videoUnit, string userName, string password)
        {
            // The address comes from DeviceUtils and the port is the unit's secure command port.
            // AllowHost mode lets the connection trust the device's own certificate.
            return new Device(
                DeviceUtils.GetVideoUnitAddress(videoUnit),
                videoUnit.SecureCommandPort,
                new NetworkCredential(userName, password),
                CertificateValidationMode.AllowHost,
                null);
        }

        /// <summary>
        /// AOARunning is true only for Status.Running. Any other status, including a missing app,
        /// gives false.
        /// </summary>
        private static DeviceCapabilities CreateCapabilities(ApplicationStatusResult applicationStatus)
        {
            return new DeviceCapabilities
            {
                CredentialsState = CredentialsState.Active,
                AOAInstalled = applicationStatus.Exists,
                AOARunning = applicationStatus.Status == Status.Running,
                AOAVersion = applicationStatus.Version,
            };
        }

        private static async Task<List<ApiRequestObjectClassification>> GetObjectClassificationsAsync(
            IObjectAnalyticsCgiClient objectAnalyticsCgiClient,
            CancellationToken cancellationToken)
        {
            // A null capabilities list is turned into an empty one, so callers can enumerate the
            // result without a null check.
            return await objectAnalyticsCgiClient.GetConfigurationCapabilitiesAsync(cancellationToken)
                   ?? new List<ApiRequestObjectClassification>();
        }

        private static Task SetScenarioClassificationWithRetryAsync(
            IObjectAnalyticsCgiClient objectAnalyticsCgiClient,
            List<ApiRequestObjectClassification> classifications,
            CancellationToken cancellationToken)
        {
            // The lambda returns true only so that a void-returning call fits the Task<T>
            // signature of the retry helper; the value is discarded.
            return RetryOnConnectionExceptionAsync(
                async () =>
                {
                    await objectAnalyticsCgiClient.SetScenarioObjectClassificationAsync(
                        "GenetecEvent",
                        classifications,
                        cancellationToken);
                    return true;
                },
                "Apply Object Classification",
                cancellationToken);
        }

        /// <summary>
        /// The second tuple value is true only when this call created the scenario and the re-read
        /// then found it.
        /// </summary>
        private async Task<(ApiResponseScenario Scenario, bool ShouldCreateEvent)> GetOrCreateGenetecScenarioAsync(
            IObjectAnalyticsCgiClient objectAnalyticsCgiClient,
            VideoUnit videoUnit,
            CancellationToken cancellationToken)
        {
            ApiResponseScenario telvonexAccScenario = await GetGenetecScenarioAsync(objectAnalyticsCgiClient, cancellationToken);
            if (telvonexAccScenario != null)
            {
                return (telvonexAccScenario, false);
            }

            Telvonex.LoggerRegistryConfig.Log.Info($"GenetecEvent not found for {videoUnit.Name}, creating with default classifications.");
            // Creation is a single attempt with default classes; a ConnectionException here
            // propagates out of GetCapabilitiesAsync.
            await objectAnalyticsCgiClient.SetScenarioObjectClassificationAsync(
                "GenetecEvent",
                this.classificationBuilder.BuildDefaultClassifications(),
                cancellationToken);

            telvonexAccScenario = await GetGenetecScenarioAsync(objectAnalyticsCgiClient, cancellationToken);
            // If the scenario is still missing after creation, the result is (null, false) and the
            // caller logs the failure.
            return (telvonexAccScenario, telvonexAccScenario != null);
        }

        private static Task<ApiResponseScenario> GetGenetecScenarioWithRetryAsync(
            IObjectAnalyticsCgiClient objectAnalyticsCgiClient,
            CancellationToken cancellationToken)
        {
            return RetryOnConnectionExceptionAsync(
                () => GetGenetecScenarioAsync(objectAnalyticsCgiClient, cancellationToken),
                "Get Scenario",
                cancellationToken);
        }

        /// <summary>
        /// Only ConnectionException is caught. Any other exception, and cancellation, leaves on the
        /// first attempt. A success on any attempt returns at once. For example, fail, fail,
        /// success returns after two 2-second pauses.
        /// </summary>
        private static async Task<T> RetryOnConnectionExceptionAsync<T>(
            Func<Task<T>> operation,
            string operationName,
            CancellationToken cancellationToken)
        {
            ConnectionException lastException = null;

            for (int retryIndex = 0; retryIndex < ApplyRetryCount; retryIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    return await operation();
                }
                catch (ConnectionException exception)
                {
                    lastException = exception;
                    // Reports the attempt number starting at 1, so the entries read 1 to 5.
                    Tracker.Instance.TrackEvent($"{operationName} Failed", "Attempt count:", retryIndex + 1);

                    // No pause after the last attempt, so the error is raised without an extra
                    // 2-second wait.
                    if (retryIndex < ApplyRetryCount - 1)
                    {
                        // The delay observes the token, so cancelling during a pause stops the
                        // retries at once.
                        await Task.Delay(ApplyRetryDelay, cancellationToken);
                    }
                }
            }

            Tracker.Instance.TrackError($"{operationName} Aborted", null, $"Failed after {ApplyRetryCount} attempts");
            // Rethrows the last connection error. The fallback exception is reached only if the
            // loop made no attempt.
            throw lastException ?? new ConnectionException($"{operationName} failed after retries.");
        }

        private static async Task<ApiResponseScenario> GetGenetecScenarioAsync(
            IObjectAnalyticsCgiClient objectAnalyticsCgiClient,
            CancellationToken cancellationToken)
        {
            List<ApiResponseScenario> scenarios = await objectAnalyticsCgiClient.GetScenariosAsync(cancellationToken)
                                               ?? new List<ApiResponseScenario>();

            // The match ignores case and skips null entries. If several scenarios share the name,
            // the first one is used.
            return scenarios.FirstOrDefault(s => string.Equals(s?.Name, "GenetecEvent", StringComparison.OrdinalIgnoreCase));
        }
    }
}
