/*
 * Reads the RTSP role's settings and password and the body-worn live role's configuration, and
 * decides whether an invalidation event changes any of them. Load runs on every start attempt and
 * throws ConfigurationLoadException at the first missing or incomplete piece. Properties are
 * assigned as it goes, so after a failure the earlier ones hold new values and the later ones keep
 * old ones. HasRelevantChanges re-reads the roles named in the event and compares them with the
 * loaded values, using the role GUID that Load recorded.
 */
using System;
using System.Linq;
using Telvonex.LoggerRegistryConfig;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using SDKHelper;
using Role = Genetec.Sdk.Entities.Role;

namespace TelvonexRtspServer.Config
{
    /// <summary>
    /// Reads plugin config from Security Center.
    /// Throws <see cref="ConfigurationLoadException"/> on read failure so callers can show a message.
    /// </summary>
    internal class PluginConfigurationLoader
    {
        private readonly IEngine engine;
        private readonly Guid pluginGuid;

        /// <summary>
        /// Empty until Load finds a body-worn live role, and reset to Empty when it finds none; no
        /// event entity can then match it.
        /// </summary>
        private Guid bwLiveRoleGuid = Guid.Empty;

        public PluginConfigurationLoader(IEngine engine, Guid pluginGuid)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            this.pluginGuid = pluginGuid;
        }

        /// <summary>
        /// Null until the first Load; HasRelevantChanges treats null as a change.
        /// </summary>
        public RtspServerConfig RtspServerConfig { get; private set; }

        public BwLiveConfig BwLiveConfig { get; private set; }

        public string BwLivePassword { get; private set; }

        /// <summary>
        /// Reads RTSP role config, BwLive role config, and the password from Security Center.
        /// </summary>
        public void Load()
        {
            // The RTSP plugin role's GUID is the plugin GUID
            // The cast gives null for a missing entity or one that is not a role, and
            // ReadRtspServerConfig then returns the default settings.
            var pluginRole = engine.GetEntity(pluginGuid) as Role;
            RtspServerConfig = ReadRtspServerConfig(pluginRole);

            var bwLiveRole = SDKHelper.RoleHelper.FindRoleBySubType(engine, BwGlobals.BwLivePluginGuid);
            // Recorded before the configuration checks, so a role that exists but is not yet
            // configured is still watched for later edits.
            bwLiveRoleGuid = bwLiveRole != null ? bwLiveRole.Guid : Guid.Empty;

            if (bwLiveRole == null || string.IsNullOrWhiteSpace(bwLiveRole.SpecificConfiguration))
            {
                throw new ConfigurationLoadException("Add and configure the Telvonex body worn live plugin.");
            }

            BwLiveConfig = SerializationHelper.DeserializeFromString<BwLiveConfig>(bwLiveRole.SpecificConfiguration);
            // Unconfigured means all three fields are empty; a role with only an address set
            // passes here and is caught by IsFullyConfigured instead.
            if (IsUnconfigured(BwLiveConfig))
            {
                throw new ConfigurationLoadException("Add and configure the Telvonex body worn live plugin.");
            }

            if (!BwLiveConfig.IsFullyConfigured())
            {
                Log.Error("BwLiveConfig incomplete: " + BwLiveConfig.GetValidationErrorText());
                throw new ConfigurationLoadException("Configuration error: Check that the Telvonex body worn live plugin is working.");
            }

            var password = BwLiveRestrictedConfiguration.ReadPassword(pluginRole);
            // A null result keeps any previously loaded password; an empty one replaces it and
            // fails the check below.
            if (password != null)
            {
                BwLivePassword = password;
            }

            if (string.IsNullOrEmpty(BwLivePassword))
            {
                throw new ConfigurationLoadException(
                    "No password configured. Re-enter the password in the \"Telvonex body worn live\" plugin configuration.");
            }

            Log.Debug($"BwLiveConfig loaded - Archiver={BwLiveConfig.Archiver}, " +
                      $"SignalingServer={BwLiveConfig.SignalingServerAddress}");
        }

