using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SDKHelper.CgiClient.Network
{
    /// <summary>
    /// Interface for interacting with remote devices via CGIs.
    /// </summary>
    internal interface IDeviceClient
    {
        /// <summary>
        /// Sends an asynchronous HTTP GET request to the specified device.
        /// </summary>
        /// <param name="device">The target device to send the GET request to.</param>
        /// <param name="path">The API endpoint path.</param>
        /// <param name="query">Optional query string to append to the path.</param>
        /// <param name="allowedPublicKey">Optional public key to validate server certificates.</param>
        /// <param name="ct">Optional cancellation token to cancel the request.</param>
        /// <returns>The response content as a string.</returns>
        Task<string> GetAsync(
            Device device, 
            string path,
            string query,
            string allowedPublicKey,
            CancellationToken ct = default);

        /// <summary>
        /// Sends an asynchronous HTTP POST request to the specified device.
        /// </summary>
        /// <param name="device">The target device to send the POST request to.</param>
        /// <param name="path">The API endpoint path.</param>
        /// <param name="data">The data to send in the POST request body.</param>
        /// <param name="allowedPublicKey">Optional public key to validate server certificates.</param>
        /// <param name="contentType">Optional content type for the POST request.</param>
        /// <param name="ct">Optional cancellation token to cancel the request.</param>
        /// <returns>The response content as a string.</returns>
        Task<string> PostAsync(
            Device device,
            string path,
            IPostData data,
            string allowedPublicKey,
            string contentType = null, 
            CancellationToken ct = default);
    }
}
