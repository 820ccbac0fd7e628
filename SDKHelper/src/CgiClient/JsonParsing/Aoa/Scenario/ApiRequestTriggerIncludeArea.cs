/*
 * Include-area trigger for a scenario request; the type is always "includeArea" and each vertex
 * array becomes a nested JSON array of numbers inside vertices.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    internal sealed class ApiRequestTriggerIncludeArea
    {
        public ApiRequestTriggerIncludeArea(IList<double[]> vertices)
        {
            this.Type = "includeArea";
            this.Vertices = vertices;
        }

        [JsonProperty("type")]
        public string Type { get; private set; }

        [JsonProperty("vertices")]
        public IList<double[]> Vertices { get; private set; }
    }
}
