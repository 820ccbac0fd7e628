/*
 * Lazily creates one shared ITracker the first time Instance is read, running TrackerHelper's
 * init, configure and global-property steps in that order.
 */
#pragma warning disable S1075 // URIs should not be hardcoded

using Telvonex.ApplicationTracking;
using SDKHelper.Tracking;

namespace BwSDKHelper
{
    [System.ComponentModel.Localizable(false)]
    class Tracker
    {
        private static ITracker instance = null;

        public static ITracker Instance
        {
            get
            {
                if (instance is null) Init();
                return instance;
            }
        }

        /// <summary>
        /// Instance calls this with no argument, so throwOnError is true on that path.
        /// </summary>
        private static void Init(bool throwOnError = true)
        {
            // The field is assigned before Configure runs, so if a later step throws, the field
            // stays set and later reads of Instance do not run Init again.
            instance = TrackerHelper.Init(string.Empty);
            TrackerHelper.Configure(instance, throwOnError);
            TrackerHelper.AddGlobalProperties(instance);
        }
    }
}
