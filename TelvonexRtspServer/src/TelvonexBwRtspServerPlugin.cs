/*
 * Hosts the RTSP restreaming role inside the platform. Loading sets up tracking, logging and
 * assembly resolution, and subscribes to entity invalidation. Starting builds a configuration
 * loader, a cleaner for leftover processes of the two executables beside the plugin assembly, and
 * a startup manager that runs the server in the background. Invalidation events reach the same
 * manager, which restarts only when the loader reports a real configuration change. State reports
 * flow back through ReportPluginState.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Telvonex.LoggerRegistryConfig;
using TelvonexRtspServer.Config;
using TelvonexRtspServer.ServerProcess;
using BwSDKHelper.Config;
using BwSDKHelper.Logging;
using BwSDKHelper.Process;
using Genetec.Sdk;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Requests;
using SDKHelper;
using Role = Genetec.Sdk.Entities.Role;

namespace TelvonexRtspServer
{
    [PluginProperty(typeof(TelvonexRtspServerPluginDescriptor))]
    public class TelvonexBwRtspServerPlugin : Plugin
    {
        private const string RtspServerExeName = "bws-live-rtsp-server.exe";
        private const string ConnectorExeName = "bws-live-connector.exe";
        private Version pluginVersion;
        private ServerStartupManager startupManager;

        protected override void OnPluginLoaded()
        {
            try
            {
                // Tracking is set up first so the catch below can report through it; if Init
                // itself throws, Tracker.Instance still holds its default instance.
                Tracker.Init(prefix: "BWL");
                Log.Init(new BwLiveLogger());
                AssemblyResolver.Register(typeof(TelvonexBwRtspServerPlugin).Assembly);
                pluginVersion =
                    Assembly.GetExecutingAssembly().GetName().Version;

                Log.Debug($"Load Rtsp server plugin version: {pluginVersion}");
                // Subscribed at load time, before a startup manager exists; the handler returns
                // early until OnPluginStart has created one.
                Engine.EntitiesInvalidated += EngineOnEntitiesInvalidated;
            }
            catch (Exception e)
            {
                Tracker.Instance.TrackException(e, "OnPluginLoaded Rtsp Server Failed");
            }
        }

        protected override void OnPluginStart()
        {
            try
            {
                Log.Debug("TelvonexBwRtspServer OnPluginStart");
                var configLoader = new PluginConfigurationLoader(Engine, PluginGuid);
                var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var rtspServerExePath = Path.Combine(pluginDir, RtspServerExeName);
                var connectorExePath = Path.Combine(pluginDir, ConnectorExeName);
                var orphanProcessCleaner = new OrphanProcessCleaner(
                    rtspServerExePath,
                    connectorExePath);

                startupManager = new ServerStartupManager(
                    configLoader,
                    ReportPluginState,
                    orphanProcessCleaner);
                // Start returns after scheduling the background start loop, so configuration and
                // server failures are reported by the manager, not caught here.
                startupManager.Start();
                Engine.RequestManager.AddRequestHandler<RestrictedConfigurationValueChanged, VoidResponse>(OnRestrictedConfigurationValueChanged);
            }
            catch (Exception e)
            {
                // Reached when building the loader, cleaner or manager, or scheduling the start,
                // throws; the plugin state is marked as an error.
                ReportPluginState($"Plugin failed to start. {e.Message}", false, true);
                Tracker.Instance.TrackException(e, "TelvonexBwRtspServer OnPluginStart Failed");
            }
        }

        protected override void OnQueryReceived(Genetec.Sdk.EventsArgs.ReportQueryReceivedEventArgs args)
        {
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Disposing the manager stops the server and releases the per-computer
                    // instance handle; nulling it makes a late invalidation event return early.
                    Engine.RequestManager.RemoveRequestHandler<RestrictedConfigurationValueChanged, VoidResponse>(OnRestrictedConfigurationValueChanged);
                    startupManager?.Dispose();
                    startupManager = null;
                    Engine.EntitiesInvalidated -= EngineOnEntitiesInvalidated;
                }
            }
            catch (Exception e)
            {
                Tracker.Instance.TrackError("Dispose Failed", e);
            }
        }

        private void EngineOnEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs e)
        {
            try
            {
                if (startupManager == null)
                {
                    return;
                }

                // HasRelevantChanges re-reads the affected roles and compares them with what was
                // loaded, so unrelated entity updates do not restart the server.
                if (!startupManager.ConfigLoader.HasRelevantChanges(e))
                {
                    return;
                }

                Log.Debug("EngineOnEntitiesInvalidated: config changed - restarting server");
                // Start stops the running server and queues a fresh load-and-start loop behind the
                // previous one.
                startupManager.Start();
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "EngineOnEntitiesInvalidated Failed");
            }
        }

        /// <summary>
        /// The live config page sends this notice after it wrote a new signalling password; the
        /// restart makes the loader read the password again.
        /// </summary>
        private void OnRestrictedConfigurationValueChanged(RestrictedConfigurationValueChanged request, RequestCompletion<VoidResponse> completion)
        {
            try
            {
                if (BwLiveRestrictedConfiguration.IsPasswordChangeNotification(request) && startupManager != null)
                {
                    Log.Debug("Password change notice received - restarting server");
                    startupManager.Start();
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "OnRestrictedConfigurationValueChanged Failed");
            }
            finally
            {
                completion.SetResponse(new VoidResponse());
            }
        }

        private void ReportPluginState(string message, bool isWarning, bool isError)
        {
            // Every report uses the single entry name "PluginState"; the two flags mark it as a
            // warning or an error.
            ModifyPluginState(new PluginStateEntry("PluginState", message) { IsWarning = isWarning, IsError = isError });
        }
    }
}
