/*
 * Gets device credentials and server info from the Accelerator server plugin through
 * SendRequestService. The plugin caches and renews credentials itself, and the coordinator stops
 * fetching server info after one completed fetch, so nothing is cached here; a reply that is not
 * Active is tracked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using SDKHelper.RequestManager.Credential;
using SDKHelper.RequestManager.ServerInfo;
using SDKHelper.RequestManager.Service;
using Telvonex.ApplicationTracking;

namespace SDKHelper.UI.Services
{
    public class ClientCredentialService : IClientCredentialService
    {
        private readonly ISendRequestService sendRequestService;
        private readonly Guid pluginId;
        private readonly ITracker tracker;

        public ClientCredentialService(IEngine engine, Guid pluginId, ITracker tracker)
        {
            this.sendRequestService = new SendRequestService(engine);
            this.pluginId = pluginId;
            this.tracker = tracker;
        }

        public async Task<CredentialInfo> GetCredentialForItemAsync(Guid videoUnitGuid, CancellationToken cancellationToken = default)
        {
            var credential = await sendRequestService.SendCredentialRequestToServerAsync(videoUnitGuid, pluginId, cancellationToken);
            if (credential?.CredentialsState != CredentialsState.Active)
            {
                tracker.TrackEvent("Credential Request Failed", "State", credential?.CredentialsState);
            }

            return credential;
        }

        public Task<ServerInfoData> FetchServerInfoAsync(CancellationToken ct = default)
        {
            return sendRequestService.SendServerInfoRequestToServerAsync(pluginId, ct);
        }
    }
}
