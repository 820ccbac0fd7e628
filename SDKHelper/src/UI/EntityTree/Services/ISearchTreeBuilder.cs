using System.Threading;
using System.Threading.Tasks;
using SDKHelper.UI.EntityTree.Models;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service interface for building lightweight search tree structures from lightweight entity informations.
    /// This service converts search results into a lightweight tree representation that can be displayed in the search view.
    /// </summary>
    public interface ISearchTreeBuilder
    {
        /// <summary>
        /// Builds a lightweight search tree structure explicitly from the provided search result.
        /// </summary>
        /// <param name="searchResult">The search result containing entities to build the tree from.</param>
        /// <param name="cancellationToken">A token to cancel the async operation.</param>
        /// <returns>A task that represents the asynchronous operation.
        /// The task result contains the root node of the lightweight tree structure, displayed in the search view.</returns>
        Task<SearchTreeNodeBase> BuildSearchTreeStructureAsync(
            SearchResult searchResult,
            CancellationToken cancellationToken = default);
    }
}
