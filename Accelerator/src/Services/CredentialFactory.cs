/*
 * Turns the SDK's temporary unit credential call into a CredentialInfo. Only a non-null result
 * whose VideoUnitResult is Completed becomes an Active credential with user name, password and
 * expiry. Every other outcome is tracked and logged and returns state UnsupportedDevice with no
 * user name or password.
 */
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Plugin.Extensions;
using SDKHelper.RequestManager.Credential;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Accelerator.Services
{
    /// <summary>
    /// Manages credentials for a video unit.
    /// </summary>
    public class CredentialFactory : ICredentialFactory
    {
        private readonly IEngine engine;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialFactory"/> class.
        /// </summary>
        /// <param name="engine">The Genetec engine instance.</param>
        public CredentialFactory(IEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Fetches new credentials from the Genetec API.
        /// </summary>
        /// <param name="videoUnitGuid">The GUID of the video unit for which to fetch credentials.</param>
        /// <returns>A task representing the asynchronous operation, containing the credential response.</returns>
        public async Task<CredentialInfo> CreateCredentialAsync(Guid videoUnitGuid)
        {
            // Requires the injected IEngine to be the concrete Engine; any other implementation
            // throws InvalidCastException, which propagates to the caller.
            var credentialsResult = await ((Engine)engine).GetTemporaryUnitCredentialsAsync(videoUnitGuid);

            if (credentialsResult != null && credentialsResult.VideoUnitResult == Genetec.Sdk.VideoUnitResultType.Completed)
            {
                // NetworkCredential.Password hands the password back as a plain string.
                return new CredentialInfo()
                {
                    UserName = credentialsResult.Username,
                    Password = new NetworkCredential(string.Empty, credentialsResult.Password).Password,
                    ExpiryTime = credentialsResult.ExpiryTime,
                    CredentialsState = CredentialsState.Active
                };
            }
            else
            {
                // The result type, or "null" when nothing came back, is recorded before falling
                // through to the UnsupportedDevice reply.
                Tracker.Instance.TrackEvent("CreateCredentialAsync failed for video unit", "VideoUnitResultType", credentialsResult?.VideoUnitResult.ToString() ?? "null");
            }

            Log.Debug($"No credentials returned for {videoUnitGuid}");

            return new CredentialInfo()
            {
                CredentialsState = CredentialsState.UnsupportedDevice
            };
        }
    }
}
