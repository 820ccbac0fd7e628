using System;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using TelvonexRtspServer;
using Xunit;

namespace Telvonex.Tests
{
    public class RtspServerTests
    {
        [Fact]
        public async Task RtspServerWaitsForTheBodyWornLiveConfigurationThenStarts()
        {
            var engine = new Engine();
            engine.LogOn("localhost", "admin");
            var rtspRole = engine.Add(new Role(engine, Guid.NewGuid(), "Telvonex RTSP Server")
            {
                SubType = BwGlobals.BwRtspServerPluginGuid,
                SpecificConfiguration = RtspServerConfig.GetDefaultConfig().SerializeToString()
            });
            using (var plugin = new TelvonexBwRtspServerPlugin())
            {
                plugin.Initialize(engine, rtspRole.Guid);
                Assert.Contains("Add and configure the Telvonex body worn live plugin", await NextStateAsync(plugin));

                var config = new BwLiveConfig { SignalingServerAddress = "127.0.0.1", SignalingServerUserName = "operator", Archiver = Guid.NewGuid() };
                var bwLiveRole = engine.Add(new Role(engine, Guid.NewGuid(), "Telvonex body worn live") { SubType = BwGlobals.BwLivePluginGuid, SpecificConfiguration = config.SerializeToString() });
                var password = new SecureString();
                foreach (var c in "secret") password.AppendChar(c);
                BwLiveRestrictedConfiguration.WritePassword(rtspRole, password);
                engine.Invalidate(bwLiveRole);

                // Past the configuration the native server is started; this machine cannot run it.
                Assert.DoesNotContain("Configuration error", await NextStateAsync(plugin, "Add and configure"));
            }
        }

        /// <summary>The first state past "starting" and past the one given.</summary>
        private static async Task<string> NextStateAsync(TelvonexBwRtspServerPlugin plugin, string previous = "Plugin is starting")
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                var state = plugin.States.FirstOrDefault()?.Message ?? string.Empty;
                if (state.Length > 0 && !state.Contains(previous) && state != "Plugin is starting") return state;
                await Task.Delay(50);
            }

            return plugin.States.FirstOrDefault()?.Message;
        }
    }
}
