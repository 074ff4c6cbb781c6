/*
 * Lays out a hand-built island region and fills regions with creatures, residents, props and
 * rooms. BuildIsland writes Tiles in a fixed order, so later stamps overwrite earlier ones. It
 * places each creature through Spawn, which derives every stat from kind, level and region flags
 * and adds the creature to Mobs. RefreshRoostContent runs its dressing and population steps only
 * while roostContentRevision is below 1, then sets it to 1. After that, each call only rehomes
 * dragons and re-applies the per-mob refreshes. Spawn applies those refreshes itself once the
 * revision has reached 1.
 */
using System;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    void BuildIsland()
    {
        for(int x=0;x<Width;x++)for(int y=0;y<Height;y++)
        {
            // edge is the distance to the nearest map border, so the outer two rings become water
            // and the next two sand; for example x=3 on a wide map gives edge 3, which is sand.
            int edge=Math.Min(Math.Min(x,Width-1-x),Math.Min(y,Height-1-y));
            Tiles[x,y]=edge<2?Ground.Water:edge<4?Ground.Sand:Ground.Grass;
            // A fixed modular test scatters trees on inland grass east of x=22, so the layout is
            // the same every build; for example (23,7) gives 391+217=608, and 608%19==0.
            if(edge>=4&&x>22&&(x*17+y*31)%19==0)Tiles[x,y]=Ground.Tree;
        }
        // The three-row east–west road spans the island; the forest pass below leaves these rows
        // clear, so the road runs through it.
        for(int x=4;x<=35;x++)for(int y=14;y<=16;y++)Tiles[x,y]=Ground.Path;
        // This resets the town block, replacing any sand or trees from the first pass: road rows
        // and columns 7, 13 and 19 become path, everything else grass.
        for(int x=5;x<=20;x++)for(int y=10;y<=21;y++)Tiles[x,y]=y is >=14 and <=16||x is 7 or 13 or 19?Ground.Path:Ground.Grass;
        // Each call stamps a 3x2 block; Building(6,10) covers x 6–8, y 10–11, cutting the column-7
        // path at those rows.
        Building(6,10);Building(12,10);Building(18,10);Building(8,19);
        // Each resident stands on a street column two rows below its building, for example (7,13)
        // under the building at (6,10).
        Residents.Add(new Resident("Mira / Outfitter",Service.Merchant,new Tile(7,13),"merchant",false));
        Residents.Add(new Resident("Oren / Banker",Service.Banker,new Tile(13,13),"banker",false));
        Residents.Add(new Resident("Sen / Class trainer",Service.Trainer,new Tile(19,13),"trainer",false));
        Residents.Add(new Resident("Ilya / Healer",Service.Healer,new Tile(9,18),"healer",false));
        Guards.Add(new TownGuard(new Tile(20,15)));
        // Only this guard sets PatrolIndex; the first keeps whatever its constructor gives.
        Guards.Add(new TownGuard(new Tile(15,17)){PatrolIndex=2});
        // Turns the whole eastern block into forest except rows 14–16, which keep the road.
        for(int x=23;x<=36;x++)for(int y=4;y<=25;y++)if(y<14||y>16)Tiles[x,y]=Ground.Tree;
        // One vertical trail at x=26 runs from y=5 to y=24, with three horizontal branches at y=6,
        // 11 and 22 reaching x=34.
        foreach(var (x1,y1,x2,y2) in new[]{(26,5,26,24),(26,6,34,6),(26,11,34,11),(26,22,34,22)})
            for(int x=x1;x<=x2;x++)for(int y=y1;y<=y2;y++)Tiles[x,y]=Ground.ForestPath;
        // Each clearing is a 5x3 grass patch, so (29,11) covers x 27–31, y 10–12 and overwrites
        // trail tiles there.
        foreach(var clearing in new[]{new Tile(29,11),new Tile(31,22),new Tile(32,6)})
            for(int x=clearing.X-2;x<=clearing.X+2;x++)for(int y=clearing.Y-1;y<=clearing.Y+1;y++)Tiles[x,y]=Ground.Grass;
        // The concrete pad under the outpost is stamped before its building, so the building at
        // (32,3), covering y 3–4, sits just north of it.
        for(int x=30;x<=35;x++)for(int y=5;y<=8;y++)Tiles[x,y]=Ground.Concrete;
        Building(32,3);
        // These rooms are only registered; unlike CarveRoom, nothing here floors their tiles.
        Rooms.Add(new DungeonRoom("Thornwatch",30,3,6,6,0));
        Rooms.Add(new DungeonRoom("Briarwood clearing",28,21,6,3,0));
        Residents.Add(new Resident("Arden / Thornwatch Master",Service.Trainer,new Tile(33,6),"trainer",false));
        Residents.Add(new Resident("Thornwatch Supplier",Service.Merchant,new Tile(34,7),"merchant",false));
        // The exit tile is written after every terrain loop, so none of them replaces it.
        Tiles[Down.X,Down.Y]=Ground.Down;
        // Spawn also resets the tile under the creature to grass on the world map, and to floor
        // elsewhere.
        Spawn("rat",26,18,1);
        Spawn("wolf",29,11,2);
        // Links the bandit's spot at y=20 to the y=22 trail, overwriting part of the (31,22)
        // clearing.
        for(int y=20;y<=22;y++)Tiles[31,y]=Ground.ForestPath;
        Spawn("bandit",31,20,2);
        Spawn("rat",25,22,1);
        Spawn("orc",30,22,4);
        Spawn("hobgoblin",32,22,5);
        Spawn("orc",31,23,4);
    }
    /// <summary>
    /// There is no bounds check, so x+2 and y+1 must stay inside Tiles.
    /// </summary>
    void Building(int x,int y)
    {
        for(int dx=0;dx<3;dx++)for(int dy=0;dy<2;dy++)Tiles[x+dx,y+dy]=Ground.Building;
    }
    /// <summary>
    /// Registers the room and floors its full width-by-height rectangle.
    /// </summary>
    void CarveRoom(string name,int x,int y,int width,int height,int style)
    {
        Rooms.Add(new DungeonRoom(name,x,y,width,height,style));
        for(int cx=x;cx<x+width;cx++)for(int cy=y;cy<y+height;cy++)Tiles[cx,cy]=Ground.Floor;
    }
    public Creature Spawn(string kind,int x,int y,int level,string title=null,bool midTierNamed=false,int? awareness=null)
    {
        // The same tile serves as Home, SpawnHome and starting Position.
        var home=new Tile(x,y);
        Tiles[x,y]=IsWorldMap?Ground.Grass:Ground.Floor;
        bool boss=kind is "dragon" or "rimedrake" or "icedragon";
        int health=EncounterPressure.Health(kind,level,title!=null,midTierNamed);
        // Region 0 and GreywindRegion count as towns, which shrinks aggro, home and patrol radii.
        bool town=Depth is 0 or GreywindRegion;
        // Without Shared, ids are Depth*10000 plus a per-region counter; the fifth creature at
        // depth 3 gets 30005. A title overrides the kind name, and any unlisted kind, including
        // dragon, gets the final fallback. AggroRadius uses awareness if given. Otherwise it is 3
        // for mid-tier named creatures, 2 for town vermin, 3 for other town creatures and dark
        // lands, and 7 elsewhere.
        var creature=new Creature
        {
            Id=Shared==null?Depth*10000+(++nextCreatureId):Shared.NextCreatureId(),
            Kind=kind,
            Name=title??kind switch
            {
                "shadehound"=>"Nocturne shadehound","hollowknight"=>"Hollow eclipse knight","gloomweaver"=>"Gloom-thread weaver",
                "duskmaw"=>"Ivory-jawed duskmaw","eclipseking"=>"Eclipse sovereign","bear"=>"Briarwood brown bear",
                "boar"=>"Briarwood tusker","bogtoad"=>"Lanternback bog toad","fenstalker"=>"Mossjaw fenstalker",
                "mirewitch"=>"Mireveil hexweaver","rotguard"=>"Drowned reedguard","bellwraith"=>"Drowned cantor",
                "ancienttreant"=>"Ancient rotwood","bee"=>"Meadow bee","beetle"=>"Moss beetle","rat"=>"Marsh rat",
                "wolf"=>"Briar wolf","bandit"=>"Saltroad scavenger","archer"=>"Hollow archer","cultist"=>"Veil acolyte",
                "skeleton"=>"Restless guard","golem"=>"Obsidian guardian","orc"=>"Briarclan orc","hobgoblin"=>"Ironfang hobgoblin",
                "bonearcher"=>"Restless marksman","frostwolf"=>"Frostfang wolf","icewraith"=>"Rimebound wraith",
                "icesentinel"=>"Crystal sentinel","frostcultist"=>"Winter covenant adept","rimegiant"=>"Rime giant",
                "crystalspider"=>"Glassweb stalker","snowgoblin"=>"Snowcap raider","frostking"=>"The Unthawed King",
                _=>"Varkesh, the Cinderheart"
            },
            Home=home,SpawnRegion=Depth,SpawnHome=home,Position=home,Level=level,MaxHealth=health,Health=health,
            Damage=EncounterPressure.BaseDamage(kind,level,midTierNamed),
            BalanceRevision=3,
            Defense=9+level/2+(kind=="hobgoblin"?2:0),
            Xp=ProgressionPacing.CreatureExperience(level,boss,title!=null,midTierNamed),
            Caster=boss||kind is "cultist" or "dragon" or "frostcultist" or "icewraith" or "frostking" or "mirewitch" or "bellwraith" or "gloomweaver" or "eclipseking",
            Ranged=kind is "archer" or "bonearcher" or "snowgoblin" or "bellwraith" or "frostcultist" or "icesentinel" or "gloomweaver" or "eclipseking" or "frostking",
            Humanoid=kind is "ironwarden" or "bonearcher" or "snowgoblin" or "drownedcaptain" or "bandit" or "archer" or "cultist" or "skeleton" or "rotguard"
                or "orc" or "hobgoblin" or "frostking" or "mirewitch" or "frostcultist" or "hollowknight" or "icesentinel" or "gloomweaver" or "eclipseking",
            Boss=boss,
            BodySize=kind is "ancienttreant" or "eclipseking"?2:1,
            NamedBoss=title!=null,
            MidTierNamed=midTierNamed,
            AggroRadius=awareness??(midTierNamed?3:town?(kind is "bee" or "beetle" or "rat"?2:3):DarkLand?3:7),
            HomeRadius=midTierNamed?4:town?(kind is "orc" or "hobgoblin" or "cultist" or "bandit"?5:4):DarkLand?7:18,
            PatrolRadius=midTierNamed||town?1:2,
            EconomyRevision=1
        };
        // Coins are computed after the initializer because EconomyPolicy reads the finished
        // creature.
        creature.Coins=EconomyPolicy.Coins(creature);
        // Scrolls go to every boss, and to titled, non-mid-tier creatures outside region 0.
        if(boss||title!=null&&!midTierNamed&&Depth>0)
            foreach(var profession in Enum.GetValues<Profession>())
            {
                // Candidates are discovery-taught skills of one profession, excluding ultra-rare
                // and Frostmere-only ones; professions with none are skipped.
                var scrolls=Catalog.Skills(profession).Where(a=>Learning.Source(a)==LearningSource.Discovery&&!Learning.UltraRare(a)&&!Learning.FrostmereOnly(a)).ToArray();
                // Bosses get the last scroll; others index by Depth-1, clamped, so depth 3 with
                // two scrolls picks index 1.
                if(scrolls.Length!=0)Adventurer.Add(creature.Carried,Learning.ScrollId(scrolls[boss?scrolls.Length-1:Math.Clamp(Depth-1,0,scrolls.Length-1)]),1);
            }
        // SpawnLoot records what the creature carried at spawn, key by key.
        foreach(var loot in creature.Carried)creature.SpawnLoot[loot.Key]=loot.Value;
        Mobs.Add(creature);
        // Creatures spawned before the revision is set get these refreshes from
        // RefreshRoostContent's loop instead.
        if(roostContentRevision>=1){creature.RefreshHobgoblinTheme();creature.RefreshRoostBalance();}
        return creature;
    }
    public void RefreshRoostContent()
    {
        if(roostContentRevision<1)
        {
            DressRaiderSupplies();
            if(Depth==ReedwatchHideout)PopulateReedwatch();
            // The revision is set whatever the depth, so the one-time pass never repeats.
            if(Depth==4)ShapeCinderheartRoost();roostContentRevision=1;
        }
        foreach(var mob in Mobs)
        {
            // Dragons from region 4 are rehomed to the roost. One is moved there only if it is in
            // region 4, alive, idle, patrolling or returning, and within 4 tiles of its old home,
            // so a dragon in combat is not teleported.
            if(mob.Kind=="dragon"&&mob.SpawnRegion==4&&mob.Home!=CinderheartRoost)
            {var originalHome=mob.Home;mob.Home=mob.SpawnHome=CinderheartRoost;
                if(Depth==4&&mob.Alive&&(mob.State==Behavior.Idle||mob.State==Behavior.Patrol||mob.State==Behavior.Returning)&&
                    CampaignWorld.Distance(mob.Position,originalHome)<=4)mob.Position=CinderheartRoost;}
            // Runs for every mob on every call, not only the first.
            mob.RefreshHobgoblinTheme();mob.RefreshRoostBalance();
        }
    }
    void DressRaiderSupplies()
    {
        for(int propIndex=0;propIndex<Props.Count;propIndex++)
        {
            var prop=Props[propIndex];
            // Props are replaced with modified copies at the same index, so list order is kept.
            if(prop.Name=="The Solitary Forge")Props[propIndex]=prop with{Art=1002};
            else if(prop.Name=="Torren's charcoal furnace")Props[propIndex]=prop with{Art=1003};
            else if(prop.Art==407)
            {
                // An Art 407 prop inside an interior takes its theme from the occupants, in
                // priority order: banker or vault, tanner, trainer class, healer. With none of
                // these, the prop is left unchanged.
                var interior=Interiors.FirstOrDefault(h=>h.Contains(prop.Position));
                if(interior!=null)
                {
                    var occupants=Residents.Where(n=>interior.Contains(n.Position)).ToArray();
                    var master=occupants.FirstOrDefault(n=>n.Service==Service.Trainer);
                    if(occupants.Any(n=>n.Service is Service.Banker or Service.Vault))Props[propIndex]=prop with{Art=401,Name="Account ledgers and sealed records"};
                    else if(occupants.Any(n=>n.Service==Service.Tanner))Props[propIndex]=prop with{Art=103,Name="Hides stretched for curing"};
                    else if(master!=null)Props[propIndex]=prop with{Art=master.Class is Profession.Knight or Profession.Rogue?404:master.Class==Profession.MartialArtist?405:401,
                        Name=master.Class is Profession.Knight or Profession.Rogue?"Guild arms and spare shields":master.Class==Profession.MartialArtist?"Practice equipment":"Guild lesson archive"};
                    else if(occupants.Any(n=>n.Service==Service.Healer))Props[propIndex]=prop with{Art=403,Name="Herbal remedies and tinctures"};
                }
                else
                {
                    // A prop outside interiors becomes a supply cache, using a different art in
                    // the two mine regions. Width grows from 1 to 2 only when the east neighbour
                    // is dry and unoccupied.
                    bool deep=Depth is OreMine or YttrilMine;
                    var extra=new Tile(prop.Position.X+1,prop.Position.Y);
                    int width=prop.Width==1&&TenDry(extra)&&!ThemeOccupied(extra)?2:prop.Width;
                    Props[propIndex]=prop with{Art=deep?1102:1100,Width=width,Name=deep?"Ore sled, tools and water barrel":"Raider supply cache"};
                }
            }
        }
        // Fixed extra props for regions 31 and 0, each subject to RoostProp's placement checks.
        if(Depth==31){
            RoostProp(new Tile(19,24),1101,"Smugglers' straw bedrolls");
            RoostProp(new Tile(29,6),1100,"Brakka's stolen supplies");
        }
        if(Depth==0){
            RoostProp(new Tile(63,26),1101,"Raider sleeping rolls");
            RoostProp(new Tile(99,26),1101,"Watchmen's straw bedding");
        }
    }
    void RoostProp(Tile at,int art,string name,int width=2,int height=1)
    {
        var cells=Enumerable.Range(0,width).SelectMany(x=>Enumerable.Range(0,height).Select(y=>new Tile(at.X+x,at.Y+y))).ToArray();
        // One bad cell cancels the whole prop: a cell that is not dry, is occupied, or lies within
        // 3 tiles of any exit.
        if(cells.Any(t=>!TenDry(t)||ThemeOccupied(t)||Exits.Keys.Any(e=>CampaignWorld.Distance(e,t)<3)))return;
        TenProp(at,art,name,width,height,false);
    }
    Creature RoostSpawn(string kind,Tile desired,int level,bool patrol=false)
    {
        // Reach is measured from the first exit, so at least one exit must exist, or First throws.
        var place=Exits.Keys.First();
        // Picks the reachable open, unoccupied tile at least 6 from every exit that is nearest the
        // desired tile, breaking ties by Y then X; First throws if no tile qualifies.
        var spot=TenReach(place).Where(t=>Open(t)&&!ThemeOccupied(t)&&Exits.Keys.All(e=>CampaignWorld.Distance(e,t)>=6)).
            OrderBy(t=>CampaignWorld.Distance(t,desired)).ThenBy(t=>t.Y).ThenBy(t=>t.X).First();
        var creature=TenSpawn(kind,spot,level); creature.ThemeRoamer=patrol;return creature;
    }
    void PopulateReedwatch()
    {
        // Each tuple holds kind, desired tile, level and roamer flag; RoostSpawn snaps the tile to
        // the nearest valid spot.
        var already=new[]{("orc",new Tile(9,19),4,false),("bandit",new Tile(13,17),4,true),("orc",new Tile(12,12),4,false),("archer",new Tile(18,11),4,false),
            ("orc",new Tile(18,23),4,false),("bandit",new Tile(25,24),4,false),("hobgoblin",new Tile(26,21),5,true),("orc",new Tile(29,17),5,false),
            ("archer",new Tile(24,13),5,false),("orc",new Tile(29,12),5,false),("orc",new Tile(34,11),5,false),("hobgoblin",new Tile(32,6),5,false)};
        foreach(var (kind,at,level,patrol) in already)RoostSpawn(kind,at,level,patrol);
    }
    void ShapeCinderheartRoost()
    {
        // Lava inside the box becomes floor where TenEllipse falls below a threshold that the sine
        // term varies between 0.86 and 1.14, giving a ragged edge.
        for(int y=13;y<=31;y++)for(int x=18;x<=43;x++)if(At(new Tile(x,y))==Ground.Lava&&TenEllipse(x,y,32,22,10,7)<1+.14*Math.Sin(x*.71+y*.51))Tiles[x,y]=Ground.Floor;
        var anchors=new[]{new Tile(14,17),new Tile(19,18),new Tile(21,21),new Tile(25,24),new Tile(29,24)};
        for(int i=1;i<anchors.Length;i++)
        {
            // Each iteration steps one tile toward the next anchor in X, then in Y, so from
            // (14,17) the first step lands on (15,18).
            var current=anchors[i-1];while(current!=anchors[i])
            {
                if(current.X!=anchors[i].X)current=new Tile(current.X+Math.Sign(anchors[i].X-current.X),current.Y);
                if(current.Y!=anchors[i].Y)current=new Tile(current.X,current.Y+Math.Sign(anchors[i].Y-current.Y));
                // Cells with dx²+dy²≤5 form a 5x5 brush without corners; only lava becomes floor.
                for(int dy=-2;dy<=2;dy++)for(int dx=-2;dx<=2;dx++)
                    if(dx*dx+dy*dy<=5&&At(new Tile(current.X+dx,current.Y+dy))==Ground.Lava)Tiles[current.X+dx,current.Y+dy]=Ground.Floor;
            }
        }
        foreach(var lump in new[]{(new Tile(20,8),3,4),(new Tile(39,7),4,3),(new Tile(51,18),4,3),(new Tile(48,35),3,4),(new Tile(23,35),4,3),(new Tile(10,23),3,4)})
        {var at=lump.Item1;int rx=lump.Item2,ry=lump.Item3;
            // Each lump fills an ellipse of radii rx and ry whose edge threshold wobbles between
            // 0.78 and 1.22, and hands it to ThemeObstacle as wall.
            ThemeObstacle(Enumerable.Range(-rx,rx*2+1).SelectMany(dx=>Enumerable.Range(-ry,ry*2+1).Where(dy=>dx*dx/(double)(rx*rx)+dy*dy/(double)(ry*ry)<1+.22*Math.Sin(dx*1.3+dy*.9)).Select(dy=>new Tile(at.X+dx,at.Y+dy))),Ground.Wall,false);}
        // The earlier rooms are removed before the roost room is added, so they do not overlap.
        Rooms.RemoveAll(r=>r.Name is "Varkesh's hoard" or "Guardian's refuge");
        Rooms.Add(new DungeonRoom("Cinderheart's basalt roost",24,16,18,15,7));
        RoostProp(new Tile(29,17),1103,"Cinderheart's plundered gold",3,2);
        RoostProp(new Tile(36,23),1103,"Tribute beneath scorched shields");
        RoostProp(new Tile(30,27),1103,"Coins and broken crowns",1);
        // Twelve guards are placed through RoostSpawn, none of them roamers.
        foreach(var (kind,at,level) in new[]{("skeleton",new Tile(14,10),8),("cultist",new Tile(16,16),8),("bonearcher",new Tile(24,8),9),("cultist",new Tile(35,9),9),
            ("golem",new Tile(48,14),10),("bonearcher",new Tile(51,25),10),("cultist",new Tile(44,34),10),("golem",new Tile(29,35),10),
            ("skeleton",new Tile(15,28),9),("cultist",new Tile(19,23),9),("golem",new Tile(24,25),10),("cultist",new Tile(38,27),11)})RoostSpawn(kind,at,level);
    }
}
