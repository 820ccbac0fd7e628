/*
 * Chooses which audio codec, if any, a client asks to receive, and turns that choice into a
 * key-value map. The constructor is private, so instances come only from None, WithOpus and
 * WithAac, and each instance keeps one codec for its whole lifetime.
 */
using System;
using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    public class AudioOptions
    {
        private readonly AudioCodec _receiveCodec;

        private AudioOptions(AudioCodec receiveCodec)
        {
            _receiveCodec = receiveCodec;
        }

        /// <summary>
        /// Gets the singleton instance representing no audio requested.
        /// </summary>
        public static AudioOptions None { get; } = new AudioOptions(AudioCodec.None);

        /// <summary>
        /// Creates an instance requesting audio with OPUS codec.
        /// </summary>
        public static AudioOptions WithOpus()
        {
            return new AudioOptions(AudioCodec.Opus);
        }

        /// <summary>
        /// Creates an instance requesting audio with AAC codec.
        /// </summary>
        public static AudioOptions WithAac()
        {
            return new AudioOptions(AudioCodec.Aac);
        }

        public override string ToString()
        {
            // Any codec value outside the three matched cases makes ToString throw instead of
            // returning text.
            return _receiveCodec switch
            {
                AudioCodec.None => "No audio requested",
                AudioCodec.Opus => "Opus audio requested",
                AudioCodec.Aac => "AAC audio requested",
                _ => throw new InvalidOperationException("Unknown audio codec option")
            };
        }

        internal Dictionary<string, object> ToSelfHostedAudioRxMap()
        {
            // None, and any value other than Opus or Aac, yields null rather than an empty map.
            // Opus gives a single entry, codec = "opus".
            return _receiveCodec switch
            {
                AudioCodec.Opus => GetPropertyMap("opus"),
                AudioCodec.Aac => GetPropertyMap("aac"),
                _ => null
            };
        }

        private static Dictionary<string, object> GetPropertyMap(string codecName)
        {
            return new() { { "codec", codecName } };
        }
    }
}
