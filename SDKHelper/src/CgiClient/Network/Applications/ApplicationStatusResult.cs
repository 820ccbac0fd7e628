namespace SDKHelper.CgiClient.Network.Applications
{
    /// <summary>
    /// Result of querying the status of an application.
    /// </summary>
    public readonly struct ApplicationStatusResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationStatusResult"/> struct.
        /// </summary>
        /// <param name="exists">Whether the application was found on the device.</param>
        /// <param name="status">The CGI status of the application, if it exists.</param>
        /// <param name="version">The version of the application, if it exists. This is used because the appId used for
        /// GetAppInfo is of a different type than the CGI status appName.</param>
        public ApplicationStatusResult(bool exists, Status? status, string version)
        {
            this.Exists = exists;
            this.Status = status;
            this.Version = version;
        }

        /// <summary>
        /// Gets a static instance representing the fact the application was not found.
        /// </summary>
        public static ApplicationStatusResult NotFound { get; } = new ApplicationStatusResult(false, null, null);

        /// <summary>
        /// Gets a value indicating whether the application with the specified appId could be found.
        /// </summary>
        public bool Exists { get; }

        /// <summary>
        /// Gets the value indicating the status of the application.
        /// </summary>
        public Status? Status { get; }

        /// <summary>
        /// Gets the version of the application, if it exists.
        /// </summary>
        public string Version { get; }
    }
}
