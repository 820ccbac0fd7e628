// Stand-in for the host SDK (Genetec.Sdk.Workspace): the client workspace that loads modules and
// keeps the tasks, config pages, options and components they register. It is not the host's SDK.
using INotifyPropertyChanged = System.ComponentModel.INotifyPropertyChanged;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using PropertyChangedEventHandler = System.ComponentModel.PropertyChangedEventHandler;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Genetec.Sdk.Workspace.Components;
using Genetec.Sdk.Workspace.Modules;
using Genetec.Sdk.Workspace.Options;
using Genetec.Sdk.Workspace.Pages;
using Genetec.Sdk.Workspace.Services;
using Genetec.Sdk.Workspace.Tasks;
using Task = Genetec.Sdk.Workspace.Tasks.Task;

namespace Genetec.Sdk.Workspace
{
    public class Workspace
    {
        public Workspace(Engine sdk, ApplicationType applicationType)
        {
            Sdk = sdk;
            ApplicationType = applicationType;
            Services.Add<IConfigurationService>(new ConfigurationService());
        }

        public Engine Sdk { get; }
        public ApplicationType ApplicationType { get; }
        public ServiceCollection Services { get; } = new ServiceCollection();
        public Registry<Task> Tasks { get; } = new Registry<Task>();
        public Registry<Component> Components { get; } = new Registry<Component>();
        public Registry<OptionsExtension> Options { get; } = new Registry<OptionsExtension>();
        public Monitor ActiveMonitor { get; } = new Monitor();
        public List<Module> Modules { get; } = new List<Module>();

        /// <summary>Creates the module, hands it this workspace and loads it, as the host does at start.</summary>
        public Module LoadModule(Type moduleType)
        {
            var module = (Module)Activator.CreateInstance(moduleType);
            module.Workspace = this;
            module.Load();
            Modules.Add(module);
            return module;
        }

        public void UnloadModules()
        {
            foreach (var module in Modules) module.Unload();
            Modules.Clear();
        }
    }

    public class Monitor
    {
        public Window Window { get; set; }
    }

    public class Registry<T> : List<T>
    {
        public void Register(T item) => Add(item);
        public void Unregister(T item) => Remove(item);
    }

    public class ServiceCollection
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        public void Add<T>(T service) => services[typeof(T)] = service;
        public T Get<T>() where T : class => services.TryGetValue(typeof(T), out var service) ? (T)service : null;
    }
}

namespace Genetec.Sdk.Workspace.Modules
{
    public abstract class Module
    {
        public Workspace Workspace { get; internal set; }
        public abstract void Load();
        public abstract void Unload();
    }
}

namespace Genetec.Sdk.Workspace.Services
{
    public interface IConfigurationService
    {
        void Register(ConfigPage page);
        void Unregister(ConfigPage page);
    }

    /// <summary>Keeps the registered config pages; Show does what the host does when an entity is selected.</summary>
    public class ConfigurationService : IConfigurationService
    {
        public List<ConfigPage> Pages { get; } = new List<ConfigPage>();
        public void Register(ConfigPage page) => Pages.Add(page);
        public void Unregister(ConfigPage page) => Pages.Remove(page);

        /// <summary>Selects the entity on every page and returns the pages that show for it, refreshed and active.</summary>
        public List<ConfigPage> Show(Guid entity)
        {
            foreach (var page in Pages) page.Entity = entity;
            var shown = Pages.Where(p => p.IsVisible).ToList();
            foreach (var page in shown)
            {
                page.Refresh();
                page.Activate();
            }
            return shown;
        }

        /// <summary>Applies the dirty pages, as the host's Apply button does.</summary>
        public void Apply()
        {
            foreach (var page in Pages.Where(p => p.IsVisible && p.IsDirty)) page.Save();
        }
    }
}

namespace Genetec.Sdk.Workspace.Pages
{
    public enum TaskIconColor { Default, Blue, Green, Orange, Red }

    public abstract class ConfigPage : DispatcherObject, INotifyPropertyChanged
    {
        private bool isDirty;

        public event PropertyChangedEventHandler PropertyChanged;

        public Workspace Workspace { get; private set; }
        public UIElement View { get; protected set; }
        public bool IsVisible { get; protected set; }

        public bool IsDirty
        {
            get => isDirty;
            protected set { isDirty = value; OnPropertyChanged(nameof(IsDirty)); }
        }

        protected internal abstract EntityType EntityType { get; }
        protected internal abstract string Name { get; }
        protected internal abstract ImageSource Image { get; }
        protected internal virtual Guid Entity { get; set; }

        public void Initialize(Workspace workspace) => Workspace = workspace;

        protected internal abstract void Refresh();
        protected internal abstract void Save();
        protected internal virtual void Activate() { }
        protected internal virtual void Deactivate() { }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public abstract class Page
    {
        public Workspace Workspace { get; private set; }
        public UIElement View { get; protected set; }

        public void Initialize(Workspace workspace)
        {
            Workspace = workspace;
            Initialize();
        }

        protected virtual void Initialize() { }
    }

