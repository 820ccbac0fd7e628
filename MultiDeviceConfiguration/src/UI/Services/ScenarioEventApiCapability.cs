/*
 * Decides once, when the class is first used, whether the scenario event API may be used, based on
 * the file version of the Genetec SDK assembly that holds VideoUnit. The static constructor chains
 * the steps: it reads the version, tests it against a 5.13 rule, and builds a localized reason
 * when the test fails. IsSupported and UnsupportedMessage then stay fixed for the life of the
 * process, and UnsupportedMessage stays null when the API is supported.
 */
using System;
using System.Diagnostics;
using Genetec.Sdk.Entities;
using SDKHelper;

namespace MultiDeviceConfiguration.UI.Services
{
    /// <summary>
    /// Checks whether the scenario event API can be used by the Genetec SDK assembly that is currently loaded.
    /// </summary>
    public static class ScenarioEventApiCapability
    {
        /// <summary>
        /// Minimum build passed to the version comparison. Because the major and minor parts must
        /// also equal 5 and 13, a 5.14 or 6.x SDK is refused whatever this value is.
        /// </summary>
        private static readonly Version MinimumSecurityCenterVersion = new Version(5, 13, 3, 12);

        static ScenarioEventApiCapability()
        {
            var sdkVersion = ReadSdkVersion();

            IsSupported = CheckIsSupported(sdkVersion);

            if (!IsSupported)
            {
                UnsupportedMessage = GetUnsupportedMessage(sdkVersion);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the scenario event API can be used.
        /// </summary>
        public static bool IsSupported { get; }

        /// <summary>
        /// Gets the localized reason displayed when <see cref="IsSupported"/> is false.
        /// </summary>
        public static string UnsupportedMessage { get; }

        /// <summary>
        /// Returns the four file-version parts as a Version. Any exception is tracked and turned
        /// into null, which the support check treats as unsupported.
        /// </summary>
        private static Version ReadSdkVersion()
        {
            try
            {
                // Use the assembly that the application is actually referencing at runtime.
                var fileVersion = FileVersionInfo.GetVersionInfo(typeof(VideoUnit).Assembly.Location);

                var sdkVersion = new Version(
                    fileVersion.FileMajorPart,
                    fileVersion.FileMinorPart,
                    fileVersion.FileBuildPart,
                    fileVersion.FilePrivatePart);

                Telvonex.LoggerRegistryConfig.Log.Info($"Genetec SDK version is {sdkVersion}.");

                return sdkVersion;
            }
            catch (Exception exception)
            {
                Tracker.Instance.TrackError("Genetec SDK Version Read Failed", exception);
                return null;
            }
        }

        private static bool CheckIsSupported(Version sdkVersion)
        {
            if (sdkVersion == null)
            {
                Telvonex.LoggerRegistryConfig.Log.Info("Scenario event API is not supported: Genetec SDK version is unknown.");

                return false;
            }

            if (IsVersionSupported(sdkVersion))
            {
                Telvonex.LoggerRegistryConfig.Log.Info("Scenario event API is supported.");

                return true;
            }

            Telvonex.LoggerRegistryConfig.Log.Info($"Scenario event API is not supported by Genetec SDK version {sdkVersion}.");
            return false;
        }

        private static bool IsVersionSupported(Version sdkVersion)
        {
            return IsSecurityCenter513(sdkVersion)
                && SDKHelper.GenetecVersionService.IsAtLeast(sdkVersion, MinimumSecurityCenterVersion);
        }

        private static bool IsSecurityCenter513(Version sdkVersion)
        {
            return sdkVersion != null
                && sdkVersion.Major == 5
                && sdkVersion.Minor == 13;
        }

        /// <summary>
        /// Picks the version-specific text for a 5.13 SDK below the minimum and the general text
        /// otherwise, including when the version is null. Both texts are formatted with the minimum
        /// version.
        /// </summary>
        private static string GetUnsupportedMessage(Version sdkVersion)
        {
            if (IsSecurityCenter513(sdkVersion))
            {
                return string.Format(Properties.Resources.ScenarioEventApiNotSupportedForVersion, MinimumSecurityCenterVersion);
            }

            return string.Format(Properties.Resources.ScenarioEventApiNotSupported, MinimumSecurityCenterVersion);
        }
    }
}
