/*
 * Lays out one partial of Region: a series of Build methods hand-place terrain, exits, scenery,
 * story sites, residents, rooms and monster packs for individual levels, mostly through Ign helper
 * calls given fixed tile coordinates. LinkExits fills the Exits table from Depth alone, pairing
 * each level with its neighbours. ExpandIsland rewrites everything outside the north-west corner
 * of the surface map from ellipse tests, then lays roads and clearings with the Road and Clearing
 * brushes and re-marks the stair tiles they paint over. InTown reads the townTiles set that
 * BuildAshenFoothills fills.
 */
using System;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    private void BuildThawingVein()
    {
        IgnPocket(new Tile(10, 11), 7, 5, Ground.Ice, .2);
        // The ice trail starts at (6,10), the same tile the upward exit below is placed on, so
        // that exit connects to the first pocket.
        IgnTrail(Ground.Ice, 1, new Tile(6, 10), new Tile(17, 13), new Tile(22, 20));
        IgnPocket(new Tile(23, 21), 6, 8, Ground.Path, 1);
        IgnTrail(Ground.Path, 1, new Tile(23, 21), new Tile(32, 28), new Tile(30, 35), new Tile(40, 38));
        IgnPocket(new Tile(40, 37), 8, 4, Ground.Floor, 2.2);
        IgnTrail(Ground.Floor, 1, new Tile(40, 37), new Tile(48, 30), new Tile(49, 20), new Tile(58, 17));
        IgnPocket(new Tile(58, 17), 7, 6, Ground.Path, 2.9);
        IgnTrail(Ground.Path, 1, new Tile(58, 17), new Tile(65, 24), new Tile(63, 30), new Tile(68, 36));
        // A second path between the pockets at (23,21) and (40,37), so there are two routes
        // between them besides the one through (32,28) and (30,35).
        IgnTrail(Ground.Path, 1, new Tile(23, 21), new Tile(33, 19), new Tile(39, 25), new Tile(40, 37));
        IgnPocket(new Tile(36, 19), 4, 3, Ground.Floor, .7);
        IgnExit(new Tile(6, 10), IgnarethRidge, new Tile(56, 8), Ground.Up);
        // Mirrors the exit BuildAshenFoothills places at (9,54) back to (68,36), so taking one and
        // then the other returns the player to the starting tile.
        IgnExit(new Tile(68, 36), IgnarethBase, new Tile(9, 54), Ground.Up);
        IgnScenery(new Tile(36, 17), 6, "An abandoned surveyor's iron supply case", false, 1, 1);
        IgnScenery(new Tile(45, 27), 1005, "A collapsed stone viaduct support", false, 3, 2);
        // Stands on the centre of the small floor pocket carved just above, at (36,19).
        StorySites.Add(new("ignareth-thawing-marks", "The Surveyor's Last Mark", Depth, new Tile(36, 19),
            "ICE, THEN WATER, THEN BREATH. A surveyor marked the change in careful strokes. The final line is an arrow and a single word: OUTSIDE.", 707));
        IgnPack(new Tile(40, 37), "ignareth-crawler", "ignareth-crawler");
        IgnPack(new Tile(57, 17), "ignareth-salamander", "ignareth-slagling");
        Rooms.Add(new("The blue-ice passage", 3, 5, 20, 15, 5));
        Rooms.Add(new("The breathing stone", 45, 12, 26, 29, 0));
    }
    private void BuildAshenFoothills()
    {
        IgnPocket(new Tile(45, 34), 21, 16, Ground.Lava, .6);
        // The main route's first waypoint (9,54) is the arrival tile of the ThawingVein exit, so
        // the trail starts where players enter.
        var main = new[] { new Tile(9, 54), new Tile(18, 55), new Tile(34, 60), new Tile(52, 57), new Tile(67, 49), new Tile(76, 37), new Tile(72, 23), new Tile(59, 13), new Tile(43, 9), new Tile(31, 9) };
        IgnTrail(Ground.Path, 3, main);
        // Each tuple is destructured into centre, two radii and the value passed as the pocket's
        // last argument; every pocket sits next to a waypoint of the main route.
        foreach (var (center, rx, ry, hardness) in new[] { (new Tile(22, 54), 9, 7, .4), (new Tile(46, 58), 10, 5, 1.2), (new Tile(69, 47), 8, 8, 2.3), (new Tile(73, 29), 6, 9, 1.4), (new Tile(57, 14), 9, 6, 2.8) })
            IgnPocket(center, rx, ry, Ground.Path, hardness);
        IgnPocket(new Tile(12, 47), 9, 7, Ground.Path, 1.5);
        Hall("Torvin's Last Hearth", 6, 43, 12, 8, 0, "Torvin Halbrand", Service.Merchant, 1002, null, "ignareth-smith");
        // Removes every resident carrying the smith role, including any that Hall may have added,
        // then re-adds Torvin at (11,47), so exactly one resident holds that role.
        Residents.RemoveAll(n => n.Role == "ignareth-smith");
        Residents.Add(new("Torvin Halbrand", Service.Merchant, new Tile(11, 47), "merchant") { Role = "ignareth-smith" });
        Residents.Add(new("Sable", Service.Sage, new Tile(15, 47), "rogue") { Role = "ignareth-recovery" });
        IgnScenery(new Tile(8, 45), 1003, "A blackened firestove", true, 1, 1);
        IgnTrail(Ground.Path, 0, new Tile(12, 51), new Tile(18, 55));
        IgnTrail(Ground.Path, 1, new Tile(9, 54), new Tile(4, 52), new Tile(4, 45), new Tile(7, 41), new Tile(17, 41), new Tile(20, 44), new Tile(20, 52), new Tile(18, 55));
        // Scans the 15 by 14 block x 5..19, y 42..55 and records open tiles and closed doors as
        // town tiles for InTown. It runs after Hall and the two trails above so their carved tiles
        // are counted; trail tiles outside the block, such as x = 4, are not counted.
        for (int y = 42; y <= 55; y++) for (int x = 5; x <= 19; x++) if (Open(new(x, y)) || At(new(x, y)) == Ground.DoorClosed) townTiles.Add(new(x, y));
        IgnExit(new Tile(9, 54), ThawingVein, new Tile(68, 36), Ground.Down);
        IgnRuin("The Blue Cup House", new Tile(25, 55), 7, 6);
        IgnRuin("The Unfinished Commission", new Tile(68, 48), 8, 7);
        IgnRuin("Emberhollow Bakehouse", new Tile(58, 14), 8, 6);
        IgnScenery(new Tile(22, 45), 1004, "The collapsed watchkeeper's cottage", false, 3, 2);
        IgnScenery(new Tile(69, 38), 1004, "A roofless house on the broken ledge", false, 3, 2);
        IgnScenery(new Tile(62, 8), 1004, "The baker's ruined storehouse", false, 3, 2);
        IgnTrail(Ground.Path, 1, new Tile(31, 9), new Tile(28, 9));
        StorySites.Add(new("ignareth-locket", "A Silver Glint beneath the Hearth", Depth, new Tile(26, 55), "A blue cup survives above the ruined doorway. Beneath the cold hearthstones, something small catches the furnace light.", 707));
        StorySites.Add(new("ignareth-commission", "The Unfinished Commission", Depth, new Tile(68, 49), "One wedding hinge. One cradle clasp. The smith's order slate ends with ordinary things; the mountain never let them become ordinary memories.", 707));
        IgnScenery(new Tile(69, 49), 6, "A scorched iron strongbox", false, 1, 1);
        StorySites.Add(new("ignareth-smith-cache", "The Scorched Strongbox", Depth, new Tile(69, 49), "A strongbox survives beneath the smith's collapsed bench. Whatever the fire spared may help the next traveller.", 707));
        IgnScenery(new Tile(58, 15), 6, "The bakehouse's battered provisions coffer", false, 1, 1);
        StorySites.Add(new("ignareth-bakehouse-cache", "The Bakehouse Coffer", Depth, new Tile(58, 15), "The old village marked this coffer FOR WINTER. Ash lies where flour once dusted the boards.", 707));
        // Locks the same tile that holds the coffer scenery and its story site.
        SetLock(new Tile(58, 15), 120, "the Bakehouse Coffer", true);
        IgnPack(new Tile(27, 58), "ignareth-crawler", "ignareth-crawler", "ignareth-salamander");
        IgnPack(new Tile(37, 61), "ignareth-slagling", "ignareth-salamander", "ignareth-crawler");
        IgnPack(new Tile(49, 58), "ignareth-salamander", "ignareth-slagling", "ignareth-crawler");
        IgnPack(new Tile(62, 53), "ignareth-crawler", "ignareth-salamander", "ignareth-slagling");
        IgnPack(new Tile(69, 46), "ignareth-salamander", "ignareth-crawler", "ignareth-crawler");
        IgnPack(new Tile(76, 37), "ignareth-slagling", "ignareth-salamander", "ignareth-crawler");
        IgnPack(new Tile(72, 27), "ignareth-salamander", "ignareth-slagling", "ignareth-crawler");
        IgnPack(new Tile(65, 19), "ignareth-crawler", "ignareth-salamander", "ignareth-slagling");
        IgnPack(new Tile(56, 13), "ignareth-salamander", "ignareth-crawler", "ignareth-crawler");
        IgnPack(new Tile(43, 10), "ignareth-slagling", "ignareth-salamander", "ignareth-crawler");
    }
    private void BuildScorchedTerraces()
    {
        IgnPocket(new Tile(39, 29), 17, 13, Ground.Lava, 2.1);
        var main = new[] { new Tile(62, 10), new Tile(66, 19), new Tile(67, 30), new Tile(61, 43), new Tile(49, 49), new Tile(35, 50), new Tile(23, 44), new Tile(14, 34), new Tile(12, 24), new Tile(16, 14) };
        IgnTrail(Ground.Path, 3, main);
        foreach (var (center, rx, ry, hardness) in new[] { (new Tile(65, 23), 6, 8, .1), (new Tile(58, 43), 9, 6, .8), (new Tile(38, 49), 11, 6, 2.4), (new Tile(18, 37), 8, 7, 1.6), (new Tile(13, 24), 6, 8, 2.9) })
            IgnPocket(center, rx, ry, Ground.Path, hardness);
        // A floor trail branching off the main route near its first pocket at (65,23) and
        // rejoining the route further south, near (63,37).
        IgnTrail(Ground.Floor, 1, new Tile(64, 20), new Tile(58, 24), new Tile(58, 32), new Tile(63, 37));
        IgnRuin("Shrine of the Kept Flame", new Tile(18, 38), 9, 7);
        IgnRuin("The Last Orchard Keeper", new Tile(43, 49), 7, 6);
        IgnScenery(new Tile(57, 20), 1005, "Broken Emberhollow aqueduct arches", false, 3, 2);
        IgnScenery(new Tile(55, 35), 1005, "The fallen lower aqueduct arches", false, 3, 2);
        IgnScenery(new Tile(45, 54), 1004, "The orchard keeper's collapsed storehouse", false, 3, 2);
        StorySites.Add(new("ignareth-shrine", "The Shrine's Empty Niches", Depth, new Tile(18, 38), "Each little niche held a flame brought from a household hearth. All are empty except one, protected by the stone hand of a shattered statue.", 707));
        IgnTrail(Ground.Path, 1, new Tile(16, 14), new Tile(14, 13));
        IgnPack(new Tile(65, 20), "ignareth-magma-salamander", "ignareth-brute", "ignareth-bat");
        IgnPack(new Tile(58, 29), "ignareth-bat", "ignareth-bat", "ignareth-magma-salamander");
        IgnPack(new Tile(66, 36), "ignareth-brute", "ignareth-magma-salamander", "ignareth-bat");
        IgnPack(new Tile(57, 43), "ignareth-magma-salamander", "ignareth-brute", "ignareth-bat");
        IgnPack(new Tile(46, 50), "ignareth-wraith", "ignareth-wraith", "ignareth-magma-salamander");
        IgnPack(new Tile(34, 49), "ignareth-brute", "ignareth-magma-salamander", "ignareth-bat");
        IgnPack(new Tile(24, 45), "ignareth-magma-salamander", "ignareth-wraith", "ignareth-bat");
        IgnPack(new Tile(18, 38), "ignareth-wraith", "ignareth-wraith", "ignareth-brute");
        IgnPack(new Tile(13, 29), "ignareth-bat", "ignareth-bat", "ignareth-magma-salamander");
        IgnPack(new Tile(12, 23), "ignareth-brute", "ignareth-magma-salamander", "ignareth-wraith");
    }
    private void BuildCalderaShelf()
    {
        IgnPocket(new Tile(30, 30), 13, 12, Ground.Lava, 1.1);
        var main = new[] { new Tile(14, 43), new Tile(25, 48), new Tile(39, 47), new Tile(52, 40), new Tile(58, 30), new Tile(52, 21), new Tile(42, 16), new Tile(30, 12), new Tile(20, 12), new Tile(14, 10) };
        IgnTrail(Ground.Path, 3, main);
        IgnPocket(new Tile(28, 47), 10, 5, Ground.Path, .8);
        IgnPocket(new Tile(49, 42), 9, 6, Ground.Path, 1.8);
        IgnPocket(new Tile(56, 31), 8, 10, Ground.Path, 2.2);
        IgnPocket(new Tile(44, 20), 11, 8, Ground.Floor, .9);
        IgnTrail(Ground.Lava, 0, new Tile(34, 26), new Tile(36, 25), new Tile(39, 25));
        // Written straight into the grid after the floor pocket at (44,20) is carved, so that
        // pocket does not clear them.
        Tiles[37, 19] = Ground.Wall; Tiles[49, 23] = Ground.Wall;
        Rooms.Add(new("The Shattered Great Forge", 33, 12, 23, 17, 0));
        // Traces the forge interior from (45,26) up to (30,12), where the main route also passes.
        IgnTrail(Ground.Floor, 2, new Tile(45, 26), new Tile(52, 21), new Tile(53, 14), new Tile(43, 11), new Tile(30, 12));
        IgnPocket(new Tile(24, 12), 7, 4, Ground.Path, 2.8);
        // A side path off the route to the small pocket at (58,10) that holds the explorer's case
        // and its story site.
        IgnTrail(Ground.Path, 1, new Tile(49, 11), new Tile(54, 8), new Tile(58, 10));
        IgnPocket(new Tile(58, 10), 3, 2, Ground.Floor, 1.6);
        IgnScenery(new Tile(58, 9), 6, "An iron-bound frostglass expedition case", false, 1, 1);
        StorySites.Add(new("ignareth-frostglass-cache", "The Frostglass Explorer's Case", Depth, new Tile(58, 10), "A dead explorer carried winter into the furnace. The insulated case is cool beneath your hand. Most of its papers have crumbled into ash; one compartment remains sealed.", 707));
        IgnScenery(new Tile(32, 16), 1006, "The shattered shell of the Great Forge", false, 3, 3);
        IgnScenery(new Tile(48, 15), 1002, "A split master anvil", false, 1, 1);
        StorySites.Add(new("ignareth-forge-record", "The Furnace Master's Record", Depth, new Tile(45, 20), "The keeper shall warm the furnaces, shield the hands that tend them, and remain while one ember lives. The last line has been hammered into the plate: WE DID NOT TELL IT WHEN TO STOP.", 707));
        IgnSpawn("kharzun", new Tile(42, 20), 10);
        IgnPack(new Tile(23, 48), "ignareth-elemental", "ignareth-stalker", "ignareth-drakeling");
        IgnPack(new Tile(34, 48), "ignareth-stalker", "ignareth-elemental", "ignareth-magma-salamander");
        IgnPack(new Tile(44, 45), "ignareth-drakeling", "ignareth-stalker", "ignareth-elemental");
        IgnPack(new Tile(54, 39), "ignareth-drakeling", "ignareth-elemental", "ignareth-stalker");
        IgnPack(new Tile(59, 29), "ignareth-stalker", "ignareth-drakeling", "ignareth-elemental");
        IgnPack(new Tile(56, 21), "ignareth-elemental", "ignareth-magma-salamander", "ignareth-stalker");
        IgnPack(new Tile(49, 11), "ignareth-drakeling", "ignareth-elemental", "ignareth-stalker");
        IgnPack(new Tile(32, 12), "ignareth-stalker", "ignareth-elemental", "ignareth-magma-salamander");
        IgnPack(new Tile(23, 12), "ignareth-drakeling", "ignareth-elemental", "ignareth-stalker");
        IgnTrail(Ground.Path, 1, new Tile(14, 10), new Tile(12, 9));
    }
    private void BuildIgnarethThroat()
    {
        // The lava pocket is laid first; the later path and floor pockets are placed over and
        // around it.
        IgnPocket(new Tile(28, 29), 14, 14, Ground.Lava, 2.3);
        // The route ends at (43,20), inside the floor pocket at (43,23) and near the spot where
        // vharaxis is spawned.
        IgnTrail(Ground.Path, 2, new Tile(13, 37), new Tile(9, 28), new Tile(10, 21), new Tile(16, 13), new Tile(28, 8), new Tile(38, 12), new Tile(43, 20));
        IgnPocket(new Tile(12, 23), 5, 7, Ground.Path, .4);
        IgnPocket(new Tile(23, 10), 8, 4, Ground.Path, 1.9);
        IgnPocket(new Tile(43, 23), 9, 10, Ground.Floor, 2.7);
        IgnScenery(new Tile(45, 13), 1007, "The ribcage of an ancient wyrm", false, 3, 2);
        IgnScenery(new Tile(49, 30), 1007, "The bones of an earlier wyrm challenger", false, 3, 2);
        Rooms.Add(new("Vharaxis's crater aerie", 34, 12, 20, 23, 0));
        IgnSpawn("vharaxis", new Tile(42, 22), 12);
        IgnPack(new Tile(10, 26), "ignareth-elder", "ignareth-sentinel");
        IgnPack(new Tile(15, 17), "ignareth-sentinel", "ignareth-elder");
        IgnPack(new Tile(20, 11), "ignareth-elder", "ignareth-sentinel");
        IgnPack(new Tile(34, 11), "ignareth-sentinel", "ignareth-elder");
        IgnPack(new Tile(43, 31), "ignareth-elder", "ignareth-sentinel");
        IgnTrail(Ground.Path, 1, new Tile(26, 8), new Tile(28, 8));
    }
    private void LinkExits()
    {
        // Depth 0 sends HiddenDungeon to depth 1, ForestPortal to depth 8, and cave mouth i to
        // depth 5 + i. Depths 1 to 4 form a chain with up and down exits. Any other depth gets
        // only an Up exit back to depth 0, landing on cave mouth Depth - 5; for example, depth 6
        // lands on CaveMouths[1].
        if (Depth == 0)
        {
            Exits[HiddenDungeon] = new(1, new(4, 15));
            Exits[ForestPortal] = new(8, new Tile(8, 35));
            for (int i = 0; i < CaveMouths.Length; i++) Exits[CaveMouths[i]] = new(5 + i, new(4, 15));
        }
        else if (Depth <= 4)
        {
            // Depth 1 returns to the surface tile HiddenDungeon, the tile that leads down into it.
            // Deeper levels return to (35,15) on the level above, and depth 4 gets no Down exit.
            Exits[Up] = new(Depth - 1, Depth == 1 ? HiddenDungeon : new(35, 15));
            if (Depth < 4) Exits[Down] = new(Depth + 1, new(4, 15));
        }
        else Exits[Up] = new(0, CaveMouths[Depth - 5]);
    }
    private void ExpandIsland()
    {
        // Everything east of column 38 or south of row 28 is reset to water
        // first, so the loop below regrows that land from scratch and the original north-west
        // corner is left as it was.
        for (int x = 0; x < Width; x++) for (int y = 0; y < Height; y++) if (x >= 38 || y >= 28) Tiles[x, y] = Ground.Water;
        // The loop runs from 4 to three tiles short of each edge, so the outer border stays water
        // from the reset above.
        for (int x = 4; x < Width - 3; x++) for (int y = 4; y < Height - 3; y++)
        {
            if (x < 38 && y < 28) continue;
            // e is below 1 inside an ellipse centred at (81,47) with radii 77 and 45. Tiles with e
            // above 1 become water, e above 0.88 sand, and anything else grass. For example,
            // (155,47) gives (74/77)² ≈ 0.92, so sand, while (150,47) gives ≈ 0.80, so grass.
            double e = Math.Pow((x - 81) / 77.0, 2) + Math.Pow((y - 47) / 45.0, 2);
            // Cuts a wavy water band along the top of the map east of column 110; its lower edge
            // swings between rows 13 and 23.
            bool r = x > 110 && y < 18 + 5 * Math.Sin(x / 8.0);
            // Tiles inside the ellipse named peninsula, centred at (78,54) with radii 12 and 8,
            // are also set to water.
            bool peninsula = Math.Pow((x - 78) / 12.0, 2) + Math.Pow((y - 54) / 8.0, 2) < 1;
            Tiles[x, y] = e > 1 || r || peninsula ? Ground.Water : e > .88 ? Ground.Sand : Ground.Grass;
            // Grass inside any of three ellipses becomes tree when a per-tile hash lands below 78
            // of 100, giving about 78% cover. The hash depends only on x and y, so a given tile
            // gets the same result on every run. Masking with int.MaxValue clears the sign bit, so
            // the remainder stays between 0 and 99.
            if (Tiles[x, y] == Ground.Grass && (Math.Pow((x - 48) / 18.0, 2) + Math.Pow((y - 50) / 36.0, 2) < 1 || Math.Pow((x - 101) / 18.0, 2) + Math.Pow((y - 44) / 27.0, 2) < 1 || Math.Pow((x - 70) / 45.0, 2) + Math.Pow((y - 73) / 12.0, 2) < 1) && ((x * 73856093 ^ y * 19349663) & int.MaxValue) % 100 < 78) Tiles[x, y] = Ground.Tree;
            // Applied last in each step, so this wavy wall band across columns 119 to 147
            // overrides water, sand, grass or tree.
            if (x > 118 && x < 148 && y > 31 + 3 * Math.Sin(x * .4) && y < 43 - 3 * Math.Cos(x * .3)) Tiles[x, y] = Ground.Wall;
        }
        // Drops the residents from column 28 east, the Thornwatch master and supplier, with the
        // Thornwatch room below; Thornwatch now stands in Greywind March.
        Residents.RemoveAll(n => n.Position.X >= 28);
        Rooms.RemoveAll(r => r.Name == "Thornwatch");
        Rooms.Add(new("Old Watch trail camp", 30, 3, 6, 6, 0));
        // Roads are drawn before the clearings, so each clearing later repaints the road tiles
        // inside its square with its own ground.
        Road(new Tile(35, 15), new Tile(48, 15), 2); Road(new Tile(48, 15), new Tile(48, 43), 1);
        Road(new Tile(48, 43), new Tile(95, 43), 2); Road(new Tile(95, 43), new Tile(95, 68), 1);
        Road(new Tile(95, 68), Willowcross, 1); Road(Willowcross, new(143, 68), 1);
        Road(new Tile(48, 43), new Tile(48, 73), 1); Road(new Tile(48, 73), CaveMouths[0], 1);
        Road(new Tile(95, 43), new Tile(101, 43), 1); Road(new Tile(101, 43), CaveMouths[1], 1);
        Road(new Tile(143, 68), CaveMouths[2], 1); Road(new Tile(48, 73), new Tile(95, 73), 1);
        Road(new Tile(95, 73), new Tile(95, 68), 1); Road(new Tile(48, 43), new Tile(24, 52), 1);
        // The ruins clearing at (24,52) sits on the end of the last road from (48,43); both
        // skeleton spawns fall inside its radius-4 square.
        Clearing("Old tidewatch ruins", 24, 52, 4, Ground.Floor); Building(22, 48);
        Spawn("skeleton", 23, 53, 6);
        Spawn("bonearcher", 26, 53, 7);
        Clearing("Willowcross", 48, 43, 6, Ground.Grass);
        Clearing("Saltglass coast", 66, 73, 5, Ground.Sand);
        Clearing("Hollowroot grove", 111, 27, 5, Ground.ForestPath);
        Clearing("Ashen approach", 147, 47, 5, Ground.Floor);
        // The roads above end on the cave mouths and paint Path over them, and clearings can also
        // cover these tiles, so the Down markers are restored after all other drawing.
        for (int i = 0; i < CaveMouths.Length; i++) Tiles[CaveMouths[i].X, CaveMouths[i].Y] = Ground.Down;
        Tiles[Down.X, Down.Y] = Ground.Down;
        // Danger below 6 spawns a wolf and a bandit, otherwise an orc and a hobgoblin, and danger
        // 7 or more adds a cultist. For example, (73,43,7) puts an orc at (74,45), a hobgoblin at
        // (72,45) and a cultist at (73,46), all inside the 7 by 7 clearing.
        foreach (var (x, y, danger) in new[] { (55, 43, 4), (48, 59, 5), (73, 43, 7), (91, 73, 8), (105, 68, 10), (139, 68, 12) })
        {
            Clearing("Wilderness encampment", x, y, 3, Ground.Grass);
            Spawn(danger < 6 ? "wolf" : "orc", x + 1, y + 2, danger);
            Spawn(danger < 6 ? "bandit" : "hobgoblin", x - 1, y + 2, danger);
            if (danger >= 7) Spawn("cultist", x, y + 3, danger);
        }
    }
    /// <summary>
    /// Steps along the longer axis and stamps a square brush (2 × radius + 1 tiles wide) at each
    /// step, clipping tiles that fall off the map.
    /// </summary>
    private void Road(Tile a, Tile b, int radius = 1)
    {
        // n is the larger of the two axis distances, so consecutive stamps move at most one tile
        // on either axis and leave no gaps.
        int n = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        for (int i = 0; i <= n; i++)
        {
            // Integer division truncates toward zero, so diagonal roads form stair steps. When a
            // equals b, n is 0 and the Max guard avoids dividing by zero, giving a single stamp at
            // a. For example, (48,43) to (24,52) has n = 24, and step 1 lands on (47,43).
            int x = a.X + (b.X - a.X) * i / Math.Max(1, n), y = a.Y + (b.Y - a.Y) * i / Math.Max(1, n);
            for (int dx = -radius; dx <= radius; dx++) for (int dy = -radius; dy <= radius; dy++) if (Inside(new(x + dx, y + dy))) Tiles[x + dx, y + dy] = Ground.Path;
        }
    }
    /// <summary>
    /// Registers a square room of side 2 × radius + 1 and fills the same square with the given
    /// ground. Only the tiles are clipped to the map; the room keeps its full size. For example,
    /// radius 6 at (48,43) gives a 13 by 13 room with its top-left corner at (42,37).
    /// </summary>
    private void Clearing(string name, int x, int y, int radius, Ground ground)
    {
        Rooms.Add(new(name, x - radius, y - radius, radius * 2 + 1, radius * 2 + 1, 0));
        for (int dx = -radius; dx <= radius; dx++) for (int dy = -radius; dy <= radius; dy++) if (Inside(new(x + dx, y + dy))) Tiles[x + dx, y + dy] = ground;
    }
    /// <summary>
    /// True only for tiles already in townTiles, such as those recorded by the scan in
    /// BuildAshenFoothills.
    /// </summary>
    public bool InTown(Tile t) => townTiles.Contains(t);
}
