using System;
using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa
{
    /// <summary>
    /// API response data.
    /// </summary>
    /// <typeparam name="T">The type of data.</typeparam>
    internal class ApiResponseData<T>
    {
        /// <summary>
        /// Gets or sets the version of AOA API used.
        /// </summary>
        [JsonProperty("apiVersion")]
        public Version ApiVersion { get; set; }

        /// <summary>
        /// Gets or sets the context of API request.
        /// </summary>
        [JsonProperty("context")]
        public string Context { get; set; }

        /// <summary>
        /// Gets or sets the method name.
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; set; }

        /// <summary>
        /// Gets or sets the data of API response.
        /// </summary>
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
