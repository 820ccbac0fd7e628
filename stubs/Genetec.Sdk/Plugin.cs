// Stand-in for the host SDK (Genetec.Sdk.Plugin): the base of server plug-ins and their
// descriptors, with the calls the host makes to load, start and dispose one. It is not the
// host's SDK; the host runner in stubs/ plays the server that drives it.
using System.Drawing;
using System.Security;
using Genetec.Sdk.EventsArgs;

namespace Genetec.Sdk.Plugin
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginPropertyAttribute : Attribute
    {
        public PluginPropertyAttribute(Type descriptorType) => DescriptorType = descriptorType;
        public Type DescriptorType { get; }
    }

    public abstract class PluginDescriptor
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract Guid PluginGuid { get; }
        public virtual string SpecificDefaultConfig => null;
        public virtual bool IsSingleInstance => false;
        public virtual Bitmap SmallImage => null;
        public virtual Bitmap LargeImage => null;
    }

    public class PluginStateEntry
    {
        public PluginStateEntry(string name, string message)
        {
            Name = name;
            Message = message;
        }

        public string Name { get; }
        public string Message { get; }
        public bool IsWarning { get; set; }
        public bool IsError { get; set; }
        public override string ToString() => $"{Name}: {Message}{(IsError ? " (error)" : IsWarning ? " (warning)" : string.Empty)}";
    }

    public abstract class Plugin : IDisposable
    {
        private readonly Dictionary<string, PluginStateEntry> states = new Dictionary<string, PluginStateEntry>();

        protected Engine Engine { get; private set; }

        /// <summary>The guid of the role that runs this plug-in.</summary>
        protected internal Guid PluginGuid { get; private set; }

        /// <summary>The latest state entry of each name, as the server shows them.</summary>
        public IReadOnlyList<PluginStateEntry> States
        {
            get { lock (states) return states.Values.ToList(); }
        }

        /// <summary>Called by the server for the role that runs the plug-in: load, then start.</summary>
        public void Initialize(Engine engine, Guid roleGuid)
        {
            Engine = engine;
            PluginGuid = roleGuid;
            SetRoleRunning(true);
            OnPluginLoaded();
            OnPluginStart();
        }

        protected void ModifyPluginState(PluginStateEntry entry)
        {
            lock (states) states[entry.Name] = entry;
        }

        protected abstract void OnPluginLoaded();
        protected abstract void OnPluginStart();
        protected abstract void OnQueryReceived(ReportQueryReceivedEventArgs args);

        protected virtual void Dispose(bool disposing) { }

        /// <summary>The role is online and running while its plug-in runs, as the server reports it.</summary>
        private void SetRoleRunning(bool running)
        {
            if (!(Engine?.GetEntity(PluginGuid) is Entities.Role role)) return;
            role.IsOnline = running;
            role.RunningState = running ? State.Running : State.NotRunning;
        }

        public void Dispose()
        {
            SetRoleRunning(false);
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace Genetec.Sdk.EventsArgs
{
    public class ReportQueryReceivedEventArgs : EventArgs
    {
    }
}

namespace Genetec.Sdk
{
    public enum VideoUnitResultType
    {
        Completed,
        UnitNotFound
    }

    public class TemporaryUnitCredentialsResult
    {
        public VideoUnitResultType VideoUnitResult { get; set; }
        public string Username { get; set; }
        public SecureString Password { get; set; }
        public DateTime ExpiryTime { get; set; }
    }
}

namespace Genetec.Sdk.Plugin.Extensions
{
    public static class EngineExtensions
    {
        /// <summary>Lifetime of the temporary credentials that the stand-in server hands out.</summary>
        public static readonly TimeSpan TemporaryCredentialLifetime = TimeSpan.FromHours(1);

        /// <summary>
        /// The server makes a temporary account on the unit: here a random user name and password,
        /// valid for TemporaryCredentialLifetime, for a video unit the engine knows.
        /// </summary>
        public static Task<TemporaryUnitCredentialsResult> GetTemporaryUnitCredentialsAsync(this Engine engine, Guid videoUnitGuid)
        {
            if (!(engine.GetEntity(videoUnitGuid) is Entities.VideoUnit))
            {
                return Task.FromResult(new TemporaryUnitCredentialsResult { VideoUnitResult = VideoUnitResultType.UnitNotFound });
            }

            var password = new SecureString();
            foreach (var c in Guid.NewGuid().ToString("N")) password.AppendChar(c);
            password.MakeReadOnly();
            return Task.FromResult(new TemporaryUnitCredentialsResult
            {
                VideoUnitResult = VideoUnitResultType.Completed,
                Username = "tmp" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Password = password,
                ExpiryTime = DateTime.UtcNow + TemporaryCredentialLifetime
            });
        }
    }
}
