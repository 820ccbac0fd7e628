/*
 * Holds the RTSP server's log level and compares configs by that one value; a default config has
 * LogLevel None, the enum's first value.
 */
namespace BwSDKHelper.Config
{
    public enum RtspServerLogLevel
    {
        None,
        Normal,
        Verbose
    }

    public class RtspServerConfig
    {
        public RtspServerLogLevel LogLevel { get; set; }

        public static RtspServerConfig GetDefaultConfig() => new();

        public override bool Equals(object obj)
        {
            if (obj is not RtspServerConfig other)
                return false;

            return LogLevel == other.LogLevel;
        }

        public override int GetHashCode() => LogLevel.GetHashCode();

    }
}
