/*
 * Rewrites parts of a region's tile map: reshaped coastlines and trails, a walled keep, an eastern
 * shore and the full interior of two mine layouts. It then moves creatures, ground loot and
 * residents that the new layout left on bad ground. Each shaping method paints Tiles through the
 * Ten* helpers and then builds a set of squares reachable from a fixed entry square with TenReach.
 * TenNearest uses that set to pick the closest free square for anything displaced. TenthArrival
 * and RepairTenthActor apply the same rules later, to arrivals and to actors whose stored squares
 * are no longer open.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    /// <summary>
    /// Order matters here: the keep and eastern-shore passes run before the reachability pass, so
    /// stranded creatures and drops are judged against the finished island rather than a
    /// half-shaped one.
    /// </summary>
    private void ShapeTenthIsland()
    {
        // Original is the main island's shape, and the two lobes below fold it back in so that
        // reshaping a corner rectangle does not erase the main island's land inside it.
        static bool Original(int x, int y) => TenEllipse(x, y, 81, 47, 77, 45) <= 1.0;
        // && binds tighter than ||, so the main island counts only in the rectangle's lower-right
        // part (x >= 30, y >= 19). The sine term gives the new lobe a wavy edge instead of a
        // smooth ellipse.
        static bool Northwest(int x, int y) => TenEllipse(x, y, 26, 21, 19, 15) <= 1.0 + 0.09 * Math.Sin(y * 0.64) || x >= 30 && y >= 19 && Original(x, y);
        static bool Southwest(int x, int y) => Original(x, y) || TenEllipse(x, y, 28, 74, 22, 16) <= 1.0 + 0.1 * Math.Sin(y * 0.7 + x * 0.2);
        // Each TenCoast call works only inside its rectangle, here (4,5)-(35,28) and
        // (4,64)-(40,91). TenChangedIsland uses matching bounds to tell which squares may have
        // changed.
        TenCoast(4, 5, 35, 28, Northwest);
        TenCoast(4, 64, 40, 91, Southwest);

        // The trail ends on MineEntrance, so the entrance square is written as Down only after the
        // trail and the cavern have painted over it.
        TenTrail(Ground.Path, 0, new Tile(32, 25), new Tile(29, 23), new Tile(25, 23), new Tile(23, 20), MineEntrance);
        TenCavern(new Tile(23, 18), 4.0, 4.0, Ground.Path, 0.7);
        Tiles[MineEntrance.X, MineEntrance.Y] = Ground.Down;

        // This trail and the branch below both start from or pass through (40,65) and (29,75).
        // Later reach searches are seeded from (40,65), so the raider camp must connect to it.
        TenTrail(Ground.Path, 0, new Tile(40, 65), new Tile(40, 71), new Tile(37, 74), new Tile(29, 75), new Tile(24, 73), new Tile(19, 72));
        TenTrail(Ground.Path, 0, new Tile(29, 75), new Tile(27, 80), new Tile(30, 83));
        TenCavern(new Tile(19, 73), 5.5, 4.0, Ground.Grass, 1.2);
        TenProp(new Tile(18, 72), 602, "Southwatch raiders' canvas shelter", 2, 1, true);
        TenProp(new Tile(15, 74), 407, "Raider provisions and water barrels", 1, 1, false);
        TenProp(new Tile(22, 70), 3, "Raider weapons rack", 1, 1, false);
        // Raider spawn homes on the old layout are moved onto the new camp ground before the
        // generic reachability sweep, so they get these exact squares instead of whatever is
        // nearest.
        Camps.Add(new Tile(19, 73));
        TenMoveHome(new Tile(20, 75), new Tile(19, 75));
        TenMoveHome(new Tile(24, 77), new Tile(24, 73));
        TenSpawn("bandit", new Tile(27, 77), 5);

        ShapeTenthKeep();
        ShapeTenthEasternShore();
        // Only mobs from region 0 on the west side (home X <= 40, inside a changed rectangle) are
        // checked. Stranded ones move to the closest free reachable square, with ties broken by Y
        // and then X.
        var reachable = TenReach(new Tile(40, 65));
        foreach (var actor in Mobs.Where(m => m.SpawnRegion == 0 && m.SpawnHome.X <= 40 && TenChangedIsland(m.SpawnHome) && !reachable.Contains(m.SpawnHome)))
            TenRelocate(actor, TenNearest(reachable, actor.SpawnHome));
        // Loot is handled last, so the free-square search already sees the relocated creature
        // homes.
        TenPreserveDrops();
    }

    private void ShapeTenthKeep()
    {
        // Restricted to y <= 22 and x 125..143, so the wobbly ellipse cannot spill outside the
        // keep's coast rectangle.
        static bool Island(int x, int y)
            => y <= 22 && x >= 125 && x <= 143
            && TenEllipse(x, y, 134, 14, 10, 9) < 1.0 + 0.12 * Math.Sin(x * 0.7 + y * 0.3);
        TenCoast(123, 3, 145, 24, Island);
        // Irregular keep courtyard with two corner towers.
        var fort = new HashSet<Tile>();
        // A square joins the courtyard if it lies in the central column band (x 129..139) or the
        // central row band (y 9..17), which cuts the four corners. The bottom row y = 19 is
        // narrowed to x 131..137. For example, (127,8) is excluded, (127,12) is included and
        // (130,19) is excluded.
        for (int y = 7; y <= 19; y++)
            for (int x = 127; x <= 141; x++)
                if ((x >= 129 && x <= 139 || y >= 9 && y <= 17) && (y != 19 || x >= 131 && x <= 137))
                    fort.Add(new Tile(x, y));
        // Courtyard squares that have any neighbour outside the set become the wall ring, and the
        // rest become floor.
        foreach (var p in fort)
            Tiles[p.X, p.Y] = TenNeighbors(p).Any(n => !fort.Contains(n)) ? Ground.StoneWall : Ground.Floor;
        // Towers are painted after the ring and overwrite it. Each 3x3 tower has walls on its top
        // row and both side columns, so the bottom-middle square stays floor and opens into the
        // courtyard.
        foreach (var tower in new[] { new Tile(128, 8), new Tile(139, 8) })
            for (int y = tower.Y; y < tower.Y + 3; y++)
                for (int x = tower.X; x < tower.X + 3; x++)
                    Tiles[x, y] = y == tower.Y || x == tower.X || x == tower.X + 2 ? Ground.StoneWall : Ground.Floor;
        // The floor trail cuts through the south wall ring at x = 134, and the sand square just
        // outside joins it to the island's shore.
        TenTrail(Ground.Floor, 0, new Tile(134, 17), new Tile(134, 20));
        Tiles[134, 21] = Ground.Sand;
        foreach (var slit in new[] { new Tile(130, 16), new Tile(138, 16), new Tile(130, 10), new Tile(138, 10), new Tile(134, 10) })
            Tiles[slit.X, slit.Y] = Ground.Floor;
        TenProp(new Tile(132, 8), 805, "Salt-torn watch banner", 1, 1, false);
        TenProp(new Tile(136, 8), 805, "Salt-torn watch banner", 1, 1, false);
        TenProp(new Tile(129, 13), 706, "Broken tidewatch masonry", 1, 1, false);
    }

    private void ShapeTenthEasternShore()
    {
        // Inside the main ellipse, but east of x = 153 land survives only below a wavy line near y
        // = 45. This trims the shore's north-eastern corner.
        static bool EastLand(int x, int y) => TenEllipse(x, y, 81, 47, 77, 45) < 1.0 && (x <= 153 || y >= 45 + Math.Sin(x) * 2);
        // The main ellipse is kept and three small lobes are added. Any square that satisfies one
        // test is land.
        static bool Southeast(int x, int y)
            => TenEllipse(x, y, 81, 47, 77, 45) <= 1.0
            || TenEllipse(x, y, 149, 67, 7, 6) < 1.0 + 0.12 * Math.Sin(y * 0.8)
            || TenEllipse(x, y, 143, 76, 4.2, 7) < 1.0
            || TenEllipse(x, y, 146, 82, 6, 5) < 1.0 + 0.08 * Math.Sin(x);
        TenCoast(140, 42, 157, 55, EastLand);
        TenCavern(new Tile(147, 47), 4.8, 3.6, Ground.Path, 0.8);
        TenTrail(Ground.Path, 0, new Tile(143, 58), new Tile(141, 54), new Tile(143, 51), new Tile(146, 50), new Tile(147, 47));
        // The Down square is written after the cavern and the trail, both of which end or centre
        // on (147,47) and would otherwise repaint it.
        Tiles[147, 47] = Ground.Down;
        TenProp(new Tile(145, 45), 706, "Ruined observatory archway", 1, 1, false);
        TenProp(new Tile(150, 49), 707, "Weathered astronomer's memorial", 1, 1, false);
        TenCoast(139, 60, 158, 89, Southeast);
        TenCavern(new Tile(150, 68), 3.2, 2.5, Ground.Path, 1);
        // The trail's last point is GreywindGate, so it paints that square as Path. That is why
        // the portal must be written back on the next line.
        TenTrail(Ground.Path, 0, new Tile(137, 68), new Tile(143, 67), new Tile(147, 69), GreywindGate);
        // Restore the arrival portal on the reshaped shore.
        Tiles[GreywindGate.X, GreywindGate.Y] = Ground.Portal;
        TenTrail(Ground.Path, 0, new Tile(141, 69), new Tile(142, 72), new Tile(140, 75), new Tile(143, 78), new Tile(143, 82), new Tile(146, 85));
        TenMoveHome(new Tile(141, 74), new Tile(141, 73));
        TenMoveHome(new Tile(145, 76), new Tile(143, 77));
        // FindIndex returns -1 when no resident has that role, in which case nothing moves. The
        // square under the new position is forced to Path so the resident stands on walkable
        // ground.
        var watch = Residents.FindIndex(n => n.Role == "greywindwarning");
        if (watch >= 0) { Residents[watch] = Residents[watch] with { Position = new Tile(149, 66) }; Tiles[149, 66] = Ground.Path; }
    }

    /// <summary>
    /// Candidates must be open, not an exit, and free of residents, props and mob homes. They are
    /// ordered by distance, then Y, then X, so ties resolve the same way every time. For example,
    /// from (10,10) the squares (11,10) and (10,11) are equally close, and (11,10) wins on the
    /// smaller Y. First() throws when no candidate remains.
    /// </summary>
    private Tile TenNearest(HashSet<Tile> reachable, Tile old)
        => reachable.Where(t => Open(t) && !Exits.ContainsKey(t) && Residents.All(n => n.Position != t)
            && Props.All(p => !p.Contains(t)) && Mobs.All(m => m.Home != t))
            .OrderBy(t => CampaignWorld.Distance(t, old)).ThenBy(t => t.Y).ThenBy(t => t.X).First();
    /// <summary>
    /// Only creatures that spawn in the current region (Depth) and whose spawn home is exactly the
    /// old square are moved.
    /// </summary>
    private void TenMoveHome(Tile old, Tile next)
    {
        foreach (var actor in Mobs.Where(m => m.SpawnRegion == Depth && m.SpawnHome == old))
            TenRelocate(actor, next);
    }
    private void TenRelocate(Creature actor, Tile next)
    {
        // The target must be both dry and open. Otherwise the reshape is aborted with an exception
        // rather than leaving a creature inside rock or water.
        if (!TenDry(next) || !Open(next))
            throw new InvalidOperationException($"Relocation needs existing dry ground in {Name}: {next}.");
        // Spawn home, current home, position and Telegraph all point to the new square, so the
        // creature neither walks back nor shows an indicator at the old square.
        actor.SpawnHome = actor.Home = actor.Position = next;
        actor.Telegraph = next;
    }

    private void ShapeTenthMine()
    {
        // The whole map is first filled with Wall, so only squares carved below become passable.
        // Rooms are rebuilt from scratch as well.
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) Tiles[x, y] = Ground.Wall;
        Rooms.Clear();
        // Ore and Yttril seam props are placed anew in each mine; the old ones are removed.
        RemoveNineProps(p => p.Art is 914 or 915 || p.Name == "Briarclan Claim");
        var icemine = Depth == YttrilMine;
        // The Yttril mine has five chambers and the ore mine six, with centres and radii in tiles.
        var chambers = icemine ? new (int x, int y, double rx, double ry)[]
        {
            (6, 15, 3.3, 2.8), (12, 6, 2.8, 2.0), (29, 10, 7.0, 5.3), (10, 24, 5.3, 3.3), (30, 25, 3.8, 2.4),
        } : new (int x, int y, double rx, double ry)[]
        {
            (6, 15, 4.3, 3.4), (12, 7, 5.0, 3.3), (24, 10, 4.2, 5.0), (32, 19, 4.5, 4.7), (19, 25, 5.7, 3.0), (7, 24, 3.0, 2.5),
        };
        int chamber = 0;
        // Each chamber gets a different last TenCavern argument (0, 0.9, 1.8, ...), so otherwise
        // similar chambers are not carved identically.
        foreach (var c in chambers) TenCavern(new Tile(c.x, c.y), c.rx, c.ry, Ground.Floor, chamber++ * 0.9);
        if (!icemine)
        {
            TenTrail(Ground.Floor, 0, new Tile(4, 15), new Tile(8, 14), new Tile(8, 10), new Tile(12, 7), new Tile(18, 6), new Tile(21, 9), new Tile(24, 10));
            TenTrail(Ground.Floor, 0, new Tile(24, 10), new Tile(29, 11), new Tile(31, 14), new Tile(35, 15), new Tile(33, 20), new Tile(29, 24), new Tile(24, 24), new Tile(19, 25));
            TenTrail(Ground.Floor, 0, new Tile(19, 25), new Tile(14, 22), new Tile(12, 18), new Tile(8, 17), new Tile(6, 15));
            TenTrail(Ground.Floor, 0, new Tile(12, 18), new Tile(18, 16), new Tile(21, 13), new Tile(24, 10));
            TenTrail(Ground.Floor, 0, new Tile(12, 22), new Tile(8, 24), new Tile(5, 24));
            TenTrail(Ground.Floor, 0, new Tile(28, 9), new Tile(31, 6), new Tile(35, 7));
        }
        else
        {
            // The chambers are joined into one continuous, non-linear mine route.
            TenTrail(Ground.Floor, 0, new Tile(4, 15), new Tile(9, 15), new Tile(12, 12), new Tile(16, 13), new Tile(18, 15));
            TenTrail(Ground.Floor, 0, new Tile(18, 4), new Tile(16, 8), new Tile(20, 11), new Tile(18, 15), new Tile(21, 19), new Tile(18, 23), new Tile(20, 27));
            TenTrail(Ground.Floor, 0, new Tile(12, 6), new Tile(15, 7), new Tile(16, 8));
            TenTrail(Ground.Floor, 0, new Tile(29, 10), new Tile(24, 10), new Tile(20, 11));
            TenTrail(Ground.Floor, 0, new Tile(10, 24), new Tile(14, 24), new Tile(18, 23));
            TenTrail(Ground.Floor, 0, new Tile(18, 23), new Tile(23, 26), new Tile(29, 25), new Tile(33, 22), new Tile(32, 18), new Tile(29, 16), new Tile(26, 17), new Tile(21, 19));
            TenTrail(Ground.Floor, 0, new Tile(10, 24), new Tile(7, 21), new Tile(7, 19));
            // These squares are written after the trails, so they end up as stone wall even where
            // a trail passed.
            Tiles[28, 8] = Tiles[28, 9] = Tiles[33, 12] = Ground.StoneWall;
        }
        Tiles[4, 15] = Ground.Up;
        // Only the ore mine gets a Down square. The Yttril mine has just the Up square at (4,15).
        if (!icemine) Tiles[35, 15] = Ground.Down;
        Rooms.Add(new DungeonRoom(icemine ? "The Bluefire Fault" : "Briarclan extraction galleries", 2, 2, 36, 27, 0));
        // Reachability is measured from the Up square, which both branches carve.
        var reachable = TenReach(new Tile(4, 15));
        Tile[] spaces = icemine ? new Tile[] { new Tile(12, 6), new Tile(27, 8), new Tile(33, 10), new Tile(29, 14), new Tile(30, 25), new Tile(10, 24), new Tile(20, 18) }
            : new Tile[] { new Tile(12, 7), new Tile(24, 7), new Tile(25, 12), new Tile(32, 18), new Tile(29, 22), new Tile(20, 25), new Tile(7, 24) };
        int i = 0;
        // Creatures take the spawn squares in turn, so an eighth creature wraps back to the first
        // square. An unreachable square is swapped for the nearest free reachable one.
        foreach (var actor in Mobs.Where(m => m.SpawnRegion == Depth))
        {
            var p = spaces[i++ % spaces.Length];
            TenRelocate(actor, reachable.Contains(p) ? p : TenNearest(reachable, p));
        }
        // Fixed ore seams.
        foreach (var p in icemine ? new[] { new Tile(13, 5), new Tile(31, 6), new Tile(35, 12), new Tile(31, 26) } : new[] { new Tile(12, 5), new Tile(26, 8), new Tile(34, 20), new Tile(20, 27) })
        {
            // The seam square is forced to floor before the prop goes on it, since some seam
            // squares lie just outside the carved chambers.
            Tiles[p.X, p.Y] = Ground.Floor;
            TenProp(p, icemine ? 915 : 914, icemine ? "Sparking Yttril seam" : "Black ore vein", 1, 1, false);
        }
        foreach (var p in icemine ? new[] { new Tile(11, 7), new Tile(28, 14), new Tile(12, 25) } : new[] { new Tile(8, 12), new Tile(18, 7), new Tile(28, 21) })
            TenProp(p, 407, "Miners' provisions and water barrels", 1, 1, false);
        // Story sites whose Id starts with "mine-warning-" each get a floor square and a marker
        // prop carrying the site's own name.
        foreach (var site in StorySites.Where(s => s.Id.StartsWith("mine-warning-")))
        {
            Tiles[site.Position.X, site.Position.Y] = Ground.Floor;
            TenProp(site.Position, 916, site.Name, 1, 1, false);
        }
        TenPreserveDrops();
    }

    /// <summary>
    /// Moves ground loot off squares that are no longer dry. The replacement keeps the same list
    /// index, so ordering is preserved.
    /// </summary>
    private void TenPreserveDrops()
    {
        // Region 0 measures from the west shore at (40,65), and every other depth from the mine's
        // Up square at (4,15).
        var sea = TenReach(Depth == 0 ? new Tile(40, 65) : new Tile(4, 15));
        for (int i = 0; i < Loot.Count; i++)
        {
            // On region 0, only drops inside the reshaped rectangles move. In a mine, every drop
            // on ground that is not dry moves.
            if (TenDry(Loot[i].Position) || Depth == 0 && !TenChangedIsland(Loot[i].Position)) continue;
            var corpse = Loot[i];
            // A drop inside the keep rectangle is searched from the keep courtyard at (134,15), so
            // it lands on the keep's own ground rather than on the main shore.
            var zone = Depth == 0 && corpse.Position.X is >= 123 and <= 145 && corpse.Position.Y <= 24 ? TenReach(new Tile(134, 15)) : sea;
            var at = TenNearest(zone, corpse.Position);
            // A new GroundLoot is built with the new Position and every other listed field carried
            // over. The next line fills its Items entry by entry.
            var moved = new GroundLoot { Id = corpse.Id, Position = at, Label = corpse.Label, CorpseKind = corpse.CorpseKind, Coins = corpse.Coins, Origin = corpse.Origin, ExpiresUtc = corpse.ExpiresUtc, ItemClaims = corpse.ItemClaims, ClaimsUntil = corpse.ClaimsUntil, PartyCoinsShared = corpse.PartyCoinsShared };
            foreach (var item in corpse.Items) moved.Items[item.Key] = item.Value;
            Loot[i] = moved;
        }
    }

    /// <summary>
    /// Each placement is only a desired square. The real home is the nearest square reachable from
    /// GreywindEntry that passes the spacing rules, and the placement is dropped if that square is
    /// more than 5 away.
    /// </summary>
    private void PopulateTenthMarch()
    {
        // Extra creature camps on reachable open ground, kept away from exits,
        // residents and other spawn homes.
        var placements = new (int x, int y, string kind, int level)[]
        {
            (19, 38, "wolf", 5), (19, 82, "boar", 5), (30, 45, "wolf", 5), (34, 91, "bear", 6),
            (35, 57, "bandit", 6), (45, 22, "wolf", 6), (51, 56, "bandit", 7), (48, 105, "bear", 7),
            (75, 25, "wolf", 7), (79, 54, "boar", 7), (78, 75, "wolf", 8), (84, 111, "bear", 8),
            (93, 75, "orc", 9), (94, 52, "orc", 9), (104, 17, "bandit", 9), (111, 48, "hobgoblin", 10),
            (112, 104, "hobgoblin", 10), (120, 38, "cultist", 11), (111, 83, "orc", 10),
            (135, 35, "orc", 12), (142, 107, "hobgoblin", 12), (159, 99, "orc", 12),
            (173, 109, "cultist", 13), (175, 39, "hobgoblin", 13), (178, 69, "cultist", 14),
            (151, 25, "orc", 12),
        };
        var greywind = TenReach(GreywindEntry);
        foreach (var (x, y, kind, level) in placements)
        {
            var desired = new Tile(x, y);
            // The rules are: open, outside town, not on a path, at least 12 from every exit and at
            // least 7 from every resident and every mob's spawn home. Ties break on Y and then X.
            // The cast to Tile? lets FirstOrDefault yield null when nothing qualifies.
            Tile? home = greywind.Where(t => Open(t) && !InTown(t) && At(t) != Ground.Path && Exits.Keys.All(e => CampaignWorld.Distance(e, t) >= 12)
                && Residents.All(n => CampaignWorld.Distance(n.Position, t) >= 7) && Mobs.All(m => CampaignWorld.Distance(m.SpawnHome, t) >= 7))
                .OrderBy(t => CampaignWorld.Distance(t, desired)).ThenBy(t => t.Y).ThenBy(t => t.X).Cast<Tile?>().FirstOrDefault();
            // For example, a desired (19,38) whose best square is (20,38) is accepted at distance
            // 1, while a best square 6 away skips the placement.
            if (home is null || CampaignWorld.Distance(home.Value, desired) > 5) continue;
            // Using x * 0.1 as the last argument varies the clearing's shape from one placement to
            // the next.
            TenCavern(home.Value, 2.8, 2.1, Ground.Grass, x * 0.1);
            TenSpawn(kind, home.Value, level);
            // Humanoid kinds get a camp, a shelter prop 1 west and 2 north of home, and a possible
            // second spawn 4 east and 1 south. That second spawn is a skeleton for cultists and an
            // archer otherwise. Other kinds get only a scrub prop.
            if (kind is "orc" or "hobgoblin" or "cultist" or "bandit")
            {
                Camps.Add(home.Value);
                TenProp(new Tile(home.Value.X - 1, home.Value.Y - 2), 602, "Greywind expedition shelter", 2, 1, false);
                var second = new Tile(home.Value.X + 4, home.Value.Y + 1);
                // The second spawn needs its own valid square, at least 4 from every mob's current
                // home, otherwise it is skipped.
                if (greywind.Contains(second) && Open(second) && !InTown(second) && Mobs.All(m => CampaignWorld.Distance(m.Home, second) >= 4) && At(second) != Ground.Path)
                    TenSpawn(kind == "cultist" ? "skeleton" : "archer", second, level);
            }
            else TenProp(new Tile(home.Value.X + 2, home.Value.Y - 1), 305, "Wind-bent heath scrub", 1, 1, false);
        }
    }
    /// <summary>
    /// Residents is updated in place, so a story resident moved earlier in the loop counts at its
    /// new square for the ones after it.
    /// </summary>
    private void SeparateTenthStoryResidents()
    {
        // A story resident standing within three squares of another resident
        // moves to the nearest free square that keeps that distance.
        for (int i = 0; i < Residents.Count; i++)
        {
            var npc = Residents[i];
            // Only story residents that are closer than 3 to some other resident are moved.
            if (npc.Role != "story" || !Residents.Where((_, j) => j != i).Any(n => CampaignWorld.Distance(n.Position, npc.Position) < 3)) continue;
            // In Greywind, the resident named "Astronomer Cael" is searched around (142,75)
            // instead of around their current square.
            var near = Depth == GreywindRegion && npc.Name == "Astronomer Cael" ? new Tile(142, 75) : npc.Position;
            // Scans an 11x11 block (offsets -5..5) around the anchor. OrderBy is stable, so among
            // equally near squares, smaller dx and then smaller dy win. For example, from
            // (142,75), (141,75) beats (143,75).
            var to = Enumerable.Range(-5, 11).SelectMany(dx => Enumerable.Range(-5, 11).Select(dy => new Tile(near.X + dx, near.Y + dy)))
                .Where(t => TenDry(t) && Open(t) && !Exits.ContainsKey(t) && !Interiors.Any(h => h.Contains(t)) && !Props.Any(p => p.Contains(t)) && !DoorApproach(t)
                    && Residents.Where((_, j) => j != i).All(n => CampaignWorld.Distance(n.Position, t) >= 3))
                .OrderBy(t => CampaignWorld.Distance(t, near)).Cast<Tile?>().FirstOrDefault();
            // If no square in the block qualifies, the resident stays where they are.
            if (to is not null) Residents[i] = npc with { Position = to.Value };
        }
    }
    public Tile TenthArrival(Tile old)
    {
        // In either mine, a dry square is kept as is. Otherwise the arrival goes to the nearest
        // free square reachable from the Up square, and TenNearest throws if none exists.
        if (Depth is OreMine or YttrilMine)
            return TenDry(old) ? old : TenNearest(TenReach(new Tile(4, 15)), old);
        // On the reshaped island an arrival keeps its square if it is still
        // open and reachable, else it moves to the nearest such square.
        if (Depth != 0 || !TenChangedIsland(old) || At(old) == Ground.Grass) return old;
        // Arrivals inside the keep rectangle are searched from the keep courtyard at (134,15), and
        // all others from the west shore at (40,65).
        var gate = old.X is >= 123 and <= 145 && old.Y <= 24 ? new Tile(134, 15) : new Tile(40, 65);
        var reachable = TenReach(gate);
        return Open(old) && reachable.Contains(old) ? old : TenNearest(reachable, old);
    }
    /// <summary>
    /// These are the four reshaped rectangles: south-west, north-west, the keep, and the east shore
    /// from x = 139 and y = 42. For example, (150,50) matches the last test.
    /// </summary>
    private static bool TenChangedIsland(Tile at) => (at.X <= 40 && at.Y >= 64) || (at.X <= 35 && at.Y <= 28)
        || (at.X >= 123 && at.X <= 145 && at.Y <= 24) || at.X >= 139 && at.Y >= 42;
    /// <summary>
    /// Moves an actor whose stored home or current position is no longer open
    /// ground onto valid ground after the island or mine layout changed.
    /// </summary>
    internal void RepairTenthActor(Creature actor, bool originHome, bool currentlyHere)
    {
        // Only region 0 and the two mines have been reshaped, so all other regions return
        // unchanged.
        if (Depth is not (0 or OreMine or YttrilMine)) return;
        bool Invalid(Tile t) => !Open(t);
        Tile Replace(Tile old) => TenthArrival(old);
        // The spawn home is replaced only when its own square is not open and its footprint also
        // has a closed square. Replace goes through TenthArrival, which can still return the old
        // square, for example for grass or squares outside the changed rectangles.
        if (originHome && Invalid(actor.SpawnHome) && actor.Footprint(actor.SpawnHome).Any(Invalid))
        {
            var at = Replace(actor.SpawnHome);
            // The current home follows the spawn home only when the creature is in this region and
            // was still at its spawn home.
            if (currentlyHere && actor.Home == actor.SpawnHome) actor.Home = at;
            actor.SpawnHome = at;
        }
        // A creature elsewhere, or one on an open square, keeps its position.
        if (!currentlyHere || !Invalid(actor.Position)) return;
        if (actor.Footprint().Any(Invalid))
        {
            var at = Replace(actor.Position);
            // Telegraph is moved together with the position so it does not stay on the old square.
            actor.Position = actor.Telegraph = at;
            // Home is moved to the new square too, but only if it is also blocked, so a valid home
            // elsewhere is preserved.
            if (Invalid(actor.Home) && actor.Footprint(actor.Home).Any(Invalid)) actor.Home = at;
        }
    }
}
