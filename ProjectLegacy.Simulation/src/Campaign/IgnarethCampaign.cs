// Ignareth's campaign data: the recipes the Forge answers with, recovery cases for lost loot,
// and the ropes that link the regions around his mountain.

using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

/// <summary>Forge recipes keyed by Catalog id; Silver fee plus per-material counts.</summary>
public sealed record IgnarethRecipe(string Item, long Silver, IReadOnlyDictionary<string, int> Materials);

public static class IgnarethForge
{
    /// <summary>
    /// Weapon recipes come first, then chest recipes, then reinforced chests. Each recipe gets its
    /// own materials dictionary. A fully reinforced chest costs 17500 + 5000 = 22500 silver, plus
    /// one vharaxis-hide and one wyrm-ember-fang.
    /// </summary>
    public static readonly IgnarethRecipe[] Recipes =
        Catalog.IgnarethWeapons.Select(id => new IgnarethRecipe(id, 4500, new Dictionary<string, int>
        {
            ["ever-molten-core"] = 1, ["salamander-scales"] = 12, ["obsidian-shards"] = 10
        }))
        .Concat(Catalog.IgnarethChests.Select(id => new IgnarethRecipe(id, 17500, new Dictionary<string, int>
        {
            ["vharaxis-hide"] = 1
        })))
        // Re-forging a chest into its reinforced form uses up the chest itself.
        .Concat(Catalog.IgnarethChests.Select(id => new IgnarethRecipe(id + "-reinforced", 5000, new Dictionary<string, int>
        {
            [id] = 1, ["wyrm-ember-fang"] = 1
        })))
        .ToArray();
}

/// <summary>A recovery quote for lost loot: where it lies, the fee, its contents and when the quote expires.</summary>
public sealed record IgnarethRecoveryCase(int Region, int LootId, string Place, Tile Position, long Fee, int ItemCount, long Coins,
    DateTimeOffset ExpiresUtc, Dictionary<string, int>? Items = null, long TrackingFee = 0, string QuoteToken = "");

/// <summary>A rope out of a region into a neighbouring one; Ascending says whether it climbs or descends.</summary>
public sealed record RopeLink(string Id, string Name, Tile Anchor, int DestinationRegion, Tile Destination, bool Ascending);

/// <summary>
/// An unknown rope id throws ArgumentOutOfRangeException rather than returning a default tile. Each
/// original landing lies three rows below that rope's own anchor, e.g. anchor (31,6) gives (31,9);
/// throat-descent's lies four below, at (13,37), where the Throat's trail and the GM landing start.
/// </summary>
public static class IgnarethTravel
{
    /// <summary>
    /// Regions with no ropes get the shared empty list, never null, so callers can enumerate the
    /// result without checking.
    /// </summary>
    public static IReadOnlyList<RopeLink> RopesFor(int region) =>
        Links.GetValueOrDefault(region, Empty);

    // Where each rope originally put people.
    public static Tile OriginalLanding(string id) => id switch
    {
        "foothill-ascent" => new Tile(31, 9),
        "terrace-descent" => new Tile(62, 10),
        "terrace-ascent" => new Tile(16, 14),
        "shelf-descent" => new Tile(14, 43),
        "shelf-ascent" => new Tile(14, 10),
        "throat-descent" => new Tile(13, 37),
        _ => throw new ArgumentOutOfRangeException(nameof(id))
    };

    /// <summary>
    /// Declared before Links, and shared by every region that has no ropes.
    /// </summary>
    static readonly IReadOnlyList<RopeLink> Empty = Array.Empty<RopeLink>();

    /// <summary>
    /// Every rope has a partner in the neighbouring region whose anchor is this rope's destination,
    /// and the reverse holds too. For example, foothill-ascent goes (31,6)→(62,7) and
    /// terrace-descent goes (62,7)→(31,6). Keep each pair mirrored when moving a tile.
    /// </summary>
    static readonly Dictionary<int, IReadOnlyList<RopeLink>> Links = new()
    {
        [27] = new[] { new RopeLink("foothill-ascent", "Climb to the Scorched Terraces", new Tile(31, 6), 28, new Tile(62, 7), true) },
        [28] = new[]
        {
            new RopeLink("terrace-descent", "Descend to the Ashen Foothills", new Tile(62, 7), 27, new Tile(31, 6), false),
            new RopeLink("terrace-ascent", "Climb to the Caldera Shelf", new Tile(16, 11), 29, new Tile(14, 40), true)
        },
        [29] = new[]
        {
            new RopeLink("shelf-descent", "Descend to the Scorched Terraces", new Tile(14, 40), 28, new Tile(16, 11), false),
            new RopeLink("shelf-ascent", "Climb to the Throat of Ignareth", new Tile(14, 7), 30, new Tile(13, 33), true)
        },
        [30] = new[] { new RopeLink("throat-descent", "Descend to the Caldera Shelf", new Tile(13, 33), 29, new Tile(14, 7), false) }
    };
}
