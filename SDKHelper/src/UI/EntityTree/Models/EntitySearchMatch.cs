/*
 * Holds one search hit: the entity, the highlight spans found in each of four searchable fields,
 * and an optional device type. Missing span lists become one shared empty list, so every list
 * property is non-null and the tree builder can call Any() on each to pick the matched field.
 */
using Genetec.Sdk.Entities;
using SDKHelper.Devices;
using System.Collections.Generic;

namespace SDKHelper.UI.EntityTree.Models;

/// <summary>
/// Represents a matched entity for a search result, including the matched field information with highlight spans
/// </summary>
public class EntitySearchMatch
{
    /// <summary>
    /// Shared by every instance built without a given field, so adding to it would change all of
    /// them.
    /// </summary>
    private static readonly List<MatchSpan> EmptyMatches = new();

    /// <summary>
    /// Creates a new EntitySearchMatch
    /// </summary>
    /// <param name="entity">The matched entity in the search result</param>
    /// <param name="nameMatches">Name field matches</param>
    /// <param name="modelMatches">Model field matche</param>
    /// <param name="macAddressMatches">MAC Address field matches</param>
    /// <param name="addressMatches">Entity address field matches</param>
    public EntitySearchMatch(
        Entity entity,
        List<MatchSpan>? nameMatches = null,
        List<MatchSpan>? modelMatches = null,
        List<MatchSpan>? macAddressMatches = null,
        List<MatchSpan>? addressMatches = null,
        DeviceType? deviceType = null)
    {
        Entity = entity;
        NameMatches = nameMatches ?? EmptyMatches;
        ModelMatches = modelMatches ?? EmptyMatches;
        MacAddressMatches = macAddressMatches ?? EmptyMatches;
        AddressMatches = addressMatches ?? EmptyMatches;
        // Null unless given; the tree builder puts video-unit matches with Speaker or Output here
        // under virtual group nodes.
        DeviceType = deviceType;
    }

    public Entity Entity { get; }
    public List<MatchSpan> NameMatches { get; }
    public List<MatchSpan> ModelMatches { get; }
    public List<MatchSpan> MacAddressMatches { get; }
    public List<MatchSpan> AddressMatches { get; }
    public DeviceType? DeviceType { get; }

}
