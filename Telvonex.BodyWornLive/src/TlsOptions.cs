/*
 * Holds how device certificates are checked, fixed at creation through static factories, and turns
 * that choice into a key/value map whose "kind" entry names the mode. Factories taking
 * X509Certificate2 objects, including the one reading the local machine stores, convert them to
 * one concatenated PEM string with ToPemFormat. The string overloads keep the caller's PEM text as
 * given. Every public factory that takes an argument rejects null with ArgumentNullException. An
 * empty certificate collection still yields a non-null (empty) PEM string, so it maps to a CA kind
 * rather than to no verification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Contains settings describing how TLS connections to devices should be verified.
    /// Instances of this class are expected to be created by calling one of its dedicated factory methods.
    /// </summary>
    public class TlsOptions
    {
        /// <summary>
        /// PEM text of the trusted CA certificates; null for the trust-any and pinned instances,
        /// which sends ToSelfHostedTlsMap past the CA branch.
        /// </summary>
        private readonly string _caCertificatesPem;
        /// <summary>
        /// False only from the IgnoreServerName factories and InsecureTrustAny; in the map it only
        /// chooses between the two CA kinds, so it has no effect when the CA PEM is null.
        /// </summary>
        private readonly bool _verifyServerName;
        /// <summary>
        /// PEM of the pinned server certificate; when non-null it takes precedence over the other
        /// two fields in the map.
        /// </summary>
        private readonly string _certificatePin;

        /// <summary>
        /// Private so instances come only from the factories, which do the null checks;
        /// certificatePin defaults to null so only the pinned factories set it.
        /// </summary>
        private TlsOptions(string caCertificatesPem, bool verifyServerName, string certificatePin = null)
        {
            _caCertificatesPem = caCertificatesPem;
            _verifyServerName = verifyServerName;
            _certificatePin = certificatePin;
        }

        /// <summary>
        /// Creates a <see cref="TlsOptions"/> instance telling ciamcore to use the trusted root and trusted CA
        /// certificates of the local machine.
        /// </summary>
        public static TlsOptions SystemCertificates()
        {
            // The using declaration disposes the store when the method returns, after its
            // certificates have been copied into the PEM string; OpenExistingOnly opens the store
            // only if it already exists instead of creating it.
            using var local = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            local.Open(OpenFlags.OpenExistingOnly);

            // Intermediate CAs are read alongside the roots so that a device certificate signed by
            // an intermediate can still be chained.
            using var intermediate = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            intermediate.Open(OpenFlags.OpenExistingOnly);

            // Union drops certificates that compare equal, so one present in both stores appears
            // once in the PEM; server-name verification stays on.
            return new TlsOptions(ToPemFormat(local.Certificates.Cast<X509Certificate2>().Union(intermediate.Certificates.Cast<X509Certificate2>())), true);
        }

        /// <summary>
        /// Creates a <see cref="TlsOptions"/> instance telling ciamcore to use the given root or intermediate
        /// certificates to verify access to the device.
        /// </summary>
        /// <param name="caCertificatesPem">A string containing one or more certificates of trusted root or intermediate
        /// certificates that might have signed the device's server certificate.
        ///
        /// The format of the string is:
        /// <c>-----BEGIN CERTIFICATE-----\n[Base64-encoded certificate]-----END CERTIFICATE-----\n</c>.
        /// </param>
        public static TlsOptions CustomCACertificates(string caCertificatesPem) =>
            caCertificatesPem != null ? new TlsOptions(caCertificatesPem, true) : throw new ArgumentNullException(nameof(caCertificatesPem));

        /// <summary>
        /// Creates a <see cref="TlsOptions"/> instance telling ciamcore to use the given root or intermediate
        /// certificates for CA verifying the access to the device, without verifying the server name given in the
        /// device's server certificate.
        ///
        /// This constructor may only be used in highly restricted cases.
        /// </summary>
        /// <param name="caCertificatesPem">A string containing one or more PEM-encoded certificates of trusted root or
        /// intermediate certificates that might have signed the device's server certificate.
        ///
        /// The format of the string is:
        /// <c>-----BEGIN CERTIFICATE-----\n[Base64-encoded certificate]-----END CERTIFICATE-----\n</c>.
        /// </param>
        public static TlsOptions InsecureCustomCACertificatesIgnoreServerName(string caCertificatesPem) =>
            caCertificatesPem != null ? new TlsOptions(caCertificatesPem, false) : throw new ArgumentNullException(nameof(caCertificatesPem));

        /// <summary>
        /// Creates a <see cref="TlsOptions"/> instance telling ciamcore to use the given root or intermediate
        /// certificates for CA verifying the access to the device.
        /// </summary>
        /// <param name="caCertificates">One or more certificates of trusted root or intermediate certificates that may
        /// have signed the device's server certificate.</param>
        public static TlsOptions CustomCACertificates(IEnumerable<X509Certificate2> caCertificates) =>
            caCertificates != null ? new TlsOptions(ToPemFormat(caCertificates), true) : throw new ArgumentNullException(nameof(caCertificates));

        /// <summary>
        /// Creates a <see cref="TlsOptions"/> instance telling ciamcore to use the given root or intermediate
        /// certificates for CA verifying the access to the device, without verifying the server name given in the
        /// device's server certificate.
        ///
        /// This constructor may only be used in highly restricted cases.
        /// </summary>
        /// <param name="caCertificates">One or more certificates of trusted root or intermediate certificates that may
        /// have signed the device's server certificate.</param>
        public static TlsOptions InsecureCustomCACertificatesIgnoreServerName(IEnumerable<X509Certificate2> caCertificates) =>
            caCertificates != null ? new TlsOptions(ToPemFormat(caCertificates), false) : throw new ArgumentNullException(nameof(caCertificates));

        /// <summary>
        /// Creates a <see cref="TlsOptions"/> instance telling ciamcore to use no device verification.
        ///
        /// This constructor may only be used in highly restricted cases.
        /// </summary>
        public static TlsOptions InsecureTrustAny() => new TlsOptions(null, false);

        /// <summary>
        /// Experimental API.
        /// </summary>
        public static TlsOptions InsecurePinnedServerCertificate(string certificate) => certificate != null ? new TlsOptions(null, true, certificatePin: certificate) : throw new ArgumentNullException(nameof(certificate));

        /// <summary>
        /// Experimental API.
        /// </summary>
        public static TlsOptions InsecurePinnedServerCertificate(X509Certificate2 certificate) => certificate != null ? new TlsOptions(null, true, certificatePin: ToPemFormat(new[] { certificate })) : throw new ArgumentNullException(nameof(certificate));

        /// <summary>
        /// Read-only views for other library code; there are no setters, so an instance never
        /// changes after its factory returns.
        /// </summary>
        internal string CaCertificatesPem => _caCertificatesPem;

        internal bool VerifyServerName => _verifyServerName;

        internal string CertificatePin => _certificatePin;

        /// <summary>
        /// Checked in order pin, then CA, then neither: a pinned instance gives {kind:
        /// VerifyPinnedServerCertificate, certificate: pem} even though its VerifyServerName is
        /// true; InsecureCustomCACertificatesIgnoreServerName gives {kind:
        /// VerifySelfSignedIgnoreServerName, ca: pem}; SystemCertificates gives VerifySelfSigned
        /// with the machine PEM; InsecureTrustAny gives only {kind: NoVerification}.
        /// </summary>
        internal Dictionary<string, object> ToSelfHostedTlsMap() =>
            _certificatePin != null
                ? new Dictionary<string, object> { { "kind", "VerifyPinnedServerCertificate" }, { "certificate", _certificatePin } }
                : _caCertificatesPem != null
                    ? new Dictionary<string, object> { { "kind", _verifyServerName ? "VerifySelfSigned" : "VerifySelfSignedIgnoreServerName" }, { "ca", _caCertificatesPem } }
                    : new Dictionary<string, object> { { "kind", "NoVerification" } };

        /// <summary>
        /// Writes each certificate's DER bytes (RawData) as base64 between BEGIN and END rows, one
        /// block after another; an empty sequence returns an empty string.
        /// </summary>
        private static string ToPemFormat(IEnumerable<X509Certificate2> certificates)
        {
            if (certificates == null)
            {
                throw new ArgumentNullException(nameof(certificates));
            }

            var builder = new StringBuilder();

            foreach (var certificate in certificates)
            {
                // AppendLine uses Environment.NewLine, so line endings follow the platform, for
                // example CRLF on Windows.
                builder.AppendLine(PemBeginRow);

                var base64String = Convert.ToBase64String(certificate.RawData);
                // Example: a 1000-byte certificate encodes to 1336 base64 characters, giving 20
                // full lines of 64 (1280 characters) and a last line of 56.
                for (int offset = 0; offset < base64String.Length; offset += PemLineWidth)
                {
                    // Math.Min shortens the final chunk so Substring never reads past the end of
                    // the string.
                    int lineLength = Math.Min(PemLineWidth, base64String.Length - offset);
                    builder.AppendLine(base64String.Substring(offset, lineLength));
                }

                builder.AppendLine(PemEndRow);
            }

            return builder.ToString();
        }

        private const string PemBeginRow = "-----BEGIN CERTIFICATE-----";
        private const string PemEndRow = "-----END CERTIFICATE-----";
        private const int PemLineWidth = 64; // As per RFC 7468 chapter 2
    }
}
