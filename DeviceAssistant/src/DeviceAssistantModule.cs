/*
 * Plugs the Device Assistant page into the workspace, but only when running as the monitoring
 * application type. Load sets up logging and tracking, subscribes to SDK logon and logoff,
 * registers a task group and a page-creation task, and registers a configuration page with the
 * configuration service. Every registered task is kept in taskList so Unload can unregister the
 * same instances. Unload and Dispose both dispose the configuration page and null it, so whichever
 * runs second finds nothing to release. Logon starts entity prefetching and logoff resets it, and
 * every lifecycle handler reports exceptions through Tracker instead of letting them reach the
 * host.
 */
using System;
using System.Collections.Generic;

using Telvonex.LoggerRegistryConfig;
using DeviceAssistant.UI.ConfigPages;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Modules;
using Genetec.Sdk.Workspace.Pages;
using Genetec.Sdk.Workspace.Tasks;
using Genetec.Sdk.Workspace.Services;
using SDKHelper;
using SDKHelper.Logging;
using SDKHelper.Services;

namespace DeviceAssistant
{
    /// <summary>
    /// Main module class for the Device Assistant.
    /// Handles plugin lifecycle (Load/Unload) and menu registration for Device Assistant.
    /// </summary>
    public sealed class DeviceAssistantModule : Module, IDisposable
    {
        /// <summary>
        /// Created in Load and released by whichever of Unload or Dispose runs first; null before
        /// Load, outside the monitoring application type, and after release.
        /// </summary>
        private DeviceConfigurationConfigPage configPage;
        /// <summary>
        /// Every task registered through RegisterTask or RegisterCreatePageTask, in registration
        /// order, so Unload can unregister exactly these instances.
        /// </summary>
        private readonly List<Genetec.Sdk.Workspace.Tasks.Task> taskList = new();
        private bool disposed;


        /// <summary>Called when module is loaded. Initializes logging, event handlers, and menu items.</summary>
        public override void Load()
        {
            try
            {
                // Nothing is set up in other application types; Unload and both logon handlers
                // test the same condition, so they do nothing there either.
                if (Workspace.ApplicationType == ApplicationType.MonitoringSwitchboard)
                {
                    Log.Init(new SecurityCenterLogger(false));

                    Tracker.Init("ADA");
                    AssemblyResolver.Register(typeof(DeviceAssistantModule).Assembly);

                    Log.Info("Load Device assistant version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    // Subscribed here and removed in Unload.
                    Workspace.Sdk.LoggedOn += LoggedOn;
                    Workspace.Sdk.LoggedOff += LoggedOff;

                    // The group id is the same Globals.TelvonexTaskCategoryGuid that
                    // DeviceAssistantDescriptor returns as its CategoryId.
                    RegisterTask(new TaskGroup(Globals.TelvonexTaskCategoryGuid, Guid.Empty, Globals.TelvonexAcceleratorName));
                    RegisterCreatePageTask<DeviceAssistantPage>();

                    // Register the device configuration page
                    configPage = new DeviceConfigurationConfigPage(Workspace.Sdk);
                    configPage.Initialize(Workspace);

                    // If the service is missing, the null-conditional call skips registration, but
                    // the page is still kept so it can be disposed later.
                    var configurationService = Workspace.Services.Get<IConfigurationService>();
                    configurationService?.Register(configPage);
                }
            }
            catch (Exception exception)
            {
                // Tracker.Instance has a default value, so this report works even when the failure
                // happened before Tracker.Init.
                Tracker.Instance.TrackException(exception, "DeviceAssistantModule Load Exception");
            }
        }


        /// <summary>Called when module is unloaded. Cleans up tasks and event handlers.</summary>
        public override void Unload()
        {
            try
            {
                if (Workspace.ApplicationType != ApplicationType.MonitoringSwitchboard)
                    return;

                Workspace.Sdk.LoggedOn -= LoggedOn;
                Workspace.Sdk.LoggedOff -= LoggedOff;

                // Unregisters in registration order; clearing the list afterwards means a second
                // Unload has nothing left to unregister.
                foreach (Genetec.Sdk.Workspace.Tasks.Task taskEntry in taskList)
                    Workspace.Tasks.Unregister(taskEntry);

                taskList.Clear();

                if (configPage != null)
                {
                    var configurationService = Workspace.Services.Get<IConfigurationService>();
                    configurationService?.Unregister(configPage);

                    configPage.Dispose();
                    configPage = null;
                }
            }
            catch (Exception exception)
            {
                Tracker.Instance.TrackException(exception, "DeviceAssistantModule Unload Exception");
            }
        }

        /// <summary>Disposes resources used by the module.</summary>
        public void Dispose()
        {
            // Only the configuration page is released here; task registrations and SDK event
            // subscriptions are removed only by Unload.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Wraps page type T in a creation task, initializes it against the workspace before
        /// registering it, and records it for Unload.
        /// </summary>
        private void RegisterCreatePageTask<T>() where T : Genetec.Sdk.Workspace.Pages.Page
        {
            var createPageTask = new CreatePageTask<T>();
            createPageTask.Initialize(Workspace);
            Workspace.Tasks.Register(createPageTask);
            taskList.Add(createPageTask);
        }

        private void RegisterTask(Genetec.Sdk.Workspace.Tasks.Task task)
        {
            task.Initialize(Workspace);
            Workspace.Tasks.Register(task);
            taskList.Add(task);
        }

        /// <summary>
        /// Each logon preloads entities through the shared prefetch singleton, using this session's
        /// report manager; LoggedOff resets the same singleton.
        /// </summary>
        private void LoggedOn(object? sender, LoggedOnEventArgs e)
        {
            try
            {
                // Device Assistant is a Monitoring task
                if (Workspace.ApplicationType == ApplicationType.MonitoringSwitchboard)
                {
                    EntityPrefetchSingletonService.Instance.PreloadEntitiesAsync(Workspace.Sdk.ReportManager);
                }
            }
            catch (Exception exception)
            {
                Tracker.Instance.TrackException(exception, "DeviceAssistantModule LoggedOn Exception");
            }
        }

        private void LoggedOff(object? sender, LoggedOffEventArgs e)
        {
            try
            {
                // Device Assistant is a Monitoring task
                if (Workspace.ApplicationType == ApplicationType.MonitoringSwitchboard)
                {
                    EntityPrefetchSingletonService.Instance.ResetPrefetch();
                }
            }
            catch (Exception exception)
            {
                Tracker.Instance.TrackException(exception, "DeviceAssistantModule LoggedOff Exception");
            }
        }


        private void Dispose(bool disposing)
        {
            // The disposed flag turns repeat calls into no-ops.
            if (disposed)
                return;

            if (disposing)
            {
                if (configPage != null)
                {
                    configPage.Dispose();
                    configPage = null;
                }
            }

            disposed = true;
        }
    }
}
