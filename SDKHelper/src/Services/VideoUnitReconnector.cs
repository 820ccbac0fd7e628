/*
 * Reconnects a video unit and reports whether it completed an offline-then-online cycle within 90
 * seconds. ReconnectAsync validates its inputs and logs entry, outcome and exit.
 * WaitForReconnectCycleAsync subscribes to the engine's EntitiesInvalidated event and triggers the
 * reconnect. Its TaskCompletionSource is completed by the event handler, by the timeout or by
 * caller cancellation, and the handler is removed in every case.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Telvonex.LoggerRegistryConfig;

namespace SDKHelper.Services
{
  /// <summary>
  /// Helper for reconnecting an Telvonex device from a Genetec plugin. Fires Genetec's
  /// <c>ActionManager.ReconnectVideoUnit</c> and waits until the server reports the unit
  /// has completed a full offline -&gt; online cycle.
  ///
  /// The unit must first be observed going offline and then coming back online, so a unit
  /// that is still reported online right after the reconnect call does not count as reconnected.
  /// </summary>
  public static class VideoUnitReconnector
  {
    private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromSeconds(90);

    public static async Task<bool> ReconnectAsync(IEngine engine, VideoUnit videoUnit, CancellationToken ct)
    {
      if (videoUnit == null) throw new ArgumentNullException(nameof(videoUnit));
      // Cancellation is checked before the engine check, so an already-canceled token throws even
      // when the engine is null.
      ct.ThrowIfCancellationRequested();

      if (engine == null)
      {
        Log.Error($"Cannot reconnect {videoUnit.Name}: engine is not available.");
        return false;
      }

      Log.Info($"Entering ReconnectAsync for {videoUnit.Name}.");
      try
      {
        var completed = await WaitForReconnectCycleAsync(
          engine,
          videoUnit.Guid,
          () =>
          {
            Log.Info($"Reconnecting {videoUnit.Name}.");
            engine.ActionManager.ReconnectVideoUnit(videoUnit.Guid);
          },
          ReconnectTimeout,
          ct);

        if (completed)
        {
          Log.Info($"{videoUnit.Name} went offline and is back online after reconnect.");
        }
        else
        {
          Log.Warn($"{videoUnit.Name} didn't reconnect within {ReconnectTimeout.TotalSeconds}s");
        }

        return completed;
      }
      finally
      {
        Log.Info($"Exiting ReconnectAsync for {videoUnit.Name}.");
      }
    }

    private static async Task<bool> WaitForReconnectCycleAsync(
      IEngine engine,
      Guid unitGuid,
      Action triggerReconnect,
      TimeSpan timeout,
      CancellationToken ct)
    {
      // Continuations run asynchronously so the awaiting code does not resume inside the event
      // handler while it holds stateLock.
      var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      var stateLock = new object();
      bool sawOffline = false;

      EventHandler<EntitiesInvalidatedEventArgs> handler = (_, e) =>
      {
        if (e?.Entities == null) return;
        // Invalidations for other entities are ignored, and the online state is read fresh from
        // the engine rather than taken from the event.
        if (!e.Entities.Any(entity => entity.EntityGuid == unitGuid)) return;

        bool online = engine.GetEntity(unitGuid) is VideoUnit vu && vu.IsOnline;
        Log.Debug($"EntitiesInvalidated for unit {unitGuid}: IsOnline={online}.");
        lock (stateLock)
        {
          if (!online)
          {
            sawOffline = true;
            return;
          }

          // Further offline reports keep sawOffline true, and TrySetResult ignores repeat online
          // reports once the task has completed.
          if (sawOffline)
          {
            // offline -> online cycle complete.
            completion.TrySetResult(true);
          }
        }
      };

      engine.EntitiesInvalidated += handler;
      try
      {
        // Fire reconnect after the handler is attached so we can't miss the first
        // invalidation.
        triggerReconnect();

        using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
          timeoutSource.CancelAfter(timeout);

          // The timeout and caller cancellation both complete the task with false; the next line
          // tells them apart by throwing only for the caller's token.
          using (timeoutSource.Token.Register(() => completion.TrySetResult(false)))
          {
            var completed = await completion.Task.ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return completed;
          }
        }
      }
      finally
      {
        // The handler is removed even when triggerReconnect throws or cancellation is raised, so
        // no handler outlives the call.
        engine.EntitiesInvalidated -= handler;
      }
    }
  }
}
