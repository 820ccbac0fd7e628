using SDKHelper.RequestManager.Credential;
using System;
using System.Threading.Tasks;

namespace Accelerator.Services
{
    /// <summary>
    /// Hands out cached temporary credentials for video units.
    /// </summary>
    public interface ICredentialManager : IDisposable
    {
        Task<CredentialInfo> TryGetCredentialAsync(Guid videoUnitGuid);
    }
}
