/*
 * Holds the parsed configuration response: device, metadata overlay and scenario lists. Setters
 * are private, so Json.NET fills them through the JsonProperty attributes, and a key absent from
 * the JSON leaves its list null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    internal sealed class ApiResponseConfigurationData
    {
        [JsonProperty("devices")]
        public List<ApiRequestDevice> Devices { get; private set; }

        [JsonProperty("metadataOverlay")]
        public List<ApiRequestMetadataOverlay> MetadataOverlay { get; private set; } 

        [JsonProperty("scenarios")]
        public List<ApiResponseScenario> Scenarios { get; private set; }
    }
}
