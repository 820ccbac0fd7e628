namespace SDKHelper.Devices
{
    /// <summary>
    /// Represents the different types of TELVONEX Optimizer devices.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// Represents a generic device type when specific type is not determined.
        /// </summary>
        Generic = 0,

        /// <summary>
        /// Represents an TELVONEX radar device.
        /// </summary>
        Radar,

        /// <summary>
        /// Represents an TELVONEX speaker device.
        /// </summary>
        Speaker,

        /// <summary>
        /// Represents an TELVONEX camera device.
        /// </summary>
        Camera,

        /// <summary>
        /// Represents an TELVONEX output device.
        /// </summary>
        Output,

        /// <summary>
        /// Represents an TELVONEX intercom device.
        /// </summary>
        Intercom
    }
}
