/*
 * Finds the connector executable on disk once, on the first read of DefaultPath.Value, and defines
 * the connection status reported for the events feed.
 */
using System;
using System.IO;
using System.Reflection;

namespace Telvonex.BodyWornLive
{
    internal static class ConnectorLocation
    {
        private const string executableName = "bws-live-connector";

        public static Lazy<string> DefaultPath = new Lazy<string>(() =>
        {
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Searches the assembly's directory and every sub-directory for files named
            // bws-live-connector with any extension. A null directory falls back to the current
            // directory, and with several matches the first one returned is used.
            var paths = Directory.GetFiles(
                directory ?? ".",
                $"{executableName}.*",
                SearchOption.AllDirectories);
            if (paths.Length == 0)
            {
                // Lazy caches this exception, so every later read of Value rethrows it, even if
                // the file appears afterwards.
                throw new FileNotFoundException(
                    $"{executableName} executable not found in directory '{directory}' or sub-directories.");
            }

            return paths[0];
        });
    }

    internal sealed class EventsConnectionEvent
    {
        public bool Connected { get; }

        /// <summary>
        /// Error explanation when connected false, empty when connected
        /// </summary>
        public string Error { get; }

        public EventsConnectionEvent(bool connected, string error)
        {
            Connected = connected;
            Error = error ?? string.Empty;
        }
    }
}
