// Stand-in for the maker's native connector (bws-live-connector) that Telvonex.BodyWornLive's SelfHosted drives. It
// reads the one JSON command that SelfHosted writes on stdin and answers in the format SelfHosted
// reads, computed from the command; it reaches no API server and carries no media, so payloads
// are blank:
// - SelfHostedProbe: exit 0, or exit 1 with the error document {"kind", "message", "id"} for an
//   address that is not host:port or empty credentials.
// - SelfHostedActivate: exit 0, the device recorded (once) as streaming on that server; exit 1 for a
//   device without a serial.
// - SelfHostedEvents: JSON lines: the connection status, then a Stream event for each device
//   activated on that server.
// - SelfHostedAttach, frames: the 4-byte big-endian length of the JSON header of the sources asked
//   for, the header, then records of a 1-byte media key, an 8-byte big-endian timestamp in
//   microseconds and a 4-byte big-endian length, each with a blank payload.
// - SelfHostedAttach, mkv: a Matroska byte stream: its EBML header and an empty segment.
// Attach exits 2 for a device without a serial.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ConnectorStandIn
{
    public static class Program
    {
        private const int FramesPerSource = 3;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static int Main()
        {
            var command = (Dictionary<string, object>)Json.DeserializeObject(Console.In.ReadLine() ?? "{}");
            var config = command.TryGetValue("config", out var c) ? (Dictionary<string, object>)c : new Dictionary<string, object>();
            var parameters = command.TryGetValue("params", out var p) ? (Dictionary<string, object>)p : new Dictionary<string, object>();
            var address = Text(config, "addr");
            var auth = config.TryGetValue("auth", out var a) ? (Dictionary<string, object>)a : new Dictionary<string, object>();
            var authenticated = Text(auth, "username").Length > 0 && Text(auth, "password").Length > 0;
            var activations = Path.Combine(Path.GetTempPath(), "bws-live-connector-" + string.Concat(address.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_')) + ".txt");
            Console.Error.WriteLine($"bws-live-connector stand-in: {Text(command, "command")} for {address}");

            switch (Text(command, "command"))
            {
                case "SelfHostedProbe":
                    var port = address.Split(':').Last();
                    var error = !address.Contains(":") || !ushort.TryParse(port, out _) ? ("address", address + " is not host:port", "parse")
                        : !authenticated ? ("authentication", "user name and password are required", "credentials")
                        : default;
                    if (error.Item1 == null) return 0;
                    Console.Write(Json.Serialize(new Dictionary<string, object> { ["kind"] = error.Item1, ["message"] = error.Item2, ["id"] = error.Item3 }));
                    return 1;

                case "SelfHostedActivate":
                    if (Text(parameters, "serial").Length == 0) return 1;
                    var device = $"{Text(parameters, "system")}\t{Text(parameters, "serial")}\t";
                    var others = File.Exists(activations) ? File.ReadAllLines(activations).Where(line => !line.StartsWith(device)) : new string[0];
                    File.WriteAllLines(activations, others.Concat(new[] { device + DateTime.UtcNow.ToString("o") }));
                    return 0;

                case "SelfHostedEvents":
                    WriteEvent("EventsConnection", new Dictionary<string, object> { ["connected"] = authenticated, ["error"] = authenticated ? string.Empty : "authentication rejected" });
                    if (!authenticated) return 1;
                    foreach (var activation in File.Exists(activations) ? File.ReadAllLines(activations) : new string[0])
                    {
                        var fields = activation.Split('\t');
                        WriteEvent("Stream", new Dictionary<string, object>
                        {
                            ["system_id"] = fields[0], ["serial"] = fields[1], ["last_updated"] = fields[2],
                            ["session_id"] = "session-" + fields[1], ["trigger_type"] = "Activate"
                        });
                    }

                    return 0;

                case "SelfHostedAttach":
                    if (Text(parameters, "serial").Length == 0) return 2;
                    using (var output = Console.OpenStandardOutput())
                    {
                        if (Text(parameters, "format") == "mkv") WriteMkv(output);
                        else WriteFrames(output, parameters);
                    }

                    return 0;

                default:
                    Console.Error.WriteLine("bws-live-connector stand-in: unknown command");
                    return 2;
            }
        }

        private static string Text(Dictionary<string, object> map, string key) => map.TryGetValue(key, out var value) ? value as string ?? string.Empty : string.Empty;

        private static void WriteEvent(string kind, Dictionary<string, object> data)
        {
            Console.WriteLine(Json.Serialize(new Dictionary<string, object> { ["kind"] = kind, ["data"] = data }));
        }

        /// <summary>A video source when video is asked for, an audio source of the codec asked for, and blank frames of each.</summary>
        private static void WriteFrames(Stream output, Dictionary<string, object> parameters)
        {
            var sources = new List<Dictionary<string, object>>();
            if (parameters.TryGetValue("video_rx", out var video) && video != null)
            {
                sources.Add(new Dictionary<string, object> { ["media"] = "video", ["encoding"] = "H264", ["payload"] = 96, ["clock"] = 90000, ["sprop"] = string.Empty });
            }

            if (parameters.TryGetValue("audio_rx", out var audio) && audio is Dictionary<string, object> audioMap)
            {
                var opus = Text(audioMap, "codec") == "opus";
                sources.Add(new Dictionary<string, object> { ["media"] = "audio", ["encoding"] = opus ? "OPUS" : "MPEG4-GENERIC", ["payload"] = 97, ["clock"] = 48000, ["channels"] = opus ? 2 : 1 });
            }

            var header = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { ["sources"] = sources }));
            Write(output, BigEndian(BitConverter.GetBytes((uint)header.Length)), header);
            for (var frame = 0; frame < FramesPerSource; frame++)
            {
                foreach (var source in sources)
                {
                    var isVideo = (string)source["media"] == "video";
                    var payload = new byte[isVideo ? 1024 : 160];
                    Write(output, new[] { (byte)(isVideo ? 0 : 1) }, BigEndian(BitConverter.GetBytes((ulong)frame * 40000)), BigEndian(BitConverter.GetBytes((uint)payload.Length)), payload);
                }
            }
        }

        /// <summary>The EBML header of a Matroska document, then a segment of unknown size with nothing in it.</summary>
        private static void WriteMkv(Stream output)
        {
            var docType = Encoding.ASCII.GetBytes("matroska");
            var body = new byte[] { 0x42, 0x82, (byte)(0x80 | docType.Length) }.Concat(docType).ToArray();
            Write(output, new byte[] { 0x1A, 0x45, 0xDF, 0xA3, (byte)(0x80 | body.Length) }, body, new byte[] { 0x18, 0x53, 0x80, 0x67, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
        }

        private static byte[] BigEndian(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }

        private static void Write(Stream output, params byte[][] parts)
        {
            foreach (var part in parts) output.Write(part, 0, part.Length);
        }
    }
}
