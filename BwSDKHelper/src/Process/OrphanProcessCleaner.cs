/*
 * Finds running processes whose executable matches one of the configured paths, kills them, and
 * returns how many were confirmed to exit. For each path, processes are looked up by file name
 * without extension and kept only if their main module path equals the configured path, ignoring
 * case. Handles that do not match are disposed at once. Each kept process is killed, waited on for
 * up to five seconds and then disposed. Errors while finding or killing are caught and sent to the
 * shared Tracker instead of being passed to the caller.
 */
using Telvonex.LoggerRegistryConfig;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BwSDKHelper.Process
{
    public class OrphanProcessCleaner : IOrphanProcessCleaner
    {
        private const int KillTimeoutMs = 5000;
        /// <summary>
        /// Full executable paths that are compared against each process's main module path; the
        /// constructor only checks that at least one path is given.
        /// </summary>
        private readonly string[] expectedExePaths;

        public OrphanProcessCleaner(params string[] expectedExePaths)
        {
            if (expectedExePaths == null || expectedExePaths.Length == 0)
            {
                throw new ArgumentException(
                    "At least one executable path must be provided.",
                    nameof(expectedExePaths));
            }

            this.expectedExePaths = expectedExePaths;
        }

        public int KillOrphanedProcesses()
        {
            // Adds the counts for each path; if path A kills 2 processes and path B kills none,
            // the result is 2.
            return expectedExePaths.Sum(KillOrphanedProcess);
        }

        private static string GetProcessFilePath(System.Diagnostics.Process process)
        {
            try
            {
                // Reading MainModule can throw for a process that has exited or cannot be
                // inspected; returning null makes such a process a non-match.
                return process.MainModule?.FileName;
            }
            catch (InvalidOperationException ex)
            {
                Log.Debug($"InvalidOperationException: {ex.Message}");
                return null;
            }
            catch (Win32Exception ex)
            {
                Log.Debug($"Win32Exception: {ex.Message}");
                return null;
            }
        }

        private static List<System.Diagnostics.Process> FindOrphanedProcesses(string exePath)
        {
            // GetProcessesByName needs the bare name, for example C:\Apps\server.exe gives server;
            // a same-named program in another folder would also be found, which is why the full
            // path is compared below.
            string moduleName = Path.GetFileNameWithoutExtension(exePath);
            List<System.Diagnostics.Process> orphanedProcesses = new List<System.Diagnostics.Process>();

            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(moduleName))
            {
                string foundPath = GetProcessFilePath(process);
                if (foundPath != null && string.Equals(foundPath, exePath, StringComparison.OrdinalIgnoreCase))
                {
                    orphanedProcesses.Add(process);
                }
                else
                {
                    // Only matching processes go back to the caller, which disposes them, so each
                    // non-matching handle is released here.
                    process.Dispose();
                }
            }

            return orphanedProcesses;
        }

        private static bool TryKillProcess(System.Diagnostics.Process process)
        {
            try
            {
                process.Kill();
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
                // A kill that failed because the process had already ended returns false, so it is
                // not counted; any other failure is rethrown to the caller's per-process catch.
                if (process.HasExited)
                {
                    Log.Debug($"Orphaned process {process.Id} exited before it could be killed.");
                    return false;
                }

                throw;
            }
        }

        private static int KillOrphanedProcess(string exePath)
        {
            int killedCount = 0;

            try
            {
                foreach (System.Diagnostics.Process process in FindOrphanedProcesses(exePath))
                {
                    try
                    {
                        Log.Debug($"Killing orphaned {Path.GetFileName(exePath)} " + $"(PID {process.Id})");

                        if (TryKillProcess(process))
                        {
                            // A process counts only if it exits within KillTimeoutMs; if Kill
                            // succeeded but the process is still running, it is tracked as an
                            // error and not counted.
                            if (process.WaitForExit(KillTimeoutMs))
                                killedCount++;
                            else
                                Tracker.Instance.TrackError("Orphaned Process Did Not Exit After Kill");
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracker.Instance.TrackError("Could Not Kill Orphaned Process", ex);
                    }
                    finally
                    {
                        // Releases each found handle whether the kill succeeded, failed or threw.
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // This mostly catches failures in the process lookup itself; in that case no
                // process was handled and zero is returned.
                Tracker.Instance.TrackError("KillOrphanedProcesses Failed", ex);
            }

            return killedCount;
        }
    }
}
