/*
 * Holds the address, port, credentials and certificate-validation settings for one camera, fixed
 * at construction and read by the CGI client when posting. The constructor rejects a blank public
 * key only when the mode is AllowPublicKey; in other modes the key may be null and is stored as
 * given.
 */
using SDKHelper.CgiClient.Network.Certificate;
using System;
using System.Net;

namespace SDKHelper.CgiClient
{
    public class Device
    {
        public Device(string ipAddress, int signalServerPort, NetworkCredential credentials, CertificateValidationMode securityMode, string allowedPublicKey = null)
        {
            IpAddress = ipAddress;
            SignalServerPort = signalServerPort;
            Credentials = credentials;
            if (securityMode == CertificateValidationMode.AllowPublicKey)
            {
                if (string.IsNullOrWhiteSpace(allowedPublicKey))
                {
                    throw new ArgumentException("A public key must be provided when SecurityMode is AllowPublicKey.", nameof(allowedPublicKey));
                }
            }

            AllowedPublicKey = allowedPublicKey;
            SecurityMode = securityMode;
        }

        public string IpAddress { get; }
        public int SignalServerPort { get; }
        public NetworkCredential Credentials { get; }
        public string AllowedPublicKey { get; }
        public CertificateValidationMode SecurityMode { get; }

    }
}
