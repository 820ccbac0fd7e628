using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using SDKHelper.UI.EntityTree.Models;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for entity tree search operations and direct camera queries.
    /// Separated from IEntityTreeOperationsService to follow Single Responsibility Principle.
    /// </summary>
    public interface IEntityTreeSearchService
    {
        /// <summary>
        /// Searches all entities (areas and video units) by name.
        /// Returns entities whose names contain the search text (case-insensitive).
        /// </summary>
        /// <param name="searchText">The text to search for in entity names.</param>
        /// <param name="ct">A token to cancel the async operation.</param>
        /// <returns>A list of entities matching the search criteria.</returns>
        Task<SearchResult> SearchEntitiesAsync(string searchText, CancellationToken ct = default);

        /// <summary>
        /// Gets direct camera children under an area.
        /// </summary>
        /// <param name="area">The area to search within.</param>
        /// <param name="ct">A token to cancel the async operation.</param>
        /// <returns>List of direct camera child entities.</returns>
        List<Entity> GetDirectCamerasUnderArea(Entity area, CancellationToken ct);
    }
}
