using SDKHelper.RequestManager.Credential;
using System;
using System.Threading.Tasks;

namespace Accelerator.Services
{
    /// <summary>
    /// Creates new temporary credentials for a video unit.
    /// </summary>
    public interface ICredentialFactory
    {
        Task<CredentialInfo> CreateCredentialAsync(Guid videoUnitGuid);
    }
}
