/*
 * Gets device credentials and server info from the Accelerator server plugin through
 * SendRequestService. Replies are cached: a credential until its ExpiryTime, and server info once
 * a fetch returned a value. Failed or empty replies are not cached, so the next call asks again.
 */
using System;
using System.Collections.Concurrent;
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
        private readonly ConcurrentDictionary<Guid, CredentialInfo> credentials = new ConcurrentDictionary<Guid, CredentialInfo>();
        private ServerInfoData serverInfo;

        public ClientCredentialService(IEngine engine, Guid pluginId, ITracker tracker)
        {
            this.sendRequestService = new SendRequestService(engine);
            this.pluginId = pluginId;
            this.tracker = tracker;
        }

        public async Task<CredentialInfo> GetCredentialForItemAsync(Guid videoUnitGuid, CancellationToken cancellationToken = default)
        {
            if (credentials.TryGetValue(videoUnitGuid, out var cached) && cached.ExpiryTime > DateTime.UtcNow)
            {
                return cached;
            }

            var credential = await sendRequestService.SendCredentialRequestToServerAsync(videoUnitGuid, pluginId, cancellationToken);
            if (credential?.CredentialsState == CredentialsState.Active)
            {
                credentials[videoUnitGuid] = credential;
            }
            else
            {
                tracker.TrackEvent("Credential Request Failed", "State", credential?.CredentialsState);
            }

            return credential;
        }

        public async Task<ServerInfoData> FetchServerInfoAsync(CancellationToken ct = default)
        {
            if (serverInfo != null)
            {
                return serverInfo;
            }

            var info = await sendRequestService.SendServerInfoRequestToServerAsync(pluginId, ct);
            if (info != null && info.AdminToolPluginRunning)
            {
                serverInfo = info;
            }

            return info;
        }
    }
}
