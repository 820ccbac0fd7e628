/*
 * Runs one installer step named by the first argument, optionally silent when the second argument
 * is exactly "/silent", and exits with an ErrorType code. The step becomes an ordered list of
 * actions. Before an upgrade or removal the list stops the recording service, closes client
 * programs and then pauses. After an install it closes clients, starts or restarts the service and
 * updates the server's config file. After removal it starts the service, and "VerifyEnvironment"
 * checks that a service is installed. In silent mode RunActionList runs the list directly;
 * otherwise a window runs it.
 */
using Telvonex.LoggerRegistryConfig;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using UpgradeTasks.Exceptions;
using UpgradeTasks.Processes;
using UpgradeTasks.Util;

namespace UpgradeTasks {
    internal static class Program {
        private static readonly string RecServer = "Genetec Server";
        /// <summary>
        /// A new list is built on each read, so changes a caller makes to it never persist. With
        /// one entry, the Any and ForEach calls below act on that single service.
        /// </summary>
        public static List<string> RecServiceNameList {
            get {
                return new List<string>() { "GenetecServer" };
            }
        }
        /// <summary>
        /// Helper processes are killed outright after the client programs are handled, in both
        /// silent and interactive mode.
        /// </summary>
        private static readonly string[] AutoKillProcessNames = new string[] { "bws-live-connector", "bws-live-rtsp-server" };
        /// <summary>
        /// Process names without the ".exe" suffix, the form Process.GetProcessesByName matches on.
        /// </summary>
        private static readonly string[] GenetecClientProcessNames = new string[] { "SecurityDesk", "ConfigTool" };

        private static LoggingHandler loggingHandler = new LoggingHandler();

        [STAThread]
        static void Main(string[] args) {
            // Logging is set up before anything else so every later Log call, including the
            // no-argument exit below, reaches the configured log file.
            loggingHandler.Init();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length == 0) {
                Log.Debug("No input args");
                Environment.Exit((int) ErrorType.Generic);
                return;
            }

            var isSilent = false;
            var action = args[0];
            if (args.Length > 1) {
                // Only the exact, case-sensitive "/silent" in second position selects silent mode;
                // any other second argument runs interactively.
                isSilent = args[1] == "/silent";
            }

            var actionList = new List<ActionDefinition>();

            // Names are matched case-sensitively. An unknown name leaves the list empty, which is
            // reported below as an unsupported action with the Generic code.
            switch (action) {
                case "BeforeUpgrade":
                case "BeforeUninstall":
                    actionList.Add(new ActionDefinition(StopRecordingServices, "Stopping " + RecServer));
                    actionList.Add(CloseRunningProcesses(isSilent));
                    actionList.Add(new ActionDefinition(Wait, "Finishing up"));
                    break;
                case "AfterInstall":
                    // Clients are closed before the service is restarted, so the restart happens
                    // with no client program still running.
                    actionList.Add(CloseRunningProcesses(isSilent));                    
                    actionList.Add(new ActionDefinition(StartRecordingServices, "Restarting " + RecServer));
                    actionList.Add(new ActionDefinition(UpdateGenetecConfigFile, "Update Genetec Configuration File " + RecServer));
                    break;
                case "AfterUninstall":
                    actionList.Add(new ActionDefinition(StartRecordingServices, "Restarting " + RecServer));
                    break;
                case "VerifyEnvironment":
                    actionList.Add(new ActionDefinition(VerifyEnvironment, "Verify environment"));
                    break;
            }

            int exitCode;

            if (actionList.Count == 0) {
                Log.Debug("Unsupported action: " + action);
                exitCode = (int) ErrorType.Generic;
            }
            else if (isSilent) {
                exitCode = RunActionList(actionList);
            }
            else {
                var taskWindow = new TaskWindow(actionList);
                Application.Run(taskWindow);
                // An OK dialog result maps to None and any other result to ActionFailed. A
                // ConfigFileError recorded by the window then overrides both, so a failed config
                // update gets its own exit code.
                exitCode = taskWindow.DialogResult == DialogResult.OK ? (int) ErrorType.None : (int) ErrorType.ActionFailed;
                if (taskWindow.ErrorType == ErrorType.ConfigFileError) {
                    exitCode = (int)taskWindow.ErrorType;
                }
            }

