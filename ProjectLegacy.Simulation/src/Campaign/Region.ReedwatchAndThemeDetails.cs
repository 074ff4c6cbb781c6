/*
 * Builds the Reedwatch marsh and its cave hideout, and adds terrain touches for other depths. The
 * touches are rock islands, rounded ice shelves, wildland clusters and walls above cliff-face
 * exits. Each routine edits the region's shared Tiles, Props, Mobs, Exits and Rooms.
 * ThemeObstacle, TenSpawn and ThemeSpawnFloor do most of the placement. The marsh must place its
 * camps before looking up the camp shelter and camp level. The marsh entrance and the hideout exit
 * point at each other through the ReedwatchEntrance and ReedwatchExit tiles.
 */
using System;
using System.Linq;
using static ProjectLegacy.Simulation.Campaign.CampaignWorld;
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    private void ShapeReedwatchMarsh()
    {
        // Each basin is a centre tile plus X and Y radii. A scanned tile whose TenEllipse value is
        // below 1 for any basin becomes foul water.
        var basin = new (Tile At, double X, double Y)[]
        {
            (new(66, 13), 4.5, 2.5),
            (new(79, 23), 4, 3),
            (new(99, 14), 5, 2.5),
            (new(91, 30), 3, 2),
        };
        for (int y = 9; y <= 33; y++)
        for (int x = 56; x <= 108; x++)
        {
            var t = new Tile(x, y);
            // Only free grass or forest-path tiles outside town are reshaped, so tiles placed
            // earlier by a theme and town ground stay as they are.
            if (ThemeOccupied(t) || InTown(t) || At(t) is not (Ground.Grass or Ground.ForestPath)) continue;
            if (basin.Any(w => TenEllipse(x, y, w.At.X, w.At.Y, w.X, w.Y) < 1))
            {
                // The continue keeps a water tile from being turned into a tree or path in the
                // same pass.
                ThemeObstacle([t], Ground.FoulWater, false);
                continue;
            }
            // Broken tree lines create channels but keep clear of every exit.
            if ((x * 29 + y * 17) % 41 == 0 && Exits.Keys.All(e => Distance(e, t) >= 7)) ThemeObstacle([t], Ground.Tree, false);
            else if (Math.Sin(x * .25) + Math.Cos(y * .47) > .35) Tiles[x, y] = Ground.ForestPath;
        }
        // The camps must exist before the lookups below. Those lookups find the shelter prop (art
        // 602) and the "reed-camp-" mobs that ThemeCamp creates.
        ThemeCamp(new Tile(63, 24), "Reedwatch raiders", 4,
            new Tile(65, 25), new Tile(61, 27), new Tile(68, 27));
        ThemeCamp(new Tile(97, 23), "Mirebank watch camp", 5,
            new Tile(99, 24), new Tile(95, 26), new Tile(102, 27));
        TenCavern(new Tile(85, 15), 4, 3, Ground.ForestPath, .8);
        // The exit key and the Down tile set on the next line share the coordinates (85,12), so
        // ReedwatchEntrance and that literal must change together.
        Exits[ReedwatchEntrance] = new RegionExit(ReedwatchHideout, ReedwatchExit);
        Tiles[85, 12] = Ground.Down;
        // Range(82, 7) covers x 82 to 88. Walls go on rows 11 and 13 but skip Ground.Ground tiles,
        // leaving row 12 as a lane to the stair.
        ThemeObstacle(Enumerable.Range(82, 7).SelectMany(x => new[] { new Tile(x, 11), new Tile(x, 13) }).Where(t => At(t) != Ground.Ground), Ground.Wall, true);
        Rooms.Add(new("Reedwatch marsh", 55, 8, 54, 27, 0));
        // Finds the camp shelter nearest (85,16). First throws if no shelter prop was added, which
        // happens when ThemeObstacle refused the shelter in both camps.
        var camp = Props.Where(p => p.Art == 602).OrderBy(p => CampaignWorld.Distance(p.Position, new(85, 16))).First().Position;
        // The extra orcs take the level of the camp mob nearest that shelter, so they match
        // whichever camp is closer.
        int level = Mobs.Where(m => m.Origin.StartsWith("reed-camp-")).OrderBy(m => CampaignWorld.Distance(m.Home, camp)).First().Level;
        foreach (var o in new[] { new Tile(camp.X + 3, camp.Y + 2), new Tile(camp.X + 7, camp.Y - 3) })
        {
            // A clearance of 0 only keeps them off a tile that is already a mob's home.
            var at = ThemeSpawnFloor(o, 0);
            var creature = TenSpawn("orc", at, level);
            if (o.X == camp.X + 7) creature.ThemeRoamer = true;
        }
        for (int y = 1; y <= 29; y++) for (int x = 100; x <= 124; x++)
        {
            var t = new Tile(x, y);
            if (ThemeOccupied(t) || Exits.Keys.Any(e => CampaignWorld.Distance(e, t) <= 1) || InTown(t)) continue;
            // The shoreline curves deeper eastward. At x=100, wind ≈ 6 + 0.42 + 0.17 = 6.58, so y
            // 1 to 6 become water and y 7 to 8 become sand. At x=120, wind ≈ 20.8.
            double wind = 6 + .026 * Math.Pow(x - 96, 2) + 1.35 * Math.Sin(x * .47);
            if (y < wind && At(t) is Ground.Grass or Ground.ForestPath or Ground.Tree) ThemeObstacle([t], Ground.Water, false);
            else if (y >= wind && y < wind + 2.2 && At(t) is Ground.Grass or Ground.ForestPath) Tiles[x, y] = Ground.Sand;
        }
        for (int y = 25; y <= 45; y++) for (int x = 119; x <= 140; x++)
        {
            var t = new Tile(x, y);
            if (ThemeOccupied(t) || Exits.Keys.Any(e => CampaignWorld.Distance(e, t) <= 1) || At(t) is not (Ground.Grass or Ground.Tree or Ground.ForestPath)) continue;
            // At y=25, riverEdge ≈ 129 + 1.24 − 0.42 = 129.8. Non-tree tiles at x ≤ 129 become
            // forest path, and trees at x 130 to 132 are cleared to grass.
            double riverEdge = 129 + 3 * Math.Sin(y * .36) + 1.3 * Math.Cos(y * .83);
            if (x < riverEdge) { if (At(t) != Ground.Tree) Tiles[x, y] = Ground.ForestPath; }
            else if (At(t) == Ground.Tree && x < riverEdge + 3) Tiles[x, y] = Ground.Grass;
        }
    }
    /// <summary>
    /// Checks every tile at least 2 from the border. It keeps only tiles that are dry, open, free,
    /// outside town, not Path, at least 7 from every exit, and farther than the clearance from
    /// every mob home. It returns the one nearest the intended tile, breaking ties by lower Y and
    /// then lower X, so the choice is repeatable. First throws if nothing qualifies.
    /// </summary>
    private Tile ThemeSpawnFloor(Tile intended, int clearance = 2) => Enumerable.Range(2, Width - 4)
        .SelectMany(x => Enumerable.Range(2, Height - 4).Select(y => new Tile(x, y)))
        .Where(t => TenDry(t) && Open(t) && !ThemeOccupied(t) && !InTown(t) && At(t) != Ground.Path &&
            Exits.Keys.All(e => CampaignWorld.Distance(e, t) >= 7) && Mobs.All(m => CampaignWorld.Distance(m.Home, t) > clearance))
        .OrderBy(t => CampaignWorld.Distance(t, intended)).ThenBy(t => t.Y).ThenBy(t => t.X).First();
    /// <summary>
    /// Callers must pass at least three inhabitants, because index 2 is read. The first inhabitant
    /// roams and the third becomes a hobgoblin.
    /// </summary>
    private void ThemeCamp(Tile center, string name, int level, params Tile[] inhabitants)
    {
        for (int y = center.Y - 3; y <= center.Y + 4; y++) for (int x = center.X - 4; x <= center.X + 4; x++)
            if (TenEllipse(x, y, center.X, center.Y, 5, 4) < 1 && !ThemeOccupied(new(x, y))) Tiles[x, y] = Ground.Grass;
        // For example, Mirebank at x=97 counts as east, with its shelter at (98,21). Reedwatch at
        // x=63 counts as west, with its shelter at (62,23).
        bool east = center.X > 80;
        var stash = east ? new Tile(center.X + 1, center.Y - 2) : new Tile(center.X - 1, center.Y - 1);
        // The shelter prop is added only when both furniture tiles were placed.
        if (ThemeObstacle([stash, new(stash.X + 1, stash.Y)], Ground.Furniture, false)) Props.Add(new(stash, 602, name + " shelter", Ground.Grass, 2));
        Camps.Add(center);
        foreach (var at in inhabitants)
        {
            // The default clearance of 2 keeps each inhabitant's spawn apart from mobs already
            // placed.
            var c = TenSpawn(at == inhabitants[2] ? "hobgoblin" : "orc", ThemeSpawnFloor(at), level);
            // ShapeReedwatchMarsh relies on this origin prefix to read the camp level.
            c.Origin = "reed-camp-" + center.X + "-" + center.Y;
            if (at == inhabitants[0]) c.ThemeRoamer = true;
        }
        foreach (var p in east ? new[] { new Tile(center.X - 3, center.Y - 2), new Tile(center.X + 3, center.Y + 2) }
            : new[] { new Tile(center.X - 3, center.Y + 1), new Tile(center.X + 3, center.Y - 2) })
            if (!ThemeOccupied(p)) TenProp(p, p.X < center.X ? 407 : 3,
                p.X < center.X ? "Camp water and provisions" : "Raider weapons rack");
    }
    /// <summary>The deep roads must be navigated around islands of rock, not across unbroken plazas.</summary>
    private void BreakCavernExpanses()
    {
        // Each plan is (centre X, centre Y, X radius, Y radius), and depths not listed use the
        // last set.
        var plans = Depth switch
        {
            4 => new[] { (19, 6, 3, 3), (48, 9, 3, 3), (9, 26, 3, 4), (38, 38, 3, 3) },
            5 => new[] { (8, 7, 3, 3), (18, 17, 3, 4), (27, 18, 3, 3), (45, 7, 3, 3), (45, 31, 3, 3) },
            6 => new[] { (13, 8, 3, 3), (21, 32, 3, 3), (35, 9, 2, 3), (47, 32, 3, 3) },
            10 => new[] { (23, 20, 3, 3), (39, 28, 3, 3), (12, 3, 2, 3), (51, 43, 3, 2) },
            _ => new[] { (17, 12, 3, 4), (34, 45, 4, 3), (60, 15, 3, 4), (64, 40, 3, 3) }
        };
        foreach (var p in plans)
        {
            // Each plan scans a box of (2·rx+1) by (2·ry+1) tiles. For (19,6,3,3) that is x 16 to
            // 22 and y 3 to 9. The sine term makes the threshold vary by ±0.14, which roughens the
            // island edges.
            var inside = Enumerable.Range(p.Item1 - p.Item3, p.Item3 * 2 + 1).SelectMany(x =>
                    Enumerable.Range(p.Item2 - p.Item4, p.Item4 * 2 + 1).Select(y => new Tile(x, y)))
                .Where(t => TenEllipse(t.X, t.Y, p.Item1, p.Item2, p.Item3, p.Item4) < 1 + .14 * Math.Sin(t.X + t.Y));
            ThemeObstacle(inside, Ground.Wall, false);
        }
    }
    private void RoundWinterShelves()
    {
        // Depth 11 uses a small shelf of radius 6 at (51,32). Other depths use radius 10 at
        // (39,18).
        var o = Depth == 11 ? new Tile(51, 32) : new Tile(39, 18);
        int r = Depth == 11 ? 6 : 10;
        // Only ice tiles past a slightly wider wavy ellipse, with radii r+1 and r+0.5, turn to
        // wall, which trims the square's outer ice.
        for (int y = o.Y - r; y <= o.Y + r; y++) for (int x = o.X - r; x <= o.X + r; x++)
            if (At(new(x, y)) == Ground.Ice && TenEllipse(x, y, o.X, o.Y, r + 1, r + .5) > 1 + .07 * Math.Sin(x + y))
                ThemeObstacle([new(x, y)], Ground.Wall, false);
    }
    private void ScatterWildlandDetails()
    {
        // Depth 8 gets four clusters and other depths three, each spanning a 9×7 box.
        foreach (var c in Depth == 8 ? new[] { new Tile(32, 60), new Tile(79, 17), new Tile(96, 81), new Tile(128, 38) }
                 : new[] { new Tile(26, 36), new Tile(39, 79), new Tile(62, 47) })
            for (int dy = -3; dy <= 3; dy++) for (int dx = -4; dx <= 4; dx++)
            {
                var t = new Tile(c.X + dx, c.Y + dy);
                // Only grass tiles where sin(1.3·dx + 0.8·dy) ≥ 0.45 change. The centre, where the
                // sine is 0, is always skipped.
                if (At(t) != Ground.Grass || ThemeOccupied(t) || Math.Sin(dx * 1.3 + dy * .8) < .45) continue;
                // In C#, negative sums keep their sign under %, so ice props still land only where
                // dx+dy is a multiple of 4, such as −4, 0 or 4.
                if (Depth == 8 && (dx + dy) % 4 == 0 && !InTown(t)) Props.Add(new(t, 202, "Wind-carved ice", At(t)));
                else if (Depth != 8) ThemeObstacle([t], Ground.Tree, false);
            }
    }
    private void DressTravelFaces()
    {
        foreach (var (at, exit) in Exits)
        {
            var form = WorldTravel.Describe(this, at);
            // A cliff-face exit gets a three-tile wall on the row above it, from x−1 to x+1.
            if (form.CliffFace) ThemeObstacle(Enumerable.Range(-1, 3).Select(dx => new Tile(at.X + dx, at.Y - 1)), Ground.Wall, true);
        }
    }
    private void BuildReedwatchHideout()
    {
        AdventureRevision = 1;
        updateNineRevision = 1;
        updateTenRevision = 1;
        // The whole map is filled with wall first, so the caverns and trails carved afterwards are
        // the only open ground.
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) Tiles[x, y] = Ground.Wall;
        TenCavern(new Tile(7, 22), 5, 3, Ground.Floor, .2);
        TenCavern(new Tile(15, 12), 6, 4, Ground.Floor, .8);
        TenCavern(new Tile(22, 23), 6, 3, Ground.Floor, 1.5);
        TenCavern(new Tile(31, 9), 5, 5, Ground.Floor, .5);
        // This main trail runs from the entry cavern through the refuge to Brakka's chamber. The
        // second trail branches at (11,19) through the sleeping hollow and rejoins at (28,14).
        TenTrail(Ground.Floor, 1, new Tile(7, 22), new Tile(10, 19), new Tile(9, 16), new Tile(15, 12), new Tile(21, 12),
            new Tile(25, 15), new Tile(28, 14), new Tile(31, 9));
        TenTrail(Ground.Floor, 0, new Tile(11, 19), new Tile(15, 23), new Tile(22, 23), new Tile(28, 20), new Tile(28, 14));
        // This exit returns to region 0 at ReedwatchEntrance, pairing with the marsh exit. The Up
        // tile on the next line must share its coordinates.
        Exits[ReedwatchExit] = new RegionExit(0, ReedwatchEntrance);
        Tiles[4, 22] = Ground.Up;
        Rooms.Add(new("The reed-cutters' refuge", 10, 8, 12, 9, 0));
        Rooms.Add(new("Smuggler's sleeping hollow", 17, 20, 12, 7, 0));
        Rooms.Add(new("Brakka's watch", 26, 4, 10, 11, 0));
        foreach (var p in new[] { ("orc", new Tile(15, 12)), ("bandit", new Tile(22, 23)), ("orc", new Tile(25, 15)) }) TenSpawn(p.Item1, p.Item2, 4);
        var keeper = Spawn("hobgoblin", 31, 9, 6, "Brakka Reedknife", midTierNamed: true, awareness: 3);
        // These values overwrite the stats Spawn gave the keeper.
        keeper.ReedwatchKeeper = true; keeper.Health = keeper.MaxHealth = 450; keeper.Damage = 32; keeper.HobgoblinThemeRevision = 1;
        TenProp(new Tile(13, 10), 407, "Smugglers' provisions");
        TenProp(new Tile(24, 24), 3, "Stolen weapons rack");
        StorySites.Add(new("reedwatch-scratched-warning", "A reed-bound warning", Depth, new Tile(8, 21),
            "Fresh reeds are tied to a splintered spear: Brakka keeps the upper hollow. His scouts sleep by the southern seep. Whoever left this hurried back into the marsh.", 707));
    }
    /// <summary>
    /// Each entry is the source region, the tile there, the destination tile and whether a rope is
    /// needed. Region 20's (158,15) is the same tile as IgnarethMarchGate.
    /// </summary>
    public static readonly (int fromRegion, Tile from, Tile to, bool rope)[] MountainCaves =
    {
        (20, new(158, 15), new(162, 9), false), (25, new(7, 39), new(4, 38), true),
        (25, new(56, 8), new(56, 6), true), (26, new(6, 10), new(6, 7), true),
        (26, new(68, 36), new(71, 34), false), (27, new(9, 54), new(4, 53), false)
    };
    public static readonly Tile FrostTown = new(143, 86), MountainGate = new(172, 24);
    public static readonly Tile[] PaleWeakIce = { new(34, 21), new(26, 19), new(42, 28), new(25, 25) };
    public static readonly Tile GreywindGate = new(151, 68), GreywindEntry = new(12, 64);
    public static readonly Tile IgnarethMarchGate = new(158, 15);
    public static readonly Tile[] IgnarethNooks = { new(28, 9), new(14, 13), new(12, 9), new(26, 8) };
    public static readonly Tile Thornwatch = new(137, 76);
    public static readonly Tile[] CaveMouths = { new(66, 73), new(111, 27), new(147, 47) };
    public static readonly Tile Willowcross = new(128, 68), MireveilGate = new(89, 81), MireveilEntry = new(8, 55);
    public static readonly Tile Lanternwake = new(54, 80), BellwaterGate = new(105, 32);
    public static readonly Tile VerdantGate = new(153, 78), MourningEntrance = new(29, 34), MourningExit = new(5, 29);
    public static readonly Tile DarkEntry = new(6, 36), EclipseGate = new(86, 17), ProcessionalDescent = new(78, 49),
        HollowCrownDescent = new(70, 46), PaleMouth = new(77, 19);
    public static readonly Tile[] PaleLandings = { new(8, 36), new(51, 10), new(13, 11), new(51, 35), new(14, 33) };
    /// <summary>
    /// There are five floors. Floor 0 has only a down rope, with 36, and floor 4 only an up rope,
    /// with 38. A middle floor f has an up rope at its own landing with 35+f−1, and a down rope at
    /// landing f+1 with 35+f+1. For example, floor 2 has up 36 at (13,11) and down 38 at (51,35).
    /// </summary>
    private static readonly RopeLink[][] PaleRopes = Enumerable.Range(0, 5).Select(f => f == 0 ? new[] { new RopeLink("pale-down-0", "Rope downwards", PaleLandings[1], 36, PaleLandings[1], false) } : f == 4 ?
        new[] { new RopeLink("pale-up-4", "Rope upwards", PaleLandings[4], 38, PaleLandings[4], true) } :
        new[] { new RopeLink($"pale-up-{f}", "Rope upwards", PaleLandings[f], 35 + f - 1, PaleLandings[f], true),
            new RopeLink($"pale-down-{f}", "Rope downwards", PaleLandings[f + 1], 35 + f + 1, PaleLandings[f + 1], false) }).ToArray();
    public static readonly Tile CinderheartRoost = new(32, 21), MineEntrance = new(23, 15);
    public static readonly DungeonRoom SparringRoom = new("Still Water sparring room", 36, 36, 5, 3, 6),
        DummyRoom = new("Iron Oath practice room", 36, 55, 7, 3, 7);
    public static readonly Tile ForestPortal = new(81, 51), HiddenDungeon = new(43, 14);
    public static readonly Tile ReedwatchEntrance = new(85, 12), ReedwatchExit = new(4, 22);
    /// <summary>
    /// Every tile in the width × height block starting at the given tile becomes Furniture, so the
    /// prop also blocks movement.
    /// </summary>
    private void Furnish(Tile at, int art, string label, int width = 1, int height = 1)
    {
        Props.Add(new(at, art, label, Ground.Floor, width, height));
        for (int x = at.X; x < at.X + width; x++)
            for (int y = at.Y; y < at.Y + height; y++) Tiles[x, y] = Ground.Furniture;
    }
    private void AddService(string name, Tile near, string art = "healer")
    {
        // Searches the 9×9 square around the given tile for an open, non-grass, non-path tile with
        // no resident, exit, prop or mob, and takes the nearest. First throws if none is found.
        var at = Enumerable.Range(-4, 9).SelectMany(dx => Enumerable.Range(-4, 9).Select(dy => new Tile(near.X + dx, near.Y + dy)))
            .Where(t => Open(t) && At(t) is not (Ground.Grass or Ground.ForestPath) && Residents.All(n => n.Position != t) &&
                !Exits.ContainsKey(t) && Props.All(p => !p.Contains(t)) && Mobs.All(m => !m.Occupies(t)))
            .OrderBy(t => Distance(t, near)).First();
        Residents.Add(new(name, Service.Sage, at, art, false) { Role = "story" });
    }
    /// <summary>
    /// Uses ≤ 1, unlike the &lt; 1 tests elsewhere, so boundary tiles count as inside.
    /// </summary>
    internal static bool InsideOverworld(int x, int y) => TenEllipse(x, y, 81, 47, 77, 45) <= 1;
}
