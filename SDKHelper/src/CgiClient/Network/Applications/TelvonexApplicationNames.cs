namespace SDKHelper.CgiClient.Network.Applications
{
    /// <summary>
    /// Holds the official names of TELVONEX applications.
    /// </summary>
    /// <remarks>
    /// These names are used for managing applications via the TELVONEX device CGI (e.g., third-party).
    /// </remarks>
    public static class TelvonexApplicationNames
    {
        /// <summary>
        /// The application name for TELVONEX Object Analytics.
        /// </summary>
        public const string ObjectAnalytics = "objectanalytics";
    }
}
