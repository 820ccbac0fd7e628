/*
 * EnumMember without a Value serializes each member by its name, so renaming a member changes its
 * data-contract form.
 */
using System.Runtime.Serialization;

namespace SDKHelper.RequestManager.Credential

{   
    [DataContract]
    public enum CredentialsState
    {
        [EnumMember]
        Error,
        [EnumMember]
        Ok,
        [EnumMember]
        InvalidLicense,
        [EnumMember]
        Active,
        [EnumMember]
        UnsupportedDevice,
        [EnumMember]
        AdministratorRequired
    }
}
