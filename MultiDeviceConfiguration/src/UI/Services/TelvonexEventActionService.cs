/*
 * Reads and rewrites the event-to-action links on a camera entity that tie the analytics On and
 * Off custom events to alarm or recording actions. Both events are looked up by name, ignoring
 * case, in the system configuration entity. GetActionConfiguration turns existing links into one
 * of four action type strings plus an alarm and a duration; ApplyActionAsync takes the same
 * strings, builds new actions through the event action factory, removes the previously managed
 * links and adds the new ones. It also lists the system's alarms and checks whether a camera's
 * effective recording schedule uses motion search.
 */
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Actions.Alarm;
using Genetec.Sdk.Actions.Video;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Entities.Collections;
using Genetec.Sdk.Entities.Video;
using Genetec.Sdk.Workflows;
using System.Collections.Generic;
using System.Linq;
using MultiDeviceConfiguration.UI.Models;
using SDKHelper;

namespace MultiDeviceConfiguration.UI.Services;

public class TelvonexEventActionService : ITelvonexEventActionService
{
    private const string TelvonexAccScenarioOnEventName = "TELVONEX Object Analytics: Object Analytics: GenetecEvent On";
    private const string TelvonexAccScenarioOffEventName = "TELVONEX Object Analytics: Object Analytics: GenetecEvent Off";
    /// <summary>
    /// Reported for configurations with no stored length, including Recording until off, whose real
    /// stored length is InfiniteRecordingDuration.
    /// </summary>
    private static readonly TimeSpan DefaultRecordingDuration = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Start-recording length used when recording runs until the Off event's stop action ends it.
    /// </summary>
    private static readonly TimeSpan InfiniteRecordingDuration = TimeSpan.MaxValue;
    private readonly IEngine engine;

    private readonly IEventActionFactory eventActionFactory;

    public TelvonexEventActionService(IEngine engine, IEventActionFactory eventActionFactory)
    {
        this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
        this.eventActionFactory = eventActionFactory ?? throw new ArgumentNullException(nameof(eventActionFactory));
    }

    /// <summary>
    /// Prefetches all alarm entities, then resolves each Guid; ids that don't resolve to an Alarm
    /// are skipped, and a null prefetch result gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<Alarm>> GetAlarmsAsync()
    {
        List<Alarm> alarms = new List<Alarm>();

        ReportManager reportManager = engine.ReportManager;
        EntityTypeCollection entityTypes = new EntityTypeCollection();
        entityTypes.Add(EntityType.Alarm);

        List<Guid> preFetchEntitiesAsync = await reportManager.PreFetchEntitiesAsync(entityTypes);

        if (preFetchEntitiesAsync == null) return alarms;

        foreach (var guid in preFetchEntitiesAsync)
            if (engine.GetEntity(guid) is Alarm entity)
                alarms.Add(entity);

        return alarms;
    }

    /// <summary>
    /// The first On-event link in collection order that resolves decides the result: Alarm,
    /// Recording until off or Recording, else No action. Other action types bound to the On event
    /// are passed over.
    /// </summary>
    public (string ActionType, Alarm? SelectedAlarm, TimeSpan RecordingDuration) GetActionConfiguration(
        Entity? entity)
    {
        if (entity == null) return GetDefaultActionConfiguration();

        SystemConfiguration? systemConfiguration = GetSystemConfiguration();
        CustomEvent? customEvent = GetCustomEvent(systemConfiguration, TelvonexAccScenarioOnEventName);
        if (customEvent == null) return GetDefaultActionConfiguration();

        foreach (EventToAction? eventToAction in entity.EventToActions)
            if (eventToAction.EventType == EventType.CustomEvent &&
                eventToAction.CustomEventId == customEvent.Id)
            {
                if (eventToAction.Action is TriggerAlarmAction triggerAlarmAction)
                {
                    // An alarm link whose recipient doesn't resolve to an Alarm is skipped so a
                    // later link can still match.
                    if (engine.GetEntity(triggerAlarmAction.Recipient) is not Alarm selectedAlarm) continue;

                    return ("Alarm", selectedAlarm, DefaultRecordingDuration);
                }

                if (eventToAction.Action is StartRecordingAction startRecordingAction)
                {
                    CustomEvent? offEvent = GetCustomEvent(systemConfiguration, TelvonexAccScenarioOffEventName);
                    // A start on On plus a stop on Off is the pairing CreateActionBindings writes
                    // for Recording until off, so the default duration is reported instead of the
                    // stored infinite length.
                    if (offEvent != null && HasStopRecordingAction(entity, offEvent.Id))
                        return ("Recording until off", null, DefaultRecordingDuration);

                    // Otherwise the stored length is returned as is, e.g. a 30-second start action
                    // reports 30 seconds.
                    return ("Recording", null, startRecordingAction.RecordingLength);
                }
            }

        return GetDefaultActionConfiguration();
    }

