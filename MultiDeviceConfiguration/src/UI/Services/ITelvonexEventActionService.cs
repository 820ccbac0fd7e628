/*
 * Reads and rewrites which action ("No action", "Alarm", "Recording", "Recording until off") a
 * camera runs when its analytics events fire. TelvonexEventActionService implements it.
 */
using Genetec.Sdk.Entities;

namespace MultiDeviceConfiguration.UI.Services;

public interface ITelvonexEventActionService
{
    Task<IReadOnlyList<Alarm>> GetAlarmsAsync();

    (string ActionType, Alarm? SelectedAlarm, TimeSpan RecordingDuration) GetActionConfiguration(Entity? entity);

    bool IsMotionRecordingEnabled(Entity? entity);

    Task ApplyActionAsync(Entity? underlyingEntity, string actionType, Alarm? selectedAlarm, TimeSpan recordingDuration);
}