        /// <summary>
        /// Returns true only if config data actually changed.
        /// </summary>
        public bool HasRelevantChanges(EntitiesInvalidatedEventArgs e)
        {
            if (e.IsLocalUpdate)
            {
                return false;
            }

            // Checked before the GUID filter, because a newly added role has a GUID this loader
            // has not recorded.
            if (IsBwLiveRoleAddedOrRemoved(e))
            {
                Log.Debug("PluginConfigurationLoader: BwLive role added or removed");
                return true;
            }

            var pluginUpdated = e.Entities.Any(x => x.EntityGuid == pluginGuid);
            var bwLiveUpdated = bwLiveRoleGuid != Guid.Empty && e.Entities.Any(x => x.EntityGuid == bwLiveRoleGuid);
            if (!pluginUpdated && !bwLiveUpdated)
            {
                return false;
            }

            // At least one role is affected - check whether the blobs actually differ
            bool rtspConfigChanged = false,
                passwordChanged = false,
                bwLiveConfigChanged = false;

            if (pluginUpdated)
            {
                var freshPluginRole = engine.GetEntity(pluginGuid) as Role;
                var freshRtsp = ReadRtspServerConfig(freshPluginRole);
                // Equals on the deserialized settings decides; a missing role gives the defaults,
                // which count as a change only if they differ from the loaded values.
                rtspConfigChanged = RtspServerConfig == null || !RtspServerConfig.Equals(freshRtsp);

                var freshPassword = BwLiveRestrictedConfiguration.ReadPassword(freshPluginRole);
                // A null password is not a change, matching Load, which keeps the old password
                // when the read returns null.
                passwordChanged = freshPassword != null && !string.Equals(freshPassword, BwLivePassword, StringComparison.Ordinal);
            }

            if (bwLiveUpdated)
            {
                var freshBwLive = engine.GetEntity(bwLiveRoleGuid) as Role;
                // A role now missing or with a blank configuration adds no change here, as Load
                // reads no blank text either; removal of the watched role is already caught by
                // IsBwLiveRoleAddedOrRemoved.
                if (!string.IsNullOrWhiteSpace(freshBwLive?.SpecificConfiguration))
                {
                    var next = SerializationHelper.DeserializeFromString<BwLiveConfig>(freshBwLive.SpecificConfiguration);
                    bwLiveConfigChanged = BwLiveConfig == null || !BwLiveConfig.Equals(next);
                    // An incomplete configuration still counts as a change, so the restart runs
                    // and Load reports the error.
                    if (bwLiveConfigChanged && !next.IsFullyConfigured())
                    {
                        Log.Debug("PluginConfigurationLoader: BwLiveConfig incomplete after change: " + next.GetValidationErrorText());
                    }
                }
            }

            if (!rtspConfigChanged && !passwordChanged && !bwLiveConfigChanged)
            {
                Log.Debug("PluginConfigurationLoader: configuration unchanged - skipping");
                return false;
            }

            Log.Debug($"PluginConfigurationLoader: config changed " +
                      $"(rtsp={rtspConfigChanged}, password={passwordChanged}, bwLive={bwLiveConfigChanged})");
            return true;
        }

        private static bool IsUnconfigured(BwLiveConfig config) =>
            config == null ||
            (string.IsNullOrWhiteSpace(config.SignalingServerAddress) &&
             string.IsNullOrWhiteSpace(config.SignalingServerUserName) &&
             config.Archiver == Guid.Empty);
        

        private static RtspServerConfig ReadRtspServerConfig(Role role)
        {
            // A missing role or blank configuration gives the default settings instead of an
            // error.
            if (role == null || string.IsNullOrWhiteSpace(role.SpecificConfiguration))
            {
                return RtspServerConfig.GetDefaultConfig();
            }

            return SerializationHelper.DeserializeFromString<RtspServerConfig>(role.SpecificConfiguration);
        }

        /// <summary>
        /// Returns true if the known BwLive role is gone or an invalidated role is a BwLive role.
        /// </summary>
        private bool IsBwLiveRoleAddedOrRemoved(EntitiesInvalidatedEventArgs e)
        {
            // Only role entities are examined, and each is fetched again to see its current state.
            var candidates = e.Entities.Where(x => x.EntityType == EntityType.Role);
            foreach (var candidate in candidates)
            {
                var role = engine.GetEntity(candidate.EntityGuid) as Role;
                
                // Candidate was the role we have watching
                if (candidate.EntityGuid == bwLiveRoleGuid)
                {
                    // The watched role no longer resolves, so it was removed; if it still exists,
                    // its edits are handled through bwLiveUpdated instead.
                    if (role == null)
                    {
                        return true;
                    }

                    continue;
                }

                // See if removed or added another BwLive
                var subType = role?.SubType;
                // Any other role whose current subtype is the body-worn live plugin counts as
                // added; a deleted other role resolves to null and is not reported.
                if (subType.HasValue && subType.Value == BwGlobals.BwLivePluginGuid)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
