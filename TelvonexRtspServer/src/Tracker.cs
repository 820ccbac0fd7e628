/*
 * Holds the process-wide tracker. Instance starts as the factory default, so callers have a target
 * before Init; Init replaces it, configures it, adds global properties and records a session
 * start.
 */
using System.ComponentModel;
using Telvonex.ApplicationTracking;
using SDKHelper.Tracking;

namespace TelvonexRtspServer
{
    [Localizable(false)]
    internal class Tracker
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
