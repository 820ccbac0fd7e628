/*
 * Decides whether the page is usable, through a gate built from an SDK issue, a server issue and a
 * driver-pack confirmation state. CheckServerOnOpenAsync, started by the constructor, initialises
 * credentials and awaits server information. It validates the server and the driver-pack version
 * against a per-release table and records any failure as a server issue, which blocks the page.
 * After a pass, InitializeDriverPackGate may ask the operator to confirm the driver pack once per
 * system ID and Security Center version, saving that in user settings. Each gate change refreshes
 * all dependent visibility properties together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Genetec.Sdk.Entities;
using MultiDeviceConfiguration.Properties;
using MultiDeviceConfiguration.UI.Services;
using SDKHelper;
using SDKHelper.AcceleratorCommon.UI.Controls;
using SDKHelper.RequestManager.ServerInfo;
using SDKHelper.Services;

namespace MultiDeviceConfiguration.UI.ViewModels
{
    public sealed partial class ACAPVM
    {
        /// <summary>
        /// Blocked is derived by GateState from the issue messages. The shown code stores only
        /// AwaitingDriverPackConfirmation or Open in nonBlockedGateState, which stays Pending until
        /// the server check passes.
        /// </summary>
        private enum PageGateState
        {
            Pending,
            Blocked,
            AwaitingDriverPackConfirmation,
            Open,
        }

        /// <summary>
        /// Used for the header when recording rows disagree or none exist, and for rows whose
        /// duration text does not parse.
        /// </summary>
        private static readonly TimeSpan DefaultRecordingDuration = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Used only to choose a log message when the server does not report a driver-pack version.
        /// </summary>
        private static readonly Version FirstAcceleratorServerPluginVersionWithDriverPackReporting = new Version(4, 2, 0);

        /// <summary>
        /// Keys are major.minor releases, and lookups truncate the server version first. For
        /// example, 5.13.2 becomes 5.13 and needs driver pack 13.7.0 or later.
        /// </summary>
        private static readonly IReadOnlyDictionary<Version, Version> RequiredDriverPackVersionByRelease =
            new Dictionary<Version, Version>
            {
                { new Version(5, 13), new Version(13, 7, 0) },
                { new Version(5, 14), new Version(14, 3, 0) },
            };

        public IRelayCommand ConfirmDriverPackCommand { get; }
        public IRelayCommand OpenUserManualCommand { get; }
        public String UserManualLinkText => Resources.DriverPackManualLink;
        public Boolean IsOkState => GateState == PageGateState.Open;
        public Boolean IsDriverPackConfirmationVisible => GateState == PageGateState.AwaitingDriverPackConfirmation;
        public Boolean IsBlockingIssuesVisible => GateState == PageGateState.Blocked;
        /// <summary>
        /// The welcome panel shows while nothing is selected and the page is open or awaiting
        /// confirmation. It never shows when the page is blocked.
        /// </summary>
        public Boolean IsWelcomeVisible => !HasSelectedEntities && (IsOkState || IsDriverPackConfirmationVisible);
        public Boolean IsDeviceTableVisible => IsOkState && HasSelectedEntities;
        /// <summary>
        /// After the page opens, releases that have a driver-pack rule keep showing a reminder.
        /// </summary>
        public Boolean IsDriverPackReminderVisible => IsOkState && hasDriverPackRequirement;

        public String WelcomeHeading => Resources.WelcomeHeading;
        public String WelcomeIntro => Resources.WelcomeIntro;
        public String WelcomeStepSelectDevices => Resources.WelcomeStepSelectDevices;
        public String WelcomeStepConfigureAnalytics => Resources.WelcomeStepConfigureAnalytics;
        public String WelcomeStepApply => Resources.WelcomeStepApply;

        public String DriverPackNoticeHeading => IsDriverPackReminderVisible
            ? Resources.DriverPackReminderHeading
            : Resources.DriverPackConfirmationHeading;

        /// <summary>
        /// Null when the release has no rule. Otherwise the reminder text once open, or the
        /// confirmation text while awaiting confirmation.
        /// </summary>
        public String DriverPackNoticeMessage => !hasDriverPackRequirement ? null :
            IsDriverPackReminderVisible
                ? Resources.DriverPackReminderMessage
                : Resources.DriverPackConfirmationMessage;

        public String DriverPackConfirmationButton => Resources.DriverPackConfirmationButton;

        public String BlockingIssuesHeading => Resources.BlockingIssuesHeading;
        public String BlockingIssuesSubheading => Resources.BlockingIssuesSubheading;

        /// <summary>
        /// Matches the text that CheckServerOnOpenAsync sets when the server check throws, provided
        /// there is no SDK issue as well.
        /// </summary>
        public Boolean IsServerCommunicationIssueOnly =>
            SdkIssueMessage == null &&
            ServerIssueMessage == SDKHelper.Properties.Resources.ServerCommunicationError;

        public IReadOnlyList<BlockingIssueItem> BlockingIssues
        {
            get
            {
                // A new list on every read, holding at most two items, with the local SDK issue
                // listed before the server issue.
                var items = new List<BlockingIssueItem>(2);
                if (SdkIssueMessage is String sdkMessage)
                {
                    items.Add(new BlockingIssueItem(
                        Resources.BlockingIssuesLocationThisComputer, sdkMessage));
                }
                if (ServerIssueMessage is String serverMessage)
                {
                    items.Add(new BlockingIssueItem(
                        Resources.BlockingIssuesLocationServer, serverMessage));
                }

                return items.AsReadOnly();
            }
        }

        private Boolean HasSelectedEntities => SelectedEntities?.Count > 0;

        private String SdkIssueMessage
        {
            get => sdkIssueMessage;
            set
            {
                if (sdkIssueMessage != value)
                {
                    sdkIssueMessage = value;
                    OnPropertyChanged();
                    NotifyPageGateStateChanged();
                }
            }
        }

        private String ServerIssueMessage
        {
            get => serverIssueMessage;
            set
            {
                if (serverIssueMessage != value)
                {
                    serverIssueMessage = value;
                    OnPropertyChanged();
                    NotifyPageGateStateChanged();
                }
            }
        }

        /// <summary>
        /// Any recorded issue message overrides nonBlockedGateState.
        /// </summary>
        private PageGateState GateState
        {
            get
            {
                Boolean blocked = SdkIssueMessage != null || ServerIssueMessage != null;
                return blocked ? PageGateState.Blocked : nonBlockedGateState;
            }
        }

        /// <summary>
        /// Opens the manual through the shell's default handler. A failure is only tracked.
        /// </summary>
        private static void OpenUserManual()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UserManualUrl)
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackError("Open User Manual Failed", ex);
            }
        }

        private void NotifyPageGateStateChanged()
        {
            OnPropertyChanged(nameof(BlockingIssues));
            OnPropertyChanged(nameof(IsServerCommunicationIssueOnly));
            OnPropertyChanged(nameof(IsOkState));
            OnPropertyChanged(nameof(IsDriverPackConfirmationVisible));
            OnPropertyChanged(nameof(IsBlockingIssuesVisible));
            OnPropertyChanged(nameof(IsWelcomeVisible));
            OnPropertyChanged(nameof(IsDeviceTableVisible));
            OnPropertyChanged(nameof(IsDriverPackReminderVisible));
            OnPropertyChanged(nameof(DriverPackNoticeHeading));
            OnPropertyChanged(nameof(DriverPackNoticeMessage));
            ConfirmDriverPackCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Opens the page even when no key could be built. In that case nothing is saved, and
        /// confirmation is asked again the next time the page opens.
        /// </summary>
        private void ConfirmDriverPack()
        {
            if (driverPackConfirmationKey is String confirmationKey)
            {
                SaveDriverPackConfirmationKey(confirmationKey);
            }

            nonBlockedGateState = PageGateState.Open;
            Telvonex.LoggerRegistryConfig.Log.Info("Archiver driver pack confirmation accepted.");
            NotifyPageGateStateChanged();
        }

        /// <summary>
        /// The general server check runs first, and its failure is returned as is. Driver-pack
        /// rules are checked only for a server that passes.
        /// </summary>
        private static PluginCredentialValidationResult ValidateServer(ServerInfoData serverInfo)
        {
            PluginCredentialValidationResult validationResult =
                PluginCredentialCoordinator.ValidateServerInfo(serverInfo);
            if (!validationResult.IsValid)
            {
                return validationResult;
            }

            return ValidateDriverPack(
                serverInfo.GenetecServerVersion,
                serverInfo.DriverPackVersion,
                serverInfo.TelvonexSCServerVersion);
        }

        private static Version GetRequiredDriverPackVersion(Version securityCenterVersion)
        {
            if (securityCenterVersion is null)
            {
                return null;
            }

            // A release missing from the table leaves requiredVersion null.
            RequiredDriverPackVersionByRelease.TryGetValue(
                ToMajorMinorVersion(securityCenterVersion),
                out Version requiredVersion);
            return requiredVersion;
        }

        /// <summary>
        /// Compares with the highest key. For example, 5.15 is above 5.14, so it needs no driver
        /// pack.
        /// </summary>
        private static Boolean IsSecurityCenterNewerThanLatestDriverPackRule(Version securityCenterVersion)
        {
            return ToMajorMinorVersion(securityCenterVersion) > RequiredDriverPackVersionByRelease.Keys.Max();
        }

        private static Version ToMajorMinorVersion(Version version)
        {
            return new Version(version.Major, version.Minor);
        }

        /// <summary>
        /// With a rule for the release, an unreported driver-pack version passes and is logged, and
        /// a reported one must be at least the required version. Without a rule, newer releases
        /// pass, older ones fail with the minimum release in the message, and other releases fail
        /// as unsupported. Example: Security Center 5.14 with driver pack 14.2.0 needs 14.3.0, so
        /// it fails; 5.12 fails as too old, citing 5.13.
        /// </summary>
        private static PluginCredentialValidationResult ValidateDriverPack(
            Version securityCenterVersion,
            Version installedDriverPackVersion,
            Version serverPluginVersion)
        {
            if (securityCenterVersion is null)
            {
                Telvonex.LoggerRegistryConfig.Log.Info(
                    "Cannot look up a driver-pack rule without the Security Center version.");
                return PluginCredentialValidationResult.Failure(
                    Resources.DriverPackNotSupported);
            }

            Version requiredDriverPackVersion = GetRequiredDriverPackVersion(securityCenterVersion);
            if (requiredDriverPackVersion is null)
            {
                if (IsSecurityCenterNewerThanLatestDriverPackRule(securityCenterVersion))
                {
                    Telvonex.LoggerRegistryConfig.Log.Info(
                        $"No special driver pack requirements for Security Center version {securityCenterVersion}.");
                    return PluginCredentialValidationResult.Success();
                }

                Version minimumSupportedVersion = RequiredDriverPackVersionByRelease.Keys.Min();
                if (ToMajorMinorVersion(securityCenterVersion) < minimumSupportedVersion)
                {
                    Telvonex.LoggerRegistryConfig.Log.Info(
                        $"Security Center {securityCenterVersion} is older than " +
                        $"{minimumSupportedVersion}, which MDC requires.");
                    return PluginCredentialValidationResult.Failure(
                        String.Format(Resources.SecurityCenterServerTooOld, minimumSupportedVersion.ToString(2)));
                }

                Telvonex.LoggerRegistryConfig.Log.Info(
                    $"No driver pack rule for Security Center {securityCenterVersion}.");
                return PluginCredentialValidationResult.Failure(
                    Resources.DriverPackNotSupported);
            }

            if (installedDriverPackVersion is null)
            {
                LogUnreportedDriverPackVersion(serverPluginVersion, securityCenterVersion);
                return PluginCredentialValidationResult.Success();
            }

            if (installedDriverPackVersion >= requiredDriverPackVersion)
            {
                return PluginCredentialValidationResult.Success();
            }

            // The required version is printed with three components to match the table's form.
            const String logFormat = "Driver pack {0} is older " +
                "than the required {1} for Security Center {2}.";
            Telvonex.LoggerRegistryConfig.Log.Info(
                String.Format(logFormat,
                    installedDriverPackVersion,
                    requiredDriverPackVersion.ToString(3),
                    securityCenterVersion));
            return PluginCredentialValidationResult.Failure(
                Resources.DriverPackTooOld);
        }

        /// <summary>
        /// Logging only. A missing or older server plugin is given as the reason the driver-pack
        /// version is unknown, otherwise the version simply could not be verified.
        /// </summary>
        private static void LogUnreportedDriverPackVersion(Version serverPluginVersion, Version securityCenterVersion)
        {
            if (serverPluginVersion is null ||
                serverPluginVersion < FirstAcceleratorServerPluginVersionWithDriverPackReporting)
            {
                Telvonex.LoggerRegistryConfig.Log.Info(
                    "Server plugin " + (serverPluginVersion?.ToString() ?? UnknownValue) +
                    " is older " + $"than {FirstAcceleratorServerPluginVersionWithDriverPackReporting}" +
                    " and does not report the driver pack version.");
                return;
            }

            Telvonex.LoggerRegistryConfig.Log.Info(
                "Could not verify the installed driver pack for Security Center " +
                $"{securityCenterVersion}.");
        }

        /// <summary>
        /// A read failure is tracked and returns an empty string instead of throwing.
        /// </summary>
        private static String ReadDriverPackConfirmationKey()
        {
            try
            {
                return Settings.Default.ConfirmedDriverPackKey;
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackError("Read Driver Pack Confirmation Failed", ex);
                return String.Empty;
            }
        }

        private static void SaveDriverPackConfirmationKey(String confirmationKey)
        {
            try
            {
                Settings.Default.ConfirmedDriverPackKey = confirmationKey;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackError("Save Driver Pack Confirmation Failed", ex);
            }
        }

        /// <summary>
        /// Runs in the background from the constructor. Disposal during the wait stops it before
        /// any gate state is written. A failed validation, or a page already blocked by the SDK,
        /// keeps the gate closed. Any exception is recorded as a communication error, which blocks
        /// the page.
        /// </summary>
        private async System.Threading.Tasks.Task CheckServerOnOpenAsync()
        {
            try
            {
                if (!TryInitializeCredentialService())
                {
                    Telvonex.LoggerRegistryConfig.Log.Error("Could not initialize credential service");
                    return;
                }

                ServerInfoData serverInfo = await pluginCredentialCoordinator.ServerInfoTask;
                if (disposed)
                {
                    return;
                }

                PluginCredentialValidationResult validationResult = ValidateServer(serverInfo);
                RecordServerIssue(validationResult);
                if (!validationResult.IsValid || SdkIssueMessage != null)
                {
                    return;
                }

                // Reached only after a full pass, so the confirmation gate never opens a page that
                // has a recorded issue.
                InitializeDriverPackGate(serverInfo.GenetecServerVersion);

            }
            catch (Exception ex)
            {
                ServerIssueMessage = SDKHelper.Properties.Resources.ServerCommunicationError;
                Tracker.Instance.TrackException(ex, "Server Check On Open Failed");
            }
        }

        /// <summary>
        /// Confirmation is needed only for releases with a driver-pack rule whose key differs from
        /// the saved one. If no key could be built, confirmation is needed on every open. Releases
        /// without a rule open at once.
        /// </summary>
        private void InitializeDriverPackGate(Version securityCenterVersion)
        {
            driverPackConfirmationKey = BuildDriverPackConfirmationKey(securityCenterVersion);
            String savedKey = ReadDriverPackConfirmationKey();
            Boolean confirmationCurrent = driverPackConfirmationKey != null &&
                                          String.Equals(savedKey, driverPackConfirmationKey, StringComparison.Ordinal);

            hasDriverPackRequirement = GetRequiredDriverPackVersion(securityCenterVersion) != null;
            Boolean needsConfirmation = hasDriverPackRequirement && !confirmationCurrent;
            nonBlockedGateState = needsConfirmation
                ? PageGateState.AwaitingDriverPackConfirmation
                : PageGateState.Open;

            if (needsConfirmation)
            {
                Telvonex.LoggerRegistryConfig.Log.Info("Driver pack check: asking for confirmation.");
            }

            NotifyPageGateStateChanged();
        }

        /// <summary>
        /// The key joins the system ID and the full Security Center version with a vertical bar.
        /// Any version change, even within a release, therefore asks for confirmation again.
        /// </summary>
        private String BuildDriverPackConfirmationKey(Version securityCenterVersion)
        {
            String systemId = engine.GetSystemConfig()?.License?.SystemId;
            if (String.IsNullOrWhiteSpace(systemId))
            {
                Telvonex.LoggerRegistryConfig.Log.Warn(
                    "Driver pack check: System ID unavailable; not saving confirmation.");
                return null;
            }

            return systemId + "|" + securityCenterVersion;
        }

        /// <summary>
        /// Only sets an issue and never clears one, so once blocked the page stays blocked.
        /// </summary>
        private void RecordServerIssue(PluginCredentialValidationResult validationResult)
        {
            if (validationResult is null || validationResult.IsValid)
            {
                return;
            }

            ServerIssueMessage = validationResult.ErrorMessage;
        }
    }
}
