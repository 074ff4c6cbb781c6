using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

/// <summary>Item look-ups for what other players are shown.</summary>
public static class ItemCatalog
{
    /// <summary>
    /// The name shown for a held item, as peers see it in PlayerAppearance.MainHand/OffHand:
    /// the catalogue name, or "Empty hand" for an empty slot or an id the catalogue lacks.
    /// </summary>
    public static string Visual(string? itemId) =>
        itemId is { } id && Catalog.Items.TryGetValue(id, out var item) ? item.Name : "Empty hand";
}
