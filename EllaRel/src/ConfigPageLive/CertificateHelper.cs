/*
 * Describes a PEM certificate for the page and its dialogs: subject, issuer, validity and the
 * SHA-256 fingerprint that the user compares before trusting it.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EllaRel.ConfigPageLive
{
    internal static class CertificateHelper
    {
        /// <summary>
        /// Empty for a blank or unreadable PEM, so bound text shows nothing instead of failing.
        /// </summary>
        public static string GetDisplayInfo(string pem)
        {
            if (string.IsNullOrWhiteSpace(pem))
            {
                return string.Empty;
            }

            try
            {
                var base64 = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
                var certificate = new X509Certificate2(Convert.FromBase64String(base64));
                byte[] hash;
                using (var sha256 = SHA256.Create())
                {
                    hash = sha256.ComputeHash(certificate.RawData);
                }

                var info = new StringBuilder();
                info.AppendLine($"Subject: {certificate.Subject}");
                info.AppendLine($"Issuer: {certificate.Issuer}");
                info.AppendLine($"Valid: {certificate.NotBefore:yyyy-MM-dd} - {certificate.NotAfter:yyyy-MM-dd}");
                info.Append($"SHA-256: {string.Join(":", hash.Select(b => b.ToString("X2")))}");
                return info.ToString();
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return string.Empty;
            }
        }
    }
}
