/*
 * Builds the alarm and recording actions that are bound to a camera's analytics events; null
 * means the action could not be built. EventActionFactory implements it.
 */
using Genetec.Sdk.Actions.Alarm;
using Genetec.Sdk.Actions.Video;
using Genetec.Sdk.Entities;

namespace MultiDeviceConfiguration.UI.Services;

public interface IEventActionFactory
{
    TriggerAlarmAction? CreateTriggerAlarmAction(Alarm? selectedAlarm, Guid scheduleGuid);

    StartRecordingAction? CreateStartRecordingAction(Guid entityGuid, TimeSpan recordingDuration, Guid scheduleGuid);

    StopRecordingAction? CreateStopRecordingAction(Guid entityGuid, Guid scheduleGuid);
}
