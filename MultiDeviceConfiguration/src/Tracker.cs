/*
 * Holds the shared tracker. Init replaces the default instance with one built for the given
 * prefix, configures it, adds global properties and records a session-start event.
 */
using System.ComponentModel;
using Telvonex.ApplicationTracking;
using SDKHelper.Tracking;

namespace MultiDeviceConfiguration
{
    [Localizable(false)]
    class Tracker
    {
        public static ITracker Instance { get; private set; } = TrackerFactory.Instance;

        public static void Init(string prefix, bool throwOnError = true)
        {
            Instance = TrackerHelper.Init(prefix);
            TrackerHelper.Configure(Instance, throwOnError);
            TrackerHelper.AddGlobalProperties(Instance);
            Instance.TrackEvent("Session Started");
        }
    }
}
