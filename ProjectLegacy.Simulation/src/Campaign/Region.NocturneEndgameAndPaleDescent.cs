/*
 * Reshapes the Nocturne endgame floors and the depth-8 approach to the Pale glacier.
 * ShapeNocturneEndgame records every tile already in use, walls over the whole map, carves islands
 * joined by walks (one layout for depth 18, another for any other depth), then reconnects the
 * recorded tiles, restamps exit stairs and places set pieces through AddNightProp.
 * PopulateNocturneEndgame searches the resulting floor for pack spots. RefreshPaleDescent is
 * guarded by a revision counter, so the depth-8 shelf, trail, stair and residents are added at
 * most once per region.
 */
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    // Rebuilds the Nocturne floors: occupied tiles stay joined to the open floor and the stair exits are restored on their tiles.
    void ShapeNocturneEndgame()
    {
        // Collects every tile something stands on: exit keys, residents, story sites, loot, each
        // mob's footprint at its position, home and spawn home, and the full rectangle of each
        // prop; tiles outside the map are dropped and duplicates removed.
        Tile[] townTiles = Exits.Keys
            .Concat(Residents.Select(n => n.Position)).Concat(StorySites.Select(s => s.Position)).Concat(Loot.Select(l => l.Position))
            .Concat(Mobs.SelectMany(m => m.Footprint().Concat(m.Footprint(m.Home)).Concat(m.Footprint(m.SpawnHome))))
            .Concat(Props.SelectMany(p => Enumerable.Range(0, p.Width).SelectMany(x => Enumerable.Range(0, p.Height).Select(y => new Tile(p.Position.X + x, p.Position.Y + y)))))
            .Where(Inside).Distinct().ToArray();
        // The whole map becomes wall and the room list is emptied, so only what is carved below is
        // walkable; townTiles is captured before this wipe because it is needed after it.
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++) Tiles[x, y] = Ground.Wall;
        Rooms.Clear();

        if (Depth == 18)
        {
            // Each tuple supplies the first four NightIsland arguments, with the flag true; the
            // walks then link DarkEntry to EclipseGate along two routes, plus two cross links.
            foreach (var island in new[] { (9, 36, 7, 5), (24, 36, 7, 6), (25, 17, 9, 6), (43, 19, 9, 8), (62, 15, 10, 6), (75, 30, 8, 9), (70, 49, 11, 7), (47, 54, 10, 7), (26, 55, 9, 6), (86, 17, 7, 6) }) NightIsland(island.Item1, island.Item2, island.Item3, island.Item4, true);
            NightWalk(1.8, DarkEntry, new Tile(16, 38), new Tile(24, 36), new Tile(29, 26), new Tile(25, 17), new Tile(34, 13), new Tile(43, 19), new Tile(53, 20), new Tile(62, 15), new Tile(74, 18), EclipseGate);
            NightWalk(1.7, new Tile(24, 36), new Tile(19, 45), new Tile(26, 55), new Tile(36, 59), new Tile(47, 54), new Tile(58, 49), new Tile(70, 49), new Tile(78, 40), new Tile(75, 30), EclipseGate);
            NightWalk(1.5, new Tile(43, 19), new Tile(39, 30), new Tile(42, 40), new Tile(47, 54));
            NightWalk(1.7, new Tile(42, 40), new Tile(53, 36), new Tile(63, 39), new Tile(70, 49));
            var fouled = new List<Tile>();
            // Every wall with a floor tile anywhere in its 5x5 neighbourhood is gathered, then all
            // of them turn to FoulWater; the scan stays two tiles in from each edge, so offsets of
            // -2 to 2 never leave the grid.
            for (int y = 2; y < Height - 2; y++)
                for (int x = 2; x < Width - 2; x++)
                    if (Tiles[x, y] == Ground.Wall && Enumerable.Range(-2, 5).Any(dx => Enumerable.Range(-2, 5).Any(dy => Tiles[x + dx, y + dy] == Ground.Floor))) fouled.Add(new(x, y));
            foreach (var t in fouled) Tiles[t.X, t.Y] = Ground.FoulWater;
            Rooms.AddRange([
                new DungeonRoom("The Unlit Threshold", 1, 27, 32, 22, 8),
                new DungeonRoom("The Drowned Orrery", 15, 6, 28, 25, 8),
                new DungeonRoom("Chapel of Unwritten Stars", 33, 8, 27, 26, 8),
                new DungeonRoom("The Funeral Causeway", 17, 43, 47, 25, 8),
                new DungeonRoom("The Crownless March", 57, 6, 37, 56, 9)]);
        }
        else
        {
        // Any other depth uses this seven-island layout, with two walks from Up and one joining
        // the lower islands.
        foreach (var island in new[] { (8, 16, 6, 5), (25, 11, 9, 7), (18, 38, 8, 10), (34, 28, 9, 7), (52, 14, 10, 10), (49, 45, 10, 7), (35, 48, 6, 4) })
        NightIsland(island.Item1, island.Item2, island.Item3, island.Item4, false);
        NightWalk(1.8, Up, new Tile(14, 15), new Tile(17, 9), new Tile(25, 11), new Tile(35, 9), new Tile(43, 14), new Tile(52, 14));
        NightWalk(1.8, Up, new Tile(9, 25), new Tile(15, 29), new Tile(18, 38), new Tile(27, 40), new Tile(34, 28), new Tile(43, 25), new Tile(52, 14));
        NightWalk(1.7, new Tile(18, 38), new Tile(23, 48), new Tile(35, 48), new Tile(49, 45), new Tile(52, 34), new Tile(43, 25));
        // Three 3x3 pillars centred on these tiles are walled back in, but any tile in townTiles
        // is spared, so nothing recorded earlier is buried.
        foreach (var p in new Tile[] { new(24, 10), new(34, 27), new(48, 44) })
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) if (!townTiles.Contains(new Tile(p.X + dx, p.Y + dy))) Tiles[p.X + dx, p.Y + dy] = Ground.Wall;
        Rooms.AddRange([
            new DungeonRoom("The Sunless Vestibule", 2, 10, 15, 14, 9),
            new DungeonRoom("Gallery of Unmade Kings", 15, 3, 23, 18, 9),
            new DungeonRoom("The Covenant Chapel", 8, 27, 24, 23, 9),
            new DungeonRoom("The Silent Court", 25, 19, 20, 21, 9),
            new DungeonRoom("Throne of the Last Eclipse", 41, 3, 22, 26, 9),
            new DungeonRoom("The Broken Horizon", 30, 38, 31, 16, 9)]);
        }
        // Every occupied tile left off the floor is joined to its closest floor tile.
        var floors = Enumerable.Range(1, Width - 2).SelectMany(x => Enumerable.Range(1, Height - 2).Select(y => new Tile(x, y))).Where(t => At(t) == Ground.Floor).ToArray();
        foreach (var spot in townTiles)
        {
            if (At(spot) == Ground.Floor) continue;
            // floors is taken once before this loop, so tiles carved by earlier joins are never
            // chosen as targets.
            var closest = floors.MinBy(t => CampaignWorld.Distance(t, spot));
            // The join runs through the integer midpoint: spot (10,4) and closest (14,8) give a
            // walk through (12,6).
            NightWalk(1.1, spot, new Tile((spot.X + closest.X) / 2, (spot.Y + closest.Y) / 2), closest);
        }
        // Exits are stamped after the joins so the carved walks cannot overwrite their stair
        // tiles; an exit leading to region 7 becomes Down and any other becomes Up.
        foreach (var exit in Exits)
            Tiles[exit.Key.X, exit.Key.Y] = exit.Value.Region == 7 ? Ground.Down : Ground.Up;
        // Props with art 707 are replaced by copies carrying the depth's landmark: art 1300 named
        // The Last Refuge on depth 18, and art 1302 otherwise.
        for (int i = 0; i < Props.Count; i++)
            if (Props[i].Art == 707)
                Props[i] = Props[i] with { Art = Depth == 18 ? 1300 : 1302,
                    Name = Depth == 18 ? "The Last Refuge" : "Throne of the Last Eclipse" };
        // Every set piece goes through AddNightProp, so one that would land on unsuitable ground
        // is silently left out.
        AddNightProp(new(24, 13), 1301, "The drowned orrery", 2, 2);
        if (Depth == 18)
        {
            AddNightProp(new(42, 14), 1303, "Herald of the stolen sunrise", 2, 2);
            AddNightProp(new(25, 52), 1303, "The mourning procession", 2, 2);
            AddNightProp(new(69, 45), 1301, "The broken evening star", 2, 2);
        }
        else
        {
            AddNightProp(new(16, 33), 1303, "The last covenant", 2, 2);
            AddNightProp(new(47, 42), 1301, "The silent astronomer's pillar", 2, 2);
            AddNightProp(new(42, 21), 1300, "The sovereign's arch", 2, 1);
            foreach (var star in new Tile[] { new(47, 10), new(59, 10), new(47, 18), new(59, 18), new(20, 7), new(14, 41) }) AddNightProp(star, 1301, "An extinguished court star", 1, 2);
            AddNightProp(new(30, 30), 1303, "A fallen oathkeeper", 2, 1);
        }
    }

    // Nocturne set pieces only occupy free open floor, away from exits and the homes of mobs.
    void AddNightProp(Tile at, int art, string name, int width, int height)
    {
        // All or nothing: if any tile of the rectangle is outside the map, not open, foul water,
        // closer than 3 to an exit, theme-occupied or part of a mob's home footprint, no prop is
        // added.
        if (Enumerable.Range(0, width).SelectMany(x => Enumerable.Range(0, height).Select(y => new Tile(at.X + x, at.Y + y)))
            .Any(t => !Inside(t) || !Open(t) || At(t) == Ground.FoulWater || Exits.Keys.Any(e => CampaignWorld.Distance(e, t) < 3)
                || ThemeOccupied(t) || Mobs.Any(m => m.Footprint(m.Home).Contains(t)))) return;
        Props.Add(new TownProp(at, art, name, Ground.Floor, width, height));
    }

    // Endgame packs spawn on the free floor tile nearest each intended spot, and are skipped when none lies within nine tiles.
    void PopulateNocturneEndgame()
    {
        // Intended pack centres: sixteen for depth 18 and ten for the other layout.
        Tile[] pack = Depth == 18
            ? new[] { new Tile(18, 18), new Tile(29, 14), new Tile(37, 18), new Tile(46, 23), new Tile(57, 14), new Tile(68, 18), new Tile(77, 22), new Tile(79, 32), new Tile(72, 42), new Tile(64, 51), new Tile(51, 57), new Tile(39, 57), new Tile(25, 58), new Tile(22, 49), new Tile(41, 35), new Tile(58, 37) }
            : new[] { new Tile(21, 7), new Tile(30, 14), new Tile(13, 34), new Tile(24, 43), new Tile(32, 32), new Tile(45, 46), new Tile(54, 41), new Tile(40, 21), new Tile(47, 23), new Tile(57, 20) };
        string[] feeders = { "shadehound", "hollowknight", "gloomweaver", "duskmaw" };
        for (int ni = 0; ni < pack.Length; ni++)
        {
            // && binds tighter than ||, so guards are indices 7 to 9 on depth 19 and indices 5 and
            // 6 on depth 18; every other pack takes the feeder at ni mod 4.
            bool royalGuard = Depth == 19 && ni >= 7 || Depth == 18 && ni is 5 or 6;
            // Candidates are floor tiles at least two in from the edge that are open, outside town
            // and not theme-occupied, at least 7 from every exit, 8 from every resident and 4 from
            // every mob home; the nearest wins, with ties going to the lower Y and then the lower
            // X.
            Tile intended = pack[ni]; var nearest = Enumerable.Range(2, Width - 4).SelectMany(x => Enumerable.Range(2, Height - 4).Select(y => new Tile(x, y)))
                .Where(t => At(t) == Ground.Floor && Open(t) && !InTown(t) && !ThemeOccupied(t) && Exits.Keys.All(e => CampaignWorld.Distance(e, t) >= 7)
                    && Residents.All(n => CampaignWorld.Distance(n.Position, t) >= 8) && Mobs.All(m => CampaignWorld.Distance(m.Home, t) >= 4))
                .OrderBy(t => CampaignWorld.Distance(t, intended)).ThenBy(t => t.Y).ThenBy(t => t.X).FirstOrDefault();
            // Candidates start at 2, so the default tile can only mean that none was found; a spot
            // more than 9 from its intended tile also drops the pack.
            if (nearest == default || CampaignWorld.Distance(nearest, intended) > 9) continue;
            // The fifth argument is 21 on depth 19; otherwise it is GreywindRegion when the
            // intended X exceeds 57, as for (68,18), and 18 for a tile such as (29,14).
            var magus = Spawn(royalGuard ? "hollowknight" : feeders[ni % 4], nearest.X, nearest.Y, Depth == 19 ? 21 : (intended.X > 57 ? Region.GreywindRegion : 18), royalGuard ? "Hollow Crown royal guard" : null, false, 3);
            magus.NocturneRoyalGuard = royalGuard; magus.RefreshRoostBalance(); magus.RefreshNocturneBalance();
            // Royal guards keep no carried items and no spawn loot.
            if (royalGuard) { magus.Carried.Clear(); magus.SpawnLoot.Clear(); }
        }
    }

    /// <summary>
    /// True for depths from PaleFirst through PaleLast inclusive.
    /// </summary>
    public bool PaleGlacier => Depth is >= PaleFirst and <= PaleLast;

    public void RefreshPaleDescent()
    {
        // Only depth 8 changes anything, but every region records revision 1 at the end, so later
        // calls return here at once.
        if (paleContentRevision >= 1) return;
        if (Depth == 8)
        {
            // The rounded shelf footprint is filled with rock and a trail leads down to the glacier mouth.
            var footprint = new HashSet<Tile>();
            // Tiles in the box x 69..85, y 11..20 whose TenEllipse value falls below 1 plus a sine
            // ripple of up to 0.1 form the shelf, which gives it a wavy edge rather than a smooth
            // one.
            for (int y = 11; y <= 20; y++) for (int x = 69; x <= 85; x++)
                if (TenEllipse(x, y, 77, 14, 8, 5.8) < 1 + 0.1 * Math.Sin(x * .7 + y * .4)) footprint.Add(new(x, y));
            // ToArray copies the matching props first, so removing them from Props does not break
            // the enumeration.
            foreach (var p in Props.Where(p => footprint.Any(p.Contains)).ToArray()) Props.Remove(p);
            foreach (var t in footprint) Tiles[t.X, t.Y] = Ground.Wall;
            TenTrail(Ground.ForestPath, 1, new Tile(78, 44), new Tile(83, 36), new Tile(81, 29), new Tile(77, 23), PaleMouth);
            // After the trail is cut, row 18 from x 76 to 78 is walled and the tile below its
            // middle becomes a Down stair; PaleMouth is then registered as an exit to PaleFirst,
            // landing at the first PaleLandings entry.
            for (int x = 76; x <= 78; x++) Tiles[x, 18] = Ground.Wall;
            Tiles[77, 19] = Ground.Down;
            Exits[PaleMouth] = new(PaleFirst, PaleLandings[0]);
            // Loot and mobs buried under the shelf are moved back onto open ground.
            foreach (var loot in Loot.Where(p => !Open(p.Position) && footprint.Contains(p.Position))) loot.Position = new Tile(77, 22);
            // Only mobs whose current position lies under the shelf move to (83,25); their home
            // and spawn home are reset only when the home is under it too.
            foreach (var mob in Mobs.Where(m => footprint.Contains(m.Position)))
            {
                mob.Position = new Tile(83, 25);
                if (footprint.Contains(mob.Home)) mob.Home = mob.SpawnHome = new Tile(83, 25);
            }
            // AddPaleResident skips a name that is already present, so repeated calls add nothing.
            AddPaleResident("Mara / Ice Surveyor", "merchant", new Tile(132, 83));
            AddPaleResident("Wizard Eiris", "wizard", new Tile(132, 91));
        }
        paleContentRevision = 1;
    }

    void AddPaleResident(string name, string art, Tile near)
    {
        if (Residents.Any(n => n.Name == name)) return;
        // A spot must be open, at least 10 from (146,90), off props, guards and exits, at least 2
        // from any resident, with three or four open orthogonal neighbours and no wall or crystal
        // in its 3x3 block; the spot nearest to near wins, ties go by Y then X, and First throws
        // if no tile qualifies.
        var spot = Enumerable.Range(1, Width - 2).SelectMany(x => Enumerable.Range(1, Height - 2).Select(y => new Tile(x, y))).Where(t => Open(t) && CampaignWorld.Distance(t, new(146, 90)) >= 10 && !Props.Any(p => p.Contains(t)) && !Residents.Any(n => CampaignWorld.Distance(n.Position, t) < 2)
            && !Guards.Any(g => g.Position == t) && !Exits.ContainsKey(t)
            && new[] { new Tile(t.X - 1, t.Y), new Tile(t.X + 1, t.Y), new Tile(t.X, t.Y - 1), new Tile(t.X, t.Y + 1) }.Count(Open) >= 3
            && !Enumerable.Range(-1, 3).SelectMany(x => Enumerable.Range(-1, 3).Select(y => new Tile(t.X + x, t.Y + y)))
                .Any(p => At(p) is Ground.Wall or Ground.Crystal))
            .OrderBy(t => CampaignWorld.Distance(t, near)).ThenBy(t => t.Y).ThenBy(t => t.X).First();
        // The resident is added as a Citizen with the given art and the role story.
        Residents.Add(new Resident(name, Service.Citizen, spot, art, false) { Role = "story" });
    }
}
