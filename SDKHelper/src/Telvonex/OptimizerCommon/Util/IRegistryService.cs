namespace Telvonex.OptimizerCommon.Util
{
    /// <summary>
    /// Service for accessing Windows registry settings
    /// </summary>
    internal interface IRegistryService
    {
        /// <summary>
        /// Reads a string value from a registry setting.
        /// </summary>
        /// <param name="name">The name of the registry value to be read.</param>
        /// <param name="defaultValue">The value to return if something goes wrong.</param>
        /// <param name="isUserSpecific">Determines whether to read from HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE registry hive.</param>
        /// <returns>The string value if it's successfully read from the registry, otherwise the value specified in defaultValue.</returns>
        string ReadString(string name, string defaultValue, bool isUserSpecific = false);

        /// <summary>
        /// Writes a string value to a registry setting.
        /// </summary>
        /// <param name="name">The name of the registry value that should be updated.</param>
        /// <param name="value">The value to update to.</param>
        /// <param name="isUserSpecific">Determines whether to write to HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE registry hive.</param>
        void WriteString(string name, string value, bool isUserSpecific = false);

        /// <summary>
        /// Reads a bool value from a registry setting.
        /// </summary>
        /// <param name="name">The name of the registry value to be read.</param>
        /// <param name="defaultValue">The value to return if something goes wrong.</param>
        /// <param name="isUserSpecific">Determines whether to read from HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE registry hive.</param>
        /// <returns>The bool value if it's successfully read from the registry, otherwise the value specified in defaultValue.</returns>
        bool ReadBool(string name, bool defaultValue, bool isUserSpecific = false);

        /// <summary>
        /// Writes a bool value to a registry setting.
        /// </summary>
        /// <param name="name">The name of the registry value that should be updated.</param>
        /// <param name="boolean">The value to update to.</param>
        /// <param name="isUserSpecific">Determines whether to write to HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE registry hive.</param>
        void WriteBool(string name, bool boolean, bool isUserSpecific = false);

        /// <summary>
        /// Deletes value in registry.
        /// </summary>
        /// <param name="name">The name of the registry value to be deleted.</param>
        /// <param name="isUserSpecific">Determines whether to delete value from HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE registry hive.</param>
        void DeleteValue(string name, bool isUserSpecific = false);
    }
}
