/*
 * Talks to the camera's object analytics control endpoint by sending JSON requests whose method
 * field selects the operation. Every request first resolves the API version through
 * GetSupportedAoaVersionAsync, which is cached per instance. Every post goes through PostAsync,
 * which turns an error envelope in the reply into an exception. Read-only queries parse
 * getConfiguration into typed objects. Scenario changes instead read it as a raw JObject, edit the
 * scenarios array in place and post the whole params object back with setConfiguration, so fields
 * the typed classes do not model are sent back unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SDKHelper.CgiClient.JsonParsing.Aoa;
using SDKHelper.CgiClient.JsonParsing.Aoa.Scenario;
using SDKHelper.CgiClient.Network;
using SDKHelper.CgiClient.Network.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SDKHelper.CgiClient
{
    /// <summary>
    /// CGI client for Telvonex Object Analytics (AOA).
    /// Reads scenarios from <c>getConfiguration</c> and manages them through the camera CGI.
    /// </summary>
    public sealed class ObjectAnalyticsCgiClient : IObjectAnalyticsCgiClient
    {
        /// <summary>
        /// Single endpoint for all calls; the operation is chosen by the method field of the JSON
        /// body, not by the URL.
        /// </summary>
        private const string CgiPath = "local/objectanalytics/control.cgi";
        private const string ContentType = "application/json";
        private const int MaxScenarioNameLength = 15;
        /// <summary>
        /// Sent only with setConfiguration; the other requests are built from ApiRequestData.
        /// </summary>
        private const string DefaultAoaContext = "TELVONEX Accelerator";
        private const string MethodGetConfig = "getConfiguration";
        /// <summary>
        /// Compared case-insensitively with each device's type, both when counting sensors and when
        /// choosing which devices to mark active.
        /// </summary>
        private const string CameraDeviceType = "camera";

        private readonly Device device;
        private readonly IDeviceClient deviceClient;
        // Camera-supported AOA API version. Fetched lazily on first request via
        // getSupportedVersions and cached for the lifetime of the client; reused
        // across all subsequent AOA calls to this device.
        private string supportedAoaVersion;

        public ObjectAnalyticsCgiClient(Device device)
        {
            this.device = device;
            deviceClient = new DeviceClient(null);
        }

        public async Task<List<ApiResponseScenario>> GetScenariosAsync(CancellationToken ct)
        {
            var configurationData = await GetConfigurationDataAsync(ct).ConfigureAwait(false);
            // A reply without data or without scenarios yields an empty list, so callers never
            // receive null here.
            return configurationData?.Scenarios ?? new List<ApiResponseScenario>();
        }

        public async Task<bool> IsMultiSensorAsync(CancellationToken ct)
        {
            var configurationData = await GetConfigurationDataAsync(ct).ConfigureAwait(false);
            // Counts only non-null devices whose type equals camera, ignoring case; a missing
            // configuration or devices list counts as 0, so one camera gives false and two give
            // true.
            return (configurationData?.Devices?.Count(deviceItem =>
                deviceItem != null &&
                string.Equals(deviceItem.Type, CameraDeviceType, StringComparison.OrdinalIgnoreCase)) ?? 0) > 1;
        }

        public async Task<List<ApiRequestObjectClassification>> GetConfigurationCapabilitiesAsync(CancellationToken ct)
        {
            const string methodName = "getConfigurationCapabilities";
            var version = await GetSupportedAoaVersionAsync(ct).ConfigureAwait(false);
            var requestData = new ApiRequestData(methodName, version);
            var requestJson = JsonConvert.SerializeObject(requestData);
            var responseJson = await PostAsync(requestJson, ct).ConfigureAwait(false);

            var parsed = JsonConvert
                .DeserializeObject<ApiResponseConfigurationCapabilities>(responseJson);

            var result = parsed?.Data?.ObjectClassifications;
            // Missing data and an empty list both give a new empty list; otherwise the
            // deserialized list itself is returned.
            if (result == null || result.Count == 0)
            {
                return new List<ApiRequestObjectClassification>();
            }
            return result;
        }

        public async Task SetScenarioObjectClassificationAsync(
            string scenarioName,
            List<ApiRequestObjectClassification> objectClassifications,
            CancellationToken ct)
        {
            ValidateScenarioName(scenarioName);

            // paramsToken is a node inside the parsed reply, so edits made below to its scenarios
            // or devices are exactly what WriteConfigurationAsync sends.
            var (apiVersion, paramsToken, scenarios) = await ReadConfigurationAsync(ct).ConfigureAwait(false);
            if (scenarios == null)
            {
                // When the camera reports no scenarios array, a new one is attached to params so
                // that the scenario added below is included in the write.
                scenarios = new JArray();
                paramsToken["scenarios"] = scenarios;
            }

            // Names match exactly and case-sensitively; if names are duplicated, only the first
            // match is changed.
            JObject matchingScenario = scenarios
                .OfType<JObject>()
                .FirstOrDefault(s => string.Equals((string)s["name"], scenarioName, StringComparison.Ordinal));

            if (matchingScenario != null)
            {
                // A null list is written as JSON null rather than removing the property; otherwise
                // a copy of the caller's list is serialized.
                matchingScenario["objectClassifications"] = objectClassifications == null
                    ? JValue.CreateNull()
                    : JToken.FromObject(new List<ApiRequestObjectClassification>(objectClassifications));
            }
            else
            {
                // With no scenario of that name, a new motion scenario with the next id is
                // appended.
                scenarios.Add(JToken.FromObject(CreateNewMotionScenario(scenarioName, objectClassifications, scenarios, paramsToken)));
            }

            // Runs whether the scenario was updated or created, so the written devices get
            // isActive true for camera-type entries and lose the property otherwise.
            SetCameraDevicesActive(paramsToken);
            await WriteConfigurationAsync(apiVersion, paramsToken, ct).ConfigureAwait(false);
        }

        public async Task DeleteScenarioAsync(string scenarioName, CancellationToken ct)
        {
            ValidateScenarioName(scenarioName);

            var (apiVersion, configParams, scenarios) = await ReadConfigurationAsync(ct).ConfigureAwait(false);
            // Nothing to delete, so it returns without posting, as it also does when no name
            // matches.
            if (scenarios == null)
            {
                return;
            }

            var matchingScenario = scenarios
                .OfType<JObject>()
                .FirstOrDefault(s => string.Equals((string)s["name"], scenarioName, StringComparison.Ordinal));

            if (matchingScenario == null)
            {
                return;
            }

            // Removing the token detaches it from the array inside configParams, so the write
            // sends the list without it; device flags are not touched on this path, unlike the set
            // path.
            matchingScenario.Remove();
            await WriteConfigurationAsync(apiVersion, configParams, ct).ConfigureAwait(false);
        }

        private static void ValidateScenarioName(string scenarioName)
        {
            if (string.IsNullOrWhiteSpace(scenarioName))
            {
                throw new ArgumentException("Scenario name is required.", nameof(scenarioName));
            }

            // Checked before any request, so a 16-character name throws without contacting the
            // camera.
            if (scenarioName.Length > MaxScenarioNameLength)
            {
                throw new ArgumentException($"Scenario name must be at most {MaxScenarioNameLength} characters.", nameof(scenarioName));
            }
        }

        /// <summary>
        /// Detects an error envelope in the JSON body of a CGI response
        /// (<c>{ "error": { "code": N, "message": "..." } }</c>) and surfaces it as an exception
        /// rather than treating the response as success.
        /// </summary>
        private static void ValidateAoaResponse(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return;
            }

            // Bodies that are empty or do not start with { or [ after leading whitespace are not
            // treated as JSON and pass through unchecked.
            var trimmed = responseJson.TrimStart();
            if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '['))
            {
                return;
            }

            ApiResponseEnvelope envelope;
            try
            {
                envelope = JsonConvert.DeserializeObject<ApiResponseEnvelope>(responseJson);
            }
            catch (JsonException ex)
            {
                // Malformed JSON becomes an InvalidOperationException, with the parse error kept
                // as the inner exception.
                throw new InvalidOperationException("Failed to parse AOA CGI JSON response.", ex);
            }

            // Only a parsed envelope with HasError set throws, carrying the reply's method name,
            // error code and message.
            if (envelope != null && envelope.HasError)
            {
                throw new AoaCgiException(envelope.Method, envelope.Error.Code, envelope.Error.Message);
            }
        }

        private static void SetCameraDevicesActive(JObject configParams)
        {
            // Without a devices array there is nothing to update, and params stay as they were
            // read.
            if (!(configParams["devices"] is JArray devices))
            {
                return;
            }

            foreach (var device in devices.OfType<JObject>())
            {
                if (string.Equals((string)device["type"], CameraDeviceType, StringComparison.OrdinalIgnoreCase))
                {
                    device["isActive"] = true;
                }
                else
                {
                    device.Remove("isActive");
                }
            }
        }

        private async Task<ApiResponseConfigurationData> GetConfigurationDataAsync(CancellationToken ct)
        {
            var version = await GetSupportedAoaVersionAsync(ct).ConfigureAwait(false);
            var requestData = new ApiRequestData(MethodGetConfig, version);
            var requestJson = JsonConvert.SerializeObject(requestData);
            var responseJson = await PostAsync(requestJson, ct).ConfigureAwait(false);

            var parsed = JsonConvert
                .DeserializeObject<ApiResponseData<ApiResponseConfigurationData>>(responseJson);
            // Null when the reply or its data is missing; the public readers turn that into empty
            // or false results.
            return parsed?.Data;
        }

        /// <summary>
        /// Reads the full params object from <c>getConfiguration</c>. Returns it along with
        /// the scenarios array, or null when the response has none.
        /// </summary>
        private async Task<(string ApiVersion, JObject Params, JArray Scenarios)> ReadConfigurationAsync(CancellationToken ct)
        {
            var apiVersion = await GetSupportedAoaVersionAsync(ct).ConfigureAwait(false);
            var requestData = new ApiRequestData(MethodGetConfig, apiVersion);
            var requestJson = JsonConvert.SerializeObject(requestData);
            var responseJson = await PostAsync(requestJson, ct).ConfigureAwait(false);

            JObject root;
            try
            {
                // Parsing into a JObject keeps every field of the reply, so the parts this class
                // does not edit can be written back as received.
                root = JObject.Parse(responseJson);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("Could not parse getConfiguration response JSON.", ex);
            }

            // The configuration is taken from params, or from data when params is absent or not an
            // object.
            var paramsToken = root["params"] as JObject ?? root["data"] as JObject;
            if (paramsToken == null)
            {
                throw new InvalidOperationException("getConfiguration response did not contain a JSON object at 'params' (or 'data').");
            }

            // Null when scenarios is missing or not an array; the set path then creates one and
            // the delete path stops.
            var scenarios = paramsToken["scenarios"] as JArray;
            return (apiVersion, paramsToken, scenarios);
        }

        private async Task WriteConfigurationAsync(string apiVersion, JObject configParams, CancellationToken ct)
        {
            var request = new JObject
            {
                ["apiVersion"] = apiVersion,
                ["context"] = DefaultAoaContext,
                ["method"] = "setConfiguration",
                ["params"] = configParams
            };
            var requestJson = JsonConvert.SerializeObject(request, Formatting.None);
            // The reply is not read further, but PostAsync still throws if the camera answers with
            // an error envelope.
            await PostAsync(requestJson, ct).ConfigureAwait(false);
        }

        private ApiRequestNewScenario CreateNewMotionScenario(
            string scenarioName,
            List<ApiRequestObjectClassification> objectClassifications,
            JArray scenarios,
            JObject paramsToken)
        {
            var nextId = GetNextScenarioId(scenarios);
            var deviceIds = GetDeviceIds(paramsToken);
            // The four corners span -1 to 1 on both axes, giving a single include area over the
            // whole range.
            const double cornerMin = -1.0;
            const double cornerMax = 1.0;
            var cornerPoints = new List<double[]>
            {
                new[] { cornerMin, cornerMin },
                new[] { cornerMin, cornerMax },
                new[] { cornerMax, cornerMax },
                new[] { cornerMax, cornerMin }
            };
            // Copied so that later changes to the caller's list do not alter the request; null
            // stays null.
            var classifications = objectClassifications == null
                ? null
                : new List<ApiRequestObjectClassification>(objectClassifications);

            return new ApiRequestNewScenario(
                nextId,
                scenarioName,
                "motion",
                deviceIds
                    .Select(deviceId => new ScenarioDevice(deviceId))
                    .ToList(),
                new List<ApiRequestScenarioFilter>(),
                classifications,
                new List<ApiRequestTriggerIncludeArea> { new ApiRequestTriggerIncludeArea(cornerPoints) },
                null);
        }

        private int GetNextScenarioId(JArray scenarios)
        {
            // Missing or null ids are skipped, and a null or id-less array gives 0; for ids 3 and
            // 7 the maximum is 7 and the result 8, while with no ids the result is 1.
            var maxExistingId = scenarios?
                .OfType<JObject>()
                .Select(s => (int?)s["id"])
                .Where(id => id.HasValue)
                .DefaultIfEmpty(0)
                .Max() ?? 0;

            return maxExistingId != 0 ? maxExistingId + 1 : 1;
        }

        private List<int> GetDeviceIds(JObject param)
        {
            var deviceIds = new List<int>();
            // With no devices array, the scenario is bound to device id 1.
            if (!(param["devices"] is JArray devices))
            {
                deviceIds.Add(1);
                return deviceIds;
            }

            foreach (var device in devices.OfType<JObject>())
            {
                var idToken = device["id"];
                if (idToken == null)
                {
                    continue;
                }

                // Integer ids are taken directly and other ids are parsed from text, so ids 1, "2"
                // and "x" yield 1 and 2; entries without an id are skipped.
                if (idToken.Type == JTokenType.Integer)
                {
                    deviceIds.Add(idToken.Value<int>());
                    continue;
                }

                if (int.TryParse(idToken.ToString(), out var parsed))
                {
                    deviceIds.Add(parsed);
                }
            }

            // Falls back to device 1 when no entry yields a usable id, the same result as when
            // devices are absent.
            if (deviceIds.Count == 0)
            {
                deviceIds.Add(1);
            }

            return deviceIds;
        }

        /// <summary>
        /// Asks the camera which AOA API versions it supports (via <c>getSupportedVersions</c>)
        /// and returns the first one the client recognizes. Throws if the camera does not
        /// expose a compatible version. The result is cached on the client so the round-trip
        /// only happens once per <see cref="ObjectAnalyticsCgiClient"/> instance.
        /// </summary>
        private async Task<string> GetSupportedAoaVersionAsync(CancellationToken ct)
        {
            if (!string.IsNullOrEmpty(supportedAoaVersion))
            {
                return supportedAoaVersion;
            }

            // Sent without a version, since this is the call that determines one.
            var requestJson = JsonConvert.SerializeObject(new ApiRequestData("getSupportedVersions"));
            var responseJson = await PostAsync(requestJson, ct).ConfigureAwait(false);

            var parsed = JsonConvert
                .DeserializeObject<ApiResponseData<ApiResponseVersions>>(responseJson);

            // Only an entry equal to 1.2 is accepted; Version equality compares every component,
            // so "1.2" matches while "1.2.0" carries a build number and does not.
            var version = parsed?.Data?.Versions
                ?.FirstOrDefault(v =>
                    new Version(v).Equals(new Version(1, 2)));

            if (version == null)
            {
                throw new InvalidOperationException("Couldn't get api version from camera.");
            }

            // Cached only after a match, so a failed lookup is tried again on the next call.
            supportedAoaVersion = version;
            return version;
        }

        private async Task<string> PostAsync(string payload, CancellationToken ct)
        {
            var response = await deviceClient.PostAsync(
                device,
                CgiPath,
                new StringPostData(payload),
                device.AllowedPublicKey,
                ContentType,
                ct).ConfigureAwait(false);

            // Applied to every reply, including getSupportedVersions and setConfiguration, before
            // any caller parses it.
            ValidateAoaResponse(response);

            return response;
        }

    }
}
