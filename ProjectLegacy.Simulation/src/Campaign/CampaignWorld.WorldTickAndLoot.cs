/*
 * Handles looting ground piles, the fixed-step world simulation, utility-orb timers including the
 * timed recall home, first-pack purchase and binding, and creature scavenging. Advance turns
 * elapsed seconds into 0.05-second Tick calls. Each Tick updates the player's own timers, then
 * walks every region's creatures: it respawns dead ones and advances living ones, letting Scavenge
 * act before TickCreature. Loot and Scavenge draw on the same ground piles, moving items into the
 * hero's Bag or a creature's Carried and removing piles once they are empty. When Shared is set,
 * citizens and guards are ticked only by Shared.Players[0], and Shared.Owns decides which
 * creatures this instance advances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    /// <summary>
    /// Naming no item collects the coins plus every eligible item. Naming an item takes only that
    /// stack and leaves the coins. coinsOnly skips items entirely. Items in the "Bag" slot are
    /// never taken here. Returns true only if something was collected.
    /// </summary>
    public bool Loot(int pileId,string item=null,bool coinsOnly=false)
    {
        // If Send returns true, the call ends here with no local change.
        if(Send("Loot",pileId,item,coinsOnly))return true;
        if(Map.Locked(Position))return Fail("Unlock this chest first.");
        var pile=Map.Loot.FirstOrDefault(p=>p.Id==pileId);
        // The failure message separates a pile that sits on a locked tile from one that is missing
        // or out of reach.
        if(pile==null||!CanReachLoot(pile))return Fail(pile!=null&&Map.Locked(pile.Position)?"Unlock this chest first.":"Move beside the loot to reach it.");
        bool any=false;
        // Coins are taken only when no specific item was named. For example, Loot(3,"sword")
        // leaves the pile's coins in place.
        if(item==null)
        {
            any=pile.Coins>0;
            if(any)Log("[Loot] You collect "+Money.Format(pile.Coins)+".");
            Hero.Coins+=pile.Coins;
            pile.Coins=0;
        }
        if(!coinsOnly)
        foreach(var entry in pile.Items.OrderBy(e=>Catalog.Items[e.Key].Slot=="Bag"?0:1).ToArray())
        {
            if(Catalog.Items[entry.Key].Slot=="Bag")continue;
            // Reservations apply only while ClaimsUntil is in the future. After that, anyone may
            // take a claimed stack.
            if(pile.ClaimsUntil>DateTimeOffset.UtcNow)
            {
                if(pile.ItemClaims.GetValueOrDefault(entry.Key)is {} claimant&&claimant!=Hero.Name)continue;
            }
            if(item!=null&&item!=entry.Key)continue;
            // Each stack is taken whole or not at all. A stack that does not fit in the pack stays
            // in the pile.
            if(!Adventurer.Fits(Hero.Bag,entry.Key,entry.Value,Hero.BagCapacity))continue;
            Adventurer.Add(Hero.Bag,entry.Key,entry.Value);
            RecoveryProvenance.TakenByPlayer(pile,Depth,entry.Key,entry.Value);
            // Removing during the loop works because the loop runs over the ToArray snapshot.
            pile.Items.Remove(entry.Key);
            RecordLoot(entry.Key,entry.Value,"loots");
            any=true;
        }
        if(pile.Empty)Map.Loot.Remove(pile);
        // If the hero took nothing, the message blames an active claim held by another name when
        // one exists, and pack space otherwise.
        if(!any)Log(pile.ClaimsUntil>DateTimeOffset.UtcNow&&pile.ItemClaims.Values.Any(n=>n!=Hero.Name)?"Nothing taken. Some treasure is reserved for a party member or awaiting a Group roll.":"Nothing taken. Check pack space.");
        return any;
    }
    /// <summary>
    /// Counts distinct materials held, not their quantity. Five black-ore and no yttril gives 1,
    /// and holding both gives 2.
    /// </summary>
    int NighttideMaterials=>(Hero.Bag.GetValueOrDefault("black-ore")>0?1:0)+
        (Hero.Bag.GetValueOrDefault("yttril")>0?1:0);
    void RollMiningMaterials(Creature mob,GroundLoot pile)
    {
        // Drops happen only at depths 23 and 24, and only from orcs and hobgoblins.
        if(Depth is not (23 or 24)||mob.Kind is not ("orc" or "hobgoblin"))return;
        if(random.NextDouble()<.25)Adventurer.Add(pile.Items,"black-ore",1);
        // The two rolls are independent, so one kill can add both materials. Yttril drops 10% of
        // the time at depth 24 and 6% at depth 23.
        if(random.NextDouble()<(Depth==24?.10:.06))Adventurer.Add(pile.Items,"yttril",1);
    }
    public double EchoRemaining{get;private set;}
    public double HomecomingRemaining{get;private set;}
    public static bool SelfOrb(string id)=>id is "orb-wayfarer" or "orb-lanternwake"
        or "orb-echo" or "orb-stillwater" or "orb-asterfall" or "orb-black-lotus";
    public void InterruptHomecoming()
    {
        // Returning early when no recall is active keeps the break message from being logged
        // twice.
        if(HomecomingRemaining<=0)return;
        HomecomingRemaining=0;
        Log("The thread of homecoming breaks. You remain where you stand.");
    }
    /// <summary>
    /// Stores the starting tile, region and health. TickUtilityOrbs compares against these every
    /// step. A 4-second timer lasts 80 steps of 0.05 seconds.
    /// </summary>
    private bool BeginHomecoming()
    {
        if(Imprisoned||InCombat||ClimbingRope||AfflictionRemaining>0)
            return Fail("Find peace and safety before calling upon Asterfall.");
        CancelMove();
        homecomingOrigin=Position;
        homecomingRegion=Depth;
        homecomingHealth=Hero.Health;
        HomecomingRemaining=4;
        WarmedOrb=null;
        Log("Asterfall's light gathers around you. Remain still as it carries you home.");
        return true;
    }
    private void TickUtilityOrbs()
    {
        // Echo markers are rebuilt every step: one entry per distinct tile holding a living
        // creature within 12 tiles. The list is empty once the timer runs out or the hero is dead.
        EchoRemaining=Math.Max(0,EchoRemaining-0.05);
        EchoMarkers=EchoRemaining>0&&Hero.Health>0
            ?Map.Mobs.Where(m=>m.Alive&&Distance(Position,m.Position)<=12).Select(m=>m.Position)
                .Distinct().ToArray()
            :Array.Empty<Tile>();
        if(HomecomingRemaining<=0)return;
        // Any of these breaks the recall: losing health below the starting snapshot (healing does
        // not break it), moving, changing region, combat, imprisonment, or unequipping
        // orb-asterfall.
        if(Hero.Health<=0||Hero.Health<homecomingHealth||Depth!=homecomingRegion
            ||Position!=homecomingOrigin||InCombat||Imprisoned
            ||EquippedOrb!="orb-asterfall")
        {
            InterruptHomecoming();
            return;
        }
        HomecomingRemaining=Math.Max(0,HomecomingRemaining-0.05);
        // The small tolerance absorbs floating-point drift after repeated 0.05 subtractions.
        if(HomecomingRemaining>.00001)return;
        HomecomingRemaining=0;
        var town=Regions[0];
        // Searches the 9×9 square of offsets −4..4 around Spawn for a free town tile and picks the
        // one closest to Spawn. The cast to Tile? makes FirstOrDefault return null, not a default
        // tile, when nothing qualifies.
        var destination=Enumerable.Range(-4,9).SelectMany(x=>
                Enumerable.Range(-4,9).Select(y=>new Tile(Spawn.X+x,Spawn.Y+y)))
            .Where(t=>town.Open(t)&&town.InTown(t)&&!town.InSparringRoom(t)
                &&!town.Residents.Any(n=>n.Position==t)
                &&!town.Mobs.Any(m=>m.Alive&&m.Occupies(t))
                &&!town.Guards.Any(g=>g.Health>0&&g.Position==t)
                &&Shared?.Occupied(this,0,t)!=true)
            .OrderBy(t=>Distance(t,Spawn))
            .Cast<Tile?>()
            .FirstOrDefault();
        // The timer is already zero at this point, so a crowded arrival ends the recall, sets no
        // cooldown, and the player must start over.
        if(destination==null)
        {
            Log("Asterfall's welcoming light is crowded. Try again shortly.");
            return;
        }
        Depth=0;
        Position=destination.Value;
        TargetId=null;
        Held=Warming=null;
        // The one-hour cooldown is set only after a successful arrival.
        Hero.OrbCooldowns["orb-asterfall"]=DateTimeOffset.UtcNow.AddHours(1);
        RecallSerial++;CheckLanternArrival();
        RefreshOnlineVision();
        Log("The light settles, and Asterfall welcomes you home.");
    }
    /// <summary>
    /// Rank 255 lifts the vault slot limit to int.MaxValue.
    /// </summary>
    public bool HasUnlimitedVault=>gmSkinRank==255;
    public int VaultSlotLimit=>HasUnlimitedVault?int.MaxValue:Hero.VaultCapacity;
    public string VaultCapacityLabel=>HasUnlimitedVault?"Unlimited":Hero.VaultCapacity.ToString();
    /// <summary>True only after Edrin has accepted the first pack's gold service.</summary>
    public bool VeilbindingPurchased{get;private set;}
    /// <summary>Only this individually bound pack returns after Veil death.</summary>
    public string BoundBagId{get;private set;}
    /// <summary>
    /// Protection needs the bound id to match the bag equipped right now. A bound bag that is
    /// unequipped gives no protection.
    /// </summary>
    public bool HasProtectedBackpack=>BoundBagId!=null
        &&Hero.Gear.GetValueOrDefault("Bag")==BoundBagId;
    public bool AtVeilbinder=>Nearby(Service.Merchant)?.Role=="veilbinder";
    public string PackDescription
    {get
    {
        var equipped=Hero.Gear.GetValueOrDefault("Bag");
        return equipped==null?"Loose belongings · 8 slots · no death protection"
            :$"{Catalog.Items[equipped].Name} · {(HasProtectedBackpack?"VEILBOUND":"UNBOUND")} · {Hero.BagCapacity} total slots";
    }}
    /// <summary>
    /// Returns true outside combat. In combat, Fail logs the reason and its result becomes the
    /// return value.
    /// </summary>
    private bool CanRearrangeBags()
    =>!InCombat||Fail("Finish combat before rearranging bags, equipment or belt potions.");
    /// <summary>
    /// Sells the first pack only when no bag is equipped and no binding was bought before. The
    /// purchase must be exactly one pack.
    /// </summary>
    private bool BuyFirstVeilboundPack(int count)
    {
        if(Hero.Gear.GetValueOrDefault("Bag")!=null||VeilbindingPurchased)
            return Fail("Your backpack grows through Edrin's quests; you cannot buy another.");
        if(count!=1)return Fail("Edrin binds your first pack individually. Buy one small pack to begin.");
        if(!CanRearrangeBags())return false;
        if(Hero.Coins<FirstPackPrice)return Fail("The small pack and lifetime binding service cost 1 gold.");
        var contents=new Dictionary<string,int>(Hero.Bag);var equipped=Hero.Gear.GetValueOrDefault("Bag");if(equipped!=null)Adventurer.Add(contents,equipped,1);
        // If the loose belongings need more slots than the starter bag holds, the purchase is
        // refused before any coins or state change.
        if(Adventurer.UsedSlots(contents)>Catalog.Items["starterbag"].BagSlots)
            return Fail("Make room for your old pack before buying the small one.");
        var bound=CreateBag("starterbag");
        // The bag is rebuilt from the copy taken before the new pack was created.
        Hero.Bag.Clear();foreach(var item in contents)Adventurer.Add(Hero.Bag,item.Key,item.Value);
        Hero.Gear["Bag"]=bound;
        Hero.Coins-=FirstPackPrice;
        // Setting both values together makes HasProtectedBackpack true for the new pack.
        VeilbindingPurchased=true;BoundBagId=bound;
        RecordStoryEvent("veilbinding");
        Log("Edrin stitches your name into the Veil. Your 16-slot pack and its contents return with you after death. Worn gear, belt bottles and carried coin do not. Return to Edrin for backpack upgrade quests.");
        return true;
    }
    /// <summary>
    /// Moves the binding to the equipped bag at no cost, after the one-time purchase. The
    /// previously bound bag loses its protection.
    /// </summary>
    public bool BindEquippedBag()
    {
        if(Send("BindEquippedBag"))return true;
        if(!InteractionReady||!AtVeilbinder)return Fail("Bring your equipped backpack to Edrin in The Threadbound Lantern.");
        if(!CanRearrangeBags())return false;
        if(!VeilbindingPurchased)return Fail("Buy Edrin's small pack for 1 gold to establish your lifetime binding.");
        var equipped=Hero.Gear.GetValueOrDefault("Bag");
        if(equipped==null)return Fail("Equip the backpack you want Edrin to bind.");
        // Re-binding the bag that is already bound is refused.
        if(BoundBagId==equipped)return Fail("This is already your bound backpack.");
        BoundBagId=equipped;
        Log("Edrin transfers your thread for free. This equipped pack is now Veilbound; your previous bag is ordinary.");
        return true;
    }
    /// <summary>
    /// The spoken text depends only on whether the one-time binding has been bought.
    /// </summary>
    public string VeilbinderDialogue
    =>VeilbindingPurchased
        ?"Still carrying my pack? Good. As your travels take you farther from home, bring it back to me. There are roads that need clearing and places I would hear news of. Help me with those, and I can give you deeper pockets and stronger seams. Your belongings will be safe while I work, and the binding stays with you. Remember: the Veil returns what is tucked inside your pack, but worn gear, belt potions and coins stay where you fall."
        :"You will want a proper pack before you leave the gates. A gold piece buys one of mine, with the binding included. Take care of it and bring it back as your journeys grow longer; I can improve the same pack when you have helped me with a little work on the road. Should the Veil bring you home, the pack and everything inside return with you. Worn gear, belt potions and coins stay where you fall.";
    public void ReceiveWorldMessage(string message)=>Log(message);
    /// <summary>
    /// These three server commands succeed only through Send. Offline, they end in Fail.
    /// </summary>
    public bool Announce(string message)=>Send("Announce",new object[]{message})||Fail("World announcements require an online server.");
    public bool ScheduleShutdown(int minutes)=>Send("ScheduleShutdown",new object[]{minutes})||Fail("Scheduled shutdown requires an online server.");
    public bool CancelShutdown()=>Send("CancelShutdown")||Fail("Scheduled shutdown requires an online server.");
    /// <summary>Defeated bosses and discovered landmarks advance one simple library.</summary>
    private void RecordChronicleVictory(Creature mob)
    {
        // Victories do not count in game-master or guide mode, or for a creature marked as
        // GM-touched.
        if(GameMasterMode||GuideMode||mob.IgnarethGmTouched)return;
        var encounter=BossChronicle.Find(mob);
        foreach(var book in WorldChronicles.Books.Where(b=>b.Boss==encounter?.Id))
            StoryFlags.Add($"chronicle:{book.Id}:complete");
    }
    private void RecordChronicleSite(string site)
    {
        // Visiting a site adds a witness flag for every chronicle book tied to that site.
        foreach(var book in WorldChronicles.Books.Where(b=>b.Site==site))
            StoryFlags.Add($"chronicle:{book.Id}:witness");
    }
    public void Advance(double seconds)
    {
        // Rejects NaN, infinity and negative time.
        if(!double.IsFinite(seconds)||seconds<0)throw new ArgumentOutOfRangeException(nameof(seconds));
        // Expired loot is swept here only when playing offline.
        if(Shared==null)LootLifetime.Sweep(Regions,DateTimeOffset.UtcNow,Containers);
        // Fixed-step loop. Advance(0.12) runs two ticks and carries 0.02 seconds forward. The
        // 1e-07 slack lets a value such as 0.0499999 still count as a full step.
        accumulator+=seconds;while(accumulator+1e-07>=0.05){accumulator-=0.05;Tick();}
    }
    private void Tick()
    {
        TickSoul();AnnounceCity();
        TickAetherEquipment();Hero.TickProtections(0.05);TickRelics();
        TickAdventureCombat();SurvivalTick();FrontierTick();
        TickChapter();
        TickIgnarethEquipment();
        TickIgnarethEnvironment();
        conversationLease=Math.Max(0,conversationLease-0.05);
        // In a shared world, only the first player ticks citizens, so they advance once per step.
        if(Shared==null||Shared.Players[0]==this)TickCitizens();
        TickLobbySafety();
        EffectRemaining=Math.Max(0,EffectRemaining-0.05);
        // Cooldowns and buffs count down only while the hero is alive.
        if(Hero.Health>0)
        {
            Cooldown=Math.Max(0,Cooldown-0.05);
            // When the cooldown expires, a pending Warming item becomes Held, and a remembered
            // Selection is replayed as a move if Confirmed is set.
            if(Cooldown<=.00001)
            {
                Cooldown=0;Action="Ready";
                if(Warming is {} pending)
                {
                    Held=pending;Warming=null;Log(pending.Name+" is warmed.");
                }
                if(Confirmed&&Selection is {} remembered)
                {
                    CancelMove();Move(remembered);
                }
            }
            WardRemaining=Math.Max(0,WardRemaining-0.05);
            VitalityRemaining=Math.Max(0,VitalityRemaining-0.05);
            // When vitality expires, its bonus is removed and current health is clamped to the
            // lowered maximum.
            if(VitalityRemaining<=0&&Hero.VitalityBonus>0)
            {
                Hero.VitalityBonus=0;Hero.Health=Math.Min(Hero.Health,Hero.MaxHealth);
            }
            FocusRemaining=Math.Max(0,FocusRemaining-0.05);
            EvasionRemaining=Math.Max(0,EvasionRemaining-0.05);
            if(BalmRemaining>0)
            {
                BalmRemaining=Math.Max(0,BalmRemaining-0.05);balmClock+=0.05;
                // Balm heals 10 health once per Turn. balmClock keeps any leftover time for the
                // next step.
                if(balmClock>=Turn-.00001)
                {
                    balmClock-=Turn;
                    Hero.Health=Math.Min(Hero.MaxHealth,
                        Hero.Health+10);
                }
            }
        }
        // The poison clock runs even while the hero is dead. poisonTurn is true in at most one
        // step per Turn and is shared by every creature processed in this step.
        poisonClock+=0.05;
        bool poisonTurn=poisonClock>=Turn;
        if(poisonTurn)poisonClock-=Turn;
        // The claimed set keeps a creature that appears in more than one region's list from being
        // processed twice in one step.
        var claimed=new HashSet<Creature>();
        // Each region's list is copied first, because respawns and removals change it during the
        // loop.
        foreach(var origin in Regions)foreach(var built in origin.Mobs.ToArray())
        {
            if(Shared!=null&&!Shared.Owns(this,built))continue;
            if(!claimed.Add(built))continue;var mob=built;
            mob.RefreshDungeonDurability();
            if(StaffProtected&&mob.Alive)ClearGmThreat(mob);
            if(!mob.Alive){
                mob.FrozenSeconds=mob.OrbStunSeconds=0;ClearPetTaunt(mob);mob.PetTauntCooldown=0;
                // Summoned creatures never respawn. Their belongings are left behind and the
                // creature is removed.
                if(mob.IgnarethSummoned||mob.NocturneSummoned)
                {
                    PreserveCreatureBelongings(origin,mob);
                    origin.Mobs.Remove(mob);
                    continue;
                }
                // Creatures with a wall-clock respawn time cannot wait longer than that time.
                // Bosses and keepers below take their clock straight from their absolute respawn
                // time, while all others count down by one step.
                if(mob.IgnarethRespawnAt!=default)
                    mob.Clock=Math.Min(mob.Clock,
                        (mob.IgnarethRespawnAt-DateTimeOffset.UtcNow).TotalSeconds);
                if(BossChronicle.Tier(mob)!=EncounterTier.Ordinary&&mob.BossRespawnAt!=default)
                    mob.Clock=(mob.BossRespawnAt-DateTimeOffset.UtcNow).TotalSeconds;
                else if(mob.ReedwatchKeeper&&mob.ReedwatchRespawnAt!=default)
                    mob.Clock=(mob.ReedwatchRespawnAt-DateTimeOffset.UtcNow).TotalSeconds;
                else mob.Clock-=0.05;
                var origin2=Regions[mob.SpawnRegion];
                // A creature respawns only when its clock has run out, this player is on another
                // map or at least 6 tiles from its spawn, no shared player is within 6 tiles of
                // it, and every tile of its footprint is open and unoccupied.
                if(mob.Clock<=0&&(origin2!=Map||Distance(Position,mob.SpawnHome)>=6)&&
                    !(Shared?.Players.Any(p=>p.Depth==origin2.Depth&&Distance(p.Position,mob.SpawnHome)<6)?? false)&&
                    mob.Footprint(mob.SpawnHome).All(t=>origin2.Open(t)&&
                    !origin2.Mobs.Any(m=>m!=mob&&m.Alive&&m.Occupies(t))&&
                    !origin2.Guards.Any(g=>g.Health>0&&g.Position==t)&&
                    !origin2.Residents.Any(n=>n.Position==t)))
                {
                    // A creature that strayed to another region moves back to its spawn region's
                    // list.
                    if(origin2!=origin) {origin.Mobs.Remove(mob);origin2.Mobs.Add(mob);}
                    mob.Home=mob.SpawnHome;mob.Health=mob.MaxHealth;
                    mob.CinderBreaths=0;CreatureRecovery.Interrupt(mob);
                    mob.Position=mob.Home;mob.State=Behavior.Idle;mob.Clock=Turn;
                    // Starting coins: 450 for kharzun, 2400 for vharaxis, 0 for mountain
                    // encounters, and EconomyPolicy for everything else.
                    mob.Coins=mob.Kind=="kharzun"?450
                        :mob.Kind=="vharaxis"?2400:IgnarethEncounters.IsMountain(mob)?0
                        :EconomyPolicy.Coins(mob);
                    mob.IgnarethPhase=mob.IgnarethSequence=0;
                    mob.NocturnePhase=mob.NocturneSequence=0;mob.NocturneAttack=null;
                    mob.NocturneMarkers?.Clear();
                    mob.IgnarethGmTouched=false;mob.IgnarethAttack="";
                    mob.IgnarethMarkers?.Clear();mob.IgnarethBurnSeconds=0;mob.Carried.Clear();mob.RecoveryTraces.Clear();
                    // The carried loot is restocked from SpawnLoot after Carried was cleared
                    // above.
                    foreach(var item in mob.SpawnLoot)Adventurer.Add(mob.Carried,item.Key,item.Value);
                    mob.LootedWeapon=0;mob.PoisonRemaining=0;mob.DiseaseRemaining=mob.CurseRemaining=0;mob.AggressionRemaining=0;mob.UnreachableTurns=0;mob.Evading=false;
                }
                continue;
            }
            TickPetTauntClock(mob);
            mob.FrozenSeconds=Math.Max(0,mob.FrozenSeconds-0.05);
            // The stun is read before the countdown, so a creature whose stun ends in this step
            // still skips its action.
            bool stunned=mob.OrbStunSeconds>.00001;mob.OrbStunSeconds=Math.Max(0,mob.OrbStunSeconds-0.05);
            TickCreatureAfflictions(mob,origin,poisonTurn);
            mob.IgnarethStaggerRecovery=Math.Max(0,
                mob.IgnarethStaggerRecovery-0.05);
            TickIgnarethBurn(mob,origin,poisonTurn);
            if(mob.PoisonRemaining>0){
                mob.PoisonRemaining=Math.Max(0,mob.PoisonRemaining-0.05);
                // In a shared world, poison damage is credited to the player named as its owner.
                // If that player cannot be found, the hit uses the false flag instead.
                if(poisonTurn){var owner=Shared?.Players.FirstOrDefault(p=>p.Hero.Name==mob.PoisonOwner);
                    if(Shared==null)Hurt(mob,mob.PoisonDamage,origin,true,"poison");
                    else if(owner!=null)owner.Hurt(mob,mob.PoisonDamage,owner.Regions[origin.Depth],true,"poison");
                    else Hurt(mob,mob.PoisonDamage,origin,false,"poison");}
            }
            // Afflictions, burn or poison may have killed the creature earlier in this step.
            if(!mob.Alive)continue;
            CreatureRecovery.Advance(mob,0.05,
                mob.Health<mob.MaxHealth&&CreatureRecoveryBlocked(origin,mob));
            if(stunned)continue;
            // Each creature acts at most once per Turn.
            mob.Clock-=0.05;if(mob.Clock>.00001)continue;
            mob.Clock=Turn;
            // Creatures outside this player's current map only follow stairs.
            if(origin!=Map){FollowStairs(origin,mob);continue;}
            mob.PursuitExit=null;
            if(Scavenge(origin,mob))continue;
            TickCreature(mob);
        }
        // Guards, like citizens, are ticked once per shared world.
        if(Shared==null||Shared.Players[0]==this)TickGuards();
        UpdateVision();
        TickIgnarethClimb();
    }
    /// <summary>Voracious opportunists may take common gear or exposed treasure.</summary>
    private bool Scavenge(Region region,Creature mob)
    {
        if(mob.IgnarethSummoned||mob.NocturneSummoned)return false;
        if(mob.PetTauntRemaining>0||mob.FrozenSeconds>.00001||
            mob.State is Behavior.Stunned or Behavior.Pursuing or Behavior.WindingUp or Behavior.Casting or Behavior.Recovering or Behavior.Returning
            ||mob.Evading||(Hero.Health>0&&(InCombat||Distance(mob.Position,Position)<=7&&Sight(mob.Position,Position))))return false;
        bool taken=false;
        foreach(var pile in region.Loot.Where(p=>p.Position==mob.Position).ToArray())
        {
            // Coins on the creature's tile are always taken.
            taken|=pile.Coins>0;mob.Coins+=pile.Coins;pile.Coins=0;
            foreach(var entry in pile.Items.ToArray())
            {
                var item=Catalog.Items[entry.Key];
                // Any creature takes gems. Only humanoids take bags, and they take the whole
                // stack.
                if(item.Gem||(mob.Humanoid&&item.Slot=="Bag"))
                {
                    taken=true;RecoveryProvenance.MoveToMob(pile,region.Depth,mob,entry.Key,entry.Value);
                    Adventurer.Add(mob.Carried,entry.Key,entry.Value);pile.Items.Remove(entry.Key);
                }
                else if(mob.Humanoid&&item.Slot=="Main hand"&&item.Power>mob.LootedWeapon)
                {
                    taken=true;mob.LootedWeapon=item.Power;
                    RecoveryProvenance.MoveToMob(pile,region.Depth,mob,entry.Key,1);
                    Adventurer.Add(mob.Carried,entry.Key,1);Adventurer.Remove(pile.Items,entry.Key,1);
                }
            }
            if(pile.Empty)region.Loot.Remove(pile);
        }
        if(taken)Log(mob.Name+" picks up loot. Defeat it to recover the items.");
        if(taken)return true;
        // Otherwise, picks the nearest pile within 3 tiles that holds something this creature
        // would take.
        var nearby=region.Loot.Where(p=>Distance(p.Position,mob.Position)<=3&&(p.Coins>0||p.Items.Any(i=>Catalog.Items[i.Key].Gem||(mob.Humanoid&&Catalog.Items[i.Key].Slot=="Bag")||(mob.Humanoid&&Catalog.Items[i.Key].Slot=="Main hand"&&Catalog.Items[i.Key].Power>mob.LootedWeapon)))).OrderBy(p=>Distance(p.Position,mob.Position)).FirstOrDefault();
        // The pile must also lie within 3 tiles of the creature's home, which keeps scavengers
        // near where they live.
        if(nearby!=null&&Distance(nearby.Position,mob.Home)<=3)
        {
            // The route search is capped at 6 and avoids walls, the living hero, guards, residents
            // and other living creatures.
            var route=SpiritAwareRoute(region,mob,t=>t==nearby.Position,p=>FitsCreature(region,mob,p,Position)&&region.At(p)!=Ground.Wall
                && !(Hero.Health>0&&Position==p)&&!region.Guards.Any(g=>g.Health>0&&g.Position==p)&&!region.Residents.Any(n=>n.Position==p)
                && !region.Mobs.Any(m=>m!=mob&&m.Alive&&m.Position==p),6);
            // The creature moves a single step along the route per turn, and patrols while doing
            // so.
            if(route!=null&&route.Count>1){mob.Position=route[1];mob.State=Behavior.Patrol;return true;}
        }
        return false;
    }
}
