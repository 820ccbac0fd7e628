using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa
{
    /// <summary>
    /// API request data in JSON format.
    /// </summary>
    internal class ApiRequestData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApiRequestData"/> class.
        /// </summary>
        /// <param name="method">The method name.</param>
        /// <param name="apiVersion">The version of the API to call.</param>
        public ApiRequestData(string method, string apiVersion = null)
        {
            Method = method;
            ApiVersion = apiVersion;
        }

        /// <summary>
        /// Gets the version of AOA API to use.
        /// </summary>
        [JsonProperty("apiVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string ApiVersion { get; }

        /// <summary>
        /// Gets the context of API request.
        /// </summary>
        [JsonProperty("context")]
        public string Context => "TELVONEX Accelerator";

        /// <summary>
        /// Gets the method name.
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; }
    }
}
