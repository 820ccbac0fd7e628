using System;
using System.Threading;
using System.Threading.Tasks;
using SDKHelper.RequestManager.Credential;
using SDKHelper.RequestManager.ServerInfo;

namespace SDKHelper.RequestManager.Service
{
    /// <summary>
    /// Defines the contract for services that send various types of requests to the server.
    /// </summary>
    public interface ISendRequestService
    {
        /// <summary>
        /// Sends a request to the server to retrieve credential information for a specified device.
        /// </summary>
        /// <param name="deviceGuid">The GUID of the video unit for which credentials are being requested.</param>
        /// <param name="recipientId">The GUID of the user who should receive the notification to confirm the request.</param>
        /// <param name="cancellationToken">A token to cancel the asynchronous operation if needed.</param>
        /// <returns>A <see cref="CredentialInfo"/> object containing the requested credential data.</returns>
        Task<CredentialInfo> SendCredentialRequestToServerAsync(Guid deviceGuid, Guid recipientId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends a request to the server to retrieve server information.
        /// </summary>
        /// <param name="recipientId">The GUID of the user who should receive the notification to confirm the request.</param>
        /// <param name="cancellationToken">A token to cancel the asynchronous operation if needed.</param>
        /// <returns>
        /// A <see cref="ServerInfoData"/> instance populated with server info,
        /// or the default value if the request fails.
        /// </returns>
        Task<ServerInfoData> SendServerInfoRequestToServerAsync(Guid recipientId, CancellationToken cancellationToken = default);
    }
}
