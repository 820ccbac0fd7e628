/*
 * Holds the process-wide tracker used for events and exceptions. Instance starts as the factory
 * default, and Init replaces it with a prefixed, configured tracker that then records a
 * session-start event.
 */
using Telvonex.ApplicationTracking;
using SDKHelper.Tracking;
using SDKHelper;
using System.ComponentModel;

namespace DeviceAssistant
{
    [Localizable(false)]
    internal class Tracker
    {
        /// <summary>
        /// Global tracker
        /// </summary>
        public static ITracker Instance { get; private set; } = TrackerFactory.Instance; // Provide a default value;

        /// <summary>
        /// Called from DeviceAssistantModule.Load; throwOnError is passed on to the configuration
        /// step.
        /// </summary>
        public static void Init(string prefix, bool throwOnError = true)
        {
            Instance = TrackerHelper.Init(prefix);
            TrackerHelper.Configure(Instance, throwOnError);
            TrackerHelper.AddGlobalProperties(Instance);
            Instance.TrackEvent("Session Started");
        }
    }
}
