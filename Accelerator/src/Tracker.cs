/*
 * Holds the shared tracker, which starts as TrackerFactory.Instance until Init replaces it with
 * one configured for a prefix and records a session start.
 */
using System.ComponentModel;
using Telvonex.ApplicationTracking;
using SDKHelper.Tracking;

namespace Accelerator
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
