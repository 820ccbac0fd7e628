/*
 * Turns on the Object Analytics events that belong to a scenario on one Telvonex video unit, then
 * reconnects the unit. EnsureEnabledAsync makes a first attempt on the given entity. When the
 * events cannot be found, it reconnects, fetches the unit again from the engine and tries once
 * more. The attempt edits the unit's hardware configuration in memory and writes it back through
 * the HardwareConfiguration property only when at least one event changed. Outcomes come back as
 * true or false, with reasons sent to the tracker or the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvonex;
using LoggerRegistryConfig = Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video.HardwareSpecific.Telvonex;
using SDKHelper.CgiClient.JsonParsing.Aoa.Scenario;

namespace MultiDeviceConfiguration.UI.Services
{
    public class ScenarioEventEnabler
    {
        private const string ObjectAnalyticsEventGroup = "ObjectAnalytics";
        private const string DeviceNameTrackingProperty = "DeviceName";

        public async Task<bool> EnsureEnabledAsync(
            IEngine engine,
            VideoUnit videoUnit,
            ApiResponseScenario scenario,
            bool scenarioCreated,
            CancellationToken cancellationToken)
        {
            // A newly created scenario skips the first attempt and goes straight to the
            // reconnect-and-retry path, as its events are taken to be absent from the loaded
            // configuration.
            var result = scenarioCreated
                ? ScenarioEventResult.ScenarioEventNotFound
                : TryEnableScenarioEventInUnitConfiguration(videoUnit, scenario);

            // Only the three not-found results trigger the retry; Failed goes straight to the
            // switch below and returns false.
            if (IsNotFound(result))
            {
                if (!await ReconnectAsync(engine, videoUnit, cancellationToken))
                {
                    return false;
                }

                // The retry runs on the entity fetched again from the engine, and its result
                // replaces the first one. A second not-found result is tracked below rather than
                // retried.
                result = TryEnableScenarioEventInUnitConfiguration(GetFreshVideoUnit(engine, videoUnit), scenario);
            }

            switch (result)
            {
                case ScenarioEventResult.Enabled:
                    // A changed configuration is followed by a reconnect, and the reconnect's
                    // success becomes the overall result.
                    return await ReconnectAsync(engine, videoUnit, cancellationToken);

                case ScenarioEventResult.AlreadyEnabled:
                    return true;

                case ScenarioEventResult.NoApplicationsWithEvents:
                case ScenarioEventResult.ObjectAnalyticsNotFound:
                case ScenarioEventResult.ScenarioEventNotFound:
                    Tracker.Instance.TrackEvent(
                        GetNotFoundTrackingName(result),
                        DeviceNameTrackingProperty,
                        videoUnit.Name);
                    return false;

                // Failed lands here; its cause was already tracked inside the attempt.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Delegates to the shared reconnector and records a failed reconnect under the unit's name
        /// before passing the result on.
        /// </summary>
        public async Task<bool> ReconnectAsync(
            IEngine engine,
            VideoUnit videoUnit,
            CancellationToken cancellationToken)
        {
            var success = await SDKHelper.Services.VideoUnitReconnector.ReconnectAsync(
                engine,
                videoUnit,
                cancellationToken);

            if (!success)
            {
                Tracker.Instance.TrackEvent(
                    "VideoUnit Reconnection Failed",
                    DeviceNameTrackingProperty,
                    videoUnit.Name);
            }

            return success;
        }

        /// <summary>
        /// Failed covers a non-Telvonex configuration and a scenario with no devices; the other three
        /// non-success values are the not-found cases.
        /// </summary>
        private enum ScenarioEventResult
        {
            Enabled,
            AlreadyEnabled,
            NoApplicationsWithEvents,
            ObjectAnalyticsNotFound,
            ScenarioEventNotFound,
            Failed
        }

        /// <summary>
        /// Works in stages and stops at the first stage that finds nothing: Telvonex configuration,
        /// applications with events, the application named ObjectAnalytics, then one event per
        /// scenario device.
        /// </summary>
        private static ScenarioEventResult TryEnableScenarioEventInUnitConfiguration(
            VideoUnit videoUnit,
            ApiResponseScenario scenario)
        {
            if (!(videoUnit.HardwareConfiguration is TelvonexUnitConfiguration hardwareConfiguration))
            {
                Tracker.Instance.TrackEvent(
                    "Unsupported Unit Configuration",
                    DeviceNameTrackingProperty,
                    videoUnit.Name);

                return ScenarioEventResult.Failed;
            }

            var applicationsWithEvents = hardwareConfiguration.GetApplicationsWithEvents();

            if (!applicationsWithEvents.Any())
            {
                LoggerRegistryConfig.Log.Info($"No applications with events found on {videoUnit.Name}.");

                return ScenarioEventResult.NoApplicationsWithEvents;
            }

            var objectAnalyticsApplication = applicationsWithEvents
                .FirstOrDefault(application => string.Equals(application?.Name, ObjectAnalyticsEventGroup, StringComparison.Ordinal));

            if (objectAnalyticsApplication == null)
            {
                LoggerRegistryConfig.Log.Info($"ObjectAnalytics application not found on {videoUnit.Name}.");

                return ScenarioEventResult.ObjectAnalyticsNotFound;
            }

            // Null devices are dropped and repeated device IDs collapse to one, so each event name
            // is looked up once. A null Devices list gives null here.
            var deviceIds = scenario.Devices?
                .Where(device => device != null)
                .Select(device => device.Id)
                .Distinct()
                .ToList();

            if (deviceIds == null || deviceIds.Count == 0)
            {
                Tracker.Instance.TrackEvent("Scenario Has No Devices", DeviceNameTrackingProperty, videoUnit.Name);
                return ScenarioEventResult.Failed;
            }

            var scenarioEvents = new List<TelvonexEvent>();
            var missingEvents = new List<string>();

            foreach (var deviceId in deviceIds)
            {
                // For device 2 in scenario 7 the name is Device2Scenario7, matched
                // case-sensitively like the application name.
                var scenarioEventName = $"Device{deviceId}Scenario{scenario.Id}";

                var scenarioEvent = objectAnalyticsApplication.Events?
                    .FirstOrDefault(eventItem => string.Equals(eventItem?.Name, scenarioEventName, StringComparison.Ordinal));

                if (scenarioEvent == null)
                {
                    missingEvents.Add(scenarioEventName);
                }
                else
                {
                    scenarioEvents.Add(scenarioEvent);
                }
            }

            // Missing events are only logged: when some devices have events and others do not, the
            // found ones are still enabled.
            if (missingEvents.Count > 0)
            {
                LoggerRegistryConfig.Log.Info($"Events '{string.Join("', '", missingEvents)}' not found on {videoUnit.Name}.");
            }

            if (scenarioEvents.Count == 0)
            {
                return ScenarioEventResult.ScenarioEventNotFound;
            }

            var changed = false;

            foreach (var scenarioEvent in scenarioEvents)
            {
                if (scenarioEvent.IsEnabled)
                {
                    LoggerRegistryConfig.Log.Info($"Event '{scenarioEvent.Name}' already enabled on {videoUnit.Name}.");
                    continue;
                }

                scenarioEvent.IsEnabled = true;
                changed = true;
                LoggerRegistryConfig.Log.Info($"Enabled event '{scenarioEvent.Name}' on {videoUnit.Name}.");
            }

            // When every found event was already on, nothing is written back.
            if (!changed)
            {
                return ScenarioEventResult.AlreadyEnabled;
            }

            // The whole application list, not just the changed events, is passed to the
            // subscription update before the configuration object is assigned back to the unit.
            hardwareConfiguration.UpdateSubscribedEvents(applicationsWithEvents);
            videoUnit.HardwareConfiguration = hardwareConfiguration;

            return ScenarioEventResult.Enabled;
        }

        /// <summary>
        /// Falls back to the given entity when the engine is null or returns something that is not
        /// a VideoUnit.
        /// </summary>
        private static VideoUnit GetFreshVideoUnit(IEngine engine, VideoUnit videoUnit)
        {
            var refreshedEntity = engine?.GetEntity(videoUnit.Guid) as VideoUnit;
            return refreshedEntity ?? videoUnit;
        }

        private static bool IsNotFound(ScenarioEventResult result)
        {
            return result == ScenarioEventResult.NoApplicationsWithEvents
                || result == ScenarioEventResult.ObjectAnalyticsNotFound
                || result == ScenarioEventResult.ScenarioEventNotFound;
        }

        /// <summary>
        /// EnsureEnabledAsync calls this only with the three not-found values; any other value
        /// yields a label built from the enum name.
        /// </summary>
        private static string GetNotFoundTrackingName(ScenarioEventResult result)
        {
            switch (result)
            {
                case ScenarioEventResult.NoApplicationsWithEvents:
                    return "No Applications With Events";

                case ScenarioEventResult.ObjectAnalyticsNotFound:
                    return "ObjectAnalytics Not Found";

                case ScenarioEventResult.ScenarioEventNotFound:
                    return "Scenario Event Not Found";

                default:
                    return $"Unexpected Scenario Event Result {result}";
            }
        }
    }
}
