using System;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Actions.Alarm;
using Genetec.Sdk.Actions.Video;
using Genetec.Sdk.Entities;
using MultiDeviceConfiguration.UI.Services;
using Xunit;

namespace Telvonex.Tests
{
    public class MultiDeviceConfigurationTests
    {
        private const string OnEvent = "TELVONEX Object Analytics: Object Analytics: GenetecEvent On";
        private const string OffEvent = "TELVONEX Object Analytics: Object Analytics: GenetecEvent Off";

        [Fact]
        public async Task AnalyticsEventActionsAreWrittenReadBackAndReplaced()
        {
            var engine = new Engine();
            engine.LogOn("localhost", "admin");
            var events = engine.GetEntity<SystemConfiguration>(SdkGuids.SystemConfiguration).CustomEventService;
            await events.AddAsync(new[] { events.CreateCustomEventBuilder().SetName(OnEvent).Build(), events.CreateCustomEventBuilder().SetName(OffEvent).Build() });
            var camera = engine.CreateEntity("Gate", EntityType.Camera);
            var alarm = (Alarm)engine.CreateEntity("Intruder", EntityType.Alarm);
            var service = new TelvonexEventActionService(engine, new EventActionFactory(engine));

            Assert.Equal("No action", service.GetActionConfiguration(camera).ActionType);

            await service.ApplyActionAsync(camera, "Recording until off", null, TimeSpan.FromSeconds(30));
            Assert.Equal("Recording until off", service.GetActionConfiguration(camera).ActionType);
            Assert.Equal(2, camera.EventToActions.Count());
            Assert.Equal(TimeSpan.MaxValue, camera.EventToActions.Select(l => l.Action).OfType<StartRecordingAction>().Single().RecordingLength);

            await service.ApplyActionAsync(camera, "Recording", null, TimeSpan.FromSeconds(30));
            var recording = service.GetActionConfiguration(camera);
            Assert.Equal(("Recording", TimeSpan.FromSeconds(30)), (recording.ActionType, recording.RecordingDuration));
            Assert.Single(camera.EventToActions);

            await service.ApplyActionAsync(camera, "Alarm", alarm, TimeSpan.Zero);
            var alarmLink = Assert.Single(camera.EventToActions);
            Assert.Equal(alarm.Guid, ((TriggerAlarmAction)alarmLink.Action).Recipient);
            Assert.Same(alarm, service.GetActionConfiguration(camera).SelectedAlarm);
            Assert.Contains(alarm, await service.GetAlarmsAsync());

            await service.ApplyActionAsync(camera, "Alarm", null, TimeSpan.Zero);
            Assert.Single(camera.EventToActions);
            await service.ApplyActionAsync(camera, "No action", null, TimeSpan.Zero);
            Assert.Empty(camera.EventToActions);
        }
    }
}
