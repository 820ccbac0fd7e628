/*
 * Finds exactly one file or directory whose name matches a wildcard pattern, searching recursively
 * from the folder that holds a given assembly. If no folder can be taken from the assembly's
 * location, the search starts in the current directory instead. Both methods throw when nothing
 * matches, and also when several entries match, so a caller gets a single path or an exception.
 */
using System;
using System.IO;
using System.Reflection;

namespace Telvonex.BodyWornLive.Rtsp
{
    internal static class AssemblyRuntimes
    {
        internal static string GetFilePath(Assembly assembly, string pattern)
        {
            string directory = Path.GetDirectoryName(assembly.Location);
            // The pattern is matched against entry names at every depth below the start folder, so
            // a stray copy in any subfolder makes the lookup fail as ambiguous.
            string[] matches = Directory.GetFiles(
                directory ?? ".",
                pattern,
                SearchOption.AllDirectories
            );
            if (matches.Length == 0)
            {
                throw new FileNotFoundException(
                    $"File {pattern} not found in directory '{directory}' or sub-directories."
                );
            }
            if (matches.Length > 1)
            {
                throw new Exception("More than one match");
            }
            return matches[0];
        }

        internal static string GetDirectoryPath(Assembly assembly, string pattern)
        {
            string directory = Path.GetDirectoryName(assembly.Location);
            string[] matches = Directory.GetDirectories(
                directory ?? ".",
                pattern,
                SearchOption.AllDirectories
            );
            if (matches.Length == 0)
            {
                throw new FileNotFoundException(
                    $"Directory {pattern} not found in directory '{directory}' or sub-directories."
                );
            }
            if (matches.Length > 1)
            {
                throw new Exception("More than one match");
            }
            return matches[0];
        }
    }
}
