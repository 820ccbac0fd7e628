// Stand-in for the host's Telvonex unit driver: when a unit connects, it reads the camera that the
// unit points at over HTTPS (its application list and its object analytics scenarios), fills the
// unit's TelvonexUnitConfiguration from them, and creates the custom events "<application>:
// <event group>: <event> On" and "... Off" of each event the unit is subscribed to, as the host
// does for a camera application's events. It is not the host's driver.
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Genetec.Sdk.Plugin.Extensions;
using Newtonsoft.Json.Linq;

namespace Genetec.Sdk.Entities.Video.HardwareSpecific.Telvonex
{
    internal static class TelvonexDriver
    {
        private const string ObjectAnalyticsPackage = "objectanalytics";
        private const string ObjectAnalyticsGroup = "ObjectAnalytics";
        private const string ObjectAnalyticsGroupNiceName = "Object Analytics";

        /// <summary>A camera that can't be read leaves the unit's configuration as it was.</summary>
        public static async Task ConnectAsync(Engine engine, VideoUnit unit)
        {
            try
            {
                var credentials = await engine.GetTemporaryUnitCredentialsAsync(unit.Guid).ConfigureAwait(false);
                var account = credentials.Username + ":" + new NetworkCredential(string.Empty, credentials.Password).Password;
                var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account));
                var address = $"https://{unit.IPAddress}:{unit.SecureCommandPort}/";
                var list = XElement.Parse(await SendAsync(address + "telvonex-cgi/applications/list.cgi", authorization, null).ConfigureAwait(false));

                var configuration = new TelvonexUnitConfiguration();
                if (unit.HardwareConfiguration is TelvonexUnitConfiguration previous) configuration.SubscribedEvents.AddRange(previous.SubscribedEvents);
                var objectAnalytics = list.Elements("application").FirstOrDefault(a => (string)a.Attribute("Name") == ObjectAnalyticsPackage && (string)a.Attribute("Status") == "Running");
                if (objectAnalytics != null)
                {
                    var request = new JObject { ["apiVersion"] = "1.2", ["context"] = "driver", ["method"] = "getConfiguration" };
                    var reply = JObject.Parse(await SendAsync(address + "local/objectanalytics/control.cgi", authorization, request.ToString()).ConfigureAwait(false));
                    var application = new TelvonexApplication { Name = ObjectAnalyticsGroup };
                    foreach (var scenario in reply["data"]?["scenarios"] ?? new JArray())
                    {
                        foreach (var device in scenario["devices"] ?? new JArray())
                        {
                            var name = $"Device{device["id"]}Scenario{scenario["id"]}";
                            application.Events.Add(new TelvonexEvent
                            {
                                Name = name,
                                IsEnabled = configuration.SubscribedEvents.Contains(name),
                                CustomEventName = $"{(string)objectAnalytics.Attribute("NiceName")}: {ObjectAnalyticsGroupNiceName}: {scenario["name"]}"
                            });
                        }
                    }

                    configuration.Applications.Add(application);
                }

                unit.HardwareConfiguration = configuration;
                await AddCustomEventsAsync(engine, configuration).ConfigureAwait(false);
            }
            catch (Exception e) when (e is WebException || e is System.Xml.XmlException || e is Newtonsoft.Json.JsonException)
            {
            }
        }

        private static Task AddCustomEventsAsync(Engine engine, TelvonexUnitConfiguration configuration)
        {
            var service = engine.GetEntity<SystemConfiguration>(SdkGuids.SystemConfiguration).CustomEventService;
            var missing = configuration.Applications.SelectMany(a => a.Events).Where(e => e.IsEnabled)
                .SelectMany(e => new[] { e.CustomEventName + " On", e.CustomEventName + " Off" })
                .Where(name => !service.CustomEvents.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                .Select(name => service.CreateCustomEventBuilder().SetName(name).SetEntityType(EntityType.Camera).Build()).ToList();
            return service.AddAsync(missing);
        }

        private static async Task<string> SendAsync(string address, string authorization, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            // The camera answers with its own self-signed certificate.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            request.Headers[HttpRequestHeader.Authorization] = authorization;
            if (body != null)
            {
                var data = Encoding.UTF8.GetBytes(body);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = data.Length;
                using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false)) stream.Write(data, 0, data.Length);
            }

            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }
    }
}
