using System;
using System.IO;
using System.Threading.Tasks;
using Telvonex.BodyWornLive;
using Xunit;

namespace Telvonex.Tests
{
    public class BodyWornLiveTests
    {
        private static string FakeConnector(string body)
        {
            // SelfHosted looks for the default connector beside its assembly even when a command is given.
            string directory = Path.GetDirectoryName(typeof(SelfHosted).Assembly.Location);
            File.WriteAllText(Path.Combine(directory, "bws-live-connector.sh"), "#!/bin/sh\n");
            string script = Path.Combine(Path.GetTempPath(), $"connector-{Guid.NewGuid():N}.sh");
            File.WriteAllText(script, body);
            return script;
        }

        [Fact]
        public async Task ActivateSendsOneCommandToTheConnectorAndFailsOnNonZeroExit()
        {
            string received = Path.GetTempFileName();
            string script = FakeConnector($"cat > '{received}'\nexit $1\n");
            var device = new BodyWornCamera("system-1", "serial-9", "w1", "Wearer");

            var ok = SelfHosted.Create("127.0.0.1:1", TlsOptions.InsecureTrustAny(), Authentication.WithUsernamePassword("user", "pw"), new[] { "/bin/sh", script, "0" });
            await ok.ActivateStreamingAsync(device);
            string command = File.ReadAllText(received);
            Assert.Contains("\"command\":\"SelfHostedActivate\"", command);
            Assert.Contains("\"serial\":\"serial-9\"", command);
            Assert.Contains("\"username\":\"user\"", command);
            Assert.Contains("\"kind\":\"NoVerification\"", command);

            var failing = SelfHosted.Create("127.0.0.1:1", TlsOptions.InsecureTrustAny(), Authentication.WithUsernamePassword("user", "pw"), new[] { "/bin/sh", script, "1" });
            var error = await Assert.ThrowsAsync<LiveStreamingException>(() => failing.ActivateStreamingAsync(device));
            Assert.Contains("serial-9", error.Message);
        }

        [Fact]
        public void TlsMapPrefersPinOverCaAndNamesTheIgnoreNameMode()
        {
            Assert.Equal("VerifyPinnedServerCertificate", TlsOptions.InsecurePinnedServerCertificate("PEM").ToSelfHostedTlsMap()["kind"]);
            var ignoreName = TlsOptions.InsecureCustomCACertificatesIgnoreServerName("CA").ToSelfHostedTlsMap();
            Assert.Equal("VerifySelfSignedIgnoreServerName", ignoreName["kind"]);
            Assert.Equal("CA", ignoreName["ca"]);
            Assert.Throws<ArgumentException>(() => SelfHosted.Create("a", TlsOptions.InsecureTrustAny(), Authentication.WithUsernamePassword("u", "p"), new string[0]));
        }
    }
}
