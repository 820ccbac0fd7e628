namespace SDKHelper.CgiClient.JsonParsing.Aoa
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// API response data containing supported version for the event.
    /// </summary>
    internal class ApiResponseVersions
    {
        /// <summary>
        /// Gets or sets the supported versions.
        /// </summary>
        [JsonProperty("apiVersions")]
        public IList<string> Versions { get; set; }
    }
}
