using System;
using System.Globalization;
using System.Net.Configuration;
using System.Reflection;
using Telvonex.LoggerRegistryConfig;

namespace SDKHelper.CgiClient.Network
{
    /// <summary>
    /// Exposes method to set the unsafeHeaderService property to return true.
    /// </summary>
    public class UnsafeHeaderService
    {
        /// <summary>
        /// Sets the unsafeHeaderService property to true.
        /// </summary>
        public void Start()
        {
            SetAllowUnsafeHeaderParsing20();
        }

        private static void SetAllowUnsafeHeaderParsing20()
        {
            //Get the assembly that contain the internal class
            Assembly assembly = Assembly.GetAssembly(typeof(SettingsSection));
            if (assembly == null)
            {
                Log.Error("Could not get assembly for SettingsSection - could not enable unsafe headers");
                return;
            }

            //Use the assembly in order to get the internal type for the internal class
            Type settingsSectionType = assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
            if (settingsSectionType == null)
            {
                Log.Error("Could not get SettingsSectionInternal type - could not enable unsafe headers");
                return;
            }

            //Use the internal static property to get an instance of the internal settings class.
            //If the static instance isn't created already the invocation will create it.
            object sectionInstance = settingsSectionType.InvokeMember(
                "Section",
                BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic,
                null,
                null,
                new object[] { },
                CultureInfo.InvariantCulture);

            if (sectionInstance == null)
            {
                Log.Error("Could not get instance of Section - could not enable unsafe headers");
                return;
            }

            //Locate the private field (which is a boolean)
            FieldInfo field = settingsSectionType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null)
            {
                Log.Error("Could not get field info - could not enable unsafe headers");
                return;
            }

            //Set the value of the private field
            field.SetValue(sectionInstance, true);
        }
    }
}
