using System;
using System.Threading;
using System.Threading.Tasks;
using SDKHelper.RequestManager.Credential;
using SDKHelper.RequestManager.ServerInfo;

namespace SDKHelper.UI.Services
{
    /// <summary>
    /// Service interface for retrieving credential information used to access and configure
    /// TELVONEX video units via the HTTP client.
    /// </summary>
    public interface IClientCredentialService
    {
        /// <summary>
        /// Retrieves credential information for a device, either from a database cache or by sending a running request to the server.
        /// </summary>
        /// <param name="videoUnitGuid">The GUID of the device for which to retrieve credentials.</param>
        /// <param name="cancellationToken">A token to cancel the async operation.</param>
        /// <returns>
        /// A <see cref="CredentialInfo"/> containing the credential details, or default if not available.
        /// </returns>
        Task<CredentialInfo> GetCredentialForItemAsync(Guid videoUnitGuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Fetches server info from the Entity Management server, either from a database cache or by sending a request if cache is invalid.
        /// </summary>
        /// <param name="ct">Cancellation token to cancel the fetching.</param>
        /// <returns>A populated <see cref="ServerInfoData"/> instance, or the default value if not available.</returns>
        Task<ServerInfoData> FetchServerInfoAsync(CancellationToken ct = default);
    }
}
