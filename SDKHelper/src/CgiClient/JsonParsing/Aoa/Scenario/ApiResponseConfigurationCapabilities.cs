/*
 * Deserialization target for a capabilities reply: the outer class reads the data object, and its
 * objectClassifications list reuses the request-side classification type.
 */
using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    using System.Collections.Generic;

    internal sealed class ApiResponseConfigurationCapabilities
    {
        [JsonProperty("data")]
        public ApiResponseConfigurationCapabilitiesData Data { get; private set; }
    }

    internal sealed class ApiResponseConfigurationCapabilitiesData
    {
        [JsonProperty("objectClassifications")]
        public List<ApiRequestObjectClassification> ObjectClassifications { get; private set; }
    }
}
