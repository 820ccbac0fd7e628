using System.Text;


namespace SDKHelper.CgiClient.Network
{
    /// <summary>
    /// Defines an interface for accessing raw data to be sent over the network.
    /// Provides methods to retrieve and release the underlying byte buffer.
    /// </summary>
    public interface IPostData
    {
        /// <summary>
        /// Returns the content as a byte array using the specified encoding.
        /// This method allows flexible encoding support for various interfaces.
        /// </summary>
        /// <param name="encoding">The encoding to use (e.g., UTF8, Unicode, etc.).</param>
        /// <returns>A byte array representing the content.</returns>
        byte[] GetDataBuffer(Encoding encoding);

        /// <summary>
        /// Releases the internal buffer to free resources.
        /// This is useful for large messages where memory management is critical.
        /// </summary>
        void ReleaseDataBuffer();
    }
}
