using SDKHelper.UI.EntityTree.ViewModels;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for entity tree hierarchy operations (traversal, search).
    /// Separated from IEntityTreeService to follow Single Responsibility Principle.
    /// </summary>
    public interface IEntityTreeOperationsService
    {
        /// <summary>
        /// Recursively expands an entity tree item and all its descendants.
        /// All descendant entity items will have IsExpanded set to true.
        /// </summary>
        /// <param name="item">The tree item to expand recursively.</param>
        void ExpandRecursive(EntityItemVM item);

        /// <summary>
        /// Recursively collapses an entity tree item and all its descendants.
        /// Root nodes (item.Parent == null) are not collapsed and remain expanded.
        /// All descendant entity items will have IsExpanded set to false.
        /// </summary>
        /// <param name="item">The tree item to collapse recursively.</param>
        void CollapseRecursive(EntityItemVM item);

        /// <summary>
        /// Determines whether any descendant of the specified item is collapsed.
        /// </summary>
        /// <param name="item">The tree item to check.</param>
        /// <returns>
        /// True if any child or descendant has IsExpanded == false; 
        /// false if all loaded descendants are expanded.
        /// </returns>
        bool HasCollapsedDescendants(EntityItemVM item);

        /// <summary>
        /// Determines whether any descendant of the specified item is expanded.
        /// </summary>
        /// <param name="item">The tree item to check.</param>
        /// <returns>True if any child or descendant has IsExpanded == true; false if all descendants are collapsed.</returns>
        bool HasExpandedDescendants(EntityItemVM item);

        /// <summary>
        /// Determines whether the specified item has the potential to have child nodes.
        /// </summary>
        /// <param name="item">The tree item to check.</param>
        /// <returns>True if the item can have child nodes, false otherwise.</returns>
        bool HasPotentialChildren(EntityItemVM item);
    }
}
