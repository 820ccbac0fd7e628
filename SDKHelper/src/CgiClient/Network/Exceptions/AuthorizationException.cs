/*
 * Thrown by the device client when the device answers 401; as a ConnectionException subclass it is
 * also caught by handlers for connection failures. The protected constructor restores it from
 * serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace SDKHelper.CgiClient.Network.Exceptions
{
    [Serializable]
    public class AuthorizationException : ConnectionException
    {
        public AuthorizationException()
        {
        }

        public AuthorizationException(string message)
            : base(message)
        {
        }

        public AuthorizationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected AuthorizationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
