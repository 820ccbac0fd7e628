// Stand-in for the host SDK (Genetec.Sdk): an in-memory directory of entities with the engine,
// its managers and events that the plug-ins call. It is not the host's SDK.
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using Genetec.Sdk.WeakEventManagers;
using Genetec.Sdk.Workflows;

namespace Genetec.Sdk
{
    public enum EntityType
    {
        None, Alarm, Area, BadgeTemplate, CamcorderType, Camera, Cardholder, Credential, CustomEntity, DomeCamera,
        Door, MediaRouter, Output, Partition, RecordingServer, Role, RootArea, RootSource, Server, ServerSource,
        SpeakerGroup, SystemConfiguration, User, VideoUnit
    }

    public enum RoleType : byte { None, Archiver, ServerPlugin, MediaRouter }

    public enum State { NotRunning, Running, Warning }

    public enum ApplicationType { None, ConfigurationTool, ExpertClient, Monitoring, MonitoringSwitchboard, Service }

    public static class SdkGuids
    {
        public static readonly Guid SystemConfiguration = new Guid("00000000-0000-0000-0000-000000000007");
        public static readonly Guid AlwaysSchedule = new Guid("00000000-0000-0000-0000-000000000006");
    }

    public class EntityTypeCollection : List<EntityType>
    {
        private readonly Dictionary<EntityType, byte[]> subTypes = new Dictionary<EntityType, byte[]>();

        public void Add(EntityType type, IEnumerable<byte> subTypeFilter)
        {
            Add(type);
            subTypes[type] = subTypeFilter.ToArray();
        }

        internal bool Matches(Entity entity)
        {
            if (Count == 0) return true;
            if (!Contains(entity.EntityType)) return false;
            return !subTypes.TryGetValue(entity.EntityType, out var filter) || !(entity is Role role) || filter.Contains((byte)role.Type);
        }
    }

    public class EntityUpdateInfo
    {
        public EntityUpdateInfo(Guid entityGuid, EntityType entityType)
        {
            EntityGuid = entityGuid;
            EntityType = entityType;
        }

        public Guid EntityGuid { get; }
        public EntityType EntityType { get; }
    }

    public class EntitiesEventArgs : EventArgs
    {
        public EntitiesEventArgs(IEnumerable<EntityUpdateInfo> entities) => Entities = entities.ToList();
        public IReadOnlyList<EntityUpdateInfo> Entities { get; }
    }

    public class EntitiesAddedEventArgs : EntitiesEventArgs
    {
        public EntitiesAddedEventArgs(IEnumerable<EntityUpdateInfo> entities) : base(entities) { }
    }

    public class EntitiesRemovedEventArgs : EntitiesEventArgs
    {
        public EntitiesRemovedEventArgs(IEnumerable<EntityUpdateInfo> entities) : base(entities) { }
    }

    public class EntitiesInvalidatedEventArgs : EntitiesEventArgs
    {
        public EntitiesInvalidatedEventArgs(IEnumerable<EntityUpdateInfo> entities, bool isLocalUpdate) : base(entities) => IsLocalUpdate = isLocalUpdate;
        public bool IsLocalUpdate { get; }
    }

    public class LoggedOnEventArgs : EventArgs
    {
        public LoggedOnEventArgs(string serverName, Guid userGuid)
        {
            ServerName = serverName;
            UserGuid = userGuid;
        }

        public string ServerName { get; }
        public Guid UserGuid { get; }
    }

    public class LoggedOffEventArgs : EventArgs
    {
    }

    public interface IEngine
    {
        event EventHandler<LoggedOnEventArgs> LoggedOn;
        event EventHandler<LoggedOffEventArgs> LoggedOff;
        event EventHandler<EntitiesAddedEventArgs> EntitiesAdded;
        event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved;
        event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;

        bool IsConnected { get; }
        User LoggedUser { get; }
        ReportManager ReportManager { get; }
        ActionManager ActionManager { get; }
        RequestManager RequestManager { get; }
        EntityManager EntityManager { get; }
        SecurityManager SecurityManager { get; }
        TransactionManager TransactionManager { get; }
        Entity GetEntity(Guid guid);
        List<Entity> GetEntities(EntityType type);
        Entity CreateEntity(string name, EntityType type);
        void DeleteEntity(Guid guid);
    }

    /// <summary>
    /// The engine of a session: entities live in memory for as long as the engine does. The host
    /// runner and tests fill it with CreateEntity and log it on with LogOn.
    /// </summary>
    public class Engine : IEngine, INotifyLoggedOff, INotifyEntityInvalidated, IDisposable
    {
        private readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();

        public Engine()
        {
            ReportManager = new ReportManager(this);
            ActionManager = new ActionManager(this);
            RequestManager = new RequestManager(this);
            LoginManager = new LoginManager(this);
            EntityManager = new EntityManager(this);
            SecurityManager = new SecurityManager(this);
            Add(new SystemConfiguration(this, SdkGuids.SystemConfiguration, "System"));
        }

        public event EventHandler<LoggedOnEventArgs> LoggedOn;
        public event EventHandler<LoggedOffEventArgs> LoggedOff;
        public event EventHandler<EntitiesAddedEventArgs> EntitiesAdded;
        public event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved;
        public event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;

