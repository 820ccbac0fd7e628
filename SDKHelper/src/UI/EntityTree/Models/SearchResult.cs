/*
 * Pairs the set of entities allowed in the tree with the list of direct matches that carry the
 * match details.
 */
using Genetec.Sdk.Entities;
using System.Collections.Generic;

namespace SDKHelper.UI.EntityTree.Models;

/// <summary>
/// Represents the result of a search operation
/// </summary>
public class SearchResult
{
    public SearchResult(HashSet<Entity> entitiesToShow, List<EntitySearchMatch> directMatches)
    {
        EntitiesToShow = entitiesToShow;
        DirectMatches = directMatches;
    }

    /// <summary>
    /// All entities that should be visible (direct matches + parents/children that passed filtering)
    /// </summary>
    public HashSet<Entity> EntitiesToShow { get; }
    public List<EntitySearchMatch> DirectMatches { get; }

    /// <summary>
    /// Emptiness depends only on direct matches; visible entities alone don't make a result
    /// non-empty, and the tree builder returns null for it.
    /// </summary>
    public bool IsEmpty => DirectMatches.Count == 0;

    /// <summary>
    /// One shared instance whose collections are mutable, so adding to them changes it for every
    /// user.
    /// </summary>
    public static readonly SearchResult Empty = new(
        new HashSet<Entity>(),
        new List<EntitySearchMatch>());
}
