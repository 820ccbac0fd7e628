/*
 * Queries and controls add-on applications on one device through two CGI endpoints. Both the
 * install check and the status lookup fetch the full application list with a POST to the list
 * endpoint and deserialize its XML reply. They then match names: the install check accepts any
 * name containing the search text, while the status lookup needs a case-insensitive exact match.
 * Control requests send a GET carrying the lowercased action and the package name, then read the
 * plain-text reply. The device and a device client are set in the constructor and reused by every
 * request.
 */
using SDKHelper.CgiClient.Network;
using SDKHelper.CgiClient.Network.Applications;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace SDKHelper.CgiClient
{
    /// <summary>
    /// Client for the applications endpoints.
    /// </summary>
    public sealed class ApplicationsCgiClient : IApplicationsCgiClient
    {
        private const string ApplicationControlCgiPath = "telvonex-cgi/applications/control.cgi";
        private const string ApplicationListCgiPath = "telvonex-cgi/applications/list.cgi";

        /// <summary>
        /// These are compared with the number that follows "Error:" in a control reply.
        /// </summary>
        private const int ErrorCodeAlreadyRunning = 6;
        private const int ErrorCodeNotRunning = 7;

        private readonly Device device;
        private readonly IDeviceClient deviceClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationsCgiClient"/> class.
        /// </summary>
        public ApplicationsCgiClient(Device device)
        {
            this.device = device;
            this.deviceClient = new DeviceClient(null);
        }

        /// <summary>
        /// Gets whether an application whose name contains the given name is installed on the device.
        /// </summary>
        public async Task<bool> HasApplicationAsync(string applicationName, CancellationToken ct)
        {
            var applications = await this.GetApplicationVersionsAsync(ct);
            // Entries with a null or empty name are skipped. A search for "cam" matches
            // "MyCamApp". An empty search text matches every named entry, because IndexOf returns
            // 0 for it.
            return applications.Any(application =>
                !string.IsNullOrEmpty(application?.Name) &&
                application.Name.IndexOf(applicationName, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Executes a control action against a device application.
        /// </summary>
        public async Task<bool> ControlApplicationAsync(string applicationName, ApplicationControlAction action, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                throw new ArgumentException("Application name is required.", nameof(applicationName));
            }

            // The enum member name becomes the action value, so Start is sent as "start". Both
            // values are escaped so that spaces or ampersands in a package name cannot break the
            // query string.
            var actionValue = action.ToString().ToLowerInvariant();
            var queryString = $"action={Uri.EscapeDataString(actionValue)}&package={Uri.EscapeDataString(applicationName)}";
            var response = await this.deviceClient.GetAsync(
                this.device,
                ApplicationControlCgiPath,
                queryString,
                this.device.AllowedPublicKey,
                ct);

            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            // Any reply holding "ok" as a word in any letter case counts as success, so "broken"
            // does not, and this check runs before any error parsing.
            if (Regex.IsMatch(response, @"\bok\b", RegexOptions.IgnoreCase))
            {
                return true;
            }

            // A reply "Error: 6" to a Start, or "Error: 7" to a Stop, still returns true. Any
            // other code, or a reply with no parsable code, falls through to false.
            if (TryParseApplicationControlErrorCode(response, out var errorCode))
            {
                if (action == ApplicationControlAction.Start && errorCode == ErrorCodeAlreadyRunning)
                {
                    return true;
                }

                if (action == ApplicationControlAction.Stop && errorCode == ErrorCodeNotRunning)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the installation status, run status and version of the application on the device.
        /// </summary>
        public async Task<ApplicationStatusResult> GetApplicationStatusAsync(string applicationName, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                throw new ArgumentException("Application name is required.", nameof(applicationName));
            }

            var versions = await this.GetApplicationVersionsAsync(ct);
            // Unlike HasApplicationAsync, this needs the whole name to match, ignoring case.
            var application = versions.FirstOrDefault(candidate =>
                !string.IsNullOrEmpty(candidate?.Name) &&
                string.Equals(candidate.Name, applicationName, StringComparison.OrdinalIgnoreCase));

            if (application == null)
            {
                return ApplicationStatusResult.NotFound;
            }

            // Status and version are passed on exactly as the list reply gave them.
            return new ApplicationStatusResult(true, application.Status, application.Version);
        }

        /// <summary>
        /// Parsing starts at the first "Error:", in any letter case. It skips whitespace and reads
        /// only the leading digits, so "Error: 7 Not running" gives 7. On failure errorCode is 0.
        /// </summary>
        private static bool TryParseApplicationControlErrorCode(string response, out int errorCode)
        {
            errorCode = default;

            var trimmed = response.Trim();
            var errorIndex = trimmed.IndexOf("Error:", StringComparison.OrdinalIgnoreCase);
            if (errorIndex < 0)
            {
                return false;
            }

            var remainder = trimmed.Substring(errorIndex + "Error:".Length).Trim();
            var digits = 0;
            while (digits < remainder.Length && char.IsDigit(remainder[digits]))
            {
                digits++;
            }

            if (digits == 0)
            {
                return false;
            }

            // A digit run too long for an int makes TryParse return false.
            return int.TryParse(remainder.Substring(0, digits), out errorCode);
        }

        private static T DeserializeXml<T>(string xml)
        {
            // The string is turned into UTF-16 bytes so that XmlSerializer can read it from a
            // stream.
            using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(xml)))
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(T));
                    return (T)serializer.Deserialize(stream);
                }
                catch (InvalidOperationException exception)
                {
                    // The rethrown message quotes at most the first 200 characters of the reply,
                    // and adds "..." when the reply was longer.
                    var truncated = xml.Length > 200;
                    string details = xml.Substring(0, Math.Min(200, xml.Length));
                    throw new InvalidOperationException($"{exception.Message} '{details}{(truncated ? "..." : string.Empty)}'", exception);
                }
            }
        }

        private async Task<IEnumerable<ApplicationInfo>> GetApplicationVersionsAsync(CancellationToken ct)
        {
            // The list is requested by a POST with an empty body.
            var data = await this.deviceClient.PostAsync(this.device, ApplicationListCgiPath, new StringPostData(string.Empty), this.device.AllowedPublicKey, null, ct);
            if (string.IsNullOrEmpty(data))
            {
                // An empty reply gives an empty list, so callers see the application as not
                // installed, or get NotFound.
                return new List<ApplicationInfo>();
            }

            var list = DeserializeXml<ApplicationListResponse>(data);

            // A null deserialization result or a null list becomes an empty sequence, so callers
            // never get null.
            return list?.ApplicationsList ?? Enumerable.Empty<ApplicationInfo>();
        }
    }
}