    public bool IsMotionRecordingEnabled(Entity? entity)
    {
        // Re-fetches by Guid so only cameras qualify; any other entity returns false.
        if (entity == null || engine.GetEntity(entity.Guid) is not Camera camera) return false;

        IReadOnlyCollection<ScheduledRecordingMode>? scheduledRecordingModes =
            GetEffectiveScheduledRecordingModes(camera);
        return scheduledRecordingModes != null &&
               scheduledRecordingModes.Any(scheduledRecordingMode =>
                   scheduledRecordingMode.Mode == RecordingMode.MotionSearch);
    }

    /// <summary>
    /// Throws on a null entity; logs and changes nothing when the On event is missing.
    /// </summary>
    public async Task ApplyActionAsync(
        Entity? underlyingEntity,
        string actionType,
        Alarm? selectedAlarm,
        TimeSpan recordingDuration)
    {
        if (underlyingEntity == null) throw new ArgumentNullException(nameof(underlyingEntity));

        SystemConfiguration? systemConfiguration = GetSystemConfiguration();
        CustomEvent? customEvent = GetCustomEvent(systemConfiguration, TelvonexAccScenarioOnEventName);
        if (customEvent == null)
        {
            Log.Error("Custom event 'TELVONEX Object Analytics: Object Analytics: GenetecEvent On' not found, cannot wire action.");
            return;
        }

        CustomEvent? offEvent = GetCustomEvent(systemConfiguration, TelvonexAccScenarioOffEventName);
        IReadOnlyList<EventActionBinding>? actionBindings = CreateActionBindings(
            underlyingEntity.Guid,
            actionType,
            selectedAlarm,
            recordingDuration,
            SdkGuids.AlwaysSchedule,
            customEvent.Id,
            offEvent?.Id);
        // Bindings are built before anything is removed, so a failed build leaves the entity's
        // links untouched. No action yields an empty list, which only clears the managed links.
        if (actionBindings == null)
            return;

        // Removing first keeps a repeated apply from stacking duplicate links on the same events.
        RemoveExistingActions(underlyingEntity, customEvent.Id, offEvent?.Id);
        ApplyBindings(underlyingEntity, actionBindings);
    }

    private static (string ActionType, Alarm? SelectedAlarm, TimeSpan RecordingDuration) GetDefaultActionConfiguration()
    {
        return ("No action", null, DefaultRecordingDuration);
    }

    /// <summary>
    /// Only these kinds count as managed; other actions on the On or Off events survive
    /// RemoveExistingActions.
    /// </summary>
    private static bool IsManagedAction(Genetec.Sdk.Actions.Action? action)
    {
        return action is TriggerAlarmAction or StartRecordingAction or StopRecordingAction;
    }

    /// <summary>
    /// Returns null on any failure or unknown action type, an empty list for No action, and
    /// otherwise one binding per event, all under the schedule passed in.
    /// </summary>
    private IReadOnlyList<EventActionBinding>? CreateActionBindings(
        Guid entityGuid,
        string actionType,
        Alarm? selectedAlarm,
        TimeSpan recordingDuration,
        Guid scheduleGuid,
        int onEventId,
        int? offEventId)
    {
        if (string.Equals(actionType, "No action", StringComparison.Ordinal))
            return Array.Empty<EventActionBinding>();

        if (string.Equals(actionType, "Alarm", StringComparison.Ordinal))
        {
            TriggerAlarmAction? triggerAlarmAction =
                eventActionFactory.CreateTriggerAlarmAction(selectedAlarm, scheduleGuid);
            if (triggerAlarmAction == null) return null;

            return new List<EventActionBinding> { new(onEventId, triggerAlarmAction) };
        }

        if (string.Equals(actionType, "Recording", StringComparison.Ordinal))
        {
            StartRecordingAction? startRecordingAction =
                eventActionFactory.CreateStartRecordingAction(entityGuid, recordingDuration, scheduleGuid);
            if (startRecordingAction == null) return null;

            return new List<EventActionBinding> { new(onEventId, startRecordingAction) };
        }

        if (string.Equals(actionType, "Recording until off", StringComparison.Ordinal))
        {
            // The stop action must be bound to the Off event, so this type can't be wired without
            // it.
            if (offEventId == null)
            {
                Log.Error("Custom event 'TelvonexAccScenario Off' not found, cannot wire StopRecordingAction.");
                return null;
            }

            StartRecordingAction? startRecordingAction = eventActionFactory.CreateStartRecordingAction(
                entityGuid, InfiniteRecordingDuration, scheduleGuid);
            StopRecordingAction? stopRecordingAction =
                eventActionFactory.CreateStopRecordingAction(entityGuid, scheduleGuid);
            if (startRecordingAction == null || stopRecordingAction == null) return null;

            return new List<EventActionBinding>
            {
                new(onEventId, startRecordingAction),
                new EventActionBinding(offEventId.Value, stopRecordingAction)
            };
        }

        Log.Error($"Unsupported action type '{actionType}'.");
        return null;
    }


