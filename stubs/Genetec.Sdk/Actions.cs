// Stand-in for the host SDK (Genetec.Sdk actions and events): the action manager builds actions and
// records what it is asked to raise, send or reconnect, since no server carries them out here. It
// is not the host's SDK.
using Genetec.Sdk.Entities;
using Genetec.Sdk.Events;

namespace Genetec.Sdk
{
    public class ActionManager
    {
        private readonly Engine engine;

        internal ActionManager(Engine engine) => this.engine = engine;

        /// <summary>Everything raised or sent through this manager, in order.</summary>
        public List<object> Sent { get; } = new List<object>();

        public Event BuildEvent(EventType type, Guid sourceGuid)
            => type == EventType.CustomEvent ? new CustomEventInstance(sourceGuid) : new Event(type, sourceGuid);

        public Actions.Action BuildAction(Actions.ActionType type, Guid recipient, Guid schedule)
        {
            switch (type)
            {
                case Actions.ActionType.TriggerAlarm: return new Actions.Alarm.TriggerAlarmAction(recipient, schedule);
                case Actions.ActionType.StartRecording: return new Actions.Video.StartRecordingAction(recipient, schedule);
                case Actions.ActionType.StopRecording: return new Actions.Video.StopRecordingAction(recipient, schedule);
                default: throw new NotSupportedException(type.ToString());
            }
        }

        public void RaiseEvent(Event raised)
        {
            lock (Sent) Sent.Add(raised);
        }

        /// <summary>No mail server here: the mail is recorded with the rest.</summary>
        public void SendEmail(Genetec.Sdk.Entities.Utilities.Email email)
        {
            lock (Sent) Sent.Add(email);
        }

        /// <summary>The unit drops offline and comes back, read again by its driver, each change told to listeners.</summary>
        public void ReconnectVideoUnit(Guid unitGuid)
        {
            lock (Sent) Sent.Add(unitGuid);
            if (!(engine.GetEntity(unitGuid) is VideoUnit unit)) return;
            Task.Run(async () =>
            {
                unit.IsOnline = false;
                engine.Invalidate(unit);
                await Task.Delay(200).ConfigureAwait(false);
                await Entities.Video.HardwareSpecific.Telvonex.TelvonexDriver.ConnectAsync(engine, unit).ConfigureAwait(false);
                unit.IsOnline = true;
                engine.Invalidate(unit);
            });
        }
    }
}