        public bool IsConnected { get; private set; }
        public User LoggedUser { get; private set; }
        public ReportManager ReportManager { get; }
        public ActionManager ActionManager { get; }
        public RequestManager RequestManager { get; }
        public LoginManager LoginManager { get; }
        public EntityManager EntityManager { get; }
        public SecurityManager SecurityManager { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>
        /// LogOn checks no password and reaches no server: the server name only travels in the
        /// LoggedOn arguments, and each call adds a new User entity, not an administrator, and
        /// makes it the logged user.
        /// </summary>
        public void LogOn(string server, string userName)
        {
            LoggedUser = (User)CreateEntity(userName, EntityType.User);
            IsConnected = true;
            LoggedOn?.Invoke(this, new LoggedOnEventArgs(server, LoggedUser.Guid));
        }

        public void LogOff()
        {
            IsConnected = false;
            LoggedOff?.Invoke(this, new LoggedOffEventArgs());
        }

        public Entity GetEntity(Guid guid)
        {
            lock (entities)
            {
                return entities.TryGetValue(guid, out var entity) ? entity : null;
            }
        }

        public T GetEntity<T>(Guid guid) where T : Entity => GetEntity(guid) as T;

        public List<Entity> GetEntities(EntityType type)
        {
            lock (entities)
            {
                return entities.Values.Where(e => e.EntityType == type).ToList();
            }
        }

        internal List<Entity> AllEntities()
        {
            lock (entities)
            {
                return entities.Values.ToList();
            }
        }

        public Entity CreateEntity(string name, EntityType type) => Add(Entity.Create(this, type, Guid.NewGuid(), name));

        public T Add<T>(T entity) where T : Entity
        {
            lock (entities)
            {
                entities[entity.Guid] = entity;
            }
            EntitiesAdded?.Invoke(this, new EntitiesAddedEventArgs(new[] { new EntityUpdateInfo(entity.Guid, entity.EntityType) }));
            return entity;
        }

        public void DeleteEntity(Guid guid)
        {
            Entity removed;
            lock (entities)
            {
                if (!entities.TryGetValue(guid, out removed)) return;
                entities.Remove(guid);
            }
            EntitiesRemoved?.Invoke(this, new EntitiesRemovedEventArgs(new[] { new EntityUpdateInfo(guid, removed.EntityType) }));
        }

        /// <summary>Tells every listener that an entity changed, as the directory does after an edit.</summary>
        public void Invalidate(Entity entity, bool isLocalUpdate = false)
        {
            EntitiesInvalidated?.Invoke(this, new EntitiesInvalidatedEventArgs(new[] { new EntityUpdateInfo(entity.Guid, entity.EntityType) }, isLocalUpdate));
        }

        public void Dispose() => LogOff();
    }

    public class LoginManager
    {
        private readonly Engine engine;
        internal LoginManager(Engine engine) => this.engine = engine;
        public bool IsConnected => engine.IsConnected;
        public Guid LoggedUserGuid => engine.IsConnected ? engine.LoggedUser.Guid : Guid.Empty;
    }

    public class EntityManager
    {
        private readonly Engine engine;
        internal EntityManager(Engine engine) => this.engine = engine;
        public Entity GetEntity(Guid guid) => engine.GetEntity(guid);
    }

    public class SdkException : Exception
    {
        public SdkException(string message) : base(message) { }
        public SdkException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class SecurityManager
    {
        private readonly Engine engine;
        internal SecurityManager(Engine engine) => this.engine = engine;

        /// <summary>Administrators reach every partition, other users those that list them; otherwise a SecurityException.</summary>
        public bool IsAccessLevelsOnLoggedUserSufficient(Guid partitionGuid)
        {
            var user = engine.LoggedUser;
            if (user != null && (user.IsAdministrator || !(engine.GetEntity(partitionGuid) is Partition partition) || partition.Users.Contains(user.Guid))) return true;
            throw new System.Security.SecurityException("The logged user has no access to " + partitionGuid);
        }
    }

    /// <summary>Entity edits are applied as they are made; a transaction only groups them, one open at a time.</summary>
    public class TransactionManager
    {
        public bool IsTransactionActive { get; private set; }

        public void CreateTransaction()
        {
            if (IsTransactionActive) throw new InvalidOperationException("A transaction is already open.");
            IsTransactionActive = true;
        }

        public void CommitTransaction()
        {
            if (!IsTransactionActive) throw new InvalidOperationException("No transaction is open.");
            IsTransactionActive = false;
        }

        /// <summary>Closes the open transaction; the edits made in it were already applied, as this stand-in applies them at once.</summary>
        public void RollbackTransaction()
        {
            if (!IsTransactionActive) throw new InvalidOperationException("No transaction is open.");
            IsTransactionActive = false;
        }

        public void ExecuteTransaction(Action action)
        {
            CreateTransaction();
            try { action(); }
            finally { IsTransactionActive = false; }
        }
    }
}

namespace Genetec.Sdk.WeakEventManagers
{
    public interface INotifyLoggedOff
    {
        event EventHandler<LoggedOffEventArgs> LoggedOff;
    }

    public interface INotifyEntityInvalidated
    {
        event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;
    }
}
