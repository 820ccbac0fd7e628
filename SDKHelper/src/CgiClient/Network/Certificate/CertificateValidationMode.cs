/*
 * Each mode sets its own bit, so modes can be combined with OR and tested with AND; no member is
 * 0.
 */
namespace SDKHelper.CgiClient.Network.Certificate
{
    /// <summary>
    /// Modes for validating server certificates.
    /// </summary>
    public enum CertificateValidationMode
    {
        AllowHost = 0x1,                 // 0001
        StrictCertificateValidationPolicy = 0x2,   // 0010
        AllowPublicKey = 0x4              // 0100
    }
}
