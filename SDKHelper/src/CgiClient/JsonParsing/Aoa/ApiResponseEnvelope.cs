using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa
{
    /// <summary>
    /// Represents the API response envelope with common fields and potential error information.
    /// </summary>
    internal sealed class ApiResponseEnvelope
    {
        /// <summary>
        /// Gets the API version used for this request.
        /// </summary>
        [JsonProperty("apiVersion")]
        public string ApiVersion { get; private set; }

        /// <summary>
        /// Gets the context that describes what information should be inserted in each table.
        /// </summary>
        [JsonProperty("context")]
        public string Context { get; private set; }

        /// <summary>
        /// Gets the method that describes what methods were applied to the request object.
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; private set; }

        /// <summary>
        /// Gets the error object that provides information if a method fails.
        /// </summary>
        [JsonProperty("error")]
        public ApiResponseError Error { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the response contains an error.
        /// </summary>
        [JsonIgnore]
        public bool HasError => Error != null;
    }
}
