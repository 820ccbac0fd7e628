/*
 * Keeps one RTSP server running for the plugin. Start and unexpected exits both go through
 * RestartServer, which under a shared lock cancels the current retry loop, stops the server and
 * queues a new loop that first waits for the previous one. Each loop claims a machine-wide named
 * event, loads configuration and starts the server, retrying every 30 seconds and reporting state
 * until it succeeds or is cancelled. A generation counter, bumped on every start and stop, lets
 * exit callbacks from replaced servers be ignored, and a disposed flag ends all restarts once
 * Dispose has run.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.BodyWornLive;
using Telvonex.BodyWornLive.Rtsp;
using Telvonex.LoggerRegistryConfig;
using TelvonexRtspServer.Config;
using BwSDKHelper.Config;
using BwSDKHelper.Process;
using Genetec.Sdk.Entities;

namespace TelvonexRtspServer.ServerProcess
{
    internal class ServerStartupManager : IDisposable
    {
        /// <summary>
        /// One 30-second wait shared by every retry and by the delay before restarting after an
        /// unexpected exit.
        /// </summary>
        private const int RetryDelayMs = 30000;
        /// <summary>
        /// Matches terminal colour and cursor sequences such as ESC[1;32m, so forwarded server
        /// output is logged as plain text.
        /// </summary>
        private const string AnsiEscapePattern = @"\x1B\[[0-9;]*[a-zA-Z]";

        // Do not change - backwards compatibility
        private const string InstanceEventName = "Global\\Telvonex.BodyWornLive.RtspServer";
        private readonly PluginConfigurationLoader configLoader;
        private readonly Action<string, bool, bool> reportState;
        private readonly IOrphanProcessCleaner orphanProcessCleaner;

        /// <summary>
        /// Every lock in this class is on this object; Monitor is re-entrant, so StartServer can
        /// call StopServer while already holding it.
        /// </summary>
        private readonly object serverLock = new();
        /// <summary>
        /// Generation counter. StartServer captures its incremented value in the exit callback and
        /// StopServer increments it again, so only the newest server's exit matches. Example: a
        /// start gives 1; a crash reports 1, which matches and triggers a restart; that restart's
        /// stop makes it 2 and the next start 3, so a late exit report of 1 is ignored.
        /// </summary>
        private int serverGeneration;

        /// <summary>
        /// Tail of the chain of start loops; it starts completed so the first loop has nothing to
        /// wait for.
        /// </summary>
        private Task startLoopTask = Task.CompletedTask;
        private CancellationTokenSource cancellationTokenSource;
        private RtspServer rtspServer;

        private bool disposed;

        // Signals "an RTSP server instance is already running" across plugin processes.
        // Named EventWaitHandle self-releases when the owning process disappears (even if killed),
        // so a crashed instance can never leave the handle stuck
        private EventWaitHandle instanceHandle;

        public ServerStartupManager(PluginConfigurationLoader configLoader, Action<string, bool, bool> reportState,
            IOrphanProcessCleaner orphanProcessCleaner)
        {
            this.configLoader = configLoader ?? throw new ArgumentNullException(nameof(configLoader));
            this.reportState = reportState ?? throw new ArgumentNullException(nameof(reportState));
            this.orphanProcessCleaner =
                orphanProcessCleaner ?? throw new ArgumentNullException(nameof(orphanProcessCleaner));
        }

        public PluginConfigurationLoader ConfigLoader => configLoader;

        public void Start()
        {
            Log.Debug("ServerStartupManager.Start called");
            // The flags are warning and error, so the starting message shows as a warning until
            // the loop reports its outcome.
            reportState.Invoke(Properties.Resources.StatePluginStarting, true, false);

            RestartServer();
        }

        public void Dispose()
        {
            Log.Debug("ServerStartupManager.Dispose called");

            lock (serverLock)
            {
                disposed = true;
                CancelRetryLoop();
                StopServer();
                // Releasing the handle lets another plugin process claim the server on its next
                // retry.
                instanceHandle?.Dispose();
                instanceHandle = null;
            }

            Log.Debug("ServerStartupManager.Dispose completed");
        }

        private static TlsOptions GetTlsOptions(BwLiveConfig config)
        {
            var pem = config.CertificatePem;
            Log.Debug($"GetTlsOptions: HasPem={!string.IsNullOrWhiteSpace(pem)}");
            // Without a PEM the system certificates are used; otherwise the server certificate is
            // pinned to the configured PEM.
            if (string.IsNullOrWhiteSpace(pem))
            {
                return TlsOptions.SystemCertificates();
            }

            return TlsOptions.InsecurePinnedServerCertificate(pem);
        }

        private void RestartServer(TimeSpan initialDelay = default)
        {
            Task previousLoopTask;
            CancellationToken token;

            lock (serverLock)
            {
                if (disposed)
                {
                    Log.Debug("RestartServer ignored - manager is disposed");
                    return;
                }

                // Cancelling first turns the old loop's state reports and StartServer call into
                // no-ops before the server is stopped.
                CancelRetryLoop();
                StopServer();

                cancellationTokenSource = new CancellationTokenSource();
                token = cancellationTokenSource.Token;
                previousLoopTask = startLoopTask;
                // Loops are chained, so a new loop never overlaps the one it replaces;
                // initialDelay is zero for Start and 30 seconds after an unexpected exit.
                startLoopTask = Task.Run(async () =>
                {
                    try
                    {
                        await previousLoopTask.ConfigureAwait(false);
                    }
                    catch
                    {
                        // ignored - a previous loop failure must not block the new one from starting
                    }

                    await StartWithRetryAsync(initialDelay, token).ConfigureAwait(false);
                });
            }
        }

        private void CancelRetryLoop()
        {
            if (cancellationTokenSource == null)
            {
                return;
            }

            // Cancel before Dispose so callbacks already running can see the cancellation via token.IsCancellationRequested
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
            // Nulling marks that no loop is pending, so a second cancel returns early instead of
            // touching a disposed source.
            cancellationTokenSource = null;
        }

        private bool StartServer(BwLiveConfig config, CancellationToken ct)
        {
            lock (serverLock)
            {
                // Checked under the lock, so a loop cancelled by RestartServer or Dispose cannot
                // start a server after the stop they performed.
                if (ct.IsCancellationRequested)
                {
                    Log.Debug("StartServer skipped - start loop was cancelled");
                    return false;
                }

                if (rtspServer != null)
                {
                    StopServer();
                }

                // Leftover processes from an earlier run are killed first; a non-zero count is
                // logged as an error.
                var orphansKilled = orphanProcessCleaner.KillOrphanedProcesses();
                if (orphansKilled > 0)
                {
                    Log.Error($"Killed {orphansKilled} orphaned bws-live-rtsp-server " +
                              "process(es) before server start.");
                }

                var currentGeneration = ++serverGeneration;
                Log.Debug($"Starting RTSP server (generation {currentGeneration})");

                var tlsOptions = GetTlsOptions(config);
                // The user name comes from the body-worn live configuration and the password from
                // the loader, which reads it from this plugin's own role.
                var authentication = Authentication.WithUsernamePassword(config.SignalingServerUserName,
                    configLoader.BwLivePassword);

                var logLevel = configLoader.RtspServerConfig.LogLevel;

                // The plugin forwards child stdout into the plugin's own log
                Action<string> outputReceived = null;
                // With log level None no output handler is passed; otherwise each line is stripped of
                // escape sequences and logged at debug level whatever the chosen level.
                if (logLevel != RtspServerLogLevel.None)
                {
                    outputReceived = message =>
                    {
                        var logLine = Regex.Replace(message, AnsiEscapePattern, string.Empty);
                        Log.Debug($"[streaming server] {logLine}");
                    };
                }

                // Only the host of the signaling address is passed; an address that is not an
                // absolute URI makes the Uri constructor throw, which the start loop reports and
                // retries. The final flag is true only at Verbose level.
                rtspServer = RtspServer.Start(new Uri(config.SignalingServerAddress).Host,
                    tlsOptions,
                    authentication,
                    () => OnUnexpectedExit(currentGeneration),
                    outputReceived,
                    logLevel == RtspServerLogLevel.Verbose);

                Log.Debug("RTSP server started successfully");
                return true;
            }
        }

        /// <summary>
        /// Called with or without a running server; it always advances the generation, and clears
        /// the field even if disposal throws, logging the failure.
        /// </summary>
        private void StopServer()
        {
            lock (serverLock)
            {
                // Rejects any exit notification from the server being stopped
                serverGeneration++;

                Log.Debug("Stopping RTSP server");
                try
                {
                    rtspServer?.Dispose();
                    Log.Debug("RTSP server stopped successfully");
                }
                catch (Exception ex)
                {
                    Log.Debug($"StopServer failed: {ex.Message}");
                }
                finally
                {
                    rtspServer = null;
                }
            }
        }

        private void OnUnexpectedExit(int generation)
        {
            try
            {
                lock (serverLock)
                {
                    // Exits after Dispose, or from a server already stopped or replaced, are
                    // dropped; the restart below takes the lock again on its own.
                    if (disposed || generation != serverGeneration)
                    {
                        Log.Debug($"Ignoring OnUnexpectedExit from old server " +
                                  $"(generation {generation}, current {serverGeneration})");
                        return;
                    }
                }

                Log.Error($"RTSP server (generation {generation}) exited unexpectedly - " +
                          "see preceding [streaming server] log lines for the reason. Restarting in 30s.");
                reportState.Invoke(Properties.Resources.StateServerExitedUnexpectedly, false, true);
                RestartServer(TimeSpan.FromMilliseconds(RetryDelayMs));
            }
            catch (Exception e)
            {
                Log.Error($"OnUnexpectedExit failed: {e.Message} stack trace {e.StackTrace}");
            }
        }

        /// <summary>
        /// Each iteration claims the instance, loads configuration and starts the server, waiting
        /// 30 seconds after any failure. It returns after one start, including one skipped for
        /// cancellation. Delays observe the token, so cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        private async Task StartWithRetryAsync(TimeSpan initialDelay, CancellationToken ct)
        {
            Log.Debug("StartWithRetryAsync initiated");

            try
            {
                if (initialDelay > TimeSpan.Zero)
                {
                    await Task.Delay(initialDelay, ct);
                }

                while (!ct.IsCancellationRequested)
                {
                    if (!TryClaimInstance())
                    {
                        ReportIfActive(ct, Properties.Resources.StateAnotherInstanceRunning, false, true);
                        await Task.Delay(RetryDelayMs, ct);
                        continue;
                    }

                    var configLoaded = false;

                    try
                    {
                        // Only ConfigurationLoadException is retried here; any other exception
                        // from Load ends the loop through the outer handler.
                        configLoader.Load();
                        configLoaded = true;
                        Log.Debug("Configuration loaded successfully");
                    }
                    catch (ConfigurationLoadException ex)
                    {
                        Log.Error($"Configuration not available: {ex.Message}");
                        ReportIfActive(ct,
                            string.Format(CultureInfo.CurrentCulture,
                                Properties.Resources.StateConfigurationErrorRetrying,
                                ex.Message), false, true);
                    }

                    if (configLoaded)
                    {
                        try
                        {
                            if (StartServer(configLoader.BwLiveConfig, ct))
                            {
                                ReportIfActive(ct, Properties.Resources.StatePluginStarted, false, false);
                            }

                            // Returns whether the server started or was skipped; later restarts
                            // come from exit callbacks or configuration changes.
                            return;
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Failed to start RTSP server: {ex.Message} stack trace {ex.StackTrace}");
                            ReportIfActive(ct, Properties.Resources.StateFailedToStartServer, false, true);
                        }
                    }

                    Log.Debug("Retrying server start in 30s");
                    await Task.Delay(RetryDelayMs, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when RestartServer or Dispose cancels the loop; nothing is reported.
                Log.Debug("StartWithRetryAsync cancelled");
            }
            catch (Exception e)
            {
                Log.Error(
                    $"StartWithRetryAsync failed with unexpected exception: {e.Message} stack trace {e.StackTrace}");
                // Reported directly rather than through ReportIfActive, so it appears even if the
                // loop was cancelled meanwhile.
                reportState.Invoke(string.Format(CultureInfo.CurrentCulture, Properties.Resources.StateUnexpectedError,
                    e.Message), false, true);
                Tracker.Instance.TrackException(e, "StartWithRetryAsync failed");
            }
        }

        // Returns false when another plugin process owns the RTSP server.
        // Handle is created once and kept for the lifetime of this manager,
        // so the mutex is released only when this process's plugin stops
        private bool TryClaimInstance()
        {
            lock (serverLock)
            {
                // A disposed manager claims nothing, so no handle is created after Dispose
                // released it.
                if (disposed)
                {
                    return false;
                }

                // Once claimed, the handle is kept across restarts, and every later call succeeds
                // without touching the named event.
                if (instanceHandle != null)
                {
                    return true;
                }

                try
                {
                    // Only the event's existence matters: createdNew is false when another process
                    // already holds an event of that name.
                    var handle = new EventWaitHandle(false, EventResetMode.ManualReset, InstanceEventName,
                        out var createdNew);
                    if (!createdNew)
                    //Another living process holds it. (They're released automatically
                    //when the other one exits, so this doesn't get stuck after a crash.)
                    {
                        handle.Dispose();
                        return false;
                    }

                    instanceHandle = handle;
                    return true;
                }
                catch (Exception e)
                {
                    // If the named event cannot be created or opened, the check counts as passed
                    // and the server starts without a claim.
                    Log.Error($"Instance check failed - starting anyway: {e.Message}");
                    return true;
                }
            }
        }

        /// <summary>
        /// Drops reports from a cancelled loop, so it cannot overwrite the state reported by the
        /// loop that replaced it.
        /// </summary>
        private void ReportIfActive(CancellationToken ct, string message, bool starting, bool error)
        {
            if (!ct.IsCancellationRequested)
            {
                reportState.Invoke(message, starting, error);
            }
        }
    }
}
