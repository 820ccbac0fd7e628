/*
 * Holds the process-wide tracker. Instance starts as the factory default so errors can be reported
 * before Init, which replaces it with a prefixed, configured tracker and records a session-start
 * event.
 */
using Telvonex.ApplicationTracking;
using SDKHelper.Tracking;
using System.ComponentModel;

namespace EllaRel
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
