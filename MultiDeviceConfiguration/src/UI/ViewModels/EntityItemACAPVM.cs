/*
 * Holds one camera row's analytics settings and keeps them consistent while the user edits them.
 * EntityItemACAPVM wraps an EntityItemVM and relays its name, model, icon and offline changes. It
 * derives row state (HasError, HasWarning, IsRowEnabled) from its own flags. The vehicle checkbox
 * and its five subtypes update each other, and two guard flags stop those cascades from feeding
 * back. CreateSnapshot copies the editable settings into the immutable EntityItemACAPSnapshot, and
 * RestoreSnapshot writes one back with every automatic cascade switched off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using MultiDeviceConfiguration.Properties;
using SDKHelper.UI.EntityTree.ViewModels;

namespace MultiDeviceConfiguration.UI.ViewModels
{
	/// <summary>
	/// Immutable copy of one row's editable settings. Two snapshots are equal only when every
	/// trigger flag, the action type and the duration match and both hold the same Alarm instance.
	/// </summary>
	public readonly struct EntityItemACAPSnapshot : IEquatable<EntityItemACAPSnapshot>
	{
		public EntityItemACAPSnapshot(
			bool aoaEnabled,
			bool isHumanTrigger,
			bool isVehicleTrigger,
			bool isBusTrigger,
			bool isCarTrigger,
			bool isBikeTrigger,
			bool isTruckTrigger,
			bool isOtherVehicleTrigger,
			string selectedActionType,
			TimeSpan recordingDuration,
			Alarm selectedAlarm)
		{
			AoaEnabled = aoaEnabled;
			IsHumanTrigger = isHumanTrigger;
			IsVehicleTrigger = isVehicleTrigger;
			IsBusTrigger = isBusTrigger;
			IsCarTrigger = isCarTrigger;
			IsBikeTrigger = isBikeTrigger;
			IsTruckTrigger = isTruckTrigger;
			IsOtherVehicleTrigger = isOtherVehicleTrigger;
			// A null action type is stored as "No action", the same default the view model starts
			// with, so snapshots built from null and from "No action" compare equal.
			SelectedActionType = selectedActionType ?? "No action";
			RecordingDuration = recordingDuration;
			SelectedAlarm = selectedAlarm;
		}

		public bool AoaEnabled { get; }
		public bool IsHumanTrigger { get; }
		public bool IsVehicleTrigger { get; }
		public bool IsBusTrigger { get; }
		public bool IsCarTrigger { get; }
		public bool IsBikeTrigger { get; }
		public bool IsTruckTrigger { get; }
		public bool IsOtherVehicleTrigger { get; }
		public string SelectedActionType { get; }
		public TimeSpan RecordingDuration { get; }
		public Alarm? SelectedAlarm { get; }

		public static bool operator ==(EntityItemACAPSnapshot left, EntityItemACAPSnapshot right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(EntityItemACAPSnapshot left, EntityItemACAPSnapshot right)
		{
			return !left.Equals(right);
		}

		/// <summary>
		/// The action type is compared ordinally, so case matters. Alarms are compared by
		/// reference, so two distinct Alarm objects for the same entity count as different.
		/// </summary>
		public bool Equals(EntityItemACAPSnapshot other)
		{
			return AoaEnabled == other.AoaEnabled &&
				IsHumanTrigger == other.IsHumanTrigger &&
				IsVehicleTrigger == other.IsVehicleTrigger &&
				IsBusTrigger == other.IsBusTrigger &&
				IsCarTrigger == other.IsCarTrigger &&
				IsBikeTrigger == other.IsBikeTrigger &&
				IsTruckTrigger == other.IsTruckTrigger &&
				IsOtherVehicleTrigger == other.IsOtherVehicleTrigger &&
				string.Equals(SelectedActionType, other.SelectedActionType, StringComparison.Ordinal) &&
				RecordingDuration == other.RecordingDuration &&
				ReferenceEquals(SelectedAlarm, other.SelectedAlarm);
		}

		public override bool Equals(object? obj)
		{
			return obj is EntityItemACAPSnapshot snapshot && Equals(snapshot);
		}

		/// <summary>
		/// Combines the fields with the usual 17/31 multiply-add, and unchecked lets the arithmetic
		/// wrap on overflow. The alarm is hashed by object identity through RuntimeHelpers, which
		/// matches the reference comparison in Equals, so equal snapshots always hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				var hashCode = 17;
				hashCode = (hashCode * 31) + AoaEnabled.GetHashCode();
				hashCode = (hashCode * 31) + IsHumanTrigger.GetHashCode();
				hashCode = (hashCode * 31) + IsVehicleTrigger.GetHashCode();
				hashCode = (hashCode * 31) + IsBusTrigger.GetHashCode();
				hashCode = (hashCode * 31) + IsCarTrigger.GetHashCode();
				hashCode = (hashCode * 31) + IsBikeTrigger.GetHashCode();
				hashCode = (hashCode * 31) + IsTruckTrigger.GetHashCode();
				hashCode = (hashCode * 31) + IsOtherVehicleTrigger.GetHashCode();
				// A default(EntityItemACAPSnapshot) skips the constructor, so SelectedActionType
				// can be null here; it is hashed as 0.
				hashCode = (hashCode * 31) + (SelectedActionType is null ? 0 : StringComparer.Ordinal.GetHashCode(SelectedActionType));
				hashCode = (hashCode * 31) + RecordingDuration.GetHashCode();
				hashCode = (hashCode * 31) + (SelectedAlarm is null ? 0 : RuntimeHelpers.GetHashCode(SelectedAlarm));
				return hashCode;
			}
		}
	}

    /// <summary>
    /// One row of the camera table. Setters raise change events for every derived property they
    /// affect, so bindings on HasError, IsRowEnabled and similar properties refresh without
    /// notifications of their own.
    /// </summary>
    public class EntityItemACAPVM : INotifyPropertyChanged, IDisposable
    {
		private readonly EntityItemVM entityItem;
		private bool isHumanTrigger;
		private bool isVehicleTrigger;
		private bool isBusTrigger;
		private bool isCarTrigger;
		private bool isBikeTrigger;
		private bool isTruckTrigger;
		private bool isOtherVehicleTrigger;
		private string selectedActionType = "No action";
		private bool isAoaEnabled;
		private bool capabilitiesLoaded;
		private bool isCapabilitiesLoading;
		private bool isDeviceOffline;
		private bool isApplyInProgress;
		private bool isMotionRecordingEnabled;
		private TimeSpan recordingDuration = TimeSpan.FromMinutes(1);
		private Alarm? selectedAlarm;
		private bool disposed;
		/// <summary>
		/// True while the vehicle checkbox is pushing its value into the five subtypes. Each
		/// subtype setter then skips recomputing the vehicle checkbox in the middle of the cascade.
		/// </summary>
		private bool isUpdatingVehicleSubTypes;
		/// <summary>
		/// True during RestoreSnapshot. It turns off the AOA auto-check and both vehicle cascades,
		/// so every restored flag lands exactly as stored.
		/// </summary>
		private bool isRestoringSnapshot;

		public EntityItemACAPVM(EntityItemVM entityItem)
		{
			this.entityItem = entityItem ?? throw new ArgumentNullException(nameof(entityItem));
			// Writes the offline fields directly without raising events, since nothing can be
			// subscribed yet during construction.
			ApplyOfflineState(entityItem.IsOffline);
			entityItem.PropertyChanged += OnEntityItemPropertyChanged;
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Triggers are editable only when AOA is on and the camera's capabilities have loaded. The
		/// setters of both inputs raise this property.
		/// </summary>
		public bool AreTriggersEnabled => this.isAoaEnabled && this.capabilitiesLoaded;

		// Exposes entity properties required by the table
		public string Name => entityItem.Name;
        public string Model => entityItem.Model;
		public string? AoaVersion { get; internal set; }
		public ImageSource? Icon => entityItem.Icon;

        public bool CapabilitiesLoaded
        {
			get => capabilitiesLoaded;
            set
            {
				if (SetProperty(ref capabilitiesLoaded, value))
				{
					OnPropertyChanged(nameof(AreTriggersEnabled));
				}
            }
        }

        public bool IsHumanTrigger
        {
            get => this.isHumanTrigger;
            set => SetProperty(ref this.isHumanTrigger, value);
        }

        public bool IsVehicleTrigger
        {
            get => this.isVehicleTrigger;
            set
            {
				// Checking or clearing Vehicle copies the value into all five subtypes; for
				// example, unchecking it clears Bus, Car, Bike, Truck and Other. During a restore
				// the subtypes are restored one by one, so the cascade is skipped.
				if (SetProperty(ref this.isVehicleTrigger, value))
				{
					if (isRestoringSnapshot)
					{
						return;
					}

					isUpdatingVehicleSubTypes = true;
					try
					{
						IsBusTrigger = value;
						IsCarTrigger = value;
						IsBikeTrigger = value;
						IsTruckTrigger = value;
						IsOtherVehicleTrigger = value;
					}
					finally
					{
						isUpdatingVehicleSubTypes = false;
					}
				}
            }
        }

		public bool IsBusTrigger
		{
			get => this.isBusTrigger;
			set
			{
				if (SetProperty(ref this.isBusTrigger, value))
				{
					// Any subtype change recomputes the vehicle checkbox, so it reads checked
					// whenever at least one subtype is checked.
					UpdateVehicleTriggerFromSubTypes();
				}
			}
		}

		public bool IsCarTrigger
		{
			get => this.isCarTrigger;
			set
			{
				if (SetProperty(ref this.isCarTrigger, value))
				{
					UpdateVehicleTriggerFromSubTypes();
				}
			}
		}

		public bool IsBikeTrigger
		{
			get => this.isBikeTrigger;
			set
			{
				if (SetProperty(ref this.isBikeTrigger, value))
				{
					UpdateVehicleTriggerFromSubTypes();
				}
			}
		}

		public bool IsTruckTrigger
		{
			get => this.isTruckTrigger;
			set
			{
				if (SetProperty(ref this.isTruckTrigger, value))
				{
					UpdateVehicleTriggerFromSubTypes();
				}
			}
		}

		public bool IsOtherVehicleTrigger
		{
			get => this.isOtherVehicleTrigger;
			set
			{
				if (SetProperty(ref this.isOtherVehicleTrigger, value))
				{
					UpdateVehicleTriggerFromSubTypes();
				}
			}
		}

        public bool AoaEnabled
        {
            get => this.isAoaEnabled;
            set
            {
				// The old value is read before SetProperty overwrites the field, so the off-to-on
				// transition can be detected.
				var wasEnabled = this.isAoaEnabled;
				if (SetProperty(ref this.isAoaEnabled, value))
				{
					// Switching AOA from off to on checks Human and Vehicle, and the Vehicle
					// cascade then checks all five subtypes. Turning AOA off leaves the triggers
					// as they were.
					if (value && !wasEnabled)
					{
						if (!isRestoringSnapshot)
						{
							this.IsHumanTrigger = true;
							this.IsVehicleTrigger = true;
						}
					}

				OnPropertyChanged(nameof(AreTriggersEnabled));
				OnPropertyChanged(nameof(HasWarning));
				}
			}
        }

		public bool IsCapabilitiesLoading
		{
			get => this.isCapabilitiesLoading;
			set
			{
				if (SetProperty(ref this.isCapabilitiesLoading, value))
				{
					// HasError and HasWarning are both hidden while capabilities load, so both
					// must be re-evaluated when loading starts or ends.
					OnPropertyChanged(nameof(HasError));
					OnPropertyChanged(nameof(HasWarning));
					OnPropertyChanged(nameof(IsRowEnabled));
				}
			}
		}

		public bool IsApplyInProgress
		{
			get => this.isApplyInProgress;
			set
			{
				if (SetProperty(ref this.isApplyInProgress, value))
				{
					OnPropertyChanged(nameof(IsRowEnabled));
				}
			}
		}


		public string DisplayActionType
		{
			// Both recording actions are shown as "Recording".
			get => IsRecordingUntilOffAction ? "Recording" : this.selectedActionType;
			set
			{
				// Picking "Recording" from a non-recording action selects "Recording until off".
				// Picking it while either recording action is active keeps the current one, so the
				// timed or until-off choice made through IsRecordingUntilOff survives. Any other
				// value is stored as given.
				var wasRecordingAction = IsRecordingAction || IsRecordingUntilOffAction;
				if (string.Equals(value, "Recording", StringComparison.Ordinal) && !wasRecordingAction)
				{
					this.SelectedActionType = "Recording until off";
				}
				else if (!string.Equals(value, "Recording", StringComparison.Ordinal))
				{
					this.SelectedActionType = value;
				}
			}
		}

		public string SelectedActionType
		{
			get => this.selectedActionType;
			set
			{
				if (SetProperty(ref this.selectedActionType, value))
				{
					OnPropertyChanged(nameof(DisplayActionType));
					OnPropertyChanged(nameof(IsRecordingAction));
					OnPropertyChanged(nameof(IsRecordingUntilOffAction));
					OnPropertyChanged(nameof(IsRecordingUntilOff));
					OnPropertyChanged(nameof(IsAnyRecordingAction));
					OnPropertyChanged(nameof(HasWarning));
					OnPropertyChanged(nameof(IsAlarmAction));
					// Choosing "No action" clears the alarm; every other action type keeps
					// whatever alarm was selected.
					if (string.Equals(value, "No action", StringComparison.Ordinal))
					{
						SelectedAlarm = null;
					}
				}
			}
		}

		public bool IsRecordingAction => string.Equals(this.selectedActionType, "Recording", StringComparison.Ordinal);

		public bool IsRecordingUntilOffAction => string.Equals(this.selectedActionType, "Recording until off", StringComparison.Ordinal);

		public bool IsAnyRecordingAction => IsRecordingAction || IsRecordingUntilOffAction;

		public bool IsRecordingUntilOff
		{
			get => IsRecordingUntilOffAction;
			// Unchecking selects the timed "Recording" action, which uses RecordingDuration.
			// Setting this replaces the action type even when the current one is not a recording
			// action.
			set => SelectedActionType = value ? "Recording until off" : "Recording";
		}

		public bool IsAlarmAction => string.Equals(this.selectedActionType, "Alarm", StringComparison.Ordinal);

		public string RecordingDurationText
		{
			get => recordingDuration.ToString(@"hh\:mm\:ss");
			set
			{
				// Text must match hh:mm:ss exactly, with hours 0–23. Anything else leaves the
				// duration unchanged and raises no event.
				if (TimeSpan.TryParseExact(value, @"hh\:mm\:ss", null, out var parsedTimeSpan) && SetProperty(ref recordingDuration, parsedTimeSpan))
				{
					OnPropertyChanged(nameof(RecordingHours));
					OnPropertyChanged(nameof(RecordingMinutes));
					OnPropertyChanged(nameof(RecordingSeconds));
				}
			}
		}

		public string RecordingHours
		{
			get => recordingDuration.Hours.ToString("D2");
			set
			{
				if (!int.TryParse(value, out var hours))
				{
					return;
				}

				// Hours are clamped to 0–23, so "30" becomes 23 and "-4" becomes 0. Minutes and
				// seconds keep their values.
				var clampedHours = Math.Max(0, Math.Min(23, hours));
				var newDuration = new TimeSpan(clampedHours, recordingDuration.Minutes, recordingDuration.Seconds);
				if (SetProperty(ref recordingDuration, newDuration))
				{
					OnPropertyChanged(nameof(RecordingDurationText));
				}
				else
				{
					// When clamping yields the value already stored (for example, 23 is stored and
					// "99" is typed), SetProperty raises nothing. The property is announced anyway
					// so the text box reads back "23" instead of "99".
					OnPropertyChanged(nameof(RecordingHours));
				}
			}
		}

		public string RecordingMinutes
		{
			get => recordingDuration.Minutes.ToString("D2");
			set
			{
				if (!int.TryParse(value, out var minutes))
				{
					// Non-numeric minutes leave the duration alone but announce the property, so
					// the box reverts to the stored two-digit value.
					OnPropertyChanged(nameof(RecordingMinutes));
					return;
				}

				// Minutes are clamped to 0–59, so "75" becomes 59. An unchanged result is
				// announced again so the box shows the clamped value.
				var clampedMinutes = Math.Max(0, Math.Min(59, minutes));
				var newDuration = new TimeSpan(recordingDuration.Hours, clampedMinutes, recordingDuration.Seconds);
				if (SetProperty(ref recordingDuration, newDuration))
				{
					OnPropertyChanged(nameof(RecordingDurationText));
				}
				else
				{
					OnPropertyChanged(nameof(RecordingMinutes));
				}
			}
		}

		public string RecordingSeconds
		{
			get => recordingDuration.Seconds.ToString("D2");
			set
			{
				if (!int.TryParse(value, out var seconds))
				{
					OnPropertyChanged(nameof(RecordingSeconds));
					return;
				}

				// Seconds follow the same rule as minutes: "75" becomes 59, and bad or unchanged
				// input makes the box revert to the stored value.
				var clampedSeconds = Math.Max(0, Math.Min(59, seconds));
				var newDuration = new TimeSpan(recordingDuration.Hours, recordingDuration.Minutes, clampedSeconds);
				if (SetProperty(ref recordingDuration, newDuration))
				{
					OnPropertyChanged(nameof(RecordingDurationText));
				}
				else
				{
					OnPropertyChanged(nameof(RecordingSeconds));
				}
			}
		}

		public Alarm? SelectedAlarm
		{
			get => this.selectedAlarm;
			set => SetProperty(ref this.selectedAlarm, value);
		}

		// Store full diagnostic message (load failures, recording errors, etc.)
		private string? errorMessage;

		public string? ErrorMessage
		{
			get => errorMessage;
			set
			{
				if (SetProperty(ref errorMessage, value))
				{
					OnPropertyChanged(nameof(HasError));
					OnPropertyChanged(nameof(IsRowEnabled));
				}
			}
		}

		/// <summary>
		/// A row is editable only when it is not loading, not applying and shows no error. An
		/// offline device counts as an error once loading has finished.
		/// </summary>
		public bool IsRowEnabled => !this.isCapabilitiesLoading
			&& !this.isApplyInProgress
			&& !HasError;

		public bool IsMotionRecordingEnabled
		{
			get => isMotionRecordingEnabled;
			set
			{
				if (SetProperty(ref isMotionRecordingEnabled, value))
				{
					OnPropertyChanged(nameof(HasWarning));
				}
			}
		}

	    /// <summary>
	    /// Warns when AOA is on, the camera already records on motion and the chosen action also
	    /// records. The warning stays hidden while capabilities load.
	    /// </summary>
	    public bool HasWarning => !this.isCapabilitiesLoading
		    && AoaEnabled
		    && IsMotionRecordingEnabled
		    && IsAnyRecordingAction;

	    public string WarningMessage => Resources.MotionRecordingEnabledWarning;

	    /// <summary>
	    /// Errors appear only after loading has finished: an offline device or any non-empty
	    /// ErrorMessage.
	    /// </summary>
	    public bool HasError => !this.isCapabilitiesLoading && (isDeviceOffline || !string.IsNullOrEmpty(ErrorMessage));

        public bool IsDeviceOffline
        {
			get => this.isDeviceOffline;
			set
			{
				if (SetProperty(ref this.isDeviceOffline, value))
				{
					OnPropertyChanged(nameof(HasError));
					OnPropertyChanged(nameof(IsRowEnabled));
				}
            }
        }

		internal EntityItemVM UnderlyingItem => entityItem;
		internal bool IsReconnectRefreshPending { get; set; }

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Sets the vehicle checkbox without copying true into the subtypes. Setting true leaves
		/// Bus, Car and the others as they are, while setting false still clears all five. Nothing
		/// happens if the value is unchanged.
		/// </summary>
		public void SetVehicleTriggerWithoutSubTypeCascade(bool value)
		{
			// Writes the field directly so the cascade in the IsVehicleTrigger setter does not
			// run.
			if (!SetProperty(ref this.isVehicleTrigger, value, nameof(IsVehicleTrigger)))
			{
				return;
			}

			if (value)
			{
				return;
			}

			isUpdatingVehicleSubTypes = true;
			try
			{
				IsBusTrigger = false;
				IsCarTrigger = false;
				IsBikeTrigger = false;
				IsTruckTrigger = false;
				IsOtherVehicleTrigger = false;
			}
			finally
			{
				isUpdatingVehicleSubTypes = false;
			}
		}

		public EntityItemACAPSnapshot CreateSnapshot()
		{
			// Reads the backing fields, so the copy reflects exactly what is stored, with no
			// cascades or notifications.
			return new EntityItemACAPSnapshot(
				isAoaEnabled,
				isHumanTrigger,
				isVehicleTrigger,
				isBusTrigger,
				isCarTrigger,
				isBikeTrigger,
				isTruckTrigger,
				isOtherVehicleTrigger,
				selectedActionType,
				recordingDuration,
				selectedAlarm);
		}

		public void RestoreSnapshot(in EntityItemACAPSnapshot snapshot)
		{
			isRestoringSnapshot = true;
			try
			{
				// AoaEnabled is restored first. With isRestoringSnapshot set, its off-to-on branch
				// no longer checks Human and Vehicle, so the trigger values below are the
				// snapshot's own.
				AoaEnabled = snapshot.AoaEnabled;
				IsHumanTrigger = snapshot.IsHumanTrigger;
				IsVehicleTrigger = snapshot.IsVehicleTrigger;
				IsBusTrigger = snapshot.IsBusTrigger;
				IsCarTrigger = snapshot.IsCarTrigger;
				IsBikeTrigger = snapshot.IsBikeTrigger;
				IsTruckTrigger = snapshot.IsTruckTrigger;
				IsOtherVehicleTrigger = snapshot.IsOtherVehicleTrigger;
				// The action type is restored before the alarm. Setting "No action" clears the
				// alarm, and the next line then puts back the snapshot's alarm.
				SelectedActionType = snapshot.SelectedActionType;
				SelectedAlarm = snapshot.SelectedAlarm;

				// The duration is written to the field once and announced under
				// RecordingDurationText. The three part properties are raised only if the duration
				// actually changed.
				if (SetProperty(ref recordingDuration, snapshot.RecordingDuration, nameof(RecordingDurationText)))
				{
					OnPropertyChanged(nameof(RecordingHours));
					OnPropertyChanged(nameof(RecordingMinutes));
					OnPropertyChanged(nameof(RecordingSeconds));
				}
			}
			finally
			{
				isRestoringSnapshot = false;
			}
		}

		/// <summary>
		/// Repeated calls return at once. Unsubscribing stops the wrapped EntityItemVM from calling
		/// into this object after disposal.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}

			if (disposing)
			{
				entityItem.PropertyChanged -= OnEntityItemPropertyChanged;
			}

			disposed = true;
		}

		protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Relays the wrapped entity's changes under this row's own property names. Events that
		/// arrive after disposal are ignored.
		/// </summary>
		private void OnEntityItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (disposed)
			{
				return;
			}

			if (e.PropertyName == nameof(EntityItemVM.IsOffline))
			{
				SetOfflineState(entityItem.IsOffline);
				return;
			}

			if (e.PropertyName == nameof(EntityItemVM.Icon))
			{
				OnPropertyChanged(nameof(Icon));
				return;
			}

			if (e.PropertyName == nameof(EntityItemVM.Name))
			{
				OnPropertyChanged(nameof(Name));
				return;
			}

			if (e.PropertyName == nameof(EntityItemVM.Model))
			{
				OnPropertyChanged(nameof(Model));
			}
		}

		/// <summary>
		/// Compares with the default equality comparer, and only on a real change stores the value
		/// and raises the named property. It returns whether it did so, and callers chain extra
		/// notifications on true.
		/// </summary>
		private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
			{
				return false;
			}

			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}

		private void UpdateVehicleTriggerFromSubTypes()
		{
			if (isUpdatingVehicleSubTypes)
			{
				return;
			}

			if (isRestoringSnapshot)
			{
				return;
			}

			// Keeps the vehicle checkbox consistent: checking only Car while Vehicle is off turns
			// Vehicle on, and clearing the last subtype turns it off. The field is set directly
			// because the IsVehicleTrigger setter would cascade true into all five subtypes.
			var anySubTypeSelected = IsBusTrigger || IsCarTrigger || IsBikeTrigger || IsTruckTrigger || IsOtherVehicleTrigger;
			if (!IsVehicleTrigger && anySubTypeSelected)
			{
				SetProperty(ref isVehicleTrigger, true, nameof(IsVehicleTrigger));
				return;
			}

			if (IsVehicleTrigger && !anySubTypeSelected)
			{
				SetProperty(ref isVehicleTrigger, false, nameof(IsVehicleTrigger));
			}
		}

		private void ApplyOfflineState(bool offline)
		{
			this.isDeviceOffline = offline;
			this.errorMessage = offline ? Resources.DeviceOffline : null;
		}

		/// <summary>
		/// Called for each IsOffline change event. The error message becomes the offline text when
		/// offline and null when online, replacing any other error. Only properties that actually
		/// changed are announced, plus HasError and IsRowEnabled.
		/// </summary>
		private void SetOfflineState(bool offline)
		{
			var offlineChanged = isDeviceOffline != offline;
			var expectedMessage = offline ? Resources.DeviceOffline : null;
			var messageChanged = !string.Equals(errorMessage, expectedMessage, StringComparison.Ordinal);
			if (!offlineChanged && !messageChanged)
			{
				return;
			}

			this.isDeviceOffline = offline;
			this.errorMessage = expectedMessage;

			if (offlineChanged)
			{
				OnPropertyChanged(nameof(IsDeviceOffline));
			}

			if (messageChanged)
			{
				OnPropertyChanged(nameof(ErrorMessage));
			}

			OnPropertyChanged(nameof(HasError));
			OnPropertyChanged(nameof(IsRowEnabled));
		}
    }
}
