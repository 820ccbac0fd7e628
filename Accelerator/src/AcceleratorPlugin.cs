/*
 * Runs inside the Security Center server and answers two SDK requests for administrator users: one
 * for a video unit's temporary login credentials and one for server and version details.
 * OnPluginStart registers both handlers and reads the server version once, which decides whether
 * credential requests are served. It then creates the CredentialManager that caches credentials
 * and, when tracking is enabled, starts a background task that later reports a device census. The
 * version fields, the support flag and isRunning are set at start and read by the handlers and by
 * telemetry. Dispose clears isRunning, cancels the background task, disposes the credential
 * manager and removes both handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Requests;
using Genetec.Sdk.Workflows;
using SDKHelper;
using SDKHelper.Devices;
using SDKHelper.RequestManager.Credential;
using SDKHelper.RequestManager.ServerInfo;
using SDKHelper.Services;
using SDKHelper.Tracking;
using SDKHelper.Logging;
using Accelerator.Properties;
using Accelerator.Services;
using Newtonsoft.Json;

namespace Accelerator
{
    [PluginProperty(typeof(AcceleratorPluginDescriptor))]
    public class AcceleratorPlugin : Plugin
    {
        /// <summary>
        /// Used as minutes: TrackDevicesAsync waits 15 minutes after start before it counts
        /// devices, and a Dispose within that window cancels the wait so nothing is reported.
        /// </summary>
        private const int DeviceCollectionDelay = 15;
        /// <summary>
        /// A unit whose IPAddress compares equal to this string goes into the hashed device list
        /// even when IsTelvonexDevice rejects its model.
        /// </summary>
        private const string LocalhostIPAddress = "127.0.0.1";
        /// <summary>
        /// Handed to GenetecVersionService.IsAtLeast at start; the result decides whether
        /// credential requests are served or answered with NotSupportedException.
        /// </summary>
        private static readonly Version MinimumCredentialsVersion = new Version(5, 12, 2);

        /// <summary>
        /// Created in OnPluginStart and nulled in Dispose; every served credential request goes
        /// through it.
        /// </summary>
        private ICredentialManager credentialManager;
        /// <summary>
        /// Stays false until OnPluginStart computes it, so requests arriving earlier, or after a
        /// start that failed first, get NotSupportedException once they pass the admin check.
        /// </summary>
        private bool isCredentialsSupported;
        private Version pluginVersion;
        private Version serverVersion;
        /// <summary>
        /// Created at start, then cancelled and disposed in Dispose to stop the delayed device
        /// census.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Sent to ServerInfo callers as AdminToolPluginRunning. It is true only after every
        /// earlier start step succeeded, and false again once Dispose begins.
        /// </summary>
        private bool isRunning;

        protected override void OnPluginLoaded()
        {
            try
            {
                // Init keeps throwOnError at true, so a failed tracking setup lands in the catch
                // below, which reports through whatever Tracker.Instance holds at that moment.
                Tracker.Init("AAC");
                Log.Init(new SecurityCenterLogger());

                AssemblyResolver.Register(typeof(AcceleratorPlugin).Assembly);

                pluginVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Log.Debug($"Load Accelerator plugin version: {pluginVersion}");

                // OnPluginStart later sends an entry under the same PluginState name saying the
                // plugin started; if start throws before that, only this warning has been sent.
                ModifyPluginState(new PluginStateEntry("PluginState", "Plugin is starting") { IsWarning = true });
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "OnPluginLoaded failed");
            }
        }

        protected override void OnPluginStart()
        {
            try
            {
                Log.Debug("Accelerator OnPluginStart");

                // Handlers are registered before the version, support flag and manager are set, so
                // early requests meet the default false flag.
                Engine.RequestManager.AddRequestHandler<CredentialRequest, CredentialResponse>(OnCredentialRequestReceived);
                Engine.RequestManager.AddRequestHandler<ServerInfoRequest, ServerInfoResponse>(OnServerInfoRequestReceived);

                serverVersion = GetServerVersion();
                Tracker.Instance.SetProperty("Genetec Security Center server version", serverVersion.ToString());

                isCredentialsSupported = GenetecVersionService.IsAtLeast(serverVersion, MinimumCredentialsVersion);
                credentialManager = new CredentialManager(Engine);

                cancellationTokenSource = new CancellationTokenSource();
                // Task.Run keeps the 15-minute wait off the start thread; the task is not
                // observed, so TrackDevicesAsync catches its own exceptions.
                if (TrackerFactory.Enabled)
                {
                    Task.Run(() => TrackDevicesAsync(cancellationTokenSource.Token));
                }

                isRunning = true;

                ModifyPluginState(new PluginStateEntry("PluginState", "Plugin started"));

                // Sent after isRunning is set, so a failure here still leaves the plugin reported
                // as started and running.
                TrackServerInfo();
            }
            catch (MissingMethodException ex)
            {
                // Tracked apart from other failures so a method missing from the loaded SDK
                // assembly can be told apart; neither kind is rethrown.
                Tracker.Instance.TrackException(ex, "MissingMethodException in OnPluginStart");
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Accelerator OnPluginStart Failed");
            }
        }

        protected void OnCredentialRequestReceived(CredentialRequest request, RequestCompletion<CredentialResponse> completion)
        {
            // Not awaited: the handler returns at once, and HandleCredentialRequestAsync completes
            // the request later, turning failures into completion errors.
            HandleCredentialRequestAsync(request, completion);
        }

        protected void OnServerInfoRequestReceived(ServerInfoRequest request, RequestCompletion<ServerInfoResponse> completion)
        {
            HandleServerInfoRequest(request, completion);
        }

        protected override void OnQueryReceived(ReportQueryReceivedEventArgs args)
        {
            // No query handling is needed for this plugin
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Cleared first so a server-info request answered during teardown already
                    // reports the plugin as not running.
                    isRunning = false;

                    if (cancellationTokenSource != null)
                    {
                        // Ends the census wait or loop with OperationCanceledException, which
                        // TrackDevicesAsync swallows.
                        cancellationTokenSource.Cancel();
                        cancellationTokenSource.Dispose();
                        cancellationTokenSource = null;
                    }

                    if (credentialManager != null)
                    {
                        credentialManager.Dispose();
                        credentialManager = null;
                    }

                    if (Engine != null)
                    {
                        Engine.RequestManager.RemoveRequestHandler<CredentialRequest, CredentialResponse>(OnCredentialRequestReceived);
                        Engine.RequestManager.RemoveRequestHandler<ServerInfoRequest, ServerInfoResponse>(OnServerInfoRequestReceived);
                    }
                }
            }
            catch (Exception ex)
            {
                // All teardown steps share one try, so a failure is tracked, not rethrown, and the
                // steps after it are skipped.
                Tracker.Instance.TrackException(ex, "Dispose failed");
            }
        }

        private Version GetServerVersion()
        {
            return GenetecVersionService.GetServerVersion(Engine);
        }

        private void TrackServerInfo()
        {
            // Looked up on every call, unlike the server version; a null result is sent as "None".
            var driverPackVersion = GenetecVersionService.GetInstalledDriverPackVersion();

            Tracker.Instance.TrackEvent("Server Info", new Dictionary<string, string>
            {
                { "GenetecVersion", serverVersion?.ToString() },
                { "AcceleratorServerVersion", pluginVersion?.ToString() },
                { "IsCredentialsSupported", isCredentialsSupported.ToString() },
                { "DriverPackVersion", driverPackVersion?.ToString() ?? "None"}
            });
        }

        /// <summary>
        /// Runs once per start: after the delay it preloads entities, counts video units, areas and
        /// cameras, and sends one "Device Collection" event.
        /// </summary>
        private async Task TrackDevicesAsync(CancellationToken ct)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(DeviceCollectionDelay), ct);

                // Started after the delay, so DeviceTrackingDurationMS covers only the preload and
                // counting.
                var stopwatch = Stopwatch.StartNew();
                await EntityPrefetchSingletonService.Instance.PreloadEntitiesAsync(Engine.ReportManager);

                var videoUnits = Engine.GetEntities(EntityType.VideoUnit).OfType<VideoUnit>().ToList();
                var nonTelvonexDevicesCount = 0;
                var videoUnitsUsingPublicAddress = 0;
                var totalAreas = Engine.GetEntities(EntityType.Area).Count(entity => entity is Area);
                var totalCameras = Engine.GetEntities(EntityType.Camera).Count(entity => entity is Camera);
                var unknownModelCounter = 0;
                var deviceList = new Dictionary<string, string>(); // Hashed MAC address as key, model as value

                foreach (var videoUnit in videoUnits)
                {
                    // Checked per unit so Dispose can stop a long loop; no event is sent then.
                    ct.ThrowIfCancellationRequested();

                    if (DeviceUtils.UsesPublicAddress(videoUnit))
                    {
                        videoUnitsUsingPublicAddress++;
                    }

                    DeviceType deviceType;

                    // deviceType is not used further; units failing both tests are only counted.
                    if (DeviceHelper.IsTelvonexDevice(videoUnit.Model, out deviceType) || LocalhostIPAddress.Equals(videoUnit.IPAddress))
                    {
                        var macAddress = videoUnit.MacAddress?.ToString();
                        // Units without a MAC get numbered placeholder keys so they don't
                        // overwrite each other: two such units become Unknown_1 and Unknown_2.
                        var hashedMac = !string.IsNullOrEmpty(macAddress)
                            ? HashMacAddress(macAddress)
                            : $"Unknown_{++unknownModelCounter}";

                        // The indexer overwrites on a repeated key, so TelvonexVideoUnits counts
                        // distinct keys: three listed units sharing one MAC give 1.
                        deviceList[hashedMac] = videoUnit.Model;
                    }
                    else
                    {
                        nonTelvonexDevicesCount++;
                    }
                }

                // The whole map goes into a single event property as one JSON object string.
                string deviceListJson = JsonConvert.SerializeObject(deviceList);

                Tracker.Instance.TrackEvent("Device Collection", new Dictionary<string, string>
                {
                    { "TelvonexVideoUnits", deviceList.Count.ToString() },
                    { "NonTelvonexVideoUnits", nonTelvonexDevicesCount.ToString() },
                    { "VideoUnitsUsingPublicAddress", videoUnitsUsingPublicAddress.ToString() },
                    { "TotalAreas", totalAreas.ToString() },
                    { "CameraCount", totalCameras.ToString() },
                    { "DeviceTrackingDurationMS", stopwatch.ElapsedMilliseconds.ToString() },
                    { "DeviceList", deviceListJson }
                });
            }
            catch (OperationCanceledException)
            {
                // Task was cancelled, do nothing
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "TrackDevicesAsync failed");
            }
        }

        /// <summary>
        /// The caller must be an administrator, then the server must meet
        /// MinimumCredentialsVersion; only then is the credential manager asked. Each branch ends
        /// in SetResponse or SetError.
        /// </summary>
        private async Task HandleCredentialRequestAsync(CredentialRequest request, RequestCompletion<CredentialResponse> completion)
        {
            try
            {
                if (IsAdmin(completion.RequestContext.SourceUser))
                {
                    if (isCredentialsSupported)
                    {
                        completion.SetResponse(await GetCredentialsAsync(request));
                    }
                    else
                    {
                        completion.SetError(new NotSupportedException($"Temporary credentials require Security Center {MinimumCredentialsVersion}" +
                                                                      $" or higher. Current version: {serverVersion}"));
                    }
                }
                else
                {
                    completion.SetError(new UnauthorizedAccessException("Administrator privileges required"));
                }
            }
            catch (Exception ex)
            {
                // Two denied-request types are matched by the inner exception's full type name.
                // They are answered as a normal response with
                // CredentialsState.AdministratorRequired, not as an error.
                if (ex.InnerException != null && (ex.InnerException.GetType().FullName == "Genetec.Synergis.Common.Interfaces.DatastoreProxy.Workflows.CredentialRequestDeniedException"
                    || ex.InnerException.GetType().FullName == "Genetec.Synergis.Common.Interfaces.DatastoreProxy.Workflows.ActionRequestDeniedException"))
                {
                    Log.Info("CredentialRequestDeniedException: The license does not have permission to get credentials. Reactivating the license in server admin may fix this.");
                    Tracker.Instance.TrackEvent("CredentialRequestDeniedException");
                    completion.SetResponse(new CredentialResponse()
                    {
                        Reply = new CredentialInfo()
                        {
                            CredentialsState = CredentialsState.AdministratorRequired
                        }
                    });
                }
                else
                {
                    completion.SetError(ex);
                    Tracker.Instance.TrackException(ex, "HandleCredentialRequestAsync failed");
                }
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters: SHA-256 yields 32 bytes, which BitConverter writes
        /// as dash-joined hex pairs before the dashes are removed. Differently formatted text for
        /// one MAC gives different keys.
        /// </summary>
        private string HashMacAddress(string macAddress)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(macAddress));
                return BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private void HandleServerInfoRequest(ServerInfoRequest request, RequestCompletion<ServerInfoResponse> completion)
        {
            try
            {
                // Same admin gate as credential requests but no version check; GetServerInfo
                // catches its own errors.
                if (IsAdmin(completion.RequestContext.SourceUser))
                {
                    completion.SetResponse(GetServerInfo());
                }
                else
                {
                    completion.SetError(new UnauthorizedAccessException("Administrator privileges required"));
                }
            }
            catch (Exception ex)
            {
                completion.SetError(ex);
                Tracker.Instance.TrackException(ex, "HandleServerInfoRequest failed");
            }
        }

        /// <summary>
        /// False when Engine is null or the GUID resolves to no User, so unknown callers get the
        /// unauthorized error.
        /// </summary>
        private bool IsAdmin(Guid sourceUser)
        {
            var user = Engine?.GetEntity<User>(sourceUser);
            return user != null && user.IsAdministrator;
        }

        private async Task<CredentialResponse> GetCredentialsAsync(CredentialRequest request)
        {
            // request.Message is used as the video unit GUID; non-active states come back as the
            // reply, not as errors.
            var credentialInfo = await credentialManager.TryGetCredentialAsync(request.Message);

            return new CredentialResponse()
            {
                Reply = credentialInfo
            };
        }

        private ServerInfoResponse GetServerInfo()
        {
            var serverInfo = new ServerInfoResponse();

            // If building the data throws, for example in the driver pack lookup, Reply is never
            // assigned and the response is returned without it.
            try
            {
                serverInfo.Reply = new ServerInfoData()
                {
                    GenetecServerVersion = serverVersion,
                    TelvonexSCServerVersion = pluginVersion,
                    IsCredentialsSupported = isCredentialsSupported,
                    AdminToolPluginRunning = isRunning,
                    DriverPackVersion = GenetecVersionService.GetInstalledDriverPackVersion()
                };
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "GetServerInfo failed");
            }

            return serverInfo;
        }
    }

    public class AcceleratorPluginDescriptor : PluginDescriptor
    {
        public override string Description => "TELVONEX Accelerator gives system administrators and integrators tools for easy configuration and operations of Telvonex devices.";
        public override string Name => Globals.TelvonexAcceleratorName;
        public override Guid PluginGuid => Globals.TelvonexAcceleratorPluginGuid;
        public override string SpecificDefaultConfig => null;
        public override bool IsSingleInstance => true;
        public override System.Drawing.Bitmap SmallImage => new System.Drawing.Bitmap(Resources.TELVONEXAcceleratorSmall);
        public override System.Drawing.Bitmap LargeImage => new System.Drawing.Bitmap(Resources.TELVONEXAcceleratorLarge);
    }
}
