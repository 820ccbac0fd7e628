/*
 * Internal audio codec choices; the default value zero is None.
 */
namespace Telvonex.BodyWornLive
{
    internal enum AudioCodec
    {
        None,
        Opus,
        Aac
    }
}
