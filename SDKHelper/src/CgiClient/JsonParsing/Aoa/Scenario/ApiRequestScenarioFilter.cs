/*
 * Filter entry for a scenario request: a type string plus optional numeric settings, of which only
 * the non-null ones reach the JSON.
 */
using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    using System;

    internal class ApiRequestScenarioFilter
    {
        /// <summary>
        /// Settings left at their null default are omitted from the request rather than sent as
        /// zero.
        /// </summary>
        public ApiRequestScenarioFilter(
            string type,
            Nullable<int> time = null,
            Nullable<int> distance = null,
            Nullable<int> height = null,
            Nullable<int> width = null)
        {
            this.Type = type;
            this.Time = time;
            this.Distance = distance;
            this.Height = height;
            this.Width = width;
        }

        [JsonProperty("type")]
        public string Type { get; private set; }

        /// <summary>
        /// Each nullable setting is dropped when null; for example, type "T" with time 2 and
        /// nothing else serializes as {"type":"T","time":2}.
        /// </summary>
        [JsonProperty("time", NullValueHandling = NullValueHandling.Ignore)]
        public Nullable<int> Time { get; private set; }

        [JsonProperty("distance", NullValueHandling = NullValueHandling.Ignore)]
        public Nullable<int> Distance { get; private set; }

        [JsonProperty("height", NullValueHandling = NullValueHandling.Ignore)]
        public Nullable<int> Height { get; private set; }

        [JsonProperty("width", NullValueHandling = NullValueHandling.Ignore)]
        public Nullable<int> Width { get; private set; }
    }
}
