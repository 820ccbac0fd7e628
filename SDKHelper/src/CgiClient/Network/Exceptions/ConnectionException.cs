/*
 * Base exception for the device client's transport failures; the authorization, not-found,
 * redirection and trust exceptions all derive from it, so one catch covers them.
 */
namespace SDKHelper.CgiClient.Network.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class ConnectionException : Exception
    {
        public ConnectionException()
        {
        }

        public ConnectionException(string message)
            : base(message)
        {
        }

        public ConnectionException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
