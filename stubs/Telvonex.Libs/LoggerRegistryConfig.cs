/*
 * Telvonex.LoggerRegistryConfig: the maker's logging library, written here from its callers.
 * A log writer takes its file path and on/off switch from the registry key
 * HKEY_CURRENT_USER\Software\Telvonex\Logging\<name> (values "Path" and "Enabled"); without
 * them it writes to <CommonApplicationData>/Telvonex/Logs/<name>.log. Log is the static front
 * that every plug-in calls after Log.Init.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Telvonex.LoggerRegistryConfig
{
    public enum LogType { Debug, Info, Warn, Error }

    public class LogSettings
    {
        public LogSettings(string filePath, bool enabled)
        {
            FilePath = filePath;
            Enabled = enabled;
        }

        public string FilePath { get; }

        public bool Enabled { get; }
    }

    public interface ILogWriter
    {
        string Name { get; }

        LogSettings Settings { get; set; }

        void Write(LogType type, string text);

        void Write(LogType type, string text, Exception exception);
    }

    public class RegistryLogWriter : ILogWriter
    {
        private readonly object sync = new object();

        public RegistryLogWriter(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
            Settings = ReadSettings(name);
        }

        public string Name { get; }

        public string DisplayName { get; }

        public LogSettings Settings { get; set; }

        public static LogSettings ReadSettings(string name)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvonex", "Logs", name + ".log");
            bool enabled = true;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Telvonex\Logging\" + name))
            {
                if (key?.GetValue("Path") is string configuredPath && configuredPath.Length > 0)
                    path = configuredPath;
                if (key?.GetValue("Enabled") is object value)
                    enabled = Convert.ToInt32(value) != 0;
            }
            return new LogSettings(path, enabled);
        }

        public void Write(LogType type, string text) => Write(type, text, null);

        public void Write(LogType type, string text, Exception exception)
        {
            LogSettings settings = Settings;
            if (settings == null || !settings.Enabled || string.IsNullOrEmpty(settings.FilePath))
                return;
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {text}";
            if (exception != null && !text.Contains(exception.Message))
                line += " " + exception;
            lock (sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settings.FilePath)));
                File.AppendAllText(settings.FilePath, line + Environment.NewLine);
            }
        }
    }

    public static class Log
    {
        private static ILogWriter writer;

        public static ILogWriter Writer => writer;

        public static void Init(ILogWriter logWriter) => writer = logWriter;

        public static void Init(string name, string displayName) =>
            writer = new RegistryLogWriter(string.IsNullOrEmpty(name) ? "Telvonex" : name, displayName);

        public static LogSettings Settings
        {
            get => writer?.Settings;
            set
            {
                if (writer != null)
                    writer.Settings = value;
            }
        }

        public static void Debug(string text) => writer?.Write(LogType.Debug, text);

        public static void Debug(string format, params object[] args) => writer?.Write(LogType.Debug, string.Format(format, args));

        public static void Info(string text) => writer?.Write(LogType.Info, text);

        public static void Info(string format, params object[] args) => writer?.Write(LogType.Info, string.Format(format, args));

        public static void Warn(string text) => writer?.Write(LogType.Warn, text);

        public static void Warn(string text, Exception exception) => writer?.Write(LogType.Warn, text, exception);

        public static void Error(string text) => writer?.Write(LogType.Error, text);

        public static void Error(string text, Exception exception) => writer?.Write(LogType.Error, text, exception);
    }
}
