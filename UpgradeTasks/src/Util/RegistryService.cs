/*
 * Reads and writes named string and boolean values under one key path given at construction, in
 * either the current-user or the local-machine hive. Machine-wide writes and deletes go to the
 * 32-bit registry view and, on 64-bit Windows, again to the 64-bit view, so the value is present
 * in both views. Reads open the key through the default view. Every method catches its own
 * exceptions and logs them. Reads then fall back to the caller's default and writes simply do
 * nothing further.
 */
using Telvonex.LoggerRegistryConfig;
using Microsoft.Win32;
using System;

namespace UpgradeTasks.Util {
    internal class RegistryService : IRegistryService {
        private string baseKeyPath;

        public RegistryService(string path) {
            baseKeyPath = path;                        
        }

        /// <summary>
        /// A missing key or a missing value yields defaultValue. A value of another type makes the
        /// cast throw before assignment, so the default is kept and the error is logged.
        /// </summary>
        public string ReadString(string name, string defaultValue, bool isUserSpecific = false) {
            var value = defaultValue;

            try {
                using (var key = isUserSpecific ? Registry.CurrentUser.OpenSubKey(this.baseKeyPath) : Registry.LocalMachine.OpenSubKey(this.baseKeyPath)) {
                    if (key != null) {
                        value = (string) key.GetValue(name, defaultValue);
                    }
                }
            }
            catch (Exception ex) {
                Log.Debug(string.Format("Failed to read {0} value (using default: {1}) ex {2}", name, value.ToString(), ex));
            }

            return value;
        }

        public void WriteString(string name, string value, bool isUserSpecific = false) {
            try {
                if (isUserSpecific) {
                    RegistryHive hive = RegistryHive.CurrentUser;
                    // User-specific values are written through the default view only.
                    RegistryKey appKey = GetAppKey(hive, RegistryView.Default);
                    appKey.SetValue(name, value, RegistryValueKind.String);
                }
                else {
                    RegistryHive hive = RegistryHive.LocalMachine;                    
                    // The 32-bit view is written first; on a 64-bit OS the same value is repeated
                    // in the 64-bit view.
                    RegistryKey appKey = GetAppKey(hive, RegistryView.Registry32);
                    appKey.SetValue(name, value, RegistryValueKind.String);

                    if (Environment.Is64BitOperatingSystem) {
                        appKey = GetAppKey(hive, RegistryView.Registry64);
                        appKey.SetValue(name, value, RegistryValueKind.String);
                    }
                }                
            }
            catch (Exception ex) {
                Log.Debug(string.Format("Failed to write {0} value ex {1}", name, ex));
            }
        }

        /// <summary>
        /// Values are stored as DWORDs and any nonzero value reads as true. When the key exists but
        /// the value doesn't, GetValue returns 0, so the result is false rather than defaultValue.
        /// For example, ReadBool("X", true) gives true with no key but false with the key present
        /// and X absent. A non-integer value makes the cast throw, and the default is kept.
        /// </summary>
        public bool ReadBool(string name, bool defaultValue, bool isUserSpecific = false) {
            var value = defaultValue;

            try {
                using (var key = isUserSpecific ? Registry.CurrentUser.OpenSubKey(this.baseKeyPath) : Registry.LocalMachine.OpenSubKey(this.baseKeyPath)) {
                    if (key != null) {
                        value = ((int) key.GetValue(name, 0)) != 0;
                    }
                }
            }
            catch (Exception ex) {
                Log.Debug(string.Format("Failed to read {0} value (using default: {1}) ex {2}", name, value.ToString(), ex));
            }

            return value;
        }

        public void WriteBool(string name, bool boolean, bool isUserSpecific = false) {
            try {
                // true is stored as 1 and false as 0, matching ReadBool's nonzero test.
                var value = boolean ? 1 : 0;

                if (isUserSpecific) {
                    RegistryHive hive = RegistryHive.CurrentUser;
                    RegistryKey appKey = GetAppKey(hive, RegistryView.Default);
                    appKey.SetValue(name, value, RegistryValueKind.DWord);
                }
                else {
                    RegistryHive hive = RegistryHive.LocalMachine;
                    RegistryKey appKey = GetAppKey(hive, RegistryView.Registry32);
                    appKey.SetValue(name, value, RegistryValueKind.DWord);

                    if (Environment.Is64BitOperatingSystem) {
                        appKey = GetAppKey(hive, RegistryView.Registry64);
                        appKey.SetValue(name, value, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex) {
                Log.Debug(string.Format("Failed to write {0} value ex {1}", name, ex));
            }
        }

        public void DeleteValue(string name, bool isUserSpecific = false) {
            try {
                if (isUserSpecific) {
                    RegistryHive hive = RegistryHive.CurrentUser;
                    RegistryKey appKey = GetAppKey(hive, RegistryView.Default);
                    // RegistryKey.DeleteValue(name) throws when the value doesn't exist. That
                    // exception lands in the catch below and is logged.
                    appKey.DeleteValue(name);
                }
                else {
                    RegistryHive hive = RegistryHive.LocalMachine;
                    RegistryKey appKey = GetAppKey(hive, RegistryView.Registry32);
                    appKey.DeleteValue(name);

                    if (Environment.Is64BitOperatingSystem) {
                        appKey = GetAppKey(hive, RegistryView.Registry64);
                        appKey.DeleteValue(name);
                    }
                }                
            }
            catch (Exception ex) {
                Log.Debug(string.Format("Failed to delete value: \"{0}\" ex {1}", name, ex));
            }
        }

        /// <summary>
        /// CreateSubKey opens the key writable and creates it if it is missing, so writes succeed
        /// on first use.
        /// </summary>
        public RegistryKey GetAppKey(RegistryHive registryHive, RegistryView registryView) {
            var baseKey = RegistryKey.OpenBaseKey(registryHive, registryView);
            return baseKey.CreateSubKey(this.baseKeyPath);
        }
    }
}
