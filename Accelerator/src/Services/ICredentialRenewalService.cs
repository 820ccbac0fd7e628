using SDKHelper.RequestManager.Credential;
using System;

namespace Accelerator.Services
{
    /// <summary>
    /// Builds cache entries whose timers renew the credential before it expires.
    /// </summary>
    public interface ICredentialRenewalService : IDisposable
    {
        CredentialData CreateCredentialData(Guid videoUnitGuid, CredentialInfo credential, DateTime? latestRequestTime = null);
    }
}
