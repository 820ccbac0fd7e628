/*
 * Decides, per host, whether the server certificate presented during a TLS handshake is accepted,
 * and remembers the last certificate each host presented. One shared instance supplies
 * ValidateServerCertificate as the process-wide validation callback. Callers register a host's
 * policy with AddHostValidationPolicy before a request; the callback then reads that policy,
 * stores the presented certificate for GetCurrentServerCertificateInfo and records the policy
 * errors in a static property. All per-host state lives in concurrent dictionaries keyed by host
 * name.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Telvonex.LoggerRegistryConfig;

namespace SDKHelper.CgiClient.Network.Certificate
{
    internal class CertificateValidationService
    {
        private const string OrganizationIdentifier = "Telvonex Communications AB";
        private static readonly Lazy<CertificateValidationService> LocalInstance =
            new Lazy<CertificateValidationService>(() => new CertificateValidationService());

        /// <summary>
        /// Latest certificate seen for each host; every new handshake replaces the previous entry.
        /// </summary>
        private ConcurrentDictionary<string, CertificateInfo> presentedServerCertificates = new ConcurrentDictionary<string, CertificateInfo>();
        /// <summary>
        /// Allowed public key per host; an empty or null value means no key-based exception.
        /// </summary>
        private ConcurrentDictionary<string, string> publicKeyExceptions = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// True for hosts whose certificate is accepted whatever the policy errors are.
        /// </summary>
        private ConcurrentDictionary<string, bool> hostExceptions = new ConcurrentDictionary<string, bool>();

        private CertificateValidationService()
        {
        }

        /// <summary>
        /// Policy errors from the most recent callback, for any host; read when a request fails
        /// with a trust failure, to fill the thrown exception.
        /// </summary>
        public static SslPolicyErrors SslPolicyErrors
        {
            get;
            private set;
        }

        public static CertificateValidationService Instance
        {
            get { return LocalInstance.Value; }
        }

        public RemoteCertificateValidationCallback Callback => ValidateServerCertificate;

        /// <summary>
        /// Throws InvalidOperationException until a handshake with this host has passed through the
        /// callback.
        /// </summary>
        public CertificateInfo GetCurrentServerCertificateInfo(string host)
        {
            if (!presentedServerCertificates.TryGetValue(host, out CertificateInfo certificateInfo))
            {
                throw new InvalidOperationException("No public key found for host");
            }

            return certificateInfo;
        }

        public void AddHostValidationPolicy(
            string host,
            CertificateValidationMode securityMode,
            string allowedPublicKey = null)
        {
            // Modes may be combined, so each is tested by its bit, strictest first; only a mode with
            // neither the strict nor the public key bit relaxes validation for the host.
            if (securityMode.HasFlag(CertificateValidationMode.StrictCertificateValidationPolicy))
            {
                // Strict mode: no host trust and no key exception, so only certificates with no
                // policy errors pass.
                hostExceptions[host] = false;
                publicKeyExceptions[host] = string.Empty;
            }
            else if (securityMode.HasFlag(CertificateValidationMode.AllowPublicKey))
            {
                hostExceptions[host] = false;
                // Key mode: a null or empty key stores no usable exception, so the host is then
                // validated as strictly as in the first branch.
                publicKeyExceptions[host] = allowedPublicKey;
            }
            else
            {
                // Clearing the key keeps a key stored by an earlier call from taking precedence
                // over host trust in the callback.
                publicKeyExceptions[host] = string.Empty;
                hostExceptions[host] = true; // Relaxed security mode allows us to trust self signed and unknown CA's
            }
        }

        private bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            SslPolicyErrors = sslPolicyErrors;
            // Only requests made through HttpWebRequest get per-host handling; for any other
            // sender the result depends only on the policy errors being None.
            var httpRequest = sender as HttpWebRequest;
            bool isAllowedByException = false;
            if (httpRequest != null)
            {
                var host = httpRequest.Address.Host;
                var cert = (X509Certificate2)certificate;

                var certificateInfo = new CertificateInfo(cert.Subject, cert.GetPublicKeyString());
                // Stored before the policy checks, so even a rejected certificate can later be
                // inspected with GetCurrentServerCertificateInfo.
                presentedServerCertificates.AddOrUpdate(host, certificateInfo, (k, v) => certificateInfo);

                // A matching allowed public key is accepted despite policy errors.
                if (publicKeyExceptions.TryGetValue(host, out var publicKeyString) && !string.IsNullOrEmpty(publicKeyString))
                {
                    // Example: a host registered with key K that presents K passes even with chain
                    // errors; presenting another key, it passes only with no errors, since the
                    // host-trust branch below is skipped whenever a key is set.
                    if (certificateInfo.PublicKeyString == publicKeyString)
                    {
                        isAllowedByException = true;
                    }
                }
                else if (hostExceptions.TryGetValue(host, out var isTrusted) && isTrusted)
                {
                    // This is used when the device is unmanaged
                    isAllowedByException = true;
                }

                // Chain details are logged only for chain errors that no exception covers.
                if (sslPolicyErrors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) &&
                    !isAllowedByException)
                {
                    LogX509Chain(chain);
                }
            }

            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None || isAllowedByException;
        }

        private bool IsTelvonexRootCertificate(X509Chain chain)
        {
            var rootCertificateIssuer = chain.ChainElements.Cast<X509ChainElement>()
                                             .ToList()
                                             .Last()
                                             .Certificate
                                             .Issuer
                                             .Split(',')
                                             .FirstOrDefault(s => s.Contains("O="))
                                             ?.Replace("O=", string.Empty)
                                             .Trim();
            if (rootCertificateIssuer != OrganizationIdentifier)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes issuer, expiry, validity and status details for each chain element to the info
        /// log; per-element statuses are written only when the chain as a whole has at least one
        /// status entry.
        /// </summary>
        private void LogX509Chain(X509Chain chain)
        {
            Log.Info("Chain Element Information");
            Log.Info("Number of chain elements: {0}", chain.ChainElements.Count);
            Log.Info("Chain elements synchronized? {0}", chain.ChainElements.IsSynchronized);

            var chainElementEnumerator = chain.ChainElements.GetEnumerator();

            while (chainElementEnumerator.MoveNext())
            {
                var element = chainElementEnumerator.Current;

                Log.Info("Element issuer name: {0}", element.Certificate.Issuer);
                Log.Info("Element certificate valid until: {0}", element.Certificate.NotAfter);
                Log.Info("Element certificate is valid: {0}", element.Certificate.Verify());
                Log.Info("Element error status length: {0}", element.ChainElementStatus.Length);
                Log.Info("Element information: {0}", element.Information);
                Log.Info("Number of element extensions: {0}", element.Certificate.Extensions.Count);

                if (chain.ChainStatus.Length >= 1)
                {
                    for (var index = 0; index < element.ChainElementStatus.Length; index++)
                    {
                        Log.Info("{0} - {1}", element.ChainElementStatus[index].Status.ToString(), element.ChainElementStatus[index].StatusInformation);
                    }
                }
            }
        }
    }
}
