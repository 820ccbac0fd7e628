/*
 * Edits the live-streaming plugin role's configuration through a WPF page: the signaling server
 * address, user name, password, archiver and the trusted or pending server certificate. Bound
 * properties write into a working BwLiveConfig, and each edit re-runs validation to set IsDirty.
 * Refresh reloads that working copy from the role once the archiver list arrives. Save merges the
 * page's edits onto the role's current server configuration inside a transaction, writes a new
 * password to the plugin role and every RTSP server role, and notifies online roles afterwards.
 * Certificate fields are written back only after an explicit certificate action, so server-side
 * certificate updates are not overwritten by stale page values.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using Telvonex.LoggerRegistryConfig;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workspace.Pages;
using SDKHelper;
using SDKHelper.SdkConfiguration;
using Area = Genetec.Sdk.Entities.Area;
using EllaRel.Properties;
using Genetec.Sdk.Entities;
using Genetec.Sdk;
using Genetec.Sdk.WeakEventManagers;
using Role = Genetec.Sdk.Entities.Role;

namespace EllaRel.ConfigPageLive
{
    public class BwPluginConfigPage : ConfigPage, IDataErrorInfo
    {
        /// <summary>
        /// Name of the area that EnsureBodyWornAreaExistsAsync looks up case-insensitively and
        /// creates when no area has it.
        /// </summary>
        private const string BodyWornAreaName = "Body Worn Live";

        /// <summary>
        /// Guid of the role this page edits, set by the Entity setter and used to reload, save and
        /// filter invalidation events.
        /// </summary>
        private Guid pluginGuid;
        /// <summary>
        /// Working copy of the role's configuration that the bound properties read and write;
        /// Refresh, Save and RefreshCertificateFields replace it.
        /// </summary>
        private BwLiveConfig pluginConfig;
        private EntityModel selectedArchiver;
        /// <summary>
        /// Set by any certificate change made on the page; while true, Save writes the page's
        /// certificate fields and server refreshes of those fields are skipped.
        /// </summary>
        private bool hasPendingCertAction;
        /// <summary>
        /// Password typed on the page; it is never loaded from the role, so null or empty means no
        /// new password to save.
        /// </summary>
        private SecureString localPassword;
        /// <summary>
        /// True when the loaded configuration shows a password already exists, which lets the form
        /// be valid without typing one again.
        /// </summary>
        private bool hasSavedPassword;

        public BwPluginConfigPage()
        {
            pluginConfig = new BwLiveConfig();

            // The page itself is the view's DataContext, so bindings and IDataErrorInfo validation
            // resolve against its properties.
            View = new BwPluginConfigPageView
            {
                DataContext = this
            };

            Archivers = new ObservableCollection<EntityModel>();

            TrustCertificateCommand = new RelayCommand(TrustCertificate);
            RejectCertificateCommand = new RelayCommand(RejectCertificate);
            ShowCertificateCommand = new RelayCommand(ShowCertificate);
        }

        public ICommand TrustCertificateCommand { get; }
        public ICommand RejectCertificateCommand { get; }
        public ICommand ShowCertificateCommand { get; }

        /// <summary>
        /// No object-level error; validation is reported per property through the indexer.
        /// </summary>
        public string Error { get { return null; } }

        public string SignalingServerAddress
        {
            get { return pluginConfig.SignalingServerAddress; }
            // Changing the address makes any stored certificate meaningless, so both certificate
            // fields are cleared and marked as a certificate action so Save writes the cleared
            // values.
            set
            {
                if (pluginConfig.SignalingServerAddress != value)
                {
                    pluginConfig.SignalingServerAddress = value;
                    OnPropertyChanged(nameof(SignalingServerAddress));
                    OnPropertyChanged(nameof(AddressInvalid));

                    // Clear certificates on address change.
                    CertificatePem = null;
                    PendingCertificatePem = null;
                    hasPendingCertAction = true;
                    RefreshDirtyState();
                }
            }
        }

        public string SignalingServerUserName
        {
            get { return pluginConfig.SignalingServerUserName; }
            set
            {
                if (pluginConfig.SignalingServerUserName != value)
                {
                    pluginConfig.SignalingServerUserName = value;
                    OnPropertyChanged(nameof(SignalingServerUserName));
                    OnPropertyChanged(nameof(UserNameInvalid));
                    RefreshDirtyState();
                }
            }
        }

        public SecureString SignalingServerPassword
        {
            get { return localPassword; }
            set
            {
                // Compared by reference because SecureString has no value equality; any new
                // instance counts as a change.
                if (!ReferenceEquals(localPassword, value))
                {
                    localPassword = value;
                    OnPropertyChanged(nameof(SignalingServerPassword));
                    OnPropertyChanged(nameof(PasswordRequired));
                    RefreshDirtyState();
                }
            }
        }

        /// <summary>
        /// True only when neither a saved password nor a non-empty local one exists; e.g. on first
        /// setup with an empty box it is true, after a password was saved it is false.
        /// </summary>
        public bool PasswordRequired { get { return !hasSavedPassword && !HasLocalPassword; } }
        public bool AddressInvalid { get { return GetSignalingAddressValidationError(pluginConfig.SignalingServerAddress) != null; } }
        public bool UserNameInvalid { get { return string.IsNullOrWhiteSpace(pluginConfig.SignalingServerUserName); } }
        public bool ArchiverInvalid { get { return selectedArchiver == null; } }

        public string CertificatePem
        {
            get { return pluginConfig.CertificatePem; }
            set
            {
                if (pluginConfig.CertificatePem != value)
                {
                    pluginConfig.CertificatePem = value;
                    OnPropertyChanged(nameof(CertificatePem));
                    OnPropertyChanged(nameof(HasTrustedCertificate));
                    RefreshDirtyState();
                }
            }
        }

        public string PendingCertificatePem
        {
            get { return pluginConfig.PendingCertificatePem; }
            set
            {
                if (pluginConfig.PendingCertificatePem != value)
                {
                    pluginConfig.PendingCertificatePem = value;
                    OnPropertyChanged(nameof(PendingCertificatePem));
                    OnPropertyChanged(nameof(HasPendingCertificate));
                    OnPropertyChanged(nameof(PendingCertificateInfo));
                    RefreshDirtyState();
                }
            }
        }

        public bool HasPendingCertificate { get { return !string.IsNullOrWhiteSpace(pluginConfig.PendingCertificatePem); } }
        public bool HasTrustedCertificate { get { return !string.IsNullOrWhiteSpace(pluginConfig.CertificatePem); } }
        public string PendingCertificateInfo { get { return CertificateHelper.GetDisplayInfo(pluginConfig.PendingCertificatePem); } }
        public ObservableCollection<EntityModel> Archivers { get; private set; }
        public bool HasStoredPassword { get { return hasSavedPassword; } }

        public EntityModel SelectedArchiver
        {
            get { return selectedArchiver; }
            set
            {
                if (!ReferenceEquals(selectedArchiver, value))
                {
                    selectedArchiver = value;
                    // Stores Guid.Empty when the selection is cleared, so the saved configuration
                    // then has no archiver.
                    pluginConfig.Archiver = value?.EntityGuid ?? Guid.Empty;
                    OnPropertyChanged(nameof(SelectedArchiver));
                    OnPropertyChanged(nameof(ArchiverInvalid));
                    RefreshDirtyState();
                }
            }
        }

        protected override EntityType EntityType { get { return EntityType.Role; } }
        protected override string Name { get { return Resources.ConfigPageName; } }
        protected override System.Windows.Media.ImageSource Image { get { return ImageConverter.ConvertBitmapToImageSource(Resources.BodyWornCamera); } }

        /// <summary>
        /// Called with the selected entity; the page only shows for roles whose subtype is the live
        /// plugin, and an unknown Guid leaves the page hidden because the role lookup yields null.
        /// </summary>
        protected override Guid Entity
        {
            set
            {
                try
                {
                    var pluginRole = Workspace.Sdk.GetEntity(value) as Role;
                    this.pluginGuid = value;
                    this.IsVisible = pluginRole?.SubType == BwGlobals.BwLivePluginGuid;

                    Log.Debug($"BwPluginConfigPage Entity={value}, RoleFound={pluginRole != null}, " +
                              $"SubType={pluginRole?.SubType}, Expected={BwGlobals.BwLivePluginGuid}, " +
                              $"IsVisible={this.IsVisible}");
                    this.IsDirty = false;
                }
                catch (Exception ex)
                {
                    Log.Debug($"Entity setter Exception: {ex}");
                    Tracker.Instance?.TrackException(ex, "BwPluginConfigPage Entity Setter Failed");
                }
            }
        }

        private bool HasLocalPassword { get { return (localPassword != null) && (localPassword.Length > 0); } }

        /// <summary>
        /// IDataErrorInfo lookup used by the bindings; it returns a message for each invalid field
        /// and null for valid or unknown properties, using the same rules as IsFormValid.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                if (propertyName == nameof(SignalingServerAddress))
                {
                    return GetSignalingAddressValidationError(pluginConfig.SignalingServerAddress);
                }

                if (propertyName == nameof(SignalingServerUserName))
                {
                    return string.IsNullOrWhiteSpace(pluginConfig.SignalingServerUserName)
                        ? Resources.ValidationUserNameRequired
                        : null;
                }

                if (propertyName == nameof(SignalingServerPassword))
                {
                    return PasswordRequired ? Resources.ValidationPasswordRequired : null;
                }

                if (propertyName == nameof(SelectedArchiver))
                {
                    return selectedArchiver == null
                        ? Resources.ValidationArchiverRequired
                        : null;
                }

                return null;
            }
        }

        /// <summary>
        /// CertificatePem must be assigned before PendingCertificatePem is cleared, since it copies
        /// the pending value; with no pending certificate nothing changes.
        /// </summary>
        public void AcceptPendingCertificate()
        {
            if (string.IsNullOrWhiteSpace(pluginConfig.PendingCertificatePem))
            {
                return;
            }

            CertificatePem = pluginConfig.PendingCertificatePem;
            PendingCertificatePem = null;
            hasPendingCertAction = true;
        }

        public void RejectPendingCertificate()
        {
            PendingCertificatePem = null;
            CertificatePem = null;
            hasPendingCertAction = true;
        }

        /// <summary>
        /// Reloads the working configuration from the role, falling back to defaults when the role
        /// has none, and discards any unsaved password.
        /// </summary>
        protected override void Refresh()
        {
            try
            {
                Role pluginRole = Workspace.Sdk.GetEntity(pluginGuid) as Role;
                if (pluginRole == null)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(pluginRole.SpecificConfiguration))
                {
                    pluginConfig = BwLiveConfig.GetDefaultConfig();
                }
                else
                {
                    pluginConfig = pluginRole.SpecificConfiguration.DeserializeFromString<BwLiveConfig>();
                }

                localPassword?.Dispose();
                localPassword = null;

                // Must run after pluginConfig is replaced, because the check reads the freshly
                // loaded configuration.
                hasSavedPassword = CheckSavedPassword(pluginRole);

                OnPropertyChanged(nameof(SignalingServerAddress));
                OnPropertyChanged(nameof(AddressInvalid));
                OnPropertyChanged(nameof(SignalingServerUserName));
                OnPropertyChanged(nameof(UserNameInvalid));
                OnPropertyChanged(nameof(SignalingServerPassword));
                OnPropertyChanged(nameof(PasswordRequired));
                OnPropertyChanged(nameof(HasStoredPassword));
                OnPropertyChanged(nameof(CertificatePem));
                OnPropertyChanged(nameof(PendingCertificatePem));
                OnPropertyChanged(nameof(HasPendingCertificate));
                OnPropertyChanged(nameof(HasTrustedCertificate));
                OnPropertyChanged(nameof(PendingCertificateInfo));

                // Matches against the already loaded Archivers list; if the stored archiver is
                // absent the selection becomes null. The setter's side effects run only when the
                // reference changes, and its dirty refresh is undone by the reset below.
                SelectedArchiver = Archivers.FirstOrDefault(a => a.EntityGuid == pluginConfig.Archiver);
                OnPropertyChanged(nameof(ArchiverInvalid));

                // A freshly loaded configuration carries no page-made certificate action, so
                // server updates to certificate fields may flow in again.
                hasPendingCertAction = false;
                IsDirty = false;
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "BwPluginConfigPage Refresh Failed");
            }
        }

        /// <summary>
        /// Rejects invalid forms before touching the role. Persistence happens inside one
        /// transaction, while notifications are sent only afterwards, once the new password has
        /// been written.
        /// </summary>
        protected override void Save()
        {
            try
            {
                if (!IsFormValid())
                {
                    return;
                }

                var pluginRole = Workspace.Sdk.GetEntity(pluginGuid) as Role;
                if (pluginRole == null)
                {
                    return;
                }

                // Assigned inside the transaction delegate and read once ExecuteTransaction
                // returns.
                bool passwordChanged = false;

                Workspace.Sdk.TransactionManager.ExecuteTransaction(() =>
                {
                    MergeAndPersistConfig(pluginRole, out passwordChanged);
                });

                if (passwordChanged)
                {
                    NotifyPasswordChanged(pluginRole);
                    NotifyRtspServerPasswordChanged();
                }

                hasPendingCertAction = false;

                // Started without awaiting; the method catches its own exceptions, so a failure
                // there does not affect the completed save.
                _ = EnsureBodyWornAreaExistsAsync();
            }
            catch (Exception ex)
            {
                Log.Debug($"Save Exception: {ex}");
                Tracker.Instance?.TrackException(ex, "BwPluginConfigPage Save Failed");
            }
        }

        /// <summary>
        /// Subscribing here and unsubscribing in Deactivate keeps exactly one handler per
        /// activation; the archiver fetch ends by calling Refresh.
        /// </summary>
        protected override void Activate()
        {
            try
            {
                base.Activate();
                ((INotifyEntityInvalidated)Workspace.Sdk).EntitiesInvalidated += EngineOnEntitiesInvalidated;
                FetchAvailableArchivers();
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "BwPluginConfigPage Activate Failed");
            }
        }

        protected override void Deactivate()
        {
            try
            {
                base.Deactivate();
                ((INotifyEntityInvalidated)Workspace.Sdk).EntitiesInvalidated -= EngineOnEntitiesInvalidated;
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "BwPluginConfigPage Deactivate Failed");
            }
        }

        private static string GetSignalingAddressValidationError(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Resources.ValidationAddressRequired;
            }

            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
            {
                return Resources.ValidationAddressInvalidUrl;
            }

            if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                return Resources.ValidationAddressHttpsOnly;
            }

            // Uri gives an https address without a port the scheme's 443, so a default port
            // counts only when the text itself writes it after the host.
            if (uri.Port <= 0 || uri.IsDefaultPort && value.IndexOf(uri.Authority + ":", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return Resources.ValidationAddressPortRequired;
            }

            return null;
        }

        /// <summary>
        /// Lists all areas, returns as soon as one has the expected name, and otherwise creates it;
        /// FromAsync wraps the query's Begin/End pair so it can be awaited.
        /// </summary>
        private async Task EnsureBodyWornAreaExistsAsync()
        {
            try
            {
                var query = Workspace.Sdk.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
                if (query == null)
                {
                    return;
                }

                query.EntityTypeFilter.Add(EntityType.Area);

                QueryCompletedEventArgs result = await Task.Factory.FromAsync(
                    query.BeginQuery,
                    query.EndQuery,
                    null);

                foreach (DataRow row in result.Data.Rows)
                {
                    // Rows whose first column is not a Guid are skipped rather than failing the
                    // whole check.
                    if (!(row[0] is Guid areaGuid))
                    {
                        continue;
                    }

                    var area = Workspace.Sdk.GetEntity(areaGuid) as Area;
                    if (area != null && string.Equals(area.Name, BodyWornAreaName, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Debug($"Area '{BodyWornAreaName}' " +
                                  $"already exists ({areaGuid}).");
                        return;
                    }
                }

                var newArea = Workspace.Sdk.CreateEntity(BodyWornAreaName, EntityType.Area);
                if (newArea != null)
                {
                    Log.Info($"Created area '{BodyWornAreaName}' " +
                                $"({newArea.Guid}).");
                }
                else
                {
                    Log.Error($"Failed to create area '{BodyWornAreaName}'.");
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "EnsureBodyWornAreaExists Failed");
            }
        }

        /// <summary>
        /// Starts from the role's current server configuration so fields this page does not own
        /// (certificates, password flags and version) keep their server values, then overlays only
        /// the address, user name and archiver.
        /// </summary>
        private BwLiveConfig MergeLocalEditsOntoServerConfig(Role pluginRole)
        {
            BwLiveConfig config;
            if (!string.IsNullOrWhiteSpace(pluginRole.SpecificConfiguration))
            {
                config = pluginRole.SpecificConfiguration.DeserializeFromString<BwLiveConfig>();
            }
            else
            {
                config = BwLiveConfig.GetDefaultConfig();
            }

            config.SignalingServerAddress = pluginConfig.SignalingServerAddress;
            config.SignalingServerUserName = pluginConfig.SignalingServerUserName;
            config.Archiver = pluginConfig.Archiver;

            return config;
        }

        /// <summary>
        /// Runs inside Save's transaction; certificate fields are copied from the page only after a
        /// certificate action, otherwise the server's values survive the merge.
        /// </summary>
        private void MergeAndPersistConfig(Role pluginRole, out bool passwordChanged)
        {
            BwLiveConfig mergedConfig = MergeLocalEditsOntoServerConfig(pluginRole);

            // Only overwrite certificate fields if user explicitly performed a cert action.
            if (hasPendingCertAction)
            {
                mergedConfig.CertificatePem = pluginConfig.CertificatePem;
                mergedConfig.PendingCertificatePem = pluginConfig.PendingCertificatePem;
            }

            pluginConfig = mergedConfig;

            // Any non-empty local password counts as a change; the version is bumped, e.g. from 3
            // to 4, so receivers can tell a new password was written.
            passwordChanged = HasLocalPassword;
            if (passwordChanged)
            {
                pluginConfig.HasPassword = true;
                pluginConfig.PasswordVersion++;
                BwLiveRestrictedConfiguration.WritePassword(pluginRole, localPassword);

                SetPasswordOnRtspServerRolesNoNotify();
            }

            // Serialized last so the HasPassword flag and bumped PasswordVersion are part of the
            // stored configuration.
            pluginRole.SpecificConfiguration = pluginConfig.SerializeToString();
        }

        /// <summary>
        /// Writes the same password into the restricted configuration of every RTSP server role
        /// without notifying them; notifications follow after the transaction. An exception stops
        /// the loop but is caught, so the plugin role's configuration is still serialized.
        /// </summary>
        private void SetPasswordOnRtspServerRolesNoNotify()
        {
            try
            {
                foreach (var rtspRole in RoleHelper.FindAllRolesBySubType(Workspace.Sdk, BwGlobals.BwRtspServerPluginGuid))
                {
                    BwLiveRestrictedConfiguration.WritePassword(rtspRole, localPassword);
                    Log.Debug($"Password written to RTSP role {rtspRole.Guid}.");
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "SetPasswordOnRtspServerRolesNoNotify Failed");
            }
        }

        /// <summary>
        /// Only an online role is sent the change notice; the request is started without awaiting
        /// its response.
        /// </summary>
        private void NotifyPasswordChanged(Role pluginRole)
        {
            try
            {
                if (pluginRole.IsOnline)
                {
                    Log.Debug($"Notifying role {pluginRole.Guid} of password change.");
                    Workspace.Sdk.RequestManager.SendRequestAsync<RestrictedConfigurationValueChanged, VoidResponse>(
                        pluginRole.Guid, BwLiveRestrictedConfiguration.CreatePasswordChangedNotification());
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"NotifyPasswordChanged Exception: {ex}");
                Tracker.Instance?.TrackException(ex, "NotifyPasswordChanged Failed");
            }
        }

        /// <summary>
        /// Sends the password-change notice to each online RTSP server role, skipping offline ones;
        /// the requests are not awaited.
        /// </summary>
        private void NotifyRtspServerPasswordChanged()
        {
            try
            {
                foreach (var rtspRole in RoleHelper.FindAllRolesBySubType(Workspace.Sdk, BwGlobals.BwRtspServerPluginGuid))
                {
                    if (rtspRole.IsOnline)
                    {
                        Workspace.Sdk.RequestManager.SendRequestAsync<RestrictedConfigurationValueChanged, VoidResponse>(
                            rtspRole.Guid, BwLiveRestrictedConfiguration.CreatePasswordChangedNotification());
                    }
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "NotifyRtspServerPasswordChanged Failed");
            }
        }

        /// <summary>
        /// Applies the same four rules as the indexer: valid https address, non-blank user name, a
        /// saved or typed password, and a selected archiver.
        /// </summary>
        private bool IsFormValid()
        {
            bool isPasswordValid = !PasswordRequired;
            return 
                (GetSignalingAddressValidationError(pluginConfig.SignalingServerAddress) == null) &&
                !string.IsNullOrWhiteSpace(pluginConfig.SignalingServerUserName) &&
                isPasswordValid &&
                (selectedArchiver != null);
        }

        /// <summary>
        /// IsDirty follows validity, not whether values differ from the saved ones, so an invalid
        /// edit clears it and any valid edit sets it.
        /// </summary>
        private void RefreshDirtyState()
        {
            IsDirty = IsFormValid();
        }

        /// <summary>
        /// Only an invalidation of this page's role matters; the refresh is marshalled through the
        /// page's Dispatcher so property notifications are raised there, and later entities are not
        /// checked.
        /// </summary>
        private void EngineOnEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs entitiesInvalidated)
        {
            try
            {
                foreach (var entity in entitiesInvalidated.Entities)
                {
                    if (entity.EntityType == EntityType.Role && entity.EntityGuid == pluginGuid)
                    {
                        Dispatcher.Invoke(RefreshCertificateFields);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "BwPluginConfigPage EngineOnEntitiesInvalidated Failed");
            }
        }

        /// <summary>
        /// Pulls certificate changes made on the server while keeping the user's unsaved address,
        /// user name and archiver edits through the merge.
        /// </summary>
        private void RefreshCertificateFields()
        {
            try
            {
                // Do not overwrite user-input cert fields with server data while a cert
                // action is pending, as that would discard the user's input.
                if (hasPendingCertAction)
                {
                    return;
                }

                var pluginRole = Workspace.Sdk.GetEntity(pluginGuid) as Role;
                if (pluginRole == null || string.IsNullOrWhiteSpace(pluginRole.SpecificConfiguration))
                {
                    return;
                }

                pluginConfig = MergeLocalEditsOntoServerConfig(pluginRole);

                OnPropertyChanged(nameof(CertificatePem));
                OnPropertyChanged(nameof(PendingCertificatePem));
                OnPropertyChanged(nameof(HasPendingCertificate));
                OnPropertyChanged(nameof(HasTrustedCertificate));
                OnPropertyChanged(nameof(PendingCertificateInfo));
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "RefreshCertificateFields Failed");
            }
        }

        /// <summary>
        /// Clears the list and starts an asynchronous query for archiver roles, passing the query
        /// as state so the callback can end it.
        /// </summary>
        private void FetchAvailableArchivers()
        {
            Dispatcher.Invoke(Archivers.Clear);

            var query = Workspace.Sdk.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
            if (query == null)
            {
                Log.Debug("FetchAvailableArchivers: could not create EntityConfigurationQuery.");
                return;
            }

            query.EntityTypeFilter.Add(EntityType.Role, new[] { (byte)RoleType.Archiver });
            query.BeginQuery(OnArchiverQueryReceived, query);
        }

        /// <summary>
        /// Adds each archiver role that still resolves to an entity, then calls Refresh so the
        /// stored archiver Guid can be matched against the filled list.
        /// </summary>
        private void OnArchiverQueryReceived(IAsyncResult ar)
        {
            try
            {
                if (!(ar.AsyncState is EntityConfigurationQuery query))
                {
                    return;
                }

                QueryCompletedEventArgs result = query.EndQuery(ar);

                foreach (DataRow row in result.Data.Rows)
                {
                    var archiverGuid = (Guid)row[0];
                    var archiverEntity = Workspace.Sdk.GetEntity<Role>(archiverGuid);

                    if (archiverEntity == null)
                    {
                        continue;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        Archivers.Add(new EntityModel
                        {
                            EntityGuid = archiverGuid,
                            EntityName = archiverEntity.Name,
                            EntityIcon = archiverEntity.GetIcon(false)
                        });
                    });
                }

                Dispatcher.Invoke(Refresh);
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "OnArchiverQueryReceived Failed");
            }
        }

        /// <summary>
        /// True when the configuration records a password or reports itself fully configured.
        /// </summary>
        private bool CheckSavedPassword(Role role)
        {
            return pluginConfig.HasPassword || pluginConfig.IsFullyConfigured();
        }

        /// <summary>
        /// Promotes the pending certificate to the trusted one, in the same order and with the same
        /// effect as AcceptPendingCertificate.
        /// </summary>
        private void TrustCertificate()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pluginConfig.PendingCertificatePem))
                {
                    return;
                }

                CertificatePem = pluginConfig.PendingCertificatePem;
                PendingCertificatePem = null;
                hasPendingCertAction = true;
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "TrustCertificate Failed");
            }
        }

        /// <summary>
        /// Asks for confirmation first; a closed or cancelled dialog (false or null) leaves both
        /// certificate fields untouched.
        /// </summary>
        private void RejectCertificate()
        {
            try
            {
                var dialog = new RejectCertificateDialog
                {
                    Owner = Window.GetWindow(View)
                };

                bool? dialogResult = dialog.ShowDialog();
                if (dialogResult != true)
                {
                    return;
                }

                // Both certificates are cleared and the action is marked so Save writes the
                // removal over the server's values.
                PendingCertificatePem = null;
                CertificatePem = null;
                hasPendingCertAction = true;
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "RejectCertificate Failed");
            }
        }

        /// <summary>
        /// Shows details of the trusted certificate, not the pending one, in a modal dialog owned
        /// by the page's window.
        /// </summary>
        private void ShowCertificate()
        {
            try
            {
                string displayInfo = CertificateHelper.GetDisplayInfo(CertificatePem);
                var dialog = new CertificateInfoDialog(displayInfo)
                {
                    Owner = Window.GetWindow(View)
                };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "ShowCertificate Failed");
            }
        }
    }
}
