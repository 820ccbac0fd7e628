// Stand-in for a Telvonex camera: its HTTPS interface on 127.0.0.1, at a port the system picks.
// It serves the application list and control CGIs and the object analytics JSON API that the
// plug-ins call, from state kept in memory. Requests need Basic credentials; like the account the
// server makes on a unit, any user with a password is let in. It is not a camera.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace CameraStandIn
{
    public class CameraApplication
    {
        public CameraApplication(string name, string version, bool running, string niceName = null)
        {
            Name = name;
            NiceName = niceName ?? name;
            Version = version;
            IsRunning = running;
        }

        public string Name { get; }
        public string NiceName { get; }
        public string Version { get; }
        public bool IsRunning { get; set; }
    }

    public sealed class CameraServer : IDisposable
    {
        private const string ObjectAnalytics = "objectanalytics";
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 certificate;

        public CameraServer()
        {
            using (var stream = typeof(CameraServer).Assembly.GetManifestResourceStream("camera.pfx"))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                certificate = new X509Certificate2(buffer.ToArray(), string.Empty);
            }

            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoopAsync);
        }

        public int Port { get; }

        public List<CameraApplication> Applications { get; } = new List<CameraApplication>();

        /// <summary>The object classes the analytics can detect.</summary>
        public JArray ObjectClassifications { get; set; } = new JArray();

        /// <summary>The analytics configuration: its devices and scenarios.</summary>
        public JObject AnalyticsConfiguration { get; set; } = new JObject { ["devices"] = new JArray(new JObject { ["id"] = 1, ["type"] = "camera" }), ["scenarios"] = new JArray() };

        public void Dispose() => listener.Stop();

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                var reader = new StreamReader(ssl, Encoding.ASCII);
                var requestLine = reader.ReadLine()?.Split(' ');
                // Only one request is read per connection, and the reply carries Connection:
                // close, so every call needs a new connection.
                if (requestLine == null || requestLine.Length < 2) return;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }

                var body = new char[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
                for (var read = 0; read < body.Length;) read += reader.Read(body, read, body.Length - read);

                var target = requestLine[1].Split(new[] { '?' }, 2);
                var (status, contentType, reply) = IsAuthorized(headers)
                    ? Handle(target[0].TrimStart('/'), target.Length > 1 ? target[1] : string.Empty, new string(body))
                    : (401, "text/plain", "Unauthorized");
                var content = Encoding.UTF8.GetBytes(reply);
                var head = $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: {contentType}\r\nContent-Length: {content.Length}\r\n" +
                           (status == 401 ? "WWW-Authenticate: Basic realm=\"camera\"\r\n" : string.Empty) + "Connection: close\r\n\r\n";
                var headBytes = Encoding.ASCII.GetBytes(head);
                ssl.Write(headBytes, 0, headBytes.Length);
                ssl.Write(content, 0, content.Length);
                ssl.Flush();
            }
        }

        private static bool IsAuthorized(Dictionary<string, string> headers)
        {
            if (!headers.TryGetValue("Authorization", out var value) || !value.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            var account = Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(6).Trim())).Split(new[] { ':' }, 2);
            return account.Length == 2 && account[0].Length > 0 && account[1].Length > 0;
        }

        private (int Status, string ContentType, string Reply) Handle(string path, string query, string body)
        {
            lock (Applications)
            {
                switch (path)
                {
                    case "telvonex-cgi/applications/list.cgi":
                        return (200, "text/xml", new XElement("reply", Applications.Select(a => new XElement("application",
                            new XAttribute("Name", a.Name), new XAttribute("NiceName", a.NiceName), new XAttribute("Version", a.Version), new XAttribute("Status", a.IsRunning ? "Running" : "Stopped")))).ToString());
                    case "telvonex-cgi/applications/control.cgi":
                        return (200, "text/plain", Control(query));
                    case "local/objectanalytics/control.cgi":
                        // Analytics calls get 503 until an application named objectanalytics
                        // exists and is running, through Applications or control.cgi.
                        if (Applications.FirstOrDefault(a => a.Name == ObjectAnalytics)?.IsRunning != true) return (503, "text/plain", "Service Unavailable");
                        return (200, "application/json", Analytics(JObject.Parse(body)).ToString());
                    default:
                        return (404, "text/plain", "Not Found");
                }
            }
        }

        /// <summary>"OK", or the device's error codes: 4 for an unknown package, 6 already running, 7 not running.</summary>
        private string Control(string query)
        {
            var arguments = query.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
            arguments.TryGetValue("package", out var package);
            arguments.TryGetValue("action", out var action);
            var application = Applications.FirstOrDefault(a => a.Name == package);
            if (application == null) return "Error: 4";
            var start = action == "start";
            if (!start && action != "stop") return "Error: 1";
            if (application.IsRunning == start) return start ? "Error: 6" : "Error: 7";
            application.IsRunning = start;
            return "OK";
        }

        private JObject Analytics(JObject request)
        {
            var method = (string)request["method"];
            var reply = new JObject { ["apiVersion"] = request["apiVersion"] ?? "1.2", ["context"] = request["context"], ["method"] = method };
            switch (method)
            {
                case "getSupportedVersions":
                    reply["data"] = new JObject { ["apiVersions"] = new JArray("1.2") };
                    break;
                case "getConfigurationCapabilities":
                    reply["data"] = new JObject { ["objectClassifications"] = ObjectClassifications.DeepClone() };
                    break;
                case "getConfiguration":
                    reply["data"] = AnalyticsConfiguration.DeepClone();
                    break;
                case "setConfiguration" when request["params"] is JObject configuration:
                    // The params object is stored as given, without validation; a setConfiguration
                    // request whose params isn't an object gets error 2002, as an unknown method
                    // does.
                    AnalyticsConfiguration = (JObject)configuration.DeepClone();
                    reply["data"] = new JObject();
                    break;
                default:
                    reply["error"] = new JObject { ["code"] = 2002, ["message"] = "Method not supported: " + method };
                    break;
            }

            return reply;
        }
    }
}
