/*
 * Builds the Mireveil marsh region, its two deeper layouts (the abbey at depth 16 and a separate
 * builder at depth 17), optional named-boss lairs for depths 1, 2, 5 and 6, and a pass that raises
 * boss and miniboss health. BuildMireveil works in layers on the shared Tiles, Rooms, Props, Mobs,
 * Exits and Residents collections. It paints noise terrain, then lays road chains, then the town,
 * exits, creature lairs with their trails, props and finally dressing. Later layers check earlier
 * ones for occupancy, so the order of these steps matters. RefreshMinibossDurability only ever
 * raises MaxHealth and keeps each creature's current health fraction.
 */
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    #region The Drowned Oath: Mireveil

    private void AddMireveilGate()
    {
        // The two roads lead into the gate tile; the clearing is painted before the Portal tile is
        // set so that its ground does not replace the portal. Mobs within 5 of the gate are
        // removed so the arrival area starts empty.
        Road(new Tile(95, 73), new Tile(91, 76), 0);
        Road(new Tile(91, 76), MireveilGate, 0);
        Clearing("The amber fen gate", MireveilGate.X, MireveilGate.Y, 2, Ground.ForestPath);
        Tiles[MireveilGate.X, MireveilGate.Y] = Ground.Portal;
        Exits[MireveilGate] = new RegionExit(15, MireveilEntry);
        Mobs.RemoveAll(m => CampaignWorld.Distance(m.Position, MireveilGate) < 5);
    }

    private void BuildMireveil()
    {
        // Depths 16 and 17 are the targets of the stair exits added further down, so this builder
        // hands them to their own layouts instead of the marsh.
        if (Depth == 16) { BuildBellwaterAbbey(); return; }
        if (Depth == 17) { BuildVerdantMaw(); return; }
        for (var x = 0; x < Width; x++)
        for (var y = 0; y < Height; y++)
        {
            // wave lies roughly in [-1.75, 1.75]. riverCenter swings between about 35 and 71. For
            // example, at x = 0 it is 53 + 0 + 3 = 56, so rows 54 to 58 in that column fall within
            // 3 and become river.
            double wave = Math.Sin(x * .091 + Math.Sin(y * .047) * 1.9) + Math.Cos(y * .116 - x * .019) * .75;
            double riverCenter = 53 + Math.Sin(x * .055) * 15 + Math.Cos(x * .12) * 3.0;
            bool border = x < 2 || y < 2 || x >= Width - 2 || y >= Height - 2;

            // River and deep-wave tiles become Wall, which makes them impassable. The roads below
            // are what cut crossings through them.
            bool river = Math.Abs(y - riverCenter) < 3 || wave < -.85;
            // The ground is picked from the wave value. Below -0.55 gives foul water, and above
            // 0.85 gives grass on about five of every seven cells chosen by the (x*17 + y*29) % 7
            // pattern. Everything else becomes tall growth.
            Tiles[x, y] = border || river ? Ground.Wall :
                wave < -.55 ? Ground.FoulWater : wave > .85 && (x * 17 + y * 29) % 7 < 5 ? Ground.Grass : Ground.Tall;
        }
        Rooms.Add(new DungeonRoom("The Lantern Shoals · levels 8–9", 2, 34, 43, 49, 0));
        Rooms.Add(new DungeonRoom("Reedguard March · levels 10–12", 45, 12, 50, 55, 0));
        Rooms.Add(new DungeonRoom("The Drowned Parish · levels 12–14", 95, 6, 45, 55, 0));
        Rooms.Add(new DungeonRoom("The Hungering Root · levels 15–16", 120, 59, 52, 49, 0));

        // Roads cross intentionally; this is marsh, not a grid.
        Tile[] main = [MireveilEntry, new(22, 57), new(34, 63), new(39, 77), Lanternwake, new(77, 77), new(87, 67), new(91, 51), new(98, 42), BellwaterGate];
        // Each chain is drawn as consecutive segments of radius 1. The chains share waypoints such
        // as (34,63), (91,51), Lanternwake, BellwaterGate and VerdantGate, so together they form
        // one connected network.
        for (var i = 1; i < main.Length; i++) Road(main[i - 1], main[i], 1);
        Tile[] verdant = [new(91, 51), new(111, 56), new(125, 62), new(131, 76), VerdantGate];
        for (var i = 1; i < verdant.Length; i++) Road(verdant[i - 1], verdant[i], 1);
        Tile[] underground = [new(34, 63), new(38, 43), new(54, 28), new(77, 23), new(92, 28), BellwaterGate];
        for (var i = 1; i < underground.Length; i++) Road(underground[i - 1], underground[i], 1);
        Tile[] hungry = [Lanternwake, new(77, 96), new(104, 94), new(127, 88), VerdantGate];
        for (var i = 1; i < hungry.Length; i++) Road(hungry[i - 1], hungry[i], 1);

        Clearing("The wayfarer's landing", MireveilEntry.X, MireveilEntry.Y, 3, Ground.Path);
        FrontierTown(Lanternwake, "Lanternwake", false);

        // Inside the town footprint, grass from the noise pass is turned into path.
        foreach (var p in townTiles) if (At(p) == Ground.Grass) Tiles[p.X, p.Y] = Ground.Path;
        // The fountain prop is matched by both art id and name. If it is found, its old tile is
        // reset to Path and the new tile at (53,78) is marked Furniture, so the prop blocks
        // movement where it now stands. If it is not found, nothing is moved.
        var fountain = Props.FindIndex(p => p.Art == 100 && p.Name == "Lanternwake fountain");
        if (fountain >= 0)
        {
            var old = Props[fountain]; Tiles[old.Position.X, old.Position.Y] = Ground.Path;
            Props[fountain] = old with { Position = new(53, 78), Surface = Ground.Path };
            Tiles[53, 78] = Ground.Furniture;
        }
        Residents.Add(new("Lanternwake Healer", Service.Healer, new(53, 80), "healer", false));
        Residents.Add(new("Sela, the fen guide", Service.Citizen, new(10, 55), "healer", false) { Role = "mirewarning" });
        Residents.Add(new("Nessa the lamplighter", Service.Citizen, new(55, 77), "healer", false) { Role = "wanderer" });
        Residents.Add(new("Bramble, the boatman", Service.Citizen, new(51, 80), "merchant", false) { Role = "wanderer" });

        // Region 0 is the way back to the surface and gets a Portal tile. Regions 16 and 17 get
        // stair tiles, and each exit's label is chosen from its region number.
        foreach (var (from, exit) in new (Tile, RegionExit)[] { (MireveilEntry, new(0, MireveilGate)), (BellwaterGate, new(16, Up)), (VerdantGate, new(17, Up)) })
        {
            Exits[from] = exit;
            Clearing(exit.Region == 16 ? "The drowned abbey steps" : exit.Region == 17 ? "Root-throat descent" : "The wayfarer's landing", from.X, from.Y, 2, Ground.Path);
            Tiles[from.X, from.Y] = exit.Region == 0 ? Ground.Portal : Ground.Up;
        }

        (Tile position, string kind, int level, string lair)[] habitats =
        [
            (new(22, 49), "bogtoad", 8, "Lanternback shallows"), (new(29, 67), "bogtoad", 9, "Mosslight hollow"),
            (new(35, 32), "bogtoad", 9, "The leaning reeds"), (new(47, 34), "fenstalker", 10, "Crocodile crossing"),
            (new(65, 19), "rotguard", 11, "Old parish watch"), (new(78, 32), "fenstalker", 11, "Sunken ferry"),
            (new(86, 43), "rotguard", 12, "Broken watchtower"), (new(94, 18), "mirewitch", 13, "The widow's garden"),
            (new(119, 29), "rotguard", 14, "Abandoned bellwalk"), (new(112, 48), "mirewitch", 14, "Drowned pilgrimage"),
            (new(88, 89), "fenstalker", 12, "The blackwater bend"), (new(112, 101), "fenstalker", 14, "Mossjaw hollow"),
            (new(125, 71), "rotguard", 15, "The rootward sentry"), (new(141, 63), "mirewitch", 16, "Lanterns of the lost"),
            (new(150, 93), "rotguard", 16, "The root-scarred bank"), (new(163, 82), "fenstalker", 16, "Oruun's feeding pool")
        ];
        // For each habitat, every interior tile is scanned to find the Path tile outside town
        // nearest the lair. A trail is run from there to the lair, and then the grass clearing,
        // the creature and, for rotguards and mirewitches, a remains prop offset by (+2,+1) are
        // placed. First() throws if no Path tile exists outside town.
        for (var h = 0; h < habitats.Length; h++)
        {
            var habitat = habitats[h];
            var near = Enumerable.Range(2, Width - 4)
                .SelectMany(x => Enumerable.Range(2, Height - 4).Select(y => new Tile(x, y)))
                .Where(t => At(t) == Ground.Path && !InTown(t))
                .OrderBy(t => CampaignWorld.Distance(t, habitat.position)).First();
            FenTrail(near, habitat.position, 0);
            Clearing(habitat.lair, habitat.position.X, habitat.position.Y, 2, Ground.Grass);
            Spawn(habitat.kind, habitat.position.X, habitat.position.Y, habitat.level);
            if (habitat.kind == "rotguard" || habitat.kind == "mirewitch")
                Props.Add(new(new(habitat.position.X + 2, habitat.position.Y + 1), 307, "A traveller who left the lantern road", Ground.Grass, 1, 1));
        }

        var jetty = new Tile(130, 24);
        FenTrail(BellwaterGate, new(130, 28), 0);
        Clearing("The oath-stone of the drowned", jetty.X, jetty.Y, 4, Ground.Grass);
        AddMireProp(jetty, 702, "The drowned oath-stone", 2, 2, solid: true);
        AddMireProp(new(71, 79), 703, "Lanternwake ferry skiff", 2, 1, solid: true);
        // Candidate spots sit on a 9-by-11 grid, with x shifted by y % 4 to break up rows; for
        // example, y = 10 gives a shift of 2, so x = 12 yields (14,10). A spot is skipped if it is
        // in town, within 4 of an exit or within 3 of a mob's home.
        for (var x = 12; x < Width - 8; x += 9)
        for (var y = 10; y < Height - 8; y += 11)
        {
            var p = new Tile(x + y % 4, y);
            if (InTown(p) || Exits.Keys.Any(e => CampaignWorld.Distance(e, p) < 4) ||
                Mobs.Any(m => CampaignWorld.Distance(m.Home, p) < 3)) continue;
            // Grass or foul water gets passable reeds. A willow needs all four tiles of its 2x2
            // footprint to be Tree.
            Ground under = At(p);
            if (under == Ground.Grass || under == Ground.FoulWater) AddMireProp(p, 700, "Silvery fen reeds", 1, 1, false);
            else if (At(p) == Ground.Tree && At(new(p.X + 1, p.Y)) == Ground.Tree &&
                     At(new(p.X, p.Y + 1)) == Ground.Tree && At(new(p.X + 1, p.Y + 1)) == Ground.Tree)
                AddMireProp(p, 701, "Ancient willow roots", 2, 2, solid: true);
        }
        // Lanterns go only on fixed waypoints that are still Path and not occupied by a mob.
        foreach (var p in new Tile[] { new(18, 58), new(33, 61), new(40, 76), new(76, 78), new(88, 66), new(99, 43), new(125, 64), new(149, 79) })
            if (At(p) == Ground.Path && !Mobs.Any(m => m.Occupies(p))) Prop(p, 9, "A lantern above the blackwater");
        PopulateFenDetails();
        DressSettlements();
        // Every exit tile is stamped again last, undoing any earlier step that painted over it.
        foreach (var (at, exit) in Exits) Tiles[at.X, at.Y] = exit.Region == 0 ? Ground.Portal : Ground.Up;
    }

    /// <summary>
    /// Road is given a radius of at least 1. The centre line is then walked in max(|dx|,|dy|) steps
    /// with integer interpolation and overwritten with ForestPath, except inside town. From (0,0)
    /// to (4,2), the steps are (1,0), (2,1), (3,1) and (4,2); the start tile is never rewritten,
    /// and equal endpoints give zero steps.
    /// </summary>
    private void FenTrail(Tile from, Tile to, int radius)
    {
        Road(from, to, Math.Max(1, radius));
        for (int n = Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y)), i = 1; i <= n; i++)
        { var t = new Tile(from.X + (to.X - from.X) * i / n, from.Y + (to.Y - from.Y) * i / n); if (!InTown(t)) Tiles[t.X, t.Y] = Ground.ForestPath; }
    }

    /// <summary>
    /// The footprint spreads right and down from p. If any tile of it is outside the map, on an
    /// exit, under a resident or occupied by a mob, the whole prop is dropped.
    /// </summary>
    private void AddMireProp(Tile p, int art, string name, int width, int height, bool solid)
    {
        if (Enumerable.Range(0, width).SelectMany(x => Enumerable.Range(0, height).Select(y => new Tile(p.X + x, p.Y + y)))
            .Any(t => !Inside(t) || Exits.ContainsKey(t) || Residents.Any(n => n.Position == t) || Mobs.Any(m => m.Occupies(t)))) return;
        // The surface is recorded from the ground at p before a solid prop turns its footprint
        // into Furniture.
        Props.Add(new(p, art, name, At(p), width, height));
        if (solid) for (var x = 0; x < width; x++) for (var y = 0; y < height; y++) Tiles[p.X + x, p.Y + y] = Ground.Furniture;
    }

    private void FenEllipse(string name, Tile c, int rx, int ry, Ground surface, int style = 4)
    {
        // The room records the ellipse's bounding box; rx = 4 and ry = 2 give 9 by 5 tiles. The
        // fill test lets the edge wobble by up to 7% through the sine term.
        Rooms.Add(new(name, c.X - rx, c.Y - ry, rx * 2 + 1, ry * 2 + 1, style));
        for (int x = c.X - rx; x <= c.X + rx; x++)
        for (int y = c.Y - ry; y <= c.Y + ry; y++)
            if (Inside(new(x, y)) && Math.Pow((double)(x - c.X) / rx, 2) + Math.Pow((double)(y - c.Y) / ry, 2) < 1 + .07 * Math.Sin(x * .8 + y))
                Tiles[x, y] = surface;
    }

    private void FenPassage(Tile a, Tile b, int radius = 1)
    {
        // After the road is drawn, every Path tile on the whole map interior becomes Floor, not
        // only the tiles of this passage.
        Road(a, b, Math.Max(1, radius));
        for (int x = 1; x < Width - 1; x++)
        for (int y = 1; y < Height - 1; y++)
            if (Tiles[x, y] == Ground.Path) Tiles[x, y] = Ground.Floor;
    }
    private void BuildBellwaterAbbey()
    {
        // The abbey starts as solid wall, and rooms are carved out of it.
        for (int x = 0; x < Width; x++) for (int y = 0; y < Height; y++) Tiles[x, y] = Ground.Wall;
        CarveRoom("Pilgrim's landing", 2, 12, 12, 8, 6);
        CarveRoom("The sunken nave", 23, 6, 12, 40, 7);
        CarveRoom("The drowned transept", 12, 23, 46, 11, 7);
        CarveRoom("Chapel of empty names", 5, 36, 14, 12, 6);
        CarveRoom("The scriptorium", 43, 5, 18, 11, 6);
        CarveRoom("The last bell chamber", 42, 36, 20, 13, 7);
        for (int x = 8; x < 44; x++) for (int y = 24; y < 34; y++)
            if (y < 27 || y > 30) Tiles[y, x] = Ground.FoulWater;
        // The passages link the stair to the nave and the nave to the side rooms. Radius 0 still
        // becomes 1 inside FenPassage.
        FenPassage(Up, new(29, 16));
        FenPassage(new(29, 11), new(52, 11));
        FenPassage(new(29, 41), new(12, 41));
        FenPassage(new(29, 41), new(52, 41));
        FenPassage(new(16, 28), new(16, 16), 0);
        FenPassage(new(16, 16), new(29, 16), 0);
        // Each door lies on one of the straight passages above: (20,16) on the 16–29 run of row
        // 16, (39,11) on row 11 and (38,41) on row 41.
        foreach (var door in new Tile[] { new(20, 16), new(39, 11), new(38, 41) }) SealAbbeyDoor(door);
        foreach (var (p, kind, level) in new (Tile, string, int)[]
        {
            (new(16, 16), "rotguard", 12), (new(29, 9), "mirewitch", 13), (new(53, 10), "rotguard", 13),
            (new(18, 29), "rotguard", 12), (new(11, 41), "mirewitch", 14), (new(29, 39), "rotguard", 13),
            (new(52, 42), "mirewitch", 14), (new(31, 28), "rotguard", 14)
        }) Spawn(kind, p.X, p.Y, level);
        // A 4x4 floor block from (43,27) to (46,30) is carved around the cantor's tile at (44,28).
        Spawn("bellwraith", 44, 28, 16, "Mother Veyra, the Drowned Cantor", false);
        for (int x = 43; x <= 46; x++) for (int y = 27; y <= 30; y++) Tiles[x, y] = Ground.Floor;
        // The stair leads back to region 15 at BellwaterGate, which pairs with Mireveil's exit to
        // region 16 at that gate.
        Exits[Up] = new(15, BellwaterGate); Tiles[Up.X, Up.Y] = Ground.Up;
        AddMireProp(new(54, 25), 707, "The bell that rang beneath the flood", 2, 2, true);
        foreach (var remains in new Tile[] { new(25, 19), new(33, 35), new(10, 45), new(57, 45) })
            Props.Add(new(remains, 307, "Drowned pilgrim remains", At(remains), 1, 1));
        FenCache(new(56, 12), "The cantor's sealed reliquary", 13);
        FenCache(new(11, 45), "A pilgrim's waterproof satchel", 11);
    }
    #endregion

    private void AddMidTierLairs()
    {
        // Only depths 5, 6, 2 and 1 have a lair. Any other depth gets an empty kind string and
        // returns on the next line.
        var lair = Depth switch
        {
            5 => ("brinewidow", "Sereva, the Brine Widow", 7, new Tile(10, 35)),
            6 => ("rootboar", "Old Bracken, Root-Tusk Patriarch", 10, new Tile(31, 5)),
            2 => ("ironwarden", "Gaoler Kharzug", 6, new Tile(48, 35)),
            1 => ("drownedcaptain", "Captain Nhal, the Unreturned", 4, new Tile(7, 29)),
            _ => ("", "", 0, default(Tile))
        };
        if (lair.Item1.Length == 0) return;
        // A four-direction breadth-first flood from the up stair collects every tile reachable
        // over open ground or closed doors, skipping wall, foul water and tombstones. The lair's
        // door is chosen from this reachable set.
        var mouth = new HashSet<Tile> { Up };
        var queue = new Queue<Tile>(); queue.Enqueue(Up);
        while (queue.TryDequeue(out var q))
            foreach (var d in new Tile[] { new(0, 1), new(1, 0), new(0, -1), new(-1, 0) })
            {
                var n = new Tile(q.X + d.X, q.Y + d.Y);
                if (Inside(n) && (Open(n) || At(n) == Ground.DoorClosed) &&
                    At(n) is not (Ground.Wall or Ground.FoulWater or Ground.Tombstone) && mouth.Add(n)) queue.Enqueue(n);
            }
        var home = lair.Item4;
        // The door is the reachable Floor tile nearest the lair that is not an exit and is at
        // least 2 from any story site. First() throws if no such tile exists.
        var door = mouth.Where(t => At(t) == Ground.Floor && !Exits.ContainsKey(t) &&
            !StorySites.Any(s => CampaignWorld.Distance(s.Position, t) < 2)).OrderBy(t => CampaignWorld.Distance(t, home)).First();
        int span = CampaignWorld.Distance(home, door);
        // Walls are cut on a line two tiles wide (x and x+1) from door to lair. Math.Max(1, span)
        // avoids division by zero when the door is the lair tile.
        for (int i = 0; i <= span; i++)
        {
            int x = door.X + (home.X - door.X) * i / Math.Max(1, span), y = door.Y + (home.Y - door.Y) * i / Math.Max(1, span);
            foreach (var t in new Tile[] { new(x, y), new(x + 1, y) })
                if (Inside(t) && At(t) == Ground.Wall) Tiles[t.X, t.Y] = Ground.Floor;
        }
        // At depths 1 and 2, the whole 5x5 square around the lair is opened. At other depths, only
        // offsets with dx² + dy² ≤ 5 are opened, which is 21 tiles with the four corners left as
        // wall.
        for (int dx = -2; dx <= 2; dx++) for (int dy = -2; dy <= 2; dy++)
        {
            bool gatehouse = Inside(new(home.X + dx, home.Y + dy)) && (Depth is 1 or 2 || dx * dx + dy * dy <= 5);
            if (gatehouse && At(new(home.X + dx, home.Y + dy)) == Ground.Wall) Tiles[home.X + dx, home.Y + dy] = Ground.Floor;
        }
        // Mobs homed within 4 of the lair are removed before the named boss is spawned there.
        Mobs.RemoveAll(m => CampaignWorld.Distance(m.Home, home) < 4);
        Spawn(lair.Item1, home.X, home.Y, lair.Item3, lair.Item2, true);
        Rooms.Add(new($"{lair.Item2} · optional lair", home.X - 2, home.Y - 2, 5, 5, FloorStyle(home)));
        Props.Add(new(door, 307, $"Old remains: {lair.Item2}'s lair · level {lair.Item3}", Ground.Floor, 1, 1));
    }

    /// <summary>Raises the health of this region's saved dragons, bosses and
    /// minibosses while preserving their current health fraction; safe to repeat.</summary>
    public void RefreshMinibossDurability(IEnumerable<Creature>? population = null)
    {
        // The population is copied to an array, so the loops run over a snapshot; null means this
        // region's Mobs.
        Creature[] pop = (population ?? Mobs).ToArray();
        const int dragonHealth = 6200, minHealth = 600;
        foreach (var body in pop.Where(m => m.SpawnRegion == Depth && m.Kind == "dragon"))
        {
            // For dragons, MaxHealth rises to at least 6200 and health is scaled by the same
            // ratio, rounded up, clamped to 1..MaxHealth, with dead creatures staying at 0. For
            // example, 1000 of 4000 becomes 1550 of 6200. Because MaxHealth never drops, a repeat
            // run gives a ratio of 1.
            int old = Math.Max(1, body.MaxHealth); body.MaxHealth = Math.Max(old, dragonHealth);
            body.Health = body.Health <= 0 ? 0 : Math.Clamp((int)Math.Ceiling(body.Health * (double)body.MaxHealth / old), 1, body.MaxHealth);
        }
        foreach (var body in pop.Where(m => m.SpawnRegion == Depth && BossChronicle.Tier(m) == EncounterTier.Major))
        {
            // Major bosses are raised to at least 600 + 120 × level, so a level 10 boss gets 1800.
            int old = Math.Max(1, body.MaxHealth); body.MaxHealth = Math.Max(old, minHealth + body.Level * 120);
            body.Health = body.Health <= 0 ? 0 : Math.Clamp((int)Math.Ceiling(body.Health * (double)body.MaxHealth / old), 1, body.MaxHealth);
        }
        // Only ordinary foes of the same region and a nearby level band set
        // the health and defence ceiling for minibosses.
        Creature[] minorBand = pop.Where(m => m.SpawnRegion == Depth && BossChronicle.Tier(m) == EncounterTier.Ordinary
            && !m.Boss && !m.NamedBoss && !m.MidTierNamed && !m.IgnarethSummoned && !m.NocturneSummoned).ToArray();
        foreach (var mob in pop.Where(m => m.SpawnRegion == Depth && BossChronicle.Tier(m) == EncounterTier.Mini))
        {
            // The band is ordinary foes within 2 levels. If none exist, those at the nearest level
            // gap are used instead, and if there are no ordinary foes at all the band stays empty.
            var band = minorBand.Where(m => Math.Abs(m.Level - mob.Level) <= 2).ToArray();
            if (band.Length == 0 && minorBand.Length > 0)
            {
                int nearest = minorBand.Min(m => Math.Abs(m.Level - mob.Level));
                band = minorBand.Where(m => Math.Abs(m.Level - mob.Level) == nearest).ToArray();
            }
            int old = Math.Max(1, mob.MaxHealth);
            // The target is four times the band's highest health, and checked() throws on
            // overflow. It is floored at 300 + 120 × level, so a band maximum of 250 at level 5
            // gives max(1000, 900) = 1000.
            int targetMax = band.Length == 0 ? old : checked(band.Max(m => m.MaxHealth) * 4);
            targetMax = Math.Max(targetMax, 300 + mob.Level * 120);
            if (mob.Kind == "ironwarden") targetMax = Math.Max(targetMax, 1500);
            mob.MaxHealth = Math.Max(old, targetMax);
            mob.Health = mob.Health <= 0 ? 0 :
                Math.Clamp((int)Math.Ceiling(mob.Health * (double)mob.MaxHealth / old), 1, mob.MaxHealth);
            // The flat +2 defence is applied only before the revision marker is set. Defence is
            // then raised to at least the band's best defence plus 2.
            if (mob.MinibossDurabilityRevision < 1) mob.Defense += 2;
            if (band.Length > 0) mob.Defense = Math.Max(mob.Defense, band.Max(m => m.Defense) + 2);
            mob.MinibossDurabilityRevision = 1;
        }
    }
}
