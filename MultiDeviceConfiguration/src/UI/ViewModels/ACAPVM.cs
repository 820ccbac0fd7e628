/*
 * Drives a page that edits object-analytics triggers and their linked actions for a group of
 * cameras. It mirrors an external selection collection into wrapped rows. It fetches each row's
 * device capabilities and current action configuration, then stores a snapshot per row as the
 * dirty-tracking baseline, so IsDirty means that some row differs from its snapshot. Apply sends
 * only the changed rows through the apply orchestrator and rebuilds their baselines, and Cancel
 * restores the snapshots. The header action, duration and alarm values are pushed to online rows
 * and re-derived from those rows after row changes. A counter turns off dirty marking while the
 * code writes row values itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Genetec.Sdk.Entities;
using Genetec.Sdk;
using Genetec.Sdk.Workspace.Services;
using CommunityToolkit.Mvvm.Input;
using MultiDeviceConfiguration.Properties;
using MultiDeviceConfiguration.UI.Services;
using Genetec.Collections.Generic;
using SDKHelper;
using SDKHelper.Services;
using SDKHelper.AcceleratorCommon.UI.Controls;
using SDKHelper.CgiClient.JsonParsing.Aoa.Scenario;
using SDKHelper.CgiClient.Network.Exceptions;
using SDKHelper.RequestManager.Credential;
using SDKHelper.UI.EntityTree.ViewModels;
using Telvonex.ApplicationTracking;
using static System.String;

namespace MultiDeviceConfiguration.UI.ViewModels
{
    public sealed partial class ACAPVM : INotifyPropertyChanged, IDisposable
    {
        private readonly IEngine engine;
        private readonly ObservableCollection<EntityItemVM> sourceCollection;
        private readonly RelayCommand applyChangesCommand;
        private readonly RelayCommand cancelChangesCommand;
        private readonly RelayCommand<EntityItemACAPVM> removeEntityCommand;
        private readonly ObservableCollection<Alarm> availableAlarms = new ObservableCollection<Alarm>();
        private readonly CancellationTokenSource disposeCts = new CancellationTokenSource();
        private readonly IAcapDeviceService acapDeviceService;
        private readonly ITelvonexEventActionService telvonexEventActionService;
        private readonly PluginCredentialCoordinator pluginCredentialCoordinator;
        private readonly AcapApplyOrchestrator applyOrchestrator;
        private readonly AcapOperationTracker operationTracker;
        private readonly CancellationToken disposalToken;
        private ObservableCollection<EntityItemACAPVM> selectedEntities;
        private bool disposed;
        /// <summary>
        /// Per-row baseline, written after a successful capability fetch or a stopped-state apply.
        /// A row with no entry counts as unchanged in HasUnsavedChanges, so a row whose fetch
        /// failed never makes the page dirty.
        /// </summary>
        private ConcurrentDictionary<EntityItemACAPVM, EntityItemACAPSnapshot> snapshots = new ConcurrentDictionary<EntityItemACAPVM, EntityItemACAPSnapshot>();
        private bool isDirty;
        /// <summary>
        /// A counter rather than a flag, so that suppressions can overlap, such as a reconnect
        /// fetch wrapping ApplyFetchedCapabilitiesAndSnapshot. It is changed only through
        /// Interlocked. Any non-zero value stops ShouldMarkDirty and the automatic alarm pick in
        /// HandleSelectedActionTypeChanged.
        /// </summary>
        private volatile int suppressDirtyTrackingCount;
        /// <summary>
        /// True while ApplyChangesAsync runs. Both the apply and cancel CanExecute delegates test
        /// it, so neither button can fire during an apply.
        /// </summary>
        private volatile bool isApplying;
        private bool hasEntityWithErrorAndWarning;
        private const String UnknownValue = "unknown";
        /// <summary>
        /// Holds one of the literal labels compared throughout: "No action", "Recording",
        /// "Recording until off" or "Alarm". "No action" also stands for rows that disagree, as
        /// GetSynchronizedHeaderActionType returns it then.
        /// </summary>
        private String headerActionType = "No action";
        private TimeSpan headerRecordingDuration = DefaultRecordingDuration;
        private Alarm headerSelectedAlarm;
        private const String UserManualUrl = "https://help.vendor.example/en-us/accelerator-user-manual";
        /// <summary>
        /// Used only while no SDK or server issue is recorded; GateState reports Blocked otherwise.
        /// It keeps the enum default, Pending, until InitializeDriverPackGate assigns it.
        /// </summary>
        private PageGateState nonBlockedGateState;
        private bool hasDriverPackRequirement;
        /// <summary>
        /// Null when no system ID was available; ConfirmDriverPack then opens the page without
        /// saving anything.
        /// </summary>
        private String driverPackConfirmationKey;
        private String sdkIssueMessage;
        private String serverIssueMessage;
        /// <summary>
        /// Set by the vehicle header setters while they write rows, so the row change events they
        /// cause do not re-raise the vehicle header notifications one by one.
        /// </summary>
        private volatile bool suppressVehicleHeaderSync;

        /// <summary>
        /// Keeps the grid in step with the external selection; Move and Replace actions fall
        /// through with no row change. Afterwards the menu and header state are recomputed, and
        /// IsDirty is derived again from all remaining rows, because a removed row may have been
        /// the only dirty one.
        /// </summary>
        private void OnSourceCollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        AddSelectedEntities(e.NewItems);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        RemoveSelectedEntities(e.OldItems);
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        ResetSelectedEntities();
                        break;
                }

                UpdateSelectionState();
                IsDirty = SelectedEntities.Any(HasUnsavedChanges);
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Error handling source collection change");
            }
        }

        private void AddSelectedEntities(IList newItems)
        {
            if (newItems == null)
            {
                return;
            }

            // Each new item is cast to EntityItemVM by the foreach.
            foreach (EntityItemVM entityItem in newItems)
            {
                // Rows are unique per video unit. A second entity that resolves to the same unit
                // adds no row.
                if (IsVideoUnitAlreadyInGrid(entityItem))
                {
                    continue;
                }

                // The row starts in the loading state, and EndCapabilitiesLoading clears it when
                // the fetch ends. The fetch task is not awaited, so each added row loads on its
                // own while this loop continues.
                EntityItemACAPVM wrappedItem = new EntityItemACAPVM(entityItem) { IsCapabilitiesLoading = true };
                wrappedItem.PropertyChanged += OnSelectedEntityPropertyChanged;
                SelectedEntities.Add(wrappedItem);
                FetchCapabilitiesAsync(wrappedItem, entityItem);
            }
        }

        /// <summary>
        /// Compares by video unit Guid. An entity whose video unit cannot be resolved is never
        /// treated as a duplicate.
        /// </summary>
        private bool IsVideoUnitAlreadyInGrid(EntityItemVM candidate)
        {
            VideoUnit incomingVideoUnit = EntityHelper.GetVideoUnitFromEntity(candidate.Entity, engine);
            if (incomingVideoUnit == null)
            {
                return false;
            }

            return SelectedEntities.Any(existing =>
            {
                VideoUnit existingVideoUnit = EntityHelper.GetVideoUnitFromEntity(existing.UnderlyingItem.Entity, engine);
                return existingVideoUnit != null && existingVideoUnit.Guid == incomingVideoUnit.Guid;
            });
        }

        private void RemoveSelectedEntities(IList oldItems)
        {
            if (oldItems == null)
            {
                return;
            }

            foreach (EntityItemVM removedEntity in oldItems)
            {
                // Because rows are deduplicated by video unit, removing any entity of a unit
                // removes that unit's single row. The Guid lookup covers entities with no
                // resolvable video unit.
                EntityItemACAPVM wrappedItem = FindWrappedEntityByVideoUnit(removedEntity) ?? FindWrappedEntityByGuid(removedEntity);
                if (wrappedItem == null)
                {
                    continue;
                }

                // The handler is detached and the baseline dropped before the row leaves the grid,
                // so the removal and Dispose raise no dirty or header updates for a row that is no
                // longer tracked.
                wrappedItem.PropertyChanged -= OnSelectedEntityPropertyChanged;
                snapshots.TryRemove(wrappedItem, out _);
                SelectedEntities.Remove(wrappedItem);
                wrappedItem.Dispose();
            }
        }

        private EntityItemACAPVM FindWrappedEntityByVideoUnit(EntityItemVM candidate)
        {
            VideoUnit candidateVideoUnit = EntityHelper.GetVideoUnitFromEntity(candidate.Entity, engine);
            if (candidateVideoUnit == null)
            {
                return null;
            }

            return SelectedEntities.FirstOrDefault(existing =>
            {
                VideoUnit existingVideoUnit = EntityHelper.GetVideoUnitFromEntity(existing.UnderlyingItem.Entity, engine);
                return existingVideoUnit != null && existingVideoUnit.Guid == candidateVideoUnit.Guid;
            });
        }

        private EntityItemACAPVM FindWrappedEntityByGuid(EntityItemVM candidate)
        {
            return SelectedEntities.FirstOrDefault(existing => existing.UnderlyingItem.Guid == candidate.Guid);
        }

        /// <summary>
        /// Detaches the handlers before disposing and clearing, so row events raised during
        /// teardown do not reach the page.
        /// </summary>
        private void ResetSelectedEntities()
        {
            DetachSelectedEntitiesHandlers();
            foreach (EntityItemACAPVM wrappedItem in SelectedEntities)
            {
                wrappedItem.Dispose();
            }

            SelectedEntities.Clear();
            snapshots.Clear();
        }

        /// <summary>
        /// CheckServerOnOpenAsync is started before the SDK check, so the server gate is evaluated
        /// even when the page is blocked locally. If the scenario event API is unsupported, the
        /// constructor returns with an empty selection before the orchestrator, tracker, row
        /// commands or source subscription are set up.
        /// </summary>
        public ACAPVM(
            IEngine engine,
            ObservableCollection<EntityItemVM> selectedEntities,
            IAcapDeviceService acapDeviceService,
            ITelvonexEventActionService telvonexEventActionService)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            this.sourceCollection = selectedEntities ?? throw new ArgumentNullException(nameof(selectedEntities));
            this.acapDeviceService = acapDeviceService ?? throw new ArgumentNullException(nameof(acapDeviceService));
            this.telvonexEventActionService = telvonexEventActionService ?? throw new ArgumentNullException(nameof(telvonexEventActionService));
            this.disposalToken = disposeCts.Token;
            pluginCredentialCoordinator = new PluginCredentialCoordinator(engine, Tracker.Instance);
            // Enabled only while the gate awaits confirmation. NotifyPageGateStateChanged makes
            // the UI query it again.
            ConfirmDriverPackCommand = new RelayCommand(ConfirmDriverPack, () => IsDriverPackConfirmationVisible);
            OpenUserManualCommand = new RelayCommand(OpenUserManual);
            CheckServerOnOpenAsync();

            if (!ScenarioEventApiCapability.IsSupported)
            {
                Telvonex.LoggerRegistryConfig.Log.Warn("Scenario event API is not supported; blocking the page.");
                SdkIssueMessage = ScenarioEventApiCapability.UnsupportedMessage;
                SelectedEntities = new ObservableCollection<EntityItemACAPVM>();
                return;
            }

            applyOrchestrator = new AcapApplyOrchestrator(acapDeviceService, telvonexEventActionService, pluginCredentialCoordinator, engine);
            operationTracker = new AcapOperationTracker(engine);

            try
            {
                // Initial rows are wrapped directly. Unlike AddSelectedEntities, there is no
                // video-unit dedup and no capability fetch here, so these rows have no snapshot
                // and count as unchanged.
                ObservableCollection<EntityItemACAPVM> initialSelection = new ObservableCollection<EntityItemACAPVM>(
                    selectedEntities.Select(entityItem => new EntityItemACAPVM(entityItem)));
                SelectAllAoaCommand = new RelayCommand(SelectAllAoa);
                DeselectAllAoaCommand = new RelayCommand(DeselectAllAoa);
                SelectAllHumanCommand = new RelayCommand(SelectAllHuman);
                DeselectAllHumanCommand = new RelayCommand(DeselectAllHuman);
                // Apply and cancel require a dirty page and no apply in flight. The IsDirty setter
                // and ApplyChangesAsync raise NotifyCanExecuteChanged when either input changes.
                applyChangesCommand = new RelayCommand(ApplyChanges, () => IsDirty && !isApplying);
                cancelChangesCommand = new RelayCommand(CancelChanges, () => IsDirty && !isApplying);
                removeEntityCommand = new RelayCommand<EntityItemACAPVM>(RemoveEntity);
                // The SelectedEntities setter attaches the row handlers. The source subscription
                // comes after it, so no collection change is handled before the rows exist.
                SelectedEntities = initialSelection;
                sourceCollection.CollectionChanged += OnSourceCollectionChanged;
                // Not awaited. Alarms arrive later and may then seed the header alarm.
                LoadAlarmsAsync();
            }
            catch (Exception ex)
            {
                // Undoes the subscriptions and disposes what was created so far, then only tracks
                // the exception; the constructor does not rethrow.
                sourceCollection.CollectionChanged -= OnSourceCollectionChanged;
                if (SelectedEntities != null)
                {
                    DetachSelectedEntitiesHandlers();
                    foreach (EntityItemACAPVM wrapper in SelectedEntities)
                    {
                        wrapper.Dispose();
                    }
                }

                pluginCredentialCoordinator.Dispose();
                disposeCts.Dispose();
                Tracker.Instance.TrackException(ex, "Error initializing ACAPVM");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand SelectAllAoaCommand { get; }
        public ICommand DeselectAllAoaCommand { get; }
        public ICommand SelectAllHumanCommand { get; }
        public ICommand DeselectAllHumanCommand { get; }
        public ICommand ApplyChangesCommand => applyChangesCommand;
        public ICommand CancelChangesCommand => cancelChangesCommand;
        public ICommand RemoveEntityCommand => removeEntityCommand;
        public ObservableCollection<Alarm> AvailableAlarms => availableAlarms;

        /// <summary>
        /// A change also re-queries both commands, because their CanExecute depends on this value.
        /// </summary>
        public bool IsDirty
        {
            get => isDirty;
            private set
            {
                if (isDirty != value)
                {
                    isDirty = value;
                    OnPropertyChanged();
                    applyChangesCommand.NotifyCanExecuteChanged();
                    cancelChangesCommand.NotifyCanExecuteChanged();
                }
            }
        }

        public bool HasEntityWithErrorAndWarning
        {
            get => hasEntityWithErrorAndWarning;
            private set
            {
                if (hasEntityWithErrorAndWarning != value)
                {
                    hasEntityWithErrorAndWarning = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Moves the row handlers from the old collection to the new one, then refreshes every
        /// selection-dependent property.
        /// </summary>
        public ObservableCollection<EntityItemACAPVM> SelectedEntities
        {
            get => selectedEntities;
            private set
            {
                if (selectedEntities != value)
                {
                    DetachSelectedEntitiesHandlers();
                    selectedEntities = value;
                    AttachSelectedEntitiesHandlers();
                    UpdateSelectionState();
                    OnPropertyChanged();
                }
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A failed initialisation is recorded as a server issue, which turns GateState to Blocked.
        /// </summary>
        private bool TryInitializeCredentialService()
        {
            if (!pluginCredentialCoordinator.TryInitialize(out PluginCredentialValidationResult validationResult))
            {
                RecordServerIssue(validationResult);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Idempotent through the disposed flag. The token is cancelled first, so running fetches
        /// that check disposalToken stop before rows and the coordinator are disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                disposeCts.Cancel();
                if (sourceCollection != null)
                {
                    sourceCollection.CollectionChanged -= OnSourceCollectionChanged;
                }

                DetachSelectedEntitiesHandlers();
                if (SelectedEntities != null)
                {
                    foreach (EntityItemACAPVM wrapper in SelectedEntities)
                    {
                        wrapper.Dispose();
                    }
                }

                if (pluginCredentialCoordinator != null)
                {
                    pluginCredentialCoordinator.Dispose();
                }
                disposeCts.Dispose();
            }

            disposed = true;
        }

        private void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Dirty tracking only ever switches on here. It switches off only where IsDirty is
        /// computed again over all rows: collection changes, removal, fetch completion, apply and
        /// cancel. Each Handle method then filters on the property name.
        /// </summary>
        private void OnSelectedEntityPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is EntityItemACAPVM entity))
            {
                return;
            }

            // A user edit counts only if the row really differs from its baseline. Toggling a
            // value back to its fetched state therefore does not set dirty, although it does not
            // clear it either.
            if (ShouldMarkDirty(e.PropertyName) && HasUnsavedChanges(entity))
            {
                IsDirty = true;
            }

            HandleDeviceOfflineChanged(entity, e.PropertyName);
            HandleAoaStateChanged(e.PropertyName);
            HandleHumanStateChanged(e.PropertyName);
            HandleHeaderMenuAvailabilityChanged(e.PropertyName);
            HandleVehicleStateChanged(e.PropertyName);
            HandleSelectedActionTypeChanged(entity, e.PropertyName);
            HandleErrorOrWarningChanged(e.PropertyName);
        }

        /// <summary>
        /// Recomputes every aggregate the page shows from the rows. It is called after any bulk
        /// change where per-row events are not enough.
        /// </summary>
        private void UpdateSelectionState()
        {
            OnPropertyChanged(nameof(IsWelcomeVisible));
            OnPropertyChanged(nameof(IsDeviceTableVisible));
            UpdateAoaMenuState();
            UpdateHumanMenuState();
            UpdateHeaderMenuAvailability();
            UpdateVehicleMenuState();
            SyncHeaderStateFromEntities();
            UpdateErrorAndWarningState();
        }

        private void HandleErrorOrWarningChanged(String propertyName)
        {
            if (propertyName == nameof(EntityItemACAPVM.HasError) || propertyName == nameof(EntityItemACAPVM.HasWarning))
            {
                UpdateErrorAndWarningState();
            }
        }

        private void UpdateErrorAndWarningState()
        {
            // True only when a single row has both an error and a warning. One row with an error
            // and another with a warning does not count.
            HasEntityWithErrorAndWarning = SelectedEntities != null && SelectedEntities.Any(entity => entity.HasError && entity.HasWarning);
        }

        private void AttachSelectedEntitiesHandlers()
        {
            if (SelectedEntities == null)
            {
                return;
            }

            foreach (EntityItemACAPVM entity in SelectedEntities)
            {
                entity.PropertyChanged += OnSelectedEntityPropertyChanged;
            }
        }

        private void DetachSelectedEntitiesHandlers()
        {
            if (SelectedEntities == null)
            {
                return;
            }

            foreach (EntityItemACAPVM entity in SelectedEntities)
            {
                entity.PropertyChanged -= OnSelectedEntityPropertyChanged;
            }
        }

        /// <summary>
        /// The excluded names are status properties set by loading, connectivity and apply code
        /// rather than by user edits. Any active suppression also blocks marking.
        /// </summary>
        private bool ShouldMarkDirty(String propertyName)
        {
            return suppressDirtyTrackingCount == 0 &&
                   propertyName != nameof(EntityItemACAPVM.IsCapabilitiesLoading) &&
                   propertyName != nameof(EntityItemACAPVM.IsRowEnabled) &&
                   propertyName != nameof(EntityItemACAPVM.IsDeviceOffline) &&
                   propertyName != nameof(EntityItemACAPVM.IsApplyInProgress) &&
                   propertyName != nameof(EntityItemACAPVM.ErrorMessage) &&
                   propertyName != nameof(EntityItemACAPVM.HasError);
        }

        /// <summary>
        /// When a device comes back online its capabilities are fetched again. If a fetch already
        /// owns the spinner, the refresh is deferred to EndCapabilitiesLoading. The header is
        /// resynced either way, because offline rows are left out of the header aggregation.
        /// </summary>
        private void HandleDeviceOfflineChanged(EntityItemACAPVM entity, String propertyName)
        {
            if (propertyName != nameof(EntityItemACAPVM.IsDeviceOffline))
            {
                return;
            }

            if (!entity.IsDeviceOffline)
            {
                if (entity.IsCapabilitiesLoading)
                {
                    // An initial or apply fetch owns the loading state; carry the
                    // reconnect refresh over to it instead of starting a second one.
                    entity.IsReconnectRefreshPending = true;
                }
                else
                {
                    entity.IsCapabilitiesLoading = true;
                    FetchCapabilitiesOnReconnectAsync(entity);
                }
            }

            SyncHeaderStateFromEntities();
        }

        private void HandleSelectedActionTypeChanged(EntityItemACAPVM entity, String propertyName)
        {
            // Picks the first known alarm when a user switches a row to Alarm with no alarm
            // chosen. Suppression keeps snapshot restores and fetched configurations from
            // receiving an alarm they did not have.
            if (propertyName == nameof(EntityItemACAPVM.SelectedActionType) &&
                suppressDirtyTrackingCount == 0 &&
                entity.IsAlarmAction &&
                entity.SelectedAlarm == null &&
                availableAlarms.Count > 0)
            {
                entity.SelectedAlarm = availableAlarms[0];
            }

            if (propertyName == nameof(EntityItemACAPVM.SelectedActionType) ||
                propertyName == nameof(EntityItemACAPVM.SelectedAlarm) ||
                propertyName == nameof(EntityItemACAPVM.RecordingDurationText))
            {
                SyncHeaderStateFromEntities();
            }
        }

        /// <summary>
        /// Compares a fresh snapshot with the stored baseline using Equals. A row without a
        /// baseline is never dirty.
        /// </summary>
        private Boolean HasUnsavedChanges(EntityItemACAPVM entity)
        {
            if (!snapshots.TryGetValue(entity, out EntityItemACAPSnapshot snapshot))
            {
                return false;
            }

            return !entity.CreateSnapshot().Equals(snapshot);
        }

        /// <summary>
        /// After the alarms load, the header is resynced from the rows. If the header is on Alarm
        /// and still has none, the first alarm is chosen, which the HeaderSelectedAlarm setter
        /// pushes to online rows.
        /// </summary>
        private async Task LoadAlarmsAsync()
        {
            try
            {
                availableAlarms.AddRange(await telvonexEventActionService.GetAlarmsAsync());
                SyncHeaderStateFromEntities();

                if (IsHeaderAlarmAction && headerSelectedAlarm == null && availableAlarms.Count > 0)
                {
                    HeaderSelectedAlarm = availableAlarms[0];
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "LoadAlarmsAsync failed");
            }
        }

        /// <summary>
        /// Restores each baseline under suppression, so the restore itself does not mark the page
        /// dirty. Rows without a baseline keep their values. IsDirty is then cleared directly
        /// instead of being recomputed.
        /// </summary>
        private void CancelChanges()
        {
            Interlocked.Increment(ref suppressDirtyTrackingCount);

            try
            {
                foreach (EntityItemACAPVM entity in SelectedEntities)
                {
                    if (snapshots.TryGetValue(entity, out EntityItemACAPSnapshot snapshot))
                    {
                        entity.RestoreSnapshot(snapshot);
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref suppressDirtyTrackingCount);
            }

            UpdateSelectionState();
            Tracker.Instance.TrackEvent("ACAP Cancel Changes");
            IsDirty = false;
        }

        /// <summary>
        /// Removes the row locally, then mirrors the removal into the source collection. The source
        /// handler is detached meanwhile, so RemoveSelectedEntities does not run again for a row
        /// already gone. The finally re-attaches it even if Remove throws.
        /// </summary>
        private void RemoveEntity(EntityItemACAPVM entity)
        {
            if (entity == null)
            {
                return;
            }

            Tracker.Instance.TrackEvent("ACAP Entity Removed");
            entity.PropertyChanged -= OnSelectedEntityPropertyChanged;
            snapshots.TryRemove(entity, out _);
            SelectedEntities.Remove(entity);
            entity.Dispose();

            EntityItemVM underlyingItem = entity.UnderlyingItem;
            if (sourceCollection.Contains(underlyingItem))
            {
                sourceCollection.CollectionChanged -= OnSourceCollectionChanged;
                try
                {
                    sourceCollection.Remove(underlyingItem);
                }
                finally
                {
                    sourceCollection.CollectionChanged += OnSourceCollectionChanged;
                }
            }

            // Unchecks the entity in the selection tree, so it does not show as still selected.
            underlyingItem.IsChecked = false;

            UpdateSelectionState();
            // Recomputed rather than cleared, because other rows may still hold unsaved edits.
            IsDirty = SelectedEntities.Any(HasUnsavedChanges);
        }

        /// <summary>
        /// Maps a scenario classification onto row triggers, comparing type strings without regard
        /// to case. For example, a vehicle classification with subtypes car and bus sets the
        /// vehicle, car and bus flags. Unrecognised types and subtypes are ignored. A vehicle with
        /// no subtype list sets only the vehicle flag.
        /// </summary>
        private static void ApplyObjectClassificationToEntity(
            EntityItemACAPVM wrappedItem,
            ApiRequestObjectClassification objectClassification)
        {
            if (objectClassification.Type.Equals("human", StringComparison.OrdinalIgnoreCase))
            {
                wrappedItem.IsHumanTrigger = true;
                return;
            }

            if (!objectClassification.Type.Equals("vehicle", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            wrappedItem.SetVehicleTriggerWithoutSubTypeCascade(true);
            if (objectClassification.SubTypes == null)
            {
                return;
            }

            foreach (ApiRequestObjectClassificationSubType subType in objectClassification.SubTypes)
            {
                switch (subType.Type.ToLowerInvariant())
                {
                    case "car":
                        wrappedItem.IsCarTrigger = true;
                        break;
                    case "truck":
                        wrappedItem.IsTruckTrigger = true;
                        break;
                    case "bus":
                        wrappedItem.IsBusTrigger = true;
                        break;
                    case "motorcycle/bicycle":
                        wrappedItem.IsBikeTrigger = true;
                        break;
                    case "unknown":
                        wrappedItem.IsOtherVehicleTrigger = true;
                        break;
                }
            }
        }

        private static void ApplyActionConfigurationToEntity(
            EntityItemACAPVM wrappedItem,
            (String actionType, Alarm alarm, TimeSpan duration) actionConfiguration)
        {
            wrappedItem.SelectedActionType = actionConfiguration.actionType;
            wrappedItem.SelectedAlarm = actionConfiguration.alarm;
            // Written in the same hh:mm:ss form that GetEntityRecordingDuration and the header
            // parse, so row and header durations compare equal.
            wrappedItem.RecordingDurationText = actionConfiguration.duration.ToString(@"hh\:mm\:ss");
        }

        private static void ResetConnectivityState(EntityItemACAPVM wrappedItem)
        {
            wrappedItem.IsDeviceOffline = false;
            wrappedItem.ErrorMessage = null;
        }

        /// <summary>
        /// Triggers are cleared first, so only classifications in the device scenario end up set.
        /// AoaEnabled needs the app both installed and running. A missing app sets an error and
        /// leaves the triggers off.
        /// </summary>
        private static void ApplyCapabilitiesToEntity(
            EntityItemACAPVM wrappedItem,
            Models.DeviceCapabilities capabilities)
        {
            wrappedItem.AoaVersion = capabilities.AOAVersion;
            wrappedItem.AoaEnabled = capabilities.AOAInstalled && capabilities.AOARunning;
            wrappedItem.CapabilitiesLoaded = true;
            wrappedItem.IsHumanTrigger = false;
            wrappedItem.SetVehicleTriggerWithoutSubTypeCascade(false);

            if (!capabilities.AOAInstalled)
            {
                wrappedItem.ErrorMessage = Resources.AoaNotInstalled;
                return;
            }

            if (capabilities.TelvonexAccScenario == null)
            {
                return;
            }

            foreach (ApiRequestObjectClassification objectClassification in capabilities.TelvonexAccScenario.ObjectClassifications)
            {
                ApplyObjectClassificationToEntity(wrappedItem, objectClassification);
            }
        }

        /// <summary>
        /// Suppression covers the whole fetch, so values reloaded from the device after a reconnect
        /// never count as user edits. Exceptions are only tracked.
        /// </summary>
        private async Task FetchCapabilitiesOnReconnectAsync(EntityItemACAPVM entity)
        {
            Interlocked.Increment(ref suppressDirtyTrackingCount);
            try
            {
                await FetchCapabilitiesAsync(entity, entity.UnderlyingItem);
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, nameof(FetchCapabilitiesOnReconnectAsync) + " Failed");
            }
            finally
            {
                Interlocked.Decrement(ref suppressDirtyTrackingCount);
            }
        }

        /// <summary>
        /// Returns null when the row loaded, or the recorded failure reason. Only the device call
        /// runs on the thread pool; the row is read and written on the calling thread, so its
        /// events never iterate the rows beside the selection's own changes. All outcomes,
        /// including early returns inside the lambda and caught exceptions, reach the finally. That
        /// block ends loading, possibly chaining a deferred reconnect refresh, refreshes the
        /// aggregates and recomputes IsDirty. The baseline is replaced only on the success path.
        /// </summary>
        private async Task<AcapFailureReason?> FetchCapabilitiesAsync(EntityItemACAPVM wrappedItem, EntityItemVM entityItem)
        {
            DeviceLoadTracking loadTracking = operationTracker.StartDeviceLoad(entityItem);
            try
            {
                // Checked before the row is touched, so a disposed page neither clears errors nor
                // runs the device call.
                disposalToken.ThrowIfCancellationRequested();

                ResetConnectivityState(wrappedItem);
                // This fetch is itself the refresh, so a deferred reconnect request is consumed
                // here.
                wrappedItem.IsReconnectRefreshPending = false;

                await new Func<Task>(async () =>
                {
                    // A missing or offline unit ends the fetch without an exception. The failure
                    // is recorded in loadTracking, so the method still returns a reason.
                    if (!TryGetOnlineVideoUnit(wrappedItem, entityItem, loadTracking, out VideoUnit videoUnit))
                    {
                        return;
                    }

                    Models.DeviceCapabilities capabilities = await Task.Run(() => acapDeviceService.GetCapabilitiesAsync(
                        pluginCredentialCoordinator.CredentialService, engine, videoUnit, disposalToken), disposalToken);

                    // Checked again after the device call, so results from a cancelled load never
                    // reach the row.
                    disposalToken.ThrowIfCancellationRequested();

                    // Any state other than Active fails the row. A license permission problem gets
                    // its own message, and every other state is reported as a connection error.
                    if (capabilities.CredentialsState != CredentialsState.Active)
                    {
                        Boolean permissionDenied = capabilities.CredentialsState == CredentialsState.AdministratorRequired;
                        wrappedItem.ErrorMessage = permissionDenied ?
                            Resources.LicensePermissionDenied :
                            Resources.DeviceConnectionErrorMessage;
                        loadTracking.SetFailure(permissionDenied ? AcapFailureReason.NoPermissionToConnectLicense : AcapFailureReason.InvalidDeviceCredentials);
                        return;
                    }

                    // Recorded before the multi-sensor and scenario checks, so the tracking data
                    // holds the capabilities even when those checks fail the load.
                    loadTracking.SetCapabilities(capabilities);

                    if (capabilities.IsMultiSensor)
                    {
                        wrappedItem.ErrorMessage = Resources.MultiSensorNotSupported;
                        loadTracking.SetFailure(AcapFailureReason.MultiSensorNotSupported);
                        return;
                    }

                    // Fails only when the app runs but the scenario event is not ready. An app
                    // that is not running passes on to ApplyCapabilitiesToEntity, which shows it
                    // as disabled or not installed.
                    if (capabilities.AOARunning && !capabilities.ScenarioEventReady)
                    {
                        wrappedItem.ErrorMessage = Resources.ScenarioEventSetupFailed;
                        loadTracking.SetFailure(AcapFailureReason.ScenarioEventNotReady);
                        return;
                    }

                    ApplyFetchedCapabilitiesAndSnapshot(wrappedItem, entityItem, capabilities);
                    Telvonex.LoggerRegistryConfig.Log.Info("Fetched capabilities for " + entityItem.Name);
                })();
            }
            catch (OperationCanceledException cancellationException)
            {
                loadTracking.SetFailure(AcapFailureReason.Cancelled);
                Telvonex.LoggerRegistryConfig.Log.Info("FetchCapabilitiesAsync cancelled: " + cancellationException.Message);
            }
            catch (ConnectionException connectionException)
            {
                loadTracking.SetFailure(AcapFailureReason.ConnectionError);
                Telvonex.LoggerRegistryConfig.Log.Error("Connection error fetching capabilities for " + entityItem.Name + ": " + connectionException.Message);
                wrappedItem.ErrorMessage = Resources.DeviceConnectionError;
            }
            catch (AoaCgiException exception)
            {
                loadTracking.SetFailure(AcapFailureReason.AoaCgiError);
                wrappedItem.ErrorMessage = Resources.InternalAoaCgiError;
                Tracker.Instance.TrackError("AOA CGI Error Fetching Capabilities", null,
                    "{0} returned {1} - {2}",
                    exception.Method, exception.ErrorCode, exception.ErrorMessage);
            }
            catch (Exception exception)
            {
                loadTracking.SetFailure(AcapFailureReason.UnexpectedError);
                wrappedItem.ErrorMessage = Resources.UnexpectedError;
                Tracker.Instance.TrackException(exception, "Error Fetching Capabilities");
            }
            finally
            {
                loadTracking.Stop();
                EndCapabilitiesLoading(wrappedItem);
                UpdateSelectionState();
                IsDirty = SelectedEntities.Any(HasUnsavedChanges);
            }

            return loadTracking.FailureReason;
        }

        /// <summary>
        /// Resolves the row's video unit. A unit that cannot be found is only logged and tracked,
        /// with no row message. An offline unit marks the row offline, which also excludes it from
        /// header aggregation.
        /// </summary>
        private Boolean TryGetOnlineVideoUnit(
            EntityItemACAPVM wrappedItem,
            EntityItemVM entityItem,
            DeviceLoadTracking loadTracking,
            out VideoUnit videoUnit)
        {
            videoUnit = EntityHelper.GetVideoUnitFromEntity(entityItem.Entity, engine);
            if (videoUnit == null)
            {
                Telvonex.LoggerRegistryConfig.Log.Error("VideoUnit not found for entity " + entityItem.Name);
                loadTracking.SetFailure(AcapFailureReason.VideoUnitNotFound);
                return false;
            }

            if (!videoUnit.IsOnline)
            {
                wrappedItem.IsDeviceOffline = true;
                wrappedItem.ErrorMessage = Resources.DeviceOffline;
                loadTracking.SetFailure(AcapFailureReason.DeviceOffline);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The action configuration is read first. The capability and action values are then
        /// written under suppression, and the snapshot is taken from the row right after. The new
        /// baseline therefore matches exactly what was just loaded, and the row reads as clean.
        /// </summary>
        private void ApplyFetchedCapabilitiesAndSnapshot(
            EntityItemACAPVM wrappedItem,
            EntityItemVM entityItem,
            Models.DeviceCapabilities capabilities)
        {
            (String actionType, Alarm alarm, TimeSpan duration) actionConfiguration = telvonexEventActionService.GetActionConfiguration(entityItem.Entity);
            wrappedItem.IsMotionRecordingEnabled = telvonexEventActionService.IsMotionRecordingEnabled(entityItem.Entity);
            // Keep the snapshot baseline aligned with the just-applied configuration.
            Interlocked.Increment(ref suppressDirtyTrackingCount);
            try
            {
                ApplyCapabilitiesToEntity(wrappedItem, capabilities);
                ApplyActionConfigurationToEntity(wrappedItem, actionConfiguration);
                snapshots[wrappedItem] = wrappedItem.CreateSnapshot();
            }
            finally
            {
                Interlocked.Decrement(ref suppressDirtyTrackingCount);
            }
        }

        /// <summary>
        /// Fire-and-forget. ApplyChangesAsync handles its own exceptions, and the metrics are
        /// recorded from the rows as they stand when the button is pressed.
        /// </summary>
        private void ApplyChanges()
        {
            TrackApplyChangesEvent();
            _ = ApplyChangesAsync();
        }

        private void TrackApplyChangesEvent()
        {
            ObservableCollection<EntityItemACAPVM> selectedEntitiesSnapshot = SelectedEntities;
            if (selectedEntitiesSnapshot == null)
            {
                return;
            }

            // Counts rows per action label. For example, two rows on Recording and one on Alarm
            // add Action_Recording = 2 and Action_Alarm = 1.
            Dictionary<String, Double> actionCounts = selectedEntitiesSnapshot
                .GroupBy(entity => entity.SelectedActionType)
                .ToDictionary(group => group.Key, group => (Double)group.Count());

            Dictionary<String, Double> eventMetrics = new Dictionary<String, Double>
            {
                { "TotalEntities", selectedEntitiesSnapshot.Count },
                { "AoaEnabled", selectedEntitiesSnapshot.Count(entity => entity.AoaEnabled) },
                { "HumanChecked", selectedEntitiesSnapshot.Count(entity => entity.IsHumanTrigger) },
                { "VehicleChecked", selectedEntitiesSnapshot.Count(entity => entity.IsVehicleTrigger) }
            };

            foreach (KeyValuePair<String, Double> actionCount in actionCounts)
            {
                eventMetrics["Action_" + actionCount.Key] = actionCount.Value;
            }

            Tracker.Instance.TrackEvent("ACAP Apply Changes", new Dictionary<String, String>(), eventMetrics);
        }

        /// <summary>
        /// Works on a copy of the rows, so grid changes during the apply do not alter the loop.
        /// Every row shows apply-in-progress, but only rows differing from their baseline are sent,
        /// and they run in parallel. A row whose apply fails keeps its old baseline, so it stays
        /// dirty after the recompute.
        /// </summary>
        private async Task ApplyChangesAsync()
        {
            List<EntityItemACAPVM> entitiesToApply = SelectedEntities.ToList();
            ApplyChangesTracking applyChangesTracking = operationTracker.StartApplyChanges(entitiesToApply.Count);
            isApplying = true;
            applyChangesCommand.NotifyCanExecuteChanged();
            cancelChangesCommand.NotifyCanExecuteChanged();

            foreach (EntityItemACAPVM entity in entitiesToApply)
            {
                entity.IsApplyInProgress = true;
            }

            List<System.Threading.Tasks.Task<ApplyResult>> applyTasks = entitiesToApply
                .Where(HasUnsavedChanges)
                .Select(ApplyAndTrackSingleEntityAsync)
                .ToList();
            try
            {
                // ApplySingleEntityAsync catches its own exceptions. The catch below covers a
                // rethrow from ApplyAndTrackSingleEntityAsync, after which dirty state is still
                // recomputed.
                await Task.WhenAll(applyTasks);

                IsDirty = SelectedEntities.Any(HasUnsavedChanges);
                UpdateSelectionState();
            }
            catch (Exception ex)
            {
                IsDirty = SelectedEntities.Any(HasUnsavedChanges);
                Tracker.Instance.TrackException(ex, "Error applying changes in ApplyChangesAsync");
            }
            finally
            {
                foreach (EntityItemACAPVM entity in entitiesToApply)
                {
                    entity.IsApplyInProgress = false;
                }

                isApplying = false;
                applyChangesCommand.NotifyCanExecuteChanged();
                cancelChangesCommand.NotifyCanExecuteChanged();
                applyChangesTracking.Stop(applyTasks);
            }
        }

        /// <summary>
        /// Times one row's apply and reports its result. On an exception it records a failure
        /// reason and rethrows, so the combined WhenAll task faults.
        /// </summary>
        private async Task<ApplyResult> ApplyAndTrackSingleEntityAsync(EntityItemACAPVM entity)
        {
            DeviceApplyTracking applyTracking = operationTracker.StartDeviceApply(entity);
            ApplyResult applyResult = default;
            try
            {
                applyResult = await ApplySingleEntityAsync(entity);
                return applyResult;
            }
            catch (Exception ex)
            {
                AcapFailureReason failureReason = ex is AoaCgiException
                    ? AcapFailureReason.AoaCgiError
                    : AcapFailureReason.UnexpectedError;
                applyResult = ApplyResult.Failure(errorMessage: null, failureReason);
                throw;
            }
            finally
            {
                applyTracking.Stop(applyResult);
            }
        }

        /// <summary>
        /// The snapshot taken before the call is what gets sent to the device. After a success, a
        /// disabled app has its stopped state set locally. An enabled app is refetched from the
        /// device, which also rebuilds the baseline. Connection and invalid-operation errors map to
        /// distinct reasons, and other errors are tracked with device context.
        /// </summary>
        private async Task<ApplyResult> ApplySingleEntityAsync(EntityItemACAPVM entity)
        {
            EntityItemACAPSnapshot currentSnapshot = entity.CreateSnapshot();
            entity.IsCapabilitiesLoading = true;
            bool loadingHandedOffToFetch = false;

            try
            {
                ApplyResult applyResult = await applyOrchestrator.ApplySingleEntityAsync(entity, currentSnapshot, disposeCts.Token);

                if (!applyResult.Succeeded)
                {
                    entity.ErrorMessage = applyResult.ErrorMessage;
                    return applyResult;
                }

                if (!currentSnapshot.AoaEnabled)
                {
                    ApplyStoppedState(entity);
                    UpdateSelectionState();
                }
                else
                {
                    // Keep the spinner spinning until the refreshed AOA state is back
                    // from the device; the fetch clears it in its finally block.
                    loadingHandedOffToFetch = true;
                    AcapFailureReason? fetchFailure = await FetchCapabilitiesAsync(entity, entity.UnderlyingItem);
                    if (fetchFailure.HasValue)
                    {
                        // A failed refetch turns a device-side success into a row failure carrying
                        // the refetch's message.
                        return ApplyResult.Failure(entity.ErrorMessage, fetchFailure.Value);
                    }
                }

                return ApplyResult.Success();
            }
            catch (OperationCanceledException cancellationException)
            {
                Telvonex.LoggerRegistryConfig.Log.Info("ApplySingleEntityAsync cancelled: " + cancellationException.Message);
                return ApplyResult.Failure(errorMessage: null, AcapFailureReason.Cancelled);
            }
            catch (Exception ex) when (ex is ConnectionException
                                      || ex is InvalidOperationException)
            {
                Telvonex.LoggerRegistryConfig.Log.Error("Error applying changes for " + entity.UnderlyingItem.Name + ".", ex);
                Boolean connectionError = ex is ConnectionException;
                entity.ErrorMessage = connectionError ? Resources.DeviceConnectionError : Resources.UnexpectedError;
                AcapFailureReason failureReason = connectionError
                    ? AcapFailureReason.ConnectionException
                    : AcapFailureReason.InvalidOperationException;
                return ApplyResult.Failure(entity.ErrorMessage, failureReason);
            }
            catch (Exception ex)
            {
                entity.ErrorMessage = Resources.UnexpectedError;

                VideoUnit unit = EntityHelper.GetVideoUnitFromEntity(entity.UnderlyingItem.Entity, engine);
                String context = BuildApplyErrorContext(unit, entity.AoaVersion);

                Tracker.Instance.TrackException(ex, "Unexpected error applying changes. " + context);
                return ApplyResult.Failure(entity.ErrorMessage, AcapFailureReason.UnexpectedError);
            }
            finally
            {
                if (!loadingHandedOffToFetch)
                {
                    EndCapabilitiesLoading(entity);
                }
            }
        }

        /// <summary>
        /// Either ends loading or hands it to a deferred reconnect refresh, keeping the spinner on.
        /// The refresh runs only for a row that is online, not cancelled, and either error-free or
        /// showing a connection error. Example: a device reconnects during apply, and the apply
        /// succeeds; the pending flag is set, so a reconnect fetch starts here instead of clearing
        /// loading.
        /// </summary>
        private void EndCapabilitiesLoading(EntityItemACAPVM entity)
        {
            Boolean pendingReconnectRefresh = entity.IsReconnectRefreshPending &&
                                              !entity.IsDeviceOffline &&
                                              (String.IsNullOrEmpty(entity.ErrorMessage) ||
                                               entity.ErrorMessage == Resources.DeviceConnectionError) &&
                                              !disposeCts.IsCancellationRequested;

            entity.IsReconnectRefreshPending = false;

            if (pendingReconnectRefresh)
            {
                FetchCapabilitiesOnReconnectAsync(entity);
            }
            else
            {
                entity.IsCapabilitiesLoading = false;
            }
        }

        /// <summary>
        /// Used after a successful apply that turned the app off. The row shows the stopped state
        /// and takes a new baseline under suppression without querying the device.
        /// </summary>
        private void ApplyStoppedState(EntityItemACAPVM entity)
        {
            Interlocked.Increment(ref suppressDirtyTrackingCount);
            try
            {
                entity.AoaEnabled = false;
                entity.IsHumanTrigger = false;
                entity.IsVehicleTrigger = false;
                snapshots[entity] = entity.CreateSnapshot();
            }
            finally
            {
                Interlocked.Decrement(ref suppressDirtyTrackingCount);
            }
        }

        /// <summary>
        /// Unknown parts fall back to "unknown". A missing unit and an empty version give
        /// Model=unknown, Firmware=unknown, App=objectanalytics, AppVersion=unknown.
        /// </summary>
        private String BuildApplyErrorContext(VideoUnit unit, String aoaVersion)
        {
            String firmware = unit?.FirmwareVersion ?? UnknownValue;
            String model = unit?.Model ?? UnknownValue;
            String appVersion = String.IsNullOrEmpty(aoaVersion) ? UnknownValue : aoaVersion;
            return $"Model={model}, Firmware={firmware}, App=objectanalytics, AppVersion={appVersion}";
        }

        // Primary action type label for the header.
        public String HeaderActionType
        {
            get => headerActionType;
            set
            {
                // Null is treated as "No action". An unchanged value returns early, so rebinding
                // the same label neither rewrites rows nor tracks an event.
                String normalizedValue = value ?? "No action";
                if (String.Equals(headerActionType, normalizedValue, StringComparison.Ordinal))
                {
                    return;
                }

                headerActionType = normalizedValue;
                NotifyHeaderActionPropertiesChanged();

                // The alarm field is set directly rather than through HeaderSelectedAlarm. Rows
                // then get the alarm through ApplyHeaderActionTypeToEntities in one pass.
                if (IsHeaderAlarmAction && headerSelectedAlarm == null && availableAlarms.Count > 0)
                {
                    headerSelectedAlarm = availableAlarms[0];
                    OnPropertyChanged(nameof(HeaderSelectedAlarm));
                }

                ApplyHeaderActionTypeToEntities(normalizedValue);
                Tracker.Instance.TrackEvent("ACAP Action Type: " + normalizedValue);
            }
        }

        /// <summary>
        /// Both recording variants appear as "Recording". Choosing "Recording" while neither
        /// variant is active selects "Recording until off". Choosing it while a variant is active
        /// keeps that variant.
        /// </summary>
        public String HeaderDisplayActionType
        {
            get => IsHeaderRecordingUntilOffAction ? "Recording" : headerActionType;
            set
            {
                Boolean recordingSelected = IsHeaderRecordingAction || IsHeaderRecordingUntilOffAction;
                if (String.Equals(value, "Recording", StringComparison.Ordinal) && !recordingSelected)
                {
                    HeaderActionType = "Recording until off";
                    return;
                }

                if (!String.Equals(value, "Recording", StringComparison.Ordinal))
                {
                    HeaderActionType = value;
                }
            }
        }

        public Boolean IsHeaderRecordingAction => String.Equals(headerActionType, "Recording", StringComparison.Ordinal);

        public Boolean IsHeaderRecordingUntilOffAction => String.Equals(headerActionType, "Recording until off", StringComparison.Ordinal);

        public Boolean IsHeaderAnyRecordingAction => IsHeaderRecordingAction || IsHeaderRecordingUntilOffAction;

        public Boolean IsHeaderRecordingUntilOff
        {
            get => IsHeaderRecordingUntilOffAction;
            // Switches only between the two recording variants. Setting false selects plain
            // "Recording", even if the header held another action.
            set => HeaderActionType = value ? "Recording until off" : "Recording";
        }

        public Boolean IsHeaderAlarmAction => String.Equals(headerActionType, "Alarm", StringComparison.Ordinal);

        // header recording duration

        public String HeaderRecordingDurationText
        {
            get => headerRecordingDuration.ToString(@"hh\:mm\:ss");
            set
            {
                // Parsing is exact, so "00:05:30" gives five and a half minutes. "5:30", or hours
                // above 23, fail the hh field and are ignored, leaving the duration unchanged.
                if (!TimeSpan.TryParseExact(value, @"hh\:mm\:ss", null, out TimeSpan duration))
                {
                    return;
                }

                SetHeaderRecordingDuration(duration);
            }
        }

        public String HeaderRecordingHours
        {
            get => headerRecordingDuration.Hours.ToString("D2");
            set
            {
                if (!Int32.TryParse(value, out Int32 hours))
                {
                    return;
                }

                // Out-of-range input is clamped rather than rejected. With the duration at
                // 00:01:00, entering "30" gives 23:01:00, and non-numeric text changes nothing.
                Int32 clampedHours = Math.Max(0, Math.Min(23, hours));
                TimeSpan duration = new TimeSpan(clampedHours, headerRecordingDuration.Minutes, headerRecordingDuration.Seconds);
                SetHeaderRecordingDuration(duration);
            }
        }

        public String HeaderRecordingMinutes
        {
            get => headerRecordingDuration.Minutes.ToString("D2");
            set
            {
                if (!Int32.TryParse(value, out Int32 minutes))
                {
                    return;
                }

                // Clamped to 0 through 59. With 00:01:00, entering "75" gives 00:59:00.
                Int32 clampedMinutes = Math.Max(0, Math.Min(59, minutes));
                TimeSpan duration = new TimeSpan(headerRecordingDuration.Hours, clampedMinutes, headerRecordingDuration.Seconds);
                SetHeaderRecordingDuration(duration);
            }
        }

        public String HeaderRecordingSeconds
        {
            get => headerRecordingDuration.Seconds.ToString("D2");
            set
            {
                if (!Int32.TryParse(value, out Int32 seconds))
                {
                    return;
                }

                // Clamped to 0 through 59. With 00:01:00, entering "90" gives 00:01:59.
                Int32 clampedSeconds = Math.Max(0, Math.Min(59, seconds));
                TimeSpan duration = new TimeSpan(headerRecordingDuration.Hours, headerRecordingDuration.Minutes, clampedSeconds);
                SetHeaderRecordingDuration(duration);
            }
        }

        // header alarm selection

        public Alarm HeaderSelectedAlarm
        {
            get => headerSelectedAlarm;
            set
            {
                // Compared by reference. A null value clears only the header and leaves the rows'
                // alarms alone. A non-null alarm is pushed to every online row.
                if (ReferenceEquals(headerSelectedAlarm, value))
                {
                    return;
                }

                headerSelectedAlarm = value;
                OnPropertyChanged(nameof(HeaderSelectedAlarm));

                if (value == null)
                {
                    return;
                }

                foreach (EntityItemACAPVM entity in SelectedEntities)
                {
                    if (!entity.IsDeviceOffline)
                    {
                        entity.SelectedAlarm = value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the shared label of the online rows, treating a null row action as "No action".
        /// Rows on Recording, Recording and Alarm give "No action", and so does an empty list.
        /// </summary>
        private static String GetSynchronizedHeaderActionType(IReadOnlyList<EntityItemACAPVM> eligibleEntities)
        {
            if (eligibleEntities.Count == 0)
            {
                return "No action";
            }

            String firstActionType = eligibleEntities[0].SelectedActionType ?? "No action";
            Boolean allSame = eligibleEntities.All(entity =>
                String.Equals(entity.SelectedActionType ?? "No action", firstActionType, StringComparison.Ordinal));

            return allSame ? firstActionType : "No action";
        }

        /// <summary>
        /// Looks only at rows with a recording action. Any disagreement, or no recording rows,
        /// gives the one-minute default. A row with unparsable text counts as the default.
        /// </summary>
        private static TimeSpan GetSynchronizedHeaderRecordingDuration(IReadOnlyList<EntityItemACAPVM> eligibleEntities)
        {
            List<EntityItemACAPVM> recordingEntities = eligibleEntities
                .Where(entity => entity.IsAnyRecordingAction)
                .ToList();

            if (recordingEntities.Count == 0)
            {
                return DefaultRecordingDuration;
            }

            TimeSpan firstDuration = GetEntityRecordingDuration(recordingEntities[0]);
            Boolean allSame = recordingEntities.All(entity => GetEntityRecordingDuration(entity) == firstDuration);

            return allSame ? firstDuration : DefaultRecordingDuration;
        }

        private static Alarm GetSynchronizedHeaderAlarm(IReadOnlyList<EntityItemACAPVM> eligibleEntities)
        {
            List<EntityItemACAPVM> alarmEntities = eligibleEntities
                .Where(entity => entity.IsAlarmAction)
                .ToList();

            if (alarmEntities.Count == 0)
            {
                return null;
            }

            Alarm firstAlarm = alarmEntities[0].SelectedAlarm;
            // Compared by reference, so two alarm objects for the same entity would count as
            // different here.
            Boolean allSame = alarmEntities.All(entity => ReferenceEquals(entity.SelectedAlarm, firstAlarm));

            return allSame ? firstAlarm : null;
        }

        private static TimeSpan GetEntityRecordingDuration(EntityItemACAPVM entity)
        {
            if (!TimeSpan.TryParseExact(entity.RecordingDurationText, @"hh\:mm\:ss", null, out TimeSpan duration))
            {
                return DefaultRecordingDuration;
            }

            return duration;
        }

        /// <summary>
        /// Offline rows are skipped so they keep their values. Each row change raises events that
        /// resync the header from the rows, which is why the header's alarm is taken once before
        /// the first row changes.
        /// </summary>
        private void ApplyHeaderActionTypeToEntities(String actionType)
        {
            Alarm headerAlarm = IsHeaderAlarmAction ? headerSelectedAlarm : null;
            foreach (EntityItemACAPVM entity in SelectedEntities)
            {
                if (!entity.IsDeviceOffline)
                {
                    entity.SelectedActionType = actionType;
                    if (headerAlarm != null)
                    {
                        entity.SelectedAlarm = headerAlarm;
                    }
                }
            }
        }

        /// <summary>
        /// Only real changes are applied. The same hh:mm:ss text goes to every online row.
        /// </summary>
        private void SetHeaderRecordingDuration(TimeSpan newDuration)
        {
            if (headerRecordingDuration == newDuration)
            {
                return;
            }

            headerRecordingDuration = newDuration;
            NotifyHeaderRecordingPropertiesChanged();

            String durationText = headerRecordingDuration.ToString(@"hh\:mm\:ss");
            foreach (EntityItemACAPVM entity in SelectedEntities)
            {
                if (!entity.IsDeviceOffline)
                {
                    entity.RecordingDurationText = durationText;
                }
            }
        }

        /// <summary>
        /// Rebuilds the header from online rows. The backing fields are written directly rather
        /// than through the setters, so the result is never pushed back into the rows.
        /// Notifications are raised only for the groups that changed. With no rows the header
        /// returns to "No action", one minute and no alarm.
        /// </summary>
        private void SyncHeaderStateFromEntities()
        {
            IReadOnlyList<EntityItemACAPVM> eligibleEntities = SelectedEntities?.Where(entity => !entity.IsDeviceOffline).ToList();
            IReadOnlyList<EntityItemACAPVM> syncSource = eligibleEntities ?? Array.Empty<EntityItemACAPVM>();

            String newActionType = GetSynchronizedHeaderActionType(syncSource);
            TimeSpan newDuration = GetSynchronizedHeaderRecordingDuration(syncSource);
            Alarm newAlarm = GetSynchronizedHeaderAlarm(syncSource);

            Boolean actionTypeChanged = !String.Equals(headerActionType, newActionType, StringComparison.Ordinal);
            Boolean durationChanged = headerRecordingDuration != newDuration;
            Boolean alarmChanged = !ReferenceEquals(headerSelectedAlarm, newAlarm);

            if (!actionTypeChanged && !durationChanged && !alarmChanged)
            {
                return;
            }

            headerActionType = newActionType;
            headerRecordingDuration = newDuration;
            headerSelectedAlarm = newAlarm;

            if (actionTypeChanged)
            {
                NotifyHeaderActionPropertiesChanged();
            }

            if (durationChanged)
            {
                NotifyHeaderRecordingPropertiesChanged();
            }

            if (alarmChanged)
            {
                OnPropertyChanged(nameof(HeaderSelectedAlarm));
            }
        }

        private void NotifyHeaderActionPropertiesChanged()
        {
            OnPropertyChanged(nameof(HeaderActionType));
            OnPropertyChanged(nameof(HeaderDisplayActionType));
            OnPropertyChanged(nameof(IsHeaderRecordingAction));
            OnPropertyChanged(nameof(IsHeaderRecordingUntilOffAction));
            OnPropertyChanged(nameof(IsHeaderRecordingUntilOff));
            OnPropertyChanged(nameof(IsHeaderAnyRecordingAction));
            OnPropertyChanged(nameof(IsHeaderAlarmAction));
        }

        private void NotifyHeaderRecordingPropertiesChanged()
        {
            OnPropertyChanged(nameof(HeaderRecordingDurationText));
            OnPropertyChanged(nameof(HeaderRecordingHours));
            OnPropertyChanged(nameof(HeaderRecordingMinutes));
            OnPropertyChanged(nameof(HeaderRecordingSeconds));
        }
    }
}
