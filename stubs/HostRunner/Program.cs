// Stand-in for the host program: it plays the server that starts the server plug-ins (TelvonexRtspServer, Accelerator)
// for their roles, the body-worn live role as its config page saves it, a Telvonex camera unit
// (the camera stand-in) as the multi-device page works on it, and the clients that load the client
// modules (EllaRel, MultiDeviceConfiguration, DeviceAssistant, VisitorEntry) into a workspace of their application type, through the SDK
// stand-in. It is not the host.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using BwSDKHelper;
using BwSDKHelper.Config;
using CameraStandIn;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Entities.Video.HardwareSpecific.Telvonex;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Workspace.Services;
using MultiDeviceConfiguration.UI.Services;
using MultiDeviceConfiguration.UI.ViewModels;
using Newtonsoft.Json.Linq;
using SDKHelper.Devices;
using SDKHelper.Services;

namespace HostRunner
{
    public static class Program
    {
        private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(45);
        private static string relayLog;
        private static long relayLogPosition;

        public static int Main(string[] args)
        {
            using var engine = new Engine();
            engine.LogOn("localhost", "admin");
            engine.LoggedUser.IsAdministrator = true;
            var server = (Server)engine.CreateEntity("Server", EntityType.Server);
            server.IsMainServer = true;
            server.Version = new Version(5, 13, 4000, 0);
            var archiver = engine.Add(new ArchiverRole(engine, Guid.NewGuid(), "Archiver"));
            archiver.RoleServers.Add(server.Guid);
            var liveRole = engine.Add(new Role(engine, Guid.NewGuid(), "Telvonex body worn live") { SubType = BwGlobals.BwLivePluginGuid });

            var accelerator = StartPlugin(engine, typeof(Accelerator.AcceleratorPlugin), role => { });
            // The RTSP server config page's log level, so that the relay's output reaches the plug-in's log.
            var rtsp = (TelvonexRtspServer.TelvonexBwRtspServerPlugin)StartPlugin(engine, typeof(TelvonexRtspServer.TelvonexBwRtspServerPlugin),
                role => role.SpecificConfiguration = new RtspServerConfig { LogLevel = RtspServerLogLevel.Normal }.SerializeToString());
            relayLog = Telvonex.LoggerRegistryConfig.RegistryLogWriter.ReadSettings("BwLiveLogger").FilePath;
            relayLogPosition = File.Exists(relayLog) ? new FileInfo(relayLog).Length : 0;
            Console.WriteLine($"TelvonexBwRtspServerPlugin: {WaitForState(rtsp, "Add and configure")}");

            Console.WriteLine("== RTSP server: the live role saved as its config page saves it (config, then the password on the RTSP roles)");
            var config = new BwLiveConfig { SignalingServerAddress = "https://localhost:8443/", SignalingServerUserName = "operator", Archiver = archiver.Guid };
            SavePassword(engine, liveRole, config, "first-password");
            Console.WriteLine($"TelvonexBwRtspServerPlugin: {WaitForState(rtsp, "started")}");
            var relay = WaitForRelay(0);
            Console.WriteLine($"relay running, pid {relay}; it printed: {string.Join(" | ", RelayLines())}");

            Console.WriteLine("== RTSP server: the live role's config saved again with another user name");
            config.SignalingServerUserName = "supervisor";
            liveRole.SpecificConfiguration = config.SerializeToString();
            relay = WaitForRelay(relay);
            Console.WriteLine($"relay restarted, pid {relay}; it printed: {string.Join(" | ", RelayLines())}");

            Console.WriteLine("== RTSP server: a new password written to the RTSP roles, then the page's change notice sent");
            var rtspRoles = RtspServerRoles(engine);
            foreach (var role in rtspRoles) BwLiveRestrictedConfiguration.WritePassword(role, Secure("second-password"));
            foreach (var role in rtspRoles.Where(r => r.IsOnline))
            {
                engine.RequestManager.SendRequestAsync<RestrictedConfigurationValueChanged, VoidResponse>(role.Guid, BwLiveRestrictedConfiguration.CreatePasswordChangedNotification()).Wait();
                Console.WriteLine($"notice answered by role {role.Guid}");
            }

            relay = WaitForRelay(relay);
            Console.WriteLine($"relay restarted, pid {relay}; the new password's fingerprint is {Fingerprint("second-password")}; it printed: {string.Join(" | ", RelayLines())}");

            Console.WriteLine("== RTSP server: the relay killed");
            Process.GetProcessById(relay).Kill();
            Console.WriteLine($"TelvonexBwRtspServerPlugin: {WaitForState(rtsp, "exited")}");
            var watch = Stopwatch.StartNew();
            relay = WaitForRelay(relay);
            Console.WriteLine($"relay restarted after {watch.Elapsed.TotalSeconds:0} s, pid {relay}; TelvonexBwRtspServerPlugin: {WaitForState(rtsp, "started")}");

            Console.WriteLine("== Multi-device configuration on a camera stand-in unit with no configuration");
            MultiDeviceConfigurationAsync(engine).Wait();

            // Client modules build their WPF views while they load: under Mono, which has no WPF,
            // each one reports the missing assembly instead.
            Console.WriteLine("== Client modules");
            foreach (var (applicationType, moduleType) in new[]
            {
                (ApplicationType.ConfigurationTool, typeof(EllaRel.EllaRelModule)),
                (ApplicationType.Monitoring, typeof(MultiDeviceConfiguration.MultiDeviceConfigurationModule)),
                (ApplicationType.MonitoringSwitchboard, typeof(DeviceAssistant.DeviceAssistantModule)),
                (ApplicationType.ExpertClient, typeof(VisitorEntry.VisitorEntryModule)),
            })
            {
                try
                {
                    var workspace = new Genetec.Sdk.Workspace.Workspace(engine, applicationType);
                    workspace.LoadModule(moduleType);
                    var pages = ((ConfigurationService)workspace.Services.Get<IConfigurationService>()).Pages;
                    Console.WriteLine($"{moduleType.Name} loaded in {applicationType}: {workspace.Tasks.Count} tasks, {pages.Count} config pages, " +
                                      $"{workspace.Components.Count} components, {workspace.Options.Count} options");
                    workspace.UnloadModules();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{moduleType.Name} not loaded in {applicationType}: {(e.InnerException ?? e).Message}");
                }
            }

            Console.WriteLine("== Plug-ins disposed");
            accelerator.Dispose();
            rtsp.Dispose();
            Thread.Sleep(500);
            Console.WriteLine($"relay {relay} {(IsRunning(relay) ? "still running" : "stopped")}");
            return accelerator.States.Count > 0 && !IsRunning(relay) ? 0 : 1;
        }

