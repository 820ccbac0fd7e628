/*
 * Provides the header controls for bulk-editing the analytics and trigger columns. The getters
 * aggregate over eligible rows, which need an enabled row and, for trigger columns, enabled
 * triggers, and most setters write only those rows. Vehicle header writes set
 * suppressVehicleHeaderSync, so per-row events do not each re-raise the header properties, then
 * refresh once. The Handle methods filter row property names forwarded by
 * OnSelectedEntityPropertyChanged and raise only the properties they affect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Genetec.Sdk.Entities;
using MultiDeviceConfiguration.Properties;
using MultiDeviceConfiguration.UI.Services;
using Telvonex.ApplicationTracking;

namespace MultiDeviceConfiguration.UI.ViewModels
{
    public sealed partial class ACAPVM
    {
        public Boolean IsVehicleHeaderEnabled
        {
            get
            {
                // True only when there is at least one eligible row and every eligible row has the
                // vehicle trigger. Rows with disabled triggers do not count.
                List<EntityItemACAPVM> syncSource = SelectedEntities?
                    .Where(entity => entity.IsRowEnabled && entity.AreTriggersEnabled)
                    .ToList();
                return syncSource?.Count > 0 && syncSource.All(entity => entity.IsVehicleTrigger);
            }
            set
            {
                // Guards against re-entry, for example a binding writing back while the rows are
                // being updated.
                if (suppressVehicleHeaderSync)
                {
                    return;
                }

                suppressVehicleHeaderSync = true;
                try
                {
                    foreach (EntityItemACAPVM entity in SelectedEntities)
                    {
                        if (entity.IsRowEnabled && entity.AreTriggersEnabled)
                        {
                            entity.IsVehicleTrigger = value;
                        }
                    }
                }
                finally
                {
                    // The flag is reset before the single refresh, so that refresh is not
                    // swallowed by the guard.
                    suppressVehicleHeaderSync = false;
                    UpdateVehicleMenuState();
                }

                Tracker.Instance.TrackEvent(
                    value ? "ACAP Vehicle Header Enabled" : "ACAP Vehicle Header Disabled");
            }
        }

        /// <summary>
        /// The five subtype headers share one tri-state rule through GetVehicleSubtypeHeaderState,
        /// and each writes its own flag through SetVehicleSubtypeHeaderState.
        /// </summary>
        public Boolean? CarEnabledState
        {
            get => GetVehicleSubtypeHeaderState(entity => entity.IsCarTrigger);
            set => SetVehicleSubtypeHeaderState((entity, isEnabled) => entity.IsCarTrigger = isEnabled, value, "Car");
        }

        public Boolean? BusEnabledState
        {
            get => GetVehicleSubtypeHeaderState(entity => entity.IsBusTrigger);
            set => SetVehicleSubtypeHeaderState((entity, isEnabled) => entity.IsBusTrigger = isEnabled, value, "Bus");
        }

        public Boolean? BikeEnabledState
        {
            get => GetVehicleSubtypeHeaderState(entity => entity.IsBikeTrigger);
            set => SetVehicleSubtypeHeaderState((entity, isEnabled) => entity.IsBikeTrigger = isEnabled, value, "Bike");
        }

        public Boolean? TruckEnabledState
        {
            get => GetVehicleSubtypeHeaderState(entity => entity.IsTruckTrigger);
            set => SetVehicleSubtypeHeaderState((entity, isEnabled) => entity.IsTruckTrigger = isEnabled, value, "Truck");
        }

        public Boolean? OtherVehicleEnabledState
        {
            get => GetVehicleSubtypeHeaderState(entity => entity.IsOtherVehicleTrigger);
            set => SetVehicleSubtypeHeaderState((entity, isEnabled) => entity.IsOtherVehicleTrigger = isEnabled, value, "Other");
        }

        /// <summary>
        /// Any vehicle, subtype, AOA or eligibility change can alter the vehicle header aggregates.
        /// While a header write runs, these events are ignored, and the writer refreshes once at
        /// the end.
        /// </summary>
        private void HandleVehicleStateChanged(String propertyName)
        {
            if (propertyName != nameof(EntityItemACAPVM.IsVehicleTrigger) &&
                propertyName != nameof(EntityItemACAPVM.IsCarTrigger) &&
                propertyName != nameof(EntityItemACAPVM.IsBusTrigger) &&
                propertyName != nameof(EntityItemACAPVM.IsBikeTrigger) &&
                propertyName != nameof(EntityItemACAPVM.IsTruckTrigger) &&
                propertyName != nameof(EntityItemACAPVM.IsOtherVehicleTrigger) &&
                propertyName != nameof(EntityItemACAPVM.AoaEnabled) &&
                propertyName != nameof(EntityItemACAPVM.IsRowEnabled) &&
                propertyName != nameof(EntityItemACAPVM.AreTriggersEnabled))
            {
                return;
            }

            if (suppressVehicleHeaderSync)
            {
                return;
            }

            UpdateVehicleMenuState();
        }

        private void UpdateVehicleMenuState()
        {
            OnPropertyChanged(nameof(IsVehicleHeaderEnabled));
            OnPropertyChanged(nameof(CarEnabledState));
            OnPropertyChanged(nameof(BusEnabledState));
            OnPropertyChanged(nameof(BikeEnabledState));
            OnPropertyChanged(nameof(TruckEnabledState));
            OnPropertyChanged(nameof(OtherVehicleEnabledState));
        }

        /// <summary>
        /// A subtype counts as on only when the row's vehicle trigger is also on. With three
        /// eligible rows: on for all three gives true, on for two gives null, which is the mixed
        /// state, and on for none gives false, as does having no eligible rows.
        /// </summary>
        private Boolean? GetVehicleSubtypeHeaderState(Func<EntityItemACAPVM, Boolean> selector)
        {
            List<EntityItemACAPVM> syncSource = SelectedEntities?
                .Where(entity => entity.IsRowEnabled && entity.AreTriggersEnabled)
                .ToList();

            if (syncSource == null || syncSource.Count == 0)
            {
                return false;
            }

            Int32 enabledCount = syncSource.Count(entity => entity.IsVehicleTrigger && selector(entity));
            if (enabledCount == syncSource.Count)
            {
                return true;
            }

            return enabledCount > 0 ? null : false;
        }

        private void SetVehicleSubtypeHeaderState(
            Action<EntityItemACAPVM, Boolean> setter,
            Boolean? value,
            String subtypeName)
        {
            if (suppressVehicleHeaderSync)
            {
                return;
            }

            suppressVehicleHeaderSync = true;
            try
            {
                // The mixed state is written as false, so clicking a mixed header clears the
                // subtype on every eligible row.
                Boolean isEnabled = value ?? false;
                foreach (EntityItemACAPVM entity in SelectedEntities)
                {
                    if (entity.IsRowEnabled && entity.AreTriggersEnabled)
                    {
                        setter(entity, isEnabled);
                    }
                }
            }
            finally
            {
                suppressVehicleHeaderSync = false;
                UpdateVehicleMenuState();
            }

            Tracker.Instance.TrackEvent(
                value == true
                    ? "ACAP Vehicle " + subtypeName + " Header Enabled"
                    : "ACAP Vehicle " + subtypeName + " Header Disabled");
        }

        /// <summary>
        /// Considers only enabled rows and needs at least one, so an empty or fully disabled grid
        /// reports false.
        /// </summary>
        public Boolean AreAllAoaEnabled
        {
            get
            {
                List<EntityItemACAPVM> syncSource = SelectedEntities?
                    .Where(entity => entity.IsRowEnabled)
                    .ToList();
                return syncSource?.Count > 0 && syncSource.All(entity => entity.AoaEnabled);
            }
        }

        /// <summary>
        /// Counts every row, including disabled ones, unlike AreAllAoaEnabled.
        /// </summary>
        public Boolean AreAnyAoaEnabled => SelectedEntities?.Any(entity => entity.AoaEnabled) == true;

        public Boolean CanSelectAllAoa => SelectedEntities?.Any(entity => entity.IsRowEnabled && !entity.AoaEnabled) == true;

        public Boolean CanDeselectAllAoa => SelectedEntities?.Any(entity => entity.IsRowEnabled && entity.AoaEnabled) == true;

        public Boolean CanSelectAllHuman => SelectedEntities?.Any(
            entity => entity.IsRowEnabled && entity.AreTriggersEnabled && !entity.IsHumanTrigger) == true;

        public Boolean CanDeselectAllHuman => SelectedEntities?.Any(
            entity => entity.IsRowEnabled && entity.AreTriggersEnabled && entity.IsHumanTrigger) == true;

        public Boolean CanUseTriggerDependentHeaderMenus => SelectedEntities?.Any(
            entity => entity.IsRowEnabled && entity.AreTriggersEnabled) == true;

        public Boolean CanUseAoaHeaderMenu => SelectedEntities?.Any(entity => entity.IsRowEnabled) == true;

        /// <summary>
        /// Enables AOA on enabled rows only. A full refresh follows, because other menus depend on
        /// the AOA state as well.
        /// </summary>
        private void SelectAllAoa()
        {
            if (SelectedEntities == null)
            {
                return;
            }

            foreach (EntityItemACAPVM entity in SelectedEntities)
            {
                if (entity.IsRowEnabled)
                {
                    entity.AoaEnabled = true;
                }
            }

            UpdateSelectionState();
            Tracker.Instance.TrackEvent("ACAP AOA Select All");
        }

        private void DeselectAllAoa()
        {
            if (SelectedEntities == null)
            {
                return;
            }

            foreach (EntityItemACAPVM entity in SelectedEntities)
            {
                if (entity.IsRowEnabled)
                {
                    entity.AoaEnabled = false;
                }
            }

            UpdateSelectionState();
            Tracker.Instance.TrackEvent("ACAP AOA Deselect All");
        }

        private void SelectAllHuman() => SetHumanSelection(true);

        private void DeselectAllHuman() => SetHumanSelection(false);

        /// <summary>
        /// Rows are filtered on IsRowEnabled and AreTriggersEnabled, as the human menu flags are.
        /// Only the header is resynced here, and the menu flags refresh through each row's
        /// property event.
        /// </summary>
        private void SetHumanSelection(Boolean isEnabled)
        {
            foreach (EntityItemACAPVM entity in SelectedEntities)
            {
                if (entity.IsRowEnabled && entity.AreTriggersEnabled)
                {
                    entity.IsHumanTrigger = isEnabled;
                }
            }

            SyncHeaderStateFromEntities();

            Tracker.Instance.TrackEvent(
                isEnabled ? "ACAP Human Select All" : "ACAP Human Deselect All");
        }

        /// <summary>
        /// Row enablement counts as well as AOA itself, because both decide which rows the AOA menu
        /// covers.
        /// </summary>
        private void HandleAoaStateChanged(String propertyName)
        {
            if (propertyName == nameof(EntityItemACAPVM.AoaEnabled) || propertyName == nameof(EntityItemACAPVM.IsRowEnabled))
            {
                UpdateAoaMenuState();
            }
        }

        private void HandleHumanStateChanged(String propertyName)
        {
            if (propertyName == nameof(EntityItemACAPVM.IsHumanTrigger) ||
                propertyName == nameof(EntityItemACAPVM.AreTriggersEnabled) ||
                propertyName == nameof(EntityItemACAPVM.AoaEnabled) ||
                propertyName == nameof(EntityItemACAPVM.IsRowEnabled))
            {
                UpdateHumanMenuState();
            }
        }

        private void HandleHeaderMenuAvailabilityChanged(String propertyName)
        {
            if (propertyName == nameof(EntityItemACAPVM.AoaEnabled) ||
                propertyName == nameof(EntityItemACAPVM.AreTriggersEnabled) ||
                propertyName == nameof(EntityItemACAPVM.IsRowEnabled))
            {
                UpdateHeaderMenuAvailability();
            }
        }

        private void UpdateAoaMenuState()
        {
            OnPropertyChanged(nameof(AreAllAoaEnabled));
            OnPropertyChanged(nameof(AreAnyAoaEnabled));
            OnPropertyChanged(nameof(CanSelectAllAoa));
            OnPropertyChanged(nameof(CanDeselectAllAoa));
            OnPropertyChanged(nameof(CanUseAoaHeaderMenu));
        }

        private void UpdateHumanMenuState()
        {
            OnPropertyChanged(nameof(CanSelectAllHuman));
            OnPropertyChanged(nameof(CanDeselectAllHuman));
        }

        private void UpdateHeaderMenuAvailability()
        {
            OnPropertyChanged(nameof(CanUseTriggerDependentHeaderMenus));
        }
    }
}
