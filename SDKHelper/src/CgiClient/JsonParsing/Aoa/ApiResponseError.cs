using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa
{
    /// <summary>
    /// Represents an error object in the API response.
    /// </summary>
    internal sealed class ApiResponseError
    {
        /// <summary>
        /// Gets the error code.
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; private set; }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; private set; }
    }
}
