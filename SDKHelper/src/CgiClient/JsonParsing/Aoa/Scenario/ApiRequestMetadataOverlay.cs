/*
 * Request payload that pairs an overlay id with a list of resolution strings, written as the JSON
 * fields id and resolutions; values are set only through the constructor.
 */
namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    internal class ApiRequestMetadataOverlay
    {
        public ApiRequestMetadataOverlay(int id, IList<string> resolutions)
        {
            Id = id;
            Resolutions = resolutions;
        }

        [JsonProperty("id")]
        public int Id { get; private set; }

        [JsonProperty("resolutions")]
        public IList<string> Resolutions { get; private set; }
    }
}
