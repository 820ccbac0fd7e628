using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SDKHelper.CgiClient.JsonParsing.Aoa.Scenario;

namespace SDKHelper.CgiClient
{
    /// <summary>
    /// Interface for interacting with AOA CGIs.
    /// </summary>
    public interface IObjectAnalyticsCgiClient
    {
        /// <summary>
        /// Fetches all AOA scenarios as a list of ApiResponseScenario objects.
        /// </summary>
        /// <param name="ct">cancellation token to cancel the operation</param>
        /// <returns>A list of scenario objects parsed into ApiResponseScenario instances.</returns>
        Task<List<ApiResponseScenario>> GetScenariosAsync(CancellationToken ct);

        /// <summary>
        /// Determines if the connected device has multiple sensors.
        /// </summary>
        /// <param name="ct">cancellation token to cancel the operation</param>
        /// <returns>True if the device is multi-sensor, otherwise false.</returns>
        Task<bool> IsMultiSensorAsync(CancellationToken ct);

        /// <summary>
        /// Retrieves the list of available object classifications for scenarios on the device.
        /// </summary>
        /// <param name="ct">cancellation token to cancel the operation</param>
        /// <returns>A list of object classification options parsed into ApiRequestObjectClassification instances.</returns>
        Task<List<ApiRequestObjectClassification>> GetConfigurationCapabilitiesAsync(CancellationToken ct);

        /// <summary>
        /// Updates the object classification settings for the specified scenario.
        /// </summary>
        /// <param name="scenarioName">The name of the scenario to update.</param>
        /// <param name="objectClassifications">A list of object classifications parsed into ApiRequestObjectClassification instances to set.</param>
        /// <param name="ct">cancellation token to cancel the operation</param>
        Task SetScenarioObjectClassificationAsync(string scenarioName, List<ApiRequestObjectClassification> objectClassifications, CancellationToken ct);

        /// <summary>
        /// Deletes the scenario with the specified name.
        /// </summary>
        /// <param name="scenarioName">The name of the scenario to delete.</param>
        /// <param name="ct">cancellation token to cancel the operation</param>
        Task DeleteScenarioAsync(string scenarioName, CancellationToken ct);
    }
}
