/*
 * Keeps the caller's video request as one of two codec values, built only through the shared None
 * instance or WithH264. It turns that value into a readable description or into the video-receive
 * map for the self-hosted connection.
 */
using System;
using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Encapsulates options defining how video from buffered or live sources should be encoded.
    /// </summary>
    public class VideoOptions
    {
        private readonly VideoCodec _receiveCodec;

        private VideoOptions(VideoCodec receiveCodec)
        {
            _receiveCodec = receiveCodec;
        }

        /// <summary>
        /// No video requested.
        /// </summary>
        public static VideoOptions None { get; } = new VideoOptions(VideoCodec.None);

        /// <summary>
        /// Request H264 video.
        /// </summary>
        public static VideoOptions WithH264() => new VideoOptions(VideoCodec.H264);

        public override string ToString()
        {
            // Both enum members are covered, so the throwing arm is reached only for a value
            // outside the enum.
            return _receiveCodec switch
            {
                VideoCodec.None => "No video requested",
                VideoCodec.H264 => "H264 video requested",
                _ => throw new InvalidOperationException("Unknown video codec option"),
            };
        }

        /// <summary>
        /// H264 yields an empty dictionary and None yields null, so whether the map exists, not
        /// what it contains, carries the request.
        /// </summary>
        internal Dictionary<string, object> ToSelfHostedVideoRxMap()
            => _receiveCodec == VideoCodec.H264 ? new Dictionary<string, object>() : null;
    }

    internal enum VideoCodec
    {
        None,
        H264,
    }
}
