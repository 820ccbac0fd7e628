/*
 * Recursively expands, collapses and inspects EntityItemVM subtrees by reading and setting
 * IsExpanded. All four walks skip empty items. The expand and collapse walks also stop at items in
 * search mode, leaving their whole subtrees unchanged. The two Has... queries let callers decide
 * whether an expand-all or collapse-all action would change anything.
 */
using SDKHelper.UI.EntityTree.ViewModels;


using System.Linq;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for handling common tree operations such as recursive expand/collapse, selection, and state management.
    /// </summary>
    public class EntityTreeOperationsService : IEntityTreeOperationsService
    {

        /// <summary>
        /// Performs recursive expansion on an item and all its children.
        /// </summary>
        /// <param name="item">The item to expand recursively.</param>
        public void ExpandRecursive(EntityItemVM item)
        {
            // Empty or search-mode items end the walk here, so their descendants are not expanded
            // either.
            if (item == null || item.IsEmpty || item.IsInSearchMode) 
            {
                return;
            }

            // Set this item as expanded
            item.IsExpanded = true;

            // Recursively expand all children
            if (item.Children != null)
            {
                // The parent is set before Children is read, so the loop visits whatever Children
                // holds once the item is expanded.
                foreach (var child in item.Children.Where(c => !c.IsEmpty))
                {
                    this.ExpandRecursive(child);
                }
            }
        }

        /// <summary>
        /// Performs recursive collapse on an item and all its children.
        /// </summary>
        /// <param name="item">The item to collapse recursively.</param>
        public void CollapseRecursive(EntityItemVM item)
        {

            if (item == null || item.IsEmpty || item.IsInSearchMode)
            {
                return;
            }

            // First, collapse all children recursively
            if (item.Children != null)
            {
                // Children are collapsed before the parent, so the whole subtree is closed, not
                // just the top item.
                foreach (var child in item.Children.Where(c => !c.IsEmpty))
                {
                    this.CollapseRecursive(child);
                }
            }

            // Then set this item as collapsed
            item.IsExpanded = false;
        }

        /// <summary>
        /// Checks if an item has any collapsed descendants that could be expanded.
        /// </summary>
        /// <param name="item">The item to check for collapsed descendants.</param>
        /// <returns>True if any descendant could be expanded but isn't.</returns>
        public bool HasCollapsedDescendants(EntityItemVM item)
        {
            if (item == null || item.IsEmpty)
                return false;

            // If this item is collapsed but has potential children, that's collapsed content
            if (!item.IsExpanded && this.HasPotentialChildren(item))
                return true;

            // If this item is expanded, recursively check its non-empty children
            if (item.IsExpanded && item.Children != null)
            {
                // The search continues only below expanded items, so it stops at the first
                // collapsed level. A collapsed item with no potential children ends as false.
                foreach (var child in item.Children.Where(c => !c.IsEmpty))
                {
                    if (this.HasCollapsedDescendants(child))
                        return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Checks if an item has any expanded descendants or is itself expanded.
        /// </summary>
        /// <param name="item">The item to check for expanded descendants or expansion state.</param>
        /// <returns>True if the item or any descendant is expanded.</returns>
        public bool HasExpandedDescendants(EntityItemVM item)
        {
            // An item counts as expanded only when it is open and has at least one non-empty
            // child, so an open node holding only empty items does not count.
            if (item == null || item.IsEmpty)
                return false;

            // Check if this item itself is expanded (count it as having expanded descendants)
            if (item.IsExpanded && item.Children != null && item.Children.Any(c => !c.IsEmpty))
                return true;

            // Check all children for expanded items
            if (item.Children != null)
            {
                // Children are searched even when this item is collapsed, so an expanded node
                // hidden under a collapsed ancestor still makes the result true.
                foreach (var child in item.Children.Where(c => !c.IsEmpty))
                {
                    if (this.HasExpandedDescendants(child))
                        return true;
                }
            }
            
            return false;
        }


        /// <summary>
        /// Checks if an item has any loaded children that could potentially be collapsed.
        /// This helps determine if an item is a good candidate for collapse operations.
        /// </summary>
        /// <param name="item">The item to check for potential children.</param>
        /// <returns>True if the item has children that could be collapsed.</returns>
        public bool HasPotentialChildren(EntityItemVM item)
        {
            // Null gives false; otherwise the view model's own HasPotentialChildren property
            // decides, and HasCollapsedDescendants relies on this result.
            return item != null && item.HasPotentialChildren;
        }

    }
}
