namespace ProjectLegacy.Simulation.Campaign;

/// <summary>The pure geometry of a moving spell area: its footprint along the facing, which steps it may take, and the tiles it covers now.</summary>
public static class MovingAreas
{
    /// <summary>Whether the effect itself names a moving cast.</summary>
    public static bool IsMoving(Effect effect) => effect is Effect.PoisonCloud or Effect.Whirlwind;

    /// <summary>The four area ability orbs: Cinderburst, Thunderhead, Miasma, and Rime.</summary>
    public static bool IsAreaOrb(string id) => id is "orb-cinderburst" or "orb-thunderhead" or "orb-miasma" or "orb-rime";

    /// <summary>The sign of the step between two tiles — the field's facing, (0,0) when a cast stayed put.</summary>
    public static Tile Direction(Tile from, Tile to) => new(Math.Sign(to.X - from.X), Math.Sign(to.Y - from.Y));

    /// <summary>The seven tiles of the three-by-three around the center that lie furthest along the facing, nearest to the center first.</summary>
    public static Tile[] Footprint(Tile center, Tile direction) =>
        [.. Enumerable.Range(-1, 3).SelectMany(y => Enumerable.Range(-1, 3), (y, x) => new Tile(x, y))
            .OrderByDescending(t => t.X * direction.X + t.Y * direction.Y)
            .ThenBy(t => Math.Abs(t.X) + Math.Abs(t.Y))
            .Take(7)
            .Select(t => new Tile(center.X + t.X, center.Y + t.Y))];

    /// <summary>The rule the movement follows along one step: onto a walkable tile, corners cut onto open orthogonal neighbors only (never through a wall), and never onto a combat-protected tile.</summary>
    public static bool CanStep(Region map, Tile from, Tile to) =>
        map.Open(to) && !map.CombatProtected(to) && (from.X == to.X || from.Y == to.Y ||
            (map.Open(new Tile(from.X, to.Y)) && map.Open(new Tile(to.X, from.Y))));

    /// <summary>Whether a tile the cast covers now strikes a creature that stands on the given footprint.</summary>
    public static bool Hit(SpellField field, Tile tile, IEnumerable<Tile> footprint) => footprint.Contains(tile);

    /// <summary>Where the cast lies now: the footprint along its direction for a patterned field, otherwise (no pattern, rime glass, thunderhead) the three-by-three around its center — in both cases only tiles a step from the center can reach.</summary>
    public static Tile[] Tiles(SpellField field, Region map) =>
        [.. (field.Pattern is not null and not ("rimeglass" or "thunderhead")
            ? Footprint(field.Center, field.Direction)
            : Enumerable.Range(-1, 3).SelectMany(y => Enumerable.Range(-1, 3),
                (y, x) => new Tile(field.Center.X + x, field.Center.Y + y)).ToArray())
            .Where(t => CanStep(map, field.Center, t))];
}
