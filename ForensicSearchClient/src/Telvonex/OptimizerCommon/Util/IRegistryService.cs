/*
 * Declares named string and bool settings that can be read with a default, written or deleted,
 * each call optionally per user.
 */
using Microsoft.Win32;
using System.Security.AccessControl;


namespace Telvonex.OptimizerCommon.Util
{
    internal interface IRegistryService
    {
        string ReadString(string name, string defaultValue, bool isUserSpecific = false);
        void WriteString(string name, string value, bool isUserSpecific = false);
        bool ReadBool(string name, bool defaultValue, bool isUserSpecific = false);
        void WriteBool(string name, bool boolean, bool isUserSpecific = false);
        void DeleteValue(string name, bool isUserSpecific = false);
    }
}
