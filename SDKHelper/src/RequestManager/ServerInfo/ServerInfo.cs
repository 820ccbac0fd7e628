/*
 * Data contracts for the server-info exchange: an empty request, whose type alone selects the
 * reply, and a response wrapping the plug-in state, server versions and credential support.
 */
namespace SDKHelper.RequestManager.ServerInfo
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class ServerInfoData
    {
        [DataMember]
        public bool AdminToolPluginRunning { get; set; }

        [DataMember]
        public Version GenetecServerVersion { get; set; }

        [DataMember]
        public Version TelvonexSCServerVersion { get; set; }

        [DataMember]
        public bool IsCredentialsSupported { get; set; }

        [DataMember]
        public Version DriverPackVersion { get; set; }
    }

    [DataContract]
    public class ServerInfoRequest
    {
    }

    [DataContract]
    public class ServerInfoResponse
    {
        /// <summary>
        /// The initializer runs only when the response is created with new; DataContractSerializer
        /// does not run it when it deserializes an instance.
        /// </summary>
        [DataMember]
        public ServerInfoData Reply { get; set; } = new ServerInfoData();
    }
}
