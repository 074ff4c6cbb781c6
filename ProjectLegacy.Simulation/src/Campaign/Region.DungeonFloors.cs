/*
 * Builds the hand-laid floors of the campaign's dungeon depths, then tidies their doors and
 * population. BuildDistinctDungeon walls the whole region and carves each depth's rooms and caves.
 * It then runs corridors through an ordered list of waypoints that starts at the up stair, and
 * seeds encounters, a guardian, props, doors and a supply pack onto what it carved.
 * PolishDungeonEncounters works on the tiles and mobs already present. It turns unflanked doors
 * into floor, then adds inhabitants on tiles reachable from the stairs and exits, each copied from
 * the nearest regular mob.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    void BuildDistinctDungeon()
    {
        // Rooms, mobs, loot and props are dropped and every tile becomes wall, so each carve below
        // cuts into solid rock.
        Rooms.Clear(); Mobs.Clear(); Loot.Clear(); Props.Clear();
        for (int x = 0; x < Width; x++)
            for (int y = 0; y < Height; y++) Tiles[x,y] = Ground.Wall;
        // Each case appends its stops in travel order; the loop after the switch links each stop
        // to the next.
        var waypoints = new List<Tile> { Up };
        switch (Depth)
        {
            case 1: // Floodwatch: reservoirs and the sluice barracks.
                CarveRoom("Floodwatch landing", 2,12,9,7,4);
                CarveRoom("The drowned reservoir", 13,5,23,23,4);
                // The water covers x 15..33 and y 7..25 inside a room spanning 13..35 by 5..27,
                // leaving a two-tile floor rim; the two Links then cut floor causeways across it
                // along x 24 and y 15.
                for (int x = 15; x < 34; x++) for(int y=7;y<26;y++) Tiles[x,y]=Ground.FoulWater;
                CarveRoom("Pumpkeeper's archive", 38,6,8,8,6); CarveRoom("The sluice barracks", 37,22,9,10,5);
                waypoints.AddRange(new[]{ new Tile(24,15), new Tile(41,10), new Tile(41,26), Down });
                Link(new Tile(24,5), new Tile(24,29),1); Link(new Tile(12,15), new Tile(36,15),1);
                // The exit is keyed by its tile, and the later loops stamp that tile as a down
                // stair.
                Exits[new Tile(25,27)] = new RegionExit(13, new Tile(4,15));
                break;
            case 2: // Ore floor, forge, barracks and a lava seam.
                var cave=new[]{("Ore sorting floor",3,4,12,7),("The chain forge",20,5,15,8),("Ironbound barracks",39,4,12,12),("Prison cells",7,24,13,10),("Coal stores",27,24,10,9),("Castellan's court",43,25,10,10)};
                // The last argument is 7 for names containing "forge", 6 for "court" and 5
                // otherwise, so "The chain forge" gets 7.
                foreach(var ca in cave)CarveRoom(ca.Item1, ca.Item2,ca.Item3,ca.Item4,ca.Item5,ca.Item1.Contains("forge")?7:ca.Item1.Contains("court")?6:5);
                waypoints.AddRange(new[]{ new Tile(8,7), new Tile(26,9), new Tile(45,9), new Tile(46,29), new Tile(31,28), new Tile(13,28), Down });
                // A one-tile lava column at x 29 from y 15 to 23.
                for(int y=15;y<24;y++)Tiles[29,y]=Ground.Lava;
                break;
            case 3: // Processional crypts.
                CarveRoom("Processional nave", 22,4,7,34,7);
                // yy runs 5, 17, 29, so each row's corridor at yy+3 (8, 20, 32) joins a gallery
                // and an ossuary across the nave at x 22..28.
                for (int i=0;i<3;i++){int yy=5+i*12; CarveRoom("Western burial gallery",5,yy,12,7,6); CarveRoom("Eastern ossuary",34,yy,12,7,6); Link(new Tile(10,yy+3), new Tile(40,yy+3),1);}
                waypoints.AddRange(new[]{new Tile(10,8), new Tile(25,8), new Tile(25,20), new Tile(40,32), Down});
                break;
            case 4: // Cinderheart caldera over a lake of embers.
                Cave("Cinderheart caldera", 32,22,28,19,Ground.Floor);
                // Same centre with smaller radii, carved second so the lava overwrites the
                // caldera's middle.
                Cave("Lake of embers", 32,22,14,11,Ground.Lava);
                waypoints.AddRange(new[]{new Tile(10,9), new Tile(32,6), new Tile(53,12), new Tile(53,31), new Tile(34,36), new Tile(12,30), Up});
                CarveRoom("Varkesh's hoard", 47,22,12,12,7);
                break;
            case 5: // Saltglass caves and submerged cathedral.
                Cave("Saltglass grotto", 12,16,10,12,Ground.Floor); Cave("The drowned cathedral", 34,25,14,13,Ground.Floor); Cave("Brine mirror", 49,12,10,9,Ground.Floor);
                Cave("Underground lake", 34,26,8,7,Ground.Water);
                waypoints.AddRange(new[]{new Tile(14,20), new Tile(27,17), new Tile(47,10), new Tile(52,28), Down});
                break;
            case 6: // Root hollows and a venom sink.
                // Hollow centres run x 9, 16, ... 51 with y alternating 12 and 28; the last one,
                // at (51,12), is the root throne.
                for (int i=0;i<7;i++){int x=9+i*7,y=12+(i%2)*16; Cave(i==6?"The root throne":"Root-tangled hollow", x,y,7,8,Ground.Floor); waypoints.Add(new(x,y));}
                Cave("Venom sink", 29,28,4,5,Ground.Acid);
                if (Depth == 6) Exits[new Tile(51,28)] = new RegionExit(14, Up);
                break;
            case 14: // Root islands around the heartroot sink.
                Cave("The heartroot sink", 31,23,25,18,Ground.Acid);
                var roots=new[]{new Tile(12,8),new Tile(26,8),new Tile(44,12),new Tile(50,29),new Tile(36,37),new Tile(15,34),new Tile(28,23)};
                foreach(var r in roots){Cave("Ancient root island",r.X,r.Y,5,4,Ground.Floor); waypoints.Add(r);}
                Link(new Tile(12,8),new Tile(15,34),1); Link(new Tile(26,8),new Tile(36,37),1);
                break;
            case 7: // Star lens, broken orrery and archives.
                // The wall ellipse shares the lens centre and puts solid rock back at its core.
                Cave("The star lens",29,23,16,16,Ground.Floor); Cave("Broken orrery",29,23,9,9,Ground.Wall);
                CarveRoom("Curator's library",3,3,15,8,6); CarveRoom("Solar chapel",40,5,13,9,7); CarveRoom("The burnt archive",40,32,14,10,6);
                waypoints.AddRange(new[]{new Tile(10,7), new Tile(29,8), new Tile(46,9), new Tile(45,23), new Tile(46,36), new Tile(29,38), new Tile(14,28), Up});
                break;
            case 9: // Rime hall, bell tower and frozen cloister.
                CarveRoom("Hall of the Rimebound",24,4,12,37,6); CarveRoom("Bell tower",43,5,15,15,7);
                CarveRoom("Frozen cloister",4,27,15,14,4);
                waypoints.AddRange(new[]{new Tile(10,32), new Tile(29,33), new Tile(29,13), new Tile(49,12), Down});
                break;
            case 10: // Crystal reliquary and four crystal chapels.
                Cave("Crystal reliquary",31,25,12,12,Ground.Floor);
                var shrines=new[]{new Tile(13,7), new Tile(48,8), new Tile(49,39), new Tile(13,40)};
                // Each chapel also gets a direct corridor to the reliquary centre, apart from the
                // waypoint route.
                foreach(var s in shrines){Cave("Crystal chapel",s.X,s.Y,8,7,Ground.Floor); Link(new Tile(31,25),s,1);}
                waypoints.AddRange(new[]{new Tile(13,7), new Tile(31,25), new Tile(49,39), Down});
                break;
            case 13:
                Cave("The green abyss",29,23,25,19,Ground.FoulWater);
                var sump=new[]{new Tile(9,15),new Tile(22,8),new Tile(43,13),new Tile(44,34),new Tile(19,35)};
                foreach(var s in sump){Cave("Sluice island",s.X,s.Y,5,5,Ground.Floor); waypoints.Add(s);} break;
        }
        // Depth 4 uses radius 2, a five-tile corridor, while every other depth uses the three-tile
        // width.
        for(int i=1;i<waypoints.Count;i++)Link(waypoints[i-1],waypoints[i],Depth==4?2:1);
        Link(Up,waypoints[1],1); Link(waypoints[^1],Down,1);
        // Stairs are stamped after the corridors so carved floor cannot erase them; from depth 4
        // on, no down-stair tile is set here.
        Tiles[Up.X,Up.Y]=Ground.Up; if(Depth<4)Tiles[Down.X,Down.Y]=Ground.Down;
        foreach(var exit in Exits.Keys.ToArray())Tiles[exit.X,exit.Y]=Ground.Down;
        // Depth-distinct encounters along the route and in room centres.
        int level=Depth switch{1=>2,2=>4,3=>6,4=>8,5=>6,6=>9,7=>13,9=>9,10=>14,13=>6,_=>13};
        var claimed=new List<Tile>();
        // Candidates are the route stops after Up, then room centres; a room at (38,6) sized 8 by
        // 8 offers (42,10).
        foreach(var candidate in Enumerable.Skip(waypoints,1).Concat(Rooms.Select(r=>new Tile(r.X+r.Width/2,r.Y+r.Height/2))))
        {
            // A spot is skipped unless it is open plain floor, at least 6 from Up and at least 7
            // from every spot already claimed.
            if(!Open(candidate)||At(candidate)!=Ground.Floor||CampaignWorld.Distance(Up,candidate)<6||
               claimed.Any(p=>CampaignWorld.Distance(p,candidate)<7))continue;
            claimed.Add(candidate);
            // The count after adding drives the mix: below depth 9 every third claimed spot is a
            // cultist, deeper floors other than 14 alternate frostcultist and icewraith.
            string assignment=Depth is 6 or 14?"orc":Depth>=9?(claimed.Count%2==0?"frostcultist":"icewraith"):(claimed.Count%3==0?"cultist":"skeleton");
            Spawn(assignment,candidate.X,candidate.Y,level);
        }
        // A coarse grid at y 5, 13, 21... and x 7, 16, 25... fills gaps at least 7 from Up and
        // from any mob home; at depth 1 (level 2) rats stay level 2 through Math.Max.
        for(int y=5;y<Height-4;y+=8)for(int x=7;x<Width-4;x+=9)
        {
            var t=new Tile(x,y);
            if(At(t)==Ground.Floor&&CampaignWorld.Distance(t,Up)>=7&&!Mobs.Any(m=>CampaignWorld.Distance(m.Home,t)<7))
                Spawn(Depth>=9?"crystalspider":"rat",x,y,Math.Max(2,level-1));
        }
        // Depths without a listed spot fall back to the corner eight tiles in from the far edges.
        var bossAt=Depth switch{4=>new Tile(51,28),7=>new Tile(46,36),9=>new Tile(50,12),10=>new Tile(31,25),13=>new Tile(44,34),14=>new Tile(51,12),_=>new Tile(Width-8,Height-8)};
        if(Depth is 4 or 5 or 6 or 7 or 9 or 10 or 13 or 14)
        {
            // Regular spawns within 10 are removed, then a 6 by 6 refuge covering X-2..X+3 is
            // carved around the guardian.
            Mobs.RemoveAll(m=>CampaignWorld.Distance(m.Home,bossAt)<10);
            CarveRoom("Guardian's refuge",bossAt.X-2,bossAt.Y-2,6,6,7);
            Link(waypoints.OrderBy(t=>CampaignWorld.Distance(t,bossAt)).First(),bossAt,1);
            string bossKind=Depth==4?"dragon":Depth==9?"rimegiant":Depth==10?"frostking":Depth is 6 or 14?"hobgoblin":"golem";
            // Depth 4 fixes the dragon at level 10; elsewhere the guardian is level+2, e.g. 11 on
            // depth 9.
            var bossMob=Spawn(bossKind,bossAt.X,bossAt.Y,Depth==4?10:level+2,Depth switch{4=>"Varkesh, the Cinderheart",5=>"Saltglass Warden",6=>"Rootbound Chieftain",7=>"Ashen Curator",9=>"Hroth, the Bell Keeper",10=>"Aevren, the Unthawed",13=>"Mirejaw, the Sluice Eater",_=>"Mother of Thorns"});
            if(Depth is 9 or 10){Adventurer.Add(bossMob.Carried,Depth==9?"rimecleaver":"winterheart-staff",1); Adventurer.Add(bossMob.Carried,Depth==9?"scroll-wizard-rime-spear":"scroll-thaumaturge-glass-prison",1);}
            // SpawnLoot is rebuilt from Carried, so it includes the two items added on depths 9
            // and 10.
            bossMob.SpawnLoot.Clear();foreach(var item in bossMob.Carried)bossMob.SpawnLoot[item.Key]=item.Value;
        }
        // Only the first five claimed spots get remains, offset by (2,1) and placed only on plain
        // floor.
        foreach(var c in claimed.Take(5)){
            var t=new Tile(c.X+2,c.Y+1);
            if(At(t)==Ground.Floor)Props.Add(new TownProp(t,307,"Scattered remains",Ground.Floor));
        }
        // The two door tiles are fixed coordinates and are set only where the carve left floor;
        // PolishDungeonEncounters later reopens any that lack opposing solid flanks.
        if(Depth is 1 or 2 or 3 or 7 or 9 or 10)
            foreach(var door in new[]{new Tile(8,15),new Tile(18,15)})
                if(At(door)==Ground.Floor)Tiles[door.X,door.Y]=Ground.DoorClosed;
        // The pack takes the first route stop that is open and at least 8 from Up, 8 from the
        // guardian spot and 5 from Down.
        var cache=waypoints.FirstOrDefault(p=>Open(p)&&CampaignWorld.Distance(Up,p)>=8&&CampaignWorld.Distance(p,bossAt)>=8&&CampaignWorld.Distance(p,Down)>=5);
        // Id is the negated depth, and coins scale with the encounter level: depth 3 (level 6)
        // gives 30.
        var stash=new GroundLoot{Id=-Depth,Position=cache,Label="Abandoned expedition pack",Coins=level*5};
        Adventurer.Add(stash.Items,"balm",2);Adventurer.Add(stash.Items,"lantern",1);Loot.Add(stash);
        // Stamped again because the guardian corridor, refuge and doors are carved after the first
        // stamping and could cover the stairs.
        Tiles[Up.X,Up.Y]=Ground.Up; if(Depth<4)Tiles[Down.X,Down.Y]=Ground.Down;
        foreach(var exit in Exits.Keys)Tiles[exit.X,exit.Y]=Ground.Down;
    }

    /// <summary>
    /// A cave room centred on (x,y): an irregular ellipse with radii width and height filled with
    /// ground (the caldera, lens and reliquary expanses BreakCavernExpanses later breaks up).
    /// </summary>
    void Cave(string name,int x,int y,int width,int height,Ground ground)=>FenEllipse(name,new Tile(x,y),width,height,ground);
    /// <summary>
    /// Cuts a floor corridor from a to b as TenTrail does (a staircase, X before Y), stamping a
    /// square of the given radius at each step: width 1 gives a 3-tile corridor.
    /// </summary>
    void Link(Tile a,Tile b,int width)=>TenTrail(Ground.Floor,width,a,b);
    /// <summary>A one-tile prop that does not block, keeping the ground under it as its surface.</summary>
    void Prop(Tile at,int art,string name)=>Props.Add(new TownProp(at,art,name,At(at)));

    /// <summary>
    /// Running totals kept by PolishDungeonEncounters: inhabitants spawned and doors turned to
    /// floor.
    /// </summary>
    public int AddedDungeonInhabitants{get;private set;}
    public int RemovedOrphanDoors{get;private set;}
    void PolishDungeonEncounters()
    {
        bool Solid(Tile t)=>At(t) is Ground.Wall or Ground.Building or Ground.Palisade;
        // The world map and the ThawingVein depth are left untouched.
        if(IsWorldMap||Depth==ThawingVein)return;
        // A door stays only where solid tiles flank it on two opposite sides.
        for(int x=1;x<Width-1;x++)for(int y=1;y<Height-1;y++)
        {
            var t=new Tile(x,y);
            if(At(t) is not (Ground.DoorClosed or Ground.DoorOpen)||Exits.ContainsKey(t))continue;
            // && binds tighter than ||, so a door stays if it is solid left and right, or solid
            // above and below.
            if(!(Solid(new Tile(x-1,y))&&Solid(new Tile(x+1,y))||Solid(new Tile(x,y-1))&&Solid(new Tile(x,y+1))))
            {
                Tiles[x,y]=Ground.Floor;RemovedOrphanDoors++;
            }
        }
        if(Depth is not (1 or 2 or 3 or 5 or 6 or 7 or 9 or 10 or 13 or 14 or 16 or 17 or 19))return;
        var original=Mobs.Where(m=>!m.Boss && !m.NamedBoss).ToArray();
        if(original.Length==0)return;
        // A quarter of the regular mobs, rounded up and held to 2..6: 10 mobs give 3, 3 mobs give
        // 2, 40 give 6.
        int target=Math.Clamp((int)Math.Ceiling(original.Length*.25),2,6);
        var seen=new HashSet<Tile>();var frontier=new Queue<Tile>();
        // A breadth-first flood from every open exit and Up spreads through open tiles and closed
        // doors, so only reachable tiles can receive spawns.
        foreach(var s in Exits.Keys.Append(Up).Where(Open))if(seen.Add(s))frontier.Enqueue(s);
        while(frontier.TryDequeue(out var p))foreach(var n in new[]{new Tile(p.X-1,p.Y),new Tile(p.X+1,p.Y),new Tile(p.X,p.Y-1),new Tile(p.X,p.Y+1)})
            if(Inside(n)&&(Open(n)||At(n)==Ground.DoorClosed)&&seen.Add(n))frontier.Enqueue(n);
        // The counter is never reset here, so a repeated call only tops up to the target.
        while(AddedDungeonInhabitants<target)
        {
            // The pick is the reachable floor tile farthest from its nearest mob, ties broken by
            // smaller Y then X; the Tile? cast makes an empty set yield null and end the loop.
            var found=seen.Where(t=>At(t)==Ground.Floor&&!InTown(t)&&CampaignWorld.Distance(t,Up)>=7&&
                Exits.Keys.All(e=>CampaignWorld.Distance(e,t)>=7)&&Residents.All(n=>CampaignWorld.Distance(n.Position,t)>=5)&&
                Mobs.All(m=>CampaignWorld.Distance(m.Home,t)>=(m.Boss||m.NamedBoss?8:5)))
                .OrderByDescending(t=>Mobs.Min(m=>CampaignWorld.Distance(m.Home,t))).ThenBy(t=>t.Y).ThenBy(t=>t.X)
                .Select(t=>(Tile?)t).FirstOrDefault();
            if(found is not Tile p)break;
            // The new inhabitant copies the kind and level of the nearest original regular mob.
            var proto=original.OrderBy(m=>CampaignWorld.Distance(m.Home,p)).First();
            Spawn(proto.Kind,p.X,p.Y,proto.Level,null,false,3);AddedDungeonInhabitants++;
        }
    }

    public bool DoorApproach(Tile t)
    {
        // Checks the 3 by 3 block including t itself, so a door tile also counts as its own
        // approach.
        for(int y=-1;y<=1;y++)
            for(int x=-1;x<=1;x++)
                if(At(new Tile(t.X+x,t.Y+y)) is Ground.DoorClosed or Ground.DoorOpen)return true;
        return false;
    }
}
