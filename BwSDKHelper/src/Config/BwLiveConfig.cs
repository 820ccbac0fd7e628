/*
 * Holds the live-video connection settings and decides whether they can be used. The connection
 * counts as configured when a non-blank address and user name and a non-empty archiver are set,
 * and a certificate waiting for approval blocks full configuration. GetValidationErrorText returns
 * the message for the first check that fails, in that order, or null if all pass. Equality and
 * hashing cover all seven properties.
 */
using System;

namespace BwSDKHelper.Config
{
    public class BwLiveConfig
    {
        public string SignalingServerAddress { get; set; }

        public string SignalingServerUserName { get; set; }

        public string CertificatePem { get; set; }

        /// <summary>
        /// This blocks configuration only while CertificatePem is blank.
        /// </summary>
        public string PendingCertificatePem { get; set; }

        public Guid Archiver { get; set; }

        /// <summary>
        /// Only a flag and a version number for the password are kept here; the password itself is
        /// not a property of this class.
        /// </summary>
        public bool HasPassword { get; set; }

        public int PasswordVersion { get; set; }

        /// <summary>
        /// All strings are null, Archiver is empty and PasswordVersion is zero, so a default config
        /// fails validation with the address message.
        /// </summary>
        public static BwLiveConfig GetDefaultConfig() => new();

        /// <summary>
        /// Example: with address, user name and archiver set, a blank CertificatePem and a set
        /// PendingCertificatePem, this returns the pending-approval message.
        /// </summary>
        public string GetValidationErrorText()
        {
            if (string.IsNullOrWhiteSpace(SignalingServerAddress))
                return "SignalingServerAddress is not configured.";

            if (string.IsNullOrWhiteSpace(SignalingServerUserName))
                return "SignalingServerUserName is not configured.";

            if (Archiver == Guid.Empty)
                return "Archiver is not configured.";

            if (IsCertificatePendingApproval())
                return "Certificate is pending user approval.";

            return null;
        }

        /// <summary>
        /// Runs the same first three checks as GetValidationErrorText but skips the certificate
        /// check; text made only of whitespace counts as missing.
        /// </summary>
        public bool IsConnectionConfigured()
        {
            return !string.IsNullOrWhiteSpace(SignalingServerAddress) &&
                !string.IsNullOrWhiteSpace(SignalingServerUserName) &&
                Archiver != Guid.Empty;
        }

        public bool IsFullyConfigured()
        {
            return IsConnectionConfigured() && !IsCertificatePendingApproval();
        }

        public override bool Equals(object obj)
        {
            if (obj is not BwLiveConfig other)
                return false;

            return SignalingServerAddress == other.SignalingServerAddress &&
                   SignalingServerUserName == other.SignalingServerUserName &&
                   CertificatePem == other.CertificatePem &&
                   PendingCertificatePem == other.PendingCertificatePem &&
                   Archiver == other.Archiver &&
                   HasPassword == other.HasPassword &&
                   PasswordVersion == other.PasswordVersion;
        }

        /// <summary>
        /// Hashes the same seven values that Equals compares through a value tuple, so configs that
        /// are equal get equal hashes.
        /// </summary>
        public override int GetHashCode() =>
            (SignalingServerAddress, SignalingServerUserName, CertificatePem, PendingCertificatePem, Archiver, HasPassword, PasswordVersion).GetHashCode();

        // This helper is private because it's an internal implementation detail of GetValidationErrorText.
        // It is not meant to be part of the public contract of BwLiveConfig, and external callers should use
        // IsFullyConfigured() to determine if the configuration is fully valid.
        private bool IsCertificatePendingApproval() =>
            string.IsNullOrWhiteSpace(CertificatePem) &&
            !string.IsNullOrWhiteSpace(PendingCertificatePem);
    }

}
