/*
 * Runs a text search over areas, filtered cameras, speakers and output devices, and returns both
 * the direct matches and the set of entities needed to show them in a tree. SearchEntitiesAsync
 * runs two phases on a worker thread. FindDirectMatchesWithDetails collects the candidate entities
 * from the engine and passes each one through ProcessEntityMatches, FindEntityMatches and
 * FindAllMatches. BuildSearchPath then climbs from every match through its area parents using
 * GetAreaParent. The same cancellation token is checked per entity in both phases, and every
 * no-match field shares one static empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper.Devices;
using SDKHelper.UI.EntityTree.Models;

namespace SDKHelper.UI.EntityTree.Services;

public class EntityTreeSearchService : IEntityTreeSearchService
{
    private readonly IEngine sdkEngine;
    /// <summary>
    /// Shared by every no-match result returned from FindAllMatches and FindEntityMatches, so
    /// nothing may add to it.
    /// </summary>
    private static readonly List<MatchSpan> EmptyMatchSpans = new();

    /// <summary>
    /// Initializes a new instance of the EntityTreeSearchService class.
    /// </summary>
    public EntityTreeSearchService(IEngine engine)
    {
        this.sdkEngine = engine;
    }

    /// <summary>
    /// Searches for entities matching the specified search text and returns the search results.
    /// </summary>
    /// <param name="searchText">The text to search for among entities.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The search results.</returns>
    public async Task<SearchResult> SearchEntitiesAsync(string searchText, CancellationToken ct)
    {
        // Null, empty or whitespace-only text returns at once, with no worker thread and no
        // telemetry event.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return SearchResult.Empty;
        }

        // Started before Task.Run, so the reported durations include the time spent waiting for a
        // thread-pool thread.
        var searchStopwatch = Stopwatch.StartNew();
        try
        {
            // Passing ct to Task.Run means a token that is already cancelled faults the task
            // before the lambda runs; awaiting it then throws into the catch below.
            return await Task.Run(() =>
            {
                var matches = this.FindDirectMatchesWithDetails(searchText, ct);
                var findMatchesDuration = searchStopwatch.ElapsedMilliseconds;

                // Stops between the two phases, so a cancelled search skips the ancestor walk.
                ct.ThrowIfCancellationRequested();

                var searchPath = this.BuildSearchPath(matches.Select(m => m.Entity).ToList(), ct);
                // This is derived as a difference of cumulative times; for example, 120 ms after
                // matching and 150 ms after building the path gives 30 ms for the path phase.
                var buildSearchPathDuration = searchStopwatch.ElapsedMilliseconds - findMatchesDuration;

                searchStopwatch.Stop();
                // ResultCount counts direct matches only, not the larger search-path set that
                // includes ancestors.
                Tracker.Instance.TrackEvent("Entity Tree Search", new Dictionary<string, string>
                {
                    { "SearchText", searchText },
                    { "ResultCount", matches.Count.ToString() }
                }, new Dictionary<string, double>
                {
                    { "TotalDuration", searchStopwatch.ElapsedMilliseconds },
                    { "FindMatchesDuration", findMatchesDuration },
                    { "BuildSearchPathDuration", buildSearchPathDuration }
                });

                return new SearchResult(searchPath, matches);
            }, ct);
        }
        catch (OperationCanceledException)
        {
            // Records how long the search ran before cancellation, including cancellations raised
            // inside either phase.
            searchStopwatch.Stop();
            Tracker.Instance.TrackEvent("Entity Tree Search Cancelled", new Dictionary<string, string>
            {
                { "SearchText", searchText },
            }, new Dictionary<string, double>
            {
                { "DurationBeforeCancelMs", searchStopwatch.ElapsedMilliseconds }
            });
            // Rethrows so the caller still sees the cancellation rather than an empty result.
            throw;
        }
    }

    /// <summary>
    /// Retrieves the direct cameras under the specified area.
    /// </summary>
    /// <param name="area">The area entity.</param>
    /// <returns>The list of direct cameras under the specified area.</returns>
    public List<Entity> GetDirectCamerasUnderArea(Entity area, CancellationToken ct)
    {
        var directCameras = new List<Entity>();

        // A null area, or an area with no child list, yields an empty list rather than an error.
        if (area?.HierarchicalChildren == null)
        {
            return directCameras;
        }

        foreach (var childId in area.HierarchicalChildren)
        {
            ct.ThrowIfCancellationRequested();

            var child = this.sdkEngine.GetEntity(childId);
            // Only immediate children are examined; nested areas are not descended into, and
            // unresolved (null) entities fail the pattern and are skipped.
            if (child is { EntityType: EntityType.Camera })
            {
                directCameras.Add(child);
            }
        }

        return directCameras;
    }

    /// <summary>
    /// Finds the direct matches for the given search text.
    /// </summary>
    /// <param name="searchText">The text to search for.</param>
    /// <param name="ct">The <see cref="CancellationToken"/> used to monitor for cancellation of the operation.</param>
    /// <returns>A list of <see cref="EntitySearchMatch"/> objects representing the direct matches for the given search text.</returns>
    private List<EntitySearchMatch> FindDirectMatchesWithDetails(string searchText, CancellationToken ct = default)
    {
        // Cameras are kept only when IsTelvonexDevice accepts them, and the list is materialized
        // before the cancellation check.
        var allVideoUnits = this.sdkEngine.GetEntities(EntityType.Camera)
            .Where(d => sdkEngine.IsTelvonexDevice(d)).ToList();

        ct.ThrowIfCancellationRequested();

        // One stopwatch is shared by every ShouldShowRootArea call in this search, not restarted
        // per area.
        var areaVisibilityStopwatch = Stopwatch.StartNew();
        var areaEntities = this.sdkEngine.GetEntities(EntityType.Area)
            .Where(a => !this.IsHiddenRootArea(a, areaVisibilityStopwatch, ct)).ToList();

        var (speakerDevices, outputDevices) = this.sdkEngine.GetTelvonexNonCameraUnits(ct: ct);

        var matches = new List<EntitySearchMatch>();

        // Areas and cameras carry no device type; only speakers and outputs are tagged. Results
        // keep this group order: areas, cameras, speakers, outputs.
        matches.AddRange(ProcessEntityMatches(areaEntities, searchText, null, ct));
        matches.AddRange(ProcessEntityMatches(allVideoUnits, searchText, null, ct));
        matches.AddRange(ProcessEntityMatches(speakerDevices, searchText, DeviceType.Speaker, ct));
        matches.AddRange(ProcessEntityMatches(outputDevices, searchText, DeviceType.Output, ct));

        return matches;
    }

    /// <summary>
    /// Decides whether an area is left out of the search candidates because it sits directly under
    /// a root area that should not be shown.
    /// </summary>
    private bool IsHiddenRootArea(Entity area, Stopwatch areaVisibilityStopwatch, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (area?.HierarchicalParents == null)
        {
            return false;
        }

        // Parents that resolve to null are ignored. Because of the short-circuit,
        // ShouldShowRootArea is only consulted for areas that have a RootArea parent; areas
        // without one are never hidden.
        return area.HierarchicalParents
                .Select(sdkEngine.GetEntity)
                .Any(parent => parent?.EntityType == EntityType.RootArea)
            && !this.sdkEngine.ShouldShowRootArea(area, areaVisibilityStopwatch);
    }

    private List<EntitySearchMatch> ProcessEntityMatches(
       IEnumerable<Entity> entities,
       string searchText,
       DeviceType? deviceType,
       CancellationToken ct)
    {
        var matchesList = new List<EntitySearchMatch>();

        foreach (var entity in entities)
        {
            ct.ThrowIfCancellationRequested();

            // A null result means none of the entity's fields contained the text.
            var match = FindEntityMatches(entity, searchText, deviceType);
            if (match != null)
            {
                matchesList.Add(match);
            }
        }

        return matchesList;
    }

    /// <summary>
    /// Finds the match information for a specified entity based on the provided search text.
    /// </summary>
    /// <param name="entity">The entity to find match information for.</param>
    /// <param name="searchText">The text to search for in the entity's name, model, MAC address, or path.</param>
    /// <returns>
    /// The match information for the specified entity, or null
    /// if no matches were found.
    /// </returns>
    private EntitySearchMatch FindEntityMatches(Entity entity, string searchText, DeviceType? deviceType)
    {
        // The name is always searched. Model, MAC address and HTTPS address are searched only when
        // the entity resolves to a video unit.
        var nameMatches = FindAllMatches(entity.Name ?? string.Empty, searchText);

        var modelMatches = EmptyMatchSpans;
        var macAddressMatches = EmptyMatchSpans;
        var pathMatches = EmptyMatchSpans;

        var videoUnit = entity.GetVideoUnitFromEntity(sdkEngine);
        if (videoUnit != null)
        {
            if (videoUnit.Model != null)
            {
                modelMatches = FindAllMatches(videoUnit.Model, searchText);
            }

            if (videoUnit.MacAddress != null)
            {
                // The MAC address is matched against its ToString form, so separators in that
                // format must appear in the search text.
                macAddressMatches = FindAllMatches(videoUnit.MacAddress.ToString(), searchText);
            }

            // The HTTPS address result is stored as the path match; a null or blank address leaves
            // it as the shared empty list.
            var ip = videoUnit.GetVideoUnitHTTPSAddress();
            if (!string.IsNullOrWhiteSpace(ip))
            {
                pathMatches = FindAllMatches(ip, searchText);
            }
        }

        var hasNameMatch = nameMatches.Any();
        var hasModelMatch = modelMatches.Any();
        var hasMacAddressMatch = macAddressMatches.Any();
        var hasPathMatch = pathMatches.Any();

        // The entity counts as a match if any one of the four fields matched.
        if (!hasNameMatch && !hasModelMatch && !hasMacAddressMatch &&
            !hasPathMatch)
        {
            return null;
        }

        return new EntitySearchMatch(entity,
            nameMatches, modelMatches,
            macAddressMatches, pathMatches, deviceType);
    }

    /// <summary>
    /// Finds all occurrences of a specific search text within a given text.
    /// </summary>
    /// <param name="text">The text to search within.</param>
    /// <param name="searchText">The text to search for.</param>
    /// <returns>A list of MatchSpan objects representing the positions of the search text within the given text.</returns>
    private List<MatchSpan> FindAllMatches(string text, string searchText)
    {
        // An empty field or empty search text returns the shared empty list, never a new one.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(searchText))
        {
            return EmptyMatchSpans;
        }

        var matches = new List<MatchSpan>();
        var index = 0;

        while (index < text.Length)
        {
            // The comparison is ordinal and ignores case, so "CAM" finds "cam" but no
            // culture-specific equivalences apply.
            var foundIndex = text.IndexOf(searchText, index, StringComparison.OrdinalIgnoreCase);
            if (foundIndex == -1)
            {
                break;
            }

            matches.Add(new MatchSpan(foundIndex, searchText.Length));
            // Advancing by one instead of by the match length also finds overlapping matches; for
            // example, "aa" in "aaa" yields spans at 0 and 1, each of length 2.
            index = foundIndex + 1;
        }

        // A successful search never reaches here with zero matches, but returning the shared list
        // keeps the no-match result uniform.
        return matches.Count > 0 ? matches : EmptyMatchSpans;
    }

    /// <summary>
    /// Retrieves the area parent of the specified entity.
    /// </summary>
    /// <param name="entity">The entity for which to retrieve the area parent.</param>
    /// <param name="inCancellationToken">The cancellation token.</param>
    /// <returns>The area parent entity, or null if not found.</returns>
    private Entity GetAreaParent(Entity entity, CancellationToken inCancellationToken)
    {
        // An entity with no parent list has no area parent.
        if (entity?.HierarchicalParents == null)
        {
            return null;
        }

        // Returns the first parent of type Area in the order the parent list gives. Any later Area
        // parents are never followed.
        foreach (var parentId in entity.HierarchicalParents)
        {
            inCancellationToken.ThrowIfCancellationRequested();

            var parent = this.sdkEngine.GetEntity(parentId);
            if (parent is { EntityType: EntityType.Area })
            {
                return parent;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the search path by adding the direct matches and its ancestors to the search path set.
    /// </summary>
    /// <param name="directMatches">The list of direct matches.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The search path set containing the direct matches and their ancestors.</returns>
    private HashSet<Entity> BuildSearchPath(List<Entity> directMatches,
        CancellationToken ct)
    {
        // Seeding with the direct matches keeps them in the path even when they have no area
        // parent. The set removes duplicate ancestors shared by several matches.
        var searchPath = new HashSet<Entity>(directMatches);

        foreach (var match in directMatches)
        {
            ct.ThrowIfCancellationRequested();

            var current = match;
            // Climbs one area at a time until no Area parent remains. For example, a camera in
            // Floor inside Building adds Floor, then Building. The climb stops there because
            // Building's root parent is of type RootArea, not Area.
            while (current != null)
            {
                var parent = this.GetAreaParent(current, ct);
                if (parent == null)
                {
                    break;
                }

                searchPath.Add(parent);
                current = parent;
            }
        }

        return searchPath;
    }
}
