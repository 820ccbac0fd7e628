// Stand-in for the host SDK (Genetec.Sdk.Entities.CustomEvents and Genetec.Sdk.Events): custom
// events kept in memory and raised through the stand-in action manager. It is not the host's SDK.
using Genetec.Sdk.Entities.CustomEvents;

namespace Genetec.Sdk.Entities.CustomEvents
{
    public class CustomEvent
    {
        internal CustomEvent(int id, string name, EntityType entityType)
        {
            Id = id;
            Name = name;
            EntityType = entityType;
        }

        public int Id { get; }
        public string Name { get; }
        public EntityType EntityType { get; }
    }

    public interface ICustomEventBuilder
    {
        ICustomEventBuilder SetName(string name);
        ICustomEventBuilder SetEntityType(EntityType type);
        CustomEvent Build();
    }

    public class CustomEventService
    {
        private readonly List<CustomEvent> customEvents = new List<CustomEvent>();
        private int nextId = 1000;

        public IReadOnlyList<CustomEvent> CustomEvents
        {
            get { lock (customEvents) return customEvents.ToList(); }
        }

        public ICustomEventBuilder CreateCustomEventBuilder() => new Builder(this);

        public Task<IReadOnlyList<CustomEvent>> AddAsync(IEnumerable<CustomEvent> events)
        {
            lock (customEvents)
            {
                var added = events.ToList();
                customEvents.AddRange(added);
                return Task.FromResult<IReadOnlyList<CustomEvent>>(added);
            }
        }

        private sealed class Builder : ICustomEventBuilder
        {
            private readonly CustomEventService service;
            private string name = string.Empty;
            private EntityType entityType;

            public Builder(CustomEventService service) => this.service = service;
            public ICustomEventBuilder SetName(string value) { name = value; return this; }
            public ICustomEventBuilder SetEntityType(EntityType value) { entityType = value; return this; }
            public CustomEvent Build() => new CustomEvent(Interlocked.Increment(ref service.nextId), name, entityType);
        }
    }
}

namespace Genetec.Sdk
{
    public enum EventType { None, CustomEvent }

    public struct CustomEventId
    {
        public CustomEventId(int value) => Value = value;
        public int Value { get; }
    }
}

namespace Genetec.Sdk.Events
{
    public class Event
    {
        public Event(EventType type, Guid sourceGuid)
        {
            EventType = type;
            SourceGuid = sourceGuid;
        }

        public EventType EventType { get; }
        public Guid SourceGuid { get; }
    }

    public class CustomEventInstance : Event
    {
        public CustomEventInstance(Guid sourceGuid) : base(EventType.CustomEvent, sourceGuid) { }
        public CustomEventId Id { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
