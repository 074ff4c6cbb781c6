/*
 * Handles staff (GM) commands, prison confinement, recall-ring unbinding, the Stillwater
 * commission and story-quest progress for a campaign world, plus the advice and dialogue residents
 * give. Each public command first offers the call to Send. Only when Send declines does the method
 * check TesterEnabled, a StaffRank threshold, confinement and ForceAllowed against the target,
 * then change the world or another player's world found through Shared. Story quests keep one
 * counter per step in storyProgress. Kills, events and landmark visits advance only the first
 * unfinished step, and QuestObjective reads the same counters to describe what remains.
 */
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    /// <summary>
    /// Matching the caller's own hero name returns this world, so self-targeted commands work even
    /// without Shared. Any other name is looked up through Shared, and the result is null when
    /// Shared is null or the lookup finds nothing.
    /// </summary>
    private CampaignWorld? StaffPlayer(string name) => name == Hero.Name ? this : Shared?.Player(name);

    /// <summary>
    /// The rank comparison is left to StaffPolicy.CanForce, with the caller's rank passed first and
    /// the target's second.
    /// </summary>
    private bool ForceAllowed(CampaignWorld other) => StaffPolicy.CanForce(StaffRank, other.StaffRank);

    /// <summary>
    /// Requires rank 50 and a target that is awaiting resurrection; the target may be the caller.
    /// Zeroing cooldown, combat and mana-recovery timers lets the revived player act at once, and
    /// immunity runs five seconds from the current UTC time.
    /// </summary>
    public bool GmResurrect(string name)
    {
        if (Send(nameof(GmResurrect), name)) return true;
        var target = StaffPlayer(name);
        if (!TesterEnabled || StaffRank < 50 || target is null || !target.AwaitingResurrection) return Fail("Choose a fallen adventurer.");
        target.ReturnSoul(preserveExperience: true);
        target.Hero.Restore();
        target.Cooldown = target.combatRemaining = target.ManaRecoveryDelay = 0;
        target.StaffImmunityUntil = DateTimeOffset.UtcNow.AddSeconds(5);
        target.Action = "Ready";
        target.Log("A guiding light restores you completely and shelters you for five seconds.");
        Log($"[Staff] Resurrected {target.Hero.Name} with full vitality.");
        return true;
    }

    /// <summary>
    /// Requires rank 200, and the amount must lie between 1 and Adventurer.Threshold(21). The
    /// logged figure is the change in Experience rather than the requested amount, so it shows
    /// whatever GainExperience actually applied.
    /// </summary>
    public bool GmGrantXp(string name, long amount)
    {
        if (Send(nameof(GmGrantXp), name, amount)) return true;
        var target = StaffPlayer(name);
        if (!TesterEnabled || StaffRank < 200 || target is null || amount <= 0
            || amount > Adventurer.Threshold(21))
            return Fail("Choose a player and a valid positive XP amount.");
        var before = target.Hero.Experience; target.Hero.GainExperience(amount);
        Log($"[Staff] Granted {target.Hero.Experience - before:N0} XP to {target.Hero.Name}.");
        return true;
    }

    /// <summary>
    /// Requires rank 200 and caps each grant at 100,000,000 silver. The last test rejects any sum
    /// that would overflow: with Coins = long.MaxValue - 10, a grant of 11 is refused and a grant
    /// of 10 passes.
    /// </summary>
    public bool GmGrantCoins(string name, long silver)
    {
        if (Send(nameof(GmGrantCoins), name, silver)) return true;
        var target = StaffPlayer(name);
        if (!TesterEnabled || StaffRank < 200 || target is null || silver <= 0
            || silver > 100_000_000 || target.Hero.Coins > long.MaxValue - silver)
            return Fail("Choose a player and a valid positive coin amount.");
        target.Hero.Coins += silver;
        Log($"[Staff] Granted {Money.Format(silver)} to {target.Hero.Name}.");
        return true;
    }

    /// <summary>
    /// Unlike the other commands, a refusal here returns false without a Fail message. The current
    /// depth and position are saved into the same sanctuaryReturn fields GmGoto uses, and the
    /// caller reaches the prison depth without being marked Imprisoned.
    /// </summary>
    public bool GmVisitPrison()
    {
        if (Send(nameof(GmVisitPrison))) return true;
        if (!TesterEnabled || StaffRank < 25 || Imprisoned) return false;
        sanctuaryReturnDepth = Depth; sanctuaryReturnPosition = Position; sanctuaryReturnSaved = true;
        Depth = 22; Position = PrisonArrival; FindOnlineLanding();
        CancelMove(); UpdateVision(true); return true;
    }

    /// <summary>
    /// The target must be imprisoned and forceable, and it is sent to Spawn on depth 0, not to any
    /// saved return point. FindOnlineLanding runs before UpdateVision, so vision is rebuilt at the
    /// final landing tile.
    /// </summary>
    public bool GmRelease(string name)
    {
        if (Send(nameof(GmRelease), name)) return true;
        var target = StaffPlayer(name);
        if (!TesterEnabled || StaffRank < 50 || target is null || !target.Imprisoned || !ForceAllowed(target))
            return Fail("You cannot release that player.");
        target.Imprisoned = false; target.Depth = 0; target.Position = Spawn; target.FindOnlineLanding(); target.UpdateVision(true);
        Log($"[Staff] Released {target.Hero.Name} to Asterfall."); return true;
    }

    /// <summary>
    /// Only a living creature on the caller's current map qualifies, and at least one tile of its
    /// footprint must be visible. Belongings are preserved before Health is zeroed. Every respawn
    /// timestamp is RespawnDelay seconds from now, the boss timestamp is set only for non-ordinary
    /// tiers, and a Reedwatch keeper shares the same moment.
    /// </summary>
    public bool GmKillCreature(int id)
    {
        if (Send(nameof(GmKillCreature), id)) return true;
        var mob = Map.Mobs.FirstOrDefault(m => m.Id == id && m.Alive && m.Footprint().Any(Visible.Contains));
        if (!TesterEnabled || StaffRank < 100 || mob is null) return Fail("Select a living hostile creature.");
        PreserveCreatureBelongings(Map, mob);
        mob.Health = 0; mob.Clock = mob.RespawnDelay; mob.IgnarethRespawnAt = DateTimeOffset.UtcNow.AddSeconds(mob.Clock);
        if (BossChronicle.Tier(mob) != EncounterTier.Ordinary) mob.BossRespawnAt = DateTimeOffset.UtcNow.AddSeconds(mob.Clock);
        if (mob.ReedwatchKeeper) mob.ReedwatchRespawnAt = mob.IgnarethRespawnAt;
        Log($"[Staff] Removed {mob.Name}."); return true;
    }

    /// <summary>
    /// Requires rank 200 and an index inside Regions. The restored count starts with the residents
    /// RestoreStaffResidents returns. It then adds each reset creature; summoned creatures are
    /// removed and skip the increment.
    /// </summary>
    public bool GmRespawnArea(int region)
    {
        if (Send(nameof(GmRespawnArea), region)) return true;
        if (!TesterEnabled || StaffRank < 200 || region is < 0 || region >= Regions.Length) return Fail("Choose an existing area.");
        var area = Regions[region];
        int restored = area.RestoreStaffResidents();
        // Every guard in the area returns to its post with Health set to 1400, whether or not it
        // was alive.
        foreach (var guard in area.Guards) { guard.Health = 1400; guard.Position = guard.Post; }
        // Creatures spawned by this region are gathered from every map, because they may have
        // wandered elsewhere. ToArray snapshots the pairs so the loop can remove and add entries
        // in Mobs lists without modifying a collection it is still enumerating.
        foreach (var (map, mob) in Regions.SelectMany(map => map.Mobs.Where(m => m.SpawnRegion == region).Select(mob => (map, mob)))
                                            .ToArray())
        {
            PreserveCreatureBelongings(map, mob);
            // Summoned creatures are not spawn residents, so they are dropped rather than reset.
            if (mob.IgnarethSummoned || mob.NocturneSummoned) { map.Mobs.Remove(mob); continue; }
            if (map != area) { map.Mobs.Remove(mob); area.Mobs.Add(mob); }
            // Clock = 2 gives a two-unit delay before the reset creature's next tick, and Idle
            // clears any chase or attack state.
            mob.Home = mob.SpawnHome; mob.Position = mob.SpawnHome; mob.Health = mob.MaxHealth; mob.Clock = 2; mob.State = Behavior.Idle;
            mob.ReedwatchRespawnAt = mob.IgnarethRespawnAt = mob.BossRespawnAt = default;
            mob.IgnarethSequence = mob.IgnarethPhase = mob.NocturnePhase = mob.NocturneSequence = 0; mob.IgnarethAttack = "";
            mob.NocturneAttack = null; mob.IgnarethMarkers?.Clear(); mob.NocturneMarkers?.Clear();
            mob.PoisonRemaining = mob.DiseaseRemaining = mob.CurseRemaining = mob.IgnarethBurnSeconds =
            mob.AggressionRemaining = mob.OrbStunSeconds = mob.FrozenSeconds = 0;
            mob.IgnarethGmTouched = mob.Evading = false; mob.UnreachableTurns = 0; ClearPetTaunt(mob); CreatureRecovery.Interrupt(mob);
            // Carried goods are rebuilt from SpawnLoot, so anything a creature picked up in the
            // meantime is discarded.
            mob.Carried.Clear(); foreach (var item in mob.SpawnLoot) Adventurer.Add(mob.Carried, item.Key, item.Value);
            mob.RecoveryTraces.Clear();
            // Coins are 450 for kharzun and 2400 for vharaxis, 0 for mountain Ignareth creatures,
            // and EconomyPolicy.Coins for any other kind.
            mob.Coins = mob.Kind == "kharzun" ? 450 : mob.Kind == "vharaxis" ? 2400 : IgnarethEncounters.IsMountain(mob) ? 0 : EconomyPolicy.Coins(mob); mob.LootedWeapon = 0; restored++;
        }
        Log($"[Staff] Restored {restored} encounters in {area.Name}."); return true;
    }

    /// <summary>
    /// Requires rank 100, no confinement, a visible tile, and an action of "kill" or "summon". The
    /// kind string picks which single lookup runs. A creature matches by id or by tile, while a
    /// guard must also be alive.
    /// </summary>
    public bool GmNpc(string action, string kind, Tile tile, int creatureId = -1)
    {
        if (Send(nameof(GmNpc), action, kind, tile, creatureId)) return true;
        if (!TesterEnabled || StaffRank < 100 || Imprisoned || !Visible.Contains(tile) || action is not ("kill" or "summon")) return Fail("GM authority and a visible NPC are required.");
        var resident = kind == "Resident" ? Map.Residents.FirstOrDefault(n => n.Position == tile) : null;
        var guard = kind == "Guard" ? Map.Guards.FirstOrDefault(g => g.Position == tile && g.Alive) : null;
        var creature = kind == "Creature" ? Map.Mobs.FirstOrDefault(m => m.Alive && (m.Id == creatureId || m.Position == tile)) : null;
        if (resident is null && guard is null && creature is null) return Fail("Select a living NPC.");
        if (action == "kill")
        {
            // Killing a creature goes through GmKillCreature, which repeats its own checks and may
            // still fail when none of the creature's footprint tiles is visible.
            if (creature is not null) return GmKillCreature(creature.Id);
            if (guard is not null) guard.Health = 0;
            // A removed resident is stored by name in StaffRemovedResidents rather than discarded.
            // A later removal with the same name overwrites that entry.
            if (resident is not null) { Map.StaffRemovedResidents[resident.Name] = resident; Map.Residents.Remove(resident); }
            Log("[Staff] Removed NPC. Respawn Area can restore removed services."); return true;
        }
        // Candidate tiles form the 7×7 square centred on the caller, leaving out the caller's own
        // tile, closed tiles, and tiles held by a living creature, resident, guard or shrine.
        // Equal distances are broken by lower Y, then lower X. For example, (X+1, Y) and (X, Y-1)
        // tie on distance, and (X, Y-1) is chosen.
        var landing = Enumerable.Range(-3, 7).SelectMany(dy => Enumerable.Range(-3, 7).Select(dx => new Tile(Position.X + dx, Position.Y + dy)))
            .Where(t => t != Position && Map.Open(t) && !Map.Mobs.Any(m => m.Alive && m.Position == t)
                && !Map.Residents.Any(n => n.Position == t) && !Map.Guards.Any(g => g.Position == t) && !Map.Shrines.Any(s => s.Position == t))
            .OrderBy(t => Distance(Position, t)).ThenBy(t => t.Y).ThenBy(t => t.X).ToArray();
        if (landing.Length == 0) return Fail("There is no clear ground beside you.");
        var at = landing[0];
        // Residents are replaced with a copy through with, at the same list index, and the new
        // position is also recorded in StaffResidentPositions under the resident's name.
        if (resident is not null) { Map.Residents[Map.Residents.IndexOf(resident)] = resident with { Position = at }; Map.StaffResidentPositions[resident.Name] = at; }
        if (guard is not null) guard.Position = at;
        if (creature is not null)
        {
            creature.Position = at;
            // A summoned creature has its threat cleared and is flagged IgnarethGmTouched;
            // GmRespawnArea later clears that flag.
            ClearGmThreat(creature);
            creature.IgnarethGmTouched = true;
        }
        Log("[Staff] Summoned NPC beside you."); return true;
    }

    public bool Imprisoned { get; private set; }
    /// <summary>
    /// Equipped recall rings move into the bag, and their anchors and the pet are dropped. The
    /// player is then placed at PrisonArrival on depth 22 with movement, held items, target,
    /// conversation and any player trade cancelled. Vision is rebuilt last, after the landing tile
    /// is settled.
    /// </summary>
    private void Imprison()
    {
        Imprisoned = true;
        for (int slot = 0; slot < Hero.Rings.Length; slot++)
            if (Hero.Rings[slot] == "recall-ring") { Hero.Rings[slot] = null; Adventurer.Add(Hero.Bag, "recall-ring", 1); }
        recallAnchors.Clear(); Pet = null;
        Depth = 22; Position = PrisonArrival; CancelMove(); Held = Warming = null; TargetId = null;
        HoldConversation(null); Shared?.CancelPlayerTrade(this); FindOnlineLanding(); UpdateVision(true);
        Log("[GM] You are confined to the Silent Gaol. Recall is unbound; only a GM can release you. Private tells are unavailable.");
    }

    /// <summary>
    /// Puts an imprisoned player back at PrisonArrival if they are off depth 22 or standing on a
    /// tile the prison map does not report as open. It does nothing for free players. It does not
    /// call FindOnlineLanding or UpdateVision.
    /// </summary>
    public void RestoreConfinement()
    {
        if (!Imprisoned) return;
        if (Depth != 22 || !Regions[22].Open(Position)) { Depth = 22; Position = PrisonArrival; }
    }

    /// <summary>
    /// The target comes from Shared directly, so the caller can never target themselves and the
    /// command fails without Shared. No StaffRank threshold applies beyond ForceAllowed.
    /// </summary>
    public bool GmPrison(string name)
    {
        if (Send(nameof(GmPrison), name)) return true;
        if (!TesterEnabled || Imprisoned) return Fail("GM access required outside confinement.");
        var target = Shared?.Player(name);
        if (target is null || target == this) return Fail("Choose another online character.");
        if (!ForceAllowed(target)) return Fail("You cannot confine a staff member of equal or higher rank.");
        target.Imprison(); Log($"[GM] Sent {target.Hero.Name} to prison."); return true;
    }

    /// <summary>
    /// The target must be visible to the caller, and depth 21 also needs SanctuaryAccess. The
    /// caller's depth and position are saved into the sanctuaryReturn fields before travelling.
    /// </summary>
    public bool GmGoto(string name)
    {
        if (Send(nameof(GmGoto), name)) return true;
        if (!TesterEnabled || Imprisoned) return Fail("GM access required outside confinement.");
        var target = Shared?.Player(name);
        if (target is null || target == this) return Fail("Choose another online character.");
        if (!target.VisibleTo(this)) return Fail("That adventurer is unavailable.");
        if (target.Depth == 21 && !SanctuaryAccess) return Fail("Sanctuary access required.");
        sanctuaryReturnDepth = Depth; sanctuaryReturnPosition = Position; sanctuaryReturnSaved = true;
        Depth = target.Depth; Position = target.Position; FindOnlineLanding(); CancelMove(); Held = Warming = null;
        UpdateVision(true); Log($"[GM] Travelled to {target.Hero.Name}."); return true;
    }

    /// <summary>
    /// Health is zeroed before Die runs, and only targets with positive Health are accepted, so an
    /// already-dead player is never killed twice.
    /// </summary>
    public bool GmKill(string name)
    {
        if (Send(nameof(GmKill), name)) return true;
        if (!TesterEnabled || Imprisoned) return Fail("GM access required outside confinement.");
        var target = Shared?.Player(name);
        if (target is null || target == this || target.Hero.Health <= 0) return Fail("Choose another living online character.");
        if (!ForceAllowed(target)) return Fail("You cannot kill a staff member of equal or higher rank.");
        target.Hero.Health = 0; target.Die();
        target.Log($"[GM] {Hero.Name} ended your life.");
        Log($"[GM] Killed {target.Hero.Name}."); return true;
    }

    /// <summary>
    /// Kicking exists only when Send handles it; otherwise the method returns Fail's result.
    /// </summary>
    public bool GmKick(string name) => Send(nameof(GmKick), name) || Fail("Kicking requires the online server.");

    /// <summary>
    /// The ring must be in the given slot, the player ready to interact and able to rearrange bags.
    /// The pack-space check runs before any change, so a full pack leaves the ring equipped and the
    /// anchor intact.
    /// </summary>
    public bool UnbindRecall(int slot)
    {
        if (Send(nameof(UnbindRecall), slot)) return true;
        if (!InteractionReady || !CanRearrangeBags() || slot < 0 || slot >= Hero.Rings.Length || Hero.Rings[slot] != "recall-ring")
            return Fail("Equip a recall ring and leave combat before unbinding it.");
        if (!Adventurer.Fits(Hero.Bag, "recall-ring", 1, Hero.BagCapacity))
            return Fail("Make space in your pack first; the ring remains equipped.");
        Hero.Rings[slot] = null; recallAnchors.Remove(slot); Adventurer.Add(Hero.Bag, "recall-ring", 1);
        Spend("Unbinding ring", 1); Log("The recall enchantment fades. Your intact ring returns to your pack."); return true;
    }

    /// <summary>
    /// Each material counts only up to its cap, so surplus never inflates progress. For example,
    /// forging with 1 adamantium, 2 yttril and 5 black ore scores 1 + 1 + 3 = 5. Enchantment scores
    /// 1 only with an unenchanted necklace and at least 500 coins.
    /// </summary>
    private int StillwaterQuestProgress(string id) => id switch
    {
        "stillwater-metals" => Math.Min(1, Hero.Bag.GetValueOrDefault("adamantium"))
            + Math.Min(1, Hero.Bag.GetValueOrDefault("yttril")),
        "stillwater-forging" => Math.Min(1, Hero.Bag.GetValueOrDefault("adamantium"))
            + Math.Min(1, Hero.Bag.GetValueOrDefault("yttril"))
            + Math.Min(3, Hero.Bag.GetValueOrDefault("black-ore")),
        "stillwater-resonance" => Math.Min(1, Hero.Bag.GetValueOrDefault("adamantium-yttril-necklace-unenchanted")),
        "stillwater-enchantment" => Hero.Bag.GetValueOrDefault("adamantium-yttril-necklace-unenchanted") > 0 && Hero.Coins >= 500 ? 1 : 0,
        _ => 0
    };

    /// <summary>
    /// Removals and the reward's fit check run on a copy of the bag. A full pack therefore returns
    /// a message with the real bag, coins and quest state untouched. The metals and resonance
    /// commissions consume nothing.
    /// </summary>
    private string CompleteStillwaterQuest(QuestDefinition quest)
    {
        var id = quest.Id;
        if (!QuestEligible(quest) || StillwaterQuestProgress(id) < quest.Goal)
            return "Bring the required materials and payment before continuing the commission.";
        var bag = new Dictionary<string, int>(Hero.Bag);
        if (id == "stillwater-forging")
        {
            Adventurer.Remove(bag, "adamantium", 1); Adventurer.Remove(bag, "yttril", 1);
            Adventurer.Remove(bag, "black-ore", 3);
        }
        if (id == "stillwater-enchantment")
            Adventurer.Remove(bag, "adamantium-yttril-necklace-unenchanted", 1);
        if (quest.Reward is { } reward)
        {
            if (!Adventurer.Fits(bag, reward, 1, Hero.BagCapacity))
                return "Make room in your pack for the necklace, then speak to me again.";
            Adventurer.Add(bag, reward, 1);
        }
        // The real bag is rewritten from the copy only after every check has passed.
        Hero.Bag.Clear();
        foreach (var item in bag) Hero.Bag.Add(item.Key, item.Value);
        // The 500-coin charge cannot underflow here, because the enchantment progress check
        // already required at least 500 coins.
        if (id == "stillwater-enchantment") Hero.Coins -= 500;
        Hero.GainExperience(quest.Experience);
        AcceptedQuests.Remove(id); CompletedQuests.Add(id);
        QuestCompletions[id] = QuestCompletions.GetValueOrDefault(id) + 1;
        // Any id without its own case, including stillwater-enchantment, receives the final text.
        var reply = id switch
        {
            "stillwater-metals" => "Miren turns the metals in the lamplight. 'There it is—a current that never quite falls still. Keep both pieces. Dain, on Thornwatch's eastern lane, can draw Adamantium into a chain fine enough to hold it. Ask him about my commission.'",
            "stillwater-forging" => "Dain sets aside three pieces of Black ore for the watchmen, then works your Adamantium around the Yttril. 'A good chain, and a quiet stone. Miren will know what it needs next.' He places the unenchanted necklace in your pack.",
            "stillwater-resonance" => "Miren listens with the necklace resting between her palms. 'A sleeping current. Selene can wake it. She keeps the Blue Lantern studio in Lanternwake, among Mireveil's safe lights. The fen is a harder journey; prepare before you go. Take the necklace and five gold for her ritual.'",
            _ => "Blue light glistens across Selene's dress as she closes the circle. 'Five gold, as agreed. Let your thoughts settle after battle, and this current will answer.' The awakened Adamantium Yttril Necklace is in your pack. Wear it, and let its quiet current restore your spirit."
        };
        Log(quest.Name + " completed.");
        return reply;
    }

    /// <summary>
    /// Returns fixed lore for the three Stillwater residents and null for anyone else.
    /// </summary>
    private static string? StillwaterLore(Resident npc) => npc.Name switch
    {
        "Miren / Aether Scholar" => "Most scholars ask what a stone is worth. I ask what it remembers. Yttril holds a little of the Veil's rhythm; Adamantium can hold that rhythm without breaking. The dead miners in Greywind's Mourning Vein never surrendered their hardest metal. Their old warden still counts it in the dark. A patient mind might turn those two stubborn gifts into something kinder.",
        "Dain / Silversmith" => "My father forged shields for Thornwatch. I make the small things people keep beneath them. Adamantium resists a careless hammer, and Yttril hates a hurried fire. Bring Miren's referral before asking for her chain. Three pieces of Black ore will replenish my stock; your two rarer metals will become the necklace itself.",
        "Selene / Enchanter" => "Lanternwake has enough frightened voices. In this room we let the water fall quiet. Miren knows my work: I can wake a current in a necklace Dain has already shaped, but only after she has heard its resonance. The ritual costs five gold. Afterwards, wear the chain and give your mind time to recover from battle.",
        _ => null
    };

    /// <summary>
    /// Creates the counter array on first use, sized to the quest's step count. Callers receive the
    /// stored array itself, so incrementing an element updates storyProgress directly.
    /// </summary>
    private int[] StoryCounters(QuestDefinition quest)
    {
        if (!storyProgress.TryGetValue(quest.Id, out var counters)) storyProgress[quest.Id] = counters = new int[quest.Steps.Length];
        return counters;
    }

    /// <summary>
    /// An unknown id yields "", and a quest without steps yields its Description. Otherwise the
    /// first unfinished step is shown with its progress, such as "Slay bees (2/5)". Once every step
    /// is complete, the text tells the player to return to the giver.
    /// </summary>
    public string QuestObjective(string id)
    {
        var quest = QuestCatalog.All.FirstOrDefault(q => q.Id == id);
        if (quest is null || quest.Steps.Length == 0) return quest?.Description ?? "";
        var counters = StoryCounters(quest);
        for (int i = 0; i < quest.Steps.Length; i++)
            if (counters[i] < quest.Steps[i].Count) return quest.Steps[i].Description + $" ({counters[i]}/{quest.Steps[i].Count})";
        return "Return to " + quest.GiverName + ".";
    }

    /// <summary>
    /// Only the first unfinished step of each accepted quest can advance, and it must match kind,
    /// key and region exactly. If a quest needs three bee kills and then a site, visiting the site
    /// first does nothing. objectiveVictories stores the total of all the quest's counters.
    /// </summary>
    private void AdvanceStory(string kind, string key, int region)
    {
        foreach (var quest in QuestCatalog.All.Where(q => AcceptedQuests.Contains(q.Id) && q.Steps.Length > 0))
        {
            var counters = StoryCounters(quest);
            int index = -1;
            for (int i = 0; i < counters.Length; i++) if (counters[i] < quest.Steps[i].Count) { index = i; break; }
            if (index < 0) continue;
            var step = quest.Steps[index]; if (step.Kind != kind || step.Key != key || step.Region != region) continue;
            counters[index]++;
            objectiveVictories[quest.Id] = counters.Sum();
            Log($"{quest.Name}: {QuestObjective(quest.Id)}");
        }
    }

    /// <summary>
    /// One kill can count up to three times: by kind, by name for bosses, and under "meadow" for
    /// bees and beetles. If a quest's first step needs one bee and its next step a meadow kill, a
    /// single bee completes both.
    /// </summary>
    private void RecordStoryKill(Creature mob, int region)
    {
        AdvanceStory("kill", mob.Kind, region);
        if (mob.NamedBoss || mob.Boss) AdvanceStory("kill", mob.Name, region);
        if (mob.Kind is "bee" or "beetle") AdvanceStory("kill", "meadow", region);
    }

    /// <summary>
    /// The veilbinding event is accepted and advanced with region 0 whatever the current depth, but
    /// only after purchase and before completion. The veilbinder's dialogue is logged only when the
    /// player is on depth 0. Every other key advances using the current depth as its region.
    /// </summary>
    public void RecordStoryEvent(string key)
    {
        if (key == "veilbinding" && VeilbindingPurchased && !CompletedQuests.Contains(key))
        {
            AcceptedQuests.Add(key);
            AdvanceStory("event", key, 0);
            var guide = Regions[0].Residents.FirstOrDefault(n => n.Role == "veilbinder");
            if (guide is not null && Depth == 0) Log(QuestDialogue(guide));
        }
        else AdvanceStory("event", key, Depth);
    }

    public StorySite? StorySiteAt(Tile tile) => Map.StorySites.FirstOrDefault(s => s.Position == tile);
    /// <summary>
    /// Considers sites within distance 1 of the player and returns the nearest one, or null if
    /// there is none.
    /// </summary>
    public StorySite? NearbyStorySite() => Map.StorySites.Where(s => Distance(Position, s.Position) <= 1).OrderBy(s => Distance(Position, s.Position)).FirstOrDefault();

    /// <summary>
    /// The player must be alive, not climbing, and beside a visible landmark. Keepsake inspection
    /// can stop the visit. The cache sites hand off to their search routines and skip story
    /// advancement entirely.
    /// </summary>
    public bool InteractStorySite(Tile tile)
    {
        if (Send(nameof(InteractStorySite), tile)) return true;
        var site = StorySiteAt(tile);
        if (Hero.Health <= 0 || ClimbingRope || site is null || Distance(Position, site.Position) > 1 || !Visible.Contains(site.Position))
            return Fail("Move beside the landmark to examine it.");
        if (!InspectIgnarethKeepsake(site)) return false;
        if (site.Id is "ignareth-smith-cache" or "ignareth-bakehouse-cache") return SearchIgnarethHouse(site);
        if (site.Id == "ignareth-frostglass-cache") return SearchIgnarethCache(site);
        if (site.Id == "watchman-marker") StoryFlags.Add("read:watchman-marker");
        // After advancing, the objectives of accepted quests that have a matching site step in
        // this region are appended to the landmark text.
        AdvanceStory("site", site.Id, Depth); RecordChronicleSite(site.Id); string added = string.Join(" ",
            QuestCatalog.All.Where(q => AcceptedQuests.Contains(q.Id) && q.Steps.Any(s => s.Kind == "site" && s.Key == site.Id && s.Region == Depth)).Select(q => q.Name + ": " + QuestObjective(q.Id)));
        Log(site.Name + ": " + site.Text + (added.Length > 0 ? "\n\n" + added : ""));
        return true;
    }

    /// <summary>
    /// Level bands are checked top-down: 1–2, 3–4, 5–7, 8–10, 11–13, 14–16, and anything above 16
    /// uses the final text.
    /// </summary>
    public string ProgressionAdvice => Hero.Level switch
    {
        <= 2 => "Stay near Asterfall's gates: meadow bees and moss beetles are fair first opponents. Take one at a time. Camps and the eastern woods can wait.",
        <= 4 => "You know the first roads now. Try the Drowned Halls with a lantern, or the western woodland. The Iron Warrens below require stronger equipment.",
        <= 7 => "You look seasoned enough for the Iron Warrens and Saltglass. Greywind March beyond Willowcross and Frostmere's western threshold open around level five. Follow their roads; the eastern camps and deep glacier can wait.",
        <= 10 => "The Sepulchre, Hollowroot and western Mireveil now offer worthwhile journeys. The eastern fen and named guardians are a different matter. Train, wear resistance gear, and keep a recall ring.",
        <= 13 => "Bellwater and the Rimebound Halls await an equipped traveller. Asterfall's deepest lair holds Varkesh; prepare fire resistance before challenging a dragon.",
        <= 16 => "Seek the Ashen Observatory, Glass Sepulchre and Shatterspine. Skeld guards the ascent; Vaelrith above is harder still. Nocturne begins beyond the Observatory's night gate—carry a lantern.",
        _ => "You have survived the long roads. Your class teacher has a relic trial. The Verdant Maw, Vaelrith's summit and Nocturne's palace test the strongest travellers. In Nocturne, even a lantern cannot push the darkness far from your feet."
    };

    /// <summary>
    /// Sage Elowen takes precedence until veilbinding is complete. Her quest dialogue is prepended
    /// only once an accepted quest she gives has reached its goal. Next come givers with accepted
    /// or eligible, uncompleted quests, then story characters, wanderers and trainers, then
    /// citizens; any other resident gets null.
    /// </summary>
    private string? StoryDialogue(Resident npc)
    {
        if (npc.Name == "Sage Elowen" && !CompletedQuests.Contains("veilbinding"))
        {
            var binding = "Before leaving these walls, find Edrin the Veilbinder in The Threadbound Lantern, northeast of this fountain and just north of Mira's Outfitters. His small pack costs 1 gold, leaving you fifty silver. Its binding brings the pack and its contents back with your spirit; worn gear and belt potions remain where you fall. All later bindings are free.";
            return (QuestCatalog.All.Any(q => q.GivenBy(npc) && AcceptedQuests.Contains(q.Id) && !(QuestProgress(q.Id) < q.Goal)) ? QuestDialogue(npc) + " " : "")
                + binding + " " + ProgressionAdvice;
        }
        if (QuestCatalog.All.Any(q => q.GivenBy(npc) && (AcceptedQuests.Contains(q.Id) || (QuestEligible(q) && !CompletedQuests.Contains(q.Id)))))
            return QuestDialogue(npc) + " " + ProgressionAdvice;
        if (npc.Role is "story" or "wanderer" || npc.Service == Service.Trainer)
            return npc.Name switch
            {
                "Keeper Isolde" => "Nocturne was not born evil. A king chained the sunrise here because he feared the day after his death. Light a lantern before the next step: without one, the path vanishes at your feet. " + ProgressionAdvice,
                "Astronomer Cael" => "Every telescope in the Ashen Observatory points inward. They were watching a stolen sunrise. The night gate is in its eastern archive. " + ProgressionAdvice,
                _ => ProgressionAdvice
            };
        if (npc.Service == Service.Citizen) return ProgressionAdvice;
        return null;
    }
}
