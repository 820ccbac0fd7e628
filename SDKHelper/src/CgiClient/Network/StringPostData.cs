using System;
using System.Text;

namespace SDKHelper.CgiClient.Network
{
    using System;
    using System.Text;

    /// <summary>
    /// String command that can be sent using the HTTP POST method.
    /// </summary>
    internal class StringPostData : IPostData
    {
        private readonly string data;
        private Encoding encoding;

        /// <summary>
        /// Initializes the StringPostData class.
        /// </summary>
        /// <param name="data">The data to post</param>
        public StringPostData(string data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the command buffer.
        /// </summary>
        /// <param name="encoding">Encoding to use.</param>
        /// <returns>The command buffer.</returns>
        public byte[] GetDataBuffer(Encoding encoding)
        {
            if (this.encoding == null)
            {
                this.encoding = encoding;
            }
            else if (!ReferenceEquals(this.encoding, encoding))
            {
                throw new ArgumentException("Cannot change encoding before buffer is released");
            }

            return encoding.GetBytes(this.data);
        }

        /// <summary>
        /// Releases command buffer allowing it to be persisted between requests.
        /// </summary>
        public void ReleaseDataBuffer()
        {
            this.encoding = null;
        }
    }
}
