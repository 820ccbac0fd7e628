/*
 * Base for search tree nodes, giving each an ordered list of child nodes.
 */
using System.Collections.Generic;

namespace SDKHelper.UI.EntityTree.Models;

/// <summary>
/// Search-specific tree node that has ability to have multiple entities for a given node
/// </summary>
public abstract class SearchTreeNodeBase
{
    protected SearchTreeNodeBase()
    {
        Children = new List<SearchTreeNodeBase>();
    }

    /// <summary>
    /// Collection of child nodes in the search tree
    /// </summary>
    public List<SearchTreeNodeBase> Children { get; protected set; }

    /// <summary>
    /// Whether the node has children
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// Adds a child node to a parent node
    /// </summary>
    /// <param name="child">Child node to be added</param>
    public void AddChild(SearchTreeNodeBase child)
    {
        // Null children are ignored; the rest are kept in insertion order, so the order in which
        // the builder adds nodes is the order of Children.
        if (child is not null)
            Children.Add(child);
    }
}
