/*
 * Supplies a lazily created tracker. The first read of Instance runs Init, which creates it,
 * passes throwOnError as true to TrackerHelper.Configure and adds global properties.
 */
using System.ComponentModel;
using SDKHelper.Tracking;

namespace SDKHelper;

[Localizable(false)]
internal class Tracker
{
    private static Telvonex.ApplicationTracking.ITracker? instance;

    public static Telvonex.ApplicationTracking.ITracker Instance
    {
        get
        {
            if (instance == null)
            {
                Init();
            }

            return instance!;
        }
    }

    private static void Init(bool throwOnError = true)
    {
        instance = TrackerHelper.Init(string.Empty);
        TrackerHelper.Configure(instance, throwOnError);
        TrackerHelper.AddGlobalProperties(instance);
    }
}
