/*
 * Builds a readable multi-line summary of a PEM certificate, with subject, issuer, validity dates,
 * thumbprint and serial number on separate lines. The certificate is parsed through
 * PemCertificateConverter and disposed once it has been read.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BwSDKHelper.Certificates
{
    public static class SignalingServerCertificateFetcher
    {
        public static string GetCertificateSummary(string pem)
        {
            using var cert = PemCertificateConverter.FromPem(pem);
            var sb = new StringBuilder();
            sb.AppendLine($"Subject: {cert.Subject}");
            sb.AppendLine($"Issuer: {cert.Issuer}");
            // The validity dates are shown as year-month-day, without the time of day.
            sb.AppendLine($"Valid from: {cert.NotBefore:yyyy-MM-dd} to {cert.NotAfter:yyyy-MM-dd}");
            sb.AppendLine($"Thumbprint: {cert.Thumbprint}");
            sb.AppendLine($"Serial: {cert.SerialNumber}");
            return sb.ToString();
        }
    }
}