    /// <summary>
    /// Casts each action back to the SDK Action type; the bindings come from CreateActionBindings,
    /// whose actions are all built by the factory.
    /// </summary>
    private void ApplyBindings(Entity underlyingEntity, IReadOnlyList<EventActionBinding> actionBindings)
    {
        foreach (EventActionBinding actionBinding in actionBindings)
            underlyingEntity.EventToActions.Add(
                EventType.CustomEvent,
                actionBinding.EventAction as Genetec.Sdk.Actions.Action,
                actionBinding.EventId);
    }

    private IReadOnlyCollection<ScheduledRecordingMode>? GetEffectiveScheduledRecordingModes(Camera camera)
    {
        // Cameras with custom settings use their own modes; otherwise the owning archiver role's
        // modes apply, and any other owner gives null.
        if (camera.UseCustomRecordingSettings) return camera.RecordingConfiguration?.ScheduledRecordingModes;

        if (engine.GetEntity(camera.OwnerRole) is ArchiverRole archiverRole)
            return archiverRole.RecordingConfiguration?.ScheduledRecordingModes;

        return null;
    }

    private bool HasStopRecordingAction(Entity entity, int customEventId)
    {
        return entity.EventToActions.Any(eventToAction =>
            eventToAction.EventType == EventType.CustomEvent && eventToAction.CustomEventId == customEventId &&
            eventToAction.Action is StopRecordingAction);
    }

    private void RemoveExistingActions(Entity entity, int onEventId, int? offEventId)
    {
        EventToActionCollection eventToActions = entity.EventToActions;
        HashSet<int> eventIdsToRemove = new HashSet<int> { onEventId };
        if (offEventId != null)
            eventIdsToRemove.Add(offEventId.Value);

        // Matches are copied with ToList before removal, since removing from the collection while
        // enumerating it would break the loop. Only custom-event links on the On or Off id with a
        // managed action are removed.
        foreach (EventToAction eventToAction in eventToActions.Where(eventToAction =>
                     eventToAction.EventType == EventType.CustomEvent &&
                     eventIdsToRemove.Contains(eventToAction.CustomEventId.Value)
                     && IsManagedAction(eventToAction.Action)).ToList())
            eventToActions.Remove(eventToAction);
    }

    private CustomEvent? GetCustomEvent(SystemConfiguration? systemConfiguration, string eventName)
    {
        if (systemConfiguration == null) return null;
        // Takes the first case-insensitive name match if several events share the name.
        return systemConfiguration.CustomEventService.CustomEvents.FirstOrDefault(customEvent =>
            customEvent.Name.Equals(eventName, StringComparison.OrdinalIgnoreCase));
    }

    private SystemConfiguration? GetSystemConfiguration()
    {
        return engine.GetEntity(SystemConfiguration.SystemConfigurationGuid) as SystemConfiguration;
    }
}

/// <summary>
/// Pairs a custom event id with the action to run when it fires; a null action is rejected at
/// construction.
/// </summary>
public sealed class EventActionBinding
{
    public EventActionBinding(int eventId, object eventAction)
    {
        EventId = eventId;
        EventAction = eventAction ?? throw new ArgumentNullException(nameof(eventAction));
    }

    public int EventId { get; }

    public object EventAction { get; }
}
