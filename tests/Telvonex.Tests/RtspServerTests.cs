/*
 * Starts the RTSP server plug-in next to a body-worn live role on an in-process engine and follows
 * the plug-in's published state messages. The first test shows the plug-in waiting for the live
 * role's configuration and starting once the password and configuration are written. It then
 * checks that a blank configuration is not a relevant change. The second test rewrites the
 * password, sends the change notice as a request to the RTSP role, and polls until the
 * configuration loader holds the new password and the plug-in has started again. Private members
 * are reached by name through reflection, so renaming them breaks these tests.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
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
            using (var plugin = StartPlugin(out var engine, out var liveRole, out var rtspRole))
            {
                // Until the live role has a configuration, the first state past starting asks for
                // the live plug-in to be added and configured.
                Assert.Contains("Add and configure the Telvonex body worn live plugin", await NextStateAsync(plugin));

                // The live config page's save: the password on the RTSP role (the page then disposes its copy), then the role's configuration.
                using (var password = Secure("secret")) BwLiveRestrictedConfiguration.WritePassword(rtspRole, password);
                liveRole.SpecificConfiguration = new BwLiveConfig { SignalingServerAddress = "https://localhost:8443/", SignalingServerUserName = "operator", Archiver = Guid.NewGuid(), HasPassword = true }.SerializeToString();

                // Passing the waiting message as previous skips it, so the call returns only once
                // a different state appears.
                Assert.Equal("Plugin started", await NextStateAsync(plugin, "Add and configure"));

                // A live role's configuration cleared to blank is no change to restart on, as Load reads no blank text either.
                liveRole.SpecificConfiguration = " ";
                var loader = LoaderOf(plugin);
                // Calls HasRelevantChanges by name on the loader with an invalidation of only the
                // live role. A result of false means the blank text triggers no restart.
                Assert.False((bool)loader.GetType().GetMethod("HasRelevantChanges").Invoke(loader, new object[] { new EntitiesInvalidatedEventArgs(new[] { new EntityUpdateInfo(liveRole.Guid, EntityType.Role) }, false) }));
            }
        }

        [Fact]
        public async Task PasswordChangeNoticeRestartsTheServerWithTheNewPassword()
        {
            using (var plugin = StartPlugin(out var engine, out var liveRole, out var rtspRole))
            {
                // Same order as the first test: the password goes onto the RTSP role before the
                // configuration that sets HasPassword.
                BwLiveRestrictedConfiguration.WritePassword(rtspRole, Secure("secret"));
                liveRole.SpecificConfiguration = new BwLiveConfig { SignalingServerAddress = "https://localhost:8443/", SignalingServerUserName = "operator", Archiver = Guid.NewGuid(), HasPassword = true }.SerializeToString();
                Assert.Equal("Plugin started", await NextStateAsync(plugin, "Add and configure"));

                BwLiveRestrictedConfiguration.WritePassword(rtspRole, Secure("renewed"));
                // The change notice is delivered as a request addressed to the RTSP role, which
                // answers with a VoidResponse.
                Assert.IsType<VoidResponse>(await engine.RequestManager.SendRequestAsync<RestrictedConfigurationValueChanged, VoidResponse>(rtspRole.Guid, BwLiveRestrictedConfiguration.CreatePasswordChangedNotification()));

                // The reload isn't finished when the response arrives. The test polls every 50 ms,
                // for at most 20 seconds, until the loader has read the new password.
                var watch = Stopwatch.StartNew();
                while (LoadedPassword(plugin) != "renewed" && watch.Elapsed < TimeSpan.FromSeconds(20)) await Task.Delay(50);
                Assert.Equal("renewed", LoadedPassword(plugin));
                // The reload takes the plug-in through "Plugin is starting" again. NextStateAsync
                // skips that message and waits for the state after it.
                Assert.Equal("Plugin started", await NextStateAsync(plugin, "Plugin is starting"));
            }
        }

        /// <summary>The RTSP server role, started as the server starts it, beside a body-worn live role not yet configured.</summary>
        private static TelvonexBwRtspServerPlugin StartPlugin(out Engine engine, out Role liveRole, out Role rtspRole)
        {
            engine = new Engine();
            engine.LogOn("localhost", "admin");
            // The live role gets the live plug-in subtype but no configuration, which is what
            // keeps the plug-in waiting.
            liveRole = engine.Add(new Role(engine, Guid.NewGuid(), "Telvonex body worn live") { SubType = BwGlobals.BwLivePluginGuid });
            rtspRole = engine.Add(new Role(engine, Guid.NewGuid(), "Telvonex RTSP Server")
            {
                SubType = BwGlobals.BwRtspServerPluginGuid,
                SpecificConfiguration = RtspServerConfig.GetDefaultConfig().SerializeToString()
            });
            var plugin = new TelvonexBwRtspServerPlugin();
            // Binds the plug-in to the RTSP role's Guid on this engine. The tests then only
            // observe the plug-in through States and reflection.
            plugin.Initialize(engine, rtspRole.Guid);
            return plugin;
        }

        /// <summary>The password that the plug-in's configuration loader read last.</summary>
        private static string LoadedPassword(TelvonexBwRtspServerPlugin plugin)
        {
            var loader = LoaderOf(plugin);
            return (string)loader.GetType().GetProperty("BwLivePassword").GetValue(loader);
        }

        /// <summary>The configuration loader of the plug-in's startup manager.</summary>
        private static object LoaderOf(TelvonexBwRtspServerPlugin plugin)
        {
            // startupManager is a private instance field, so it needs the non-public binding
            // flags. ConfigLoader is then read with the default flags, so it must be a public
            // property.
            var manager = typeof(TelvonexBwRtspServerPlugin).GetField("startupManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
            return manager.GetType().GetProperty("ConfigLoader").GetValue(manager);
        }

        private static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text) secure.AppendChar(c);
            return secure;
        }

        /// <summary>The first state past "starting" and past the one given.</summary>
        private static async Task<string> NextStateAsync(TelvonexBwRtspServerPlugin plugin, string previous = "Plugin is starting")
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                // Only the first state's message is read. No state yet becomes an empty string,
                // which the next check rejects.
                var state = plugin.States.FirstOrDefault()?.Message ?? string.Empty;
                // A state counts when it is non-empty, does not contain previous, and is not the
                // exact starting message. The contains test is a substring match, so "Add and
                // configure" skips the whole waiting message, and with the default previous,
                // "Plugin started" is returned.
                if (state.Length > 0 && !state.Contains(previous) && state != "Plugin is starting") return state;
                await Task.Delay(50);
            }

            // On timeout the current message is returned, possibly null, so the caller's assertion
            // shows where the plug-in stopped.
            return plugin.States.FirstOrDefault()?.Message;
        }
    }
}
