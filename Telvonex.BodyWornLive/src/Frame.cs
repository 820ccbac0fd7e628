/*
 * Describes stream media. Source gives one media key's encoding and its SDP-style payload and
 * clock numbers, and Frame holds one timestamped block of bytes for a key. Both constructors are
 * internal, so only this library creates instances, and both types carry a MediaKey that frames
 * and sources can be matched on.
 */
using System;

namespace Telvonex.BodyWornLive
{
    public sealed class Source
    {
        public MediaKey Key { get; }

        /// <summary>
        /// MIME encoding type, eg. "audio/aac" or "video/mpeg4-generic"
        /// </summary>
        public string Encoding { get; }

        /// <summary>
        /// "payload" in the terms set by SDP, RFC4566
        /// </summary>
        public int Payload { get; }

        /// <summary>
        /// "clock" in the terms set by SDP, RFC4566
        /// </summary>
        public int Clock { get; }

        /// <summary>
        /// Mime specific properties
        /// </summary>
        public string Props { get; }

        public int? Channels { get; }

        internal Source(
            MediaKey key,
            string encoding,
            int payload,
            int clock,
            string props,
            int? channels)
        {
            if (encoding == null)
            {
                throw new ArgumentNullException(nameof(encoding));
            }

            Key = key;
            Encoding = encoding;
            Payload = payload;
            Clock = clock;
            // Missing properties become an empty string, so Props is never null, while Channels
            // stays null when no value is given.
            Props = props ?? "";
            Channels = channels;
        }

    }

    public sealed class Frame
    {
        public MediaKey Key { get; }

        public ulong Timestamp { get; }

        public byte[] Data { get; }

        internal Frame(MediaKey key, ulong timestamp, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            Key = key;
            Timestamp = timestamp;
            // The array is kept as passed, not copied, so changes made to it after construction
            // show through Data.
            Data = data;
        }
    }
}
