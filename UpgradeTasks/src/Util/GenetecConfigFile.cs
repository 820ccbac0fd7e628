/*
 * Finds the newest installed server config file (GenetecServer.exe.config under a "Genetec*"
 * folder of Program Files) and lets it load plug-in assemblies that came from a download: the
 * update makes sure <runtime> holds <loadFromRemoteSources enabled="true"/>. An empty string
 * means no config file was found.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UpgradeTasks.Util {
    internal static class GenetecConfigFile {
        private const string ConfigFileName = "GenetecServer.exe.config";

        public static string GetLatestConfigFile() {
            var roots = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
                .Select(Environment.GetFolderPath)
                .Where(path => !string.IsNullOrEmpty(path) && Directory.Exists(path))
                .Distinct();
            var latest = roots
                .SelectMany(root => Directory.GetDirectories(root, "Genetec*"))
                .SelectMany(folder => Directory.GetFiles(folder, ConfigFileName, SearchOption.AllDirectories))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            return latest ?? string.Empty;
        }

        public static void UpdateConfigFile(string file) {
            var document = XDocument.Load(file);
            var runtime = document.Root.Element("runtime");
            if (runtime == null) {
                runtime = new XElement("runtime");
                document.Root.Add(runtime);
            }
            var remoteSources = runtime.Element("loadFromRemoteSources");
            if (remoteSources == null) {
                remoteSources = new XElement("loadFromRemoteSources");
                runtime.AddFirst(remoteSources);
            }
            remoteSources.SetAttributeValue("enabled", "true");
            document.Save(file);
        }
    }
}
