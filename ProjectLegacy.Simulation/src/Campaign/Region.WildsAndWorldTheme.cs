/*
 * Reworks a generated region in place: it widens certain props into three-tile vaults and
 * rearranges their halls, places wild creatures and camps reachable from the campaign spawn, adds
 * fen landmarks, seals doors, adds a winter story site and applies a world-theme pass. The methods
 * share the Tiles grid and the Props, Mobs, Residents and StorySites lists, so each placement
 * check sees what earlier steps wrote. RefreshWorldTheme is guarded by worldThemeRevision, so its
 * reshaping runs once per region. ThemeObstacle writes tiles tentatively and restores them if
 * reachability from an exit shrinks.
 */
using System.Text.Json.Serialization;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    /// <summary>
    /// For each prop with art 603, makes it three tiles wide. At depth 21 it walls the row behind
    /// the prop and moves the first art-403 prop. Elsewhere it lifts the prop into the hall whose
    /// top row is three rows above it, then moves other hall props against the side walls.
    /// </summary>
    public void RefreshWideVaults()
    {
        for (int index = 0; index < Props.Count; index++)
        {
            TownProp prop = Props[index];
            if (prop.Art != 603) continue;
            if (Depth == 21)
            {
                Props[index] = prop with { Width = 3 };
                AddVaultBacking(prop.Position, 3);
                int instrumentTable = Props.FindIndex(p => p.Art == 403);
                if (instrumentTable >= 0) Props[instrumentTable] = Props[instrumentTable] with { Position = new Tile(27, 10) };
            }
            else
            {
                // The hall must have its top row exactly three above the prop and span all three
                // of its columns; for a hall at X=10 with Width=8, prop X values 10 to 15 qualify.
                TownInterior? hall = Interiors.FirstOrDefault(h => h.Y == prop.Position.Y - 3
                    && prop.Position.X >= h.X && prop.Position.X + 3 <= h.X + h.Width);
                if (hall is null) continue;
                Tile front = prop.Position;
                // head is the first row inside the hall, just under its top wall; a resident
                // standing on the old front tile moves with the prop.
                Tile head = new(front.X, hall.Y + 1);
                int resident = Residents.FindIndex(r => r.Position == front);
                if (resident >= 0) Residents[resident] = Residents[resident] with { Position = head };
                prop = prop with { Position = head, Width = 3 };
                Props[index] = prop;
                // approach is the three-tile row the prop used to stand on. It is excluded as a
                // destination so the way to the vault stays clear.
                Tile[] approach = Enumerable.Range(0, 3).Select(x => new Tile(front.X + x, front.Y)).ToArray();
                // innerWall is the hall's top row without its two corner tiles.
                Tile[] innerWall = Enumerable.Range(hall.X + 1, hall.Width - 2).Select(x => new Tile(x, hall.Y)).ToArray();
                // This is a snapshot taken after the vault entry was updated; the vault now sits
                // on row hall.Y+1, below the hall.Y+2 lower bound, so it is never moved here.
                TownProp[] others = Props.Where(p => p.Art != 401
                    && p.Position.Y >= hall.Y + 2 && p.Position.Y < hall.Y + hall.Height - 1).ToArray();
                for (int othersIndex = 0; othersIndex < others.Length; othersIndex++)
                {
                    TownProp other = others[othersIndex];
                    // A free floor tile of the interior rows, off the approach and the inner wall,
                    // standing against exactly one wall, so furniture lines the side walls.
                    IEnumerable<Tile> CandidateRow(int y) => Enumerable.Range(hall.X + 1, hall.Width - 2).Select(x => new Tile(x, y));
                    // Scans rows hall.Y+2 through hall.Y+Height-2 top to bottom and columns left
                    // to right, taking the first match. The cast to Tile? makes FirstOrDefault
                    // return null rather than a default tile when nothing fits.
                    Tile? destination = Enumerable.Range(hall.Y + 2, hall.Height - 3)
                        .SelectMany(CandidateRow).Where(candidate => !approach.Contains(candidate) && !innerWall.Contains(candidate)
                            && Inside(candidate) && At(candidate) == Ground.Floor && TenNeighbors(candidate).Count(n => At(n) == Ground.Wall) == 1)
                        .Select(candidate => (Tile?)candidate).FirstOrDefault();
                    // With no free spot, the prop keeps its current place.
                    if (destination is not { } target) continue;
                    // Only cells still marked as furniture are restored to the prop's surface, so
                    // walls or floor already changed there are left alone.
                    for (int dx = 0; dx < other.Width; dx++)
                    for (int dy = 0; dy < other.Height; dy++)
                    {
                        Tile old = other.Position with { X = other.Position.X + dx, Y = other.Position.Y + dy };
                        if (At(old) == Ground.Furniture) Tiles[old.X, old.Y] = other.Surface;
                    }
                    for (int dx = 0; dx < other.Width; dx++)
                    for (int dy = 0; dy < other.Height; dy++)
                        Tiles[target.X + dx, target.Y + dy] = Ground.Furniture;
                    // IndexOf finds the entry by record value equality with the snapshot, which
                    // still matches because the list entry has not been replaced since the
                    // snapshot was taken.
                    Props[Props.IndexOf(other)] = other with { Position = target };
                }

                // Sets every innerWall tile back to wall after the rearrangement, whatever the
                // moves above left there.
                foreach (Tile protectedWall in innerWall) Tiles[protectedWall.X, protectedWall.Y] = Ground.Wall;
            }
        }
    }

    /// <summary>
    /// Walls the row directly above front across width tiles, skipping tiles outside the map.
    /// </summary>
    private void AddVaultBacking(Tile front, int width)
    {
        for (int i = 0; i < width; i++)
        {
            Tile tile = new(front.X + i, front.Y - 1);
            if (Inside(tile)) Tiles[tile.X, tile.Y] = Ground.Wall;
        }
    }

    /// <summary>
    /// Returns the front row of the art-301 or art-603 prop the resident stands in, across its full
    /// width. A prop at (20,5) with width 3 gives (20,5), (21,5) and (22,5). Outside such a prop it
    /// returns only the resident's own tile.
    /// </summary>
    public IEnumerable<Tile> VaultFace(Resident resident)
    {
        TownProp? prop = Props.FirstOrDefault(p => p.Art is 301 or 603 && p.Contains(resident.Position));
        return prop is null ? [resident.Position]
            : Enumerable.Range(0, prop.Width).Select(x => new Tile(prop.Position.X + x, prop.Position.Y));
    }

    private void PopulateWilds()
    {
        // The fixed seed repeats the same creature layout for the same map, but only while the
        // number and order of pack.Next calls stay unchanged.
        Random pack = new(815);
        HashSet<Tile> reachable = [CampaignWorld.Spawn];
        Queue<Tile> open = new();
        open.Enqueue(CampaignWorld.Spawn);
        // Breadth-first flood from the spawn over orthogonal steps that CanWalk allows onto open,
        // non-water tiles. Every later placement is tested against this set.
        while (open.TryDequeue(out Tile current))
        {
            for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                if (Math.Abs(dx) + Math.Abs(dy) != 1) continue;
                Tile next = new(current.X + dx, current.Y + dy);
                if (CampaignWorld.CanWalk(current, next, t => Open(t) && At(t) != Ground.Water)
                    && reachable.Add(next)) open.Enqueue(next);
            }
        }

        // Drops creatures the player could not reach from the spawn.
        Mobs.RemoveAll(m => !reachable.Contains(m.Position));
        // Samples a lattice every 7 rows and 8 columns, jittered 0 to 2 tiles on each axis,
        // keeping only reachable grass clear of towns, residents, exits and other mobs.
        for (int y = 4; y < Height - 4; y += 7)
        for (int x = 22; x < Width - 4; x += 8)
        {
            Tile t = new(x + pack.Next(3), y + pack.Next(3));
            if (!reachable.Contains(t) || At(t) != Ground.Grass || Safe(t) || townTiles.Any(p => CampaignWorld.Distance(p, t) < 7)
                || Residents.Any(n => CampaignWorld.Distance(n.Position, t) < 6) || Exits.ContainsKey(t)
                || Mobs.Any(m => CampaignWorld.Distance(m.Position, t) < 4)) continue;
            // Difficulty rises eastward; for example X=60 gives depth 2.
            int depth = t.X < 55 ? 1 : t.X < 100 ? 2 : 3;
            // A rat takes one in three. Otherwise a second roll splits the rest evenly between bee
            // and beetle.
            Spawn(pack.Next(3) == 0 ? "rat" : pack.Next(2) == 0 ? "bee" : "beetle", t.X, t.Y, depth);
        }

        // Small bandit camps.
        Tile[] camps = [new(73, 32), new(41, 83), new(80, 67), new(107, 49)];
        foreach (Tile site in camps)
        {
            if (townTiles.Any(p => CampaignWorld.Distance(p, site) < 7)) continue;
            for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++) Tiles[site.X + dx, site.Y + dy] = Ground.Grass;
            // The spawn is always in reachable, so First has a tile to return.
            Tile route = reachable.OrderBy(p => CampaignWorld.Distance(p, site)).First();
            Tile corridor = site;
            // Carves a path from the camp toward the nearest reachable tile, moving along X first
            // and then Y. Each step also paves the tile to its right, making the corridor two
            // tiles wide.
            while (corridor != route)
            {
                Tiles[corridor.X, corridor.Y] = Ground.ForestPath;
                corridor = corridor.X != route.X ? corridor with { X = corridor.X + Math.Sign(route.X - corridor.X) }
                    : corridor with { Y = corridor.Y + Math.Sign(route.Y - corridor.Y) };
                Tiles[corridor.X, corridor.Y] = Ground.ForestPath;
                if (Inside(corridor with { X = corridor.X + 1 })) Tiles[corridor.X + 1, corridor.Y] = Ground.ForestPath;
            }

            Camps.Add(site);
            TownProp tent = new(new Tile(site.X - 1, site.Y), 602,
                "Briarclan hide tent", Ground.Grass, 2);
            // Creatures whose footprint overlaps the tent are removed before the camp's own orcs
            // and bandit are placed.
            Mobs.RemoveAll(m => m.Footprint().Any(tent.Contains));
            // Camps west of X=70 use depth 1, the rest depth 3.
            Spawn("orc", site.X + 1, site.Y, site.X < 70 ? 1 : 3);
            Spawn("orc", site.X, site.Y + 1, site.X < 70 ? 1 : 3);
            Spawn("bandit", site.X - 1, site.Y + 1, site.X < 70 ? 1 : 3);
            Props.Add(tent);
            Tiles[site.X - 1, site.Y] = Tiles[site.X, site.Y] = Ground.Furniture;
        }

        // Candidates are reachable grass or path tiles at least 8 from towns and camps, with five
        // or more trees in the surrounding 5x5 window. The modular key fixes a scattered but
        // repeatable order.
        Tile[] collapsePatches = [.. reachable.Where(t =>
            (At(t) == Ground.Grass || At(t) == Ground.ForestPath) && !townTiles.Any(p => CampaignWorld.Distance(p, t) < 8)
            && !Camps.Any(p => CampaignWorld.Distance(p, t) < 8)
            && Enumerable.Range(-2, 5).SelectMany(dx => Enumerable.Range(-2, 5).Select(dy => new Tile(t.X + dx, t.Y + dy)))
                .Count(p => At(p) == Ground.Tree) >= 5).OrderBy(t => (t.X * 271 + t.Y * 577) % 997)];
        int mines = 0;
        foreach (Tile site in collapsePatches)
        {
            // Skips sites within 8 tiles of any mob's home, which spaces the dens apart.
            if (Mobs.Any(m => CampaignWorld.Distance(m.Home, site) < 8)) continue;
            string type = mines % 2 == 0 ? "boar" : "bear";
            // Boars use depth 3 west of X=90 and 4 elsewhere; bears use 4 or 6.
            int depth = type == "boar" ? site.X < 90 ? 3 : 4 : site.X < 90 ? 4 : 6;
            Spawn(type, site.X, site.Y, depth);
            Rooms.Add(new DungeonRoom(type == "boar" ? "Tusker rooting ground" : "Briarwood bear range",
                site.X - 2, site.Y - 2, 5, 5, 0));
            // Boars and bears alternate, and the loop stops after eight dens.
            if (++mines == 8) break;
        }
    }

    private void PopulateFenDetails()
    {
        // Landmarks and wildlife that specialize the vast wetland without another
        // same-sized town. Structures and creatures are deterministically embedded
        // in the organic Blackfen map.
        var sites = new[]
        {
            (new Tile(17, 65), 704, "The drowned ferry crossing", "bogtoad", 8),
            (new Tile(31, 46), 705, "The willow that broke the causeway", "bogtoad", 9),
            (new Tile(49, 43), 706, "Reedwatch ruin", "rotguard", 10),
            (new Tile(64, 31), 704, "The old pilgrim bridge", "fenstalker", 11),
            (new Tile(80, 19), 706, "The silent tollhouse", "rotguard", 12),
            (new Tile(99, 37), 707, "Memorial to the drowned parish", "mirewitch", 13),
            (new Tile(115, 39), 705, "The lightning-struck willow", "fenstalker", 14),
            (new Tile(78, 87), 704, "The abandoned reed ferry", "fenstalker", 11),
            (new Tile(98, 97), 706, "The sunken watch", "rotguard", 13),
            (new Tile(119, 83), 705, "The root-choked bank", "fenstalker", 14),
            (new Tile(140, 85), 707, "The last wayside shrine", "mirewitch", 15),
            (new Tile(145, 72), 706, "The rootward expedition camp", "rotguard", 16)
        };

        foreach (var site in sites)
        {
            // Sites inside a town or within 7 tiles of an exit are left out entirely.
            if (InTown(site.Item1) || Exits.Keys.Any(e => CampaignWorld.Distance(e, site.Item1) < 7)) continue;

            // Build a path from the nearest existing trail to the site.
            Tile start = Enumerable.Range(3, Width - 6).SelectMany(x => Enumerable.Range(3, Height - 6).Select(y => new Tile(x, y)))
                .Where(t => At(t) == Ground.Path && !InTown(t))
                .OrderBy(t => CampaignWorld.Distance(site.Item1, t)).First();
            // The trail starts from the path tile nearest the site outside any town. If no such
            // tile exists, First throws an InvalidOperationException.
            FenTrail(start, site.Item1, 0);

            Clearing(site.Item3, site.Item1.X, site.Item1.Y, 3, Ground.Grass);
            // The landmark is placed one tile right of and two tiles above the site center.
            AddMireProp(site.Item1 with { X = site.Item1.X + 1, Y = site.Item1.Y - 2 }, site.Item2, site.Item3, 2, 2, true);
            Tile home = site.Item1 with { X = site.Item1.X - 2, Y = site.Item1.Y + 1 };
            // The guardian is spawned two tiles left of and one below the center, and only if that
            // tile is open and unoccupied.
            if (Open(home) && !Mobs.Any(m => m.Occupies(home))) Spawn(site.Item4, home.X, home.Y, site.Item5);
            // Art-706 sites also get a supply cache two tiles below the center.
            if (site.Item2 == 706)
                FenCache((site with { Item1 = site.Item1 with { Y = site.Item1.Y + 2 } }).Item1, site.Item3 + " supplies", site.Item5);
        }

        // Cattail stands and old river stones give the map long colored sight
        // lines.
        for (int x = 8; x < Width - 8; x += 6)
        for (int y = 8; y < Height - 8; y += 7)
        {
            // Offsetting x by y mod 3 staggers the columns, so y=8 shifts the tile right by 2.
            Tile t = new(x + y % 3, y);
            if (At(t) != Ground.Grass || InTown(t) || Props.Any(p => CampaignWorld.Distance(p.Position, t) < 3)
                || Mobs.Any(m => m.DistanceTo(t) < 2)) continue;
            Props.Add(new TownProp(t, 709, "Cattails and river stones", Ground.Grass, 1));
        }
    }

    /// <summary>
    /// Walls the column above and below the door, in each direction until the map edge or an
    /// existing wall, and then closes the door itself.
    /// </summary>
    private void SealAbbeyDoor(Tile door)
    {
        foreach (int sign in new[] { -1, 1 })
        for (int step = 1; step < Height; step++)
        {
            Tile wall = door with { Y = door.Y + step * sign };
            if (!Inside(wall) || At(wall) == Ground.Wall) break;
            Tiles[wall.X, wall.Y] = Ground.Wall;
        }

        Tiles[door.X, door.Y] = Ground.DoorClosed;
    }

    public void EnsureWinterInscription()
    {
        // Applies only at depths 13 and 14. The per-depth id stops a second inscription from being
        // added.
        if (Depth is not 13 and not 14 || StorySites.Any(s => s.Id == "bound-winter-" + Depth)) return;
        Tile stone = Up with { X = Up.X + 1 };
        // The fallback is Up itself, which is not checked for being open.
        if (!Open(stone)) stone = Up;
        StorySites.Add(new StorySite("bound-winter-" + Depth, "The Waterkeeper's Winter", Depth, stone, "Long before the northern roads failed, Asterfall's waterkeepers borrowed Frostmere's craft to preserve their wells. Vessels of bound winter cooled the buried sluices. When their keepers vanished, cracked vessels bled their cold into the Sluice Abyss. Glassweb stalkers and rimebound wraiths gathered in the chilled hollows; Winter Covenant adepts followed to reclaim the old enchantments. Hollowroot's roots drank from those same channels, carrying winter into isolated pockets of the Heartroot Depths. The cavern never froze throughout: bitter hollows endure among the living roots and corrosive pools.", 707));
    }

    public bool FrostLand => Depth is >= 8 and <= 12 or IgnarethRidge || PaleGlacier;
    public bool MireLand => Depth is 15 or 16 or 17;
    public bool IsWorldMap => Depth is 0 or 8 or 15 or 18 or GreywindRegion or IgnarethRidge
        or (>= IgnarethBase and <= IgnarethThroat);
    public bool NaturalCave => Depth is 4 or 5 or 6 or 10 or 13 or 14 or 17 or 23 or 24 or 31 or 32 || PaleGlacier;

    public void RefreshWorldTheme()
    {
        foreach (Creature creature in Mobs) creature.RefreshHobgoblinTheme();
        // After the first full run, only the creature pass above repeats.
        if (worldThemeRevision >= 1) return;
        // Depths from ThawingVein through IgnarethThroat are marked done without any reshaping.
        if (Depth is >= ThawingVein and <= IgnarethThroat) { worldThemeRevision = 1; return; }
        if (Depth == 0) ShapeReedwatchMarsh();
        if (Depth is 4 or 5 or 6 or 10 or 17) BreakCavernExpanses();
        if (Depth == 10)
            foreach (Tile marker in new[] { new Tile(13, 4), new Tile(48, 5), new Tile(49, 42), new Tile(13, 43) })
                if (!ThemeOccupied(marker) && Open(marker))
                    Props.Add(new TownProp(marker, 204, "Icebound burial marker", Ground.Floor));
        if (Depth is 11 or 12) RoundWinterShelves();
        if (Depth is 8 or GreywindRegion) ScatterWildlandDetails();
        DressTravelFaces();
        foreach (Creature creature in Mobs) creature.RefreshHobgoblinTheme();
        worldThemeRevision = 1;
    }
    /// <summary>
    /// A tile counts as taken if it holds an exit, loot, a resident, a guard or guard post, a story
    /// site or a prop. Any mob's current, home or spawn-home footprint also counts.
    /// </summary>
    private bool ThemeOccupied(Tile t) => Exits.ContainsKey(t) || Loot.Any(p => p.Position == t)
        || Residents.Any(n => n.Position == t) || Guards.Any(g => g.Position == t || g.Post == t)
        || StorySites.Any(s => s.Position == t) || Props.Any(p => p.Contains(t))
        || Mobs.Any(m => m.Footprint().Contains(t) || m.Footprint(m.Home).Contains(t) || m.Footprint(m.SpawnHome).Contains(t));

    /// <summary>
    /// Tentatively paints footprint with material and returns true only if the change is kept.
    /// Travel faces may sit near exits, but other changes must keep four tiles away from them.
    /// </summary>
    private bool ThemeObstacle(IEnumerable<Tile> footprint, Ground material, bool travelFace = false)
    {
        var cells = footprint.Distinct().Where(Inside).ToArray();
        // A changed pocket must not consume a saved object, reserved interior,
        // or prepared travel face.
        if (cells.Length == 0 || cells.Any(t => ThemeOccupied(t) || InTown(t)
            || Interiors.Any(h => h.Contains(t)) || !travelFace && Exits.Keys.Any(e => CampaignWorld.Distance(e, t) < 4)))
            return false;
        Tile anchor = Exits.Keys.FirstOrDefault(TenDry);
        // Checking again catches the case where no exit was dry and FirstOrDefault returned the
        // default tile.
        if (!TenDry(anchor)) return false;
        var before = TenReach(anchor);
        var previous = cells.Select(At).ToArray();
        foreach (Tile t in cells) Tiles[t.X, t.Y] = material;
        var after = TenReach(anchor);
        var changed = cells.ToHashSet();
        // If any tile reachable from the anchor before the change, other than the painted cells,
        // becomes unreachable after it, every cell gets its previous ground back.
        if (before.Any(t => !changed.Contains(t) && !after.Contains(t)))
        {
            for (int i = 0; i < cells.Length; i++) Tiles[cells[i].X, cells[i].Y] = previous[i];
            return false;
        }
        return true;
    }
}
