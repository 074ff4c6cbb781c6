/*
 * Applies two one-time content updates to a region, choosing the work by Depth.
 * RefreshUpdateNineContent is guarded by updateNineRevision. It rebuilds the surface training
 * rooms and island patches, the sanctuary at depth 21 and the gaol at depth 22, and it adds extra
 * mobs on most other dungeon depths. RefreshUpdateTenContent is guarded by updateTenRevision and
 * runs its shaping steps through the Ten* helpers: flood-fill reach, coast painting, trails,
 * caverns, props and checked spawns. Sign placement and prop removal keep Props, StorySites and
 * Tiles consistent with each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    /// <summary>
    /// True only on the surface map (Depth 0), so the same DummyRoom coordinates mean nothing on
    /// other depths.
    /// </summary>
    public bool InDummyRoom(Tile t) => Depth == 0 && DummyRoom.Contains(t);
    /// <summary>
    /// The revision is set to 1 before any work is done, so a later call does nothing even if a
    /// step below throws partway. The final branch skips depths 4, 11 and 12, both mines and the
    /// world map.
    /// </summary>
    public void RefreshUpdateNineContent()
    {
        if (updateNineRevision >= 1) return;
        updateNineRevision = 1;
        if (Depth == 0) { RefreshGuildPractice(); ExpandNinthIsland(); }
        else if (Depth == 21) RefreshSanctuaryNine();
        else if (Depth == 22) RefreshPrisonNine();
        else if (Depth is not 4 and not 11 and not 12 and not OreMine and not YttrilMine && !IsWorldMap) PopulateNinthDungeon();
    }
    /// <summary>
    /// Props is snapshotted with ToArray because it is changed inside the loop. Each covered tile
    /// that is still Furniture gets the prop's Surface back. For example, a 2x1 prop at (11,8)
    /// restores (11,8) and (12,8).
    /// </summary>
    private void RemoveNineProps(System.Func<TownProp, bool> predicate)
    {
        foreach (TownProp prop in Props.Where(predicate).ToArray())
        {
            for (int x = 0; x < prop.Width; x++) for (int y = 0; y < prop.Height; y++)
            { Tile tile = new Tile(prop.Position.X + x, prop.Position.Y + y); if (Inside(tile) && At(tile) == Ground.Furniture) Tiles[tile.X, tile.Y] = prop.Surface; }
            Props.Remove(prop);
        }
    }
    /// <summary>
    /// An earlier story site with the same id is dropped first, so re-placing a sign keeps one site
    /// per id. The prop's surface is read from the tile as it is now.
    /// </summary>
    private void NineSign(string id, string title, Tile at, string text)
    {
        StorySites.RemoveAll(s => s.Id == id);
        // Only the three listed ids get art 916; every other sign uses 707.
        int art = id is "prison-rules" or "sparring-warning" or "dummy-instructions" ? 916 : 707;
        StorySites.Add(new StorySite(id, title, Depth, at, text, art));
        Props.Add(new TownProp(at, art, title, At(at)));
    }
    /// <summary>
    /// Clears art 306 props and anything inside the two named interiors before rebuilding the
    /// sparring and dummy rooms at fixed coordinates.
    /// </summary>
    private void RefreshGuildPractice()
    {
        RemoveNineProps(p => p.Art == 306 || Interiors.Any(h => (h.Name is "Hall of Still Water" or "The Iron Oath") && h.Contains(p.Position)));
        Rooms.Add(SparringRoom); Rooms.Add(DummyRoom);
        // Ranges are end-exclusive, so a room covers X to X+Width-1 and Y to Y+Height-1.
        foreach (DungeonRoom room in new[] { SparringRoom, DummyRoom }) for (int dx = room.X; dx < room.X + room.Width; dx++) for (int dy = room.Y; dy < room.Y + room.Height; dy++) Tiles[dx, dy] = Ground.Floor;
        Props.Add(new TownProp(new Tile(36, 36), 911, "Woven straw practice mats", Ground.Floor, 5, 3));
        Props.Add(new TownProp(new Tile(35, 35), 912, "Bamboo training hall", Ground.Wall, 7, 1));
        // Places ten single-tile walls, on columns 35 and 41 for rows 36 to 40.
        for (int y = 36; y <= 40; y++) { Props.Add(new TownProp(new Tile(35, y), 912, "Bamboo wall", Ground.Wall)); Props.Add(new TownProp(new Tile(41, y), 912, "Bamboo wall", Ground.Wall)); }
        Props.Add(new TownProp(new Tile(36, 55), 808, "Iron Oath training carpet", Ground.Floor, 7, 3));
        foreach (int x in new[] { 37, 41 }) Props.Add(new TownProp(new Tile(x, 54), 805, "Banner of the Iron Oath", Ground.Wall));
        // Residents are records that are replaced with a `with` copy. Only non-advanced martial
        // artists and knights are moved next to their practice rooms.
        for (int i = 0; i < Residents.Count; i++)
        {
            if (Residents[i].Class == Profession.MartialArtist && !Residents[i].Advanced) Residents[i] = Residents[i] with { Position = new Tile(36, 40) };
            else if (Residents[i].Class == Profession.Knight && !Residents[i].Advanced) Residents[i] = Residents[i] with { Position = new Tile(36, 60) };
        }
        // Each dummy is both a prop and a Resident on the same tile, linked by Role.
        foreach (Tile t in new[] { new Tile(37, 56), new Tile(41, 56) })
        { Props.Add(new TownProp(t, 913, "Iron Oath practice dummy", Ground.Floor)); Residents.Add(new Resident("Practice dummy", Service.Citizen, t, "trainer", false) { Role = "knight-practice-dummy" }); }
        Residents.Add(new Resident("Practice lockbox", Service.Citizen, new Tile(20, 39), "banker", false) { Role = "rogue-practice-lockbox" });
        Props.Add(new TownProp(new Tile(20, 39), 301, "Practice lockbox", At(new Tile(20, 39))));
        NineSign("sparring-warning", "Live Combat", new Tile(40, 40), "WARNING: LIVE COMBAT. Inside the straw-matted room, adventurers may attack and kill one another. Normal death consequences apply. Actions follow the battle rhythm within the marked floor. Enter at your own risk.");
        NineSign("dummy-instructions", "The First Lessons", new Tile(42, 60), "The dummies teach only the earliest ranks of a weapon skill. Beyond those basics, seek real opponents. Practice follows the battle rhythm inside the ornate floor; this room does not permit attacks on other adventurers. No experience or treasure is awarded.");
    }
    private void RefreshSanctuaryNine()
    {
        // Removes every prop with arts 401, 403 or 501, then re-adds those arts at fixed spots, so
        // older placements do not remain beside the new ones.
        RemoveNineProps(p => p.Art is 401 or 403 or 501 || p.Name == "Astral wall lantern");
        Props.Add(new TownProp(new Tile(11, 8), 401, "Celestial library", Ground.Floor, 2, 1));
        Props.Add(new TownProp(new Tile(26, 8), 403, "Astral instrument table", Ground.Floor, 2, 1));
        Props.Add(new TownProp(new Tile(11, 19), 501, "Council bench", Ground.Floor, 2, 1));
        Props.Add(new TownProp(new Tile(27, 19), 501, "Council bench", Ground.Floor, 2, 1));
        Props.Add(new TownProp(new Tile(24, 7), 603, "Steward vault", Ground.Wall, 2, 1));
        // The vault resident stands on the steward vault prop's tile at (24,7).
        Residents.Add(new Resident("Vault", Service.Vault, new Tile(24, 7), "banker", false) { Role = "vault" });
        foreach (Tile t in new[] { new Tile(11, 12), new Tile(28, 12), new Tile(11, 17), new Tile(28, 17) })
            Props.Add(new TownProp(t, 502, "Astral brazier", Ground.Floor));
    }
    private void RefreshPrisonNine()
    {
        // Empties every collection except Loot, then walls the whole map before carving the cell.
        Props.Clear(); Rooms.Clear(); Residents.Clear(); Guards.Clear(); StorySites.Clear();
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) Tiles[x, y] = Ground.Wall;
        // The carve spans x 13 to 26 and y 12 to 21, which is 14 by 10 and matches the DungeonRoom
        // added next.
        for (int y = 12; y <= 21; y++) for (int x = 13; x <= 26; x++) Tiles[x, y] = Ground.Floor;
        Rooms.Add(new DungeonRoom("The Silent Gaol", 13, 12, 14, 10, 7));
        Props.Add(new TownProp(new Tile(18, 14), 910, "Monument to Malistre", Ground.Floor, 3, 3));
        // The 3x3 monument's tiles become Furniture so they cannot be walked through.
        for (int x = 18; x <= 20; x++) for (int y = 14; y <= 16; y++) Tiles[x, y] = Ground.Furniture;
        Props.Add(new TownProp(new Tile(13, 12), 501, "Prison cot", Ground.Floor, 2, 1));
        Props.Add(new TownProp(new Tile(25, 12), 501, "Prison cot", Ground.Floor, 2, 1));
        Props.Add(new TownProp(new Tile(13, 20), 502, "Gaol brazier", Ground.Floor));
        Props.Add(new TownProp(new Tile(26, 20), 502, "Gaol brazier", Ground.Floor));
        Residents.Add(new Resident("Warden Ash", Service.Citizen, new Tile(15, 18), "knight", false) { Role = "prison-guard", Class = Profession.Knight });
        Residents.Add(new Resident("Warden Ember", Service.Citizen, new Tile(24, 18), "knight", false) { Role = "prison-guard", Class = Profession.Knight });
        NineSign("prison-rules", "Notice of Confinement", new Tile(21, 20), "You are in the Silent Gaol. You may move freely within these walls without waiting for turns. Outgoing private tells are disabled. Your recall rings have been unbound and returned intact to your pack. Recall, death and reconnecting cannot release you. Only a GM can summon you out.");
        // Loot left on a tile that is no longer Open is rebuilt at CampaignWorld.PrisonArrival.
        // Its fields are copied and its Items are copied entry by entry into the new object. Loot
        // on open tiles stays where it is.
        for (int i = 0; i < Loot.Count; i++) if (!Open(Loot[i].Position)) { var g = Loot[i]; var moved = new GroundLoot { Id = g.Id, Position = CampaignWorld.PrisonArrival, Label = g.Label, CorpseKind = g.CorpseKind, Coins = g.Coins, Origin = g.Origin, ExpiresUtc = g.ExpiresUtc, ItemClaims = g.ItemClaims, ClaimsUntil = g.ClaimsUntil, PartyCoinsShared = g.PartyCoinsShared }; foreach (var item in g.Items) moved.Items[item.Key] = item.Value; Loot[i] = moved; }
    }

    /// <summary>
    /// Paints two land patches. The first covers x 10 to 32 and y 7 to 23, with sand on column 10
    /// and row 7. Forest appears where (x*17+y*11)%9==0; for example (11,10) gives 297, which is
    /// 33*9.
    /// </summary>
    private void ExpandNinthIsland()
    {
        for (int x = 10; x <= 32; x++) for (int y = 7; y <= 23; y++)
        { Tiles[x, y] = (x==10 || y==7) ? Ground.Sand : ((x*17+y*11)%9==0 ? Ground.Forest : Ground.Grass); }
        // The second patch covers x 11 to 34 and y 67 to 85, with sand on column 11 and row 85.
        for (int x = 11; x <= 34; x++) for (int y = 67; y <= 85; y++)
        { Tiles[x, y] = (x == 11 || y == 85) ? Ground.Sand : ((x*13+y*7)%11==0 ? Ground.Forest : Ground.Grass); }
        Road(new Tile(23, 23), new Tile(23, 15), 1);
        Road(new Tile(23, 23), new Tile(32, 25));
        Road(new Tile(39, 63), new Tile(40, 73), 1);
        Road(new Tile(40, 73), new Tile(28, 75), 1);
        Road(new Tile(28, 75), new Tile(20, 80));
        // Written after the roads, so inside this strip dirt (y up to 65) and shallows replace
        // whatever Road laid.
        for (int x = 39; x <= 41; x++) for (int y = 63; y <= 74; y++)
        { Tiles[x, y] = y <= 65 ? Ground.Dirt : Ground.Shallows; }
        Clearing("Briarclan ore watch", 23, 18, 3, Ground.ForestPath);
        Spawn("orc",21,19,5,null,false,4); Spawn("hobgoblin",25,19,6,null,false,4); Spawn("orc",24,16,6,null,false,4);
        // Arrives at (4,15), the tile BuildOreMine makes the mine's Up stair.
        Tiles[MineEntrance.X,MineEntrance.Y]=Ground.Down; Exits[MineEntrance]=new RegionExit(OreMine,new Tile(4,15));
        Clearing("Southwatch raider camp",22,76,3,Ground.Grass); Spawn("bandit",20,75,4,null,false,3);Spawn("archer",24,77,5,null,false,3);
        Clearing("Briarwood hunters",30,82,3,Ground.ForestPath); Spawn("boar",29,82,5,null,false,3);Spawn("bear",32,83,6,null,false,3);

        for (int x = 123; x <= 145; x++) for (int y = 3; y <= 23; y++) Tiles[x, y] = Ground.Water;
        // The keep's outer ring is Cliff and its inside is Floor. Later lines carve the gate
        // and set the spawn tiles to Floor.
        for (int x = 128; x <= 140; x++) for (int y = 7; y <= 19; y++) Tiles[x, y] = (x is 128 or 140 || y is 7 or 19) ? Ground.Cliff : Ground.Floor;
        // Opens a gate in the bottom cliff row, with sand just outside it.
        Tiles[134,19]=Ground.Floor;Tiles[134,20]=Ground.Sand;
        // The room spans 128 to 140 on both axes, the same 13x13 block as the cliff ring.
        Rooms.Add(new DungeonRoom("Tidebound Keep",128,7,13,13,7));
        Spawn("skeleton",130,16,9,null,false,3); Spawn("bonearcher",138,16,9,null,false,3);
        Spawn("rotguard",130,10,10,null,false,3); Spawn("rotguard",138,10,10,null,false,3);
        // Stats are set after Spawn; Health is set equal to MaxHealth, 2200.
        var caldris=Spawn("drownedcaptain",134,10,10,"Ser Caldris, the Tidebound",false,4); caldris.Health=caldris.MaxHealth=2200; caldris.Damage=38;
        foreach (Tile t in new[]{new Tile(130,16),new Tile(138,16),new Tile(130,10),new Tile(138,10),new Tile(134,10)}) Tiles[t.X,t.Y]=Ground.Floor;
        NineSign("tidebound-oath","The Sunken Oath",new Tile(134,15),"The keep drowned before its watch could stand down. Caldris still waits for a relief that never came. Bring his silence back to Elowen.");
        Clearing("The solitary forge", 146, 82, 4, Ground.Grass);
        Road(new Tile(143,68),new Tile(143,77)); Road(new Tile(143,77),new Tile(146,82));
        Hall("The Solitary Forge",144,79,6,6,6,"Torren / Swordsmith",Service.Sage,3,null,"swordsmith"); Prop(new Tile(148,80),502,"Torren's charcoal furnace");
        Spawn("orc",141,74,7,null,false,3);Spawn("hobgoblin",145,76,8,null,false,3);
    }

    /// <summary>
    /// Fills the map with wall, floors four rooms, links them with roads and then turns interior
    /// Path tiles into Floor. The exits depend on Depth: the ore mine's Up leads to the surface and
    /// its Down leads to the Yttril mine. Any other depth's Up leads back to the ore mine at
    /// (35,15).
    /// </summary>
    private void BuildOreMine()
    {
        for (int x = 0; x < Width; x++) for (int y = 0; y < Height; y++) Tiles[x, y] = Ground.Wall;
        DungeonRoom[] rooms = { new("Entry gallery", 2,11,10,9,0), new("Ore sorting hall", 14,4,10,9,0), new("Forked workings", 14,18,11,9,0), new("Deep seam", 28,10,10,11,0) };
        foreach (DungeonRoom room in rooms) { Rooms.Add(room); for (int x = room.X; x < room.X + room.Width; x++) for (int y = room.Y; y < room.Y + room.Height; y++) Tiles[x,y]=Ground.Floor; }
        Road(new Tile(7,15), new Tile(18,15)); Road(new Tile(18,8), new Tile(18,23)); Road(new Tile(18,15), new Tile(33,15));
        // Border rows and columns are skipped and stay Wall.
        for (int x=1;x<Width-1;x++) for(int y=1;y<Height-1;y++) if(Tiles[x,y]==Ground.Path)Tiles[x,y]=Ground.Floor;
        Tiles[4,15]=Ground.Up; Exits[new Tile(4,15)]=Depth==OreMine?new RegionExit(0,MineEntrance):new RegionExit(OreMine,new Tile(35,15));
        if(Depth==OreMine){Tiles[35,15]=Ground.Down;Exits[new Tile(35,15)]=new RegionExit(YttrilMine,new Tile(4,15));}
        // Base level is 7 in the ore mine and 9 otherwise. A bonus-1 entry such as the hobgoblin
        // at (21,9) becomes level 8 or 10.
        int gate=Depth==OreMine?7:9;
        foreach(var(x,y,kind,bonus)in new[]{(9,13,"orc",0),(16,7,"hobgoblin",0),(21,9,"orc",1),(16,22,"orc",0),(22,24,"hobgoblin",1),(30,12,"orc",0),(35,18,"hobgoblin",1)}) Spawn(kind,x,y,gate+bonus,null,false,3);
        foreach(Tile t in new[]{new Tile(15,5),new Tile(23,25),new Tile(36,11)}) Props.Add(new TownProp(t,Depth==YttrilMine?915:914,Depth==YttrilMine?"Yttril seam":"Black ore seam",At(t)));
        // The id includes Depth, so each mine keeps its own sign and NineSign's removal does not
        // touch the other mine's sign.
        NineSign("mine-warning-"+Depth,"Briarclan Claim",new Tile(6,16),"The clan's mark is cut deep: OUR STONE. OUR FIRE. The orcs and goblins carry the finest fragments, keeping them away from intruders.");
    }

    /// <summary>
    /// Adds up to five copies of ordinary mobs on reachable floor far from everything else. It
    /// returns early when there are no non-boss mobs, which also means Mobs is never empty in the
    /// Min below.
    /// </summary>
    private void PopulateNinthDungeon()
    {
        Creature[] regular = Mobs.Where(m => !m.Boss && !m.NamedBoss).ToArray();
        if (regular.Length == 0) return;
        var reached=new HashSet<Tile>(); var q=new Queue<Tile>();
        // The flood starts from every open exit and from Up. It spreads through open or
        // closed-door tiles but not water, bridges or roads, so spots across those are never
        // chosen.
        foreach(Tile start in Exits.Keys.Append(Up).Where(Open)) if(reached.Add(start))q.Enqueue(start);
        while(q.TryDequeue(out Tile t)) foreach(Tile n in new[]{new Tile(t.X-1,t.Y),new Tile(t.X+1,t.Y),new Tile(t.X,t.Y-1),new Tile(t.X,t.Y+1)})
            if(Inside(n)&&(Open(n)||At(n)==Ground.DoorClosed)&&At(n)is not(Ground.Water or Ground.Bridge or Ground.Road)&&reached.Add(n))q.Enqueue(n);
        for(int n=0;n<5;n++){
            // Candidates lie at least 2 tiles inside the border. They must be reached Floor, not a
            // door approach and not Safe. They must be at least 7 from exits, 5 from residents, 3
            // from signs, and 8 from a boss home or 5 from any other mob home. The best is the
            // farthest from its nearest mob home, with ties going to lower Y, then lower X.
            // Casting to Tile? makes an empty result null rather than a default Tile. Mobs is read
            // again on every pass.
            Tile? spot=Enumerable.Range(2,Width-4).SelectMany(x=>Enumerable.Range(2,Height-4).Select(y=>new Tile(x,y)))
                .Where(t=>reached.Contains(t) && At(t)==Ground.Floor && !DoorApproach(t)&& !Safe(t)&& Exits.Keys.Append(Up).All(e=>CampaignWorld.Distance(e,t)>=7)&& Residents.All(m=>CampaignWorld.Distance(m.Position,t)>=5)&&StorySites.All(s=>CampaignWorld.Distance(s.Position,t)>=3)&&Mobs.All(m=>CampaignWorld.Distance(m.Home,t)>=(m.NamedBoss||m.Boss?8:5)))
                .OrderByDescending(t=>Mobs.Min(m=>CampaignWorld.Distance(m.Home,t))).ThenBy(t=>t.Y).ThenBy(t=>t.X).Select(t=>(Tile?)t).FirstOrDefault();
            if(spot is not Tile at)break;
            // Copies kind and level from the regular mob whose home is nearest the chosen spot.
            var source=regular.OrderBy(m=>CampaignWorld.Distance(m.Home,at)).First();Spawn(source.Kind,at.X,at.Y,source.Level,null,false,3);
        }
    }

    /// <summary>
    /// Unlike the ninth update, the revision is set only after every step, so a step that throws
    /// (for example TenSpawn) leaves it at 0 and the whole update runs again next time.
    /// </summary>
    public void RefreshUpdateTenContent()
    {
        if (updateTenRevision >= 1) return;
        if (Depth == 0) ShapeTenthIsland();
        if (Depth == OreMine || Depth == YttrilMine) ShapeTenthMine();
        if (Depth == GreywindRegion) PopulateTenthMarch();
        SeparateTenthStoryResidents(); updateTenRevision=1;
    }
    private static IEnumerable<Tile> TenNeighbors(Tile t) => [new(t.X-1,t.Y),new(t.X+1,t.Y),new(t.X,t.Y-1),new(t.X,t.Y+1)];
    /// <summary>
    /// Same rule as the flood in PopulateNinthDungeon, but lava also blocks.
    /// </summary>
    private bool TenDry(Tile t)=>Inside(t)&&(Open(t)||At(t)==Ground.DoorClosed)&&At(t)is not(Ground.Water or Ground.Lava or Ground.Bridge or Ground.Road);
    /// <summary>
    /// Breadth-first flood over dry tiles. It returns an empty set when start itself is not dry.
    /// </summary>
    private HashSet<Tile> TenReach(Tile start)
    { var seen=new HashSet<Tile>();var q=new Queue<Tile>(); if(TenDry(start)){seen.Add(start);q.Enqueue(start);} while(q.TryDequeue(out Tile t))foreach(Tile n in TenNeighbors(t))if(TenDry(n)&&seen.Add(n))q.Enqueue(n); return seen; }
    /// <summary>
    /// Below 1 means inside the ellipse. For example, x = cx + rx with y = cy gives exactly 1.
    /// </summary>
    private static double TenEllipse(int x,int y,double cx,double cy,double rx,double ry)=>Math.Pow((x-cx)/rx,2)+Math.Pow((y-cy)/ry,2);
    /// <summary>
    /// Rewrites an inclusive rectangle but leaves town, exit and interior tiles alone. A land tile
    /// becomes sand if it touches water. It also becomes sand if water is two steps away and
    /// (x+y)%3 is not 0, so (x+y)=10 turns sand and 9 stays grass, which makes the beach ragged.
    /// Some grass then becomes trees.
    /// </summary>
    private void TenCoast(int left,int top,int right,int bottom,Func<int,int,bool> land)
    {
        for(int y=top;y<=bottom;y++)for(int x=left;x<=right;x++){ Tile at=new(x,y); if(InTown(at)||Exits.ContainsKey(at)||Interiors.Any(h=>h.Contains(at)))continue;
            bool shore=land(x,y)&&(TenNeighbors(at).Any(n=>!land(n.X,n.Y))||((x+y)%3!=0&&TenNeighbors(at).Any(n=>TenNeighbors(n).Any(p=>!land(p.X,p.Y)))));
            Tiles[x,y]=!land(x,y)?Ground.Water:shore?Ground.Sand:Ground.Grass;
            if(Tiles[x,y]==Ground.Grass&&(x*19+y*31)%13<3&&Math.Sin(x*.31)+Math.Cos(y*.27)>-.2)Tiles[x,y]=Ground.Tree;}
    }
    /// <summary>
    /// Walks each pair of nodes one X step then one Y step per loop, and stamps a (2r+1)-wide
    /// square at each tile, clipped to the map. From (0,0) to (2,1) it stamps (0,0), (1,0), (1,1)
    /// and (2,1).
    /// </summary>
    private void TenTrail(Ground ground,int radius,params Tile[] nodes)
    {
        void Stamp(Tile p){for(int dx=-radius;dx<=radius;dx++)for(int dy=-radius;dy<=radius;dy++)if(Inside(new Tile(p.X+dx,p.Y+dy)))Tiles[p.X+dx,p.Y+dy]=ground;}
        for(int i=1;i<nodes.Length;i++){ Tile at=nodes[i-1];Stamp(at);while(at!=nodes[i]){if(at.X!=nodes[i].X){at=new Tile(at.X+Math.Sign(nodes[i].X-at.X),at.Y);Stamp(at);}if(at.Y!=nodes[i].Y){at=new Tile(at.X,at.Y+Math.Sign(nodes[i].Y-at.Y));Stamp(at);}}}
    }
    private void TenCavern(Tile center,double rx,double ry,Ground ground,double phase=0)
    {
        // The threshold wobbles between 0.72 and 1.28 with the angle, which gives an uneven
        // outline. Tiles within 2 of the map edge are never changed.
        for(int y=center.Y-(int)ry-2;y<=center.Y+ry+2;y++)for(int x=center.X-(int)rx-2;x<=center.X+rx+2;x++){ double ang=Math.Atan2((y-center.Y)/ry,(x-center.X)/rx); if(Inside(new Tile(x,y))&&x>1&&y>1&&x<Width-2&&y<Height-2&&TenEllipse(x,y,center.X,center.Y,rx,ry)<1+.18*Math.Sin(ang*3+phase)+.1*Math.Cos(ang*5-phase))Tiles[x,y]=ground;}
    }
    private void TenProp(Tile at,int art,string name,int width=1,int height=1,bool blocking=false)
    { Props.Add(new TownProp(at,art,name,At(at),width,height)); if(blocking)for(int y=at.Y;y<at.Y+height;y++)for(int x=at.X;x<at.X+width;x++)Tiles[x,y]=Ground.Furniture; }
    private Creature TenSpawn(string kind,Tile at,int level)
    { if(!TenDry(at)||!Open(at))throw new InvalidOperationException($"Invalid land spawn in {Name} at {at}."); Ground under=At(at); Creature c=Spawn(kind,at.X,at.Y,level,null,false,3); Tiles[at.X,at.Y]=under;return c; }
}
