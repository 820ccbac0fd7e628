/*
 * Counts, for an Area or Server entity, the areas and distinct video units below it in the SDK
 * hierarchy, and keeps each result in a per-entity cache. GetCountsAsync skips other entity types
 * and answers from the cache when it can. Otherwise it runs CalculateCounts on a pool thread,
 * stores the tuple and logs the timing. CalculateCounts walks HierarchicalChildren with an
 * explicit stack and asks DeviceHelper which root areas to show and which cameras and units
 * qualify. InvalidateEntities and InvalidateAll drop cache entries so that the next GetCountsAsync
 * recomputes them, and InvalidateEntities also walks HierarchicalParents so that stale ancestor
 * counts are removed too.
 */
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper.Devices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for calculating entity counts (areas and video units) for hierarchical display.
    /// Implements caching for improved performance and handles complex SDK hierarchy navigation.
    /// </summary>
    public class EntityCountingService : IEntityCountingService
    {
        private readonly IEngine engine;

        /// <summary>
        /// Keyed by entity Guid and shared by GetCountsAsync and the invalidation methods. The
        /// concurrent dictionary lets a count finishing on a pool thread write while another thread
        /// reads or removes entries. Entries stay until invalidated, so a hierarchy change that is
        /// not reported through InvalidateEntities or InvalidateAll leaves an old count in place.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (int areaCount, int videoUnitCount)> cache;

        /// <summary>
        /// Raised by every invalidation, so a count that was started before one is not kept.
        /// </summary>
        private int cacheGeneration;

        // Performance constants
        private const int MaxHierarchyDepth = 100; // Prevent infinite loops

        /// <summary>
        /// Initializes a new instance of the EntityCountingService class.
        /// </summary>
        /// <param name="engine">The Genetec SDK engine instance for entity queries.</param>
        /// <exception cref="ArgumentNullException">Thrown when engine is null.</exception>
        public EntityCountingService(IEngine engine)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            this.cache = new ConcurrentDictionary<Guid, (int, int)>();
        }

        /// <summary>
        /// Gets area and video unit counts for an entity (asynchronous operation).
        /// Returns (0, 0) instantly if counting conditions are not met.
        /// Results are cached for performance.
        /// </summary>
        /// <param name="entity">The entity to count children for.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A tuple containing (AreaCount, VideoUnitCount).</returns>
        public async Task<(int areaCount, int videoUnitCount)> GetCountsAsync(Entity entity, CancellationToken cancellationToken = default)
        {
            // Null entities and entity types other than Area and Server get (0, 0) without
            // touching the cache, so nothing is stored for them.
            if (entity == null)
            {
                return (0, 0);
            }

            // Check if counting should be performed for this entity type
            if (!this.ShouldPerformCounting(entity.EntityType))
            {
                return (0, 0);
            }

            // Check cache first for instant response
            if (this.cache.TryGetValue(entity.Guid, out var cachedResult))
            {
                // A cached tuple is returned as is, so a count computed before a hierarchy change
                // stays visible until that entity's entry is invalidated.
                return cachedResult;
            }

            // Perform counting asynchronously
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var generation = Volatile.Read(ref this.cacheGeneration);
            try
            {
                // Task.Run keeps the hierarchy traversal off the calling thread. The token is
                // checked inside CalculateCounts on each stack step, and a token already cancelled
                // before the task starts also ends in a cancellation exception, which the catch
                // below handles. Two concurrent calls for the same entity both miss the cache and
                // both compute.
                var counts = await Task.Run(() => this.CalculateCounts(entity, cancellationToken), cancellationToken)
                    .ConfigureAwait(false);

                stopwatch.Stop();
                // Stored only after the calculation has finished, because a cancelled run throws
                // before this point and leaves no entry. The indexer assignment overwrites any
                // value written in the meantime by another call. A count that an invalidation
                // overtook is removed again, since it may predate the change.
                this.cache[entity.Guid] = counts;
                if (generation != Volatile.Read(ref this.cacheGeneration))
                {
                    this.cache.TryRemove(entity.Guid, out _);
                }

                // Log slow operations (>3s)
                if (stopwatch.ElapsedMilliseconds > 3000)
                {
                    // Runs over 3000 ms are sent to the tracker as an event with the entity name,
                    // both counts and the elapsed time; faster runs only go to the info log.
                    Tracker.Instance.TrackEvent("Area children count", new Dictionary<string, string>
                    {
                        ["Area"] = entity.Name
                    }, new Dictionary<string, double>
                    {
                        ["AreaCount"] = counts.areaCount,
                        ["VideoUnitCount"] = counts.videoUnitCount,
                        ["ElapsedMilliseconds"] = stopwatch.ElapsedMilliseconds
                    }); ;
                }
                else
                {
                    Log.Info($"Entity counting completed for '{entity.Name}' in " +
                             $"{stopwatch.ElapsedMilliseconds} ms (Areas: {counts.areaCount}, " +
                             $"VideoUnits: {counts.videoUnitCount})");
                }

                return counts;
            }
            catch (OperationCanceledException)
            {
                stopwatch.Stop();
                Log.Info($"Entity counting cancelled for '{entity.Name}'" +
                         $" after {stopwatch.ElapsedMilliseconds}ms");
                // Rethrown so the caller sees the cancellation; nothing has been cached for this
                // entity.
                throw;
            }
        }

        /// <summary>
        /// Invalidates the cached count for the specified entity and all its ancestor entities.
        /// This ensures that parent nodes show updated counts when child hierarchy changes.
        /// </summary>
        /// <param name="entityGuids">The GUIDs of entities whose counts should be invalidated.</param>
        /// <remarks>
        /// When a child entity's hierarchy membership changes, this method will also invalidate
        /// counts for all ancestor entities (parents, grandparents, etc.) up to the root,
        /// ensuring that any Area nodes in the path will show refreshed counts.
        /// </remarks>
        public void InvalidateEntities(IEnumerable<Guid> entityGuids)
        {
            Interlocked.Increment(ref this.cacheGeneration);
            var entitiesList = entityGuids.ToList();
            // One set is shared across all input GUIDs, so an ancestor common to several changed
            // entities is walked and removed only once.
            var ancestorsToInvalidate = new HashSet<Guid>();

            // First pass: invalidate the entities themselves and collect ancestors
            foreach (var guid in entitiesList)
            {
                // Invalidate the entity itself
                this.cache.TryRemove(guid, out _);

                // The entity's own entry is removed whatever its type. If the engine returns no
                // entity for the GUID, no ancestors are found and only that entry is cleared.
                var entity = this.engine.GetEntity(guid);

                if (entity != null && this.ShouldAffectAncestorCounts(entity.EntityType))
                {
                    // Only Area, Camera and VideoUnit changes reach ancestors. Example: a VideoUnit
                    // under area A2, which is under area A1, which is under server S, removes its
                    // own entry above and adds A2, A1 and S to the set for the second pass.
                    this.CollectAncestorsIterative(entity, ancestorsToInvalidate);
                }                
            }

            // Second pass: invalidate collected ancestors
            foreach (var ancestorGuid in ancestorsToInvalidate)
            {
                // TryRemove ignores GUIDs that have no cached entry, such as ancestors that were
                // never counted.
                this.cache.TryRemove(ancestorGuid, out _);
            }
        }

        /// <summary>
        /// Invalidates all cached count information.
        /// Use this when the entire hierarchy needs to be refreshed.
        /// </summary>
        public void InvalidateAll()
        {
            Interlocked.Increment(ref this.cacheGeneration);
            this.cache.Clear();
        }

        /// <summary>
        /// Iteratively collects all ancestor GUIDs by traversing up through parent hierarchies.
        /// This method does not invalidate cache entries directly - it only builds a list of
        /// ancestors to invalidate in a separate pass.
        /// </summary>
        /// <param name="startEntity">The entity to start ancestor collection from.</param>
        /// <param name="ancestors">HashSet to collect ancestor GUIDs into (prevents infinite loops).</param>
        private void CollectAncestorsIterative(Entity startEntity, HashSet<Guid> ancestors)
        {
            if (startEntity == null) return;

            var workStack = new Stack<Entity>();
            workStack.Push(startEntity);

            var processedEntities = new HashSet<Guid>();

            while (workStack.Count > 0)
            {
                // The walk is depth-first, but the order does not matter because only the set of
                // collected GUIDs is used afterwards.
                var current = workStack.Pop();
                if (current?.HierarchicalParents == null) continue;

                // Collect parent GUIDs and add to work stack for processing
                foreach (var parentGuid in current.HierarchicalParents)
                {
                    // Add returns false for a GUID already in the shared set, whether it was
                    // collected in this call or in an earlier one for another entity. That branch
                    // is then not walked again, which also ends any cycle in HierarchicalParents.
                    if (ancestors.Add(parentGuid)) // Add new ancestors to the collection
                    {
                        // Process this ancestor to find its parents too, but only once
                        if (processedEntities.Add(parentGuid))
                        {
                            var parentEntity = this.engine.GetEntity(parentGuid);
                            // A parent the engine cannot return stays in the set but contributes
                            // no further ancestors.
                            if (parentEntity != null)
                            {
                                workStack.Push(parentEntity);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines if an entity type should affect the counts of its ancestor entities.
        /// This helps optimize the ancestor invalidation process by only processing
        /// entity types that would actually change ancestor counts.
        /// </summary>
        /// <param name="entityType">The entity type to check.</param>
        /// <returns>True if entities of this type should trigger ancestor count invalidation.</returns>
        private bool ShouldAffectAncestorCounts(EntityType entityType)
        {
            // Areas and Video Units contribute to ancestor counts, and cameras through their unit
            return entityType == EntityType.Area || entityType == EntityType.Camera || entityType == EntityType.VideoUnit;
        }

        /// <summary>
        /// Determines if counting should be performed for the specified entity type.
        /// Only Area (5) and Server (16) entities have expandable children that need counting.
        /// </summary>
        /// <param name="entityType">The entity type to check.</param>
        /// <returns>True if counting should be performed; false otherwise.</returns>
        private bool ShouldPerformCounting(EntityType entityType)
        {
            // Only these two types are counted; GetCountsAsync answers (0, 0) for all others.
            return entityType == EntityType.Area || entityType == EntityType.Server;
        }

        /// <summary>
        /// Performs the actual count calculation by traversing the hierarchy using an iterative stack.
        /// Handles HierarchicalParents/HierarchicalChildren and Unit fields with filtering and root area processing.
        /// Uses depth-first traversal to avoid stack overflow and optimize memory usage.
        /// </summary>
        /// <param name="currentEntity">The entity to count children for.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A tuple containing (AreaCount, VideoUnitCount).</returns>
        private (int areaCount, int videoUnitCount) CalculateCounts(Entity currentEntity, CancellationToken cancellationToken)
        {
            // An entity without children returns (0, 0) early, and GetCountsAsync still caches
            // that result.
            if (currentEntity?.HierarchicalChildren == null || currentEntity.HierarchicalChildren.Count == 0)
            {
                return (0, 0);
            }

            var areaCount = 0;
            // Units are collected as GUIDs, so a unit reached both directly and through one or
            // more of its cameras counts once.
            var uniqueUnits = new HashSet<Guid>(); // Use HashSet to track unique Unit references across all descendants
            var visitedEntities = new HashSet<Guid>(); // Track visited entities to prevent infinite loops
            
            var stopwatch = Stopwatch.StartNew();

            // Iterative depth-first search using explicit stack
            // This avoids stack overflow and provides better memory control for large hierarchies
            var workStack = new Stack<(Entity entity, int depth)>();
            // The starting entity is at depth 0, and each Area or Server child goes one level
            // deeper.
            workStack.Push((currentEntity, 0));

            while (workStack.Count > 0)
            {
                // Checked once per popped entity, so cancellation takes effect between entities,
                // not in the middle of one entity's child loop.
                cancellationToken.ThrowIfCancellationRequested();
                
                // The same entity can be pushed twice before it is popped, because the Contains
                // checks below only see entities already popped; the Add in the next check is what
                // stops it being processed twice. Entities deeper than MaxHierarchyDepth are
                // skipped, so their children are neither counted nor explored.
                var (entity, depth) = workStack.Pop();
                
                // Prevent infinite loops and excessive depth
                if (depth > MaxHierarchyDepth || !visitedEntities.Add(entity.Guid))
                {
                    continue;
                }

                // Process all children of current entity
                // Note: Only HierarchicalChildren is used - plus the special Unit->Camera case for video units
                foreach (var childGuid in entity.HierarchicalChildren)
                {
                    // Children the engine cannot return are skipped. Types other than Area,
                    // Camera, VideoUnit and Server fall through the switch and are ignored.
                    Entity child = engine.GetEntity(childGuid);
                    if (child == null) continue;

                    switch (child.EntityType)
                    {
                        case EntityType.Area:
                            // Apply root area filtering for areas directly under a server
                            if (entity.EntityType == EntityType.Server)
                            {
                                // Only areas directly under a Server go through
                                // DeviceHelper.ShouldShowRootArea. A hidden root area is neither
                                // counted nor explored, so everything beneath it is left out as
                                // well.
                                if (!DeviceHelper.ShouldShowRootArea(this.engine, child, stopwatch))
                                {
                                    continue;
                                }
                            }
                           
                            // The count rises each time an area is listed as a child, before any
                            // visited check, so an area listed under two explored parents adds 2.
                            areaCount++;
                              
                            // Push area children onto stack for continued processing (only if not visited)
                            if (!visitedEntities.Contains(child.Guid))
                            {
                                workStack.Push((child, depth + 1));
                            }
                            break;

                        case EntityType.Camera:
                            // Count Cameras via their Unit field so each video unit is counted once.

                            if (!DeviceHelper.IsTelvonexDevice(this.engine, child))
                            {
                                continue;
                            }

                            if (child is not Camera camera)
                                continue;

                            // Cameras are not pushed, so nothing below them is explored, and an
                            // empty Unit GUID adds nothing. Example: unit U with cameras C1 and C2
                            // under one area, plus U listed under another area, leaves {U} and a
                            // video unit count of 1.
                            if (camera.Unit != Guid.Empty)
                            {
                                uniqueUnits.Add(camera.Unit);
                            }
                            break;

                        case EntityType.VideoUnit:
                            // Count Telvonex video units directly
                            if (!DeviceHelper.IsTelvonexDevice(this.engine, child))
                            {
                                continue;
                            }

                            // Video units are recorded but not pushed, so their own children are
                            // never examined.
                            uniqueUnits.Add(child.Guid);
                            break;

                        case EntityType.Server:
                            // Push server children onto stack for continued processing (don't count servers themselves)

                            if (!visitedEntities.Contains(child.Guid))
                            {
                                // Servers are traversed but never counted, so areas and units
                                // under a nested server still contribute.
                                workStack.Push((child, depth + 1));
                            }
                            break;
                    }
                }
            }
            
            return (areaCount, uniqueUnits.Count);
        }

    }
}
