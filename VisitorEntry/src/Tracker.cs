/*
 * Holds the shared tracker used for event and exception reports. Init replaces the default factory
 * tracker with one configured for the given prefix, then records a session start.
 */
using System.ComponentModel;
using Telvonex.ApplicationTracking;

namespace VisitorEntry
{
  [Localizable(false)]
  internal class Tracker
  {
    public static void Init(string prefix, bool throwOnError = true)
    {
      Instance = SDKHelper.Tracking.TrackerHelper.Init(prefix);
      SDKHelper.Tracking.TrackerHelper.Configure(Instance, throwOnError);
      SDKHelper.Tracking.TrackerHelper.AddGlobalProperties(Instance);
      Instance.TrackEvent("Session started");
    }

    public static ITracker Instance { get; private set; } = TrackerFactory.Instance;
  }
}
