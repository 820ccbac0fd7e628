/*
 * Checks, through a client credential service tied to the Accelerator role that Host starts as an
 * administrator, three outcomes: a known video unit gets active temporary credentials with a user
 * name and password, an unknown entity Guid reports an unsupported device, and a user who is not
 * an administrator is refused.
 */
using System.Threading.Tasks;
using Genetec.Sdk;
using SDKHelper.RequestManager.Credential;
using SDKHelper.UI.Services;
using Telvonex.ApplicationTracking;
using Xunit;

namespace Telvonex.Tests
{
    public class AcceleratorTests
    {
        [Fact]
        public async Task AdministratorsGetTemporaryUnitCredentialsOthersDoNot()
        {
            var (engine, plugin, role) = Host.StartAccelerator();
            using (plugin)
            {
                var unit = engine.CreateEntity("Door camera", EntityType.VideoUnit);
                var service = new ClientCredentialService(engine, role, TrackerFactory.Instance);

                var credential = await service.GetCredentialForItemAsync(unit.Guid);
                Assert.Equal(CredentialsState.Active, credential.CredentialsState);
                Assert.False(string.IsNullOrEmpty(credential.UserName));
                Assert.False(string.IsNullOrEmpty(credential.Password));

                Assert.Equal(CredentialsState.UnsupportedDevice, (await service.GetCredentialForItemAsync(System.Guid.NewGuid())).CredentialsState);

                // The same service object is reused, so the refusal expects the administrator flag
                // to be read on each request, not when the service was built.
                engine.LoggedUser.IsAdministrator = false;
                await Assert.ThrowsAsync<System.UnauthorizedAccessException>(() => service.GetCredentialForItemAsync(unit.Guid));
            }
        }
    }
}
