/*
 * Plug-in settings shared by the Security Center parts: whether usage data may be collected, read
 * from a machine-wide registry value on every access and false when absent, and the processor id
 * that identifies this machine to the tracker (empty when none can be read).
 */
using System.Management;
using Microsoft.Win32;

namespace Telvonex.OptimizerCommon
{
    internal static class Settings
    {
        private const string KeyPath = "SOFTWARE\\Telvonex\\TELVONEX Security Center Plugins";

        public static bool UsageDataCollectionEnabled
        {
            get
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
                    return key?.GetValue("UsageDataCollection") is int value && value != 0;
                }
                catch (Exception ex)
                {
                    Log.Error("Reading UsageDataCollection failed", ex);
                    return false;
                }
            }
        }

        public static string GetCpuIdentification()
        {
            try
            {
                using var processors = new ManagementClass("win32_processor");
                foreach (ManagementObject processor in processors.GetInstances())
                {
                    return processor.Properties["processorID"].Value?.ToString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Processor id not available: " + ex.Message);
            }
            return string.Empty;
        }
    }
}
