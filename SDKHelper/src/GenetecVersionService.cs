/*
 * Reads version information for the platform. GetServerVersion runs a blocking
 * entity-configuration query and returns the main server's version. IsAtLeast compares such a
 * version with a minimum after scaling its last two parts. GetInstalledDriverPackVersion scans the
 * machine's uninstall registry entries in both the 32-bit and 64-bit views and returns the highest
 * driver pack version found. Failures are reported to the tracker and returned as an empty Version
 * or null rather than thrown; the one exception is a null minimum in IsAtLeast.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using Microsoft.Win32;

namespace SDKHelper
{
  public static class GenetecVersionService
  {
    private const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string DriverPackDisplayNamePrefix = "Genetec Security Center Drivers";

    public static Version GetServerVersion(IEngine engine)
    {
      // The query is limited to server entities, and BeginQuery and EndQuery are called back to
      // back, so the caller blocks until the report returns.
      var query = (EntityConfigurationQuery) engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration);
      query.EntityTypeFilter.Add(EntityType.Server);
      query.DownloadAllRelatedData = true;

      var args = query.EndQuery(query.BeginQuery(null, null));
      if (!args.HasValidData())
      {
        Tracker.Instance.TrackError("Server Version Query Failed");
        // An empty Version has Build -1, so IsAtLeast returns false for it whatever the minimum.
        return new Version();
      }

      // Each row's Guid column is resolved to an entity, rows that do not resolve to a Server are
      // dropped, and only the main server is used.
      var server = args.Data.Rows.Cast<System.Data.DataRow>()
                       .Select(row => engine.GetEntity((Guid) row["Guid"]))
                       .OfType<Server>()
                       .FirstOrDefault(s => s.IsMainServer);

      if (server == null)
      {
        Tracker.Instance.TrackError("Server Version Query Main Server Not Found");
        return new Version();
      }

      return server.Version;
    }

    public static bool IsAtLeast(Version securityCenterVersion, Version minimumVersion)
    {
      if (minimumVersion == null) throw new ArgumentNullException(nameof(minimumVersion));
      // A version with fewer than three parts has Build -1 and never meets a minimum.
      if (securityCenterVersion == null || securityCenterVersion.Build < 0) return false;

      var actual = new Version(
        securityCenterVersion.Major,
        securityCenterVersion.Minor,
        securityCenterVersion.Build / 1000,
        Math.Max(securityCenterVersion.Revision, 0) / 1000);

      var min = new Version(minimumVersion.Major, minimumVersion.Minor, Math.Max(minimumVersion.Build, 0), Math.Max(minimumVersion.Revision, 0));

      return actual >= min;
    }

    public static Version? GetInstalledDriverPackVersion()
    {
      var versions = new List<Version>();
      foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
      {
        try
        {
          versions.AddRange(FindDriverPackVersions(view));
        }
        catch (Exception ex)
        {
          Tracker.Instance.TrackError("Driver Pack Version Read Failed", ex, "RegistryView={0}", view);
        }
      }

      // Max over an empty list of Version returns null, so null means no matching entry was
      // readable in either view; an entry seen in both views is counted twice, which does not
      // change the maximum.
      return versions.Max();
    }

    private static List<Version> FindDriverPackVersions(RegistryView registryView)
    {
      var versions = new List<Version>();
      using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
      using var uninstallKey = baseKey.OpenSubKey(UninstallRegistryPath);
      if (uninstallKey == null)
      {
        return versions;
      }

      foreach (var subKeyName in uninstallKey.GetSubKeyNames())
      {
        try
        {
          // Only SecurityException, UnauthorizedAccessException and IOException are caught per
          // entry; any other exception ends this view's scan and is tracked by the caller.
          var version = ReadDriverPackVersion(uninstallKey, subKeyName);
          if (version != null)
          {
            versions.Add(version);
          }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
          Tracker.Instance.TrackError("Driver Pack Registry Entry Read Failed", ex, "RegistryView={0}, SubKey={1}", registryView, subKeyName);
        }
      }

      return versions;
    }

    private static Version? ReadDriverPackVersion(RegistryKey uninstallKey, string subKeyName)
    {
      using var subKey = uninstallKey.OpenSubKey(subKeyName);
      if (subKey == null)
      {
        return null;
      }

      var displayName = subKey.GetValue("DisplayName") as string;
      if (displayName == null || !displayName.StartsWith(DriverPackDisplayNamePrefix, StringComparison.OrdinalIgnoreCase))
      {
        return null;
      }

      // A missing or unparseable DisplayVersion yields null, so that entry is skipped.
      return Version.TryParse(subKey.GetValue("DisplayVersion") as string, out var version) ? version : null;
    }
  }
}
