/*
 * Maps a camera or video unit entity to its video unit through the SDK engine. A null argument, or
 * any other entity type, gives null.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;

namespace SDKHelper;

public static class EntityHelper
{
    /// <summary>
    /// Gets the Video Unit associated with a Camera or Video Unit entity.
    /// </summary>
    /// <param name="entity">A Genetec entity of type Video Unit or Camera</param>
    /// <param name="engine">Sdk engine instance</param>
    /// <returns>Video Unit entity</returns>
    public static VideoUnit? GetVideoUnitFromEntity(this Entity entity, IEngine engine)
    {
        if (entity == null || engine == null)
        {
            return null;
        }

        // Re-reads the entity by Guid, so the type checks apply to the engine's own instance
        // rather than the object passed in.
        var sdkEntity = engine.GetEntity(entity.Guid);

        // For some reason, the Camera entity only exposes a Guid for the video unit
        if (sdkEntity is Camera cameraEntity)
        {
            // Unit is only a Guid here. If the engine cannot return it as a VideoUnit, the result
            // is null.
            return engine.GetEntity(cameraEntity.Unit) as VideoUnit;
        }

        if (sdkEntity is VideoUnit videoUnit)
        {
            return videoUnit;
        }

        return null;
    }
}
