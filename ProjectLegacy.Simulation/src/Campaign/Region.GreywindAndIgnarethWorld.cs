/*
 * Lays out the Greywind March surface map and the Ignareth levels beyond it, and re-applies later
 * changes to regions that were already built. BuildGreywindMarch fills every tile from
 * position-based formulas, then adds zones, roads, a town, encounters and landmarks, with each
 * side site joined back to the road network. RefreshIgnarethApproach moves rope anchors, fits the
 * inn on depth 0 and, once per Greywind region, cuts the pass to the ridge, using a revision
 * counter so the pass is not cut again. BuildIgnarethWorld starts each level as solid wall, lets a
 * builder for that depth carve it with IgnTrail and IgnPocket, and then places ropes and hazard
 * scenery. IgnSpawn places each creature on the nearest open tile that meets its clearance rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    private void BuildGreywindMarch()
    {
        for(var x=0;x<Width;x++)for(var y=0;y<Height;y++)
        {
            // The outer band three tiles wide becomes water, which closes off the map edge.
            var edge=x<3||y<3||x>=Width-3||y>=Height-3;
            // The river's centre column meanders as 62 plus 12 times sin(0.07y). At y=0 the centre
            // is 62, so the tiles with |x-62|<3, x=60 to 64, are water.
            var river=62+Math.Sin(y*.07)*12;
            var water=edge||Math.Abs(x-river)<3;
            // The hash depends only on the coordinates, so each rebuild gives the same forest.
            // Masking with int.MaxValue keeps it non-negative, so hash%100 falls in 0 to 99 and
            // about 60% of the tiles in the forest bands become trees.
            var hash=(x*73856093^y*19349663)&int.MaxValue;
            var forest=(x>34&&x<58||y>88&&x<115||y<38&&x>80)&&hash%100<60;
            var rock=x>159&&y<55&&Math.Sin(x*.16)+Math.Cos(y*.2)>.45;
            // Water wins over rock, rock over forest, and grass fills the rest.
            Tiles[x,y]=water?Ground.Water:rock?Ground.Concrete:forest?Ground.Tree:Ground.Grass;
        }
        Rooms.Add(new DungeonRoom("Westwatch heath · levels 5–6",4,41,43,47,0));
        Rooms.Add(new DungeonRoom("The Rainwood · levels 7–8",39,13,53,104,0));
        Rooms.Add(new DungeonRoom("Broken-banner marches · levels 9–11",86,14,44,100,0));
        Rooms.Add(new DungeonRoom("Thornwatch frontier · levels 12–14",130,8,57,109,0));
        // The main road runs through these waypoints in order, from the entry to Thornwatch and on
        // east. It is drawn with a last argument of 1, while every side road uses 0.
        Tile[] road={GreywindEntry,new Tile(31,64),new Tile(45,70),new Tile(70,70),new Tile(88,58),new Tile(108,58),new Tile(119,76),Thornwatch,new Tile(173,76)};
        for(var i=1;i<road.Length;i++)Road(road[i-1],road[i],1);
        // These side loops leave the main road at one waypoint and rejoin it at another, here from
        // (45,70) to (108,58) and below from (70,70) to (119,76).
        Road(new Tile(45,70),new Tile(49,33),0);Road(new Tile(49,33),new Tile(102,30),0);Road(new Tile(102,30),new Tile(108,58),0);
        Road(new Tile(70,70),new Tile(83,101),0);Road(new Tile(83,101),new Tile(119,94),0);Road(new Tile(119,94),new Tile(119,76),0);
        FrontierTown(Thornwatch,"Thornwatch",true);
        Residents.Add(new Resident("Thornwatch Healer",Service.Healer,new Tile(136,77),"healer",false));
        Residents.Add(new Resident("Greywind Returning Scout",Service.Citizen,new Tile(15,65),"trainer",false){Role="greywindwarning"});
        Clearing("The westward crossing",GreywindEntry.X,GreywindEntry.Y,3,Ground.Path);
        Tiles[GreywindEntry.X,GreywindEntry.Y]=Ground.Portal;
        // The entry tile is a portal whose exit leads to region 0, landing at GreywindGate.
        Exits[GreywindEntry]=new RegionExit(0,GreywindGate);
        var encounters=new (Tile At,string Kind,int Level,string Label)[]
        {
            (new Tile(23,52),"wolf",5,"Rain-swept wolf hollow"),(new Tile(32,77),"boar",5,"Westwatch tusker glade"),(new Tile(43,47),"bear",6,"Old cedar bear den"),
            (new Tile(49,89),"wolf",6,"Greygrass ridge"),(new Tile(56,25),"bandit",7,"The broken tollhouse"),(new Tile(76,40),"boar",7,"Rainwood rooting ground"),
            (new Tile(83,84),"bear",8,"The fallen cedar"),(new Tile(101,41),"orc",9,"Red-banner camp"),(new Tile(102,91),"hobgoblin",10,"Ironfang supply camp"),
            (new Tile(117,25),"cultist",11,"The rain altar"),(new Tile(155,110),"orc",12,"The long watch"),(new Tile(174,57),"hobgoblin",13,"Blackbanner redoubt"),
            (new Tile(176,91),"cultist",14,"Stormglass ruin")
        };
        foreach(var (at,kind,level,label) in encounters)
        {
            // The scan covers interior tiles from 3 to size-4 and finds the nearest plain Path
            // tile outside towns that is not an exit. First throws if no tile qualifies.
            var from=Enumerable.Range(3,Width-6).SelectMany(x=>Enumerable.Range(3,Height-6).Select(y=>new Tile(x,y)))
                .Where(t=>At(t)==Ground.Path&&!InTown(t)&&!Exits.ContainsKey(t)).OrderBy(t=>CampaignWorld.Distance(t,at)).First();
            Road(from,at,0);
            Clearing(label,at.X,at.Y,3,Ground.ForestPath);
            Spawn(kind,at.X,at.Y,level);
            // Humanoid sites become camps with a 2x1 shelter two rows above. Its tiles are set to
            // Furniture so they block movement, and a second guard spawns two tiles down and
            // right: a skeleton for cultists, an orc for the rest.
            if(kind is "orc" or "hobgoblin" or "bandit" or "cultist")
            {
                Camps.Add(at);
                Props.Add(new TownProp(new Tile(at.X-1,at.Y-2),602,label+" shelter",Ground.ForestPath,2,1));
                Tiles[at.X-1,at.Y-2]=Tiles[at.X,at.Y-2]=Ground.Furniture;
                Spawn(kind=="cultist"?"skeleton":"orc",at.X+2,at.Y+2,level);
            }
            else Props.Add(new TownProp(new Tile(at.X+2,at.Y-2),305,"Rainwood undergrowth",Ground.ForestPath));
        }
        var landmarks=new (Tile At,string Name)[]{(new Tile(46,99),"The courier's broken wagon"),(new Tile(86,28),"The rainwatch memorial"),(new Tile(111,107),"The last southward beacon")};
        foreach(var (at,name) in landmarks)
        {
            // Landmarks join the nearest main-road waypoint, not the nearest path tile.
            var from=road.OrderBy(t=>CampaignWorld.Distance(t,at)).First();
            Road(from,at,0);
            Clearing(name,at.X,at.Y,2,Ground.ForestPath);
            Props.Add(new TownProp(at,704,name,Ground.ForestPath));
        }
        DressSettlements();
        AddStoryContent();
    }
    /// <summary>
    /// These three collections are created on first read and kept in their backing fields.
    /// </summary>
    public IgnarethCacheState IgnarethCache => ignarethCache ??= new IgnarethCacheState();
    public List<IgnarethHazard> IgnarethHazards => ignarethHazards ??= new List<IgnarethHazard>();
    public Dictionary<string, IgnarethFirstKill> IgnarethFirstKills => ignarethFirstKills ??= new Dictionary<string, IgnarethFirstKill>();
    private void RefreshIgnarethRopeAnchors()
    {
        // Pale glacier levels take their ropes from PaleRopes and get no anchor changes here.
        if(PaleGlacier)return;
        foreach(var rope in Ropes)
        {
            var old=IgnarethTravel.OriginalLanding(rope.Id);
            // The old landing is cleared only while it still leads to the rope's region, and its
            // stair tile reverts to Path.
            if(Exits.TryGetValue(old,out var exit)&&exit.Region==rope.DestinationRegion)
            {
                Exits.Remove(old);
                if(At(old) is Ground.Up or Ground.Down)Tiles[old.X,old.Y]=Ground.Path;
            }
            Props.RemoveAll(p=>p.Position==old&&p.Art is 1000 or 1001);
            Exits[rope.Anchor]=new RegionExit(rope.DestinationRegion,rope.Destination);
            Tiles[rope.Anchor.X,rope.Anchor.Y]=rope.Ascending?Ground.Up:Ground.Down;
            // The rope prop is added only when none is present, so repeated refreshes leave one
            // prop per anchor.
            if(!Props.Any(p=>p.Position==rope.Anchor&&p.Art is 1000 or 1001))Props.Add(new TownProp(rope.Anchor,rope.Ascending?1000:1001,rope.Name,Ground.Path));
        }
    }
    internal void ApplyIgnarethInn()
    {
        // This runs only on depth 0. The check for an existing interior makes a second call do
        // nothing.
        if(Depth!=0||Interiors.Any(i=>i.Name=="The Copper Kettle"))return;
        // This clears props overlapping x 22 to 31, y 23 to 32, before the hall is built.
        Props.RemoveAll(p=>Enumerable.Range(22,10).Any(x=>Enumerable.Range(23,10).Any(y=>p.Contains(new Tile(x,y)))));
        Hall("The Copper Kettle",22,23,10,9,6,"Maela",Service.Sage,7,null,"ignareth-bard");
        // This removes every prop that carries the inn's name.
        Props.RemoveAll(p=>p.Name=="The Copper Kettle");
        Tiles[29,25]=Ground.Floor;
        // Relies on Hall having added Maela. If it has not, FindIndex gives -1 and the list
        // indexer throws.
        var bard=Residents.FindIndex(n=>n.Name=="Maela");
        Residents[bard]=Residents[bard] with {Position=new Tile(24,28),Art="healer"};
        Residents.Add(new Resident("Dagny",Service.Sage,new Tile(29,28),"merchant",false){Role="ignareth-survivor"});
        Residents.Add(new Resident("Merrin / Innkeeper",Service.Citizen,new Tile(25,25),"merchant",false){Role="ignareth-innkeeper"});
        Furnish(new Tile(23,24),1011,"The Copper Kettle bar",3,1);
        Furnish(new Tile(23,26),1003,"The Kettle's iron hearth",1,1);
        Furnish(new Tile(26,27),1012,"A shared table, bread and tankards",2,1);
        Furnish(new Tile(25,28),1014,"A stool beside Maela",1,1);
        Furnish(new Tile(28,29),1014,"Dagny's empty stool",1,1);
        Furnish(new Tile(23,30),503,"Travellers' blankets and stored casks",1,1);
        // A wall column at x=28, y 24 to 26, sets off the sleeping alcove.
        for(var y=24;y<=26;y++)Tiles[28,y]=Ground.Wall;
        Furnish(new Tile(29,24),1013,"A bed in the sleeping alcove",2,2);
        Prop(new Tile(30,30),9,"Inn lantern");
        // A concrete walk runs from (27,32) east to x=34, then south to y=43.
        for(var x=27;x<=34;x++)Tiles[x,32]=Ground.Concrete;
        for(var y=32;y<=43;y++)Tiles[34,y]=Ground.Concrete;
        // Town tiles are the inn block, x 22 to 31 by y 23 to 32, plus the whole x=34 column from
        // y 23 to 43.
        for(var x=22;x<35;x++)for(var y=23;y<=43;y++)if(x<=31&&y<=32||x==34)townTiles.Add(new Tile(x,y));
        // Loot the new walls covered is moved to a reachable tile.
        foreach(var loot in Loot)loot.Position=IgnarethInnArrival(loot.Position);
    }
    internal Tile IgnarethInnArrival(Tile old)
    {
        // The tile is returned unchanged off depth 0, outside the inn box, or when it is still
        // Open. Otherwise the result is the nearest tile TenReach finds from (27,32), the start of
        // the walk.
        if(Depth!=0||old.X is < 22 or > 31||old.Y is < 23 or > 31||Open(old))return old;
        return TenNearest(TenReach(new Tile(27,32)),old);
    }
    /// <summary>
    /// Depends on the depth constants from ThawingVein to IgnarethThroat being in one ascending
    /// run.
    /// </summary>
    public bool IgnarethLand => Depth is >= ThawingVein and <= IgnarethThroat;
    /// <summary>
    /// Pale glacier levels index PaleRopes by their offset from PaleFirst.
    /// </summary>
    public IReadOnlyList<RopeLink> Ropes => PaleGlacier ? PaleRopes[Depth - PaleFirst] : IgnarethTravel.RopesFor(Depth);
    public RopeLink RopeAt(Tile at) => Ropes.FirstOrDefault(r => r.Anchor == at);
    public void RefreshIgnarethApproach()
    {
        RefreshIgnarethRopeAnchors();
        RefreshWideVaults();
        if (Depth == 0) ApplyIgnarethInn();
        // Other depths and already-upgraded Greywind regions only get RefreshBetaPolish. Both
        // branches end with it.
        if (Depth != GreywindRegion || ignarethApproachRevision >= 1) { RefreshBetaPolish(); return; }
        Tile raven = IgnarethMarchGate, cairn = new(155, 19);
        // The pass leaves the main-road waypoint (108,58) and climbs north-east to the march gate.
        IgnTrail(Ground.Path,1,new Tile(108,58),new Tile(121,49),new Tile(132,39),new Tile(145,33),new Tile(151,24),raven);
        IgnPocket(raven,3,3,Ground.Path,.5);
        // The gate lands on (7,39), the ridge's first trail node, where BuildIgnarethRidge puts
        // the exit back down.
        Exits[raven] = new RegionExit(IgnarethRidge, new Tile(7,39)); Tiles[raven.X,raven.Y]=Ground.Up;
        StorySites.Add(new StorySite("ignareth-northern-pass","The Northward Cairn",Depth,cairn,"FROSTMERE FAR RIDGE. A weathered hand points beyond the mountain spine. Beneath it: Where the ice melts without sunlight, follow the warm breath of the stone.",707));
        ignarethApproachRevision=1; RefreshBetaPolish();
    }
    private void BuildIgnarethWorld()
    {
        AdventureRevision = 1; updateNineRevision = 1;
        // Builders carve open ground out of solid wall, so any tile they never touch stays
        // impassable.
        for (var y=0;y<Height;y++) for(var x=0;x<Width;x++) Tiles[x,y]=Ground.Wall;
        switch(Depth){
            case IgnarethRidge: BuildIgnarethRidge();break;
            case ThawingVein: BuildThawingVein();break;
            case IgnarethBase: BuildAshenFoothills();break;
            case IgnarethTerraces: BuildScorchedTerraces();break;
            case IgnarethShelf: BuildCalderaShelf();break;
            case IgnarethThroat: BuildIgnarethThroat();break;
        }
        // Each rope gets a small pocket at its original landing, then an exit, a stair tile and a
        // prop at its anchor.
        foreach(var r in Ropes){IgnPocket(IgnarethTravel.OriginalLanding(r.Id),3,2.5,Ground.Path,.2);Exits[r.Anchor]=new RegionExit(r.DestinationRegion,r.Destination);Tiles[r.Anchor.X,r.Anchor.Y]=r.Ascending?Ground.Up:Ground.Down;Props.Add(new TownProp(r.Anchor,r.Ascending?1000:1001,r.Name,Ground.Path));}
        // Hazard scenery is placed only where the tile is Open. A point that a layout change walls
        // off is skipped without notice.
        switch(Depth){case ThawingVein:foreach(var h in new[]{new Tile(52,20)})if(Open(h))IgnScenery(h,1008,"Breathing steam fissure");break;
        case IgnarethBase:foreach(var h in new[]{new Tile(39,59),new Tile(73,34)})if(Open(h))IgnScenery(h,1008,"Breathing steam fissure");foreach(var h in new[]{new Tile(67,48)})if(Open(h))IgnScenery(h,1009,"Loose stone beneath a fractured overhang");break;
        case IgnarethTerraces:foreach(var h in new[]{new Tile(65,30),new Tile(30,48)})if(Open(h))IgnScenery(h,1008,"Breathing steam fissure");foreach(var h in new[]{new Tile(13,29)})if(Open(h))IgnScenery(h,1009,"Loose stone beneath a fractured overhang");break;
        case IgnarethShelf:foreach(var h in new[]{new Tile(37,46),new Tile(57,34)})if(Open(h))IgnScenery(h,1008,"Breathing steam fissure");foreach(var h in new[]{new Tile(31,12)})if(Open(h))IgnScenery(h,1009,"Loose stone beneath a fractured overhang");break;
        case IgnarethThroat:foreach(var h in new[]{new Tile(11,23),new Tile(39,19),new Tile(48,25)})if(Open(h))IgnScenery(h,1008,"Breathing steam fissure");foreach(var h in new[]{new Tile(17,13)})if(Open(h))IgnScenery(h,1009,"Loose stone beneath a fractured overhang");break;}
    }
    private void IgnTrail(Ground ground,int radius,params Tile[] nodes)
    {
        // Stamp fills the disc x²+y²<=r²+1. Radius 0 fills one tile, radius 1 a full 3x3 block,
        // and radius 2 a 5x5 block without its corners. Tiles outside the map are skipped.
        void Stamp(Tile p){for(var y=-radius;y<=radius;y++)for(var x=-radius;x<=radius;x++)if(x*x+y*y<=radius*radius+1&&Inside(new Tile(p.X+x,p.Y+y)))Tiles[p.X+x,p.Y+y]=ground;}
        // Each pass moves one step in X and then one in Y, stamping after each, so the line
        // zigzags. For example, (0,0) to (2,1) visits (1,0), (1,1) and (2,1).
        for(var i=1;i<nodes.Length;i++){var c=nodes[i-1];Stamp(c);while(c!=nodes[i]){if(c.X!=nodes[i].X){c=new Tile(c.X+Math.Sign(nodes[i].X-c.X),c.Y);Stamp(c);}if(c.Y!=nodes[i].Y){c=new Tile(c.X,c.Y+Math.Sign(nodes[i].Y-c.Y));Stamp(c);}}}
    }
    private void IgnPocket(Tile c,double rx,double ry,Ground ground,double phase=0)
    {
        // The box is clamped to 2..size-3 so the two-tile border stays untouched. The edge wobbles
        // because the threshold 1+0.13sin(3θ+phase)+0.07cos(5θ-phase) ranges from 0.8 to 1.2, and
        // phase changes the shape.
        for(var y=Math.Max(2,c.Y-(int)ry-2);y<=Math.Min(Height-3,c.Y+(int)ry+2);y++)for(var x=Math.Max(2,c.X-(int)rx-2);x<=Math.Min(Width-3,c.X+(int)rx+2);x++){var u=(x-c.X)/rx;var v=(y-c.Y)/ry;var angle=Math.Atan2(v,u);if(u*u+v*v<1+.13*Math.Sin(angle*3+phase)+.07*Math.Cos(angle*5-phase))Tiles[x,y]=ground;}
    }
    private void IgnExit(Tile at,int destination,Tile landing,Ground ground=Ground.Down)
    {Exits[at]=new RegionExit(destination,landing);Tiles[at.X,at.Y]=ground;}
    private void IgnScenery(Tile at,int art,string label,bool blocking=false,int width=1,int height=1)
    {
        Props.Add(new TownProp(at,art,label,At(at),width,height));
        // Blocking scenery turns its footprint into Furniture. The prop keeps the ground that was
        // there before.
        if(blocking)for(var y=at.Y;y<at.Y+height;y++)for(var x=at.X;x<at.X+width;x++)Tiles[x,y]=Ground.Furniture;
    }
    private void IgnRuin(string name,Tile center,int width=7,int height=6)
    {
        // The top-left corner comes from integer halves, so a ruin 7 wide centred on x=20 starts
        // at x=17.
        var x=center.X-width/2;var y=center.Y-height/2;Rooms.Add(new DungeonRoom(name,x,y,width,height,0));Interiors.Add(new TownInterior(name,x,y,width,height,0));
        // The border is Concrete except for two doorways: three bottom tiles within one of centre
        // X, and the left column from centre Y down.
        for(var yy=y;yy<y+height;yy++)for(var xx=x;xx<x+width;xx++){bool edge=xx==x||xx==x+width-1||yy==y||yy==y+height-1;bool door=yy==y+height-1&&Math.Abs(xx-center.X)<=1||xx==x&&yy>=center.Y;Tiles[xx,yy]=edge&&!door?Ground.Concrete:Ground.Floor;}
    }
    private void IgnSpawn(string kind, Tile near, int clearance = 3)
    {
        // Large kinds need a 3x3 footprint that is all Open and not water or ice.
        int size = kind is "kharzun" or "vharaxis" ? 3 : 1;
        // A candidate must keep 7 tiles from exits, ropes and residents and 5 from the depth's
        // nook, which applies from IgnarethBase down. Ties are broken by Y and then X, so
        // placement is repeatable.
        var at = Enumerable.Range(2, Width - 4).SelectMany(x => Enumerable.Range(2, Height - 4).Select(y => new Tile(x, y)))
            .Where(t => Enumerable.Range(0, size).All(dx => Enumerable.Range(0, size).All(dy => Open(new Tile(t.X + dx, t.Y + dy)) && At(new Tile(t.X + dx, t.Y + dy)) is not (Ground.Water or Ground.Ice)))
                && !Safe(t) && Exits.Keys.All(e => CampaignWorld.Distance(e, t) >= 7) && Ropes.All(r => CampaignWorld.Distance(r.Anchor, t) >= 7) && (Depth < IgnarethBase || CampaignWorld.Distance(IgnarethNooks[Depth - IgnarethBase], t) >= 5) && Residents.All(n => CampaignWorld.Distance(n.Position, t) >= 7) && Mobs.All(m => CampaignWorld.Distance(m.Position, t) >= clearance) && Props.All(p => !p.Contains(t)))
            .OrderBy(t => CampaignWorld.Distance(t, near)).ThenBy(t => t.Y).ThenBy(t => t.X).First();
        // The spawn throws rather than letting an encounter drift more than 9 tiles from its
        // intended spot.
        if (CampaignWorld.Distance(at, near) > 9) throw new InvalidOperationException($"Ignareth encounter displaced too far: {Depth} {kind} {near} -> {at}");
        // Without a shared allocator, IDs are Depth*10000 plus a counter, so the first creature on
        // depth 3 gets 30001.
        Mobs.Add(IgnarethEncounters.Create(kind, Shared?.NextCreatureId() ?? Depth * 10000 + ++nextCreatureId, Depth, at));
    }
    private void IgnPack(Tile center, params string[] kinds)
    {
        // Members go on a two-column grid three tiles apart: offsets (0,0), (3,0), (0,3), (3,3).
        for (var i = 0; i < kinds.Length; i++) IgnSpawn(kinds[i], new Tile(center.X + i % 2 * 3, center.Y + i / 2 * 3));
    }
    private void BuildIgnarethRidge()
    {
        Tile warm=new(32,9),annex=new(56,8), marchGate=IgnarethMarchGate;
        Tile[] trail={new Tile(7,39),new Tile(16,35),new Tile(13,26),new Tile(24,22),new Tile(29,29),new Tile(40,25),new Tile(39,16),new Tile(49,12),annex};
        IgnTrail(Ground.Ice,2,trail);
        IgnPocket(new Tile(15,31),7,6,Ground.Ice,.4);IgnPocket(new Tile(37,24),7,5,Ground.Ice,1.8);
        // The one-tile Path centre line is drawn after the wide ice trail and pockets, so it stays
        // on top.
        IgnTrail(Ground.Path,0,trail);IgnTrail(Ground.Ice,1,new Tile(24,22),new Tile(24,13),warm);IgnPocket(warm,4,3,Ground.Path,2);
        IgnExit(new Tile(7,39),GreywindRegion,marchGate,Ground.Down);
        IgnExit(annex,ThawingVein,new Tile(6,10));
        StorySites.Add(new StorySite("ignareth-far-ridge","The Warm Cairn",Depth,warm,"The cairn is bare of snow. Meltwater runs uphill for the width of a finger, drawn into a breathing crack. Beyond the spine, the northern sky glows without a sunrise.",707));
        Rooms.Add(new DungeonRoom("The far-facing saddle",7,6,53,36,5));
        // The original ground is read first, an ice pocket is carved if the tile is closed, and
        // after the spawn the tile is restored, except that Wall becomes Ice.
        foreach(var p in new[]{new Tile(17,29),new Tile(32,28),new Tile(43,17)}){var g=At(p);if(!Open(p))IgnPocket(p,2,2,Ground.Ice);Spawn("wolf",p.X,p.Y,12,"Rimeback ridge wolf");Tiles[p.X,p.Y]=g==Ground.Wall?Ground.Ice:g;}
    }
}
