using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    /// <summary>
    /// A walled room with a door in the middle of its bottom wall, an interior of the given floor
    /// style, one resident standing in its middle and a sign named like the hall just outside the
    /// door. Every tile of the footprint, and the step outside the door, counts as town.
    /// </summary>
    void Hall(string name,int x,int y,int width,int height,int floorStyle,string resident,Service service,int art,Profession? trainer,string role)
    {
        var cells=Enumerable.Range(x,width).SelectMany(xx=>Enumerable.Range(y,height).Select(yy=>new Tile(xx,yy))).ToHashSet();
        Props.RemoveAll(p=>cells.Any(p.Contains));
        foreach(var t in cells){townTiles.Add(t);Tiles[t.X,t.Y]=(t.X==x||t.X==x+width-1||t.Y==y||t.Y==y+height-1)?Ground.Wall:Ground.Floor;}
        var door=new Tile(x+width/2,y+height-1);Tiles[door.X,door.Y]=Ground.DoorClosed;
        var step=new Tile(door.X,door.Y+1);townTiles.Add(step);
        if(At(step) is not (Ground.Concrete or Ground.Cobblestone or Ground.Path or Ground.Floor))Tiles[step.X,step.Y]=Ground.Path;
        Interiors.Add(new TownInterior(name,x,y,width,height,floorStyle));
        Rooms.Add(new DungeonRoom(name,x+1,y+1,width-2,height-2,floorStyle));
        Residents.Add(new Resident(resident,service,new Tile(x+width/2,y+height/2),
            trainer is {} profession?Catalog.Class(profession).Art:service switch{Service.Healer=>"healer",Service.Banker or Service.Vault=>"banker",Service.Trainer=>"trainer",_=>"merchant"},false)
            {Class=trainer,Role=role});
        Props.Add(new TownProp(new Tile(door.X-1,step.Y),art,name,At(new Tile(door.X-1,step.Y))));
        // Anything standing inside the new walls is put out on the step before the door.
        foreach(var m in Mobs.Where(m=>cells.Contains(m.Position)))m.Position=m.Home=m.SpawnHome=step;
    }
    /// <summary>
    /// A 13 by 11 settlement square around the centre, with a fountain named after the town in its
    /// middle. A walled town gets a palisade ring with a gap in the middle of each side.
    /// </summary>
    void FrontierTown(Tile center,string name,bool walled)
    {
        var square=new HashSet<Tile>();
        for(int x=center.X-6;x<=center.X+6;x++)for(int y=center.Y-5;y<=center.Y+5;y++)
        {
            var t=new Tile(x,y);if(!Inside(t)||Exits.ContainsKey(t))continue;
            bool ring=Math.Abs(x-center.X)==6||Math.Abs(y-center.Y)==5;
            Tiles[x,y]=walled&&ring&&x!=center.X&&y!=center.Y?Ground.Palisade:Ground.Grass;
            townTiles.Add(t);square.Add(t);
        }
        Props.RemoveAll(p=>square.Contains(p.Position));
        Mobs.RemoveAll(m=>square.Contains(m.Position));
        Rooms.Add(new DungeonRoom(name,center.X-5,center.Y-4,11,9,0));
        Furnish(center,100,name+" fountain");
    }
    /// <summary>
    /// Asterfall: a walled city between x 16–63 and y 29–65 with gates west (16,43), east (63,43),
    /// south (40,65) and north (39,29), the main street on rows 42–44 and the plaza where new
    /// adventurers arrive (CampaignWorld.Spawn). The halls are the interiors other code looks up by
    /// name: the guild halls that RefreshGuildPractice furnishes, The Astral Archive where Miren
    /// is seated, The Threadbound Lantern north of Mira's Outfitters, and the Crown Hall.
    /// </summary>
    void RebuildTowns()
    {
        const int left=16,right=63,top=29,bottom=65;
        Tile[] gates={new(left,43),new(right,43),new(39,top),new(40,bottom)};
        // The south-west corner below row 46 and west of column 30 stays outside the walls, so the
        // old tidewatch ruins and their restless guards remain in the wilds.
        bool City(int x,int y)=>x>=left&&x<=right&&y>=top&&y<=bottom&&!(x<30&&y>46);
        for(int x=left;x<=right;x++)for(int y=top;y<=bottom;y++)
        {
            if(!City(x,y))continue;
            var t=new Tile(x,y);townTiles.Add(t);
            bool wall=Enumerable.Range(-1,3).Any(dx=>Enumerable.Range(-1,3).Any(dy=>!City(x+dx,y+dy)));
            Tiles[x,y]=wall&&!gates.Contains(t)?Ground.Wall:wall||y is >=42 and <=44?Ground.Cobblestone:Ground.Grass;
        }
        // The plaza reaches east over the courier's rounds, so the wanderers walk on street and plaza.
        for(int x=36;x<=52;x++)for(int y=45;y<=48;y++)Tiles[x,y]=Ground.Plaza;
        Road(new Tile(39,top-1),new Tile(39,17),1);
        Road(new Tile(left-1,43),new Tile(left-6,43),1);
        Tiles[left-1,43]=Tiles[right+1,43]=Tiles[39,top-1]=Tiles[40,bottom+1]=Ground.Path;
        Props.RemoveAll(p=>InTown(p.Position));
        Residents.RemoveAll(n=>n.Name=="Sen / Class trainer");
        Guards.Clear();

        Hall("The Quiet Knife",17,35,6,7,6,"Vessa / Rogue",Service.Trainer,7,Profession.Rogue,"");
        Hall("Asterfall Exchange",23,33,10,6,6,"Oren / Banker",Service.Banker,7,null,"");
        Residents.RemoveAll(n=>n.Name=="Oren / Banker"&&!InTown(n.Position));
        Vault("Asterfall",new Tile(29,34));
        Residents.Add(new Resident("Asterfall Provisioner",Service.Merchant,new Tile(25,36),"merchant",false));
        Hall("Hall of Still Water",35,35,7,7,6,"Master Ren / Martial Artist",Service.Trainer,7,Profession.MartialArtist,"");
        Hall("Mira's Outfitters",44,35,7,7,6,"Mira / Outfitter",Service.Merchant,7,null,"");
        Residents.RemoveAll(n=>n.Name=="Mira / Outfitter"&&!InTown(n.Position));
        Hall("The Threadbound Lantern",44,30,7,4,6,CampaignWorld.VeilbinderName,Service.Merchant,9,null,"veilbinder");
        Hall("The Crown Hall",52,30,11,10,7,"King Aurelian",Service.Sage,805,null,"king");
        Residents.Add(new Resident("Queen Seraphine",Service.Citizen,new Tile(59,34),"merchant",false){Role="queen"});
        Residents.Add(new Resident("Pip the jester",Service.Citizen,new Tile(54,36),"merchant",false){Role="jester"});
        foreach(var post in new Tile[]{new(54,32),new(60,32),new(55,37),new(59,37)})Guards.Add(new TownGuard(post){Royal=true});
        Hall("The Dawn Chapel",54,47,9,7,7,"Sister Alis / Cleric",Service.Trainer,7,Profession.Cleric,"");
        Hall("The Astral Archive",45,49,9,8,6,"Magister Orin / Wizard",Service.Trainer,7,Profession.Wizard,"");
        Residents.Add(new Resident("Seer Nyra / Thaumaturge",Service.Trainer,new Tile(51,51),Catalog.Class(Profession.Thaumaturge).Art,false){Class=Profession.Thaumaturge});
        Hall("The Iron Oath",35,54,9,8,7,"Captain Sen / Knight",Service.Trainer,7,Profession.Knight,"");

        int ilya=Residents.FindIndex(n=>n.Name=="Ilya / Healer");
        if(ilya>=0)Residents[ilya]=Residents[ilya] with{Position=new Tile(36,47)};
        Residents.Add(new Resident("Sage Elowen",Service.Sage,new Tile(41,46),"healer",false){Role="sage"});
        Residents.Add(new Resident("Lumen / Recall rings",Service.Merchant,new Tile(43,44),"merchant",false){Role="recall"});
        Residents.Add(new Resident("Tomas the courier",Service.Citizen,new Tile(50,46),"merchant",false){Role="wanderer"});
        Residents.Add(new Resident("Mae the gardener",Service.Citizen,new Tile(35,44),"healer",false){Role="wanderer"});
        Residents.Add(new Resident("Hale / Tanner",Service.Tanner,new Tile(57,59),"merchant",false));
        Furnish(new Tile(39,46),100,"Fountain of First Light");
        foreach(var post in new Tile[]{new(left+2,43),new(right-2,43),new(39,top+2),new(40,bottom-2)})Guards.Add(new TownGuard(post));
        Guards.Add(new TownGuard(new Tile(46,43)){PatrolIndex=2});

        // Willowcross, the small supply outpost on the road to the Greywind crossing.
        FrontierTown(Willowcross,"Willowcross",false);
        Residents.Add(new Resident("Willowcross sage",Service.Sage,new Tile(Willowcross.X-2,Willowcross.Y+2),"healer",false){Role="sage"});
        Residents.Add(new Resident("Willowcross Supplier",Service.Merchant,new Tile(Willowcross.X+2,Willowcross.Y+2),"merchant",false));
        Guards.Add(new TownGuard(new Tile(Willowcross.X,Willowcross.Y+3)));
    }
    /// <summary>
    /// The services every town keeps: the frontier towns get their trader, bank and sage (and
    /// Thornwatch the advanced class masters); Asterfall's halls get their furniture.
    /// </summary>
    void DressSettlements()
    {
        if(Depth==0)
        {
            Furnish(new Tile(57,31),501,"The throne of Asterfall",1,1);
            Furnish(new Tile(45,31),503,"Bolts of veil-thread and pack leather",2,1);
            Furnish(new Tile(49,31),1012,"Edrin's stitching table",1,1);
            Furnish(new Tile(45,36),1011,"Mira's counter",3,1);
            Furnish(new Tile(46,50),401,"Star charts and sealed records",2,1);
            Furnish(new Tile(58,48),403,"The chapel's dawn altar",1,1);
            return;
        }
        var (town,sage,extra)=Depth switch
        {
            8=>(FrostTown,"Emberwatch sage","Emberwatch"),
            15=>(Lanternwake,"Lanternwake sage","Lanternwake"),
            GreywindRegion=>(Thornwatch,"Thornwatch sage","Thornwatch"),
            _=>(default(Tile),null,null)
        };
        if(sage is null||Residents.Any(n=>n.Name==sage))return;
        // The town's exchange: its trader, banker and wall vault under one roof in the south-east
        // of the square.
        Hall(extra+" Exchange",town.X+1,town.Y+1,5,5,6,extra+" Supplier",Service.Merchant,7,null,"");
        Residents.Add(new Resident(extra+" Banker",Service.Banker,new Tile(town.X+4,town.Y+3),"banker",false));
        Vault(extra,new Tile(town.X+2,town.Y+2));
        Residents.Add(new Resident(sage,Service.Sage,Seat(new Tile(town.X-2,town.Y-2),true),"healer",false){Role="sage"});
        Residents.Add(new Resident(extra+" Tanner",Service.Tanner,Seat(new Tile(town.X-3,town.Y),true),"merchant",false));
        Residents.Add(new Resident(extra+" recall rings",Service.Merchant,Seat(new Tile(town.X+2,town.Y-2),true),"merchant",false){Role="recall"});
        if(Depth==15)Residents.Add(new Resident("Sister Meriel",Service.Sage,Seat(new Tile(town.X-2,town.Y+2),true),"healer",false){Role="story"});
        if(Depth==GreywindRegion)
            foreach(var profession in Enum.GetValues<Profession>())
                Residents.Add(new Resident(extra+" "+Catalog.Class(profession).Name+" master",Service.Trainer,Seat(new Tile(town.X-4+2*(int)profession,town.Y+3),true),Catalog.Class(profession).Art,true){Class=profession});
        foreach(var post in new Tile[]{new(town.X-5,town.Y),new(town.X+5,town.Y)})Guards.Add(new TownGuard(Seat(post,true)));
    }
    /// <summary>
    /// The story sites QuestCatalog's site steps name and the residents who give those quests,
    /// each placed on the open square nearest the place the quest text describes.
    /// </summary>
    void AddStoryContent()
    {
        switch(Depth)
        {
            case 0:
                Site("courier-east","The East Meadow Waystone",new(72,40),"ASTERFALL — ONE DAY EAST. The first courier stone of the old road. Beneath the mileage someone carved: every road should remember where it began.");
                Site("courier-willow","The Willowcross Waystone",new(Willowcross.X-8,Willowcross.Y),"WILLOWCROSS OUTPOST — THE GREYWIND CROSSING BEYOND. The stone is scorched where a war banner was nailed over the courier marks.");
                Site("tidewatch-roll","The tidewatch memorial",new(24,52),"The tidewatch pulled drowning sailors from the western shoals. Their memorial lists the rescuers who did not come back, each name cut by a different hand.");
                Site("watchman-marker","The missing watchman's marker",new(HiddenDungeon.X+2,HiddenDungeon.Y+1),"A watchman's lantern hook, empty. His last note: the stair breathes cold at night, and the water below has started to rise.");
                Person("Salt-reader Neri",Service.Sage,new(CaveMouths[0].X+2,CaveMouths[0].Y+1),"healer");
                Person("Root-listener Edda",Service.Sage,new(CaveMouths[1].X+2,CaveMouths[1].Y+1),"healer");
                break;
            case 1:
                Site("sluice-inlet","The inlet wheel",new(16,13),"A rusted sluice wheel. Its plate reads INLET — FIRST. Turning it lets clean water into the reservoir.");
                Site("sluice-reservoir","The reservoir wheel",new(21,13),"The reservoir wheel is stiff with silt. Its plate reads SECOND — HOLD THE WELLS.");
                Site("sluice-overflow","The overflow wheel",new(32,25),"The overflow wheel, last of the three, drains the flooded halls toward the deep sluices.");
                Site("stillwater-basin","The stillwater basin",new(42,10),"A round basin that the pumpkeepers kept perfectly still. Its surface does not move even when the halls shake.");
                Person("Pumpkeeper Sella",Service.Sage,new(6,15),"healer");
                break;
            case 2:
                Site("prison-register","The Register of the Unbowed",new(13,28),"The prison register lists those who refused the Briarclan. Beside each name, a tally of days; none of the tallies is finished.");
                Site("chain-seal","The Chain-Forge Seal",new(27,9),"An iron seal binds the chain forge to the prison cells. Break it and the chains it made lose their hold.");
                Site("iron-oathstone","The Unbroken Oathstone",new(48,29),"WE DID NOT KNEEL. The oathstone of the Iron Warrens' prisoners, still warm from the forge below.");
                break;
            case 5:
                Site("brine-mirror","The brine mirror",new(49,12),"A mirror of salt-glass that once turned the light of the sea into the caverns. It can still be aligned.");
                Site("tide-altar","The tide altar",new(38,21),"An altar that rose and fell with the tide. Touch it and the cavern remembers the sea.");
                Site("salt-wreck","The saltglass wreck",new(30,30),"The wreck's inscription names the tidewatch crew who sailed to the caverns' mouth and never sailed back.");
                break;
            case 6:
                Site("buried-harp","The buried harp",new(16,28),"Roots have grown through the strings of a harp buried in the hollow. When the air moves, it still plays one note.");
                break;
            case 7:
                Site("broken-star-lens","The broken star lens",new(29,14),"The great lens is cracked across. Its last setting points not at the sky but inward, at a sunrise that was stolen.");
                Site("ashen-hidden-seal","The hidden seal",new(10,7),"A curator's seal hidden behind a false shelf. Its wax is stamped with the eclipse sign of Nocturne.");
                break;
            case 8:
                Site("winter-beacon-west","The western beacon",new(20,35),"A trail beacon of the marked route, its fire long cold. The route runs east from here.");
                Site("winter-beacon-mid","The glacier beacon",new(80,50),"The glacier beacon stands alone in the snowfields, halfway along the warm road.");
                Site("winter-beacon-east","Emberwatch's beacon",new(FrostTown.X-12,FrostTown.Y-3),"The last beacon points toward Emberwatch, a refuge built around an ember that refuses to die.");
                Person("Waykeeper Aven",Service.Sage,new(12,37),"healer");
                break;
            case 9:
                Site("winter-letters","The expedition letters",new(11,33),"A chest of letters the lost expedition wrote and never sent, addressed to Emberwatch.");
                break;
            case 10:
                Site("glass-record","The glass archivist's record",new(13,40),"The archivist's final record, etched into crystal: the rescue was called off, and the expedition was never told.");
                break;
            case 12:
                Site("summit-witness","The summit witness-stone",new(Width/2,Height/4),"The names of those who reached the summit are cut into this stone. Above them the storm has carved one more line: beyond lies Vaelrith.");
                break;
            case 14:
                Site("heartroot-echo","The heartroot echo",new(15,34),"The first root of Hollowroot answers when spoken to. Its echo gives the spirit's true name.");
                break;
            case 15:
                Site("fen-ferry-wick","The ferry wick",new(17,63),"An abandoned lantern post at the old ferry. Its wick still takes a flame.");
                Site("fen-reed-wick","The reedwatch wick",new(33,70),"A lantern post among the reeds, marking the dry crossing.");
                Site("fen-chapel-wick","The chapel wick",new(46,77),"The last lantern post before Lanternwake, beside a roofless chapel.");
                break;
            case 16:
                Site("abbey-font","The ruined baptismal font",new(8,16),"The abbey's font is cracked and dry. The names of the baptised are cut around its rim.");
                Site("abbey-memorial","The transept memorial",new(40,28),"The drowned transept's memorial: a name for every bell that rang for the dead.");
                Site("cantor-ledger","The cantor's ledger",new(52,10),"The cantor kept a ledger of every hymn sung for the drowned. The last page is a single name: Veyra.");
                Site("mercy-tablet","The mercy tablet",new(12,42),"MERCY IS OWED TO THE DROWNED AS WELL AS TO THE LIVING.");
                break;
            case 18:
                Site("night-anchor","Nocturne's first anchor",new(DarkEntry.X+4,DarkEntry.Y),"A chain of black glass anchors the night to the ground. It is the first of many.");
                Site("refuge-oath","The refuge oath",new(24,37),"The oath of the Last Refuge: no traveller turned away, no light put out.");
                Site("silent-storm","The silent storm",new(39,38),"At the eye of the storm there is no sound at all.");
                Site("lost-chapel","The lost chapel",new(41,18),"A chapel of the Unwritten Stars, its altar still waiting for a prayer.");
                Site("unwritten-stars","The impossible constellation",new(47,52),"A constellation no sky has ever shown, painted on the cavern roof.");
                Site("eclipse-west","The western eclipse anchor",new(67,18),"The western anchor of the eclipse, humming with the stolen sunrise.");
                Site("eclipse-east","The eastern eclipse anchor",new(73,47),"The eastern anchor of the eclipse. A shard of nightglass is bound in its heart.");
                Person("Keeper Isolde",Service.Sage,new(24,36),"healer");
                break;
            case 19:
                Site("covenant-altar","The covenant altar",new(17,39),"A bound shade waits at the altar for someone to release it.");
                break;
            case GreywindRegion:
                Site("courier-thorn","The Thornwatch approach waystone",new(Thornwatch.X-12,Thornwatch.Y),"THORNWATCH — THE LAST STONE. The courier road ends here, at the gates of the frontier.");
                Site("rogue-dead-drop","The Thornwatch dead drop",new(Thornwatch.X-8,Thornwatch.Y+6),"A loose stone with a hollow behind it. A note inside, in Vessa's hand: the seal is in the observatory.");
                Person("Astronomer Cael",Service.Sage,new(142,75),"healer");
                break;
        }
    }
    /// <summary>
    /// Starter wildlife around Asterfall's gates is level one; humanoids are kept out of the
    /// approaches so they stay in their war camps.
    /// </summary>
    void RebalanceMainland()
    {
        foreach(var mob in Mobs.Where(m=>CampaignWorld.Distance(m.Home,CampaignWorld.Spawn)<=30).ToArray())
        {
            if(mob.Kind is "bee" or "beetle" or "rat"&&mob.Level>1){Mobs.Remove(mob);Spawn(mob.Kind,mob.Home.X,mob.Home.Y,1);}
            else if(mob.Humanoid&&townTiles.Any(p=>CampaignWorld.Distance(p,mob.Home)<7))Mobs.Remove(mob);
        }
    }
    /// <summary>
    /// The open, dry square nearest the wanted one (inside the town when asked) that nothing else
    /// stands on, no door touches and no travel link uses; ties go to the lower Y, then the lower X.
    /// </summary>
    Tile Seat(Tile near,bool inTown=false)=>Enumerable.Range(1,Width-2).SelectMany(x=>Enumerable.Range(1,Height-2).Select(y=>new Tile(x,y)))
        .OrderBy(t=>CampaignWorld.Distance(t,near)).ThenBy(t=>t.Y).ThenBy(t=>t.X)
        .First(t=>TenDry(t)&&Open(t)&&At(t) is not (Ground.FoulWater or Ground.Acid or Ground.Up or Ground.Down or Ground.Portal)&&!ThemeOccupied(t)&&!DoorApproach(t)&&(!inTown||InTown(t)));
    /// <summary>
    /// A three-wide vault door on a hall's back row with its keeper standing at it, the way
    /// RefreshWideVaults leaves one.
    /// </summary>
    void Vault(string town,Tile at)
    {
        Props.Add(new TownProp(at,603,town+" vault",Ground.Floor,3,1));
        Residents.Add(new Resident(town+" Vault",Service.Vault,at,"banker",false){Role="vault"});
    }
    /// <summary>
    /// A story site with its sign. Nocturne's signs are left out: the night pass turns every
    /// art-707 prop there into the refuge's own marker.
    /// </summary>
    void Site(string id,string title,Tile near,string text)
    {
        var at=Seat(near);
        if(!DarkLand){NineSign(id,title,at,text);return;}
        StorySites.RemoveAll(s=>s.Id==id);
        StorySites.Add(new StorySite(id,title,Depth,at,text));
    }
    void Person(string name,Service service,Tile near,string art)
    {
        if(Residents.Any(n=>n.Name==name))return;
        Residents.Add(new Resident(name,service,Seat(near),art,false){Role="story"});
    }
}
