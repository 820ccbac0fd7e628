using System.Runtime.Serialization;

namespace SDKHelper.CgiClient.Network.Applications
{
    /// <summary>
    /// Represents status of an application for the remote host
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// The application is properly licensed
        /// </summary>
        [EnumMember(Value = "Valid")]
        Valid,

        /// <summary>
        /// The application is not licensed
        /// </summary>
        [EnumMember(Value = "Invalid")]
        Invalid,

        /// <summary>
        /// The application is running without a license
        /// </summary>
        [EnumMember(Value = "Missing")]
        Missing,

        /// <summary>
        /// The application is licensed with a custom key.
        /// </summary>
        [EnumMember(Value = "Custom")]
        Custom,

        /// <summary>
        /// No state could be determined
        /// </summary>
        [EnumMember(Value = "None")]
        None
    }

    /// <summary>
    /// Represents status of an application for the remote host
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// The application is Running
        /// </summary>
        [EnumMember(Value = "Running")]
        Running,

        /// <summary>
        /// The application is Stopped
        /// </summary>
        [EnumMember(Value = "Stopped")]
        Stopped,

        /// <summary>
        /// The application is Idle
        /// </summary>
        [EnumMember(Value = "Idle")]
        Idle
    }
}
