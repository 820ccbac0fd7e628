/*
 * Lists the Guids of every server plugin role with a given SubType by filtering the engine's role
 * entities in memory, rather than running a report query.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;

namespace SDKHelper;

public static class ServerPluginRoleId
{
    public static List<Guid> GetServerPluginRoles(IEngine engine, Guid serverPluginId)
    {
        return engine.GetEntities(EntityType.Role)
            .OfType<Role>()
            .Where(r => r.Type == RoleType.ServerPlugin && r.SubType == serverPluginId)
            .Select(r => r.Guid)
            .ToList();
    }
}
