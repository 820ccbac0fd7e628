/*
 * Expands a tree of EntityItemVM nodes until a requested number of devices is visible.
 * ExpandToShowCameras opens the root and hands off to ExpandAreasUntilCameraTarget. That method
 * opens collapsed Area children one at a time and recounts visible devices after each. While the
 * target is still unmet it recurses into the area it just opened, and only after the areas does it
 * open virtual nodes. The only state it changes is each item's IsExpanded flag, and
 * CountVisibleCameras reads Children right after a flag is set, so a newly revealed device is
 * counted only if it is already in that Children collection.
 */
using Genetec.Sdk;
using SDKHelper.UI.EntityTree.ViewModels;
using System.Collections.Generic;
using System.Linq;

using SDKHelper.Devices;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for automatic tree expansion to reach camera targets in hierarchical trees.
    /// Implements progressive expansion algorithms with camera-driven stopping logic.
    /// </summary>
    public class EntityTreeExpansionService : IEntityTreeExpansionService
    {
        private readonly IEngine engine;

        /// <summary>
        /// Initializes a new instance of the EntityTreeExpansionService.
        /// </summary>
        /// <param name="engine">The Genetec SDK engine instance.</param>
        public EntityTreeExpansionService(IEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Expands hierarchical tree to reach target camera count using progressive algorithm.
        /// </summary>
        /// <param name="rootItem">Root-level item (should be System Configuration node).</param>
        /// <param name="targetCameraCount">Target number of cameras to show in tree.</param>
        public void ExpandToShowCameras(EntityItemVM rootItem, int targetCameraCount)
        {
            // Always expand the root - it's transparent and doesn't impose limits
            rootItem.IsExpanded = true;
            
            // Use progressive algorithm to find and expand areas until camera target is met
            this.ExpandAreasUntilCameraTarget(rootItem, targetCameraCount);
        }

        /// <summary>
        /// Progressively expands areas until camera target is reached.
        /// Uses internal breadth-first logic but public interface follows camera target.
        /// </summary>
        private void ExpandAreasUntilCameraTarget(EntityItemVM item, int targetCameraCount)
        {
            // Count current visible cameras from this item's descendants
            var visibleCameras = this.CountVisibleCameras(item);

            // Stop if we've reached our camera target
            if (visibleCameras >= targetCameraCount)
            {
                // A target of 0 or less, or one already met, returns before any area is expanded.
                return;
            }

            // Get all areas to expand (those not yet expanded)
            var areasToExpand = this.GetExpandableAreas(item);

            
            // Expand areas until we reach camera target or run out of areas
            foreach (var area in areasToExpand)
            {                
                // The list was taken before any expansion, so it holds only this item's direct
                // Area children; areas revealed inside them are reached through the recursive
                // call.
                if (visibleCameras >= targetCameraCount)
                {
                    break; // Stop expanding once we hit the camera target
                }

                // Expand this area
                area.IsExpanded = true;
                // The recount covers this item's whole subtree, not just the newly opened area, so
                // devices under earlier areas stay included.
                visibleCameras = this.CountVisibleCameras(item); // Recount after expansion

                // If we still need more cameras, recursively expand children
                if (visibleCameras < targetCameraCount)
                {                    
                    // Recursively expand this area's children
                    this.ExpandAreasUntilCameraTarget(area, this.CountVisibleCameras(area) + targetCameraCount - visibleCameras);
                    // The recursive call received the area's own visible devices plus the
                    // remaining shortfall at this level, for example 2 + 6 when the area shows 2,
                    // the target is 10 and 4 are visible, since it measures against the area's own
                    // subtree. This recount then checks the full target again.
                    visibleCameras = this.CountVisibleCameras(item); // Recount after child expansion
                }
            }

            // If we still need more cameras, try expanding virtual nodes
            if (visibleCameras < targetCameraCount)
            {
                // Virtual nodes are tried only after all direct areas, and only at levels where
                // the target is still unmet. Each one is expanded before the check, so at least
                // one opens whenever this branch runs and any are present.
                var virtualNodesToExpand = this.GetExpandableVirtualNodes(item);
                foreach (var virtualNode in virtualNodesToExpand)
                {
                    virtualNode.IsExpanded = true;
                    visibleCameras = this.CountVisibleCameras(item); // Recount after virtual node expansion

                    if (visibleCameras >= targetCameraCount)
                    {
                        break; // Stop expanding virtual nodes once we hit the camera target
                    }
                }
            }
        }

        /// <summary>
        /// Counts the number of visible Telvonex devices in an entity item and its expanded descendants.
        /// </summary>
        /// <param name="item">Entity item to count cameras for.</param>
        /// <returns>Number of visible cameras.</returns>
        private int CountVisibleCameras(EntityItemVM item)
        {
            var count = 0;

            // Count this item if it's an Telvonex device
            if (DeviceHelper.IsTelvonexDevice(this.engine, item.Entity))
            {
                // The item itself counts as 1 when DeviceHelper.IsTelvonexDevice accepts its entity,
                // and this includes the item each recount starts from.
                count = 1;
            } 

            // Recursively count expanded children
            if (item.IsExpanded && item.Children != null)
            {
                // Children of collapsed items are not counted even if they are loaded, and empty
                // items are skipped along with their subtrees.
                foreach (var child in item.Children)
                {
                    if (!child.IsEmpty)
                    {
                        count += this.CountVisibleCameras(child);
                    }
                }
            }

            return count;
        }


        /// <summary>
        /// Gets list of expandable areas under an item.
        /// Returns areas in a breadth-first manner (first level areas only).
        /// </summary>
        /// <param name="parentItem">Parent item to search for areas.</param>
        /// <returns>List of expandable area items.</returns>
        private System.Collections.Generic.List<EntityItemVM> GetExpandableAreas(EntityItemVM parentItem)
        {
            var areas = new System.Collections.Generic.List<EntityItemVM>();
            
            if (parentItem.Children != null)
            {
                foreach (var child in parentItem.Children)
                {
                    // Only direct, non-empty, collapsed Area children qualify, so areas that are
                    // already open are never recursed into from here.
                    if (!child.IsEmpty && child != null && 
                    child.Entity?.EntityType == EntityType.Area && 
                    child?.IsExpanded == false)
                    {
                        areas.Add(child);
                    }
                }
            }
            
            return areas;
        }

        /// <summary>
        /// Gets list of expandable virtual nodes under an item that would help reach camera targets.
        /// Virtual nodes contain cameras that aren't visible without manual expansion.
        /// </summary>
        /// <param name="parentItem">Parent item to search for virtual nodes.</param>
        /// <returns>List of expandable virtual node items.</returns>
        private System.Collections.Generic.List<EntityItemVM> GetExpandableVirtualNodes(EntityItemVM parentItem)
        {
            var virtualNodes = new System.Collections.Generic.List<EntityItemVM>();
            
            if (parentItem.Children != null)
            {
                foreach (var child in parentItem.Children)
                {
                    // Only direct children are checked, so virtual nodes nested under areas are
                    // found only when this runs for that area.
                    if (!child.IsEmpty && child.IsVirtualNode && !child.IsExpanded)
                    {
                        virtualNodes.Add(child);
                    }
                }
            }
            return virtualNodes;
        }
    }
}
