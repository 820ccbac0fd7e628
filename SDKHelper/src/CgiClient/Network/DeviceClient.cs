/*
 * Sends HTTPS GET and POST requests to a device and returns the response body as a string, turning
 * transport failures into the library's own exception types. GetAsync and PostAsync build a URI
 * from the device's address and port, and both hand off to DownloadStringAsync, which first
 * registers the device's certificate policy with the shared validation service and then runs the
 * request. The first instance also applies process-wide settings: TLS 1.2, the global certificate
 * callback and unsafe header parsing, all held in static fields shared by every instance. When a
 * local interface address is given, IPv4 requests are bound to it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using SDKHelper.CgiClient.Network.Applications;
using SDKHelper.CgiClient.Network.Certificate;
using SDKHelper.CgiClient.Network.Exceptions;

namespace SDKHelper.CgiClient.Network
{
    internal class DeviceClient : IDeviceClient
    {
        /// <summary>
        /// Static so the global settings below are applied once per process, by the first client
        /// constructed.
        /// </summary>
        private static CertificateValidationService certificateService;

        private static UnsafeHeaderService unsafeHeaderService;

        /// <summary>
        /// Local address to send IPv4 requests from; null or empty leaves the choice of source
        /// address to the OS.
        /// </summary>
        private readonly string interfaceAddress;

        public DeviceClient(string interfaceAddress = null)
        {
            this.interfaceAddress = interfaceAddress;
            if (certificateService == null)
            {
                certificateService = CertificateValidationService.Instance;
                // Replaces the protocol setting and validation callback for every
                // ServicePointManager request in the process, not only this client's.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = certificateService.Callback;
            }

            if (unsafeHeaderService == null)
            {
                // To be able to set all the headers in test function we need to set this to true.
                unsafeHeaderService = new UnsafeHeaderService();
                unsafeHeaderService.Start();
            }
        }

        public Task<string> GetAsync(
            Device device,
            string path,
            string query,
            string allowedPublicKey,
            CancellationToken ct = default)
        {
            var uriBuilder = GetUriBuilder(device);
            uriBuilder.Path = path;
            // The query goes into the URI as given; PostAsync sets none and sends its data in the
            // body instead.
            uriBuilder.Query = query;

            return DownloadStringAsync(
                uriBuilder.Uri,
                device.Credentials,
                device.SecurityMode,
                allowedPublicKey,
                ct);
        }

        public Task<string> PostAsync(
            Device device,
            string path,
            IPostData data,
            string allowedPublicKey,
            string contentType = null,
            CancellationToken ct = default)
        {
            var uriBuilder = GetUriBuilder(device);
            uriBuilder.Path = path;

            return DownloadStringAsync(
                uriBuilder.Uri,
                device.Credentials,
                device.SecurityMode,
                allowedPublicKey,
                ct,
                data,
                contentType);
        }

        private UriBuilder GetUriBuilder(Device device)
        {
            // The same builder serves both verbs; the scheme is always https, and the port is
            // taken from the device's SignalServerPort.
            return new UriBuilder
            {
                Host = device.IpAddress,
                Scheme = Uri.UriSchemeHttps,
                Port = device.SignalServerPort,
            };
        }

        private async Task<string> DownloadStringAsync(
            Uri uri,
            ICredentials credentials,
            CertificateValidationMode vapixSecurityMode,
            string allowedPublicKey,
            CancellationToken ct,
            IPostData postData = null,
            string contentType = null)
        {
            // For IPs we don't know their certificate we add their public key string to the exceptions
            // This is because we still want to validate Telvonex device against valid chain
            // This is separate from authentication
            certificateService.AddHostValidationPolicy(uri.Host, vapixSecurityMode, allowedPublicKey);

            // As long as the server responds fast enough (within the set time-out) it is safe to have an infinite CancellationTimeout
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
            webRequest.AllowAutoRedirect = false;    // We must not allow redirects or we won't get the correct status code with authentication failure
            webRequest.Credentials = credentials;

            // Binding happens only for IPv4 hosts; a DNS name or IPv6 URI is sent without the
            // interface binding.
            if (uri.HostNameType == UriHostNameType.IPv4 && !string.IsNullOrEmpty(interfaceAddress))
            {
                BindIpEndPoint(uri);
            }

            if (contentType != null)
            {
                webRequest.ContentType = contentType;
            }

            try
            {
                // Cancellation aborts the request, which surfaces as a RequestCanceled
                // WebException and is rethrown below as OperationCanceledException; the
                // registration ends when the block exits.
                using (ct.Register(
                           () =>
                           {
                               webRequest.Abort();
                           }))
                {
                    if (postData != null)
                    {
                        // The body is encoded as UTF-8, and its byte count, not its character
                        // count, becomes ContentLength.
                        byte[] dataBuffer = postData.GetDataBuffer(Encoding.UTF8);
                        webRequest.Method = "POST";
                        webRequest.ContentLength = dataBuffer.Length;

                        using (var stream = await webRequest.GetRequestStreamAsync())
                        {
                            stream.Write(dataBuffer, 0, dataBuffer.Length);
                        }

                        // Releasing after the write lets the same post data be sent again later,
                        // possibly with another encoding.
                        postData.ReleaseDataBuffer();
                    }

                    using (HttpWebResponse webResponse = (HttpWebResponse)await webRequest.GetResponseAsync())
                    {
                        // With redirects off, a 302 reply arrives here as a normal response
                        // instead of being followed, and is reported as RedirectionException.
                        if (webResponse.StatusCode == HttpStatusCode.Found)
                        {
                            throw new RedirectionException();
                        }

                        using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // Protocol errors carry the HTTP response: 401, 404 and 503 map to their own
                // exceptions, and any other status falls through to the generic
                // ConnectionException at the end.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    var webResponse = (HttpWebResponse)e.Response;

                    if (webResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new AuthorizationException("Access denied", e);
                    }

                    if (webResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new NotFoundException();
                    }

                    if (webResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        throw new ConnectionException("Service Unavailable", e);
                    }
                }
                else if (e.Status == WebExceptionStatus.ReceiveFailure)
                {
                    throw new ConnectionException("No response from server", e);
                }
                else if (e.Status == WebExceptionStatus.ConnectFailure)
                {
                    // A connect failure caused by a socket timeout becomes TimeoutException; any
                    // other connect failure becomes ConnectionException.
                    if (e.InnerException is SocketException socketException && socketException.SocketErrorCode == SocketError.TimedOut)
                    {
                        throw new TimeoutException("Timeout when connecting to device", e);
                    }

                    throw new ConnectionException("Unable to establish connection", e);
                }
                else if (e.Status == WebExceptionStatus.TrustFailure)
                {
                    // The policy errors come from the static property set by the most recent
                    // validation callback.
                    throw new TrustException(CertificateValidationService.SslPolicyErrors);
                }
                else if (e.Status == WebExceptionStatus.RequestCanceled)
                {
                    throw new OperationCanceledException();
                }

                throw new ConnectionException("Unexpected web exception: " + e.Message, e);
            }
            catch (Exception ex)
            {
                // Exceptions thrown from the WebException handler above do not reach this clause;
                // it logs and rethrows every other failure, including RedirectionException.
                Log.Debug("exception {0}", ex);
                throw;
            }
        }


        /// <summary>
        /// Installs a bind delegate on the URI's service point so that the connection's local end
        /// uses the configured interface address.
        /// </summary>
        private void BindIpEndPoint(Uri uri)
        {
            var servicePoint = ServicePointManager.FindServicePoint(uri);

            // Clear connection pool to enforce new IPEndPoint.
            servicePoint.ConnectionLeaseTimeout = 0;
            // The address is parsed on each bind call, so an unparsable value makes
            // IPAddress.Parse throw when the connection is made.
            servicePoint.BindIPEndPointDelegate = (sp, endPoint, count) => { return OnBindIpEndPoint(IPAddress.Parse(interfaceAddress), endPoint); };
        }

        /// <summary>
        /// Event handler for request.ServicePoint.BindIPEndPointDelegate
        /// </summary>
        /// <param name="sourceIpAddress">The source IP-address</param>
        /// <param name="remoteEndPoint">The remote endpoint</param>
        /// <returns>An IPEndPoint containing the local IP-address and local port</returns>
        private IPEndPoint OnBindIpEndPoint(IPAddress sourceIpAddress, IPEndPoint remoteEndPoint)
        {
            // Port 0 in both branches lets the OS pick a free local port; a null source also lets
            // it pick the local address.
            IPEndPoint retValue;
            if (sourceIpAddress == null)
            {
                retValue = new IPEndPoint(IPAddress.Any, 0); // Any local IP-address and port
            }
            else
            {
                // IPv6 remote endpoints are refused whenever a source address is set.
                if (remoteEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    throw new NotImplementedException("IPv6 not verified for this operation");
                }

                retValue = new IPEndPoint(sourceIpAddress, 0);
            }

            return retValue;
        }
    }
}
