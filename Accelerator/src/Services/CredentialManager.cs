/*
 * Caches temporary credentials per video unit GUID and hands them out. A request reuses a cached,
 * unexpired credential. Otherwise it asks CredentialFactory for a new one under a single semaphore
 * and caches it only when its state is Active. The cache and the same create-and-cache routine are
 * shared with CredentialRenewalService, which builds each entry with its renewal timer.
 */
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using SDKHelper.RequestManager.Credential;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Accelerator.Services
{
    /// <summary>
    /// Manages credentials for video units.
    /// </summary>
    public class CredentialManager : ICredentialManager, IDisposable
    {
        private readonly ICredentialFactory credentialFactory;
        /// <summary>
        /// Shared by reference with the renewal service; each value owns a renewal timer, so
        /// entries leaving the cache must be disposed.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CredentialData> credentials = new ConcurrentDictionary<Guid, CredentialData>();
        /// <summary>
        /// One permit: credential creation for all units runs one at a time, including calls coming
        /// through the renewal service.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private readonly ICredentialRenewalService renewalService;
        private bool disposedValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialManager"/> class.
        /// </summary>
        /// <param name="engine">The Genetec engine instance.</param>
        public CredentialManager(IEngine engine)
        {
            credentialFactory = new CredentialFactory(engine);
            renewalService = new CredentialRenewalService(credentials, CreateAndCacheCredentialAsync);
        }

        /// <summary>
        /// Attempts to retrieve credentials for a video unit.
        /// </summary>
        /// <param name="videoUnitGuid">The GUID of the video unit for which to retrieve credentials.</param>
        /// <returns>A task representing the asynchronous operation, containing the credential response.</returns>
        public async Task<CredentialInfo> TryGetCredentialAsync(Guid videoUnitGuid)
        {
            // A hit first refreshes LatestRequestTime, even when the credential turns out to be
            // expired.
            if (credentials.TryGetValue(videoUnitGuid, out CredentialData entry))
            {
                // Update request time
                entry.UpdateRequestTime();

                // Check if credential is still valid
                if (entry.Credential.ExpiryTime > DateTime.UtcNow)
                {
                    return entry.Credential;
                }

                Log.Debug($"Cached credential for {videoUnitGuid} has expired. Attempting to refresh.");

                // Attempt to refresh credential
                var newCredential = await CreateAndCacheCredentialAsync(videoUnitGuid);

                // On success the new entry has already replaced the old one, keeping the request
                // time just updated.
                if (newCredential.CredentialsState == CredentialsState.Active)
                {
                    return newCredential;
                }
                else
                {
                    Log.Debug($"Could not refresh credential for {videoUnitGuid}. Removing from cache.");

                    // A failed refresh is not cached, so the expired entry is dropped here and
                    // disposed to stop its timer; the next request takes the miss path.
                    if (credentials.TryRemove(videoUnitGuid, out CredentialData removedEntry))
                    {
                        removedEntry.Dispose();
                    }

                    return newCredential; // Return the result even if it's not valid (e.g., for error handling/debugging)
                }
            }
            else
            {
                Log.Debug($"No credential in cache for {videoUnitGuid}. Creating new one.");
            }

            // Misses are not rechecked under the semaphore: two concurrent misses for one unit
            // both call the factory in turn, and the second result replaces the first.
            return await CreateAndCacheCredentialAsync(videoUnitGuid);
        }

        /// <summary>
        /// Disposes resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes resources used by this instance.
        /// </summary>
        /// <param name="disposing">Whether to dispose managed resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    renewalService.Dispose(); // Let the service handle its disposal
                    semaphore.Dispose();
                }

                disposedValue = true;
            }
        }

        private async Task<CredentialInfo> CreateAndCacheCredentialAsync(Guid videoUnitGuid)
        {
            await semaphore.WaitAsync();

            try
            {
                var newCredential = await credentialFactory.CreateCredentialAsync(videoUnitGuid);

                // Non-active results are returned but not cached, so each later request for that
                // unit calls the factory again.
                if (newCredential.CredentialsState == CredentialsState.Active)
                {
                    AddOrUpdateCredential(videoUnitGuid, newCredential);
                    Log.Debug($"Fetched and cached credential for {videoUnitGuid}");
                }

                return newCredential;
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// A replaced entry passes its LatestRequestTime to the new one and is disposed, stopping
        /// its old timer before the new entry is stored.
        /// </summary>
        private void AddOrUpdateCredential(Guid videoUnitGuid, CredentialInfo credential)
        {
            credentials.AddOrUpdate(
                videoUnitGuid,
                key => renewalService.CreateCredentialData(key, credential),
                (key, oldEntry) =>
                {
                    var newData = renewalService.CreateCredentialData(key, credential, oldEntry.LatestRequestTime);
                    oldEntry.Dispose();
                    return newData;
                });
        }
    }
}