        /// <summary>Creates the plug-in's role from its descriptor, as the server does when a role is added, and starts it.</summary>
        private static Plugin StartPlugin(Engine engine, Type pluginType, Action<Role> configure)
        {
            var property = (PluginPropertyAttribute)Attribute.GetCustomAttribute(pluginType, typeof(PluginPropertyAttribute));
            var descriptor = (PluginDescriptor)Activator.CreateInstance(property.DescriptorType);
            var role = engine.Add(new Role(engine, Guid.NewGuid(), descriptor.Name) { SubType = descriptor.PluginGuid, SpecificConfiguration = descriptor.SpecificDefaultConfig ?? string.Empty });
            configure(role);
            var plugin = (Plugin)Activator.CreateInstance(pluginType);
            plugin.Initialize(engine, role.Guid);
            Console.WriteLine($"{descriptor.Name} started for role {role.Guid}");
            return plugin;
        }

        /// <summary>What the live config page's Save writes: the password on its role and every RTSP server role, then the config with the password flag and a new version.</summary>
        private static void SavePassword(Engine engine, Role liveRole, BwLiveConfig config, string password)
        {
            config.HasPassword = true;
            config.PasswordVersion++;
            BwLiveRestrictedConfiguration.WritePassword(liveRole, Secure(password));
            foreach (var role in RtspServerRoles(engine)) BwLiveRestrictedConfiguration.WritePassword(role, Secure(password));
            liveRole.SpecificConfiguration = config.SerializeToString();
        }

        private static Role[] RtspServerRoles(Engine engine) => SDKHelper.RoleHelper.FindAllRolesBySubType(engine, BwGlobals.BwRtspServerPluginGuid);