    /// <summary>A report's filter panel: its settings travel with the report as FilterData.</summary>
    public abstract class ReportFilter : System.Windows.Controls.UserControl
    {
        public event EventHandler Modified;

        protected abstract string FilterName { get; }
        protected abstract bool IsStateValid { get; }
        protected abstract string FilterData { get; set; }

        protected virtual void Initialize() { }

        protected void OnModified() => Modified?.Invoke(this, EventArgs.Empty);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PageAttribute : Attribute
    {
        public PageAttribute(Type descriptorType) => DescriptorType = descriptorType;
        public Type DescriptorType { get; }
    }

    public abstract class PageDescriptor
    {
        protected Engine m_sdk;

        public abstract Guid Type { get; }
        public abstract string Name { get; }
        public virtual string Description => string.Empty;
        public virtual TaskIconColor IconColor => TaskIconColor.Default;
        public virtual bool AllowOfflineExecution => true;
        public virtual Guid CategoryId => Guid.Empty;
        public virtual ImageSource Icon => null;
        public virtual ImageSource Thumbnail => null;
        public virtual bool HasPrivilege() => true;

        internal void Initialize(Engine sdk) => m_sdk = sdk;
    }
}

namespace Genetec.Sdk.Workspace.Tasks
{
    public abstract class Task
    {
        public Workspace Workspace { get; private set; }
        public void Initialize(Workspace workspace) => Workspace = workspace;
    }

    public class TaskGroup : Task
    {
        public TaskGroup(Guid id, Guid parent, string name, ImageSource icon = null, int priority = 0)
        {
            Id = id;
            Parent = parent;
            Name = name;
            Priority = priority;
        }

        public Guid Id { get; }
        public Guid Parent { get; }
        public string Name { get; }
        public int Priority { get; }
    }

    /// <summary>The task that opens a page of type T, described by the descriptor named in T's [Page] attribute.</summary>
    public class CreatePageTask<T> : Task where T : Page
    {
        public PageDescriptor Descriptor
        {
            get
            {
                var attribute = (PageAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(PageAttribute));
                var descriptor = (PageDescriptor)Activator.CreateInstance(attribute.DescriptorType);
                descriptor.Initialize(Workspace.Sdk);
                return descriptor;
            }
        }

        /// <summary>Opens the page when the logged user holds the descriptor's privilege, else returns null.</summary>
        public T Execute()
        {
            if (!Descriptor.HasPrivilege()) return null;
            var page = Activator.CreateInstance<T>();
            page.Initialize(Workspace);
            return page;
        }
    }
}

namespace Genetec.Sdk.Workspace.Components
{
    public abstract class Component
    {
        public Workspace Workspace { get; private set; }
        public void Initialize(Workspace workspace) => Workspace = workspace;
        public abstract string Name { get; }
        public abstract Guid UniqueId { get; }
    }
}

namespace Genetec.Sdk.Workspace.Components.CardholderFieldsExtractor
{
    public class CardholderFieldsExtractorData
    {
        public Guid Cardholder { get; set; }
    }

    public class CardholderFields
    {
    }

    public abstract class CardholderFieldsExtractor : Component
    {
        public abstract CardholderFields GetFields(CardholderFieldsExtractorData data);
    }
}

namespace Genetec.Sdk.Workspace.Options
{
    public abstract class OptionPage : DependencyObject
    {
        public event EventHandler Modified;
        public abstract UIElement View { get; }
        public abstract void Load();
        public abstract void Save();
        public virtual bool Validate() => true;
        protected void OnModified() => Modified?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Options of one extension: named properties with defaults, and the pages that edit them.</summary>
    public abstract class OptionsExtension
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Workspace Workspace { get; private set; }
        public List<OptionPage> Pages { get; } = new List<OptionPage>();
        public abstract ImageSource Icon { get; }
        public abstract string Name { get; }
        public abstract string Title { get; }

        public object this[string name]
        {
            get => properties[name];
            set => properties[name] = value;
        }

        public void Initialize(Workspace workspace)
        {
            Workspace = workspace;
            Initialize();
            Load();
        }

        /// <summary>Saves every page into the extension, then the extension, when each page validates; as the host's options dialog does on OK.</summary>
        public bool Apply()
        {
            if (!Pages.All(p => p.Validate())) return false;
            foreach (var page in Pages) page.Save();
            Save();
            return true;
        }

        protected void RegisterProperty(string name, Type type, object defaultValue) => properties[name] = defaultValue;
        protected void AddOptionPage(OptionPage page) => Pages.Add(page);
        protected virtual void Initialize() { }
        protected virtual void Load() { }
        protected virtual void Save() { }
    }
}
