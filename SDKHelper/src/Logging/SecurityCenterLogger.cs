/*
 * Forwards log writes to one registry-configured writer shared by all instances. The first
 * constructor call, or any call with reloadSettings, creates that writer; while it is null, every
 * member does nothing or returns empty values.
 */
using System;
using System.ComponentModel;
using Telvonex.LoggerRegistryConfig;

namespace SDKHelper.Logging
{
  [Localizable(false)]
  public class SecurityCenterLogger : ILogWriter
  {
    private static ILogWriter telvonexLogWriter;

    public SecurityCenterLogger(bool reloadSettings = false)
    {
      if (telvonexLogWriter == null || reloadSettings)
      {
        try
        {
          telvonexLogWriter = new RegistryLogWriter("TelvonexSecurityCenterPlugins", "TELVONEX Security Center Plugins");
        }
        catch (Exception ex)
        {
          // This Write goes through the same shared field, so it writes only if a writer from an
          // earlier call is still set.
          Write(LogType.Error, "Error Telvonex logging", ex);
        }
      }
    }

    public string Name => telvonexLogWriter == null ? string.Empty : telvonexLogWriter.Name;

    public LogSettings Settings
    {
      get => telvonexLogWriter?.Settings;
      set
      {
        if (telvonexLogWriter != null)
        {
          telvonexLogWriter.Settings = value;
        }
      }
    }

    public void Write(LogType type, string text)
    {
      telvonexLogWriter?.Write(type, text);
    }

    public void Write(LogType type, string text, Exception exception)
    {
      if (exception != null)
      {
        // The message and stack trace are added to the text as well as being passed on with the
        // exception.
        text += "\n" + exception.Message + "\n" + exception.StackTrace;
      }

      telvonexLogWriter?.Write(type, text, exception);
    }
  }
}
