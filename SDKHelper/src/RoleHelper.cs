/*
 * Finds roles by running an entity-configuration report filtered to one role type, then fetching
 * each returned Guid as a Role entity. FindAllRolesBySubType narrows server plugin roles to one
 * SubType, and the single-result finders take the first match. IsPluginRunningOnArchiverServer
 * compares an archiver's role servers with those plugin roles and returns true only for a role
 * that shares a server, is online and is Running. IsRoleReady is looser and accepts any state
 * except NotRunning. Errors are tracked and swallowed, so failures appear as empty results or
 * false.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using System.Data;

namespace SDKHelper;

/// <summary>
/// Helpers to look up Genetec roles and check their availability.
/// </summary>
public static class RoleHelper
{
    private const string GuidColumnName = "Guid";

    /// <summary>
    /// Finds the first server plugin role with the specified SubType GUID.
    /// </summary>
    public static Role? FindRoleBySubType(IEngine engine, Guid pluginTypeGuid)
    {
        var role = FindAllRolesBySubType(engine, pluginTypeGuid).FirstOrDefault();
        if (role != null)
        {
            Log.Debug($"Found role '{role.Name}' " +
                      $"(Instance={role.Guid}) for SubType={pluginTypeGuid}");
        }
        return role;
    }

    /// <summary>
    /// Finds all server plugin roles with the specified SubType GUID.
    /// </summary>
    public static Role[] FindAllRolesBySubType(IEngine engine, Guid pluginTypeGuid)
    {
        return QueryRoles(engine, RoleType.ServerPlugin)
            .Where(role => role.SubType == pluginTypeGuid)
            .ToArray();
    }

    /// <summary>
    /// Finds the first role with the specified Genetec role type.
    /// </summary>
    public static Role? FindRoleByType(IEngine engine, RoleType roleType)
    {
        var role = QueryRoles(engine, roleType).FirstOrDefault();
        if (role != null)
        {
            Log.Debug($"Found role '{role.Name}' " +
                      $"(Instance={role.Guid}) for RoleType={roleType}");
        }
        return role;
    }

    /// <summary>
    /// Gets a value indicating whether a plugin role is running on the Archiver server.
    /// </summary>
    /// <param name="engine">Genetec SDK engine.</param>
    /// <param name="archiverGuid">GUID of an Archiver role.</param>
    /// <param name="pluginTypeGuid">Plugin SubType GUID to find.</param>
    public static bool IsPluginRunningOnArchiverServer(IEngine engine, Guid archiverGuid, Guid pluginTypeGuid)
    {
        try
        {
            // A Guid that resolves to nothing, or to another entity type, both end here with
            // false.
            if (engine.GetEntity(archiverGuid) is not ArchiverRole archiver)
            {
                Log.Debug($"IsPluginRunningOnArchiverServer: " +
                          $"Archiver {archiverGuid} not found.");
                return false;
            }

            var archiverServers = archiver.RoleServers;
            if (archiverServers == null || archiverServers.Count == 0)
            {
                Log.Debug($"IsPluginRunningOnArchiverServer: " +
                          $"Archiver '{archiver.Name}' has no RoleServers.");
                return false;
            }

            Log.Debug($"IsPluginRunningOnArchiverServer: " +
                      $"Archiver '{archiver.Name}' RoleServers=[{string.Join(", ", archiverServers)}]");

            // Goes through the same report query as the finders, so a failed query shows up here
            // as no roles.
            var roles = FindAllRolesBySubType(engine, pluginTypeGuid);
            if (roles.Length == 0)
            {
                Log.Debug($"IsPluginRunningOnArchiverServer: " +
                          $"no plugin roles found for SubType={pluginTypeGuid}.");
                return false;
            }

            foreach (var role in roles)
            {
                var roleServers = role.RoleServers;
                // Co-located means at least one non-empty server Guid in the archiver's list also
                // appears in the role's list.
                var sameServer = SharesAnyServer(archiverServers, roleServers);

                Log.Debug($"IsPluginRunningOnArchiverServer: " +
                          $"'{role.Name}' (Guid={role.Guid}) " +
                          $"RoleServers=[{string.Join(", ", (IEnumerable<Guid>?)roleServers ?? Array.Empty<Guid>())}] " +
                          $"SameServer={sameServer} " +
                          $"IsOnline={role.IsOnline} " +
                          $"RunningState={role.RunningState}");

                if (!sameServer)
                {
                    continue;
                }

                if (!role.IsOnline)
                {
                    continue;
                }

                // Only Running counts here. A role in Warning passes IsRoleReady but not this
                // check.
                if (role.RunningState == State.Running)
                {
                    return true;
                }
            }

            Log.Debug($"IsPluginRunningOnArchiverServer: " +
                      $"no running plugin role with SubType={pluginTypeGuid} " +
                      $"found on archiver '{archiver.Name}' server.");
        }
        catch (Exception ex)
        {
            // Exceptions are reported to the tracker, and the method then falls through to false.
            Tracker.Instance.TrackError("IsPluginRunningOnArchiverServer Failed", ex,
                $"PluginType={pluginTypeGuid}");
        }

        return false;
    }

    /// <summary>
    /// Gets a value indicating whether a role is online and reports a non-stopped state.
    /// </summary>
    /// <param name="role">Role to check.</param>
    public static bool IsRoleReady(Role? role)
    {
        if (role == null)
        {
            Log.Debug("IsRoleReady: role is null.");
            return false;
        }

        Log.Debug($"IsRoleReady '{role.Name}': " +
                  $"IsOnline={role.IsOnline}, " +
                  $"RunningState={role.RunningState}");

        if (!role.IsOnline)
        {
            return false;
        }

        // Warning still counts as ready; it is only logged.
        if (role.RunningState == State.Warning)
        {
            Log.Warn($"Role '{role.Name}' is in Warning state.");
        }

        // For example, an online role in Warning gives true, while an online role in NotRunning
        // gives false.
        return role.RunningState != State.NotRunning;
    }

    private static List<Role> QueryRoles(IEngine engine, RoleType roleType)
    {
        var entities = new List<Role>();

        try
        {
            // The filter restricts the report to Role entities whose role type matches the given
            // value cast to a byte.
            var query = (EntityConfigurationQuery)engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration);
            query.EntityTypeFilter.Add(EntityType.Role, new[] { (byte)roleType });
            // Calling EndQuery straight after BeginQuery blocks the calling thread until the
            // report completes.
            var result = query.EndQuery(query.BeginQuery(null, null));

            foreach (DataRow row in result.Data.Rows)
            {
                // Rows whose Guid cell is DBNull or holds another type are skipped.
                if (row[GuidColumnName] is not Guid guid)
                {
                    continue;
                }

                // Guids the engine cannot return as a Role are dropped.
                if (engine.GetEntity(guid) is Role role)
                {
                    entities.Add(role);
                }
            }
        }
        catch (Exception ex)
        {
            // Roles collected before the exception are still returned.
            Tracker.Instance.TrackError("QueryRoles Failed", ex,
                $"RoleType={roleType}");
        }

        return entities;
    }

    private static bool SharesAnyServer(
        IReadOnlyCollection<Guid>? serversA,
        IReadOnlyCollection<Guid>? serversB)
    {
        if (serversA == null || serversB == null)
        {
            return false;
        }

        foreach (var a in serversA)
        {
            // Skipping empty Guids stops two lists that hold only Guid.Empty from counting as a
            // shared server.
            if (a == Guid.Empty)
            {
                continue;
            }

            foreach (var b in serversB)
            {
                if (a == b)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
