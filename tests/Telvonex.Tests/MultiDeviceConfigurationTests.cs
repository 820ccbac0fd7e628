/*
 * Exercises the analytics setup for cameras against an in-process engine. One test drives an
 * event-action service through each action type and checks the event-to-action links it leaves on
 * a camera. One checks that a credential service's state passes unchanged into the reported device
 * capabilities. The last serves a local camera over HTTPS and checks that capability discovery
 * reads the camera's applications and object classifications, creates the scenario and its custom
 * events, and reports a stopped application. It also checks that a certificate validation mode
 * that includes the strict policy refuses that camera's certificate.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CameraStandIn;
using Genetec.Sdk;
using Genetec.Sdk.Actions.Alarm;
using Genetec.Sdk.Actions.Video;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video.HardwareSpecific.Telvonex;
using MultiDeviceConfiguration.UI.Services;
using Newtonsoft.Json.Linq;
using SDKHelper.CgiClient;
using SDKHelper.CgiClient.Network.Exceptions;
using SDKHelper.CgiClient.Network.Certificate;
using SDKHelper.Devices;
using SDKHelper.RequestManager.Credential;
using SDKHelper.UI.Services;
using Telvonex.ApplicationTracking;
using Xunit;

namespace Telvonex.Tests
{
    public class MultiDeviceConfigurationTests
    {
        /// <summary>
        /// The first test registers both of these names before it applies any action. The third
        /// test expects capability discovery to have created them.
        /// </summary>
        private const string OnEvent = "TELVONEX Object Analytics: Object Analytics: GenetecEvent On";
        private const string OffEvent = "TELVONEX Object Analytics: Object Analytics: GenetecEvent Off";

        [Fact]
        public async Task AnalyticsEventActionsAreWrittenReadBackAndReplaced()
        {
            var engine = new Engine();
            engine.LogOn("localhost", "admin");
            var events = engine.GetEntity<SystemConfiguration>(SdkGuids.SystemConfiguration).CustomEventService;
            // Both custom events are added before the service is built, so they exist when the
            // service writes links for them.
            await events.AddAsync(new[] { events.CreateCustomEventBuilder().SetName(OnEvent).Build(), events.CreateCustomEventBuilder().SetName(OffEvent).Build() });
            var camera = engine.CreateEntity("Gate", EntityType.Camera);
            var alarm = (Alarm)engine.CreateEntity("Intruder", EntityType.Alarm);
            var service = new TelvonexEventActionService(engine, new EventActionFactory(engine));

            // A camera with no event-to-action links reads back as "No action".
            Assert.Equal("No action", service.GetActionConfiguration(camera).ActionType);

            // "Recording until off" writes two links. Its start-recording action gets a length of
            // TimeSpan.MaxValue rather than the 30 seconds passed in.
            await service.ApplyActionAsync(camera, "Recording until off", null, TimeSpan.FromSeconds(30));
            Assert.Equal("Recording until off", service.GetActionConfiguration(camera).ActionType);
            Assert.Equal(2, camera.EventToActions.Count());
            Assert.Equal(TimeSpan.MaxValue, camera.EventToActions.Select(l => l.Action).OfType<StartRecordingAction>().Single().RecordingLength);

            // Timed recording leaves one link and keeps the 30-second duration, so applying an
            // action replaces the camera's earlier links instead of adding to them.
            await service.ApplyActionAsync(camera, "Recording", null, TimeSpan.FromSeconds(30));
            var recording = service.GetActionConfiguration(camera);
            Assert.Equal(("Recording", TimeSpan.FromSeconds(30)), (recording.ActionType, recording.RecordingDuration));
            Assert.Single(camera.EventToActions);

            // Alarm mode writes a single trigger-alarm link whose recipient is the alarm's Guid.
            // Reading the configuration back resolves that Guid to the same alarm object, and
            // GetAlarmsAsync lists the alarm.
            await service.ApplyActionAsync(camera, "Alarm", alarm, TimeSpan.Zero);
            var alarmLink = Assert.Single(camera.EventToActions);
            Assert.Equal(alarm.Guid, ((TriggerAlarmAction)alarmLink.Action).Recipient);
            Assert.Same(alarm, service.GetActionConfiguration(camera).SelectedAlarm);
            Assert.Contains(alarm, await service.GetAlarmsAsync());

            // Alarm with no alarm selected still leaves exactly one link, and "No action" then
            // removes every link.
            await service.ApplyActionAsync(camera, "Alarm", null, TimeSpan.Zero);
            Assert.Single(camera.EventToActions);
            await service.ApplyActionAsync(camera, "No action", null, TimeSpan.Zero);
            Assert.Empty(camera.EventToActions);
        }
    
        [Fact]
        public async Task CapabilitiesKeepAnAdministratorRequiredCredentialStateForTheRowToExplain()
        {
            var engine = new Engine();
            var unit = (VideoUnit)engine.CreateEntity("Gate", EntityType.VideoUnit);
            // The credential service answers AdministratorRequired without contacting any device,
            // and the capabilities carry that state through.
            var capabilities = await new AcapDeviceService().GetCapabilitiesAsync(new AnsweringCredentialService(CredentialsState.AdministratorRequired), engine, unit, CancellationToken.None);
            Assert.Equal(CredentialsState.AdministratorRequired, capabilities.CredentialsState);
        }

        /// <summary>A credential service whose every answer has the given state, as the Accelerator gives them.</summary>
        private sealed class AnsweringCredentialService : IClientCredentialService
        {
            private readonly CredentialsState state;
            public AnsweringCredentialService(CredentialsState state) => this.state = state;
            /// <summary>
            /// Every request gets a completed task with the fixed state, whatever unit Guid is
            /// asked for.
            /// </summary>
            public Task<CredentialInfo> GetCredentialForItemAsync(Guid videoUnitGuid, CancellationToken cancellationToken = default) => Task.FromResult(new CredentialInfo { CredentialsState = state });
            public Task<SDKHelper.RequestManager.ServerInfo.ServerInfoData> FetchServerInfoAsync(CancellationToken ct = default) => throw new NotSupportedException();
        }

        [Fact]
        public async Task DeviceCapabilitiesAreReadFromTheCameraWhoseScenarioEventIsThenEnabled()
        {
            // The plug-in is disposed together with the camera server, and the returned role is
            // the one ClientCredentialService is built on.
            var (engine, plugin, role) = Host.StartAccelerator();
            using (plugin)
            using (var camera = new CameraServer())
            {
                camera.Applications.Add(new CameraApplication("objectanalytics", "1.4.2", true, "TELVONEX Object Analytics"));
                // There are two top-level classifications, and vehicle has one subtype. Only the
                // top-level types human and vehicle are expected in the capabilities.
                camera.ObjectClassifications = JArray.Parse("[{'type':'human'},{'type':'vehicle','subTypes':[{'type':'car'}]}]");
                var unit = (VideoUnit)engine.CreateEntity("Gate", EntityType.VideoUnit);
                unit.IPAddress = "127.0.0.1";
                unit.SecureCommandPort = camera.Port;
                var credentials = new ClientCredentialService(engine, role, TrackerFactory.Instance);

                Assert.True(ScenarioEventApiCapability.IsSupported);
                Assert.Equal($"https://127.0.0.1:{camera.Port}/", unit.GetVideoUnitHTTPSAddress());
                var capabilities = await new AcapDeviceService().GetCapabilitiesAsync(credentials, engine, unit, CancellationToken.None);

                Assert.Equal(CredentialsState.Active, capabilities.CredentialsState);
                Assert.True(capabilities.AOAInstalled && capabilities.AOARunning);
                Assert.Equal("1.4.2", capabilities.AOAVersion);
                Assert.Equal(new[] { "human", "vehicle" }, capabilities.ObjectClassifications.Select(c => c.Type));
                // Discovery names the scenario GenetecEvent and writes it into the camera's own
                // stored analytics configuration, as the next assertion reads back.
                Assert.Equal("GenetecEvent", capabilities.TelvonexAccScenario.Name);
                Assert.Equal("GenetecEvent", (string)camera.AnalyticsConfiguration["scenarios"][0]["name"]);
                Assert.True(capabilities.ScenarioEventReady);
                // The unit's driver read the new scenario's event from the camera on reconnect, and its custom events exist once it is subscribed.
                Assert.Contains("Device1Scenario1", ((TelvonexUnitConfiguration)unit.HardwareConfiguration).SubscribedEvents);
                var customEvents = engine.GetEntity<SystemConfiguration>(SdkGuids.SystemConfiguration).CustomEventService.CustomEvents.Select(e => e.Name);
                Assert.Contains(OnEvent, customEvents);
                Assert.Contains(OffEvent, customEvents);

                // After the application is stopped on the camera, discovery still reports it as
                // installed but not running, and it returns no scenario.
                camera.Applications[0].IsRunning = false;
                var stopped = await new AcapDeviceService().GetCapabilitiesAsync(credentials, engine, unit, CancellationToken.None);
                Assert.True(stopped.AOAInstalled);
                Assert.False(stopped.AOARunning);
                Assert.Null(stopped.TelvonexAccScenario);

                // A mode that combines strict validation with another keeps the camera's self-signed certificate untrusted.
                var strict = new Device("127.0.0.1", camera.Port, new NetworkCredential("root", "pass"), CertificateValidationMode.AllowHost | CertificateValidationMode.StrictCertificateValidationPolicy);
                await Assert.ThrowsAsync<TrustException>(() => new ApplicationsCgiClient(strict).HasApplicationAsync("objectanalytics", CancellationToken.None));
            }
        }
    }
}
