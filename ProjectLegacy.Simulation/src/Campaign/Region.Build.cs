/*
 * Builds a region's tile grid, exits, creatures, props and story sites from its depth, and answers
 * tile queries about the finished map. The constructor sizes the grid from Width and Height, runs
 * BuildRegionLayout to pick one builder by depth, then runs the refresh passes and ends with
 * RefreshQuestSettings. BuildPaleDescent carves the five Pale Descent floors out of solid wall and
 * populates them through Spawn and PaleProp. Tile queries such as Open, At and ReachableFrom read
 * the same Tiles array. ForPlayer gives each player a shallow view that shares everything except
 * Explored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    /// <summary>
    /// Builds Pale Descent floor d (0 to 4): fill with wall, carve a winding route with caverns,
    /// add a floor-specific branch, link the weak-ice landing from the floor above, place stairs,
    /// then spawn creatures, bosses, props and story sites.
    /// </summary>
    private void BuildPaleDescent()
    {
        // d indexes five-entry tables below, so Depth outside PaleFirst..PaleFirst+4 throws
        // IndexOutOfRangeException.
        AdventureRevision = 1; updateNineRevision = updateTenRevision = 1; int d = Depth - PaleFirst;
        // Every tile starts as wall; only what the trails and caverns carve becomes floor.
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) Tiles[x, y] = Ground.Wall;
        // Each route starts where the previous floor's route ended: (51,10), (13,11), (51,35) and
        // (14,33) appear in both.
        Tile[] route = new Tile[][]{[new(8,36), new(17,35), new(19,29), new(13,24), new(18,16), new(29,14), new(34,21), new(43,19), new(47,12), new(51,10)],
            [new(51,10), new(47,18), new(53,24), new(45,32), new(32,35), new(24,29), new(26,19), new(19,15), new(13,11)], [new(13,11), new(20,10), new(27,17), new(23,26), new(31,32), new(42,28), new(49,24), new(54,29), new(51,35)],
            [new(51,35), new(46,29), new(49,20), new(40,11), new(27,12), new(19,19), new(25,25), new(23,34), new(14,33)], [new(14,33), new(20,35), new(25,30), new(30,23), new(39,20), new(46,17)]}[d];
        TenTrail(Ground.Floor, 1, route);
        // Caverns sit on even route indices only; i=0 gets 4, later ones 5 + i % 3 (i=2 gives 7,
        // i=4 gives 6). Because i is always even, the second size is always 3.3. For d=1, i=4 the
        // last argument is 0.7 + 4 = 4.7.
        for (int i = 0; i < route.Length; i += 2) TenCavern(route[i], i == 0 ? 4 : 5 + i % 3, 3.3 + i % 2, Ground.Floor, .7 * d + i);
        // The final route tile always gets a 5 by 4 cavern, even when its index is odd (index 9 on
        // floor 0, index 5 on floor 4).
        TenCavern(route[^1], 5, 4, Ground.Floor, 1.3);
        // One extra branch per floor; floor 4 instead opens three caverns around the dragon's
        // roost and runs a trail through (30,10).
        switch (d) {
            case 0: TenTrail(Ground.Floor, 0, new Tile(17,35), new Tile(30,37), new Tile(37,32), new Tile(34,21)); TenCavern(new(30,37),5,3,Ground.Floor,1); break;
            case 1: TenTrail(Ground.Floor, 1, new Tile(47,18), new Tile(37,18), new Tile(34,26), new Tile(32,35)); TenCavern(new(37,18),7,5,Ground.Floor,2); break;
            case 2: TenTrail(Ground.Floor, 0, new Tile(20,10), new Tile(35,8), new Tile(43,13), new Tile(49,24)); TenCavern(new(35,8),6,3,Ground.Floor,.5); break;
            case 3: TenTrail(Ground.Floor, 0, new Tile(27,12), new Tile(12,12), new Tile(10,24), new Tile(14,33)); TenCavern(new(12,12),6,4,Ground.Floor,1); break;
            case 4: TenCavern(new(43,19),13,10,Ground.Floor,.6); TenCavern(new(52,29),7,5,Ground.Floor,1.8); TenCavern(new(30,10),6,4,Ground.Floor,.2); TenTrail(Ground.Floor,1,new Tile(25,30),new Tile(19,23),new Tile(23,14),new Tile(30,10),new Tile(38,13)); break;
        }
        // Below the first floor, the landing under the weak ice of the floor above is joined to
        // its closest route point; ties keep route order because OrderBy is stable.
        if (d>0){Tile landing=PaleWeakIce[d-1],nearest=route.OrderBy(t=>CampaignWorld.Distance(t,landing)).First();TenTrail(Ground.Floor,1,nearest,landing);TenCavern(landing,2.2,2.2,Ground.Floor,.5);}
        // Walls off the three tiles above the arrival landing; p.X-1, p.X+1 and p.Y-1 must lie
        // inside the grid.
        Tile p=PaleLandings[d]; for(int x=p.X-1;x<=p.X+1;x++) Tiles[x,p.Y-1]=Ground.Wall;
        // Floor 0 climbs back to depth 8 at PaleMouth; deeper floors climb to Depth-1 at the same
        // tile p.
        Tiles[p.X,p.Y]=Ground.Up; Exits[p]=new(d==0?8:Depth-1,d==0?PaleMouth:p);
        // The down stair stands on the next floor's landing tile and its exit targets that same
        // tile, so both floors share the stair coordinates.
        if(d<4){Tile n=PaleLandings[d+1]; Tiles[n.X,n.Y]=Ground.Down; Exits[n]=new(Depth+1,n);}
        int level=new[]{8,10,11,13,14}[d]; int living=0;
        // Scans the interior (4 tiles in from each edge) row by row, keeping open tiles more than
        // 5 from every exit. A spot is used only if no mob, including ones spawned earlier in this
        // loop, is within 5. Species cycle by (living + d) % 4 and levels alternate base and
        // base+1, capped at 14: on d=2 the first mob is an icewraith at 11, the next an
        // icesentinel at 12.
        foreach(var spot in Enumerable.Range(4,Width-8).SelectMany(x=>Enumerable.Range(4,Height-8).Select(y=>new Tile(x,y))).Where(t=>Open(t)&&Exits.Keys.All(e=>CampaignWorld.Distance(t,e)>5)).OrderBy(t=>t.Y).ThenBy(t=>t.X))
            if(!Mobs.Any(m=>CampaignWorld.Distance(m.Position,spot)<5)){string id=new[]{"crystalspider","snowgoblin","icewraith","icesentinel"}[(living+d)%4];Spawn(id,spot.X,spot.Y,Math.Min(14,level+living%2),null,false,4).HomeRadius=8;living++;}
        // Named bosses spawn after the spacing pass, so they may stand close to regular mobs.
        if(d==1)Spawn("icesentinel",37,19,11,"Rusk, the Icebound Foreman",true,4);
        if(d==3)Spawn("icewraith",27,13,14,"Ilyra, the Lost Surveyor",true,4);
        if(d==4)
        {
            // Clears regular spawns around the roost before the dragon is placed at the floor's
            // final route tile.
            Mobs.RemoveAll(m=>CampaignWorld.Distance(m.Position,new Tile(46,17))<5);
            // Stats are overwritten after Spawn; Health and MaxHealth both become 6200.
            int health=6200; Creature dragon=Spawn("icedragon",46,17,15,"Aevriss, the Buried Winter",false,5);dragon.Health=dragon.MaxHealth=health;dragon.Damage=66;dragon.Defense=19;
            // The scales are set both as respawn loot and as currently carried, two of each.
            dragon.HomeRadius=14;dragon.SpawnLoot["pale-dragon-scale"]=dragon.Carried["pale-dragon-scale"]=2;
            PaleProp(new(50,14),1401,"The buried expedition's last treasure",2,1);PaleProp(new(42,12),1401,"Frost-sealed offerings",2,1);PaleProp(new(43,18),1401,"The last bearers' tribute",2,1);PaleProp(new(49,21),1401,"A hoard locked in rime",2,1);
        }
        if(d==0) PaleProp(new(28,38),1400,"The abandoned cutters' shelter",2,1);
        if(d==1) PaleProp(new(35,16),1400,"Rusk's ruined expedition tent",2,1);
        if(d==1) PaleProp(new(32,19),1403,"The foreman's broken supply sled",2,1);
        if(d==1) PaleProp(new(39,20),1401,"Frost-sealed expedition supplies",2,1);
        if(d==3) PaleProp(new(11,10),1400,"The surveyors' final camp",2,1);
        // Each tuple is (tile, art, width) with height 1; the label follows the art number, and
        // any number not matched falls through to "A fallen ice column".
        foreach(var spot in d switch{0=>new[]{(new Tile(30,39),1403,2),(new Tile(15,25),1402,1)},1=>new[]{(new Tile(38,15),1405,2),(new Tile(48,29),1402,1)},2=>new[]{(new Tile(36,7),1404,2),(new Tile(24,27),1402,1)},3=>new[]{(new Tile(12,14),1405,2),(new Tile(13,10),1403,2)},_=>new[]{(new Tile(49,24),1404,3),(new Tile(39,13),1402,2),(new Tile(44,23),1402,2)}})PaleProp(spot.Item1,spot.Item2,spot.Item2==1402?"Blue ice spires":spot.Item2==1403?"An abandoned expedition sled":spot.Item2==1404?"Bones entombed in old ice":"A fallen ice column",spot.Item3,1);
        {var s=d switch{0=>new StorySite("pale-roll","The cutters' roll",Depth,new Tile(29,37),"The roll lists a missing expedition. At the bottom Mara's brother wrote: We have found older ice. There are stars in it, though no sky has ever reached this place.",1401),2=>new StorySite("pale-survey","A frozen survey",Depth,new Tile(35,9),"The glacier was not cut to imprison a dragon. The expedition found a sleeping one. Ilyra marked every fresh crack leading upward, then ordered the ropes left in place for whoever came after.",1401),_=>null};
            // Only floors 0 and 2 have a story site.
            if(s!=null)
            {
                // The site tile is forced to floor first, so the prop's ground read by At is
                // Floor.
                Tiles[s.Position.X,s.Position.Y]=Ground.Floor;StorySites.Add(s);Props.Add(new TownProp(s.Position,1401,s.Name,At(s.Position)));
            }}
        // One room spanning the whole interior, so RoomAt finds it for every non-border tile.
        Rooms.Add(new DungeonRoom(new[]{"Abandoned ice-cutting galleries","The expedition camp","The blue seams","Ilyra's last survey","Aevriss's buried roost"}[d],1,1,Width-2,Height-2,0));
    }
    /// <summary>
    /// Places a furniture prop and marks its footprint as Furniture, which Open treats as blocked.
    /// Afterwards every mob in the region standing on a non-open tile is moved, with its home and
    /// spawn home, to the tile one row below the prop's bottom edge.
    /// </summary>
    private void PaleProp(Tile at,int art,string name,int width,int height)
    {
        Props.Add(new TownProp(at,art,name,Ground.Floor,width,height));
        for(int x=at.X;x<at.X+width;x++)for(int y=at.Y;y<at.Y+height;y++)Tiles[x,y]=Ground.Furniture;
        foreach(Creature m in Mobs.Where(m=>!Open(m.Position))){m.Position=m.Home=m.SpawnHome=new Tile(at.X,at.Y+height+1);}
    }
    /// <summary>
    /// Runs at most once per region: moves the three sluice story sites on depth 1 to fixed
    /// stations and records revision 2.
    /// </summary>
    public void RefreshQuestSettings()
    {
        if(questSettingRevision>=2)return;
        if(Depth==1)
        {
            Dictionary<string,Tile> stations=new(){["sluice-inlet"]=new(16,13),["sluice-reservoir"]=new(21,13),["sluice-overflow"]=new(32,25)};
            // ToArray is needed because StorySites is written by index inside the loop, which
            // would break a live List enumerator.
            foreach(StorySite site in StorySites.Where(s=>stations.ContainsKey(s.Id)).ToArray())
            {
                // Regions saved at revision 1 first open any wall in the 3 by 2 block ending at
                // the old site row, and the tile two rows above it.
                if(questSettingRevision == 1)
                {
                    for(int x=-1;x<=1;x++)for(int y=-1;y<=0;y++){Tile t=new(site.Position.X+x,site.Position.Y+y);if(At(t)==Ground.Wall)Tiles[t.X,t.Y]=Ground.Floor;}
                    {Tile fountain=new(site.Position.X,site.Position.Y-2);if(At(fountain)==Ground.Wall)Tiles[fountain.X,fountain.Y]=Ground.Floor;}
                }
                Tile position=stations[site.Id];
                // The row under the station must be open across three tiles with floor in the
                // middle; for (21,13) that is (20,14) to (22,14). Otherwise this throws
                // InvalidOperationException.
                if(!Enumerable.Range(-1,3).All(dx=>Open(new(position.X+dx,position.Y+1)))|| At(new(position.X,position.Y+1))!=Ground.Floor)
                    throw new InvalidOperationException("Drowned waterworks anchor no longer matches reservoir: "+site.Id);
                // Props within 4 of the old position are removed before the site moves, since
                // site.Position is still the old tile here.
                Props.RemoveAll(p=>CampaignWorld.Distance(p.Position,site.Position)<4);
                StorySites[StorySites.IndexOf(site)]=site with{Position=position};
                Props.Add(new TownProp(new(position.X-1,position.Y),1310,site.Name,Ground.FoulWater,3));
            }
        }
        // Set for every depth, so later calls return at once.
        questSettingRevision=2;
    }
    /// <summary>
    /// The Pale range is tested first, so it wins over the numbered arms; unlisted depths are 40
    /// wide.
    /// </summary>
    public int Width => Depth switch
    {
        >= PaleFirst and <= PaleLast => 64,
        0 => 160, 8 => 192, 1 => 48, 2 => 56, 3 => 52, 4 => 64, 5 => 62, 6 => 60, 7 => 58, 9 => 64,
        10 => 60, 11 => 64, 12 => 56, 13 => 58, 14 => 62, 15 => 176, 16 => 68, 17 => 80, 18 => 96, 19 => 64,
        20 => 192, 25 => 64, 26 => 74, 27 => 88, 28 => 76, 29 => 68, 30 => 56, 32 => 52, 33 => 88, 34 => 80,
        _ => 40
    };
    /// <summary>
    /// Unlisted depths are 30 tall; Pale floors are 48.
    /// </summary>
    public int Height => Depth switch
    {
        >= PaleFirst and <= PaleLast => 48,
        0 => 96, 8 => 128, 1 => 36, 2 => 40, 3 => 44, 4 => 44, 5 => 42, 6 => 44, 7 => 46, 9 => 46,
        10 => 50, 11 => 48, 12 => 42, 13 => 44, 14 => 46, 15 => 112, 16 => 54, 17 => 58, 18 => 72, 19 => 56,
        20 => 128, 25 => 48, 26 => 48, 27 => 68, 28 => 60, 29 => 56, 30 => 48, 32 => 40, 33 or 34 => 64,
        _ => 30
    };
    public int Depth { get; }
    /// <summary>
    /// Indexed [x, y] and sized Width by Height in the constructor.
    /// </summary>
    public Ground[,] Tiles { get; }
    /// <summary>
    /// When rooms overlap, the one added last wins.
    /// </summary>
    public DungeonRoom? RoomAt(Tile tile) => Rooms.LastOrDefault(r => r.Contains(tile));
    public int FloorStyle(Tile tile)
    {
        DungeonRoom? room = RoomAt(tile);
        // Tiles outside any room: depths up to 4 use Depth-1 floored at 0 (depth 3 gives 2), depth
        // 5 gives 0, depth 6 gives 1, all others 3.
        if (room is null) return Depth <= 4 ? Math.Max(0, Depth - 1) : Depth == 5 ? 0 : Depth == 6 ? 1 : 3;
        return room.FloorStyle;
    }
    /// <summary>
    /// Tiles outside the grid read as Wall, so neighbour checks at the border never index outside
    /// the array.
    /// </summary>
    public Ground At(Tile t) => Inside(t) ? Tiles[t.X, t.Y] : Ground.Wall;
    public bool Open(Tile t) => Inside(t) && !IceBlocked(t) && At(t) is not (Ground.Wall or Ground.Cliff or Ground.Tree or Ground.Building or Ground.Lava or Ground.Furniture or Ground.Palisade or Ground.DoorClosed
        or Ground.StoneWall or Ground.Pillar or Ground.ChestColumn or Ground.ObsidianColumn or Ground.Crystal or Ground.Rock or Ground.TallRock or Ground.TallBoulder
        or Ground.Fence or Ground.ModernFence or Ground.Hedge or Ground.ModernHedge or Ground.PrisonBars or Ground.GuardTower or Ground.Tombstone or Ground.Forest);
    /// <summary>
    /// Fewer grounds block sight than movement: trees, rocks, furniture and fences stop walking but
    /// not vision.
    /// </summary>
    public bool SeeThrough(Tile t) => Inside(t) && !IceBlocked(t) && At(t) is not (Ground.Wall or Ground.Cliff or Ground.Building or Ground.Palisade or Ground.DoorClosed or Ground.StoneWall or Ground.GuardTower);
    public bool Inside(Tile t) => t.X >= 0 && t.Y >= 0 && t.X < Width && t.Y < Height;
    /// <summary>
    /// Depths 21 and 22 are wholly safe; elsewhere only town tiles are.
    /// </summary>
    public bool Safe(Tile t) => Depth is 21 or 22 || InTown(t);
    public Dictionary<Tile, RegionExit> Exits { get; } = new();
    public List<TownInterior> Interiors { get; } = new();
    public List<TownProp> Props { get; } = new();
    private readonly HashSet<Tile> townTiles = new();
    /// <summary>
    /// Can be null after a restore; Locked and EnsureLocks both allow for that.
    /// </summary>
    public Dictionary<Tile, WorldLock> Locks { get; private set; } = new();
    public string Name { get; private set; } = "";
    public List<DungeonRoom> Rooms { get; } = new();
    public List<Creature> Mobs { get; } = new();
    public List<Resident> Residents { get; } = new();
    public List<TownGuard> Guards { get; } = new();
    public List<GroundLoot> Loot { get; } = new();
    public HashSet<Tile> Explored { get; private set; } = new();
    /// <summary>
    /// Fixed stair tiles; depths 13 and 14 place their up stair here.
    /// </summary>
    public Tile Up { get; } = new Tile(4, 15);
    public Tile Down { get; } = new Tile(35, 15);
    public List<StorySite> StorySites { get; } = new();
    public List<Tile> Camps { get; } = new();
    /// <summary>
    /// Depth is assigned before Tiles because Width and Height read it.
    /// </summary>
    public Region(int depth)
    {
        Depth = depth;
        Tiles = new Ground[Width, Height];
        // Forty names, so a depth outside 0 to 39 throws here.
        Name = new[]
        {
            "Asterfall Isle", "The Drowned Halls", "The Iron Warrens", "The Veil Sepulchre", "Cinderheart Lair", "Saltglass Caverns", "Hollowroot Den", "Ashen Observatory",
            "Frostmere Reach", "The Rimebound Halls", "The Glass Sepulchre", "The Shatterspine Ascent", "Crown of Absolute Winter", "The Sluice Abyss", "Heartroot Depths", "Mireveil Fen",
            "Bellwater Abbey", "The Verdant Maw", "Nocturne Expanse", "Palace of the Last Eclipse", "Greywind March", "The Astral Seat", "The Silent Gaol", "Blackvein Mine",
            "The Yttril Workings", "Frostmere Far Ridge", "The Thawing Vein", "Ignareth: Ashen Foothills", "Ignareth: Scorched Terraces", "Ignareth: Caldera Shelf", "Ignareth: The Throat", "Reedwatch Hideout",
            "The Mourning Vein", "The Sunken Processional", "The Hollow Crown", "The Pale Descent - The Cutters' Wake", "The Pale Descent - The Buried Camp", "The Pale Descent - The Blue Galleries", "The Pale Descent - The Silent Survey", "The Pale Descent - The Heart of Winter"
        }[depth];
        BuildRegionLayout(depth);
        PolishDungeonEncounters();
        RefreshAdventureEncounters();
        RefreshUpdateNineContent();
        RefreshUpdateTenContent();
        RefreshIgnarethApproach();
        RefreshWorldTheme();
        RefreshRoostContent();
        RefreshStillwaterContent();
        RefreshPaleDescent();
        RefreshNocturneEndgame();
        RefreshFrostmerePopulation();
        RefreshBossChronicle();
        EnsureWinterInscription();
        RecoverySettlements.Ensure(this);
        // Runs after every content pass, so mobs added by any of them get their durability
        // refreshed.
        foreach (Creature mob in Mobs) mob.RefreshDungeonDurability();
        RefreshMinibossDurability(null);
        // Last, so the station check sees the final tile layout.
        RefreshQuestSettings();
    }
    /// <summary>
    /// The first matching test picks the builder; the Pale floors are tested before every other
    /// range.
    /// </summary>
    private void BuildRegionLayout(int depth)
    {
        if(PaleGlacier){BuildPaleDescent();return;}
        if(depth==MourningVein){BuildMourningVein();return;}
        if(depth==ReedwatchHideout){BuildReedwatchHideout();return;}
        if(depth>=IgnarethRidge&&depth<=IgnarethThroat){BuildIgnarethWorld();return;}
        if(depth==OreMine||depth==YttrilMine){BuildOreMine();return;}
        if(depth==22){BuildPrison();return;}
        if(depth==21){BuildSanctuary();RefreshGmDecor();return;}
        if(depth==GreywindRegion){BuildGreywindMarch();return;}
        if(DarkLand){BuildNocturne();AddStoryContent();return;}
        if(MireLand){BuildMireveil();AddStoryContent();return;}
        if(depth>=8&&depth<=12){BuildFrozenFrontier();AddStoryContent();return;}
        // Depths 13 and 14 climb back to depth 1 at (25,27) or depth 6 at (51,28).
        if(depth==13||depth==14){BuildDistinctDungeon();Exits[Up]=new(depth==13?1:6,depth==13?new Tile(25,27):new Tile(51,28));Tiles[Up.X,Up.Y]=Ground.Up;AddStoryContent();return;}
        // Only depth 0 and depths not caught above reach the exit linking and settlement dressing
        // that follow.
        if(depth==0){BuildIsland();ExpandIsland();RebuildTowns();PopulateWilds();AddMireveilGate();Mobs.RemoveAll(m=>InTown(m.Position));} else BuildDistinctDungeon();
        LinkExits();DressSettlements();if(depth==0)RebalanceMainland();AddStoryContent();
        AddMidTierLairs();
    }
    /// <summary>
    /// Combat cannot start on a safe tile (towns, the sanctuary, the gaol), except in the sparring
    /// room, where adventurers may fight.
    /// </summary>
    public bool CombatProtected(Tile t) => Safe(t) && !InSparringRoom(t);
    /// <summary>A creature is protected while any tile of its footprint is.</summary>
    public bool CombatProtected(Creature c) => c.Footprint().Any(CombatProtected);
    /// <summary>A tile a move made as an attack (a jump kick) may not land on.</summary>
    public bool ProtectedTile(Tile t) => CombatProtected(t);
    /// <summary>
    /// Only the depth-0 map has a sparring room.
    /// </summary>
    public bool InSparringRoom(Tile t) => Depth == 0 && SparringRoom.Contains(t);
    /// <summary>A tile holds a living creature, a resident or a standing guard.</summary>
    public bool Occupied(Tile t) => Mobs.Any(m => m.Alive && m.Occupies(t)) || Residents.Any(n => n.Position == t) || Guards.Any(g => g.Health > 0 && g.Position == t);
    /// <summary>Tiles reachable from start on foot, passing closed doors (4-way flood fill).</summary>
    public ISet<Tile> ReachableFrom(Tile start)
    {
        // Breadth-first fill; a start that is not open yields an empty set.
        var seen = new HashSet<Tile>(); var queue = new Queue<Tile>();
        if (Open(start)) { seen.Add(start); queue.Enqueue(start); }
        while (queue.TryDequeue(out var t))
            foreach (var n in new[] { new Tile(t.X + 1, t.Y), new Tile(t.X - 1, t.Y), new Tile(t.X, t.Y + 1), new Tile(t.X, t.Y - 1) })
                if ((Open(n) || At(n) == Ground.DoorClosed) && seen.Add(n)) queue.Enqueue(n);
        return seen;
    }
    /// <summary>A bridge tile; narrow when no bridge lies beside it across its span on one axis.</summary>
    public bool TimberCrossing(Tile t, out bool narrow)
    {
        // Reads neighbours through At, so off-map tiles are never bridges.
        bool Bridge(int dx, int dy) => At(new Tile(t.X + dx, t.Y + dy)) == Ground.Bridge;
        // Narrow when either axis lacks a bridge on both sides: a bridge to the west but none
        // north or south is narrow; bridges east and south is not. It is set even when t is not a
        // bridge.
        narrow = !(Bridge(-1, 0) || Bridge(1, 0)) || !(Bridge(0, -1) || Bridge(0, 1));
        return At(t) == Ground.Bridge;
    }
    /// <summary>The interactive markers (signs, shrines, caches) nothing may be set down on.</summary>
    public IEnumerable<StorySite> Shrines => StorySites;
    /// <summary>
    /// A missing lock or null collection reads as unlocked.
    /// </summary>
    public bool Locked(Tile t) => Locks?.GetValueOrDefault(t) is { Unlocked: false };
    private void SetLock(Tile at, int difficulty, string name, bool pickable) =>
        Locks[at] = new WorldLock { Difficulty = difficulty, Name = name, Pickable = pickable };
    /// <summary>
    /// A region restored without its locks gets the collection back, and the authored Bakehouse
    /// Coffer lock again, still locked.
    /// </summary>
    public void EnsureLocks()
    {
        // Only adds the coffer lock when absent, so an existing lock keeps its state.
        Locks ??= new();
        if (StorySites.FirstOrDefault(s => s.Id == "ignareth-bakehouse-cache") is { } coffer && !Locks.ContainsKey(coffer.Position))
            SetLock(coffer.Position, 120, "the Bakehouse Coffer", true);
    }
    /// <summary>A player's view of a shared region: the same world, with its own explored tiles.</summary>
    public Region ForPlayer()
    {
        // MemberwiseClone is shallow: tiles, mobs, props and exits are shared with the original;
        // only Explored is replaced.
        var view = (Region)MemberwiseClone();
        view.Explored = new();
        return view;
    }
    /// <summary>Residents staff removed, by name, until an area respawn restores them.</summary>
    public Dictionary<string, Resident> StaffRemovedResidents => staffRemovedResidents ??= new();
    /// <summary>Where staff moved residents, by name; kept across rebuilds.</summary>
    public Dictionary<string, Tile> StaffResidentPositions => staffResidentPositions ??= new();
    /// <summary>
    /// After the content passes, staff removals and moves win over the authored residents they
    /// put back.
    /// </summary>
    public void ApplyStaffResidents()
    {
        // Removes every resident with a removed name, including duplicates.
        foreach (var name in StaffRemovedResidents.Keys) Residents.RemoveAll(n => n.Name == name);
        foreach (var (name, at) in StaffResidentPositions)
        {
            int i = Residents.FindIndex(n => n.Name == name);
            // Only the first resident with each name is moved.
            if (i >= 0) Residents[i] = Residents[i] with { Position = at };
        }
    }
    /// <summary>Puts back every resident staff removed that is not present again; returns how many.</summary>
    public int RestoreStaffResidents()
    {
        // Residents whose names are present again are skipped, yet the whole dictionary is cleared
        // afterwards.
        int restored = 0;
        foreach (var resident in StaffRemovedResidents.Values)
            if (Residents.All(n => n.Name != resident.Name)) { Residents.Add(resident); restored++; }
        StaffRemovedResidents.Clear();
        return restored;
    }
    /// <summary>
    /// Once per region. The sanctuary's first furnishing: a library on the furniture at (19,9), a
    /// bench on each furniture tile beside the aisle and lanterns on the side walls. Update nine
    /// replaces them (RefreshSanctuaryNine).
    /// </summary>
    public void RefreshGmDecor()
    {
        if (gmDecorRevision >= 1) return;
        // Marked done before the depth test, so other regions never try again.
        gmDecorRevision = 1;
        if (Depth != 21) return;
        Props.Add(new TownProp(new Tile(19, 9), 401, "Celestial library", Ground.Floor, 2, 1));
        // Two columns by three rows: six benches.
        foreach (int x in new[] { 13, 26 }) foreach (int y in new[] { 11, 16, 20 }) Props.Add(new TownProp(new Tile(x, y), 501, "Council bench", Ground.Floor));
        foreach (int x in new[] { 10, 29 }) foreach (int y in new[] { 12, 17 }) Props.Add(new TownProp(new Tile(x, y), 9, "Astral wall lantern", Ground.Wall));
    }
    /// <summary>The first gaol: a walled hall around PrisonArrival; RefreshPrisonNine furnishes it.</summary>
    private void BuildPrison()
    {
        // The gaol is a 14 by 10 floor hall inside solid wall; the room below matches that
        // rectangle.
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) Tiles[x, y] = Ground.Wall;
        for (int y = 12; y <= 21; y++) for (int x = 13; x <= 26; x++) Tiles[x, y] = Ground.Floor;
        Rooms.Add(new DungeonRoom("The Silent Gaol", 13, 12, 14, 10, 7));
    }
}
