/*
 * Thrown when TLS certificate validation fails, carrying the policy errors recorded by the
 * validation callback. The errors are written under the key SslPolicyErrors when serialized and
 * read back in the protected constructor.
 */
using System.Net.Security;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace SDKHelper.CgiClient.Network.Exceptions
{
    [System.Serializable]
    public class TrustException : ConnectionException
    {
        /// <summary>
        /// Leaves SslPolicyErrors at its default value, None.
        /// </summary>
        public TrustException() : base("Could not establish trust relationship for the SSL/TLS secure channel.")
        {
        }

        public TrustException(SslPolicyErrors sslPolicyErrors) : base(
            "Could not establish trust relationship for the SSL/TLS secure channel.")
        {
            this.SslPolicyErrors = sslPolicyErrors;
        }

        protected TrustException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            this.SslPolicyErrors = (SslPolicyErrors)info.GetValue("SslPolicyErrors", typeof(SslPolicyErrors));
        }

        public SslPolicyErrors SslPolicyErrors { get; private set; }

        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (info != null)
            {
                // Stored as its enum value under the same key that the protected constructor
                // reads.
                info.AddValue("SslPolicyErrors", this.SslPolicyErrors);
            }
        }
    }
}
