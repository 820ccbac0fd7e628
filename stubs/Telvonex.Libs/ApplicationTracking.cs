/*
 * Telvonex.ApplicationTracking: the maker's usage-tracking library, written here from its callers.
 * Telemetry cannot leave this machine, so each record is appended as one JSON line to
 * <CommonApplicationData>/Telvonex/Tracking/<prefix or assembly>.jsonl; nothing is recorded
 * while TrackerFactory.Enabled is false. Before Init, Instance records under "Default".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace Telvonex.ApplicationTracking
{
    public class TrackerConfiguration
    {
        public TrackerConfiguration(string connectionString) => ConnectionString = connectionString;

        public string ConnectionString { get; }
    }

    public interface ITracker
    {
        void TrackEvent(string name, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);

        void TrackEvent(string name, string propertyName, object propertyValue);

        void TrackException(Exception exception, string description = null);

        void TrackError(string message, Exception exception = null, string format = null, params object[] args);

        void SetProperty(string name, string value);

        object StartMeasureOperation(string name);

        void StopMeasureOperation(object handle);
    }

    public static class TrackerFactory
    {
        private static ITracker instance;

        public static bool Enabled { get; set; } = true;

        public static ITracker Instance => instance ??= new FileTracker("Default", string.Empty, null);

        public static void Init(TrackerConfiguration configuration, string prefix, string machineId, Assembly assembly, IWebProxy proxy = null)
        {
            string name = string.IsNullOrEmpty(prefix) ? assembly?.GetName().Name ?? "Default" : prefix;
            instance = new FileTracker(name, machineId, configuration);
        }
    }

    public class FileTracker : ITracker
    {
        private readonly Dictionary<string, string> globalProperties = new Dictionary<string, string>();
        private readonly object sync = new object();

        public FileTracker(string name, string machineId, TrackerConfiguration configuration)
        {
            Name = name;
            globalProperties["MachineId"] = machineId ?? string.Empty;
            FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvonex", "Tracking", name + ".jsonl");
        }

        public string Name { get; }

        public string FilePath { get; set; }

        public void TrackEvent(string name, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null) =>
            Record("event", name, properties, metrics);

        public void TrackEvent(string name, string propertyName, object propertyValue) =>
            Record("event", name, new Dictionary<string, string> { [propertyName] = propertyValue?.ToString() }, null);

        public void TrackException(Exception exception, string description = null) =>
            Record("exception", description ?? exception?.GetType().Name, Details(exception), null);

        public void TrackError(string message, Exception exception = null, string format = null, params object[] args)
        {
            var details = Details(exception);
            if (format != null)
                details["Details"] = args == null || args.Length == 0 ? format : string.Format(format, args);
            Record("error", message, details, null);
        }

        public void SetProperty(string name, string value)
        {
            lock (sync)
                globalProperties[name] = value;
        }

        public object StartMeasureOperation(string name) => new KeyValuePair<string, Stopwatch>(name, Stopwatch.StartNew());

        public void StopMeasureOperation(object handle)
        {
            if (handle is KeyValuePair<string, Stopwatch> operation)
                Record("measure", operation.Key, null, new Dictionary<string, double> { { "DurationMs", operation.Value.ElapsedMilliseconds } });
        }

        private static Dictionary<string, string> Details(Exception exception) =>
            exception == null ? new Dictionary<string, string>() : new Dictionary<string, string> { { "Exception", exception.GetType().FullName }, { "Message", exception.Message } };

        private void Record(string kind, string name, IDictionary<string, string> properties, IDictionary<string, double> metrics)
        {
            if (!TrackerFactory.Enabled)
                return;
            lock (sync)
            {
                var all = new Dictionary<string, string>(globalProperties);
                foreach (var pair in properties ?? new Dictionary<string, string>())
                    all[pair.Key] = pair.Value;
                var line = new StringBuilder("{\"time\":\"").Append(DateTime.UtcNow.ToString("o")).Append("\",\"kind\":").Append(Quote(kind)).Append(",\"name\":").Append(Quote(name));
                line.Append(",\"properties\":{").Append(string.Join(",", all.Select(p => Quote(p.Key) + ":" + Quote(p.Value)))).Append('}');
                if (metrics != null)
                    line.Append(",\"metrics\":{").Append(string.Join(",", metrics.Select(m => Quote(m.Key) + ":" + m.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)))).Append('}');
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath, line.Append('}').ToString() + Environment.NewLine);
            }
        }

        private static string Quote(string value) =>
            "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
    }

    public static class TaskTrackingExtensions
    {
        /// <summary>Reports the task's failure, under the given name, once it has run; the task is not awaited.</summary>
        public static void Track(this System.Threading.Tasks.Task task, ITracker tracker, string name)
        {
            task.ContinueWith(t => tracker.TrackException(t.Exception.InnerException, name), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
