/*
 * Runs several per-tick and per-command parts of a campaign world: creatures that a pet has
 * taunted, creatures chasing across stairs or walking home, town guards, trading and hiding
 * commands, and quest progress, acceptance and dialogue. Each public command first offers itself
 * to Send and acts locally only when Send returns false. Shared is the multiplayer world: when it
 * is null, player checks count as empty and trades are unavailable. Creature movement uses route
 * lists from SpiritAwareRoute or RegionRoute, capped at 1200, and advances one or two tiles along
 * them per tick. Quest progress comes from per-quest counters and world state, and dialogue and
 * acceptance both rest on the same eligibility test.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    /// <summary>
    /// Returns true when the pet taunt used up the creature's turn and false when normal behaviour
    /// should run. With no shared world the owner is always this world; otherwise the owner is the
    /// shared player whose hero name matches PetTauntOwner.
    /// </summary>
    private bool TickPetTaunt(Creature mob)
    {
        if (mob.PetTauntRemaining <= 0) return false;
        var owner = Shared is null ? this : Shared.Players.FirstOrDefault(p => p.Hero.Name == mob.PetTauntOwner);
        // The taunt ends as soon as any link breaks: the owner is missing, dead, elsewhere or
        // staff-protected, or the pet is dead, expired, in another region, not allowed to fight,
        // more than 4 tiles away or out of sight.
        var pet = owner?.Pet; if (owner is null || owner.Hero.Name != mob.PetTauntOwner || owner.Depth != Depth || owner.Hero.Health <= 0 || owner.StaffProtected || pet is null || pet.Health <= 0 || pet.Remaining <= 0 || pet.Region != Depth || !owner.CanCompanionFight(pet, mob) || mob.DistanceTo(pet.Position) > 4 || !Sight(mob.Position, pet.Position, false)) { ClearPetTaunt(mob); return false; }
        // A stunned creature spends this tick getting back to Pursuing and loses any strike it had
        // started.
        if (mob.State == Behavior.Stunned) { mob.State = Behavior.Pursuing; mob.PetAttackPending = false; return true; }
        // The strike lands only if the pet still stands on the tile telegraphed last tick.
        // Example: Damage 10 and LootedWeapon 7 give 10 + 7/3 = 12, and a curse lowers that to
        // 12*90/100 = 10. The creature recovers whether or not the strike landed.
        if (mob.PetAttackPending) { if (pet.Position == mob.Telegraph && Sight(mob.Position, pet.Position, false)) { var amount = Math.Max(1, mob.Damage + mob.LootedWeapon / 3); if (mob.CurseRemaining > 0) amount = Math.Max(1, amount * 90 / 100); pet.Health = Math.Max(0, pet.Health - amount); owner.Engage(); owner.Log($"{mob.Name} strikes {pet.Name} for {amount}."); } mob.PetAttackPending = false; mob.State = Behavior.Recovering; return true; }
        // Casters and ranged creatures can start an attack from 4 tiles away, others only from an
        // adjacent tile; otherwise they step toward the pet.
        if (mob.DistanceTo(pet.Position) <= (mob.Caster || mob.Ranged ? 4 : 1)) { mob.Telegraph = pet.Position; mob.PetAttackPending = true; mob.State = mob.Caster ? Behavior.Casting : Behavior.WindingUp; }
        else { mob.State = Behavior.Pursuing; StepMob(mob, pet.Position); }
        return true;
    }
    /// <summary>
    /// Only this command reports a failure message when offline; the other trade commands return
    /// false quietly.
    /// </summary>
    public bool BeginTrade(string target, string item, int count) => Send("BeginTrade", target, item, count) || (Shared?.StartTrade(this, target, item, count, 0) ?? Fail("Trading requires the online world."));
    public bool BeginCoinTrade(string target, long coins) => Send("BeginCoinTrade", target, coins) || (Shared?.StartTrade(this, target, "", 0, coins) ?? false);
    public bool AddTradeCoins(string id, int revision, long coins) => Send("AddTradeCoins", id, revision, coins) || (Shared?.AddTradeMoney(this, id, revision, coins) ?? false);
    public bool OfferTradeItem(string id, int revision, string item, int count) => Send("OfferTradeItem", id, revision, item, count) || (Shared?.ChangeTrade(this, id, revision, item, count, 0, false) ?? false);
    public bool OfferTradeCoins(string id, int revision, long coins) => Send("OfferTradeCoins", id, revision, coins) || (Shared?.ChangeTrade(this, id, revision, "", 0, coins, true) ?? false);
    public bool AcceptTrade(string id, int revision) => Send("AcceptTrade", id, revision) || (Shared?.ConfirmTrade(this, id, revision) ?? false);
    /// <summary>
    /// The cancel goes through only when the player's current trade has the given id, so offline,
    /// or with no open trade, this returns false.
    /// </summary>
    public bool CancelTrade(string id) { if (Send("CancelTrade", id)) return true; if (Shared?.ViewTrade(this)?.Id != id) return false; Shared.CancelPlayerTrade(this); return true; }
    public bool HiddenFromPlayers { get; private set; }
    /// <summary>
    /// A withdrawn permission can only clear the hidden flag; granting it does not set the flag.
    /// </summary>
    public void ApplyHiddenPermission(bool allowed) { if (!allowed) HiddenFromPlayers = false; }
    public bool ToggleHidden()
    {
        if (Send("ToggleHidden")) return true;
        if (!TesterEnabled) return false;
        HiddenFromPlayers = !HiddenFromPlayers; Messages.Add(HiddenFromPlayers ? "You are hidden from other players." : "You are visible to other players.");
        return true;
    }
    private void ApplyProtection(Ability? ability)
    {
        Hero.GrantProtection(ability);
        // Protection that includes fire ends any running fire ward at once.
        if (Catalog.ProtectionElements(ability).Contains("fire")) FireWardRemaining = 0;
    }
    private void FollowStairs(Region region, Creature mob)
    {
        // Frozen creatures do not move; the small threshold ignores leftover fractions of frozen
        // time.
        if (mob.FrozenSeconds > .00001) return;
        // Bosses, and creatures standing on a rope's landing tile, give up the stair chase and go
        // idle.
        if (mob.Boss || mob.NamedBoss || region.Ropes.Any(r => r.Destination.X == mob.Position.X && r.Destination.Y == mob.Position.Y)) { mob.PursuitExit = null; mob.State = Behavior.Idle; return; }
        if (mob.PursuitExit is not { } exit)
        {
            // When the creature is out of its spawn region and a stair path home exists,
            // BeginHomeward sets an exit and the recursive call follows it this same tick. The
            // exit is then set, so the recursion goes no further.
            if (region.Depth != mob.SpawnRegion && BeginHomeward(region, mob)) { FollowStairs(region, mob); return; }
            if (mob.Position != mob.Home)
            {
                // Offline the predicate is always true; online it keeps the route off tiles where
                // players stand.
                var route = SpiritAwareRoute(region, mob, t => t == mob.Home, t => !Shared?.PlayerAt(region.Depth, t) ?? true, 1200);
                // Route index 0 is the current tile, so humanoids skip ahead two tiles and others
                // one. The index is capped at the route's last tile.
                if (route?.Count > 1) mob.Position = route[Math.Min(mob.Humanoid ? 2 : 1, route.Count - 1)];
            }
            // Reaching home clears the evasion, aggression and unreachable counters.
            if (mob.Position == mob.Home) { mob.Evading = false; mob.AggressionRemaining = 0; mob.UnreachableTurns = 0; }
            mob.State = Behavior.Idle;
            return;
        }
        // The pursuit timer loses one Turn per call, and once it runs out the creature returns
        // home instead.
        if ((mob.PursuitRemaining -= Turn) <= 0) { mob.PursuitExit = null; mob.State = Behavior.Returning; return; }
        if (mob.Position != exit)
        {
            var escort = new List<Tile> { mob.Position };
            for (var step = mob.Position; step != exit;)
            {
                var next = new Tile(step.X + Math.Sign(exit.X - step.X), step.Y + Math.Sign(exit.Y - step.Y));
                if (!CanWalk(step, next, t => !(Shared?.PlayerAt(region.Depth, t) ?? false), t => region.Inside(t) && region.At(t) == Ground.Tree)) break;
                escort.Add(next);
                step = next;
            }
            // Moves toward the stair tile; the creature changes region only once it stands on that
            // tile.
            var route = SpiritAwareRoute(region, mob, target => target == exit, t => !(Shared?.PlayerAt(region.Depth, t) ?? false), 1200);
            if (route?.Count > 1) mob.Position = route[Math.Min(mob.Humanoid ? 2 : 1, route.Count - 1)];
            return;
        }
        // A stair tile that is no longer an exit of this region drops the pursuit.
        var upper = Regions[mob.PursuitDepth]; if (!region.Exits.TryGetValue(exit, out var stair)) { mob.PursuitExit = null; return; }
        var landing = stair.Position;
        // When the landing is taken by a player (shared or local) or by another creature, the
        // creature waits and tries again next tick.
        if (Shared?.PlayerAt(upper.Depth, landing) == true || (ReferenceEquals(upper, Map) && Position == landing) || upper.Mobs.Any(m => m.Position == landing)) return;
        // Home becomes the spawn home only when the creature lands back in its spawn region;
        // otherwise it is the landing tile. The clock is reset so the creature does not act again
        // at once.
        region.Mobs.Remove(mob); upper.Mobs.Add(mob); mob.Position = landing; mob.Home = upper.Depth == mob.SpawnRegion ? mob.SpawnHome : landing; mob.PursuitExit = null; mob.State = Behavior.Pursuing; mob.Clock = Turn;
        // Only creatures arriving on the local player's map are announced.
        if (ReferenceEquals(upper, Map)) Log(mob.Name + " emerges from the stairs.");
    }
    /// <summary>
    /// Breadth-first search over regions through their exits. Each entry carries the first
    /// neighbouring region used to reach it, so when the spawn region is found the creature is sent
    /// to the stair toward that first region. Returns false when the spawn region cannot be
    /// reached.
    /// </summary>
    private bool BeginHomeward(Region region, Creature mob)
    {
        var queue = new Queue<(int Region, int First)>(); var seen = new HashSet<int> { region.Depth };
        foreach (var exit in region.Exits.Values) queue.Enqueue((exit.Region, exit.Region));
        while (queue.Count > 0)
        {
            // Regions are marked seen when dequeued, so duplicates in the queue are skipped here.
            var (depth, first) = queue.Dequeue(); if (!seen.Add(depth)) continue;
            if (depth == mob.SpawnRegion)
            {
                // When several stairs lead to the same neighbour, the first one found is used.
                var stair = region.Exits.First(e => e.Value.Region == first);
                mob.PursuitExit = stair.Key; mob.PursuitDepth = first; mob.PursuitRemaining = Turn * 100; mob.State = Behavior.Returning; return true;
            }
            foreach (var exit in Regions[depth].Exits.Values) queue.Enqueue((exit.Region, first));
        }
        return false;
    }
    /// <summary>
    /// A creature next to any living guard on the current map hits it for a fifth of its damage, at
    /// least 1: Damage 12 gives 2 and Damage 3 gives 1. A stunned creature cannot do this.
    /// </summary>
    private bool AttackGuard(Creature mob)
    {
        if (mob.State == Behavior.Stunned) return false;
        var guard = Map.Guards.FirstOrDefault(g => g.Health > 0 && Distance(g.Position, mob.Position) <= 1);
        if (guard is null) return false;
        guard.Health = Math.Max(0, guard.Health - Math.Max(1, mob.Damage / 5));
        // A fallen guard waits out this clock before TickGuards tries to respawn it.
        if (guard.Health == 0) guard.Clock = 30;
        mob.State = Behavior.Recovering;
        return true;
    }
    /// <summary>
    /// Each call takes 0.05 from every guard's clock, and a guard acts only once its clock reaches
    /// zero, after which the clock is reset to Turn.
    /// </summary>
    private void TickGuards()
    {
        foreach (var town in Regions.Where(r => r.Guards.Count > 0))
        foreach (var guard in town.Guards)
        {
            guard.Clock -= .05;
            if (guard.Clock > 0) continue;
            if (guard.Health <= 0)
            {
                // Respawn is put off while a player or a living creature stands on the guard's
                // post.
                if ((Shared?.PlayerAt(town.Depth, guard.Post) ?? false) || (Depth == town.Depth && Position == guard.Post) || town.Mobs.Any(m => m.Alive && m.Position == guard.Post)) guard.Clock = Turn;
                else { guard.Health = 1400; guard.Position = guard.Post; guard.Clock = Turn; guard.Alerted = false; }
                continue;
            }
            guard.Clock = Turn; guard.Health = Math.Min(1400, guard.Health + 25);
            // Targets the nearest living creature on a safe tile; royal guards only consider
            // creatures within 6 tiles of their post.
            var target = town.Mobs.Where(m => m.Alive && town.Safe(m.Position) && (!guard.Royal || Distance(m.Position, guard.Post) <= 6)).OrderBy(m => Distance(m.Position, guard.Position)).FirstOrDefault();
            guard.Alerted = target is not null;
            // An adjacent target takes 120 damage that awards no experience, and the guard does
            // not move that tick.
            if (target is not null && Distance(target.Position, guard.Position) <= 1) { HurtCreature(target, 120, town, awardExperience: false, "physical", townGuard: true); continue; }
            // Patrol loops round a rectangle 3 wide and 2 tall from the post, moving to the next
            // corner once within 1 tile of the current one.
            var patrol = new[] { guard.Post, new Tile(guard.Post.X + 3, guard.Post.Y), new Tile(guard.Post.X + 3, guard.Post.Y + 2), new Tile(guard.Post.X, guard.Post.Y + 2) };
            if (Distance(guard.Position, patrol[guard.PatrolIndex]) <= 1) guard.PatrolIndex = (guard.PatrolIndex + 1) % patrol.Length;
            Tile goal = target?.Position ?? (guard.Royal ? guard.Post : patrol[guard.PatrolIndex]);
            // Royal guards with no target walk back onto their exact post; any other goal counts
            // as reached within 1 tile. Routes avoid players, walls, closed tiles, residents,
            // other living guards and living creatures.
            var route = RegionRoute(town, guard.Position, t => guard.Royal && target is null ? t == goal : Distance(t, goal) <= 1, t => !(Shared?.PlayerAt(town.Depth, t) ?? false) && town.Open(t) && town.At(t) != Ground.Wall && (Depth != town.Depth || Position != t) && !town.Residents.Any(n => n.Position == t) && !town.Guards.Any(g => !ReferenceEquals(g, guard) && g.Health > 0 && g.Position == t) && !town.Mobs.Any(m => m.Alive && m.Position == t), 1200);
            if (route?.Count > 1) guard.Position = route[Math.Min(2, route.Count - 1)];
        }
    }
    public IEnumerable<TanningRecipe> AvailableTanningRecipes => Tanning.Recipes.Where(r => Tanning.CanCraft(Depth, r));
    public string TannerSpecialtyDescription => Tanning.SpecialtyDescription(Depth);
    public int ObservatoryVictories { get; private set; }
    /// <summary>
    /// Unknown ids give an empty string. The two sage quests never show a count.
    /// </summary>
    public string QuestProgressText(string id)
    {
        var quest = QuestCatalog.All.FirstOrDefault(q => q.Id == id); if (quest is null) return "";
        if (QuestProgress(id) >= quest.Goal) return "Your task is fulfilled. Return with word of your deeds.";
        return id is "sage-Sage Elowen" or "sage-Willowcross sage" ? "There is more to discover in the depths." : $"In progress · {QuestProgress(id)}/{quest.Goal}";
    }
    /// <summary>
    /// Most counters are capped at their goal. For crown-orcs, OrcVictories 12 with baseline 9
    /// gives 3, clamped to 0..5. The sage quests count explored tiles in regions 1 and 5. Ids not
    /// listed fall back to the kill counters kept by RecordQuestKill.
    /// </summary>
    public int QuestProgress(string id) => id switch { "stillwater-metals" or "stillwater-forging" or "stillwater-resonance" or "stillwater-enchantment" => StillwaterQuestProgress(id), "pale-robe" => Math.Min(2, Hero.Bag.GetValueOrDefault("pale-dragon-scale")), "ignareth-lost-locket" or "ignareth-road" or "ignareth-wyrm" or "ignareth-forge" => IgnarethQuestProgress(id), "return-hammer" or "return-dagger" or "return-axe" or "return-star" => ReturningProgress(id), "nighttide-forging" => NighttideMaterials, "crown-orcs" => Math.Min(5, Math.Max(0, OrcVictories - crownBaseline)), "sage-Sage Elowen" => Math.Min(30, Regions[1].Explored.Count), "sage-Willowcross sage" => Math.Min(30, Regions[5].Explored.Count), "sage-Thornwatch sage" => Math.Min(6, ObservatoryVictories), _ => objectiveVictories.GetValueOrDefault(id) };
    /// <summary>
    /// Every check must pass. pack- quests also need the veilbinding purchase and a bag in the Bag
    /// gear slot.
    /// </summary>
    public bool QuestEligible(QuestDefinition q) => (!q.CasterOnly || Catalog.IsCaster(Hero.Class)) && IgnarethQuestEligible(q) && Hero.Level >= q.MinimumLevel && (!q.Id.StartsWith("pack-") || (VeilbindingPurchased && Hero.Gear.GetValueOrDefault("Bag") is not null)) && (!q.RequiredClass.HasValue || q.RequiredClass == Hero.Class) && (q.Prerequisite is null || CompletedQuests.Contains(q.Prerequisite));
    public QuestDefinition? OfferedQuest(Resident npc) => QuestCatalog.All.FirstOrDefault(q => q.GivenBy(npc) && QuestEligible(q) && !AcceptedQuests.Contains(q.Id) && (!CompletedQuests.Contains(q.Id) || q.Repeatable));
    /// <summary>
    /// Story and Ignareth kill hooks run for every kill; after that, only the four listed quest ids
    /// count kills, each by region and creature kind.
    /// </summary>
    private void RecordQuestKill(Creature mob, int region)
    {
        RecordStoryKill(mob, region); RecordIgnarethKill(mob, region);
        foreach (var id in AcceptedQuests)
        {
            var matches = id switch
            {
                "greenwood-patrol" => region == 0 && mob.Kind is "bear" or "boar" or "bandit" or "orc" or "hobgoblin",
                "hold-the-lantern" => region == 8 && mob.Kind is "frostwolf" or "snowgoblin" or "frostcultist",
                "bells-beneath-mire" => region == 16 && mob.Kind == "bellwraith" && mob.NamedBoss,
                "root-that-remembers" => region == 17 && mob.Kind == "ancienttreant" && mob.NamedBoss,
                _ => false
            };
            if (!matches) continue;
            // The counter stops at the goal and only logs while it was below it. With goal 5 and
            // prior 4 it reaches 5 and asks the player to return.
            var quest = QuestCatalog.All.Single(q => q.Id == id); var prior = objectiveVictories.GetValueOrDefault(id);
            objectiveVictories[id] = Math.Min(quest.Goal, prior + 1);
            if (prior < quest.Goal) Log($"{quest.Name}: {objectiveVictories[id]}/{quest.Goal}.{(objectiveVictories[id] == quest.Goal ? " Return to the quest giver." : "")}");
        }
    }
    public bool AbandonQuest(string id)
    {
        if (Send("AbandonQuest", id)) return true;
        var quest = QuestCatalog.All.FirstOrDefault(q => q.Id == id);
        if (quest is null || !AcceptedQuests.Remove(id)) return Fail("That task is not in your active journal.");
        // Crown progress is saved so that resuming the quest restores it.
        if (id == "crown-orcs") abandonedCrownProgress = QuestProgress(id);
        (abandonedQuests ??= []).Add(id);
        Log($"You set aside {quest.Name}. Speak to its giver when you wish to take it up again.");
        return true;
    }
    public bool AcceptQuest(Resident npc, string? questId = null)
    {
        if (Send("AcceptQuest", npc, questId)) return true;
        // An explicit quest id must meet the same conditions OfferedQuest applies.
        var quest = questId is null ? OfferedQuest(npc) : QuestCatalog.All.FirstOrDefault(q => q.Id == questId && q.GivenBy(npc) && QuestEligible(q) && !AcceptedQuests.Contains(q.Id) && (!CompletedQuests.Contains(q.Id) || q.Repeatable));
        if (Distance(Position, npc.Position) > 1 || !Map.Residents.Contains(npc) || quest is null) return Fail("That quest is not available here.");
        var resumed = (abandonedQuests ??= []).Remove(quest.Id);
        // On resuming, the baseline is moved so progress carries over: OrcVictories 20 with 3
        // saved gives baseline 17, so progress is again 3. Other resumed quests keep their kill
        // counters.
        if (resumed && quest.Id == "crown-orcs") crownBaseline = OrcVictories - abandonedCrownProgress;
        // A fresh start resets the kill counter and takes the current orc total as the crown
        // baseline.
        if (!resumed) { if (quest.Id == "crown-orcs") crownBaseline = OrcVictories; objectiveVictories[quest.Id] = 0; }
        // Removing the completed mark lets repeatable quests be tracked again.
        AcceptedQuests.Add(quest.Id); CompletedQuests.Remove(quest.Id);
        if (quest.Id == "first-lantern" && StoryFlags.Contains("read:watchman-marker")) AdvanceStory("site", "watchman-marker", 0);
        Log($"{quest.Name} added to your journal.");
        return true;
    }
    private string QuestDialogue(Resident npc)
    {
        if (!Map.Residents.Contains(npc)) return "That quest giver is not here.";
        if (Distance(Position, npc.Position) > 1) return "Come closer so we can discuss your work.";
        var quests = QuestCatalog.All.Where(q => q.GivenBy(npc)).ToArray();
        // The quest to talk about is chosen in this order: accepted and finished, then accepted,
        // then offered, then any not completed, then the giver's last quest.
        var relevant = quests.FirstOrDefault(q => AcceptedQuests.Contains(q.Id) && QuestProgress(q.Id) >= q.Goal) ?? quests.FirstOrDefault(q => AcceptedQuests.Contains(q.Id)) ?? OfferedQuest(npc) ?? quests.FirstOrDefault(q => !CompletedQuests.Contains(q.Id)) ?? quests.LastOrDefault();
        if (relevant is null) return "There are stories waiting beyond this land. Return when the roads open.";
        var id = relevant.Id;
        if (CompletedQuests.Contains(id) && !relevant.Repeatable) return "Your deeds are remembered. Thank you, traveller.";
        if (!AcceptedQuests.Contains(id))
        {
            if (relevant.CasterOnly && !Catalog.IsCaster(Hero.Class)) return id.StartsWith("pale-") ? "This weaving is for those who practice spellcraft. Emberwatch's tanner can work the scales into armor for a different calling." : "The bloom answers those who weave spells. There are other paths for your gifts, traveller.";
            if (relevant.RequiredClass.HasValue && relevant.RequiredClass != Hero.Class) return $"{relevant.Name} is a trial for {Catalog.Class(relevant.RequiredClass.Value).Name}s. Your own teacher will have a different path for you.";
            if (Hero.Level < relevant.MinimumLevel) return id.StartsWith("ignareth-") ? "When you are more seasoned, there may be a great adventure for you. For now, let us trade stories. That mountain has waited thousands of years; it can wait a little longer." : $"{relevant.Name}: return when you reach level {relevant.MinimumLevel}. The journey must wait until you are ready.";
            if (relevant.Prerequisite is { } prior && !CompletedQuests.Contains(prior)) return $"Finish {QuestCatalog.All.Single(q => q.Id == prior).Name} first. Then we will speak of what comes next.";
            return $"{relevant.Name}: {relevant.Description} Will you accept this task?";
        }
        // A finished accepted quest is turned in as soon as the player speaks to its giver.
        return QuestProgress(id) < relevant.Goal ? $"{relevant.Description} {QuestProgressText(id)}" : TurnInQuest(npc, id);
    }
}
