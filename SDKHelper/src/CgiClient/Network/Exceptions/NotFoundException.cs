/*
 * Thrown when the device answers 404; carries the fixed message "Resource not found" unless
 * restored from serialized data.
 */
using System.Runtime.Serialization;

namespace SDKHelper.CgiClient.Network.Exceptions
{
    [System.Serializable]
    public class NotFoundException : ConnectionException
    {
        public NotFoundException()
            : base("Resource not found")
        {
        }

        protected NotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
