using System;
using System.Runtime.Serialization;

namespace SDKHelper.CgiClient.Network.Exceptions
{
    /// <summary>
    /// Exception thrown when an TELVONEX Object Analytics CGI command returns an error.
    /// </summary>
    [Serializable]
    public sealed class AoaCgiException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AoaCgiException"/> class.
        /// </summary>
        /// <param name="method">The CGI method that was called.</param>
        /// <param name="errorCode">The error code returned by the CGI interface.</param>
        /// <param name="errorMessage">The error message returned by the CGI interface.</param>
        public AoaCgiException(string method, int errorCode, string errorMessage)
            : base($"AOA CGI error in '{method ?? "unknown"}': code={errorCode}, " +
                  $"message='{errorMessage ?? "unknown"}'.")
        {
            this.Method = method;
            this.ErrorCode = errorCode;
            this.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AoaCgiException"/> class that preserves the serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        private AoaCgiException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.Method = info.GetString("Method");
            this.ErrorCode = info.GetInt32("ErrorCode");
            this.ErrorMessage = info.GetString("ErrorMessage");
        }

        /// <summary>
        /// Gets the CGI method that was called.
        /// </summary>
        public string Method { get; }

        /// <summary>
        /// Gets the error code returned by the CGI interface.
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// Gets the error message returned by the CGI interface.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// Serializes the exception.
        /// </summary>
        /// <param name="info">The object to serialize into.</param>
        /// <param name="context">The streaming context of the serialization.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValue("Method", this.Method);
            info.AddValue("ErrorCode", this.ErrorCode);
            info.AddValue("ErrorMessage", this.ErrorMessage);
            base.GetObjectData(info, context);
        }
    }
}
