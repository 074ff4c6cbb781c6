/*
 * Builds the frozen-frontier maps and tops up their creature packs. BuildFrozenFrontier chooses by
 * Depth: a distinct dungeon for depths 9 and 10, a carved mountain for depths 11 and 12, and
 * otherwise an open snowfield whose up-exits link back as region 8. On the snowfield, order
 * matters: terrain, roads, town and exits come first, then camp spawns that keep clear of towns
 * and exits, then props that keep clear of those spawns. RefreshFrostmerePopulation later adds
 * guarded wilderness packs to depth 8 once, using the revision field. Small queries report ice
 * walls and fragile ice.
 */
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    public void RefreshFrostmerePopulation()
    {
        // The revision field makes this a one-time top-up. It is set at the end even if some pack
        // members found no tile, so skipped creatures are never retried.
        if (Depth != 8 || frostmerePopulationRevision >= 1) return;
        (Tile Anchor, int TargetLevel, string[] Pack)[] plan=[
            // Bands: levels 5-6, 7-10, 11-14, 15-18.
            (new Tile(20,27),5,["frostwolf","frostwolf"]), (new Tile(28,47),6,["snowgoblin","frostwolf"]), (new Tile(18,57),5,["frostwolf","snowgoblin"]), (new Tile(31,17),6,["snowgoblin","snowgoblin"]), (new Tile(22,72),6,["frostwolf","frostwolf"]), (new Tile(31,92),6,["snowgoblin","frostwolf"]), (new Tile(20,110),6,["frostwolf","snowgoblin"]),
            (new Tile(42,36),7,["snowgoblin","frostwolf","snowgoblin"]), (new Tile(47,13),8,["crystalspider","snowgoblin"]), (new Tile(54,45),8,["frostcultist","snowgoblin","snowgoblin"]), (new Tile(43,65),7,["frostwolf","frostwolf"]), (new Tile(64,34),9,["snowgoblin","crystalspider","frostcultist"]), (new Tile(76,18),10,["crystalspider","crystalspider"]), (new Tile(72,56),10,["frostcultist","snowgoblin","frostwolf"]), (new Tile(62,72),9,["frostwolf","crystalspider"]), (new Tile(47,96),8,["snowgoblin","frostcultist","snowgoblin"]), (new Tile(69,105),10,["crystalspider","frostwolf"]),
            (new Tile(88,31),11,["icewraith","snowgoblin","crystalspider"]), (new Tile(96,15),12,["icesentinel","crystalspider"]), (new Tile(102,41),12,["frostcultist","snowgoblin","icesentinel"]), (new Tile(91,63),11,["crystalspider","icewraith","crystalspider"]), (new Tile(118,27),13,["icesentinel","frostcultist"]), (new Tile(124,47),14,["rimegiant","icewraith","snowgoblin"]), (new Tile(83,82),11,["icewraith","crystalspider"]), (new Tile(105,87),12,["icewraith","icesentinel","icewraith"]), (new Tile(117,105),13,["icesentinel","crystalspider"]), (new Tile(91,116),12,["crystalspider","icewraith"]),
            (new Tile(139,16),15,["rimegiant","frostcultist","icesentinel"]), (new Tile(149,36),16,["icesentinel","icewraith","rimegiant"]), (new Tile(136,59),15,["frostcultist","snowgoblin","icewraith"]), (new Tile(160,54),17,["rimegiant","icesentinel","icewraith"]), (new Tile(181,39),18,["icesentinel","icewraith"]), (new Tile(178,62),17,["rimegiant","frostcultist","icesentinel"]), (new Tile(173,83),16,["snowgoblin","frostcultist","rimegiant"]), (new Tile(179,108),18,["rimegiant","icesentinel","icewraith"]), (new Tile(145,116),15,["icewraith","crystalspider","snowgoblin"]), (new Tile(164,120),17,["icesentinel","rimegiant"])];
        // Flood fill from the exit to region 0 across open tiles, excluding water, lava, cavern
        // and chasm, so packs only land where a player arriving from there can walk.
        HashSet<Tile> reachable=[]; Queue<Tile> q=new();
        Tile start=Exits.First(e=>e.Value.Region==0).Key;
        q.Enqueue(start); reachable.Add(start);
        while(q.TryDequeue(out Tile t))
            foreach(Tile d in new Tile[]{new(1,0),new(-1,0),new(0,1),new(0,-1)}){ Tile n=new(t.X+d.X,t.Y+d.Y); if(Inside(n)&&Open(n)&&At(n) is not Ground.Water and not Ground.Lava and not Ground.Cavern and not Ground.Chasm&&reachable.Add(n))q.Enqueue(n); }
        // Each pack member searches an 11×11 window around its anchor, nearest tile first. Ties
        // break on (X*17+Y*31)%23: for anchor (20,27), (19,27) scores 10 and (21,27) scores 21, so
        // (19,27) is tried first. The cast to Tile? makes FirstOrDefault return null when nothing
        // qualifies, so that creature is simply not spawned.
        foreach(var pack in plan)
            foreach(string kind in pack.Pack)
                if(Enumerable.Range(-5,11).SelectMany(y=>Enumerable.Range(-5,11).Select(x=>new Tile(pack.Anchor.X+x,pack.Anchor.Y+y))).OrderBy(t=>CampaignWorld.Distance(t,pack.Anchor)).ThenBy(t=>(t.X*17+t.Y*31)%23).Cast<Tile?>().FirstOrDefault(t=>reachable.Contains(t.GetValueOrDefault())&&At(t!.Value) is Ground.Grass or Ground.ForestPath or Ground.Ice&&!ThemeOccupied(t.Value)&&!Interiors.Any(h=>h.Contains(t.Value))&&!townTiles.Any(p=>CampaignWorld.Distance(p,t.Value)<7)&&Exits.Keys.All(e=>CampaignWorld.Distance(e,t.Value)>=8)&&Mobs.All(m=>CampaignWorld.Distance(m.Position,t.Value)>=4&&CampaignWorld.Distance(m.Home,t.Value)>=4&&CampaignWorld.Distance(m.SpawnHome,t.Value)>=4)) is Tile at){
                    // The ground is saved before Spawn and written back afterwards, so whatever
                    // Spawn puts on the tile is replaced by the original terrain.
                    Ground original=At(at); Creature c=Spawn(kind,at.X,at.Y,pack.TargetLevel,null,false,4);
                    Tiles[at.X,at.Y]=original;
                    c.HomeRadius=7;c.FrostmereWildernessAddition=true;
                }
        frostmerePopulationRevision=1;
    }

    private void BuildFrozenFrontier()
    {
        // The up-exit sits on the same snowfield tiles, (62,20) and (108,58), that lead down into
        // depths 9 and 10.
        if(Depth is 9 or 10){
            BuildDistinctDungeon();
            Exits[Up]=new(8,Depth==9?new(62,20):new(108,58));
            Tiles[Up.X,Up.Y]=Ground.Up;
            return;
        }
        if(Depth is 11 or 12){BuildMountain();return;}
        for(int x=0;x<Width;x++)for(int y=0;y<Height;y++){
            // The ice band follows a sine curve around row 76. At x=40, y=0, wind is about 85.7,
            // so rows 83–88 (distance under 3) are ice. An ellipse centred on (104,103) is also
            // iced.
            double wind=Math.Sin(x*.045+y*.022)*10+76;
            // A two-tile wall border rings the map, and noise-driven walls fill only the region
            // with x>158 and y<53.
            Tiles[x,y]=x<2||y<2||x>=Width-2||y>=Height-2?Ground.Wall:Math.Abs(y-wind)<3||Math.Pow((x-104)/26.0,2)+Math.Pow((y-103)/15.0,2)<1?Ground.Ice:x>158&&y<53&&(Math.Sin(x*.25+y*.14)+.65*Math.Sin(y*.37-x*.11))>.15?Ground.Wall:Ground.Grass;
        }
        Rooms.Add(new("The White Threshold · levels 5–6",2,16,35,47,0));
        Rooms.Add(new("Glasswind March · levels 7–10",37,5,45,65,0));
        Rooms.Add(new("The Dead Glacier · levels 11–14",82,8,49,65,0));
        Rooms.Add(new("The Starved East · levels 15–18",131,4,59,120,0));
        Tile[] route={new(8,35),new(29,39),new(49,29),new(62,20),new(78,44),new(108,58),new(119,78),FrostTown};
        for(int i=1;i<route.Length;i++)Road(route[i-1],route[i],1);
        Road(new(108,58),new(144,52),1);Road(new(144,52),MountainGate,1);Road(new(49,29),new(58,87),1);Road(new(58,87),new(100,105),1);Road(new(100,105),FrostTown,1);
        // Path tiles laid so far become ForestPath, which the population pass accepts as spawn
        // ground.
        for(int x=0;x<Width;x++)for(int y=0;y<Height;y++) if(Tiles[x,y]==Ground.Path) Tiles[x,y]=Ground.ForestPath;
        Clearing("Threshold shelter",8,35,3,Ground.ForestPath);
        FrontierTown(FrostTown,"Emberwatch",false);
        Residents.Add(new("Emberwatch Healer",Service.Healer,new(143,85),"healer",false));
        Residents.Add(new("Emberwatch wanderer",Service.Citizen,new(140,85),"merchant",false){Role="wanderer"});
        Prop(new(142,83),205,"The last warm hearth");
        // Only the region-0 link is a Portal tile. The links to regions 9, 10 and 11 become Down
        // tiles, all arriving at (4,15).
        foreach(var portal in new (Tile Tile,RegionExit Exit)[]{(new(8,35),new RegionExit(0,ForestPortal)),(new(62,20),new RegionExit(9,new(4,15))),(new(108,58),new RegionExit(10,new(4,15))),(new(MountainGate.X,MountainGate.Y),new RegionExit(11,new(4,15)))})
        {Tiles[portal.Tile.X,portal.Tile.Y]=portal.Exit.Region==0?Ground.Portal:Ground.Down;Exits[portal.Tile]=portal.Exit;}
        // The fixed seed makes camp jitter and spawn positions repeat on every build.
        var frostCamp=new Random(9821);
        for(int x=22;x<Width-10;x+=16)
            for(int y=18;y<Height-10;y+=20){
                Tile t=new(x+frostCamp.Next(4),y+frostCamp.Next(5));
                if(Open(t)&&At(t)!=Ground.Ice&&townTiles.All(p=>CampaignWorld.Distance(p,t)>=6)&&Exits.Keys.All(e=>CampaignWorld.Distance(e,t)>=7)){
                    // The level rises with the column: x=22 gives 5, x=86 gives 10, x=118 gives
                    // 13. The species switches at x 70 and 125, so x=134 is a level-13 rimegiant.
                    int target=x<38?5:x<70?7:x<105?10:x<135?13:16;
                    Spawn(x<70?"frostwolf":x<125?"snowgoblin":"rimegiant",t.X,t.Y,target,null,false,null);
                    // With y starting at 18 and stepping by 20, y%3==0 holds for rows 18, 78,
                    // 138…. The cultist offset tile is checked only with Open, not against towns
                    // or exits.
                    if(x>60&&y%3==0&&Open(new(t.X+3,t.Y+2)))Spawn("frostcultist",t.X+3,t.Y+2,target+1,null,false,null);
                }
            }
        foreach(Tile tile in new Tile[]{new(19,31),new(45,32),new(79,48),new(111,62),new(163,32)})if(Open(tile))Prop(tile,202,"Wind-carved ice spire");
        foreach(Tile t in new Tile[]{new(58,18),new(104,55),new(170,21)})Prop(t,204,"Buried monument");
        for(int x=16;x<Width-12;x+=13)for(int y=12;y<Height-12;y+=17){Tile t=new(x+y%5,y);
            // This runs after the camps so that props keep at least 3 tiles from every spawned
            // mob.
            if(At(t)==Ground.Grass&&!InTown(t)&&Exits.Keys.All(e=>CampaignWorld.Distance(e,t)>=5)&&Mobs.All(m=>CampaignWorld.Distance(m.Position,t)>=3)){
                if((x+y)%3==0)Props.Add(new(t,307,"Bones in the whiteout",Ground.Grass,1,1));
                else if(At(new(t.X+1,t.Y))==Ground.Grass&&At(new(t.X,t.Y+1))==Ground.Grass&&At(new(t.X+1,t.Y+1))==Ground.Grass){Props.Add(new(t,202,"Wind-carved ice outcrop",Ground.Grass,2,2));for(int dy=0;dy<2;dy++)for(int dx=0;dx<2;dx++)Tiles[t.X+dx,t.Y+dy]=Ground.Furniture;}
            }}
        Residents.Add(new("The last waywatcher",Service.Citizen,new(10,35),"healer",false){Role="winterwarning"});
        DressSettlements();
    }
    void BuildMountain()
    {
        for(int x=0;x<Width;x++)for(int y=0;y<Height;y++)Tiles[x,y]=Ground.Wall;
        // Everything starts as wall, so the map is only the route Road carves between the
        // waypoints plus the summit clearing.
        Tile[] route=Depth==11?[Up,new(12,35),new(27,35),new(27,12),new(43,12),new(43,35),new(55,35)]:[Up,new(14,15),new(22,29),new(39,29),new(40,13)];
        for(int i=1;i<route.Length;i++)Road(route[i-1],route[i],2);
        Tile summit=Depth==11?new(51,32):new(39,18);
        Clearing(Depth==11?"Skeld's wind-scoured shelf":"Throne of the White Silence",summit.X,summit.Y,Depth==11?6:10,Ground.Ice);
        Rooms.Add(new(Depth==11?"The Shatterspine switchbacks":"The breathless summit",1,1,Width-2,Height-2,7));
        Tiles[Up.X,Up.Y]=Ground.Up;
        Exits[Up]=Depth==11?new(8,MountainGate):new(11,new(56,32));
        if(Depth==11){Tiles[56,32]=Ground.Down;Exits[new(56,32)]=new(12,Up);}
        // Guards stand on the inner waypoints only, skipping Up and the final point: five
        // sentinels on depth 11 and three wraiths on depth 12.
        for(int i=1;i<route.Length-1;i++)Spawn(Depth==11?"icesentinel":"icewraith",route[i].X,route[i].Y,Depth==11?16:19,null,false,null);
        var boss=Spawn(Depth==11?"rimedrake":"icedragon",summit.X,summit.Y,Depth==11?18:21,Depth==11?"Skeld, the Rimewing":"Vaelrith, the White Silence",false,null);Adventurer.Add(boss.Carried,Depth==11?"drake-hide":"ice-dragon-hide",2);
        // SpawnLoot is rebuilt from Carried after the hide is added, so the boss's loot includes
        // the two hides.
        boss.SpawnLoot.Clear();foreach(var kv in boss.Carried)boss.SpawnLoot[kv.Key]=kv.Value;
    }
    public List<TemporaryIceWall> IceWalls=>temporaryIceWalls??=[];
    /// <summary>
    /// A wall blocks only until its Expires time passes against the current UTC clock. Expired
    /// entries stay in the list, and they are not pruned here.
    /// </summary>
    public bool IceBlocked(Tile tile)=>temporaryIceWalls is { } walls&&walls.Any(w=>w.Position==tile&&w.Expires>DateTimeOffset.UtcNow);
    /// <summary>
    /// Each depth in [PaleFirst, PaleLast) has exactly one weak tile, indexed by Depth-PaleFirst.
    /// </summary>
    public bool FragileIce(Tile at)=>Depth is >= PaleFirst and < PaleLast&&at==PaleWeakIce[Depth-PaleFirst];
    void BuildSanctuary()
    {
        // The sanctuary is a walled 20×16 room on open water: walls on the border of x 10–29 and y
        // 7–22, floor inside.
        for(int y=0;y<Height;y++)for(int x=0;x<Width;x++)Tiles[x,y]=Ground.Water;
        for(int y=7;y<=22;y++)for(int x=10;x<=29;x++)Tiles[x,y]=x==10||x==29||y==7||y==22?Ground.Wall:Ground.Floor;
        for(int y=11;y<=21;y++)for(int x=19;x<=20;x++)Tiles[x,y]=Ground.Path;
        Tiles[19,9]=Ground.Furniture;Tiles[20,9]=Ground.Furniture;
        // Six furniture pillars sit in two columns at rows 11, 16 and 20.
        foreach(int x in new[]{13,26})foreach(int y in new[]{11,16,20})Tiles[x,y]=Ground.Furniture;
        Residents.Add(new("Malistre",Service.Sage,new(21,11),"jettison",false){Role="jettison"});
        RefreshGmDecor();
    }
    void AddGreywindGate()
    {
        Road(new(136,68),GreywindGate,0);
        // The portal tile is written after Clearing, so the clearing's path ground does not
        // replace the gate.
        Clearing("Greywind crossing · level 5+",GreywindGate.X,GreywindGate.Y,2,Ground.Path);Tiles[GreywindGate.X,GreywindGate.Y]=Ground.Portal;Exits[GreywindGate]=new(GreywindRegion,GreywindEntry);
        Residents.Add(new("Greywind Roadwarden",Service.Citizen,new(149,67),"trainer",false){Role="greywindwarning"});
    }
}
