/*
 * Tracks which death-recovery claims follow each item of a player's death pile as items move
 * between ground piles, players and creatures, and places each settlement's recovery residents and
 * soulbinder on the region map. Before a pile's items move, EnsureLegacy gives the pile one trace,
 * and Transfer then splits traces per item. When a creature drops a pile, its traces return to
 * that pile. Ensure picks a three-seat cluster near a fixed point for each region. When no cluster
 * fits, it re-adds the residents it removed.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Pure recovery claimant traces.  They transfer from source to destination exactly, never
/// change the owned item multiset, and expire independently from the pile and each other.
/// </summary>
public sealed class RecoveryTrace
{
    public string Owner {get;set;} = "";
    public int DeathRegion {get;set;}
    public int DeathLootId {get;set;}
    public int Level {get;set;}
    public DateTimeOffset Expires {get;set;}
    public Dictionary<string,int> Items {get;set;}=new();
    public bool Scavenged {get;set;}
    public bool FeeCaptured {get;set;}
    public decimal? WealthAtDeath {get;set;}
    public long BaseFee {get;set;}
    public long TrackingTotal {get;set;}
    /// <summary>
    /// Copies every claim field but carries only the one item and count. The scavenged flag can
    /// only turn on, so a slice that has passed through a creature stays marked.
    /// </summary>
    internal RecoveryTrace Slice(string item,int count,bool scavenged)
    {
        return new(){Owner=Owner,DeathRegion=DeathRegion,DeathLootId=DeathLootId,Level=Level,Expires=Expires,
            Scavenged=Scavenged || scavenged,FeeCaptured=FeeCaptured,WealthAtDeath=WealthAtDeath,
            BaseFee=BaseFee,TrackingTotal=TrackingTotal,Items=new(){[item]=count}};
    }
}

public static class RecoveryProvenance
{
    /// <summary>
    /// Adopt a one-to-one trace for an untracked player death pile once.
    /// </summary>
    public static void EnsureLegacy(GroundLoot pile,int region)
    {
        // The flag is set before the origin check, so piles that are not player-death piles, or
        // that have no owner or items, are also marked and never checked again.
        if(pile.RecoveryTracked) return;pile.RecoveryTracked=true;
        if(pile.Origin==LootOrigin.PlayerDeath && !string.IsNullOrEmpty(pile.RecoveryOwner) && pile.Items.Count>0)
            pile.RecoveryTraces.Add(new RecoveryTrace{Owner=pile.RecoveryOwner,DeathRegion=region,DeathLootId=pile.Id,
                Level=pile.RecoveryLevel,Expires=pile.ExpiresUtc,FeeCaptured=pile.RecoveryFeeCaptured,
                WealthAtDeath=pile.RecoveryWealth,BaseFee=pile.RecoveryBaseFee,
                TrackingTotal=pile.RecoveryTrackingTotal,Items=new(pile.Items)});
    }

    public static void Transfer(List<RecoveryTrace> source,List<RecoveryTrace>? destination,string item,int count,bool scavenged=false)
    {
        // Loops over a copy so that emptied traces can be removed from the source list during the
        // loop.
        foreach(var trace in source.ToArray())
        {
            // Each trace gives up at most what it holds of the item, in list order. For example, a
            // count of 5 against traces holding 3 and 4 takes 3 from the first trace and 2 from
            // the second.
            int n=Math.Min(count,trace.Items.GetValueOrDefault(item));if(n<=0)continue;
            // With a null destination, or once a trace has expired, the items still leave the
            // source but no slice is carried forward, so that part of the claim ends.
            if(destination!=null && trace.Expires>DateTimeOffset.UtcNow)destination.Add(trace.Slice(item,n,scavenged));
            // Any count beyond what the traces hold is ignored once the loop runs out of traces.
            Adventurer.Remove(trace.Items,item,n);count-=n;if(trace.Items.Count==0)source.Remove(trace);
            if(count==0)break;
        }
    }
    public static void TakenByPlayer(GroundLoot pile,int region,string item,int count)
    {EnsureLegacy(pile,region);Transfer(pile.RecoveryTraces,null,item,count);}
    public static void MoveToMob(GroundLoot pile,int region,Creature mob,string item,int count)
    {EnsureLegacy(pile,region);Transfer(pile.RecoveryTraces,mob.RecoveryTraces,item,count,true);}
    public static void DropFromMob(Creature mob,GroundLoot pile)
    {
        // Only items present in the dropped pile pull slices back, so the creature keeps its
        // traces for any other items.
        foreach(var it in pile.Items.ToArray())Transfer(mob.RecoveryTraces,pile.RecoveryTraces,it.Key,it.Value);
        // Marked so that EnsureLegacy does not lay a second trace over items that are already
        // claimed.
        pile.RecoveryTracked=true;
        // The pile's expiry can only be extended, to the latest expiry among its traces.
        if(pile.RecoveryTraces.Count>0)pile.ExpiresUtc=new[]{pile.ExpiresUtc,
            pile.RecoveryTraces.Max(t=>t.Expires)}.Max();
    }
}
/// <summary>
/// Region-owned recovery settlements.  Ignareth (region 27) uses its own recovery
/// role variant.
/// </summary>
public sealed record RecoverySettlement(
    int Region,string Name,Tile Anchor,string Leader,string Binder);
public static class RecoverySettlements
{
    public static readonly RecoverySettlement[] All=
    [
        new(0,"Asterfall",new(33,47),"Captain Rowan","Soulbinder Elys"),
        new(8,"Emberwatch",new(139,85),"Captain Hesta","Soulbinder Torren"),
        new(15,"Lanternwake",new(49,80),"Captain Maren","Soulbinder Oriel"),
        new(20,"Thornwatch",new(132,77),"Captain Dain","Soulbinder Lys"),
        new(18,"The Last Refuge",new(24,37),"Captain Selene","Soulbinder Vey"),
        new(27,"Emberhollow (Ignareth)",new(15,47),"Sable","Soulbinder Ashen")
    ];
    /// <summary>
    /// Returns null for regions without a settlement, which makes Ensure do nothing.
    /// </summary>
    public static RecoverySettlement? For(int region)=>All.FirstOrDefault(t=>t.Region==region);

    static bool Free(Region r,Tile t)
    {
        // A tile must be inside the region, open and safe, outside the sparring room, and not one
        // of the listed ground kinds. It must also have no prop, resident, guard or living mob on
        // it, lie more than 1 from every exit, and have no door next to it.
        bool special=r.Inside(t) && r.Open(t) && r.Safe(t) && !r.InSparringRoom(t)
            && r.At(t) is not(Ground.Water or Ground.Up or Ground.Down or Ground.Portal
                or Ground.DoorOpen or Ground.FoulWater or Ground.Acid);
        return special && !r.Props.Any(p=>p.Contains(t))
            && !r.Residents.Any(n=>n.Position==t) && !r.Guards.Any(g=>g.Position==t)
            && !r.Mobs.Any(m=>m.Alive && m.Occupies(t)) && r.Exits.Keys.All(e=>CampaignWorld.Distance(t,e)>1)
            && ClearDoorApproach(r,t);
    }
    static bool ClearDoorApproach(Region r,Tile t)
    {
        // Scans the 3x3 block centred on the tile, the tile itself included, for open or closed
        // doors.
        for(int x=t.X-1;x<=t.X+1;x++)for(int y=t.Y-1;y<=t.Y+1;y++)
            if(r.Inside(new(x,y)) && r.At(new(x,y)) is Ground.DoorClosed or Ground.DoorOpen)return false;
        return true;
    }
    /// <summary>
    /// Gathers the open neighbours of the seats that are not seats themselves, then flood-fills
    /// from the first of them around the seats. The seats are accepted only if every gathered
    /// neighbour is reached, so the placement splits no walkway. Closed doors count as passable.
    /// </summary>
    static bool PreservesPassage(Region r,Tile[] seats)
    {
        IEnumerable<Tile> Neighbors(Tile t)=>[new(t.X+1,t.Y),new(t.X-1,t.Y),new(t.X,t.Y+1),new(t.X,t.Y-1)];
        bool Open(Tile t)=>r.Inside(t) && (r.Open(t) || r.At(t)==Ground.DoorClosed)&&
            !r.Residents.Any(n=>n.Position==t);
        var blocked=seats.ToHashSet();
        var candidates=seats.SelectMany(Neighbors).Where(Open).Where(t=>!blocked.Contains(t)).Distinct().ToArray();
        if(candidates.Length==0)return false;
        var seen=new HashSet<Tile>{candidates[0]};
        var frontier=new Queue<Tile>();frontier.Enqueue(candidates[0]);
        while(frontier.TryDequeue(out var t))foreach(var n in Neighbors(t))
            if(!blocked.Contains(n) && Open(n) && seen.Add(n))frontier.Enqueue(n);
        return candidates.All(seen.Contains);
    }

    /// <summary>
    /// Ensure the region gains its recovery role seats, keeping persisted hires when no
    /// seats can be placed.
    /// </summary>
    public static void Ensure(Region r)
    {
        var town=For(r.Depth);if(town==null)return;

        // Depth 0 also drops one story site and moves three named residents, each only if its
        // target tile is free.
        if(r.Depth==0)r.StorySites.RemoveAll(s=>s.Id=="copper-kettle-sign");

        if(r.Depth==0)
        {
            foreach(var(name,seat) in new[]{("Lumen / Recall rings",new Tile(48,44)),
                ("Tomas the courier",new Tile(50,46)),("Mae the gardener",new Tile(35,44))})
            {
                int i=r.Residents.FindIndex(n=>n.Name==name);
                if(i>=0&&Free(r,seat))r.Residents[i]=r.Residents[i] with{Position=seat};
            }
        }

        var names=r.Depth switch
        {
            0=>new[]{"Rook","Nix"},
            8=>new[]{"Bram","Kest"},
            15=>new[]{"Venn","Pip"},
            20=>new[]{"Joss","Rill"},
            18=>new[]{"Vex","Shade"},
            _=>new[]{"Flint","Ash"}
        };
        var roster=new[]{town.Leader,names[0],names[1]};
        // The hires are captured before they are removed, so the fallback below can restore them.
        var legacy=r.Residents.Where(n=>n.Role is "recovery-companion" or "corpse-recovery"
            or "ignareth-recovery" || n.Name==town.Leader || n.Name==town.Name+" recovery guardian"
            || n.Name==town.Name+" recovery scout" || n.Name==town.Name+" recovery mender").ToArray();
        // Removing and re-adding the hires keeps repeated calls from creating duplicates.
        r.Residents.RemoveAll(n=>n.Role is "recovery-companion" or "corpse-recovery"
            or "ignareth-recovery" || n.Name==town.Leader || n.Name==town.Name+" recovery guardian"
            || n.Name==town.Name+" recovery scout" || n.Name==town.Name+" recovery mender");
        if(r.Depth==0)
        {
            // The old stool is removed and its tile surface restored before the stool is placed
            // again, so each call leaves exactly one.
            foreach(var p in r.Props.Where(p=>p.Name=="A stool beside Maela").ToArray())
            {r.Props.Remove(p);r.Tiles[p.Position.X,p.Position.Y]=p.Surface;}
            var maelaSeat=new Tile(24,30);
            r.Props.Add(new(maelaSeat,1014,"A stool beside Maela",Ground.Floor));
            r.Tiles[maelaSeat.X,maelaSeat.Y]=Ground.Furniture;
        }
        var near=r.Depth switch
        {
            0=>new Tile(26,28),8=>new Tile(146,90),15=>new Tile(57,84),20=>new Tile(140,80),
            18=>new Tile(20,40),27=>new Tile(13,50),_=>town.Anchor
        };
        // At depth 0 the seats are fixed tiles, so every candidate yields the same three seats.
        Tile[] Structures(Tile t)=>r.Depth==0
            ?new Tile[]{new(23,29),new(23,28),new(23,27)}
            :r.Depth is 8 or 15 or 20
                ?new Tile[]{new(t.X+1,t.Y+1),new(t.X+3,t.Y+1),new(t.X+4,t.Y+2)}
                :new Tile[]{t,new(t.X+1,t.Y),new(t.X,t.Y+1)};
        // Searches a 9x9 block around near. Every seat must be free, and must be floor at depths
        // 8, 15 and 20. Each seat also needs a free tile next to it that is outside the cluster.
        // Ranking uses distance×3 plus 2 per resident within 3; for example, distance 2 with one
        // resident nearby scores 8. The passage check runs in ranked order until the first
        // candidate passes.
        var candidates=Enumerable.Range(-4,9).SelectMany(dx=>Enumerable.Range(-4,9)
            .Select(dy=>new Tile(near.X+dx,near.Y+dy)))
            .Where(t=>Structures(t).All(p=>Free(r,p)&&(
                r.Depth is not(8 or 15 or 20) || r.At(p)==Ground.Floor)))
            .Where(t=>Structures(t).All(p=>Enumerable.Range(-1,3)
                .SelectMany(dx=>Enumerable.Range(-1,3).Select(dy=>new Tile(p.X+dx,p.Y+dy)))
                .Any(a=>!Structures(t).Contains(a)&&Free(r,a))))
            .OrderBy(t=>CampaignWorld.Distance(t,near)*3
                +r.Residents.Count(n=>CampaignWorld.Distance(n.Position,t)<=3)*2).ThenBy(t=>t.Y).ThenBy(t=>t.X)
            .Where(t=>PreservesPassage(r,Structures(t))).Take(1).ToArray();
        // The wider 21x21 search runs only when there are no earlier hires to keep. It skips the
        // floor and neighbour checks and ranks tiles by distance to a point 8 tiles east of near.
        if(candidates.Length==0&&legacy.Length==0)
            candidates=Enumerable.Range(-10,21).SelectMany(dx=>Enumerable.Range(-10,21).Select(dy=>new Tile(near.X+dx,near.Y+dy)))
                .Where(t=>Structures(t).All(p=>Free(r,p))&&PreservesPassage(r,Structures(t)))
                .OrderBy(t=>CampaignWorld.Distance(t,new Tile(near.X+8,near.Y))).ThenBy(t=>t.Y).ThenBy(t=>t.X).ToArray();
        if(candidates.Length==0)
        {
            int index=0;
            foreach(var old in legacy)
            {
                // Leaders and primary recovery roles map to slot 0. Other hires take slots 1, 2
                // and so on, and any slot past the roster's three is dropped.
                int slot=old.Name==town.Leader||old.Role is "corpse-recovery"or"ignareth-recovery"?0:++index;
                if(slot < roster.Length)r.Residents.Add(old with{Name=roster[slot]});
            }
            return;
        }
        var seats=Structures(candidates[0]);
        var jobs=new[]{"rogue","rogue","rogue"};
        for(int i=0;i<3;i++)
            r.Residents.Add(new(roster[i],Service.Sage,seats[i],jobs[i],false)
                {Role=i==0?r.Depth==27?"ignareth-recovery":"corpse-recovery":"recovery-companion"});
        bool Binder(Resident n)=>n.Name==town.Binder;
        r.Residents.RemoveAll(Binder);
        var binderNear=new Tile(town.Anchor.X-1,town.Anchor.Y+1);
        // First needs at least one free tile within 4 of the point beside the anchor.
        var clinicSeat=Enumerable.Range(-4,9).SelectMany(dx=>Enumerable.Range(-4,9)
            .Select(dy=>new Tile(binderNear.X+dx,binderNear.Y+dy)))
            .Where(t=>Free(r,t)).OrderBy(t=>CampaignWorld.Distance(t,binderNear))
            .ThenBy(t=>t.Y).ThenBy(t=>t.X).First();
        r.Residents.Add(new(town.Binder,Service.Sage,clinicSeat,"healer",false)
            {Role="soulbinder"});
    }
}
