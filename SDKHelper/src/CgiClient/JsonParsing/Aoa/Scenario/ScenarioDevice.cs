/*
 * Holds one scenario device ID. There is no parameterless constructor, so Json.NET builds the
 * object through this constructor and matches parameter id to the "id" key.
 */
using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    public class ScenarioDevice
    {
        public ScenarioDevice(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Integer device ID, e.g. "id":2
        /// </summary>
        [JsonProperty("id")]
        public int Id
        {
            get;
            private set;
        }
    }
}
