/*
 * Defines the error types a live-streaming client can throw. All of them derive from
 * LiveStreamingException, so one catch clause covers them. TlsException is the only subclass left
 * unsealed, and UntrustedCertificateException derives from it, so catching TlsException also
 * catches untrusted-certificate failures. When several are caught, the more specific types must
 * come first, because C# rejects a catch clause that an earlier one already covers. Only the base
 * type offers the parameterless and inner-exception constructors, and the others take just a
 * message.
 */
using System;
using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// General live streaming exception
    /// </summary>
    public class LiveStreamingException : Exception
    {
        /// <summary>
        /// Create an instance
        /// </summary>
        public LiveStreamingException()
        {
        }

        /// <summary>
        /// Create an instance with a message
        /// </summary>
        public LiveStreamingException(string message) : base(message)
        {
        }

        /// <summary>
        /// Create an instance with a message and an inner exception
        /// </summary>
        public LiveStreamingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Authentication exception
    /// </summary>
    public sealed class AuthenticationException : LiveStreamingException
    {
        /// <summary>
        /// Create an instance with a message
        /// </summary>
        public AuthenticationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Address exception
    /// </summary>
    public sealed class AddressException : LiveStreamingException
    {
        /// <summary>
        /// Create an instance with a message
        /// </summary>
        public AddressException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// TLS exception
    /// </summary>
    public class TlsException : LiveStreamingException
    {
        /// <summary>
        /// Create an instance with a message
        /// </summary>
        public TlsException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Untrusted certificate exception
    /// </summary>
    public sealed class UntrustedCertificateException : TlsException
    {
        /// <summary>
        /// PEM certificates
        /// </summary>
        public IReadOnlyList<string> CertificatesPem { get; }

        /// <summary>
        /// Create an instance with a message and a chain of PEM certificates
        /// </summary>
        public UntrustedCertificateException(string message, IReadOnlyList<string> certificatesPem)
            : base(message)
        {
            // A null chain becomes an empty array, so CertificatesPem is never null and callers
            // can enumerate it without a check. A non-null list is stored as passed, not copied.
            CertificatesPem = certificatesPem ?? Array.Empty<string>();
        }
    }
}
