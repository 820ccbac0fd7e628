namespace SDKHelper.CgiClient
{
    /// <summary>
    /// Defines the available control actions for applications (apps).
    /// </summary>
    public enum ApplicationControlAction
    {
        /// <summary>
        /// Starts the application.
        /// </summary>
        Start,

        /// <summary>
        /// Stops the application.
        /// </summary>
        Stop,

        /// <summary>
        /// Restarts the application (stop, and then start).
        /// </summary>
        Restart,

        /// <summary>
        /// Removes the application from the device.
        /// </summary>
        Remove
    }
}
