/*
 * Holds a server certificate's subject and public key string, as recorded during TLS validation,
 * and formats them for display.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SDKHelper.CgiClient.Network.Certificate
{
    [Serializable]
    public class CertificateInfo
    {
        public CertificateInfo()
        {
            Subject = string.Empty;
            PublicKeyString = string.Empty;
        }

        public CertificateInfo(string subject, string publicKeyString)
        {
            Subject = subject;
            PublicKeyString = publicKeyString;
        }

        public string Subject { get; }

        public string PublicKeyString { get; }

        /// <summary>
        /// Splits the subject on commas and puts each trimmed part on its own line before the key,
        /// so "CN=a, O=b" with key K gives the lines CN=a, O=b and PublicKey=K.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(Subject))
            {
                foreach (var part in Subject.Split(','))
                {
                    sb.AppendLine(part.Trim());
                }
            }

            sb.AppendLine($"PublicKey={PublicKeyString}");
            return sb.ToString();
        }
    }
}
