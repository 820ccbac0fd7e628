/*
 * Describes one analytics scenario read from JSON, then turns the raw type string into a typed
 * ScenarioType once Json.NET has filled every property.
 */
using System.ComponentModel;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    [Localizable(false)]
    public class ApiResponseScenario
    {
        /// <summary>
        /// Integer scenario ID, e.g. "id":1
        /// </summary>
        [JsonProperty("id")]
        public int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Text scenario name, e.g. "name":"custom"
        /// </summary>
        [JsonProperty("name")]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Scenario type having the following possible values: "crosslinecounting", occupancyInArea, fence, motion  e.g. "type":"crosslinecounting"
        /// </summary>
        [JsonProperty("type")]
        public string TypeString { get; set; }

        /// <summary>
        /// Skipped by JSON. It is set only from TypeString by ParseScenarioType, so the two are not
        /// kept in step if either is assigned later.
        /// </summary>
        [JsonIgnore]
        public ScenarioType Type { get; set; }

        [JsonProperty("devices")]
        public List<ScenarioDevice> Devices
        {
            get;
            set;
        }

        [JsonProperty("objectClassifications")]
        public List<ApiRequestObjectClassification> ObjectClassifications { get; set; }

        /// <summary>
        /// Json.NET calls this after populating the object, so TypeString is already set. Matching
        /// is exact and case-sensitive: "occupancyInArea" maps to Occupancy, but "OccupancyInArea"
        /// does not.
        /// </summary>
        [OnDeserialized]
        private void ParseScenarioType(StreamingContext context)
        {
            switch(TypeString)
            {
                case "crosslinecounting":
                    Type = ScenarioType.CrosslineCounting;
                    break;
                case "occupancyInArea":
                    Type = ScenarioType.Occupancy;
                    break;
                case "motion":
                    Type = ScenarioType.Motion;
                    break;
                case "fence":
                    Type = ScenarioType.Fence;
                    break;
                // Null, empty or any unlisted string, for example "Motion", falls back to None.
                default:
                    Type = ScenarioType.None;
                    break;
            }
        }
    }
}
