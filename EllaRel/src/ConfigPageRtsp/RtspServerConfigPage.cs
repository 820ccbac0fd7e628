/*
 * Edits the log level stored in a Body Worn RTSP Server role's configuration. The Entity setter
 * stores the selected entity's GUID and shows the page only for roles of that plugin subtype.
 * Refresh loads the role's SpecificConfiguration into pluginConfig, the bound LogLevel property
 * edits it, and Save serializes it back onto the role. The view's DataContext is the page itself,
 * so the dropdown binds directly to LogLevelOptions and LogLevel, and each override reports its
 * failures to Tracker.Instance.
 */
using Telvonex.LoggerRegistryConfig;
using EllaRel;
using EllaRel.Properties;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Workspace.Pages;
using SDKHelper;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace EllaRel.ConfigPageRtsp
{
    /// <summary>
    /// Config page for the Body Worn RTSP Server custom role.
    /// </summary>
    public class RtspServerConfigPage : ConfigPage
    {
        /// <summary>
        /// Holds the GUID from the last Entity assignment; Refresh and Save fetch the role by it.
        /// It is kept even when the entity is not a matching role.
        /// </summary>
        private Guid pluginGuid;
        private RtspServerConfig pluginConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="RtspServerConfigPage"/> class.
        /// </summary>
        public RtspServerConfigPage()
        {
            // Starting from defaults lets LogLevel be read and bound before any Refresh has run.
            this.pluginConfig = RtspServerConfig.GetDefaultConfig();

            // List order is the dropdown order; the view displays each Value and binds the
            // selected Key to LogLevel.
            this.LogLevelOptions = new List<KeyValuePair<RtspServerLogLevel, string>>
            {
                new KeyValuePair<RtspServerLogLevel, string>(RtspServerLogLevel.None, Resources.RtspLogLevelNone),
                new KeyValuePair<RtspServerLogLevel, string>(RtspServerLogLevel.Normal, Resources.RtspLogLevelNormal),
                new KeyValuePair<RtspServerLogLevel, string>(RtspServerLogLevel.Verbose, Resources.RtspLogLevelVerbose),
            };

            this.View = new RtspServerConfigPageView
            {
                DataContext = this
            };
        }

        /// <summary>
        /// Gets a validation error message for this config page (null = valid).
        /// </summary>
        public string Error
        {
            // Always null, so the page reports no validation error; the indexer below likewise
            // returns null for every property name.
            get { return null; }
        }

        /// <summary>
        /// Gets or sets the log level that will be sent to the RTSP server.
        /// </summary>
        public RtspServerLogLevel LogLevel
        {
            get { return this.pluginConfig.LogLevel; }
            set
            {
                // Writing the current level again, as re-selecting the same item would, neither
                // raises PropertyChanged nor sets IsDirty.
                if (this.pluginConfig.LogLevel != value)
                {
                    this.pluginConfig.LogLevel = value;
                    this.OnPropertyChanged(nameof(this.LogLevel));
                    this.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets the log level options shown in the config page dropdown.
        /// </summary>
        public IReadOnlyList<KeyValuePair<RtspServerLogLevel, string>> LogLevelOptions { get; }

        /// <inheritdoc />
        protected override EntityType EntityType
        {
            get { return EntityType.Role; }
        }

        /// <inheritdoc />
        protected override string Name
        {
            get { return Resources.RtspConfigPageName; }
        }

        /// <inheritdoc />
        protected override ImageSource Image
        {
            get
            {
                // A new ImageSource is converted from the bitmap on each read.
                return ImageConverter.ConvertBitmapToImageSource(Resources.BodyWornCamera);
            }
        }

        /// <inheritdoc />
        protected override Guid Entity
        {
            get { return base.Entity; }
            set
            {
                try
                {
                    var role = Workspace.Sdk.GetEntity(value) as Role;
                    this.pluginGuid = value;
                    // A missing or non-Role entity makes role null, and a null SubType never
                    // equals the plugin GUID, so the page is hidden; only a role whose SubType
                    // matches is shown.
                    this.IsVisible = role?.SubType == BwGlobals.BwRtspServerPluginGuid;

                    Log.Debug($"RtspServerConfigPage Entity={value}, RoleFound={role != null}, " +
                              $"SubType={role?.SubType}, Expected={BwGlobals.BwRtspServerPluginGuid}, IsVisible={this.IsVisible}");

                    // Switching entity clears the dirty flag, but the level shown is reloaded only
                    // by Refresh.
                    this.IsDirty = false;
                }
                catch (Exception ex)
                {
                    Tracker.Instance?.TrackException(ex, "RtspServerConfigPage Entity Setter Failed");
                }
            }
        }

        /// <summary>
        /// Validation for bindings (standard WPF pattern).
        /// </summary>
        public string this[string propertyName]
        {
            get { return null; }
        }

        /// <inheritdoc />
        protected override void Refresh()
        {
            try
            {
                var role = Workspace.Sdk.GetEntity(this.pluginGuid) as Role;
                if (role == null)
                {
                    return;
                }

                // Blank or whitespace-only text yields the defaults instead of a deserialization
                // attempt.
                if (string.IsNullOrWhiteSpace(role.SpecificConfiguration))
                {
                    this.pluginConfig = RtspServerConfig.GetDefaultConfig();
                }
                else
                {
                    // If deserialization throws, the catch below runs before the assignment, so
                    // pluginConfig keeps its previous value and IsDirty is not cleared.
                    this.pluginConfig = SerializationHelper.DeserializeFromString<RtspServerConfig>(role.SpecificConfiguration);
                }

                // pluginConfig was replaced without going through the LogLevel setter, so the
                // binding is told here to re-read it.
                this.OnPropertyChanged(nameof(this.LogLevel));
                this.IsDirty = false;
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "RtspServerConfigPage Refresh Failed");
            }
        }

        /// <inheritdoc />
        protected override void Save()
        {
            try
            {
                var role = Workspace.Sdk.GetEntity(this.pluginGuid) as Role;
                if (role == null)
                {
                    return;
                }

                // The whole config object replaces the role's SpecificConfiguration. When no role
                // is found for pluginGuid, the method returns above without writing.
                role.SpecificConfiguration = SerializationHelper.SerializeToString(this.pluginConfig);
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "RtspServerConfigPage Save Failed");
            }
        }

        /// <inheritdoc />
        protected override void Activate()
        {
            try
            {
                base.Activate();
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "RtspServerConfigPage Activate Failed");
            }
        }

        /// <inheritdoc />
        protected override void Deactivate()
        {
            try
            {
                base.Deactivate();
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "RtspServerConfigPage Deactivate Failed");
            }
        }
    }
}
