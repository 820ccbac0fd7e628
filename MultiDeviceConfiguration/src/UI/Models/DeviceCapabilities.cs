/*
 * Plain data holder for one device: credential state, whether the analytics app is installed and
 * running and its version, scenario data, object classifications and two flags.
 */
using System.Collections.Generic;
using SDKHelper.RequestManager.Credential;
using SDKHelper.CgiClient.JsonParsing.Aoa.Scenario;

namespace MultiDeviceConfiguration.UI.Models
{
    public class DeviceCapabilities
    {
        /// <summary>
        /// Defaults to Error until a credential is found, and ObjectClassifications starts as an
        /// empty list rather than null.
        /// </summary>
        public CredentialsState CredentialsState { get; set; } = CredentialsState.Error;
        public bool AOAInstalled { get; set; }
        public bool AOARunning { get; set; }
        public string AOAVersion { get; set; }
        public ApiResponseScenario TelvonexAccScenario { get; set; }
        public List<ApiRequestObjectClassification> ObjectClassifications { get; set; } = new List<ApiRequestObjectClassification>();
        public bool ScenarioEventReady { get; set; }
        public bool IsMultiSensor { get; set; }
    }
}
