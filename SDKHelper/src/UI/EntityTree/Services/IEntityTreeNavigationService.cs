using System;
using System.Collections.Generic;
using Genetec.Sdk.Entities;
using SDKHelper.UI.EntityTree.ViewModels;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for entity tree navigation and path building operations.
    /// </summary>
    public interface IEntityTreeNavigationService
    {
        /// <summary>
        /// Builds a navigation path to an entity or virtual node.
        /// </summary>
        /// <param name="entityGuid">The GUID of the entity or virtual node to navigate to.</param>
        /// <returns>Ordered list of GUIDs from root to target, or empty list if path cannot be built.</returns>
        List<Guid> BuildNavigationPath(Guid entityGuid);

        /// <summary>
        /// Builds the ancestor path for an entity (all ancestors from root to parent).
        /// </summary>
        /// <param name="selectedEntity">The entity to build the ancestor path for.</param>
        /// <returns>List of ancestor entity GUIDs from root to parent.</returns>
        List<Guid> BuildAncestorPath(Entity selectedEntity);

        /// <summary>
        /// Gets the parent virtual node GUID for a given entity, if it should be under one.
        /// </summary>
        /// <param name="entity">The entity to get the parent virtual node for.</param>
        /// <returns>The virtual node GUID, or null if not a virtual node entity.</returns>
        Guid? GetParentVirtualNodeGuid(Entity entity);

        /// <summary>
        /// Determines if a GUID represents a virtual node.
        /// </summary>
        /// <param name="guid">The GUID to check.</param>
        /// <returns>True if the GUID is a known virtual node type, false otherwise.</returns>
        bool IsVirtualNodeGuid(Guid guid);
    }
}
