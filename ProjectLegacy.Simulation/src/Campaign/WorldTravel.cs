namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// The way of a crossing, as the voyager knows it from the tile itself: the
/// rope, the mouth and the visible distance are facts of the tile, so the
/// name given to them is too.
/// </summary>
public sealed record TravelLook(
    string Name,
    int Art,
    bool CliffFace = false,
    string? Standalone = null);

/// <summary>
/// Describe checks its cases in order and the first match wins, so moving a branch changes which
/// name and art a tile gets.
/// </summary>
public static class WorldTravel
{
    /// <summary>
    /// Names the way of an exit tile and the art that shows it. Nothing here
    /// changes any state.
    /// </summary>
    public static TravelLook Describe(Region map, Tile at)
    {
        // Exits must hold an entry for this tile; the indexer is used without a check.
        int to = map.Exits[at].Region;
        // On the pale glacier every exit but the one to region 8 is a rope, going down when the
        // target region number exceeds the current depth; otherwise the glacier mouth is shown.
        if (map.PaleGlacier || to == 35)
            return new(map.PaleGlacier && to != 8 ? to > map.Depth ? "Rope downwards" : "Rope upwards" : "Glacier mouth", -3, true,
                map.PaleGlacier && to != 8 ? to > map.Depth ? "pale-rope-down" : "pale-rope-up" : "pale-mouth");
        // Checked before ropes, so every exit in or into region 32 is a cave mouth, even one with
        // a rope.
        if (map.Depth == 32 || to == 32)
            return new(map.Depth == 32 ? "Cave mouth to Greywind" : "The Mourning Vein", 2, true);
        // Ropes outrank the hill-cave and later rules, so a rope inside regions 25 to 30 still
        // reads as a rope.
        var rope = map.RopeAt(at);
        if (rope is not null) return new(rope.Ascending ? "Rope upwards" : "Rope downwards", -1);
        // The hill caves, regions 25 to 30.
        int d = map.Depth;
        // Matches when either end of the crossing lies in 25 to 30.
        if (d >= 25 && d <= 30 || to >= 25 && to <= 30) return new("Cave entrance", -1);
        // Portal tiles and the Veil descent 7 <-> 18.
        if (map.At(at) == Ground.Portal || map.Depth == 7 && to == 18 || map.Depth == 18 && to == 7) return new("Veil passage", -2);
        // Region 8 into 11 shares the mountain art, though other exits from 8 fall through to the
        // frozen hall rule.
        if (map.Depth is 11 or 12 || map.Depth == 8 && to == 11) return new("Mountain passage", -3, true, "ignareth-cave-snow");
        if (map.Depth == 4) return new("Basalt passage", -3, true, "ignareth-cave-mouth");
        if ((map.Depth == 0 && to == 5) || map.Depth is 5 or 13) return new("Limestone passage", 1, true);
        // Blackvein 23/24.
        if ((map.Depth == 0 && to == 23) || map.Depth is 23 or 24) return new("Mine passage", 2, true);
        // Hollowroot 6, 14, 17, 31 and the 15 -> 17 passage.
        if ((map.Depth == 0 && to is 6 or 31) || map.Depth is 6 or 14 or 17 or 31 || map.Depth == 15 && to == 17)
            return new("Rooted cave passage", 0, true);
        // Region 7 reaches here only for exits that are neither portals nor the descent to 18.
        if (map.Depth == 0 && to == 7 || map.Depth == 7) return new("Observatory passage", 5);
        // Frostmere: the open run through 8 and 9, and the darker 10.
        if (map.Depth is 8 or 9) return new("Frozen hall entrance", 6);
        if (map.Depth == 10) return new("Ice cavern passage", -3, true, "ignareth-cave-snow");
        // Mireveil's abbey and the dark land.
        if (map.Depth == 16 || map.Depth == 15 && to == 16) return new("Abbey passage", 7);
        // Any dark-land exit not to 18, 33 or 34 is named for the Last Eclipse.
        if (map.DarkLand) return new(to is 18 ? "Passage to the Expanse" : to is 33 ? "Passage to the Sunken Processional" :
            to is 34 ? "Passage to the Hollow Crown" : "Passage to the Last Eclipse", 8);
        // Fallback for every other exit: the tile's ground picks stairs up, art 4, else stairs
        // down, art 3.
        return new(map.At(at) == Ground.Up ? "Stairs upwards" : "Stairs downwards", map.At(at) == Ground.Up ? 4 : 3);
    }
}
