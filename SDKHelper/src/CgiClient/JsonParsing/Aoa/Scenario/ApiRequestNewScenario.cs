using System.Collections.Generic;
using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    internal sealed class ApiRequestNewScenario
    {
        public ApiRequestNewScenario(
            int id,
            string name,
            string type,
            IList<ScenarioDevice> devices,
            IList<ApiRequestScenarioFilter> filters,
            IList<ApiRequestObjectClassification> objectClassifications,
            IList<ApiRequestTriggerIncludeArea> triggers,
            // metadataOverlay as object type to produce a json with null value if not supplied.
            // using a concrete class for this will cause the json to not include the
            // property at all in this case which will cause exceptions in AOA.
            object metadataOverlay)
        {
            this.Id = id;
            this.Name = name;
            this.Type = type;
            this.Devices = devices;
            this.Filters = filters;
            this.ObjectClassifications = objectClassifications;
            this.Triggers = triggers;
            this.MetadataOverlay = metadataOverlay;
        }

        [JsonProperty("id")]
        public int Id { get; private set; }

        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("type")]
        public string Type { get; private set; }

        [JsonProperty("devices")]
        public IList<ScenarioDevice> Devices { get; private set; }

        [JsonProperty("filters")]
        public IList<ApiRequestScenarioFilter> Filters { get; private set; }

        [JsonProperty("objectClassifications", NullValueHandling = NullValueHandling.Include)] // included even when null
        public IList<ApiRequestObjectClassification> ObjectClassifications { get; private set; }

        [JsonProperty("triggers")]
        public IList<ApiRequestTriggerIncludeArea> Triggers { get; private set; }

        [JsonProperty("metadataOverlay", NullValueHandling = NullValueHandling.Include)] // included even when null
        public object MetadataOverlay { get; private set; }
    }
}
