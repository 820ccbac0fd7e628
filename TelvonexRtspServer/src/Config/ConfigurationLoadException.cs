/*
 * Marks configuration that is missing or incomplete. The start loop catches this type alone,
 * reports its message and retries after a delay; other exceptions thrown while loading end the
 * loop.
 */
using System;
using System.Runtime.Serialization;

namespace TelvonexRtspServer.Config
{
    [Serializable]
    internal class ConfigurationLoadException : Exception
    {
        public ConfigurationLoadException()
        {
        }

        public ConfigurationLoadException(string message) : base(message)
        {
        }

        public ConfigurationLoadException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ConfigurationLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
