/*
 * Hooks the plug-in into the workspace, but only in the monitoring application. Load sets up
 * logging, tracking and assembly resolution, subscribes to logon and logoff, then registers a task
 * category and a task that opens the page. Every registered task is kept in taskList so Unload can
 * unregister them and detach the same handlers. Logon starts entity preloading and logoff resets
 * it. Exceptions in Load, Unload and LoggedOff are reported to the tracker instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Workflows;
using Genetec.Sdk.Workspace.Modules;
using Genetec.Sdk.Workspace.Pages;
using Genetec.Sdk.Workspace.Tasks;
using SDKHelper;
using SDKHelper.Services;
using SDKHelper.Logging;
using Task = Genetec.Sdk.Workspace.Tasks.Task;
using Module = Genetec.Sdk.Workspace.Modules.Module;

namespace MultiDeviceConfiguration
{
    public class MultiDeviceConfigurationModule : Module
    {
        /// <summary>
        /// Tasks registered by this module. Both register helpers fill it, and Unload empties it.
        /// </summary>
        private readonly List<Task> taskList = new List<Task>();

        public override void Load()
        {
            try
            {
                // Don't do anything in Config tool or Server Admin
                if (Workspace.ApplicationType != ApplicationType.Monitoring)
                {
                    return;
                }

                // Application monitoring code e.g. initialize logging
                Log.Init(new SecurityCenterLogger(false));

                // Initialize the tracker.
                Tracker.Init("MDC");

                // Register the assembly needed for DI
                AssemblyResolver.Register(typeof(MultiDeviceConfigurationModule).Assembly);

                // Runs after Log.Init above, so the message goes to the Security Center logger.
                Log.Info("Load MultiDeviceConfiguration version " + Assembly.GetExecutingAssembly().GetName().Version);

                // Subscribe to logon/logoff events
                Workspace.Sdk.LoggedOn += LoggedOn;
                // Both handlers are detached in Unload under the same application-type check, so
                // subscribe and unsubscribe stay paired.
                Workspace.Sdk.LoggedOff += LoggedOff;

                // Register a new Tasks category
                RegisterTask(new TaskGroup(Globals.TelvonexTaskCategoryGuid, Guid.Empty, Globals.TelvonexAcceleratorName, null, int.MaxValue));

                // Register create page task
                RegisterCreatePageTask<MultiDeviceConfigurationPage>();
            }
            catch (Exception ex)
            {
                // Tracker.Instance already has a value from TrackerFactory before Init runs, so
                // this report does not need Tracker.Init to have succeeded.
                Tracker.Instance.TrackException(ex, "MultiDeviceConfigurationModule Load Exception");
            }
        }

        public override void Unload()
        {
            try
            {
                // Don't do anything in Config tool or Server Admin
                if (Workspace.ApplicationType != ApplicationType.Monitoring)
                {
                    return;
                }

                // Mirrors the subscriptions made in Load.
                Workspace.Sdk.LoggedOn -= LoggedOn;
                Workspace.Sdk.LoggedOff -= LoggedOff;

                // Unregister tasks
                foreach (Task task in taskList)
                {
                    // Only tasks added through the two register helpers are removed. Clear then
                    // makes a repeated Unload loop over nothing.
                    Workspace.Tasks.Unregister(task);
                }
                taskList.Clear();
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "MultiDeviceConfigurationModule Unload Exception");
            }
        }

        private void LoggedOff(object sender, LoggedOffEventArgs e)
        {
            try
            {
                if (Workspace.ApplicationType != ApplicationType.Monitoring)
                {
                    return;
                }

                // Resets prefetch state so the next LoggedOn call can preload again.
                EntityPrefetchSingletonService.Instance.ResetPrefetch();
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "MultiDeviceConfigurationModule LoggedOff Exception");
            }
        }

        /// <summary> Register a task to launch the module. </summary>
        private void RegisterCreatePageTask<T>() where T : Page
        {
            // Same steps as RegisterTask, for a task that creates a page of type T. Adding the
            // task to taskList is what lets Unload unregister it.
            CreatePageTask<T> task = new CreatePageTask<T>();
            task.Initialize(Workspace);
            Workspace.Tasks.Register(task);
            taskList.Add(task);
        }

        /// <summary> Register a task. </summary>
        private void RegisterTask(Task task)
        {
            task.Initialize(Workspace);
            Workspace.Tasks.Register(task);
            taskList.Add(task);
        }

        /// <summary> Preload the entities once logged on. </summary>
        private void LoggedOn(object sender, LoggedOnEventArgs e)
        {
            // Has no application-type check of its own, but it is only subscribed in Load after
            // that check passed. The returned work is not awaited, so the handler returns while
            // preloading continues.
            EntityPrefetchSingletonService.Instance.PreloadEntitiesAsync(Workspace.Sdk.ReportManager);
        }
    }
}
