// Stand-in for the host SDK (actions, event-to-action links, recording settings and a Telvonex
// unit's hardware configuration): plain objects the stand-in engine keeps in memory. It is not the
// host's SDK.
using Genetec.Sdk.Entities.Video;

namespace Genetec.Sdk.Actions
{
    public enum ActionType { TriggerAlarm, StartRecording, StopRecording }

    public abstract class Action
    {
        protected Action(ActionType type, Guid recipient, Guid schedule)
        {
            Type = type;
            Recipient = recipient;
            Schedule = schedule;
        }

        public ActionType Type { get; }
        public Guid Recipient { get; }
        public Guid Schedule { get; }
    }
}

namespace Genetec.Sdk.Actions.Alarm
{
    public class TriggerAlarmAction : Action
    {
        public TriggerAlarmAction(Guid alarm, Guid schedule) : base(ActionType.TriggerAlarm, alarm, schedule) { }
    }
}

namespace Genetec.Sdk.Actions.Video
{
    public class StartRecordingAction : Action
    {
        public StartRecordingAction(Guid camera, Guid schedule) : base(ActionType.StartRecording, camera, schedule) { }
        public TimeSpan RecordingLength { get; set; }
    }

    public class StopRecordingAction : Action
    {
        public StopRecordingAction(Guid camera, Guid schedule) : base(ActionType.StopRecording, camera, schedule) { }
    }
}

namespace Genetec.Sdk.Entities.Collections
{
    /// <summary>What an entity does when one of its events fires.</summary>
    public class EventToAction
    {
        public EventToAction(EventType eventType, Actions.Action action, int? customEventId)
        {
            EventType = eventType;
            Action = action;
            CustomEventId = customEventId;
        }

        public EventType EventType { get; }
        public Actions.Action Action { get; }
        public int? CustomEventId { get; }
    }

    public class EventToActionCollection : IEnumerable<EventToAction>
    {
        private readonly List<EventToAction> links = new List<EventToAction>();

        public void Add(EventType eventType, Actions.Action action, int customEventId)
        {
            lock (links) links.Add(new EventToAction(eventType, action ?? throw new ArgumentNullException(nameof(action)), customEventId));
        }

        public bool Remove(EventToAction link)
        {
            lock (links) return links.Remove(link);
        }

        public IEnumerator<EventToAction> GetEnumerator()
        {
            lock (links) return links.ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Genetec.Sdk.Entities.Video
{
    public enum RecordingMode { Continuous, MotionSearch }

    public class ScheduledRecordingMode
    {
        public ScheduledRecordingMode(Guid schedule, RecordingMode mode)
        {
            Schedule = schedule;
            Mode = mode;
        }

        public Guid Schedule { get; }
        public RecordingMode Mode { get; }
    }

    public class RecordingConfiguration
    {
        public List<ScheduledRecordingMode> ScheduledRecordingModes { get; } = new List<ScheduledRecordingMode>();
    }

    /// <summary>The settings a unit's driver keeps for its own kind of device.</summary>
    public abstract class HardwareConfiguration
    {
    }
}

namespace Genetec.Sdk.Entities.Video.HardwareSpecific.Telvonex
{
    public class TelvonexEvent
    {
        public string Name { get; set; }
        public bool IsEnabled { get; set; }

        /// <summary>The name of its custom events, without " On" or " Off", as the driver reads it from the camera.</summary>
        internal string CustomEventName { get; set; }
    }

    public class TelvonexApplication
    {
        public string Name { get; set; }
        public List<TelvonexEvent> Events { get; } = new List<TelvonexEvent>();
    }

    /// <summary>The applications a Telvonex unit runs, their events, and the events the unit is subscribed to.</summary>
    public class TelvonexUnitConfiguration : HardwareConfiguration
    {
        public List<TelvonexApplication> Applications { get; } = new List<TelvonexApplication>();
        public List<string> SubscribedEvents { get; } = new List<string>();

        public List<TelvonexApplication> GetApplicationsWithEvents() => Applications.Where(a => a.Events.Count > 0).ToList();

        public void UpdateSubscribedEvents(IEnumerable<TelvonexApplication> applications)
        {
            SubscribedEvents.Clear();
            SubscribedEvents.AddRange(applications.SelectMany(a => a.Events).Where(e => e.IsEnabled).Select(e => e.Name));
        }
    }
}
