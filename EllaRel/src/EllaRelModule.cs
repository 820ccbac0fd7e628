/*
 * Hooks the plugin into the Security Center workspace. Load sets up logging, usage tracking and
 * assembly resolution in every application type. Only in the Config Tool does it go on to create
 * the live-client and RTSP-server settings pages, register them with the configuration service and
 * subscribe to logon and logoff. Unload reverses that work. Load, Unload and both event handlers
 * catch their own exceptions and report them through Tracker.Instance instead of throwing them
 * back to the host.
 */
using Telvonex.LoggerRegistryConfig;
using EllaRel.ConfigPageLive;
using EllaRel.ConfigPageRtsp;
using Genetec.Sdk.Workspace.Pages;
using Genetec.Sdk.Workspace.Services;
using Genetec.Sdk.Workspace.Modules;
using Genetec.Sdk.WeakEventManagers;
using SDKHelper;
using SDKHelper.Logging;
using System;
using System.Reflection;
using Genetec.Sdk;

namespace EllaRel
{
    public class EllaRelModule : Genetec.Sdk.Workspace.Modules.Module
    {
        /// <summary>
        /// Both page fields stay null outside the Config Tool because only InitConfigTool assigns
        /// them, and Unload's null checks rely on that to skip unregistering.
        /// </summary>
        private BwPluginConfigPage configPage;
        private RtspServerConfigPage rtspConfigPage;

        public EllaRelModule()
        {
        }

        public override void Unload()
        {
            try
            {
                // A new delegate over the same instance method compares equal to the one added in
                // InitConfigTool, so this removes that subscription.
                base.Workspace.Sdk.LoggedOn -= new EventHandler<LoggedOnEventArgs>(LoggedOn);
                ((INotifyLoggedOff)base.Workspace.Sdk).LoggedOff -= new EventHandler<LoggedOffEventArgs>(LoggedOff);
                // The service is looked up again here rather than stored. When it is null, the
                // page fields are still cleared but nothing is unregistered.
                var configService = base.Workspace.Services.Get<IConfigurationService>();
                if (configPage != null)
                {
                    if (configService != null)
                        configService.Unregister(configPage);
                    configPage = null;
                }
                if (rtspConfigPage != null)
                {
                    if (configService != null)
                        configService.Unregister(rtspConfigPage);
                    rtspConfigPage = null;
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "EllaRelModule Unload Failed");
            }
        }

        public override void Load()
        {
            try
            {
                // Init Logger
                Log.Init(new SecurityCenterLogger(false));

                // Init Analytic Tracking
                Tracker.Init("BWL");

                // Add assembly resolve event
                AssemblyResolver.Register(typeof(EllaRelModule).Assembly);

                // Log Version
                Log.Debug("Load Bw Live client version " + Assembly.GetExecutingAssembly().GetName().Version, Array.Empty<object>());
                Log.Debug($"Load ApplicationType={Workspace.ApplicationType}");

                // only init Config Tool Page in Config Tool Mode
                if (Workspace.ApplicationType == ApplicationType.ConfigurationTool)
                {
                    // In any other application type this module only logs and tracks, and creates
                    // no pages.
                    InitConfigTool();
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "EllaRelModule Load Failed");
            }
        }

        private void InitConfigTool()
        {
            // Because Register is called through ?., a missing configuration service leaves both
            // pages built and initialized but not registered.
            var configService = this.Workspace.Services.Get<IConfigurationService>();

            // Live client page
            configPage = new BwPluginConfigPage();
            // Each page receives the workspace before it is registered, and its Entity, Refresh
            // and Save members read Workspace.Sdk.
            configPage.Initialize(base.Workspace);
            configService?.Register(configPage);

            // RTSP server page
            rtspConfigPage = new RtspServerConfigPage();
            rtspConfigPage.Initialize(base.Workspace);
            configService?.Register(rtspConfigPage);

            // Subscribe to login events
            base.Workspace.Sdk.LoggedOn += LoggedOn;
            ((INotifyLoggedOff)base.Workspace.Sdk).LoggedOff += LoggedOff;
        }

        private void LoggedOff(object sender, LoggedOffEventArgs e)
        {
            try
            {
                Log.Debug("LoggedOff event received");
            }
            catch (Exception ex)
            {
                Tracker.Instance?.TrackException(ex, "LoggedOff Handler Failed");
            }
        }

        private void LoggedOn(object sender, LoggedOnEventArgs e)
        {
            try
            {
                Log.Debug("LoggedOn event received");
            }
            catch (Exception ex)
            {
                // The exception goes to the log as well as the tracker, so it is still recorded
                // when Tracker.Instance is null.
                Log.Debug($"LoggedOn Exception: {ex}");
                Tracker.Instance?.TrackException(ex, "LoggedOn Handler Failed");
            }
        }
    }
}
