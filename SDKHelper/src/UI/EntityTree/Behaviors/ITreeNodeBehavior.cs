using System;
using System.Collections.Generic;
using Genetec.Sdk.Entities;
using SDKHelper.UI.EntityTree.Constants;
using SDKHelper.UI.EntityTree.ViewModels;

namespace SDKHelper.UI.EntityTree.Behaviors
{
    /// <summary>
    /// Interface for tree node behavior that encapsulates node-specific logic.
    /// This eliminates switch statements by delegating behavior to strategy pattern implementations.
    /// </summary>
    internal interface ITreeNodeBehavior
    {
        /// <summary>
        /// Gets whether this node represents a virtual node (Unassigned, Multi-sensor, etc.).
        /// </summary>
        bool IsVirtual { get; }

        /// <summary>
        /// Gets the entity associated with this node, or null for virtual nodes.
        /// </summary>
        Entity Entity { get; }

        /// <summary>
        /// Gets the number of child items this node will have once expanded.
        /// </summary>
        int ChildCount { get; }

        /// <summary>
        /// Updates the node's properties based on the provided context.
        /// For virtual nodes, this synchronizes properties from other nodes.
        /// For entity-based nodes, this is typically a no-op unless special logic is needed.
        /// </summary>
        /// <param name="context">The context providing access to clipboard and other operations.</param>
        void Update(ITreeNodeContext context);


        /// <summary>
        /// Expands child nodes by populating virtualNodes and entityItems collections.
        /// Virtual nodes must be added as children before any entity nodes.
        /// </summary>
        /// <param name="context">The context providing access to engine, view model, etc.</param>
        /// <param name="entityItems">List to populate with entity-based child items.</param>
        /// <param name="virtualNodes">List to populate with virtual child items (added before entityItems).</param>
        void ExpandChildren(ITreeNodeContext context, List<EntityItemVM> entityItems, List<EntityItemVM> virtualNodes);

        /// <summary>
        /// Gets the counts of areas and video units that will be displayed when expanded.
        /// </summary>
        /// <param name="context">The context providing access to the engine.</param>
        void GetChildCounts(ITreeNodeContext context);

        /// <summary>
        /// Updates the offline indicator for video units.
        /// </summary>
        /// <param name="context">The context for the node.</param>
        /// <param name="videoUnit">The video unit entity.</param>
        void UpdateOfflineStatus(ITreeNodeContext context, VideoUnit videoUnit);

        /// <summary>
        /// Determines if this node has the potential to have children.
        /// </summary>
        /// <returns>True if the node can have child nodes, false otherwise.</returns>
        bool HasPotentialChildren();

        /// <summary>
        /// Determines the virtual node type based on the GUID.
        /// </summary>
        /// <param name="nodeGuid">The GUID to check.</param>
        /// <returns>The virtual node type, or None if the GUID is not a virtual node.</returns>
        VirtualNodeType GetVirtualNodeType(Guid nodeGuid);
    }
}
