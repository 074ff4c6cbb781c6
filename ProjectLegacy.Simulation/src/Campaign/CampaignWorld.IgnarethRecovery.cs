/*
 * Handles story-site searches at depths 27 and 29, a placement footprint, Torvin's forge
 * commissions, and the company that recovers a dead hero's belongings. At death,
 * CaptureDeathRecoveryPrice snapshots the hero's wealth and MarkIgnarethRecovery stamps it on the
 * corpse pile. PreserveCreatureBelongings moves a slain creature's items into a pile.
 * RecoverySources lists live piles and traced creatures in every region, and RecoveryParts splits
 * their items among recovery traces. RecoveryQuotes groups the parts into one priced, hashed quote
 * per death, and RecoverBelongings rebuilds that quote, checks its token, charges the fee and
 * moves the goods into a holding store. Public actions return early when Send returns true.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    /// <summary>
    /// Returns false only away from depth 27, leaving the site unhandled. A locked chest goes to
    /// PickLock first, so a house counts as searched only once it has been opened.
    /// </summary>
    bool SearchIgnarethHouse(StorySite site)
    {
        if (Depth != 27) return false;
        if (InCombat) return Fail("Clear the ruined house before searching its chest.");
        if (Map.Locked(site.Position)) return PickLock(site.Position);
        // SearchedHouses.Add returns false for an id already in the set, so each house yields its
        // supplies once.
        if (!Map.IgnarethCache.SearchedHouses.Add(site.Id)) { Log("Only ash and the family's old papers remain in the searched chest."); return true; }
        // The bakehouse cache passes 150 instead of 100 as the last Timed argument and stocks
        // salamander-scales instead of obsidian-shards.
        var loot = LootLifetime.Timed(NextLootId(), site.Position, site.Name, LootOrigin.Dropped, "", site.Id=="ignareth-bakehouse-cache" ? 150 : 100);
        Adventurer.Add(loot.Items, site.Id=="ignareth-bakehouse-cache" ? "salamander-scales" : "obsidian-shards", 3);
        Adventurer.Add(loot.Items, "balm", 2);
        Map.Loot.Add(loot);
        Spend("Searching the ruins", 1.0);
        Log(site.Name + ": " + site.Text + " The surviving supplies lie beside the opened chest.");
        return true;
    }
    bool SearchIgnarethCache(StorySite site)
    {
        // Only the frostglass cache at depth 29 passes this check.
        if (Depth != 29 || site.Id!="ignareth-frostglass-cache") return false;
        if (InCombat) return Fail("Leave combat before examining the fragile glass case.");
        var now = DateTimeOffset.UtcNow;
        if (Map.IgnarethCache.SearchAfter > now) { Log("The frostglass case has already been searched. Its seams must cool before they can be opened again."); return true; }
        // The six-hour cooldown is stamped before the roll, so a search that finds nothing still
        // locks the case.
        Map.IgnarethCache.SearchAfter = now.AddHours(6);
        Spend("Searching frostglass", 1.0);
        // NextDouble below .05 gives a 5% chance of the scroll.
        if (random.NextDouble()<.05){var loot=LootLifetime.Timed(NextLootId(),site.Position,"Frostglass discovery",LootOrigin.Dropped);Adventurer.Add(loot.Items,"scroll-wizard-comet",1);Map.Loot.Add(loot);Log("Behind a sheet of surviving frostglass lies an Ice Comet scroll. It waits beside the opened case.");}
        else Log("The frostglass case holds brittle fragments of a winter scholar's journey. No intact spell has survived this search.");
        return true;
    }

    /// <summary>
    /// Returns the origin plus at most one neighbour. Neighbours are tried in the order +X, -X, +Y,
    /// -Y. The first one that is safe floor and has at least three of its own four neighbours safe
    /// is kept, so the result has one or two tiles. The origin itself is never tested.
    /// </summary>
    internal List<Tile> IgnarethGroundFootprint(Tile origin)
    {
        // Safe floor must be open, must not be water, lava, a steam vent or an obsidian column,
        // and must not be a Map.Safe tile. It must also be more than 3 from every exit and more
        // than 2 from every resident.
        bool SafeFloor(Tile t) => Map.Open(t) && Map.At(t) is not (Ground.Water or Ground.Lava or Ground.SteamVent or Ground.ObsidianColumn) &&
            !Map.Safe(t) && Map.Exits.Keys.All(e=>Distance(e,t)>3) && Map.Residents.All(n=>Distance(n.Position,t)>2);
        var tiles=new List<Tile>{origin};
        foreach(var q in new[]{new Tile(origin.X+1,origin.Y),new Tile(origin.X-1,origin.Y),new Tile(origin.X,origin.Y+1),new Tile(origin.X,origin.Y-1)})
            if(SafeFloor(q)&&new[]{new Tile(q.X+1,q.Y),new Tile(q.X-1,q.Y),new Tile(q.X,q.Y+1),new Tile(q.X,q.Y-1)}.Count(SafeFloor)>=3){tiles.Add(q);break;}
        return tiles;
    }

    /// <summary>
    /// A weapon recipe appears once the core flag is set or an ever-molten-core is in the bag. Any
    /// other recipe needs the hide flag or a vharaxis-hide. Forging sets the flag, so the recipe
    /// stays listed after the material is used up.
    /// </summary>
    public IEnumerable<IgnarethRecipe> IgnarethAvailableRecipes => IgnarethForge.Recipes.Where(r =>
        Catalog.Items[r.Item].Allowed(Hero.Class) &&
        (Catalog.IgnarethWeapons.Contains(r.Item)
            ? (StoryFlags.Contains("ignareth:core") || Hero.Bag.GetValueOrDefault("ever-molten-core") > 0)
            : (StoryFlags.Contains("ignareth:hide") || Hero.Bag.GetValueOrDefault("vharaxis-hide") > 0)));

    public bool ForgeIgnareth(string item)
    {
        if (Send(nameof(ForgeIgnareth), item)) return true;
        // Failing any of these conditions gives the same message about speaking to Torvin.
        if (Depth != 27 || Hero.Health<=0 || InCombat || !Ready ||
            !Map.Residents.Any(n=>n.Role=="ignareth-smith" && CanSpeak(n)))
            return Fail("Speak beside Torvin at the outpost, outside combat, to use his forge.");
        var recipe=IgnarethAvailableRecipes.FirstOrDefault(r=>r.Item==item);
        if(recipe is null) return Fail("Torvin has no such commission for you.");
        if(Hero.Coins<recipe.Silver || recipe.Materials.Any(m=>Hero.Bag.GetValueOrDefault(m.Key)<m.Value))
            return Fail("Bring the listed materials in your pack and the crafting fee.");
        // Taking the materials out of a copy first counts the room they free. Hero.Bag changes
        // only after every check has passed.
        var preview=new Dictionary<string,int>(Hero.Bag);
        foreach(var m in recipe.Materials) Adventurer.Remove(preview,m.Key,m.Value);
        if(!Adventurer.Fits(preview,item,1,Hero.BagCapacity)) return Fail("Make room in your pack for the finished work.");
        foreach(var m in recipe.Materials) Adventurer.Remove(Hero.Bag,m.Key,m.Value);
        Hero.Coins-=recipe.Silver;
        Adventurer.Add(Hero.Bag,item);
        StoryFlags.Add(Catalog.IgnarethWeapons.Contains(item)?"ignareth:forged-weapon":"ignareth:forged-hide");
        // A weapon also sets the core flag and records a story event. A hide sets the hide flag,
        // which keeps its recipe line open.
        if(Catalog.IgnarethWeapons.Contains(item)) {StoryFlags.Add("ignareth:core");RecordStoryEvent("ignareth-forged");}
        else StoryFlags.Add("ignareth:hide");
        Spend("Forging", 1.0);
        Log("Torvin quenches "+Catalog.Items[item].Name+". The forge's glow settles into your new commission.");
        return true;
    }
    /// <summary>
    /// Negative balances count as zero. For example, 300 coins and 700 banked give wealth 1000, a
    /// base fee of 150 and a tracking total of 200.
    /// </summary>
    void CaptureDeathRecoveryPrice()
    {
        deathRecoveryWealth=(decimal)Math.Max(0,Hero.Coins)+Math.Max(0,Hero.BankCoins);
        deathRecoveryBaseFee=RecoveryFee(Hero.Coins,Hero.BankCoins,false);
        deathRecoveryTrackingTotal=RecoveryFee(Hero.Coins,Hero.BankCoins,true);
        deathRecoveryFeeCaptured=true;
    }

    public IReadOnlyDictionary<string,int> IgnarethRecoveredItems=>ignarethRecoveredItems ??= new Dictionary<string,int>();
    public long IgnarethRecoveredCoins=>ignarethRecoveredCoins;
    public static bool IgnarethRecoveryRegion(int region)=>region is >=25 and <=30;
    /// <summary>
    /// The result is truncated. For example, 333 carried, 0 banked and no tracking gives 333*15/100
    /// = 49.95, which becomes 49.
    /// </summary>
    public static long RecoveryFee(long carried,long banked,bool tracking)=>(long)(((decimal)Math.Max(0,carried)+Math.Max(0,banked))*(tracking?20:15)/100);
    /// <summary>
    /// When Forward is set, this returns the cached list, or a new empty list, and never builds
    /// quotes. Otherwise it builds a fresh list on every read.
    /// </summary>
    public IReadOnlyList<IgnarethRecoveryCase> IgnarethRecoveryCases=>Forward is not null ? ignarethRecoveryQuotes??=new() : BuildIgnarethRecoveryQuotes();

    bool NearRecovery()=>Hero.Health > 0 && !Imprisoned && Map.Residents.Any(n =>
        n.Role is "corpse-recovery" or "ignareth-recovery" && CanSpeak(n));
    /// <summary>
    /// Same as NearRecovery, but also requires being out of combat and Ready.
    /// </summary>
    bool AtIgnarethRecovery()=>NearRecovery()&&!InCombat&&Ready;

    public void RefreshIgnarethRecoveryQuotes()
    {
        if (Forward is not null) return; // The authority performs the recovery search.
        // Moving away from the company clears the cache at once, without waiting for the throttle.
        if(!NearRecovery()) { ignarethRecoveryQuotes=new(); return; }
        // Rebuilds at most once every 0.75 seconds. Setting recoveryQuoteRefresh to default forces
        // the next call to rebuild.
        if (DateTimeOffset.UtcNow < recoveryQuoteRefresh) return;
        recoveryQuoteRefresh = DateTimeOffset.UtcNow.AddSeconds(.75);
        ignarethRecoveryQuotes=BuildIgnarethRecoveryQuotes();
    }

    IEnumerable<RecoverySource> RecoverySources()
    {
        foreach(var region in Regions)
        {
            foreach(var pile in region.Loot)
            {
                // EnsureLegacy runs on every pile, including expired ones, before the expiry
                // filter.
                RecoveryProvenance.EnsureLegacy(pile, region.Depth);
                if(pile.ExpiresUtc>DateTimeOffset.UtcNow)
                    yield return new RecoverySource(region.Depth,pile.Id,pile.Items,pile.RecoveryTraces,pile);
            }
            // Only living creatures that carry at least one recovery trace count as sources.
            foreach(var mob in region.Mobs)
                if(mob.Alive && mob.RecoveryTraces.Count>0)
                    yield return new RecoverySource(region.Depth,mob.Id,mob.Carried,mob.RecoveryTraces,Mob:mob);
        }
    }

    /// <summary>
    /// Traces claim a source's items in trace order, each taking the smaller of its count and what
    /// remains. For example, 5 balm with trace A claiming 3 and trace B claiming 4 gives A 3 and B
    /// 2.
    /// </summary>
    List<RecoveryPart> RecoveryParts(RecoverySource[] sources)
    {
        var parts=new List<RecoveryPart>();
        var now=DateTimeOffset.UtcNow;
        foreach(var source in sources)
        {
            var remaining=new Dictionary<string,int>(source.Items);
            foreach(var trace in source.Traces)
                foreach(var (item,count) in trace.Items)
                {
                    var take=Math.Min(Math.Max(0,count),remaining.GetValueOrDefault(item));
                    if(take==0) continue;
                    remaining[item]-=take;
                    // Claims by other owners, expired traces and out-of-range regions still use up
                    // items, so nothing is counted twice. They just yield no part.
                    if(trace.Owner==Hero.Name && trace.Expires>now &&
                       trace.DeathRegion>=0 && trace.DeathRegion<Regions.Length)
                        parts.Add(new(source,trace,item,take));
                }
        }
        return parts;
    }

    List<IgnarethRecoveryCase> BuildIgnarethRecoveryQuotes(){
        if(!NearRecovery()) return new();
        return RecoveryQuotes(RecoverySources().ToArray());
    }

    List<IgnarethRecoveryCase> RecoveryQuotes(RecoverySource[] sources, List<RecoveryPart>? verifiedParts=null)
    {
        var parts=verifiedParts??RecoveryParts(sources);
        // Hero-owned death piles holding coins join the grouping keys, so a corpse holding only
        // coins still gets a quote.
        var belongingSources=sources.Where(source=>source.Pile is {Coins:>0,Origin:LootOrigin.PlayerDeath,RecoveryOwner:{} owner} && owner==Hero.Name).ToArray();
        var quotes=new List<IgnarethRecoveryCase>();
        foreach(var (region,id) in parts.Select(part => (part.Trace.DeathRegion,part.Trace.DeathLootId))
                                        .Concat(belongingSources.Select(source => (source.Region,source.Id))).Distinct()){
            var sourceParts=parts.Where(part=>part.Trace.DeathRegion==region && part.Trace.DeathLootId==id).ToArray();
            var corpse=belongingSources.FirstOrDefault(source=>source.Region==region && source.Id==id)?.Pile;
            // Wealth comes from the first of these that is present: a captured trace, the corpse's
            // stored wealth, a value rebuilt from the old fee fields, or the hero's current
            // carried and banked coin.
            var trace = sourceParts.Select(part => part.Trace).FirstOrDefault(t => t.FeeCaptured);
            // Legacy-only fallback: new recovery records capture this during the
            // death command. The fallback deliberately uses the same 35%/40% equation.
            var wealth = trace?.WealthAtDeath ?? corpse?.RecoveryWealth ??
                (trace is null
                    ? corpse?.RecoveryFeeCaptured==true
                        ? LegacyRecoveryWealth(corpse.RecoveryBaseFee, corpse.RecoveryTrackingTotal)
                        : (decimal)Math.Max(0,Hero.Coins)+Math.Max(0,Hero.BankCoins)
                    : LegacyRecoveryWealth(trace.BaseFee,trace.TrackingTotal));
            var baseFee=(long)(wealth*15m/100); var trackingTotal=(long)(wealth*20m/100);
            // Quoting writes the wealth and fees back into the traces and the corpse, so the first
            // quote fixes the price for every later one.
            foreach(var part in sourceParts){part.Trace.FeeCaptured=true;part.Trace.WealthAtDeath=wealth;part.Trace.BaseFee=baseFee;part.Trace.TrackingTotal=trackingTotal;}
            if(corpse!=null){corpse.RecoveryFeeCaptured=true;corpse.RecoveryWealth=wealth;corpse.RecoveryBaseFee=baseFee;corpse.RecoveryTrackingTotal=trackingTotal;}
            // Belongings held by any creature cost the tracking total. For example, wealth 1000
            // gives a fee of 200 and a minimum of 50, while a pile alone gives 150 and 0.
            var fee=sourceParts.Any(part=>part.Source.Mob!=null)?trackingTotal:baseFee;
            var minimumFee=fee-baseFee;
            var items=sourceParts.GroupBy(part=>part.Item).ToDictionary(g=>g.Key,g=>g.Sum(part=>part.Count));
            // Uses the earliest trace expiry, or the corpse's expiry. Without a corpse, that side
            // is MaxValue.
            var expires=sourceParts.Select(part=>part.Trace.Expires).Append(corpse?.ExpiresUtc??DateTimeOffset.MaxValue).Min();
            // Part descriptions are sorted before hashing, so enumeration order does not change
            // the token. Any change in location, count, scavenged state, corpse coins or fees does
            // change it.
            var token=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join(";",sourceParts.Select(part=>$"{part.Source.Region}:{part.Source.Id}:{part.Source.Mob!=null}:{part.Item}:{part.Count}:{part.Trace.Scavenged}").Order())+
                "|"+corpse?.Coins+"|"+minimumFee+"|"+fee)));
            quotes.Add(new(region,id,Regions[region].Name,default,fee,items.Values.Sum(),corpse?.Coins??0,expires,items,minimumFee,token));
        }
        // Quotes are ordered by region, then by loot id.
        return quotes.OrderBy(q=>q.Region).ThenBy(q=>q.LootId).ToList();
    }

    // Earlier records persisted only the recovery fee, not the 100% value.
    public static decimal LegacyRecoveryWealth(long baseFee,long trackingTotal)
        => Math.Max(decimal.Ceiling(Math.Max(0,baseFee)*100m/35m),
                    decimal.Ceiling(Math.Max(0,trackingTotal)*100m/40m));

    void MarkIgnarethRecovery(GroundLoot pile)
    {
        pile.RecoveryOwner=Hero.Name;pile.RecoveryLevel=Hero.Level;
        if(!deathRecoveryFeeCaptured) CaptureDeathRecoveryPrice();
        // If no wealth was stored, it is rebuilt from the old fees. For example, base 150 gives
        // ceiling(428.57) = 429 and tracking 200 gives 500, so the larger value, 500, is used.
        pile.RecoveryWealth=deathRecoveryWealth??LegacyRecoveryWealth(deathRecoveryBaseFee,deathRecoveryTrackingTotal);
        pile.RecoveryFeeCaptured=true;pile.RecoveryBaseFee=deathRecoveryBaseFee;pile.RecoveryTrackingTotal=deathRecoveryTrackingTotal;
        RecoveryProvenance.EnsureLegacy(pile,Depth);
    }

    void PreserveCreatureBelongings(Region region,Creature mob)
    {
        var pile=LootLifetime.Timed(NextLootId(),mob.Position,"Recovered belongings",LootOrigin.PlayerDeath);
        foreach(var item in mob.Carried){
            // Items beyond the creature's spawn table are preserved by default;
            // creatures with authored starting gear retain that gear for scavengers.
            var deathCount=mob.RecoveryTraces.Sum(t=>(long)t.Items.GetValueOrDefault(item.Key));
            // Keeps the larger of the traced count and the amount above the spawn table, capped at
            // what is carried. For example, carrying 4 with 1 from spawn and no traces keeps 3.
            var count=(int)Math.Min(item.Value,Math.Max(deathCount,(long)item.Value-mob.SpawnLoot.GetValueOrDefault(item.Key)));
            if(count>0)Adventurer.Add(pile.Items,item.Key,count);}
        RecoveryProvenance.DropFromMob(mob,pile);
        foreach(var item in pile.Items)Adventurer.Remove(mob.Carried,item.Key,item.Value);
        // A pile is added only if it holds something.
        if(!pile.Empty)region.Loot.Add(pile);
    }

    public bool RecoverIgnarethCorpse(int region, int lootId)
    {
        if (Send(nameof(RecoverIgnarethCorpse), region, lootId)) return true;
        // The quote is built fresh and its own token is passed on, so this fails only if nothing
        // matches or the state changes in between.
        var searchNow = BuildIgnarethRecoveryQuotes();
        var quote = searchNow.FirstOrDefault(q => q.Region == region && q.LootId == lootId);
        return quote != null && RecoverBelongings(region, lootId, quote.QuoteToken);
    }

    public bool RecoverBelongings(int region,int lootId,string quoteToken)
    {
        if (Send(nameof(RecoverBelongings), region, lootId, quoteToken)) return true;
        if(!AtIgnarethRecovery())return Fail("Speak beside a recovery captain in safety, outside combat.");
        // Sources and parts are computed once and reused, so the parts that were priced are the
        // same objects later moved.
        var sources=RecoverySources().ToArray(); var parts=RecoveryParts(sources);
        var quote=RecoveryQuotes(sources,parts).FirstOrDefault(q=>q.Region==region&&q.LootId==lootId);
        if(quote is null)return Fail("Those belongings are no longer waiting to be recovered.");
        if(quote.QuoteToken!=quoteToken)
        {
            // Resetting the throttle makes the next refresh show the new quote.
            recoveryQuoteRefresh=default;
            return Fail("The trail has changed. Review the company's new quote before paying.");
        }
        // Combined bank and carried coin must cover the fee. For example, a fee of 200 with 150
        // banked and 40 carried fails because 40 < 50.
        if(Hero.BankCoins<quote.Fee && Hero.Coins<quote.Fee-Hero.BankCoins)
            return Fail("The company asks "+Money.Format(quote.Fee)+"; banked coin is accepted.");
        ignarethRecoveredItems??=new Dictionary<string,int>();
        // This overflow guard on the holding store runs before any state changes.
        if(quote.Items.Any(p=>ignarethRecoveredItems.GetValueOrDefault(p.Key)+(long)p.Value>int.MaxValue) ||
           quote.Coins>long.MaxValue-ignarethRecoveredCoins)
            return Fail("Collect your previous recovery before arranging another.");
        var chosen=parts.Where(part =>
            part.Trace.DeathRegion==region && part.Trace.DeathLootId==lootId).ToArray();
        // The bank pays first. For example, a fee of 200 with 150 banked takes 150 from the bank
        // and 50 from carried coins.
        var paid=Math.Min(Hero.BankCoins,quote.Fee); Hero.BankCoins-=paid; Hero.Coins-=quote.Fee-paid;
        foreach(var part in chosen)
        {
            Adventurer.Remove(part.Source.Items,part.Item,part.Count);
            Adventurer.Remove(part.Trace.Items,part.Item,part.Count);
            Adventurer.Add(ignarethRecoveredItems,part.Item,part.Count);
            // A trace with no items left is dropped from its source.
            if(part.Trace.Items.Count==0)part.Source.Traces.Remove(part.Trace);
        }
        foreach(var source in sources)
        {
            if(source.Pile is {} pile)
            {
                // Coins move only from the matching corpse pile that the hero owns.
                if(source.Region==region && source.Id==lootId &&
                   pile.Origin==LootOrigin.PlayerDeath && pile.RecoveryOwner==Hero.Name)
                {ignarethRecoveredCoins+=pile.Coins;pile.Coins=0;}
                // Any empty pile among the sources is removed, not only the chosen one.
                if(pile.Empty)Regions[source.Region].Loot.Remove(pile);
            }
            if(source.Mob is {} mob && chosen.Any(part=>part.Source.Mob==mob))
                mob.LootedWeapon=mob.Carried.Keys.Where(id=>Catalog.Items.GetValueOrDefault(id)?.Slot=="Main hand")
                    .Select(id=>Catalog.Items[id].Power).DefaultIfEmpty(0).Max();
        }
        recoveryQuoteRefresh=default;
        Hero.BankLedger.Add("Recovery company: "+Money.Format(quote.Fee)+" ("+Money.Format(paid)+" from bank).");
        Spend("Recovery arranged", 1.0);
        Log("The company returns with your belongings. They will keep them safely until your pack has room.");
        return true;
    }
}
