using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Defines all the functionality of the Body Worn Live API. The implementations of this interface provide operations that target Telvonex bodyworn camera devices.
    /// </summary>
    public interface ILiveStreamer
    {
        /// <summary>
        /// Streams discovered and lost body worn camera devices.
        /// </summary>
        /// <param name="debugOutput">If not null, this stream will receive suppressed device communication.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        IAsyncEnumerable<LiveEvent> GetEventsAsync(Stream debugOutput = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Streams discovered and lost body worn camera devices.
        /// </summary>
        /// <param name="eventsOptions">Options that customizes body-worn device discovery.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        IAsyncEnumerable<LiveEvent> GetEventsWithOptionsAsync(EventsOptions eventsOptions, CancellationToken cancellationToken = default);

        /// <summary>
        /// Streams a device's live buffer in the MKV (Matroska) container.
        ///
        /// This is a convenience method for calling <see cref="GetFramesAsync"/> followed by
        /// <code>RecordAsMkvAsync(framesResult.Sources, framesResult.Frames)</code>.
        /// </summary>
        /// <param name="device">Device to request a live buffer stream from.</param>
        /// <param name="session">Name identifying the session.</param>
        /// <param name="videoOptions">Video options describing if the device should transcode and to which resolution.</param>
        /// <param name="audioOptions">Audio options describing the requested audio codec.</param>
        /// <param name="debugOutput">If not null, this stream will receive suppressed device communication.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Asynchronous sequence of the resulting MKV (Matroska) container.</returns>
        IAsyncEnumerable<Stream> GetMkvStreamAsync(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions, Stream debugOutput = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Performs a video and/or audio stream request on the given device.
        /// The result will contain the media and event stream to process.
        /// </summary>
        /// <param name="device">Device to request a live buffer stream from.</param>
        /// <param name="session">Name identifying the session.</param>
        /// <param name="videoOptions">Video options describing if the device should transcode and to which resolution.</param>
        /// <param name="audioOptions">Audio options describing the requested audio codec.</param>
        /// <param name="debugOutput">If not null, this stream will receive suppressed device communication.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        Task<IFrames> GetFramesAsync(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions, Stream debugOutput = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Tells the body worn device to start streaming live media. This method will return as soon as streaming has been activated and should normally only be called when management is reqested to allow for streaming.
        /// Call <see cref="GetFramesAsync" /> to actually receive the media.
        /// </summary>
        /// <param name="device">Device to activate streaming on.</param>
        /// <param name="debugOutput">If not null, this stream will receive suppressed device communication.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        Task ActivateStreamingAsync(Device device, Stream debugOutput = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Used for verifying that the device is capable of setting up a working network connection.
        /// </summary>
        /// <param name="options">Options that customize probing strategy, and which network port the device should use for its bound socket.</param>
        /// <param name="debugOutput">If not null, this stream will receive suppressed device communication.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        Task<ProbeReport> ProbeConnectionAsync(ProbeOptions options = null, Stream debugOutput = null, CancellationToken cancellationToken = default);
    }
}
