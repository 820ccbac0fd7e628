using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Defines properties for accessing frames, including frame metadata such as PTS and source info.
    /// Use the <c>Frames</c> enumerator to access media frames.
    /// </summary>
    /// <remarks>
    /// Media frames are either video, audio, or metadata.
    /// </remarks>
    public interface IFrames
    {
        /// <summary>
        /// The collection of sources used in the current stream. This information, and the <see cref="Frames"/> collection, is not yet populated until the:
        /// <list type="bullet">
        ///   <item>Streaming is activated</item>
        ///   <item>Stream from the device is received</item>
        /// </list>
        /// </summary>
        IReadOnlyList<Source> Sources { get; }

        /// <summary>
        /// Gets the async enumerator for reading frames.
        /// Use to retrieve a collection of frames for the requested stream, including frame metadata such as PTS and source info.
        /// Frames are either video, audio, or metadata.
        /// </summary>
        IAsyncEnumerable<Frame> Frames { get; }
    }
}
