/*
 * Thrown when the device answers 302, which the client does not follow; carries the fixed message
 * "Redirection not allowed".
 */
using System.Runtime.Serialization;

namespace SDKHelper.CgiClient.Network.Exceptions
{
    [System.Serializable]
    public class RedirectionException : ConnectionException
    {
        public RedirectionException() : base("Redirection not allowed")
        {
        }

        protected RedirectionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
