/*
 * Gives every cached credential a one-shot timer that fires RenewalLeadTime before it expires.
 * When it fires, a unit that was requested within InactivityLimit gets a new credential through
 * the manager's create-and-cache routine, which replaces the entry; a unit not requested for
 * that long, or whose renewal fails, leaves the cache. Dispose ends every entry's timer.
 */
using Telvonex.LoggerRegistryConfig;
using SDKHelper.RequestManager.Credential;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Timers;

namespace Accelerator.Services
{
    public sealed class CredentialRenewalService : ICredentialRenewalService
    {
        public static readonly TimeSpan RenewalLeadTime = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan InactivityLimit = TimeSpan.FromHours(1);

        private readonly ConcurrentDictionary<Guid, CredentialData> credentials;
        private readonly Func<Guid, Task<CredentialInfo>> createAndCacheCredentialAsync;
        private volatile bool disposed;

        public CredentialRenewalService(ConcurrentDictionary<Guid, CredentialData> credentials, Func<Guid, Task<CredentialInfo>> createAndCacheCredentialAsync)
        {
            this.credentials = credentials;
            this.createAndCacheCredentialAsync = createAndCacheCredentialAsync;
        }

        public CredentialData CreateCredentialData(Guid videoUnitGuid, CredentialInfo credential, DateTime? latestRequestTime = null)
        {
            var dueIn = credential.ExpiryTime - DateTime.UtcNow - RenewalLeadTime;
            var timer = new Timer(Math.Max(1000, Math.Min(int.MaxValue, dueIn.TotalMilliseconds))) { AutoReset = false };
            ElapsedEventHandler handler = (sender, e) => RenewAsync(videoUnitGuid);
            timer.Elapsed += handler;
            var data = new CredentialData(credential, timer, handler, latestRequestTime);
            timer.Start();
            return data;
        }

        public void Dispose()
        {
            disposed = true;
            foreach (var key in credentials.Keys)
            {
                Remove(key);
            }
        }

        private async void RenewAsync(Guid videoUnitGuid)
        {
            if (disposed || !credentials.TryGetValue(videoUnitGuid, out var entry))
            {
                return;
            }

            try
            {
                if (DateTime.UtcNow - entry.LatestRequestTime > InactivityLimit)
                {
                    Log.Debug($"Credential for {videoUnitGuid} not requested recently. Removing from cache.");
                    Remove(videoUnitGuid);
                    return;
                }

                var renewed = await createAndCacheCredentialAsync(videoUnitGuid);
                if (renewed.CredentialsState != CredentialsState.Active)
                {
                    Log.Debug($"Could not renew credential for {videoUnitGuid}. Removing from cache.");
                    Remove(videoUnitGuid);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Renewing credential for {videoUnitGuid} failed", ex);
                Remove(videoUnitGuid);
            }
        }

        private void Remove(Guid videoUnitGuid)
        {
            if (credentials.TryRemove(videoUnitGuid, out var entry))
            {
                entry.Dispose();
            }
        }
    }
}