            Log.Debug(string.Format("Upgrade tasks completed (exit code: {0})", exitCode));
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Runs the actions in order and returns ActionFailed at the first failure not marked
        /// IgnoreErrors, so later actions never run. Actions that need user input are skipped.
        /// CancellationToken.None is passed, so nothing here can cancel an action.
        /// </summary>
        private static int RunActionList(List<ActionDefinition> actionList) {
            foreach (var currentAction in actionList) {
                try {
                    if (currentAction.RequiresUserInput) {
                        Log.Debug("Skipped action: '" + currentAction.Description + "' (actions that require user input are not supported in silent mode)");
                        continue;
                    }

                    currentAction.Run(CancellationToken.None);
                }
                catch (Exception e) {
                    if (currentAction.IgnoreErrors) {
                        Log.Debug("Action failed (ignored): " + currentAction.Description + ": " + e.Message);
                    }
                    else {
                        Log.Debug("Action failed: " + currentAction.Description + ": " + e.Message);
                        return (int) ErrorType.ActionFailed;
                    }
                }
            }

            return (int) ErrorType.None;
        }

        private static void StartRecordingServices(CancellationToken ct) {
            // The installed check uses ServiceManager's default constructor. If no service is
            // installed, only a log line is written and the action succeeds.
            if (RecServiceNameList.Any(name => new ServiceManager(name).IsInstalled)) {
                Log.Debug("Starting VMS recording service...");

                RecServiceNameList.ForEach(name => StartRecordingService(name, ct));

                Log.Debug("VMS recording service started");
            }
            else {
                Log.Debug("No recording service available");
            }
        }

        /// <summary>
        /// Every failure, including the empty-path case below, leaves this method as a
        /// ConfigFileException carrying the cause. GetLatestConfigFile signals "none found" with an
        /// empty string.
        /// </summary>
        private static void UpdateGenetecConfigFile(CancellationToken ct) {
            try {
                Log.Debug("Update Genetec config file...");

                var file = GenetecConfigFile.GetLatestConfigFile();

                Log.Debug("Current Config file " + file);

                if (file == string.Empty) {
                    Log.Error("Could not find config file");
                    throw new ConfigFileException("No Genetec config file found");                    
                }

                GenetecConfigFile.UpdateConfigFile(file);
            }
            catch (Exception ex) {
                throw new ConfigFileException("Error updating config file", ex);                
            }
        }

        private static void StopRecordingServices(CancellationToken ct) {
            Log.Debug("Stopping VMS recording service...");

            // No installed check is made up front; StopRecordingService quietly returns for any
            // service that isn't installed or is disabled.
            RecServiceNameList.ForEach(name => StopRecordingService(name, ct));

            Log.Debug("VMS recording service stopped");
        }

        private static void StartRecordingService(string serviceName, CancellationToken ct) {
            // Allows up to five minutes per service operation. A service must be installed and not
            // disabled to be touched. A running service is restarted; a stopped one is started and
            // followed by a fixed five-second pause.
            var service = new ServiceManager(serviceName, TimeSpan.FromMinutes(5));
            if (!service.IsInstalled) {
                return;
            }

            if (service.IsDisabled) {
                Log.Debug(serviceName + " disabled");
                return;
            }

            if (service.IsRunning) {
                // Wait blocks until the operation finishes; a failure surfaces as an
                // AggregateException, which the action runner catches and logs.
                service.RestartServiceAsync(ct).Wait();
            }
            else {
                service.StartServiceAsync(ct).Wait();

                Thread.Sleep(5000); // Wait for the recording service to finish up 
            }
        }

        private static void StopRecordingService(string serviceName, CancellationToken ct) {
            var service = new ServiceManager(serviceName, TimeSpan.FromMinutes(5));
            if (!service.IsInstalled) {
                return;
            }

            if (service.IsDisabled) {
                Log.Debug(serviceName + " disabled");
                return;
            }

            service.StopServiceAsync(ct).Wait();
        }

        private static void VerifyEnvironment(CancellationToken ct) {
            Log.Debug("Verifying environment...");

            // A plain Exception is thrown here, so in silent mode the check fails the run with
            // ActionFailed.
            if (!RecServiceNameList.Any(name => new ServiceManager(name).IsInstalled)) {
                throw new Exception("No recording service is installed");
            }

            Log.Debug("OK");
        }

        private static void Wait(CancellationToken ct) {
            Thread.Sleep(5000);
            Log.Debug("Waited for 5 seconds");
        }

