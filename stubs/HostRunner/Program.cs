// Stand-in for the host program: it plays the server that starts the server plug-ins (004, 007)
// for their roles, and the clients that load the client modules (003, 005, 008, 010) into a
// workspace of their application type, through the SDK stand-in. It is not the host.
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Workspace.Services;

namespace HostRunner
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var engine = new Engine();
            engine.LogOn("localhost", "admin");
            engine.LoggedUser.IsAdministrator = true;
            var server = (Server)engine.CreateEntity("Server", EntityType.Server);
            server.IsMainServer = true;
            server.Version = new Version(5, 13, 1000, 0);

            var plugins = new List<Plugin>();
            foreach (var pluginType in new[] { typeof(TelvonexRtspServer.TelvonexBwRtspServerPlugin), typeof(Accelerator.AcceleratorPlugin) })
            {
                plugins.Add(StartPlugin(engine, pluginType));
            }

            Thread.Sleep(2000);
            foreach (var plugin in plugins)
            {
                Console.WriteLine($"{plugin.GetType().Name}: {string.Join("; ", plugin.States)}");
            }

            // Client modules build their WPF views while they load: under Mono, which has no WPF,
            // each one reports the missing assembly instead.
            foreach (var (applicationType, moduleType) in new[]
            {
                (ApplicationType.ConfigurationTool, typeof(EllaRel.EllaRelModule)),
                (ApplicationType.Monitoring, typeof(MultiDeviceConfiguration.MultiDeviceConfigurationModule)),
                (ApplicationType.MonitoringSwitchboard, typeof(DeviceAssistant.DeviceAssistantModule)),
                (ApplicationType.ExpertClient, typeof(VisitorEntry.VisitorEntryModule)),
            })
            {
                try
                {
                    var workspace = new Genetec.Sdk.Workspace.Workspace(engine, applicationType);
                    workspace.LoadModule(moduleType);
                    var pages = ((ConfigurationService)workspace.Services.Get<IConfigurationService>()).Pages;
                    Console.WriteLine($"{moduleType.Name} loaded in {applicationType}: {workspace.Tasks.Count} tasks, {pages.Count} config pages, " +
                                      $"{workspace.Components.Count} components, {workspace.Options.Count} options");
                    workspace.UnloadModules();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{moduleType.Name} not loaded in {applicationType}: {(e.InnerException ?? e).Message}");
                }
            }

            foreach (var plugin in plugins)
            {
                plugin.Dispose();
            }

            return plugins.All(p => p.States.Count > 0) ? 0 : 1;
        }

        /// <summary>Creates the plug-in's role from its descriptor, as the server does when a role is added, and starts it.</summary>
        private static Plugin StartPlugin(Engine engine, Type pluginType)
        {
            var property = (PluginPropertyAttribute)Attribute.GetCustomAttribute(pluginType, typeof(PluginPropertyAttribute));
            var descriptor = (PluginDescriptor)Activator.CreateInstance(property.DescriptorType);
            var role = (Role)engine.CreateEntity(descriptor.Name, EntityType.Role);
            role.SubType = descriptor.PluginGuid;
            role.SpecificConfiguration = descriptor.SpecificDefaultConfig ?? string.Empty;
            var plugin = (Plugin)Activator.CreateInstance(pluginType);
            plugin.Initialize(engine, role.Guid);
            Console.WriteLine($"{descriptor.Name} started for role {role.Guid}");
            return plugin;
        }
    }
}
