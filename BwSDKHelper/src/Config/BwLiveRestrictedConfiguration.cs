/*
 * Reads and writes the signalling server password as a private value under one fixed key in a
 * role's restricted configuration, and creates or recognises the change notification for that key.
 * ReadPassword turns the stored SecureString into a plain string through unmanaged memory, which
 * is zeroed and freed afterwards. RestrictedConfigurationValueChanged carries only the key and is
 * marked as a data contract for serialization.
 */
using Genetec.Sdk.Entities;
using System;
using System.Runtime.Serialization;
using System.Security;

namespace BwSDKHelper.Config
{
    public static class BwLiveRestrictedConfiguration
    {
        private const string SignalingServerPasswordKey = "SignalingServerPassword";

        public static string ReadPassword(Role role)
        {
            // A null role or missing restricted configuration returns null, the same result as an
            // absent password, so callers cannot tell these cases apart.
            if (role?.RestrictedConfiguration is null)
                return null;
            
            if (role.RestrictedConfiguration.TryGetPrivateValue(SignalingServerPasswordKey, out SecureString value) && value != null)
                return ConvertSecureStringToString(value);

            return null;
        }

        public static void WritePassword(Role role, SecureString password)
        {
            // A null role throws here, while ReadPassword returns null for the same input.
            if (role == null)
                throw new ArgumentNullException(nameof(role));

            role.RestrictedConfiguration.SetPrivateValue(SignalingServerPasswordKey, password);
        }

        public static RestrictedConfigurationValueChanged CreatePasswordChangedNotification() => new RestrictedConfigurationValueChanged(SignalingServerPasswordKey);

        /// <summary>
        /// Matches only the exact key, using a case-sensitive string ==; a null request gives
        /// false.
        /// </summary>
        public static bool IsPasswordChangeNotification(RestrictedConfigurationValueChanged request) => request != null && request.Key == SignalingServerPasswordKey;

        internal static string ConvertSecureStringToString(SecureString secureString)
        {
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                // The finally block zeroes and frees the unmanaged copy even if PtrToStringUni
                // throws.
                valuePtr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return System.Runtime.InteropServices.Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                if (valuePtr != IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
    }

    [DataContract]
    public class RestrictedConfigurationValueChanged
    {
        public RestrictedConfigurationValueChanged(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Because this parameterless constructor is private, code outside the class can only
        /// create an instance by passing a key.
        /// </summary>
        private RestrictedConfigurationValueChanged()
        {
        }

        [DataMember]
        public string Key { get; private set; }
    }
}
