// Example of the live-streaming library (Telvonex.BodyWornLive): SelfHosted against the connector found beside it
// (here the connector stand-in), running probe, activate, events and frames and printing what
// comes back. Arguments: the API server address and a device serial.
using System;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.BodyWornLive;

namespace LiveStreamingExample
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // With no arguments it uses localhost:8443 and serial BWC-0001.
            var address = args.Length > 0 ? args[0] : "localhost:8443";
            var device = new BodyWornCamera("system-1", args.Length > 1 ? args[1] : "BWC-0001", "wearer-1", "Wearer One");
            // TLS uses the system certificate store, and the user name and password are fixed in
            // the code.
            var streamer = SelfHosted.Create(address, TlsOptions.SystemCertificates(), Authentication.WithUsernamePassword("operator", "operator-password"));

            // The steps are awaited in order, so a failure in the probe or activate ends the
            // program before any events are read.
            await streamer.ProbeConnectionAsync();
            Console.WriteLine($"probe: {address} passed");

            await streamer.ActivateStreamingAsync(device);
            Console.WriteLine($"activate: streaming started on {device.Serial}");

            // The token passed to GetEventsAsync is cancelled ten seconds after it is created.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                await foreach (var liveEvent in streamer.GetEventsAsync(cancellationToken: timeout.Token))
                {
                    // Only a StreamActiveEvent carries a session and trigger; other events print
                    // without them.
                    var session = liveEvent is StreamActiveEvent active ? $", session {active.SessionId}, trigger {active.TriggerType}" : string.Empty;
                    Console.WriteLine($"event: {liveEvent.GetType().Name} from {liveEvent.Device.Serial} at {liveEvent.Time:o}{session}");
                }
            }

            // The session id is derived from the serial; BWC-0001 gives "session-BWC-0001".
            var frames = await streamer.GetFramesAsync(device, "session-" + device.Serial, VideoOptions.WithH264(), AudioOptions.WithOpus());
            // The sources are printed before any frame is read.
            foreach (var source in frames.Sources)
            {
                Console.WriteLine($"frames: source {source.Key} {source.Encoding}, payload type {source.Payload}, clock {source.Clock}");
            }

            // No timeout applies here, so this loop runs until the frame stream ends.
            await foreach (var frame in frames.Frames)
            {
                Console.WriteLine($"frames: {frame.Key} at {frame.Timestamp} ms, {frame.Data.Length} bytes");
            }
        }
    }
}
