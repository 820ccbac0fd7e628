/*
 * Exercises the body-worn live streaming client against a self-hosted server. One test activates a
 * camera, reads back the event feed, and then sends an activation with an empty serial. The other
 * checks the TLS settings map built from TlsOptions, and that SelfHosted.Create rejects an empty
 * extra string array.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvonex.BodyWornLive;
using Xunit;

namespace Telvonex.Tests
{
    public class BodyWornLiveTests
    {
        [Fact]
        public async Task ActivatedDeviceShowsInTheEventsAndAnActivationWithoutSerialFails()
        {
            // The connector stand-in beside the library answers; a server address of its own keeps this test's activations apart.
            var streamer = SelfHosted.Create($"test-{Guid.NewGuid():N}:8443", TlsOptions.InsecureTrustAny(), Authentication.WithUsernamePassword("user", "pw"));
            await streamer.ActivateStreamingAsync(new BodyWornCamera("system-1", "serial-9", "w1", "Wearer"));

            var events = new List<LiveEvent>();
            // The await foreach has to finish, so this expects GetEventsAsync to end once it has
            // delivered the pending events rather than wait for more.
            await foreach (var liveEvent in streamer.GetEventsAsync()) events.Add(liveEvent);
            var active = Assert.IsType<StreamActiveEvent>(Assert.Single(events));
            Assert.Equal(("system-1", "serial-9"), (active.Device.SystemId, active.Device.Serial));

            // An empty serial must fail with LiveStreamingException, and its message is expected
            // to name the system id so the failing camera can be told apart.
            var error = await Assert.ThrowsAsync<LiveStreamingException>(() => streamer.ActivateStreamingAsync(new BodyWornCamera("system-1", "", "w1", "Wearer")));
            Assert.Contains("system-1", error.Message);
        }

        [Fact]
        public void TlsMapPrefersPinOverCaAndNamesTheIgnoreNameMode()
        {
            Assert.Equal("VerifyPinnedServerCertificate", TlsOptions.InsecurePinnedServerCertificate("PEM").ToSelfHostedTlsMap()["kind"]);
            // The ignore-server-name mode is expected to carry the CA text under the "ca" key next
            // to its kind.
            var ignoreName = TlsOptions.InsecureCustomCACertificatesIgnoreServerName("CA").ToSelfHostedTlsMap();
            Assert.Equal("VerifySelfSignedIgnoreServerName", ignoreName["kind"]);
            Assert.Equal("CA", ignoreName["ca"]);
            Assert.Throws<ArgumentException>(() => SelfHosted.Create("a", TlsOptions.InsecureTrustAny(), Authentication.WithUsernamePassword("u", "p"), new string[0]));
        }
    }
}
