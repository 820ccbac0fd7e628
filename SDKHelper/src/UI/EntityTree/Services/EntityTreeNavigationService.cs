/*
 * Builds the list of GUIDs to follow from the tree root down to a given entity, so the tree can
 * open each step in turn. BuildNavigationPath handles three cases. The first is a virtual group
 * GUID itself. The second is a video unit that belongs to one of the two virtual groups. Every
 * other entity goes through BuildAncestorPath's walk up HierarchicalParents. Virtual-group paths
 * start at SdkGuids.SystemConfiguration, and so do ancestor paths of entities under the top-level
 * areas, which the system configuration parents; others start at whatever top Area or Server the
 * walk reaches.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper.Devices;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for navigating the entity hierarchy within a tree structure.
    /// Provides pure navigation functionality without UI concerns, focusing solely on path building.
    /// </summary>
    public class EntityTreeNavigationService : IEntityTreeNavigationService
    {
        private readonly IEngine engine;

        /// <summary>
        /// Initializes a new instance of the EntityTreeNavigationService.
        /// </summary>
        /// <param name="engine">The Genetec SDK engine instance for entity operations.</param>
        /// <exception cref="ArgumentNullException">Thrown when engine is null.</exception>
        public EntityTreeNavigationService(IEngine engine)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
        }

        /// <summary>
        /// Builds a complete navigation path for any entity GUID, handling both real entities and virtual nodes.
        /// This is the primary method for navigation path building throughout the system.
        /// </summary>
        /// <param name="entityGuid">The GUID of the entity to build a path for.</param>
        /// <returns>Ordered list of GUIDs representing the complete path, or null if entity not found.</returns>
        public List<Guid> BuildNavigationPath(Guid entityGuid)
        {
            // Handle virtual node GUIDs directly
            if (this.IsVirtualNodeGuid(entityGuid))
            {
                // Virtual groups sit directly under System Configuration, so their path has two
                // steps and needs no engine lookup.
                return new List<Guid> { SdkGuids.SystemConfiguration, entityGuid };
            }

            // Get the actual entity
            var entity = this.engine.GetEntity(entityGuid);
            if (entity == null)
            {
                // Null is returned only here, for a GUID the engine does not know; the
                // virtual-group branches and BuildAncestorPath return a list.
                return null;
            }

            // Check if this entity belongs to a virtual node
            var parentVirtualNodeGuid = this.GetParentVirtualNodeGuid(entity);
            // Video units placed in a virtual group skip the hierarchy walk entirely, so the path
            // ignores any areas they are also placed in.
            if (parentVirtualNodeGuid.HasValue)
            {
                // Path: System Configuration -> Virtual Node -> Device
                return new List<Guid> { SdkGuids.SystemConfiguration, parentVirtualNodeGuid.Value, entityGuid };
            }

            // Standard hierarchical path
            return this.BuildAncestorPath(entity);
        }


        /// <summary>
        /// Builds a navigation path from root to the specified entity by following parent hierarchy.
        /// Handles both Areas and Servers as valid path elements.
        /// Used for camera-to-location navigation and tree expansion.
        /// </summary>
        /// <param name="selectedEntity">The entity to build navigation path for.</param>
        /// <returns>Ordered list of GUIDs representing the path from root to target entity.</returns>
        public List<Guid> BuildAncestorPath(Entity selectedEntity)
        {
            var path = new List<Guid>();

            // Iteratively walk up the hierarchy to build path from child to parent
            var current = selectedEntity;
            while (current != null)
            {
                // The starting entity is added first, so the finished path ends with it.
                path.Add(current.Guid);

                // Find next hierarchical parent (Areas, Servers and the system configuration)
                Entity nextParent = null;
                // Only the first parent in HierarchicalParents order that is an Area, a Server or
                // the system configuration is followed. Other parent types and any later matching parents are ignored, and the
                // walk stops at an entity that has no such parent.
                foreach (var parentGuid in current.HierarchicalParents)
                {
                    var parentEntity = this.engine.GetEntity(parentGuid);
                    if (parentEntity != null &&
                        (parentEntity.EntityType == EntityType.Area || parentEntity.EntityType == EntityType.Server ||
                         parentEntity.EntityType == EntityType.SystemConfiguration))
                    {
                        nextParent = parentEntity;
                        break;
                    }
                }
                current = nextParent;
            }

            // Reverse to get root-to-target order
            path.Reverse();
            // Example: camera C under area A under server S, where S has no Area or Server parent,
            // is collected as C, A, S and returned as S, A, C.
            return path;
        }

        /// <summary>
        /// Gets the GUID of the virtual node that a video unit belongs to.
        /// </summary>
        /// <param name="entity">The entity to check.</param>
        /// <returns>The virtual node GUID, or null if the entity belongs to no virtual node.</returns>
        public Guid? GetParentVirtualNodeGuid(Entity entity)
        {
            // Only VideoUnit entities can belong to a virtual group; null or any other type
            // returns null.
            if (entity == null || entity.EntityType != EntityType.VideoUnit)
            {
                return null;
            }

            if (entity is not VideoUnit videoUnit)
                return null;

            // Check if this is an Telvonex device and determine which virtual node it belongs to
            if (DeviceHelper.IsTelvonexDevice(videoUnit.Model, out DeviceType deviceType))
            {
                // Once DeviceHelper.IsTelvonexDevice accepts the model, speakers go to the speakers
                // group and every other device type goes to the I/O devices group.
                if (deviceType == DeviceType.Speaker)
                {
                    return EntityTreeConstants.TelvonexSpeakersVirtualNodeGuid;
                }
                else
                {
                    return EntityTreeConstants.TelvonexIODevicesVirtualNodeGuid;
                }
            }

            // Units whose model is not accepted stay in the normal hierarchy path.
            return null;
        }

        /// <summary>
        /// Determines if a GUID represents a virtual node.
        /// </summary>
        /// <param name="guid">The GUID to check.</param>
        /// <returns>True if the GUID represents a virtual node.</returns>
        public bool IsVirtualNodeGuid(Guid guid)
        {
            // Compares against the two group GUIDs from EntityTreeConstants; these GUIDs are never
            // looked up through the engine.
            return guid == EntityTreeConstants.TelvonexSpeakersVirtualNodeGuid ||
                   guid == EntityTreeConstants.TelvonexIODevicesVirtualNodeGuid;
        }

    }
}
