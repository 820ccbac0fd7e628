/*
 * Describes the plugin to the platform: localized name, description and icons, its GUID, and a
 * default role configuration serialized from the default RTSP settings. Multiple roles are allowed
 * here; the startup manager enforces one running server per computer.
 */
using System;
using System.Drawing;
using TelvonexRtspServer.Properties;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Plugin;

namespace TelvonexRtspServer
{
    public class TelvonexRtspServerPluginDescriptor : PluginDescriptor
    {
        public override string Description => Resources.PluginDescription;

        public override string Name => Resources.PluginName;

        public override Guid PluginGuid => BwGlobals.BwRtspServerPluginGuid;

        public override bool IsSingleInstance => false;

        public override string SpecificDefaultConfig => SerializationHelper.SerializeToString(RtspServerConfig.GetDefaultConfig());

        public override Bitmap SmallImage => new(Resources.TELVONEXAcceleratorSmall);
        public override Bitmap LargeImage => new(Resources.TELVONEXAcceleratorLarge);
    }
}
