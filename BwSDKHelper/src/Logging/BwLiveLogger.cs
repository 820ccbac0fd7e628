/*
 * Wraps one static registry-backed log writer behind ILogWriter, so every instance shares it. The
 * constructor creates the writer on first use, or replaces it when reloadSettings is true. Every
 * member forwards to that writer and does nothing while it is null.
 */
using Telvonex.LoggerRegistryConfig;
using System;

namespace BwSDKHelper.Logging
{
    [System.ComponentModel.Localizable(false)]
    public class BwLiveLogger : ILogWriter
    {
        private static ILogWriter telvonexLogWriter;

        public BwLiveLogger(bool reloadSettings = false)
        {
            if ((telvonexLogWriter is null) || reloadSettings)
            {
                try
                {
                    telvonexLogWriter = new RegistryLogWriter("BwLiveLogger", "TELVONEX BwLive");
                }
                catch (Exception ex)
                {
                    // If creation fails on first use the writer is still null, so this call
                    // records nothing; on a failed reload the previous writer is kept and receives
                    // this message.
                    Write(LogType.Error, "Error Telvonex logging", ex);
                }
            }
        }

        public string Name => telvonexLogWriter is null ? String.Empty : telvonexLogWriter.Name;

        public LogSettings Settings 
        {
            get => telvonexLogWriter?.Settings;
            set 
            {
                if (telvonexLogWriter is not null)
                    telvonexLogWriter.Settings = value;
            }
        }

        public void Write(LogType type, string text)
        {
            telvonexLogWriter?.Write(type, text);
        }

        public void Write(LogType type, string text, Exception exception)
        {
            // The message and stack trace are added to the text and the exception is also passed
            // along, so the writer receives the details in both forms.
            if (exception is not null)
                text += $"\n{exception.Message}\n{exception.StackTrace}";

            telvonexLogWriter?.Write(type, text, exception);
        }
    }
}
