/*
 * Object classification payload, written into scenario requests and also read back through the
 * configuration capabilities response data.
 */
namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class ApiRequestObjectClassification
    {
        public ApiRequestObjectClassification(string type, IList<ApiRequestObjectClassificationSubType> subTypes = null)
        {
            this.Type = type;
            this.SubTypes = subTypes;
        }

        [JsonProperty("type")]
        public string Type { get; private set; }

        /// <summary>
        /// Left out of the JSON when null, so a classification built with only a type serializes as
        /// just {"type": ...}.
        /// </summary>
        [JsonProperty("subTypes", NullValueHandling = NullValueHandling.Ignore)]
        public IList<ApiRequestObjectClassificationSubType> SubTypes { get; private set; }
    }

    /// <summary>
    /// A single subtype entry, nested under a classification's subTypes list.
    /// </summary>
    public class ApiRequestObjectClassificationSubType
    {
        public ApiRequestObjectClassificationSubType(string type)
        {
            this.Type = type;
        }

        [JsonProperty("type")]
        public string Type { get; private set; }
    }
}
