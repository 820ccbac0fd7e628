/*
 * Turns a single PEM certificate into an X509Certificate2 by removing the BEGIN and END marker
 * lines and base64-decoding the text that remains.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace BwSDKHelper.Certificates
{
    public static class PemCertificateConverter
    {
        private const string PemHeader = "-----BEGIN CERTIFICATE-----";
        private const string PemFooter = "-----END CERTIFICATE-----";

        public static X509Certificate2 FromPem(string pem)
        {
            if (string.IsNullOrWhiteSpace(pem))
                throw new ArgumentException("PEM string must not be null or empty.", nameof(pem));

            // Line breaks inside the body are left in, and Convert.FromBase64String skips
            // whitespace; any text outside the markers, or a second certificate, makes decoding
            // throw.
            string base64 = pem.Replace(PemHeader, string.Empty).Replace(PemFooter, string.Empty).Trim();
            return new X509Certificate2(Convert.FromBase64String(base64));
        }
    }
}
