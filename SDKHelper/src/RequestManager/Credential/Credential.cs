/*
 * Data contracts for asking the server for a device's login details: the request carries the
 * device Guid in Message, and the response wraps the user name, password, expiry time and state.
 */
namespace SDKHelper.RequestManager.Credential
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class CredentialInfo
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public DateTime ExpiryTime { get; set; }

        [DataMember]
        public CredentialsState CredentialsState { get; set; }
    }

    [DataContract]
    public class CredentialRequest
    {
        [DataMember]
        public Guid Message { get; set; }
    }

    [DataContract]
    public class CredentialResponse
    {
        [DataMember]
        public CredentialInfo Reply { get; set; } = new CredentialInfo();
    }
}
