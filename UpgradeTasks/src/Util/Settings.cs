/*
 * Reports whether usage data collection is on, read from a machine-wide registry value on every
 * access and false when the value is absent.
 */
using Telvonex.LoggerRegistryConfig;

namespace UpgradeTasks.Util {
    internal class Settings {
        private static IRegistryService registryService = new RegistryService("SOFTWARE\\Example Vendor\\Example Security Center Plugins");

        public static bool UsageDataCollectionEnabled {
            get {
                return registryService.ReadBool("UsageDataCollection", false);
            }
        }
    }
}
