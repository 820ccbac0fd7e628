/*
 * Immutable request payload for one device in a scenario call; the values are fixed by the
 * constructor and written out as the JSON fields id, isActive, rotation and type.
 */
using Newtonsoft.Json;

namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    internal class ApiRequestDevice
    {
        public ApiRequestDevice(int id, bool isActive, int rotation, string type)
        {
            Id = id;
            IsActive = isActive;
            Rotation = rotation;
            Type = type;
        }

        [JsonProperty("id")]
        public int Id { get; }

        [JsonProperty("isActive")]
        public bool IsActive { get; }

        [JsonProperty("rotation")]
        public int Rotation { get; }

        [JsonProperty("type")]
        public string Type { get; }
    }
}
