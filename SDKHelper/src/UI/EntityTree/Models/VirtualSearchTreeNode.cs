/*
 * Group node with a label and a fixed GUID instead of an entity; the tree builder places matched
 * devices under it.
 */
using System;

namespace SDKHelper.UI.EntityTree.Models;

/// <summary>
/// Search tree node for virtual nodes (Telvonex Speakers, Telvonex I/O Devices) that don't have an entity
/// </summary>
public class VirtualSearchTreeNode : SearchTreeNodeBase
{
    public VirtualSearchTreeNode(string name, Guid guid)
    {
        // A null label throws.
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Guid = guid;
    }

    public string Name { get; }
    public Guid Guid { get; }  // Virtual GUID for this node
}
