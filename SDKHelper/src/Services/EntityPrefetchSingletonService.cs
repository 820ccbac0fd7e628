/*
 * Prefetches speaker groups, cameras, doors and outputs through the report manager at most once in
 * the process until ResetPrefetch is called, so several plugins can call PreloadEntitiesAsync and
 * only the first does the work. A static state guarded by a lock moves from NotStarted to
 * InProgress to Completed. Callers arriving during or after a run get an empty list, and a failed
 * run returns the state to NotStarted so the next call retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Workflows;

namespace SDKHelper.Services
{
  public class EntityPrefetchSingletonService : IEntityPrefetchSingletonService
  {
    private enum PrefetchState
    {
      NotStarted,
      InProgress,
      Completed
    }

    private static readonly Lazy<EntityPrefetchSingletonService> InstanceValue =
      new Lazy<EntityPrefetchSingletonService>(() => new EntityPrefetchSingletonService());

    private static readonly object SyncLock = new object();
    private static PrefetchState prefetchState = PrefetchState.NotStarted;
    private readonly EntityTypeCollection entityTypes;

    private EntityPrefetchSingletonService()
    {
      // Define the entity types to prefetch
      entityTypes = new EntityTypeCollection
      {
        EntityType.SpeakerGroup, // SpeakerGroup
        EntityType.Camera, // Camera
        EntityType.Door, // Door
        EntityType.Output // Output
      };
    }

    /// <summary>
    /// Gets the singleton instance of the EntityPrefetchSingletonService.
    /// </summary>
    public static EntityPrefetchSingletonService Instance => InstanceValue.Value;

    /// <summary>
    /// Resets the prefetch state, allowing it to be executed again.
    /// </summary>
    public void ResetPrefetch()
    {
      lock (SyncLock)
      {
        prefetchState = PrefetchState.NotStarted;
      }
    }

    /// <summary>
    /// Preloads entities.
    /// </summary>
    /// <param name="reportManager">The report manager provided by the SDK engine.</param>
    public async Task PreloadEntitiesAsync(IReportManager reportManager)
    {
      try
      {
        object measureHandle = Tracker.Instance.StartMeasureOperation("PreloadEntitiesAsync");

        // An empty list means the fetch was skipped because another call is running or has
        // finished; a completed fetch of zero entities also returns an empty list.
        var guids = await PreFetchEntitiesAsync(reportManager);

        Tracker.Instance.StopMeasureOperation(measureHandle);
        if (guids.Any())
        {
          Tracker.Instance.TrackEvent("PreloadEntities", "Entities", guids.Count);
        }
        else
        {
          Log.Info("PreloadEntitiesAsync: Another plugin has already run prefetch.");
        }
      }
      catch (Exception ex)
      {
        // Errors from the fetch are tracked here instead of being passed to the caller.
        Tracker.Instance.TrackException(ex, "PreloadEntitiesAsync Exception");
      }
    }

    /// <summary>
    /// Asynchronously fetches entities based on the defined EntityTypeCollection.
    /// </summary>
    /// <param name="reportManager">The report manager provided by the SDK engine.</param>
    /// <returns>A Task containing a list of entity GUIDs that were prefetched.</returns>
    private async Task<List<Guid>> PreFetchEntitiesAsync(IReportManager reportManager)
    {
      // The state check and the move to InProgress happen under one lock, so two concurrent
      // callers cannot both start. The lock is released before the await because a lock block
      // cannot contain one.
      lock (SyncLock)
      {
        if (prefetchState == PrefetchState.Completed)
        {
          Log.Info("EntityPrefetchService: Entities already prefetched.");
          return new List<Guid>();
        }

        if (prefetchState == PrefetchState.InProgress)
        {
          Log.Info("EntityPrefetchService: Prefetch already in progress by another plugin.");
          return new List<Guid>();
        }

        prefetchState = PrefetchState.InProgress;
      }

      try
      {
        List<Guid> guids = await reportManager.PreFetchEntitiesAsync(entityTypes);
        Log.Info($"EntityPrefetchService: Prefetched {guids.Count} entities.");

        lock (SyncLock)
        {
          prefetchState = PrefetchState.Completed;
        }

        return guids;
      }
      catch
      {
        lock (SyncLock)
        {
          // Resetting to NotStarted lets a later call retry, and the exception still propagates to
          // PreloadEntitiesAsync.
          prefetchState = PrefetchState.NotStarted;
        }

        throw;
      }
    }
  }
}
