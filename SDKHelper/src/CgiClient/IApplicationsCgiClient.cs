using System.Threading.Tasks;
using System.Threading;
using SDKHelper.CgiClient.Network.Applications;

namespace SDKHelper.CgiClient
{
    /// <summary>
    /// Interface for interacting with Application CGIs.
    /// </summary>
    public interface IApplicationsCgiClient
    {
        /// <summary>
        /// Retrieves the status of an application, including its license status
        /// and operational state.
        /// </summary>
        /// <param name="applicationName">The name of the application to query.</param>
        /// <param name="ct">Cancellation token to cancel the operation.</param>
        /// <returns>An <see cref="ApplicationStatusResult"/> containing license and running state.</returns>
        Task<ApplicationStatusResult> GetApplicationStatusAsync(string applicationName, CancellationToken ct);

        /// <summary>
        /// Starts, stops, restarts, or deletes an application.
        /// </summary>
        /// <param name="applicationName">The name of the application to control.</param>
        /// <param name="action">The action to perform (Start, Stop, Restart, or Remove).</param>
        /// <param name="ct">Cancellation token to cancel the operation.</param>
        /// <returns>True if the operation succeeded; otherwise, false.</returns>
        Task<bool> ControlApplicationAsync(string applicationName, ApplicationControlAction action, CancellationToken ct);
    }
}
