namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Enumeration with possible values representing stream media type.
    /// </summary>
    public enum MediaKey : byte
    {
        /// <summary>
        /// Represents video; received media from camera or a client sent to camera.
        /// </summary>
        Video = 0,

        /// <summary>
        /// Represents audio; received media from camera or a client sent to camera.
        /// </summary>
        Audio = 1
    }
}
