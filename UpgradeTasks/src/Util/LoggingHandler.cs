/*
 * Sets up file logging and then usage tracking, each in its own try block, so a failure in either
 * is reported without stopping the other or the program. Tracking is switched on or off from the
 * registry setting before it starts. Its configuration is chosen from the user's domain, and it is
 * identified by the first processor's ID. Init is meant to run once at startup, before any
 * logging.
 */
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;

namespace UpgradeTasks.Util {
    public class LoggingHandler {
        private const string ConnectionStringDev = "InstrumentationKey=<dev-instrumentation-key>;IngestionEndpoint=https://northeurope-4.in.applicationinsights.azure.com/;LiveEndpoint=https://northeurope.livediagnostics.monitor.azure.com/;ApplicationId=<dev-application-id>";
        private const string ConnectionStringProd = "InstrumentationKey=<prod-instrumentation-key>;IngestionEndpoint=https://northeurope-3.in.applicationinsights.azure.com/;LiveEndpoint=https://northeurope.livediagnostics.monitor.azure.com/;ApplicationId=<prod-application-id>";

        /// <summary>
        /// CreateSubdirectory creates any missing folders and returns the existing directory
        /// otherwise, so each read guarantees the log folder exists.
        /// </summary>
        private static DirectoryInfo ComponentsLogDirectory {
            get {
                var commonAppData = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                return commonAppData.CreateSubdirectory("Example Vendor\\Components\\DebugLogs");
            }
        }

         public void Init() {
            try {                
                Log.Init(string.Empty, string.Empty);
                Log.Settings = new LogSettings(ComponentsLogDirectory.FullName + "\\Example Security Center.log", true);

                Log.Debug("Logging initialized");
            }
            catch (Exception ex) {
                // Trace is used here because Log may not be usable after a failed setup.
                Trace.WriteLine("Logging initialization failed: " + ex);
            }

            try {

                Telvonex.ApplicationTracking.TrackerFactory.Enabled = Settings.UsageDataCollectionEnabled;

                // Domains starting with one prefix or equal to one other name get the development
                // configuration; every other domain gets production.
                Telvonex.ApplicationTracking.TrackerFactory.Init(Environment.UserDomainName.StartsWith("CORPDOMAIN") || Environment.UserDomainName == "PARTNERDOMAIN" ?
                    new TrackerConfiguration(ConnectionStringDev) :
                    new TrackerConfiguration(ConnectionStringProd), "GFS",
                    GetCpuIdentification(), Assembly.GetExecutingAssembly());
                Telvonex.ApplicationTracking.TrackerFactory.Instance.TrackEvent("Session Started");

            }
            catch (Exception ex) {
                Log.Error("Failed to initialize tracking" + ex);
            }


        }

        /// <summary>
        /// Queries the Win32_Processor WMI class and returns the processor ID of the first
        /// instance. It returns an empty string if there are no instances.
        /// </summary>
        private string GetCpuIdentification() {
            string cpuId = string.Empty;
            using (ManagementClass mc = new ManagementClass("win32_processor"))
            using (ManagementObjectCollection instances = mc.GetInstances()) {
                foreach (ManagementObject mo in instances) {
                    using (mo) {
                        if (cpuId == string.Empty) {
                            cpuId = mo.Properties["processorID"].Value.ToString();
                            break;
                        }
                    }
                }
            }
            return cpuId;
        }
    }
}
