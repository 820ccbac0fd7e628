/*
 * Builds a filtered search tree on a thread-pool task, rooted at the system configuration entity.
 * A recursive walk fills the root. A matched area gets a camera node for each video unit among its
 * child cameras and a node for each child area. An unmatched entity keeps only sub-areas found
 * among the entities to show, plus cameras of units that have a direct-matched camera. Each unit
 * is shown by its lowest-GUID camera, with a different matched camera of that unit attached as a
 * pair. Matched speakers and output devices are then grouped under virtual nodes appended after
 * the hierarchy.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using SDKHelper.UI.EntityTree.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SDKHelper.UI.EntityTree.Services;

/// <summary>
/// Creates filtered tree structures from search results
/// </summary>
public class SearchTreeBuilder : ISearchTreeBuilder
{
    private readonly IEngine sdkEngine;

    /// <summary>
    /// Initializes a new instance of the SearchTreeBuilder class
    /// </summary>
    /// <param name="engine">Genetec SDK engine for accessing system directory and virtual nodes</param>
    public SearchTreeBuilder(IEngine engine)
    {
        // A null engine throws here, so every later GetEntity call has an engine to use.
        sdkEngine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    /// <inheritdoc />
    public async Task<SearchTreeNodeBase?> BuildSearchTreeStructureAsync(SearchResult searchResult, CancellationToken ct)
    {
        // A null or match-free result returns null at once, with no timing and no tracked event.
        if (searchResult == null || searchResult.IsEmpty)
            return null;

        Stopwatch buildTreeStopwatch = Stopwatch.StartNew();

        try
        {
            // The token given to Task.Run cancels the work before it starts, and the checks inside
            // cancel it between steps; either way the OperationCanceledException reaches the catch
            // below.
            var searchRootNode = await Task.Run(() =>
            {
            var systemConfig = sdkEngine.GetEntity(SdkGuids.SystemConfiguration);

            // Without the root entity no tree can be built, so the result is null, which still
            // goes through the success tracking below.
            if (systemConfig == null)
                return null;

            ct.ThrowIfCancellationRequested();

            // Build a dictionary for quick lookup of matched fields
            var directMatchLookup = searchResult.DirectMatches.ToDictionary(m => m.Entity.Guid, DetermineMatchedField);
            // This set of matched entities is passed below as the directMatches argument, while
            // EntitiesToShow serves as the wider visible set.
            var entitiesToShowSet = new HashSet<Entity>(searchResult.DirectMatches.Select(m => m.Entity));

            // If the root is not a direct match the value stays null, and the node constructor
            // turns null into "Name".
            directMatchLookup.TryGetValue(systemConfig.Guid, out var systemConfigMatchedField);
            var searchRootNode = new EntitySearchTreeNode(systemConfig, systemConfigMatchedField);

            // Build the hierarchy for non-video-unit entities, then virtual nodes for video units
            if (searchResult.EntitiesToShow.Any(e => e.EntityType != EntityType.VideoUnit))
            {
                ct.ThrowIfCancellationRequested();
                // The walk runs only when something other than a video unit is visible; video
                // units are handled separately by AddVirtualNodes.
                BuildFilteredChildren(searchRootNode, searchResult.EntitiesToShow, entitiesToShowSet, directMatchLookup, ct);
            }

            var videoUnitsToShow = new HashSet<Entity>(searchResult.EntitiesToShow.Where(e => e.EntityType == EntityType.VideoUnit));
            if (videoUnitsToShow.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                // Virtual nodes are added after the hierarchy, so they come last among the root's
                // children.
                AddVirtualNodes(searchRootNode, searchResult, entitiesToShowSet, videoUnitsToShow, ct);
            }

            return searchRootNode;
        }, ct);

            buildTreeStopwatch.Stop();
            // NodeCount records the number of direct matches, and the duration covers the whole
            // background build.
            Tracker.Instance.TrackEvent(
                "Search Tree Structure Built",
                new Dictionary<string, string> { { "NodeCount", searchResult.DirectMatches.Count.ToString() } },
                new Dictionary<string, double> { { "BuildTreeDurationMs", buildTreeStopwatch.ElapsedMilliseconds } });

            return searchRootNode;
        }
        catch (OperationCanceledException)
        {
            // Elapsed time is recorded and the exception is rethrown, so the caller still sees the
            // cancellation.
            buildTreeStopwatch.Stop();
            Tracker.Instance.TrackEvent("Search Tree Structure Build Cancelled",
                new Dictionary<string, string>(),
                new Dictionary<string, double> { { "DurationBeforeCancelMs", buildTreeStopwatch.ElapsedMilliseconds } });
            throw;
        }
    }

    #region Non-Area Entities (Direct Matches)

    /// <summary>
    /// Recursively builds children for a parent node based on filtering criteria
    /// </summary>
    /// <param name="parentNode">The parent node to add children to</param>
    /// <param name="entitiesToShow">All entities that pass filtering</param>
    /// <param name="directMatches">Entities that matches the search</param>
    /// <param name="matchedFieldCache">Cache of matched fields for quick lookup</param>
    /// <param name="ct">Cancellation token</param>
    private void BuildFilteredChildren(EntitySearchTreeNode parentNode, HashSet<Entity> entitiesToShow, HashSet<Entity> directMatches, Dictionary<Guid, string> matchedFieldCache, CancellationToken ct)
    {
        if (parentNode.Entity == null)
            return;

        // A matched area shows its whole content, so filtering stops here and the branch is filled
        // by AddAllChildrenForMatchedArea.
        if (directMatches.Contains(parentNode.Entity) && parentNode.Entity.EntityType == EntityType.Area)
        {
            AddAllChildrenForMatchedArea(parentNode, entitiesToShow, directMatches, matchedFieldCache, ct);
            return;
        }

        // Groups the directly matched cameras by their Unit GUID and keeps one per unit, so any
        // displayed camera of that unit can carry the match with it.
        var pairedCamerasByUnit = directMatches.OfType<Camera>().GroupBy(c => c.Unit).ToDictionary(g => g.Key, g => (Entity)g.First()); // dictionary with unit guid as key and the paired camera as entity


        // Collecting also adds sub-area nodes to parentNode as a side effect, so under an
        // unmatched parent the areas come before the cameras.
        foreach (var cameraEntry in CollectLowestCamerasPerVideoUnit(parentNode, entitiesToShow, directMatches, matchedFieldCache, ct))
        {
            ct.ThrowIfCancellationRequested();
            var lowestCamera = cameraEntry.Value;
            // Example: unit U has cameras A and B, A's GUID is lower and only B matched; A is the
            // lowest camera, B is found here, so a node for A is added with B paired, while a unit
            // with no matched camera is skipped.
            pairedCamerasByUnit.TryGetValue(cameraEntry.Key, out var pairedOtherCamera);

            // Only add camera if it directly matched, or it's paired with one that directly matched
            if (directMatches.Contains(lowestCamera) || pairedOtherCamera != null)
            {
                var lookupOk = matchedFieldCache.TryGetValue(lowestCamera.Guid, out var cachedMatchedField);
                // A displayed camera that did not match itself, like A above, is labelled "Name".
                var matchedField = lookupOk ? cachedMatchedField : "Name";
                
                // Find paired camera - only when it is a different camera than the one displayed
                Entity? pairedEntity = null;
                // When the found match is the displayed camera, no pair is attached, so the same
                // camera is not shown twice.
                if (pairedOtherCamera != null && pairedOtherCamera.Guid != lowestCamera.Guid)
                {
                    pairedEntity = pairedOtherCamera;
                }
                
                var cameraNode = new EntitySearchTreeNode(lowestCamera, matchedField, pairedEntity);
                parentNode.AddChild(cameraNode);
            }
        }
    }


    /// <summary>
    /// Collects the lowest camera for each video unit, handling both direct and indirect children.
    /// Direct children are iterated via parentNode.Entity.HierarchicalChildren, while indirect children
    /// are found by iterating entitiesToShow and checking HierarchicalParents.
    /// </summary>
    /// <param name="parentNode">The parent node being processed (used to get direct children)</param>
    /// <param name="entitiesToShow">All entities that pass filtering</param>
    /// <param name="directMatches">Entities that directly matched the search query</param>
    /// <param name="matchedFieldCache">Cache of matched fields for quick lookup</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Dictionary mapping video unit GUID to the lowest camera for that video unit</returns>
    private Dictionary<Guid, Entity> CollectLowestCamerasPerVideoUnit(EntitySearchTreeNode parentNode, HashSet<Entity> entitiesToShow, HashSet<Entity> directMatches, Dictionary<Guid, string> matchedFieldCache, CancellationToken ct)
    {
        // Keyed by Unit GUID; each value is the camera with the lowest GUID seen so far for that
        // unit.
        var firstCameraPerVideoUnit = new Dictionary<Guid, Entity>();
        // Direct children : iterate over parentNode.Entity.HierarchicalChildren - find direct cameras
        if (parentNode.Entity?.HierarchicalChildren != null)
        {
            foreach (var childGuid in parentNode.Entity.HierarchicalChildren)
            {
                ct.ThrowIfCancellationRequested();
                // Every camera directly under the parent is considered, matched or not;
                // BuildFilteredChildren later drops units without a matched camera.
                var childEntity = sdkEngine.GetEntity(childGuid);
                if (childEntity != null && childEntity.EntityType == EntityType.Camera)
                {
                    TrackLowestCamera(childEntity, firstCameraPerVideoUnit);
                }
            }
        }

        // Indirect children: iterate over entitiesToShow - find camera that directly matched
        foreach (var entity in entitiesToShow)
        {
            ct.ThrowIfCancellationRequested();

            // Find any entities that is an indirect children of 'parentNode.Entity'
            if (entity.HierarchicalParents == null || 
                !entity.HierarchicalParents.Contains(parentNode.Entity?.Guid ?? Guid.Empty) ||
                entity.EntityType == EntityType.VideoUnit)
                continue;

            // Child is a camera, track it as the first camera for its video unit
            if (entity.EntityType == EntityType.Camera)
            {
                // A visible camera whose hierarchical parents include this parent counts even when
                // it is not a direct child; the dictionary keeps one per unit, so a camera seen by
                // both loops does no harm.
                TrackLowestCamera(entity, firstCameraPerVideoUnit);
                continue;
            }

            // Child is an area : add it as a child of the 'parentNode'
            if (entity.EntityType == EntityType.Area)
            {
                // Sub-areas are only those in the visible set, and each is built recursively and
                // attached before this method returns.
                ProcessAreaChild(entity, parentNode, entitiesToShow, directMatches, matchedFieldCache, ct);
            }
        }

        return firstCameraPerVideoUnit;
    }

    /// <summary>
    /// Tracks a camera entity as the first camera for its video unit (the camera with the lowest GUID is kept)
    /// </summary>
    private void TrackLowestCamera(Entity entity, Dictionary<Guid, Entity> firstCameraPerVideoUnit)
    {
        // Only a Camera has a Unit, so any other entity is ignored.
        if (!(entity is Camera camera))
            return;

        var unitGuid = camera.Unit;
        if (firstCameraPerVideoUnit.TryGetValue(unitGuid, out var existingFirstCamera))
        {
            // Compare entity GUIDs using CompareTo
            if (entity.Guid.CompareTo(existingFirstCamera.Guid) < 0)
            {
                // Replacing only on a negative CompareTo keeps the smallest GUID, so the chosen
                // camera does not depend on the order in which cameras are visited.
                firstCameraPerVideoUnit[unitGuid] = entity;
            }
        }
        else
        {
            // First camera found for this video unit
            firstCameraPerVideoUnit[unitGuid] = entity;
        }
    }

    /// <summary>
    /// Processes an area entity found in entitiesToShow by recursively building its tree structure and adding it as a child.
    /// </summary>
    private void ProcessAreaChild(Entity area, EntitySearchTreeNode parentNode, HashSet<Entity> entitiesToShow, HashSet<Entity> directMatches, Dictionary<Guid, string> matchedFieldCache, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // An unmatched area is labelled "Name".
        var lookupOk = matchedFieldCache.TryGetValue(area.Guid, out var cachedMatchedField);
        var areaMatchedField = lookupOk ? cachedMatchedField : "Name";
        var areaNode = new EntitySearchTreeNode(area, areaMatchedField);

        // Children are built before the area node is attached, so the parent receives a finished
        // subtree; an area with nothing to show still gets a node.
        BuildFilteredChildren(areaNode, entitiesToShow, directMatches, matchedFieldCache, ct);
        parentNode.AddChild(areaNode);
    }

    /// <summary>
    /// Adds all children of a matched area (cameras and areas) to the parent node.
    /// </summary>
    /// <param name="parentNode">The parent node representing the matched area</param>
    /// <param name="entitiesToShow">All entities that pass filtering</param>
    /// <param name="directMatches">Entities that directly matched the search query</param>
    /// <param name="matchedFieldCache">Cache of matched fields for quick lookup</param>
    /// <param name="ct">Cancellation token</param>
    private void AddAllChildrenForMatchedArea(EntitySearchTreeNode parentNode, HashSet<Entity> entitiesToShow, HashSet<Entity> directMatches, Dictionary<Guid, string> matchedFieldCache, CancellationToken ct)
    {
        // Without hierarchy data the node keeps what it has; otherwise children already present
        // are skipped by GUID, and cameras are added before sub-areas.
        if (parentNode.Entity?.HierarchicalChildren == null)
            return;

        // Keep track of existing children GUIDs so we don't add duplicates
        var existingChildGuids = new HashSet<Guid>(parentNode.Children.OfType<EntitySearchTreeNode>().Select(c => c.Entity.Guid));

        // Categorize children into lookup structures
        var (firstCameraPerVideoUnit, matchedCameraByVideoUnit, childAreas) = CategorizeChildrenForMatchedArea(parentNode.Entity.HierarchicalChildren, existingChildGuids, directMatches, ct);
        

        // Add camera nodes (lowest camera per video unit + matched camera per video unit)
        AddCameraNodesForMatchedArea(parentNode, firstCameraPerVideoUnit, matchedCameraByVideoUnit, matchedFieldCache, ct);

        // Add area nodes with recursive filtered children
        AddAreaNodesForMatchedArea(parentNode, childAreas, entitiesToShow, directMatches, matchedFieldCache, ct);
    }

    /// <summary>
    /// Categorizes children of a matched area into lookup structures for efficient processing
    /// </summary>
    private (Dictionary<Guid, Entity> FirstCameraPerVideoUnit, Dictionary<Guid, Entity> MatchedCameraByVideoUnit, List<Entity> ChildAreas) CategorizeChildrenForMatchedArea(IEnumerable<Guid> hierarchicalChildren, HashSet<Guid> existingChildGuids, HashSet<Entity> directMatches, CancellationToken ct)
    {
        var firstCameraPerVideoUnit = new Dictionary<Guid, Entity>();
        // Holds the last direct-matched camera seen for each unit; a later one overwrites an
        // earlier.
        var matchedCameraByVideoUnit = new Dictionary<Guid, Entity>();
        var childAreas = new List<Entity>();
        foreach (var childGuid in hierarchicalChildren)
        {
            ct.ThrowIfCancellationRequested();
            // Skip children already added as direct matches
            if (existingChildGuids.Contains(childGuid))
                continue;

            var childEntity = sdkEngine.GetEntity(childGuid);
            // GUIDs the engine cannot resolve are skipped.
            if (childEntity == null)
                continue;

            if (childEntity.EntityType == EntityType.Camera)
            {
                // Cameras of every unit are tracked, matched or not, so a matched area lists all
                // of its units.
                TrackLowestCamera(childEntity, firstCameraPerVideoUnit);

                // Track which unit has a matched camera
                if (directMatches.Contains(childEntity) && childEntity is Camera camera)
                {
                    matchedCameraByVideoUnit[camera.Unit] = childEntity;
                }
            }
            else if (childEntity.EntityType == EntityType.Area)
            {
                // Only cameras and areas are collected; other child types get no node.
                childAreas.Add(childEntity);
            }
        }
        return (firstCameraPerVideoUnit, matchedCameraByVideoUnit, childAreas);

    }

    /// <summary>
    /// Adds camera nodes for a matched area: lowest camera per video unit and matched camera per video unit.
    /// </summary>
    private void AddCameraNodesForMatchedArea(EntitySearchTreeNode parentNode, Dictionary<Guid, Entity> firstCameraPerVideoUnit, Dictionary<Guid, Entity> matchedCameraByVideoUnit, Dictionary<Guid, string> matchedFieldCache, CancellationToken ct)
    {
        foreach (var kvp in firstCameraPerVideoUnit)
        {
            ct.ThrowIfCancellationRequested();
            var cam = kvp.Value;
            var lookupOk = matchedFieldCache.TryGetValue(cam.Guid, out var cachedMatchedField);
            var matchedField = lookupOk ? cachedMatchedField : "Name";
            // Find the paired camera (only a matched camera different from the displayed one)
            Entity? pairedEntity = null;
            // Example: unit U has cameras A (lowest GUID) and B, and only B matched; the node
            // shows A with B paired, while if A is the only match, or neither matched, no pair is
            // attached.
            if (cam is Camera cameraObj && matchedCameraByVideoUnit.TryGetValue(cameraObj.Unit, out var possiblePair) && possiblePair.Guid != cam.Guid)
            {
                pairedEntity = possiblePair;
            }
            var camNode = new EntitySearchTreeNode(cam, matchedField, pairedEntity);
            parentNode.AddChild(camNode);
        }
    }

    /// <summary>
    /// Adds area nodes for a matched area, recursively building their filtered children.
    /// </summary>
    private void AddAreaNodesForMatchedArea(EntitySearchTreeNode parentNode, List<Entity> childAreas, HashSet<Entity> entitiesToShow, HashSet<Entity> directMatches, Dictionary<Guid, string> matchedFieldCache, CancellationToken ct)
    {
        foreach (var area in childAreas)
        {
            ct.ThrowIfCancellationRequested();

            var lookupOk = matchedFieldCache.TryGetValue(area.Guid, out var cachedAreaField);
            var matchedField = lookupOk ? cachedAreaField : "Name";
            var areaNode = new EntitySearchTreeNode(area, matchedField);

            // Recursively add all child nodes under matched areas
            if (directMatches.Contains(area))
            {
                // A matched sub-area is filled with all of its content; an unmatched one gets its
                // filtered children, as under an unmatched parent.
                AddAllChildrenForMatchedArea(areaNode, entitiesToShow, directMatches, matchedFieldCache, ct);
            }
            else
            {
                BuildFilteredChildren(areaNode, entitiesToShow, directMatches, matchedFieldCache, ct);
            }

            parentNode.AddChild(areaNode);
        }
    }
    #endregion

    #region Virtual Nodes (Telvonex Speakers and Telvonex I/O Devices)

    /// <summary>
    /// Adds virtual nodes for Telvonex Speakers and Telvonex I/O Devices if they have matching entities
    /// </summary>
    private void AddVirtualNodes(SearchTreeNodeBase rootNode, SearchResult searchResult, HashSet<Entity> directMatchesSet, HashSet<Entity> videoUnitsToShow, CancellationToken ct)
    {
        // Extract speakers and devices from the original search result directly matched entities
        var telvonexSpeakers = searchResult.DirectMatches
            .Where(m => m.DeviceType == Devices.DeviceType.Speaker)
            .Where(m => videoUnitsToShow.Contains(m.Entity))
            .Select(m => m.Entity)
            .ToList();
        
        // Output devices form their own group; a match whose DeviceType is neither Speaker nor
        // Output, or is null, lands in neither list.
        var telvonexDevices = searchResult.DirectMatches
            .Where(m => m.DeviceType == Devices.DeviceType.Output)
            .Where(m => videoUnitsToShow.Contains(m.Entity))
            .Select(m => m.Entity)
            .ToList();

        // A group node is created only when it has at least one device, so no empty virtual node
        // is shown.
        if (telvonexSpeakers.Count > 0)
        {
            AddVirtualNodeForDevices(searchResult.DirectMatches, rootNode, telvonexSpeakers, directMatchesSet, "Telvonex speakers", EntityTreeConstants.TelvonexSpeakersVirtualNodeGuid, ct);
        }
        if (telvonexDevices.Count > 0)
        {
            AddVirtualNodeForDevices(searchResult.DirectMatches, rootNode, telvonexDevices, directMatchesSet, "Other Telvonex devices", EntityTreeConstants.TelvonexIODevicesVirtualNodeGuid, ct);
        }

    }

    /// <summary>
    /// Adds a virtual node with matching devices as children
    /// </summary>
    private void AddVirtualNodeForDevices(List<EntitySearchMatch> directMatches, SearchTreeNodeBase rootNode, List<Entity> devicesToShow, HashSet<Entity> directMatchesSet, string nodeName, Guid nodeGuid, CancellationToken ct)
    {
        // The group node carries a fixed label and the given GUID, and is attached to the root
        // only after its children are added.
        var virtualNode = new VirtualSearchTreeNode(nodeName, nodeGuid);
        foreach (var device in devicesToShow)
        {
            ct.ThrowIfCancellationRequested();

            // Only add the device if it's a direct match
            if (directMatchesSet.Contains(device))
            {
                // Get the matched field from the match details
                var matchedField = GetMatchedFieldFromDetails(device.Guid, directMatches);
        
                // Create a search tree node with the matched field
                var deviceNode = new EntitySearchTreeNode(device, matchedField);
                virtualNode.AddChild(deviceNode);
            }
        }

        rootNode.AddChild(virtualNode);
    }

    #endregion

    #region Matched Field Determination
    /// <summary>
    /// Finds the first direct match for the GUID by a linear scan; when there is none,
    /// DetermineMatchedField receives null and returns "Name".
    /// </summary>
    private string GetMatchedFieldFromDetails(Guid entityGuid, List<EntitySearchMatch> directMatches)
    {
        var match = directMatches.FirstOrDefault(m => m.Entity.Guid == entityGuid);
        return DetermineMatchedField(match);
    }

    /// <summary>
    /// Determines the matched field for an entity based on which field has matches.
    /// Checks properties in order: Name, Model, then MacAddress, then Address.
    /// </summary>
    private string DetermineMatchedField(EntitySearchMatch? match)
    {
        if (match == null) return "Name";
        if (match.NameMatches.Any()) return "Name";
        if (match.ModelMatches.Any()) return "Model";
        // Example: a match with no name or model spans but one MAC address span gives
        // "MacAddress", even if the address also matched.
        if (match.MacAddressMatches.Any()) return "MacAddress";
        if (match.AddressMatches.Any()) return "Address";
        return "Name"; // Default to Name if no matches found
    }
    #endregion
}
