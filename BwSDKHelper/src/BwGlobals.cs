/*
 * Holds fixed names and the plugin identifier GUIDs used across the plugin; each GUID property
 * builds a fresh Guid from its constant string on every read, so callers never share one instance.
 */
using System;

namespace BwSDKHelper
{
    public static class BwGlobals
    {
        public const string LiveSuffix = "_LIVE";

        public const string BodyWornAreaName = "Body Worn Live";

        /// <summary>
        /// This is the Relm GUID for the Body Warn plugin
        /// </summary>
        public static Guid BwLivePluginGuid { get { return new Guid("BF1875E3-F8B5-4A93-B6D0-EFB6ED00332A"); } }

        /// <summary>
        /// This is the Relm GUID for the Body Worn Rtsp Server.
        /// </summary>
        public static Guid BwRtspServerPluginGuid { get { return new Guid("B815CCE4-A6E1-45DA-A3F3-1ABB34814BF4"); } }

    }
}
