using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for counting entities with caching support.
    /// </summary>
    public interface IEntityCountingService
    {
        /// <summary>
        /// Gets counts for an entity, using cached values if available.
        /// </summary>
        /// <param name="entity">The entity to get counts for.</param>
        /// <param name="cancellationToken">Token to cancel the async operation.</param>
        /// <returns>A tuple containing (areaCount, videoUnitCount).</returns>
        /// <exception cref="ArgumentNullException">Thrown when entity is null.</exception>
        /// <exception cref="OperationCanceledException">Thrown when operation is cancelled.</exception>
        Task<(int areaCount, int videoUnitCount)> GetCountsAsync(Entity entity, CancellationToken cancellationToken = default);

        /// <summary>
        /// Invalidates the cache entries for the specified entities.
        /// </summary>
        /// <param name="entityGuids">The GUIDs of entities whose cache should be invalidated.</param>
        void InvalidateEntities(IEnumerable<Guid> entityGuids);

        /// <summary>
        /// Clears all entity count cache.
        /// </summary>
        void InvalidateAll();
    }
}