        /// <summary>
        /// Interactive variant. It shows a dialog listing the client processes and copies its log
        /// lines into Log. Any result other than OK throws OperationCanceledException, which stops
        /// the action list unless the action ignores errors. Otherwise the helper processes are
        /// then killed.
        /// </summary>
        private static void CheckForRunningProcesses(CancellationToken ct) {
            using (var processWindow = new ProcessWindow(GenetecClientProcessNames)) {
                processWindow.OnNewLogEntry += (sender, args) => Log.Debug(args.Text);
                if (processWindow.ShowDialog() != DialogResult.OK) {
                    throw new OperationCanceledException();
                }
            }
            
            AutoKillProcesses();
        }

        private static void HandleRunningProcessesSilently(CancellationToken ct) {
            // The process list is a snapshot taken once, so client programs started after this
            // point are not handled.
            var processes = GenetecClientProcessNames.SelectMany(name => Process.GetProcessesByName(name)).ToList();

            Log.Debug(string.Format("Found {0} running Genetec client process(es)", processes.Count));

            // One stopwatch drives both loops. Up to 15 s goes to asking main windows to close,
            // then force kills continue until 30 s in total. Example: a client that ignores the
            // close request gets a polite close each second for about 15 s, then a kill each
            // second until it exits or the 30 s mark.
            var closeMainWindowTimer = Stopwatch.StartNew();

            while (processes.Count > 0 && (closeMainWindowTimer.Elapsed < TimeSpan.FromSeconds(15))) {
                processes.ForEach(process => CloseProcess(process, false));
                Thread.Sleep(1000);
                // Exited processes are dropped after each one-second pause, so only survivors are
                // retried in the next pass.
                processes.RemoveAll(process => process.HasExited);
            }

            while (processes.Count > 0 && (closeMainWindowTimer.Elapsed < TimeSpan.FromSeconds(30))) {
                processes.ForEach(process => CloseProcess(process, true));
                Thread.Sleep(1000);
                processes.RemoveAll(process => process.HasExited);
            }

            // Any client still running after 30 s fails the action with a TimeoutException.
            if (processes.Count > 0) {
                throw new TimeoutException();
            }

            AutoKillProcesses();
        }

        /// <summary>
        /// Helper processes get no polite close: they are killed every second for up to 5 s, and
        /// any still running then cause a TimeoutException.
        /// </summary>
        private static void AutoKillProcesses() {
            var timeout = new Stopwatch();
            timeout.Restart();

            var processes = AutoKillProcessNames.SelectMany(name => Process.GetProcessesByName(name)).ToList();

            while (processes.Count > 0 && timeout.Elapsed < TimeSpan.FromSeconds(5)) {
                processes.ForEach(process => CloseProcess(process, true));
                Thread.Sleep(1000);
                processes.RemoveAll(process => process.HasExited);
            }

            if (processes.Count > 0) {
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// With a main window and no force flag, the process is asked to close. If CloseMainWindow
        /// returns true, the method returns without killing, and the callers' loops check later
        /// whether the process exited. Otherwise the process is killed. Errors, for example from a
        /// process that has already exited, are logged and swallowed so one process can't stop the
        /// loop.
        /// </summary>
        private static void CloseProcess(Process process, bool forceKill = false) {
            try {
                if (process.MainWindowHandle != IntPtr.Zero && !forceKill) {
                    Log.Debug(string.Format("Closing main window of {0} ({1})", process.ProcessName, process.Id));

                    if (process.CloseMainWindow()) {
                        return;
                    }

                    Log.Debug(string.Format("Failed to close main window of {0} ({1})", process.ProcessName, process.Id));
                }

                Log.Debug(string.Format("Killing {0} ({1})", process.ProcessName, process.Id));

                process.Kill();
            }
            catch (Exception e) {
                Log.Debug(string.Format("Error killing {0} ({1}): {2}", process.ProcessName, process.Id, e.Message));
            }
        }

        private static ActionDefinition CloseRunningProcesses(bool isSilent) {
            // The silent variant uses ActionDefinition's defaults; the interactive one passes two
            // extra true flags to its constructor.
            return isSilent ? new ActionDefinition(HandleRunningProcessesSilently, "Handling running processes") : new ActionDefinition(CheckForRunningProcesses, "Checking for running processes", true, true);
        }
    }
}
