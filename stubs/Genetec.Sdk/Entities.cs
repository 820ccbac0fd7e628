// Stand-in for the host SDK (Genetec.Sdk.Entities): entities as plain in-memory objects of the
// stand-in engine, with the members the plug-ins read and write. It is not the host's SDK.
using Genetec.Sdk.Entities.CustomEvents;

namespace Genetec.Sdk.Entities
{
    public class Entity
    {
        internal readonly List<Guid> children = new List<Guid>();
        internal readonly List<Guid> parents = new List<Guid>();

        protected Entity(IEngine engine, Guid guid, string name, EntityType type)
        {
            Engine = engine;
            Guid = guid;
            Name = name;
            EntityType = type;
        }

        internal static Entity Create(IEngine engine, EntityType type, Guid guid, string name)
        {
            switch (type)
            {
                case EntityType.Camera: return new Camera(engine, guid, name);
                case EntityType.VideoUnit: return new VideoUnit(engine, guid, name);
                case EntityType.Role: return new Role(engine, guid, name);
                case EntityType.Area: return new Area(engine, guid, name);
                case EntityType.User: return new User(engine, guid, name);
                case EntityType.Alarm: return new Alarm(engine, guid, name);
                case EntityType.Cardholder: return new Cardholder(engine, guid, name);
                case EntityType.Credential: return new Credential(engine, guid, name);
                case EntityType.Partition: return new Partition(engine, guid, name);
                case EntityType.Server: return new Server(engine, guid, name);
                default: return new Entity(engine, guid, name, type);
            }
        }

        protected IEngine Engine { get; }
        public Guid Guid { get; }
        public string Name { get; set; }
        public string Description { get; set; } = string.Empty;
        public EntityType EntityType { get; }
        public int? LogicalId { get; set; }
        public bool IsOnline { get; set; } = true;
        public State RunningState { get; set; } = State.Running;
        public IReadOnlyList<Guid> HierarchicalChildren => children;
        public IReadOnlyList<Guid> HierarchicalParents => parents;
        public Collections.EventToActionCollection EventToActions { get; } = new Collections.EventToActionCollection();

        /// <summary>Places a child under this entity in the area tree.</summary>
        public void AddChild(Entity child)
        {
            if (!children.Contains(child.Guid)) children.Add(child.Guid);
            if (!child.parents.Contains(Guid)) child.parents.Add(Guid);
        }

        /// <summary>No icons ship with the stand-in: every entity has a blank one.</summary>
        public System.Windows.Media.ImageSource GetIcon(bool small = false) => null;

        public override string ToString() => Name;
    }

    public class Camera : Entity
    {
        public Camera(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.Camera) { }
        public Guid Unit { get; set; }
        public Guid OwnerRole { get; set; }
        public bool UseCustomRecordingSettings { get; set; }
        public Video.RecordingConfiguration RecordingConfiguration { get; } = new Video.RecordingConfiguration();
        public List<MetadataStream> MetadataStreams { get; } = new List<MetadataStream>();
    }

    /// <summary>A metadata stream that a camera sends, of one media type.</summary>
    public class MetadataStream
    {
        public MetadataStream(Guid mediaType) => MediaType = mediaType;
        public Guid MediaType { get; }
    }

    public class VideoUnit : Entity
    {
        public VideoUnit(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.VideoUnit) { }
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;
        public string IPAddress { get; set; } = "127.0.0.1";
        public int CommandPort { get; set; } = 80;
        public bool SecureConnection { get; set; } = true;
        public int SecureCommandPort { get; set; } = 443;
        public List<Guid> Cameras { get; } = new List<Guid>();
        public Video.HardwareConfiguration HardwareConfiguration { get; set; }
    }

    public class Role : Entity
    {
        private string specificConfiguration = string.Empty;

        public Role(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.Role) { }
        public RoleType Type { get; set; } = RoleType.ServerPlugin;
        public Guid SubType { get; set; }
        public List<Guid> RoleServers { get; } = new List<Guid>();
        public RestrictedConfiguration RestrictedConfiguration { get; } = new RestrictedConfiguration();

        /// <summary>Saving it tells every listener that the role changed, as the directory does.</summary>
        public string SpecificConfiguration
        {
            get => specificConfiguration;
            set
            {
                specificConfiguration = value;
                if (Engine is Engine engine && engine.GetEntity(Guid) == this) engine.Invalidate(this);
            }
        }
    }

    public class ArchiverRole : Role
    {
        public ArchiverRole(IEngine engine, Guid guid, string name) : base(engine, guid, name) => Type = RoleType.Archiver;
        public Video.RecordingConfiguration RecordingConfiguration { get; } = new Video.RecordingConfiguration();
    }

    /// <summary>Private values of a role, kept in memory by key; the store keeps its own copy of each value.</summary>
    public class RestrictedConfiguration
    {
        private readonly Dictionary<string, System.Security.SecureString> values = new Dictionary<string, System.Security.SecureString>();

        public bool TryGetPrivateValue(string key, out System.Security.SecureString value)
        {
            lock (values) return values.TryGetValue(key, out value);
        }

        public void SetPrivateValue(string key, System.Security.SecureString value)
        {
            lock (values) values[key] = value?.Copy();
        }
    }

    public class Area : Entity
    {
        public Area(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.Area) { }
    }

    public class User : Entity
    {
        public User(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.User) { }
        public bool IsAdministrator { get; set; }
    }

    public class Alarm : Entity
    {
        public Alarm(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.Alarm) { }
    }

    public class Cardholder : Entity
    {
        public Cardholder(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.Cardholder) { }
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string EmailAddress { get; set; } = string.Empty;
        public CredentialCollection Credentials { get; } = new CredentialCollection();
        public List<Guid> Partitions { get; } = new List<Guid>();
        public AccessControl.CardholderAccessStatus AccessStatus { get; } = new AccessControl.CardholderAccessStatus();
        public void InsertIntoPartition(Guid partition)
        {
            if (!Partitions.Contains(partition)) Partitions.Add(partition);
        }
    }

    public class CredentialCollection : List<Guid>
    {
        public void Add(Credential credential) => Add(credential.Guid);
    }

    public class Credential : Entity
    {
        public Credential(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.Credential) { }
        public Genetec.Sdk.Credentials.CredentialFormat Format { get; set; }
        public Guid BadgeTemplate { get; set; }
    }

    public class Partition : Entity
    {
        public Partition(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.Partition) { }
        public List<Guid> Users { get; } = new List<Guid>();
        public void AddUserAccess(Guid user)
        {
            if (!Users.Contains(user)) Users.Add(user);
        }
    }

    public class Server : Entity
    {
        public Server(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.Server) { }
        public bool IsMainServer { get; set; }
        /// <summary>
        /// A server reports its real version, whereas here Version defaults to an empty Version
        /// (0.0) unless a caller sets it.
        /// </summary>
        public Version Version { get; set; } = new Version();
    }

    /// <summary>The system's licence as the directory reports it; only its identity is kept here.</summary>
    public class License
    {
        public string SystemId { get; set; } = Guid.NewGuid().ToString("N");
    }

    public class SystemConfiguration : Entity
    {
        public SystemConfiguration(IEngine engine, Guid guid, string name) : base(engine, guid, name, EntityType.SystemConfiguration) { }
        public static Guid SystemConfigurationGuid => SdkGuids.SystemConfiguration;
        public License License { get; } = new License();
        public CustomEventService CustomEventService { get; } = new CustomEventService();
    }
}
