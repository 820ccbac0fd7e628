using System;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Xunit;

// The stand-in request manager routes by request type for the whole process, so tests that start
// plug-ins must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvonex.Tests
{
    /// <summary>What the server does before the plug-ins run: a main server of a version that has temporary credentials, and the Accelerator role started.</summary>
    internal static class Host
    {
        public static (Engine Engine, Accelerator.AcceleratorPlugin Accelerator, Guid Role) StartAccelerator(bool administrator = true)
        {
            var engine = new Engine();
            engine.LogOn("localhost", "admin");
            engine.LoggedUser.IsAdministrator = administrator;
            var server = (Server)engine.CreateEntity("Server", EntityType.Server);
            server.IsMainServer = true;
            server.Version = new Version(5, 13, 4000, 0);
            var role = engine.Add(new Role(engine, Guid.NewGuid(), "TELVONEX Accelerator") { SubType = SDKHelper.Globals.TelvonexAcceleratorPluginGuid });
            var plugin = new Accelerator.AcceleratorPlugin();
            plugin.Initialize(engine, role.Guid);
            return (engine, plugin, role.Guid);
        }
    }
}
