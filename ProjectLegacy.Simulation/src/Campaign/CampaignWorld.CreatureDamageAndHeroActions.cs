/*
 * Handles what happens when a creature is damaged or killed, plus a set of hero actions: potions,
 * gear, stairs, respawning, dropping items, companion orders and conversation menus. Most public
 * actions first pass their own name to Send and return true at once when it reports the call as
 * handled. Otherwise they check readiness, change Hero, Map or Containers, then call Spend with an
 * action label and Log the outcome. Container contents live in Shared's dictionary when Shared is
 * set, and in a local one otherwise, so bag operations follow whichever world state is active.
 */
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    /// <summary>
    /// Damage goes through a fixed order: protection and alive checks, engagement, resistance,
    /// guardian scaling, contribution credit, and then health loss. With townGuard set, region
    /// protection is skipped and no hostile-combat report is sent. Passing awardExperience false
    /// still kills and drops loot, but it skips alerts, contribution, rare rolls and experience.
    /// </summary>
    private void HurtCreature(Creature mob, int damage, Region? region = null, bool awardExperience = true, string element = "physical", bool townGuard = false)
    {
        if (!mob.Alive || (!townGuard && (region ?? Map).CombatProtected(mob))) return;
        if (GameMasterMode && IgnarethEncounters.IsMountain(mob)) mob.IgnarethGmTouched = true;
        // Alerts happen before the immunity check, so hitting an immune creature on the current
        // map still starts the fight.
        if (awardExperience && (region is null || region == Map)) { Engage(); AlertCreature(mob); }
        int resistance = Catalog.CreatureResistance(mob, element);
        if (resistance >= 100) { Log($"{mob.Name} is immune to {element}."); return; }
        // Resistance scales the hit as a percentage with a floor of 1. For example, 50 damage at
        // 40 resistance gives 50*60/100 = 30, at -50 resistance it gives 75, and 1 damage at 99
        // resistance rounds to 0 and becomes 1.
        damage = Math.Max(1, damage * (100 - resistance) / 100);
        if (awardExperience) damage = EncounterPressure.GuardianImpact(mob, damage, Hero.Level);  // After resistance: no immunity bypass.
        // Credit is capped at the creature's remaining health, so overkill is not counted. A
        // 35-point hit on a creature with 20 health records 20.
        if (awardExperience) Shared?.Contribution(this, mob, Math.Min(mob.Health, Math.Max(1, damage)));
        if (awardExperience && !townGuard) Shared?.ReportHostileCombat(this);
        CreatureRecovery.Interrupt(mob);
        // The floor of 1 is applied again because guardian scaling runs after the first floor.
        // Health never drops below 0.
        mob.Health = Math.Max(0, mob.Health - Math.Max(1, damage));
        Log($"{mob.Name}: {damage} damage.");
        if (mob.Alive)
        {
            // Only a creature that survives while Casting can be interrupted. The chance comes
            // from the hit size relative to MaxHealth.
            if (mob.State == Behavior.Casting && random.NextDouble() < EnemyInterruptChance(damage, mob.MaxHealth))
            {
                mob.State = Behavior.Recovering;
                mob.Clock = Turn;
                mob.PetAttackPending = false;  // An interrupted incantation cannot land later.
                Log("Enemy incantation interrupted.");
            }
            return;
        }
        // From here on the creature is dead, so Clock is reused to hold its respawn delay.
        mob.State = Behavior.Dead;
        ClearPetTaunt(mob);
        mob.FrozenSeconds = mob.OrbStunSeconds = 0;
        mob.Clock = mob.RespawnDelay;
        // Bosses and mountain creatures also get a wall-clock respawn time from RespawnDelay. A
        // Reedwatch keeper always waits 86400 seconds.
        if (BossChronicle.Tier(mob) != EncounterTier.Ordinary) mob.BossRespawnAt = DateTimeOffset.UtcNow.AddSeconds(mob.RespawnDelay);
        if (mob.ReedwatchKeeper) mob.ReedwatchRespawnAt = DateTimeOffset.UtcNow.AddSeconds(86400);
        if (IgnarethEncounters.IsMountain(mob)) mob.IgnarethRespawnAt = DateTimeOffset.UtcNow.AddSeconds(mob.RespawnDelay);
        mob.IgnarethMarkers?.Clear();
        mob.NocturneMarkers?.Clear();
        if (mob.Kind == "eclipseking") ClearNocturneOathkeepers(region ?? Map);
        // Summoned creatures leave no loot pile and give no experience. Their belongings are
        // preserved instead, and the method stops here.
        if (mob.IgnarethSummoned || mob.NocturneSummoned) { PreserveCreatureBelongings(region ?? Map, mob); return; }
        IgnarethDeath(mob, region ?? Map, awardExperience);
        // The pile starts with the creature's coins, and its carried items are copied in next.
        var loot = LootLifetime.Timed(NextLootId(), mob.Position, mob.Name + " remains", LootOrigin.Monster, mob.Kind, mob.Coins);
        foreach (var item in mob.Carried) Adventurer.Add(loot.Items, item.Key, item.Value);
        RecoveryProvenance.DropFromMob(mob, loot);
        // Hide drops for these kinds except those from spawn region 39. An orc or hobgoblin gives
        // orc-hide, bear, boar, rat or wolf give plain hide, and a boss gives 4 instead of 1.
        if (mob.SpawnRegion != 39 && mob.Kind is "dragon" or "icedragon" or "rimedrake" or "frostwolf" or "hobgoblin" or "orc" or "rat" or "wolf" or "bear" or "boar")
            Adventurer.Add(loot.Items, mob.Kind == "dragon" ? "dragon-hide" : mob.Kind == "icedragon" ? "ice-dragon-hide" : mob.Kind == "rimedrake" ? "drake-hide" : mob.Kind == "frostwolf" ? "frost-hide" : mob.Kind is "orc" or "hobgoblin" ? "orc-hide" : "hide", mob.Boss ? 4 : 1);
        if (awardExperience && random.NextDouble() < EconomyPolicy.GemChance(mob)) Adventurer.Add(loot.Items, EconomyPolicy.Gem(mob.Level, random.NextDouble()), 1);
        // Tiered bosses use the chronicle reward, and two kinds add extras on top of it.
        if (awardExperience && BossChronicle.Tier(mob) != EncounterTier.Ordinary)
        {
            BossChronicle.Reward(mob, loot, random);
            // A kharzun has a one-in-three chance of a core and always drops 3 to 5 shards, since
            // the upper bound of Next is exclusive.
            if (mob.Kind == "kharzun") { if (random.Next(3) == 0) Adventurer.Add(loot.Items, "ever-molten-core", 1); Adventurer.Add(loot.Items, "obsidian-shards", random.Next(3, 6)); }
            if (mob.Kind == "vharaxis")
            {
                Adventurer.Add(loot.Items, "vharaxis-hide", 1);
                if (random.NextDouble() < 0.25) Adventurer.Add(loot.Items, "wyrm-ember-fang", 1);
                // Up to 2400 of the existing coin is replaced by a roll of 1800 to 3000. With 3000
                // coins the result is 600 plus the roll, and with 1000 coins it is just the roll.
                loot.Coins = Math.Max(0, loot.Coins - 2400) + random.Next(1800, 3001);
            }
        }
        else if (awardExperience && IgnarethEncounters.IsMountain(mob))
        {
            RollIgnarethLoot(mob, loot);
            RollEquipmentLoot(mob, loot, (region ?? Map).Depth);
        }
        else if (awardExperience) { RollRareLoot(mob, loot); RollEquipmentLoot(mob, loot, (region ?? Map).Depth); }
        if (awardExperience && BossChronicle.Tier(mob) == EncounterTier.Ordinary && !mob.IgnarethSummoned && !mob.NocturneSummoned && random.NextDouble() < DrakeRestoration.DropChance(mob)) Adventurer.Add(loot.Items, "drake-potion", 1);
        if (awardExperience && BossChronicle.Tier(mob) == EncounterTier.Ordinary) RollAetherLoot(mob, loot, (region ?? Map).Depth);
        // Supplies and mining materials are rolled even when no experience is awarded.
        RollHumanoidSupplies(mob, loot);
        RollMiningMaterials(mob, loot);
        // This is true only when Shared exists and AwardParty reports that it handled the rewards.
        // In that case the local kill record, experience and defeat log are skipped.
        bool contributionShared = awardExperience && Shared?.AwardParty(this, mob, loot, (region ?? Map).Depth) == true;
        if (awardExperience && !contributionShared) RecordPartyKill(mob, (region ?? Map).Depth);
        // The creature's items and coins are emptied after copying so they cannot be looted twice.
        // The pile lands in the region where the creature died.
        mob.Carried.Clear();  mob.Coins = 0;  (region ?? Map).Loot.Add(loot);
        int xp = awardExperience && !contributionShared ? ProgressionPacing.KillExperience(mob, Hero.Level) : 0;
        int levels = awardExperience && !contributionShared ? Hero.GainExperience(xp) : 0;
        if (!contributionShared) Log(awardExperience ? $"{mob.Name} defeated. +{xp:N0} XP." : $"{mob.Name} was defeated by another combatant.");
        if (levels > 0) Log($"Level {Hero.Level}! Unspent stat points available; visit the trainer.");
    }

    /// <summary>
    /// Unknown potion ids return false with no message and nothing consumed. Every rejected known
    /// potion fails before any item is removed.
    /// </summary>
    public bool Drink(string id)
    {
        if (Send(nameof(Drink), id)) return true;
        if (!Ready || Hero.PotionCount(id) <= 0) return Fail("Potion unavailable or action busy.");
        if (id == "balm")
        {
            // Only one balm may run at a time. Drinking one starts 20 units of BalmRemaining with
            // its clock reset.
            if (BalmRemaining > 0) return Fail("A balm is already active.");
            if (Hero.Health == Hero.MaxHealth) return Fail("Health is full.");
            BalmRemaining = 20;
            balmClock = 0;
        }
        else if (id == "drake-potion")
        {
            // A drake potion is consumed only when a death scar was actually mended.
            if (Hero.MendDeathScar() is false) return Fail("Your soul bears no scar to mend.");
        }
        else if (id == "tonic")
        {
            if (Hero.Mana >= Hero.MaxMana) return Fail("Mana is full.");
            // Restores 30 mana, capped at the maximum. For example, 90 of 100 mana becomes 100.
            Hero.Mana = Math.Min(Hero.MaxMana, Hero.Mana + 30);
        }
        else if (id == "draught")
        {
            if (Hero.Endurance >= Hero.MaxEndurance) return Fail("Endurance is full.");
            Hero.Endurance = Math.Min(Hero.MaxEndurance, Hero.Endurance + 35);
        }
        else return false;
        // The potion is taken from the belt when the belt holds any, and from the bag otherwise.
        Adventurer.Remove((Hero.Belt.GetValueOrDefault(id) > 0 ? Hero.Belt : Hero.Bag), id);
        DrinkSerial++;
        Spend("Drinking");
        Log("Used " + Catalog.Items[id].Name + ".");
        return true;
    }

    /// <summary>
    /// Orbs can be equipped even when bag rearranging is refused. Rings are routed to EquipRing
    /// before the class and level checks.
    /// </summary>
    public bool Equip(string id)
    {
        if (Send(nameof(Equip), id)) return true;
        if (!Catalog.IsOrb(id) && !CanRearrangeBags()) return false;
        if (!InteractionReady || Hero.Bag.GetValueOrDefault(id) <= 0 || !Catalog.Items.TryGetValue(id, out var item)) return Fail("Item unavailable.");
        if (item.Slot == "Bag") return Fail("Your backpack is permanent. Edrin upgrades it through quests.");
        if (item.Slot == "Ring") return EquipRing(id);
        if (!Hero.Gear.ContainsKey(item.Slot) || !item.Allowed(Hero.Class)) return Fail("Your class cannot equip this item.");
        if (Hero.Level < item.MinimumLevel) return Fail($"Requires level {item.MinimumLevel} to equip.");
        // A two-handed weapon needs an empty off hand, and an off-hand item cannot join a
        // two-handed main hand.
        if (item.TwoHanded && Hero.Gear["Off hand"] is not null) return Fail("Unequip your off hand before using a two-handed weapon.");
        if (item.Slot == "Off hand" &&
            Hero.Gear["Main hand"] is {} mainHand &&
            Catalog.Items[mainHand].TwoHanded)return Fail("This weapon requires both hands.");
        if (item.Slot == "Bag" && !BagSwapFits(id)) return Fail("You must empty the bag first.");
        // The swap is rehearsed on a copy of the bag first. The new item is removed and the
        // displaced item added back, so the sack is never left over capacity.
        var testBag = new Dictionary<string, int>(Hero.Bag); Adventurer.Remove(testBag, id);
        if (Hero.Gear[item.Slot] is {} testOld) Adventurer.Add(testBag, testOld);
        if (item.Slot != "Bag" && Adventurer.UsedSlots(testBag) > Hero.BagCapacity) return Fail("Your sack is full.");
        Adventurer.Remove(Hero.Bag, id);
        if (item.Slot == "Bag" && Containers.TryGetValue(id, out var newBag)) { foreach (var entry in newBag) Adventurer.Add(Hero.Bag, entry.Key, entry.Value); newBag.Clear(); }
        if (Hero.Gear[item.Slot] is {} old) Adventurer.Add(Hero.Bag, old);
        Hero.Gear[item.Slot] = id;
        // Equipping a lantern restores its state immediately.
        if (item.Slot == "Lantern") RestoreLantern(false);
        Spend("Equipping"); return true;
    }

    public bool Unequip(string slot)
    {
        if (Send(nameof(Unequip), slot)) return true;
        if (!CanRearrangeBags()) return false;
        // An unknown or empty slot returns false without a message.
        if (!InteractionReady || !Hero.Gear.TryGetValue(slot, out var id) || id is null) return false;
        if (slot == "Bag") return Fail("Your backpack stays equipped. Edrin upgrades it through quests.");
        // The removed item must fit as one more entry within BagCapacity.
        if (!Adventurer.Fits(Hero.Bag, id, 1, Hero.BagCapacity)) return Fail("Your pack is full.");
        Adventurer.Add(Hero.Bag, id); Hero.Gear[slot] = null; Spend("Equipping");
        return true;
    }

    public bool Travel()
    {
        if (Send(nameof(Travel))) return true;
        if (Imprisoned) return Fail("Only a GM can release you from prison.");
        if (!Ready) return Fail("Wait for your action before taking stairs.");
        // A rope at the current position takes priority over any exit.
        if (Map.RopeAt(Position) is not null) return StartRopeClimb();
        var originGround = Map.At(Position);
        var exitTile = Position;
        // Pursuers are chosen at the exit tile before moving. They must be aware of it, within
        // their home range, and have sight of it. Humanoids from spawn regions 0 and 20 are
        // excluded, and StaffProtected empties the list.
        var visibleMembers = Map.Mobs.Where(m => !StaffProtected && m.Alive && (m.SpawnRegion is not 0 and not 20 || !m.Humanoid) &&
            Distance(m.Position, exitTile) <= m.AwarenessRadius && Distance(m.Home, exitTile) <= m.HomeRadius && Sight(m.Position, exitTile, false)).ToArray();
        if (!Map.Exits.TryGetValue(Position, out var exit)) return Fail("Stand on a stair or cave entrance and interact.");
        int sourceDepth = Map.Depth;
        // When the current depth is outside 25 to 30, the destination region is tested instead.
        // The travel sound fires only when both depths are outside that band; 10 to 12 plays it,
        // but 10 to 27 or 27 to 10 does not.
        if (sourceDepth is < 25 or > 30) sourceDepth = exit.Region;
        if (sourceDepth is < 25 or > 30)
        {
            TravelSoundSerial++;
            TravelSoundGround = originGround;
        }
        BreakOrbConcentration();
        // originGround was read before this point because the position and depth change here.
        Depth = exit.Region; Position = exit.Position; FindOnlineLanding();
        foreach (var mobile in visibleMembers)
        {
            mobile.PursuitExit = exitTile;
            mobile.PursuitDepth = Depth;
            // Each pursuer follows toward the new depth for Turn*30, and its clock is pushed to at
            // least one turn.
            mobile.PursuitRemaining = Turn * 30;
            mobile.Clock = Math.Max(mobile.Clock, Turn);
        }
        (Held, Warming) = (null, null); CancelMove();
        Spend("Travelling"); UpdateVision(); Log("Entered " + Map.Name + "."); return true;
    }

    public bool Respawn()
    {
        if (Send(nameof(Respawn))) return true;
        // Only a dead hero can respawn. A pending resurrection is abandoned, and the death penalty
        // is committed first.
        if (Hero.Health > 0) return false;
        if (AwaitingResurrection) { SoulReleaseAt = default; soulSeconds = 0; CommitReleasedDeath(); }
        // The soulbound settlement is used when one exists, and the first listed settlement
        // otherwise. Prisoners go to region 22 instead.
        var settlement = RecoverySettlements.For(soulboundRegion) ?? RecoverySettlements.All[0];
        Depth = Imprisoned ? 22 : settlement.Region;
        Position = Imprisoned ? PrisonArrival : SoulArrival(settlement);
        Hero.Restore();
        FindOnlineLanding();
        Cooldown = 0; Action = "Ready";
        UpdateVision();
        Log(HasProtectedBackpack ? "Your Veilbound pack returns with you. Worn equipment, belt potions remain where you fell. Your coin stays with you." : "Your belongings remain where you fell. Creatures may take them.");
        return true;
    }

    /// <summary>
    /// The death penalty always applies. Staff with death protection return before any belongings
    /// are moved, so their items stay on them.
    /// </summary>
    private void CommitReleasedDeath()
    {
        Hero.ClearProtections();
        var scar = Hero.ApplyDeathPenalty(true);
        Log($"Death cost {scar:N0} XP and a death scar (total {Hero.DeathScars}).");
        if (StaffDeathProtected) return;
        GroundLoot pack = LootLifetime.Timed(NextLootId(), Position, Hero.Name + "'s fallen pack", LootOrigin.PlayerDeath);
        if (!HasProtectedBackpack)
        {
            // Without the protected backpack, bag contents move into the worn bag's own container
            // when one is worn, so packed bags keep their contents. With no bag worn, they go into
            // the fallen pack pile.
            Dictionary<string, int> bagTarget = Hero.Gear["Bag"] is string packBag ? Containers[packBag] : pack.Items;
            foreach (var item in Hero.Bag) Adventurer.Add(bagTarget, item.Key, item.Value);
            Hero.Bag.Clear();
        }
        // All worn gear goes to the pile, except the Bag slot when the backpack is protected.
        foreach (var gear in Hero.Gear)
            if (gear.Value is not null && (!HasProtectedBackpack || gear.Key != "Bag")) Adventurer.Add(pack.Items, gear.Value);
        foreach (var potion in Hero.Belt) Adventurer.Add(pack.Items, potion.Key, potion.Value);
        Hero.Belt.Clear();
        // The keys are copied first so the dictionary is not enumerated while its values are
        // reassigned.
        foreach (var key in Hero.Gear.Keys.ToArray()) if (!HasProtectedBackpack || key != "Bag") Hero.Gear[key] = null;
        foreach (string ring in Hero.Rings) if (ring is not null) Adventurer.Add(pack.Items, ring);
        Array.Clear(Hero.Rings);
        recallAnchors.Clear();
        Pet = null;
        FireWardRemaining = 0;
        MarkIgnarethRecovery(pack);
        Map.Loot.Add(pack);
        // Held and warming abilities, timed buffs, the cooldown and pending movement are all
        // reset.
        Held = null; Warming = null; FocusRemaining = EvasionRemaining = WardRemaining = BalmRemaining = VitalityRemaining = 0; Hero.VitalityBonus = 0; Cooldown = 0; CancelMove();
        Log(HasProtectedBackpack ? "Your bound pack and purse remain yours. Worn gear and belt potions await where you fell." : "Your purse remains yours. Your fallen belongings await you; packed bags still hold their contents.");
    }

    public double VitalityRemaining { get; private set; }

    /// <summary>
    /// TryAdd adds the Necklace and Lantern slots for older gear layouts and leaves any existing
    /// entries untouched. Held and Warming are then re-checked against the learned abilities.
    /// </summary>
    public void RefreshClassKit()
    {
        Hero.RestoreAetherEquipment();
        Hero.Gear.TryAdd("Necklace", null);
        Hero.Gear.TryAdd("Lantern", null);
        Hero.RefreshClassKit(); RefreshMeadowCharm(); Warming = LearnedAbility(Warming); Held = LearnedAbility(Held);
    }

    public void ClearTarget() { if (!Send(nameof(ClearTarget))) TargetId = null; }

    public bool CommandPet(CompanionOrder order)
    {
        if (Send(nameof(CommandPet), order)) return true;
        if (!Enum.IsDefined(order)) return Fail("Unknown companion order.");
        var active = Pet;
        // With no pet, Health <= 0 is false for null, but Region != Depth is true, so the order
        // fails with the same message.
        if (active?.Health <= 0 || active?.Region != Depth) return Fail("You have no companion here.");
        // An attack needs a selected target with at least one footprint tile visible, and the
        // companion must be allowed to fight it.
        if (order == CompanionOrder.Attack && (Target is not { } orderedTarget || !orderedTarget.Footprint().Any(Visible.Contains))) return Fail("Select a visible enemy before ordering an attack.");
        if (order == CompanionOrder.Attack && !CanCompanionFight(active, Target)) return RejectTownHostility();
        active.Order = order;
        // Only attack orders keep a target id, and any other order clears it.
        active.OrderedTarget = order == CompanionOrder.Attack ? TargetId : null;
        Log(active.Name + ": " + order.ToString().ToLowerInvariant() + ".");
        return true;
    }

    public bool DropItem(string id)
    {
        if (Send(nameof(DropItem), id)) return true;
        if (!CanRearrangeBags()) return false;
        // Items whose slot is Bag cannot be dropped. Remove failing means the item was not
        // carried.
        if (Catalog.Items.GetValueOrDefault(id)?.Slot == "Bag") return Fail("Your backpack cannot be dropped.");
        if (!Ready || !Adventurer.Remove(Hero.Bag, id)) return Fail("Choose a carried item when ready.");
        // Each drop makes its own timed pile at the hero's position.
        var loot = LootLifetime.Timed(NextLootId(), Position, "Dropped belongings", LootOrigin.Dropped); Adventurer.Add(loot.Items, id); Map.Loot.Add(loot);
        Spend("Dropping"); Log("Dropped " + Catalog.Items[id].Name + "."); return true;
    }
    public Dictionary<string, Dictionary<string, int>> Containers => Shared?.Containers ?? localContainers;
    /// <summary>
    /// Each bag instance gets a unique id of the definition, '#', and a 32-digit hex GUID. It also
    /// gets a catalog entry pointing back to its definition and an empty container.
    /// </summary>
    private string CreateBag(string definition)
    {
        var item = Catalog.Items[definition];
        var id = definition + "#" + Guid.NewGuid().ToString("N");
        Catalog.Items[id] = item with { Id = id, DefinitionId = definition };
        Containers[id] = new();
        return id;
    }
    public bool HasContainerContents(string id) => Containers.TryGetValue(id, out var contents) && contents.Count > 0;
    public bool OwnsCarried(string id) => new[] { Hero.Bag }.Concat(Containers.Values).Any(bag => bag.ContainsKey(id));
    /// <summary>
    /// This always fails, since extra bags cannot store items.
    /// </summary>
    public bool MoveContainerItem(string id, string source, string destination) => Fail("You have one backpack; additional bags cannot store items.");
    /// <summary>
    /// Checks whether the bag contents, plus the old bag and the new bag's stored items, fit within
    /// the new bag's BagSlots after the new bag leaves the sack.
    /// </summary>
    private bool BagSwapFits(string id)
    {
        var result = new Dictionary<string, int>(Hero.Bag);
        Adventurer.Remove(result, id);
        if (Hero.Gear["Bag"] is { } old) Adventurer.Add(result, old);
        if (Containers.TryGetValue(id, out var contents)) { foreach (var entry in contents) Adventurer.Add(result, entry.Key, entry.Value); }
        return Adventurer.UsedSlots(result) <= Catalog.Items[id].BagSlots;
    }
    /// <summary>
    /// The current contents move into this backpack's container. The sack is emptied, and then the
    /// closed backpack itself becomes its only item.
    /// </summary>
    private bool UnequipBackpack(string id)
    {
        if (!CanRearrangeBags()) return false;
        if (!Containers.TryGetValue(id, out var bag)) return Fail("This backpack has no container instance.");
        foreach (var item in Hero.Bag) Adventurer.Add(bag, item.Key, item.Value);
        Hero.Bag.Clear(); Hero.Gear["Bag"] = null;
        Adventurer.Add(Hero.Bag, id);
        Spend("Packing"); Log("Closed " + Catalog.Items[id].Name + "; its contents remain inside."); return true;
    }
    /// <summary>
    /// A conversation lasts while the lease is above zero. Speaking requires the resident to be on
    /// this map within distance 1, and a null or unreachable resident clears the partner.
    /// </summary>
    public void HoldConversation(Resident? npc)
    {
        conversationPartner = npc is not null && CanSpeak(npc) ? npc : null;
        conversationLease = conversationPartner is null ? 0 : 5;
    }
    public void KeepConversation(string name)
    {
        if (Send(nameof(KeepConversation), name)) return;
        HoldConversation(Map.Residents.FirstOrDefault(n => n.Name == name));
    }
    /// <summary>
    /// Residents are matched by name. The hero must be alive, on the same depth, inside the lease
    /// and adjacent.
    /// </summary>
    internal bool TalkingTo(int depth, Resident npc) => Depth == depth && Hero.Health > 0 && conversationLease > 0 && conversationPartner?.Name == npc.Name && Distance(Position, npc.Position) <= 1;
    /// <summary>
    /// In a shared world, any player's conversation counts.
    /// </summary>
    internal bool ConversationHeld(int depth, Resident npc) => Shared is not { } shared ? TalkingTo(depth, npc) : shared.Players.Any(player => player.TalkingTo(depth, npc));
    private bool CanSpeak(Resident npc) => Map.Residents.Contains(npc) && Distance(Position, npc.Position) <= 1;
    /// <summary>
    /// The checks run in priority order, so a ready quest outranks everything and a newly offered
    /// quest outranks story chatter.
    /// </summary>
    public NpcAttention AttentionFor(Resident npc)
    {
        if (QuestCatalog.All.Any(q => q.GivenBy(npc) && QuestReady(q.Id))) return NpcAttention.QuestReady;
        if (npc.Name == "Sage Elowen" && !VeilbindingPurchased && !StoryFlags.Contains("heard:veilbinding")) return NpcAttention.Conversation;
        if (npc.Role is "corpse-recovery" or "ignareth-recovery" or "soulbinder") return NpcAttention.Conversation;
        if (IgnarethTopics(npc).Any() && !StoryFlags.Contains(HeardFlag(npc))) return NpcAttention.Conversation;
        if (OfferedQuest(npc) is not null) return NpcAttention.QuestAvailable;
        // The heard-flag test applies to every role listed here, because the pattern binds before
        // the &&.
        if (npc.Role is "herald-storyteller" or "story" or "queen" or "winterwarning" or "mirewarning" or "greywindwarning" or "veilbinder" or "king" or "jester" && !StoryFlags.Contains(HeardFlag(npc))) return NpcAttention.Conversation;
        return NpcAttention.None;
    }
    private static string HeardFlag(Resident npc) => "heard:" + npc.Name;
    public bool QuestReady(string id) => AcceptedQuests.Contains(id) && QuestCatalog.All.Any(q => q.Id == id && QuestProgress(id) >= q.Goal);
    /// <summary>
    /// Special roles get fixed menus. Others get Ignareth topics, general topics, royal topics for
    /// the king, and then quest entries.
    /// </summary>
    public ConversationTopic[] ConversationTopics(Resident npc)
    {
        if (!CanSpeak(npc) || !HasMeaningfulDialogue(npc)) return [];
        if (npc.Role is "corpse-recovery" or "ignareth-recovery") return [new("story", "Your recovery company"), new("ignareth-open-recovery", "Retrieve or collect my belongings")];
        if (npc.Role == "soulbinder") return [new("story", "The homeward thread"), new("bind-soul", "Bind my soul here")];
        if (npc.Role == "recovery-companion") return [new("story", "Your recovery company")];
        if (npc.Role == "herald-storyteller") return [new("herald-introduction", "Who are you?"), new("herald-memory", "Why do you gather stories?"), new("herald-counsel", "What counsel can you offer?"), new("herald-telepathy", "How can I speak to you on my travels?")];
        if (npc.Role == "jettison") return [new("story", "What is this place?"), new("stewardship", "What is our duty?"), new("return", "The road back")];
        var topics = new List<ConversationTopic>();
        topics.AddRange(IgnarethTopics(npc));
        if (npc.Name == "Sage Elowen" && !VeilbindingPurchased)
            topics.Add(new("veilbinding", "First things first: a thread home"));
        topics.Add(new("story", "Tell me about this place"));
        topics.Add(new("guidance", "Where should I adventure next?"));
        if (npc.Role == "king")
        {
            topics.Add(new("royal-duty", "What does the crown stand for?"));
            topics.Add(new("royal-lands", "Tell me about your lands"));
            topics.Add(new("royal-service", "How can I serve the crown?"));
        }
        // Accepted quests show Complete or Progress. Others appear when eligible and either never
        // completed or repeatable.
        foreach (var quest in QuestCatalog.All.Where(q => q.GivenBy(npc)))
            if (AcceptedQuests.Contains(quest.Id)) topics.Add(new("quest:" + quest.Id, (QuestReady(quest.Id) ? "Complete: " : "Progress: ") + quest.Name, quest.Id));
            else if (QuestEligible(quest) && (!CompletedQuests.Contains(quest.Id) || quest.Repeatable)) topics.Add(new("quest:" + quest.Id, "Quest: " + quest.Name, quest.Id));
        return [.. topics];
    }
}