        private static async Task MultiDeviceConfigurationAsync(Engine engine)
        {
            using var camera = new CameraServer();
            camera.Applications.Add(new CameraApplication("objectanalytics", "1.4.2", true, "TELVONEX Object Analytics"));
            camera.ObjectClassifications = JArray.Parse("[{'type':'human'},{'type':'vehicle','subTypes':[{'type':'car'}]}]");
            var unit = (VideoUnit)engine.CreateEntity("Entrance unit", EntityType.VideoUnit);
            unit.IPAddress = "127.0.0.1";
            unit.SecureCommandPort = camera.Port;
            var cameraEntity = (Camera)engine.CreateEntity("Entrance", EntityType.Camera);
            cameraEntity.Unit = unit.Guid;
            unit.Cameras.Add(cameraEntity.Guid);
            Console.WriteLine($"unit {unit.Name} at {unit.IPAddress}:{unit.SecureCommandPort}, hardware configuration {(unit.HardwareConfiguration == null ? "none" : "present")}");

            // The page's view model is WPF-bound, which Mono can't load: its two gate checks run here as it runs them.
            using var coordinator = new PluginCredentialCoordinator(engine, Telvonex.ApplicationTracking.TrackerFactory.Instance);
            var serverCheck = coordinator.TryInitialize(out var initialization) ? ValidateServer(await coordinator.ServerInfoTask) : initialization;
            var blocked = !ScenarioEventApiCapability.IsSupported || !serverCheck.IsValid;
            Console.WriteLine($"multi-device page: SDK check {(ScenarioEventApiCapability.IsSupported ? "passed" : ScenarioEventApiCapability.UnsupportedMessage)}, " +
                              $"server check {(serverCheck.IsValid ? "passed" : serverCheck.ErrorMessage)}: {(blocked ? "Blocked" : "not Blocked")}");

            var devices = new AcapDeviceService();
            var capabilities = await devices.GetCapabilitiesAsync(coordinator.CredentialService, engine, unit, CancellationToken.None);
            Console.WriteLine($"capabilities: credentials {capabilities.CredentialsState}, analytics {(capabilities.AOARunning ? "running" : "stopped")} {capabilities.AOAVersion}, " +
                              $"classes {string.Join("/", capabilities.ObjectClassifications.Select(c => c.Type))}, scenario {capabilities.TelvonexAccScenario?.Name}, ScenarioEventReady {capabilities.ScenarioEventReady}");
            var unitConfiguration = (TelvonexUnitConfiguration)unit.HardwareConfiguration;
            Console.WriteLine($"unit configuration read by its driver: events {string.Join(", ", unitConfiguration.Applications.SelectMany(a => a.Events).Select(e => e.Name))}, subscribed {string.Join(", ", unitConfiguration.SubscribedEvents)}");

            // The apply orchestrator's steps for one row: classes, then the action on the camera.
            var events = new TelvonexEventActionService(engine, new EventActionFactory(engine));
            var snapshot = new EntityItemACAPSnapshot(true, true, false, false, false, false, false, false, "Recording until off", TimeSpan.FromSeconds(30), null);
            var device = await devices.CreateDeviceAsync(coordinator.CredentialService, unit, CancellationToken.None);
            var applied = await devices.ApplyObjectClassificationAsync(snapshot, device, engine, unit, CancellationToken.None);
            await events.ApplyActionAsync(cameraEntity, snapshot.SelectedActionType, snapshot.SelectedAlarm, snapshot.RecordingDuration);
            var customEvents = engine.GetEntity<SystemConfiguration>(SdkGuids.SystemConfiguration).CustomEventService.CustomEvents;
            Console.WriteLine($"apply: classes written {applied} ({camera.AnalyticsConfiguration["scenarios"][0]["objectClassifications"]?.ToString(Newtonsoft.Json.Formatting.None)}); " +
                              $"links on {cameraEntity.Name}: {string.Join("; ", cameraEntity.EventToActions.Select(l => $"{customEvents.First(c => c.Id == l.CustomEventId).Name} -> {l.Action.GetType().Name}"))}; " +
                              $"read back as {events.GetActionConfiguration(cameraEntity).ActionType}");

            Console.WriteLine($"device assistant URL of {unit.Name}: {unit.GetVideoUnitHTTPSAddress()}");
        }

        /// <summary>The view model's own server rule (the general check, then the driver-pack table).</summary>
        private static PluginCredentialValidationResult ValidateServer(SDKHelper.RequestManager.ServerInfo.ServerInfoData serverInfo)
            => (PluginCredentialValidationResult)typeof(ACAPVM).GetMethod("ValidateServer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { serverInfo });

        private static string WaitForState(Plugin plugin, string part)
        {
            var watch = Stopwatch.StartNew();
            string state;
            while (!(state = string.Join("; ", plugin.States)).Contains(part) && watch.Elapsed < StateTimeout) Thread.Sleep(100);
            return state;
        }

        /// <summary>The relay process that runs now and is not the one given, waiting for it to start.</summary>
        private static int WaitForRelay(int previous)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < StateTimeout)
            {
                var current = RelayProcesses().Where(id => id != previous).ToList();
                if (current.Count > 0 && !IsRunning(previous)) return current[0];
                Thread.Sleep(100);
            }

            return previous;
        }

        /// <summary>Under Mono a managed program runs as mono, so the relay stand-in is found by its command line.</summary>
        private static IEnumerable<int> RelayProcesses() => Directory.Exists("/proc")
            ? Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit))
                .Where(pid => { try { return File.ReadAllText($"/proc/{pid}/cmdline").Contains("bws-live-rtsp-server"); } catch (IOException) { return false; } })
                .Select(int.Parse).ToList()
            : Process.GetProcessesByName("bws-live-rtsp-server").Select(p => p.Id).ToList();

        private static bool IsRunning(int pid) => pid != 0 && RelayProcesses().Contains(pid);

        /// <summary>The relay's lines that the plug-in logged since the last call.</summary>
        private static IEnumerable<string> RelayLines()
        {
            Thread.Sleep(500);
            using var stream = new FileStream(relayLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Position = relayLogPosition;
            var text = new StreamReader(stream).ReadToEnd();
            relayLogPosition = stream.Length;
            return text.Split('\n').Where(line => line.Contains("[streaming server]")).Select(line => line.Substring(line.IndexOf("[streaming server]") + 19).Trim()).ToList();
        }

        private static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text) secure.AppendChar(c);
            return secure;
        }

        /// <summary>The fingerprint the relay stand-in prints in place of the password.</summary>
        private static string Fingerprint(string password)
        {
            using var sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Take(4).Select(b => b.ToString("x2")));
        }
    }
}
