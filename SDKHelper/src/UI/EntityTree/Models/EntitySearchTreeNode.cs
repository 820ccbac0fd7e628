/*
 * Tree node wrapping one entity, the name of the field that matched, and optionally a second
 * entity shown with it.
 */
using Genetec.Sdk.Entities;
using System;

namespace SDKHelper.UI.EntityTree.Models;

/// <summary>
/// Search tree node for regular entities (cameras, areas, etc.)
/// </summary>
public class EntitySearchTreeNode : SearchTreeNodeBase
{
    public EntitySearchTreeNode(Entity entity, string matchedField = "Name", Entity? matchedEntity = null)
    {
        // A null entity throws, so Entity is never null in a built node.
        Entity = entity ?? throw new ArgumentNullException(nameof(entity));
        // A null field name falls back to "Name", which lets callers pass dictionary misses
        // straight through.
        MatchedField = matchedField ?? "Name";
        MatchedEntity = matchedEntity;
    }

    public Entity Entity { get; }
    public string MatchedField { get; }  // Which field matched the search query : "Name", "Model", "MacAddress", "Address"

    /// <summary>
    /// When a tree node represents two entities (a fixed camera and one of its child cameras),
    /// this also stores Entity for dual display.
    /// </summary>
    public Entity? MatchedEntity { get; }
}
