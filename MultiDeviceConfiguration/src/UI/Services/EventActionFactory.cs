/*
 * Builds trigger-alarm, start-recording and stop-recording actions through the engine's action
 * manager, each aimed at an entity Guid under a schedule Guid. Every public method logs and
 * returns null on bad input or when the built action isn't the expected type, and callers treat
 * null as a failed build.
 */
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Actions.Alarm;
using Genetec.Sdk.Actions;
using Genetec.Sdk.Actions.Video;
using Genetec.Sdk.Entities;

namespace MultiDeviceConfiguration.UI.Services;

public class EventActionFactory : IEventActionFactory
{
    private readonly IEngine engine;

    public EventActionFactory(IEngine engine)
    {
        this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public TriggerAlarmAction? CreateTriggerAlarmAction(Alarm? selectedAlarm, Guid scheduleGuid)
    {
        if (selectedAlarm == null)
        {
            Log.Error("CreateTriggerAlarmAction called with null selectedAlarm.");
            return null;
        }

        // The alarm's own Guid is the action's target, which is why a null alarm is rejected
        // before building.
        return BuildAction<TriggerAlarmAction>(ActionType.TriggerAlarm, selectedAlarm.Guid, scheduleGuid);
    }

    public StartRecordingAction? CreateStartRecordingAction(
        Guid entityGuid,
        TimeSpan recordingDuration,
        Guid scheduleGuid)
    {
        if (entityGuid == Guid.Empty)
        {
            Log.Error("CreateStartRecordingAction called with empty entityGuid.");
            return null;
        }

        StartRecordingAction? startRecordingAction = BuildAction<StartRecordingAction>(
            ActionType.StartRecording,
            entityGuid,
            scheduleGuid);
        if (startRecordingAction == null) return null;

        // The action manager receives only the target and schedule, so the length is set on the
        // built action afterwards.
        startRecordingAction.RecordingLength = recordingDuration;
        return startRecordingAction;
    }

    public StopRecordingAction? CreateStopRecordingAction(Guid entityGuid, Guid scheduleGuid)
    {
        if (entityGuid == Guid.Empty)
        {
            Log.Error("CreateStopRecordingAction called with empty entityGuid.");
            return null;
        }

        return BuildAction<StopRecordingAction>(ActionType.StopRecording, entityGuid, scheduleGuid);
    }

    /// <summary>
    /// The as cast yields null both when nothing is built and when the result is another action
    /// type, and both cases are logged the same way.
    /// </summary>
    private TAction? BuildAction<TAction>(ActionType actionType, Guid entityGuid, Guid scheduleGuid)
        where TAction : class
    {
        TAction? action = engine.ActionManager.BuildAction(actionType, entityGuid, scheduleGuid) as TAction;
        if (action == null)
            Log.Error($"Failed to build {typeof(TAction).Name}.");
        return action;
    }
}
