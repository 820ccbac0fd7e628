/*
 * Holds one cached credential with the renewal timer built for it and the last time it was
 * requested. The owner passes in the timer and its Elapsed handler. Dispose stops the timer,
 * detaches that handler and disposes the timer, so disposing an entry ends its renewal.
 * LatestRequestTime starts at the given time or UTC now and changes only through
 * UpdateRequestTime.
 */
using SDKHelper.RequestManager.Credential;
using System;
using System.Timers;

namespace Accelerator.Services
{
    /// <summary>
    /// Represents credentials with associated renewal timer and latest request time.
    /// </summary>
    public sealed class CredentialData : IDisposable
    {
        private readonly Timer renewalTimer;
        /// <summary>
        /// Kept so Dispose can unsubscribe exactly the handler attached to the timer; a null
        /// handler skips the unsubscribe.
        /// </summary>
        private readonly ElapsedEventHandler renewalTimerElapsedHandler;
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialData"/> class.
        /// </summary>
        /// <param name="credential">The credential information.</param>
        /// <param name="timer">The renewal timer for the credentials.</param>
        /// <param name="latestRequestTime">The latest request time (optional).</param>
        /// <param name="elapsedEventHandler">The ElapsedEventHandler for the renewal timer.</param>
        public CredentialData(CredentialInfo credential, Timer timer, ElapsedEventHandler elapsedEventHandler, DateTime? latestRequestTime = null)
        {
            Credential = credential;
            renewalTimer = timer;
            renewalTimerElapsedHandler = elapsedEventHandler;
            // A null argument stamps a new entry with the current UTC time; a given value carries
            // over an earlier request time.
            LatestRequestTime = latestRequestTime ?? DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the latest request time for the credentials.
        /// </summary>
        public DateTime LatestRequestTime { get; private set; }

        /// <summary>
        /// Gets the credential information.
        /// </summary>
        public CredentialInfo Credential { get; }

        /// <summary>
        /// Updates the latest request time to the current UTC time.
        /// </summary>
        public void UpdateRequestTime()
        {
            LatestRequestTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Disposes the renewal timer if applicable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing, so the timer is stopped and disposed at most once.
            if (disposed)
            {
                return;
            }

            // A null timer leaves nothing to stop, but the entry is still marked disposed.
            if (disposing && renewalTimer != null)
            {
                renewalTimer.Stop();
                if (renewalTimerElapsedHandler != null)
                {
                    renewalTimer.Elapsed -= renewalTimerElapsedHandler;
                }

                renewalTimer.Dispose();
            }

            disposed = true;
        }
    }
}
