/*
 * Partial of CampaignWorld that covers one avatar's per-action and per-tick rules: lock picking,
 * loot announcements, map access, mana and meditation recovery, survival ticks, route planning,
 * partial line of sight, moving spell fields and orbs, targeting and ring binding. SurvivalTick
 * calls ObserveMeditationCombat on every call and RecoverManaPulse once per elapsed turn, and the
 * two share meditationRecoveryBudget. Route, RegionRoute and CanReachLoot all apply the same
 * CanWalk step rule. CreateMovingField adds a field and pulses it once; TickMovingField then moves
 * it and pulses it again through PulseMovingField. Most public actions first offer the request to
 * Send and stop there when it is taken; otherwise they validate locally and then charge time
 * through Spend.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;
public sealed partial class CampaignWorld
{
    public bool PickLock(Tile tile)
    {
        // When Send accepts the request, it returns true at once and none of the local checks or
        // rolls run.
        if (Send("PickLock", tile)) return true;
        if (Imprisoned) return Fail("The prison wards cannot be picked.");
        // The hero must be ready, out of combat, within distance 1 of the lock and able to see its
        // tile.
        if (!Ready || InCombat || Distance(Position, tile) > 1 || !Visible.Contains(tile)) return Fail("Approach the lock and finish combat before picking it.");
        if (!(Map.Locks?.GetValueOrDefault(tile) is { } item) || item.Unlocked) return Fail("There is no locked object here.");
        if (!item.Pickable) return Fail("This lock cannot be picked.");
        if (Hero.Bag.GetValueOrDefault("lockpick") < 1) return Fail("Carry a lockpick in your pack.");
        int skill = Hero.SkillRating("Lockpicking");
        // Opening and breakage are rolled separately, so a single attempt can open the lock and
        // also break the pick.
        bool opened = random.NextDouble() < LockPolicy.Success(skill, item.Difficulty);
        bool broke = random.NextDouble() < LockPolicy.Breakage(skill, item.Difficulty);
        // Practice happens only while the lock is not far below the hero's skill: at difficulty
        // 30, a skill of 50 practices and a skill of 51 does not.
        if (skill <= item.Difficulty + 20) Hero.PracticeSkill("Lockpicking");
        if (broke) Adventurer.Remove(Hero.Bag, "lockpick");
        if (opened) item.Unlocked = true;
        // Counts every attempt, whether it succeeds or fails.
        LockpickSerial++;
        Spend("Picking lock", 1);
        Log((opened ? "You unlock " : "You fail to unlock ") + item.Name + "." + (broke ? " Your lockpick breaks." : ""));
        Shared?.DoorChanged(Depth);
        return true;
    }

    internal void RecordLoot(string item, int count, string action = "loots", IEnumerable<string> witnesses = null)
    {
        // Without a shared world, or while hidden, only the hero's own log gets the line;
        // otherwise each shared player that matches any test below receives it once.
        string line = LootJournal.Format(Hero.Name, item, count, action);
        if (Shared is null || HiddenFromPlayers) { Log(line); return; }
        Fellowship party = Shared.Party(this);
        // Recipients are the hero, party members and named witnesses (matched by hero name), and
        // anyone on the same depth within distance 12.
        foreach (var other in Shared.Players.Where(p => p == this
            || (party?.Members.Contains(p.Hero.Name) ?? false) || (witnesses?.Contains(p.Hero.Name) ?? false)
            || p.Depth == Depth && Distance(p.Position, Position) <= 12))
            other.ReceiveWorldMessage(line);
    }

    /// <summary>
    /// The hero must be alive and neither tile may be locked. Standing on the pile always reaches
    /// it. From an adjacent tile, the step must pass CanWalk, with the pile tile also accepted when
    /// it is furniture, and there must be line of sight.
    /// </summary>
    public bool CanReachLoot(GroundLoot pile) =>
        Hero.Health > 0 && Map.Inside(pile.Position) && !Map.Locked(pile.Position) && !Map.Locked(Position)
        && (pile.Position == Position || (Distance(Position, pile.Position) == 1
            && CanWalk(Position, pile.Position, tile => Map.Open(tile) || tile == pile.Position
                && Map.At(tile) == Ground.Furniture) && Sight(Position, pile.Position, true)));

    public bool InStartingTown => Depth == 0 && Position.X < 80 && Map.InTown(Position);
    public IEnumerable<Region> DiscoveredWorldMaps => Regions.Where(r => r.IsWorldMap && DiscoveredWorldRegions.Contains(r.Depth));
    /// <summary>
    /// World-map regions need to be discovered first; any other region can be viewed only while the
    /// hero is in it.
    /// </summary>
    public bool CanViewMap(int region) => region >= 0 && region < Regions.Length
        && (Regions[region].IsWorldMap ? DiscoveredWorldRegions.Contains(region) : region == Depth);
    /// <summary>
    /// Game-master reveal shows every tile, but only in the current region; elsewhere only explored
    /// tiles count.
    /// </summary>
    public bool ChartedIn(Region region, Tile tile) => CanViewMap(region.Depth)
        && (GameMasterMode && RevealMap && region.Depth == Depth || region.Explored.Contains(tile));

    private void RefreshDiscovery()
    {
        if (Map.IsWorldMap) DiscoveredWorldRegions.Add(Depth);
    }
    public bool Meditating => Hero.CanMeditate && Hero.Health > 0 && RecoveringMana && Hero.Mana < Hero.MaxMana;

    // Entering combat grants a bounded deficit credit.
    private void ObserveMeditationCombat()
    {
        // Dead heroes, heroes who cannot meditate, game-master mode and full mana all clear the
        // budget.
        if (!Hero.CanMeditate || Hero.Health <= 0 || GameMasterMode || Hero.Mana >= Hero.MaxMana)
        {
            meditationRecoveryBudget = 0; return;
        }
        // Outside combat the budget can only shrink toward the mana still missing. For example,
        // with 100 max mana, entering combat at 60 mana sets it to 40; back out of combat at 80
        // mana it drops to 20.
        double missing = Math.Max(0, Hero.MaxMana - Hero.Mana);
        meditationRecoveryBudget = Math.Min(meditationRecoveryBudget, missing);
        if (InCombat) meditationRecoveryBudget = missing;
    }

    private void RecoverManaPulse()
    {
        // Recovery is capped by the mana still missing, so it never pushes mana past MaxMana.
        double recovered = Math.Min(Math.Max(0, Hero.MaxMana - Hero.Mana), Hero.ManaRecoveryPerTick);
        if (recovered <= 0) return;
        Hero.Mana += recovered;
        // Meditation is practised once per pulse while combat-earned budget remains, and the
        // pulse's recovered amount is taken from that budget.
        if (!GameMasterMode && Hero.CanMeditate && meditationRecoveryBudget > 0)
        {
            Hero.PracticeMeditation(); meditationRecoveryBudget = Math.Max(0, meditationRecoveryBudget - recovered);
        }
        if (Hero.Mana >= Hero.MaxMana) meditationRecoveryBudget = 0;
    }
    public bool Swimming => Map.At(Position) == Ground.Water;
    /// <summary>
    /// Combat lasts while the engagement timer runs, or while a living creature within 7 tiles is
    /// in one of the listed hostile states and has line of sight to the hero.
    /// </summary>
    public bool InCombat => combatRemaining > 0 || Map.Mobs.Any(m => m.Alive && Distance(m.Position, Position) <= 7
        && m.State is Behavior.Pursuing or Behavior.WindingUp or Behavior.Casting or Behavior.Recovering or Behavior.Fleeing && Sight(m.Position, Position, false));
    public int HitSerial { get; private set; }
    public int BlockSerial { get; private set; }
    public int ReleaseSerial { get; private set; }
    public bool EffectIsMagic { get; private set; }
    public double ManaRecoveryDelay { get; private set; }
    /// <summary>
    /// The small tolerance treats a delay that has counted down to nearly zero as finished.
    /// </summary>
    public bool RecoveringMana => !InCombat && !Swimming && Warming == null && Held == null && ManaRecoveryDelay <= 0.00001;
    private void Engage()
    {
        InterruptHomecoming();
        // Each engagement resets the timer to two full turns and clears the peaceful time count.
        combatRemaining = Turn * 2.0; PeacefulSeconds = 0;
    }

    /// <summary>
    /// Grass costs nothing even when encumbered. Otherwise encumbrance adds 4 to the terrain cost,
    /// so an encumbered step on sand costs 6.
    /// </summary>
    public int WalkingEnduranceCost(Ground ground) =>
        ground == Ground.Grass ? 0
        : (Encumbered ? 4 : 0) + (ground is Ground.Sand or Ground.Ice ? 2
            : ground is Ground.Road or Ground.WoodFloor ? 4 : 0);

    private void SurvivalTick()
    {
        // This runs on every call, before the dead-hero check, so the meditation budget follows
        // combat state each time.
        ObserveMeditationCombat();
        // Each call advances time by 0.05 seconds; the timers below count down by that amount.
        ManaRecoveryDelay = Math.Max(0, ManaRecoveryDelay - 0.05);
        combatRemaining = Math.Max(0, combatRemaining - 0.05);
        if (Hero.Health <= 0) { survivalClock = 0; return; }
        survivalClock += 0.05;
        // The tiny epsilon absorbs floating-point drift, so a turn still triggers when repeated
        // 0.05 additions land just short of Turn.
        if (survivalClock + 0.0000001 < Turn) return;
        // Subtracting Turn instead of resetting to zero carries any leftover time into the next
        // turn.
        survivalClock -= Turn;
        // A held spell drains 1 mana per turn and is dropped when mana reaches zero.
        if (Held is not null && !GameMasterMode) { Hero.Mana = Math.Max(0, Hero.Mana - 1); if (Hero.Mana <= 0) { Held = null; Log("Your spell fades as your mana runs dry."); } }
        if (Swimming && !StaffProtected)
        {
            // Swimming uses up 10 endurance per turn first. Health loss of 15 per turn begins only
            // after endurance is gone and the hero lacks EnduringBreath.
            if (Hero.Endurance > 0) Hero.Endurance = Math.Max(0, Hero.Endurance - 10);
            else if (!Hero.EnduringBreath)
            { Hero.Health = Math.Max(0, Hero.Health - 15); HitSerial++; Log("Drowning: 15 health lost. Reach the shore!"); if (Hero.Health == 0) { Die(); return; } }
        }
        else Hero.Endurance = Math.Min(Hero.MaxEndurance, Hero.Endurance + 7 + Hero.RogueEnduranceRecovery);
        // Health and mana regenerate only outside combat and out of water. Mana also needs
        // RecoveringMana to hold.
        if (!InCombat && !Swimming) { Hero.Health = Math.Min(Hero.MaxHealth, Hero.Health + 3); if (RecoveringMana) RecoverManaPulse(); }
    }
    // Diagonal steps need an open orthogonal neighbour, or trees on both
    // orthogonal sides when a tree test is given.
    internal static bool CanWalk(Tile from, Tile to, Func<Tile, bool> open,
        Func<Tile, bool> tree = null) =>
        Distance(from, to) == 1 && open(to) &&
        (from.X == to.X || from.Y == to.Y || open(new Tile(to.X, from.Y)) ||
         open(new Tile(from.X, to.Y)) || tree is not null
         && tree(new Tile(to.X, from.Y)) && tree(new Tile(from.X, to.Y)));

    /// <summary>
    /// Trees for the diagonal rule are read from the given region rather than the current map.
    /// </summary>
    private static List<Tile> RegionRoute(Region region, Tile start,
            Func<Tile, bool> goal, Func<Tile, bool> open, int limit)
        => Pathfinding.Find(start, goal, open, limit, (a, b) => CanWalk(a, b, open, t =>
            region.Inside(t) && region.At(t) == Ground.Tree));

    // Choose a deterministic path and return only the first portion that can
    // be crossed within this movement budget.
    public IReadOnlyList<Tile> Route(Tile destination)
    {
        IReadOnlyList<Tile> Budget(IEnumerable<Tile> route)
        {
            // In game-master mode the route is limited to the start tile plus four steps, ignoring
            // terrain.
            if (GameMasterMode) return route.Take(5).ToArray();
            // The route includes the starting tile, so one extra element is taken beyond
            // MovementLimit.
            var list = route.Take(MovementLimit + 1).ToList();
            bool entersWater = Swimming || list.Skip(1).Any(t => Visible.Contains(t) && Map.At(t) == Ground.Water);
            // Visible water on the route allows 2 steps while endurance remains, otherwise 1. Sand
            // underfoot or on the route allows 2. Encumbrance caps any budget at 1 step. For
            // example, with MovementLimit 4 and water ahead at zero endurance, the result is the
            // start tile plus 1 tile.
            int enters = entersWater ? (Hero.Endurance > 0 ? 2 : 1)
                : Map.At(Position) == Ground.Sand || list.Skip(1).Any(t => Map.At(t) == Ground.Sand) ? 2 : MovementLimit;
            return list.Take((Encumbered ? Math.Min(1, enters) : enters) + 1).ToArray();
        }
        // Out-of-map destinations are clamped to the nearest edge tile before planning.
        destination = new Tile(Math.Clamp(destination.X, 0, Map.Width - 1), Math.Clamp(destination.Y, 0, Map.Height - 1));
        if (destination == Position) return Array.Empty<Tile>();
        List<Tile> line() => new() { Position };
        var direct = line(); int steps = Distance(Position, destination);
        // Points are sampled along the straight line, rounding away from zero. With steps 3 and a
        // target 3 right and 1 down, i = 2 gives 2/3, which rounds to a y offset of 1.
        for (int i = 1; i <= steps; i++) direct.Add(new Tile(
            Position.X + (int)Math.Round((double)((destination.X - Position.X) * i) / steps, MidpointRounding.AwayFromZero),
            Position.Y + (int)Math.Round((double)((destination.Y - Position.Y) * i) / steps, MidpointRounding.AwayFromZero)));
        // A fully walkable straight line is used as-is, which keeps simple moves predictable.
        if (direct.Zip(direct.Skip(1)).All(p => CanWalk(p.First, p.Second, MaybePassable, t => Map.Inside(t) && Map.At(t) == Ground.Tree))) return Budget(direct);
        // A visible blocked destination within reach is accepted when the ray
        // up to it is walkable.
        if (steps <= MovementLimit && Visible.Contains(destination) && !Map.Open(destination)
            && direct.Take(direct.Count - 1).Skip(1).Zip(direct.Take(direct.Count - 2))
                .All(p => CanWalk(p.Second, p.First, MaybePassable, t => Map.Inside(t) && Map.At(t) == Ground.Tree))) return Budget(direct);
        // Uniform-cost search. Each step costs 100, diagonals add 1, and distance from the
        // straight start-to-destination line adds 0.01 times the cross product, so equal-length
        // paths settle the same way every time.
        var frontier = new PriorityQueue<Tile, double>();
        var score = new Dictionary<Tile, double> { [Position] = 0 };
        var previous = new Dictionary<Tile, Tile>();
        Tile best = Position;
        frontier.Enqueue(Position, 0);
        while (frontier.TryDequeue(out var tile, out double value))
        {
            // Queue entries made stale by a later, cheaper score are skipped instead of removed.
            if (value > score[tile]) continue;
            // The tile closest to the destination is tracked, so an unreachable destination still
            // yields a route to the nearest explored tile.
            if (Distance(tile, destination) < Distance(best, destination)) best = tile;
            if (tile == destination) { best = tile; break; }
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
            {
                var next = new Tile(tile.X + dx, tile.Y + dy);
                if (!CanWalk(tile, next, MaybePassable, t => Map.Inside(t) && Map.At(t) == Ground.Tree)) continue;
                double cross = Math.Abs((next.X - Position.X) * (destination.Y - Position.Y)
                    - (next.Y - Position.Y) * (destination.X - Position.X));
                double candidate = value + 100 + (dx == 0 || dy == 0 ? 0 : 1) + cross * 0.01;
                if (score.TryGetValue(next, out double old) && old <= candidate) continue;
                score[next] = candidate; previous[next] = tile; frontier.Enqueue(next, candidate);
            }
        }
        // Predecessors are followed back to the start. When best is the start itself, the route
        // holds only the start tile.
        var route = new List<Tile> { best };
        while (route[^1] != Position) route.Add(previous[route[^1]]);
        route.Reverse();
        return Budget(route);
    }

    // Turn the avatar toward a movement or attack goal. Facing changes never spend game time.
    private void Face(Tile target) => Facing = Math.Sign(target.X - Position.X) is -1 ? (Math.Sign(target.Y - Position.Y) is -1 ? 5 : Math.Sign(target.Y - Position.Y) is 1 ? 7 : 6)
        : Math.Sign(target.X - Position.X) is 1 ? (Math.Sign(target.Y - Position.Y) is -1 ? 3 : Math.Sign(target.Y - Position.Y) is 1 ? 1 : 2)
        : Math.Sign(target.Y - Position.Y) is -1 ? 4 : Math.Sign(target.Y - Position.Y) is 1 ? 0 : Facing;

    // A tile counts as partly visible when the centre ray or a ray to one of
    // four points offset by ±0.35 within the tile is unobstructed.
    private bool PartlyVisible(Tile target)
    {
        if (!Map.Inside(target)) return false;
        // The plain centre ray is tried first; the four offset rays are sampled only when it
        // fails.
        if (Sight(Position, target, true)) return true;
        foreach (double sx in new[] { -.35, .35 }) foreach (double sy in new[] { -.35, .35 })
        {
            double rx = target.X - Position.X + sx, ry = target.Y - Position.Y + sy;
            // Each ray is sampled 32 times per tile along its longer axis, starting from the
            // centre of the hero's tile.
            int steps = (int)(Math.Max(Math.Abs(rx), Math.Abs(ry)) * 32) + 1;
            bool ok = true; var previous = Position; int trees = 0;
            for (int i = 1; i <= steps; i++) {
                var t = new Tile((int)Math.Floor(Position.X + .5 + rx * i / steps), (int)Math.Floor(Position.Y + .5 + ry * i / steps));
                // A diagonal jump between samples is blocked only when both orthogonal corner
                // tiles are opaque.
                if (t.X != previous.X && t.Y != previous.Y && !Map.SeeThrough(new Tile(t.X, previous.Y)) && !Map.SeeThrough(new Tile(previous.X, t.Y))) { ok = false; break; }
                // The loop stops on reaching the target before its opacity is checked, so an
                // opaque target tile can still be partly visible.
                if (t == target) break;
                // Trees are counted only across consecutive tree tiles; any other tile resets the
                // count, and two trees in a row block the ray.
                if (t != previous) { trees = Map.At(t) == Ground.Tree ? trees + 1 : 0; previous = t; }
                if (!Map.SeeThrough(t) || trees >= 2) { ok = false; break; }
            }
            if (ok) return true;
        }
        return false;
    }

    private void CreateMovingField(Effect effect, Tile target, int power)
    {
        string pattern = effect == Effect.PoisonCloud ? "poison-cloud" : "whirlwind";
        // Only one field of each pattern is kept in this world's list; a new cast replaces the
        // earlier one.
        Fields.RemoveAll(f => f.Pattern == pattern);
        // Power is divided by 12 for poison and 10 for whirlwind, with a floor of 2. For example,
        // power 60 gives a poison power of 5, and power 15 gives a whirlwind power of 2.
        var field = new SpellField { Region = Depth, Center = target, Pattern = pattern,
            Direction = MovingAreas.Direction(Position, target), Element = effect == Effect.PoisonCloud ? "poison" : "arcane",
            Power = Math.Max(2, power / (effect == Effect.PoisonCloud ? 12 : 10)),
            TickSeconds = Turn, Clock = Turn, ExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(Turn * 8) };
        Fields.Add(field); PulseMovingField(field);
    }

    private void TickMovingField(SpellField field)
    {
        // The field ends on its eighth tick or once its wall-clock expiry passes, whichever comes
        // first.
        if (++field.ElapsedTicks >= 8 || DateTimeOffset.UtcNow >= field.ExpiresUtc) { Fields.Remove(field); return; }
        // The field moves on every second tick and stays in place when MovingAreas.CanStep refuses
        // the step.
        if (field.ElapsedTicks % 2 == 0) {
            var next = new Tile(field.Center.X + field.Direction.X, field.Center.Y + field.Direction.Y);
            var map = Regions[field.Region];
            if (MovingAreas.CanStep(map, field.Center, next)) field.Center = next;
        }
        PulseMovingField(field);
        field.Clock = field.TickSeconds;
    }

    private void PulseMovingField(SpellField field)
    {
        var map = Regions[field.Region]; var tiles = MovingAreas.Tiles(field, map);
        // Struck is rebuilt from the current tiles on every pulse, so it only lists the latest
        // footprint.
        field.Struck.Clear(); field.Struck.AddRange(tiles); field.Flash = .45;
        foreach (var m in map.Mobs.Where(m => m.Alive && tiles.Any(t => MovingAreas.Hit(field, t, m.Footprint(default)))).ToArray())
        {
            // Poison is applied only when the creature is unpoisoned or its current poison is no
            // stronger than this field, so a stronger poison is never overwritten. The creature is
            // alerted either way.
            if (field.Pattern == "poison-cloud") { if (m.PoisonRemaining <= 0 || m.PoisonDamage <= field.Power) { m.PoisonDamage = field.Power; m.PoisonOwner = Hero.Name; m.PoisonRemaining = field.TickSeconds * 2 + .05; } AlertCreature(m); }
            else Hurt(m, field.Power, map, true, field.Element);
        }
        ReceiveField(field, System.Linq.Enumerable.ToList(tiles));
        // Other players are hit only when the field is on this world's current depth and they
        // stand on one of its tiles.
        if (Shared is not null && field.Region == Depth) foreach (var other in Shared.Players.Where(p => p != this && p.Depth == field.Region && tiles.Contains(p.Position)).ToArray()) DealSparringDamage(other, field.Power, field.Element);
    }

    private void ReleaseLightningOrb(Tile target) => ReleaseControlOrb(target, false);

    private void ReleaseControlOrb(Tile target, bool ice)
    {
        // Ice orbs last 6 seconds and lightning orbs last 2; both have power 140 and strike only
        // once, when released.
        var field = new SpellField { Region = Depth, Center = target, Element = ice ? "ice" : "lightning",
            Pattern = ice ? "rimeglass" : "thunderhead", Power = 140, Pulses = 0, Clock = ice ? 6 : 2, Flash = ice ? 2 : 1,
            ExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(ice ? 6 : 2) };
        var tiles = MovingAreas.Tiles(field, Map); field.Struck.AddRange(tiles); Fields.Add(field);
        foreach (var m in Map.Mobs.Where(m => m.Alive && tiles.Any(t => MovingAreas.Hit(field, t, m.Footprint(default)))).ToArray())
        { int before = m.Health; Hurt(m, field.Power, null, true, field.Element);
          // Only creatures that survive and actually lost health are frozen or stunned. Math.Max
          // keeps any longer effect already running.
          if (m.Alive && m.Health < before && ice) m.FrozenSeconds = Math.Max(m.FrozenSeconds, 6);
          else if (m.Alive && m.Health < before) m.OrbStunSeconds = Math.Max(m.OrbStunSeconds, 2); }
    }

    /// <summary>
    /// Without a shared world, only this hero's own fields are considered. Fields are kept when any
    /// of their tiles, computed on the current map, is visible.
    /// </summary>
    public SpellField[] VisibleSpellFields() => (Shared?.Players ?? new List<CampaignWorld> { this })
        .SelectMany(p => p.Fields).Where(f => f.Region == Depth && MovingAreas.Tiles(f, Map).Any(Visible.Contains)).ToArray();

    public int? TargetId { get; private set; }
    /// <summary>
    /// Returns null once the targeted creature dies or is no longer on the map.
    /// </summary>
    public Creature Target => Map.Mobs.FirstOrDefault(m => m.Id == TargetId && m.Alive);

    // A visible living creature is selectable. Cycling moves to the next
    // visible creature that shares the current target's tile.
    public bool SelectTarget(int id)
    {
        if (Send("SelectTarget", id)) return true;
        // A creature can be selected while any tile of its footprint is visible; a successful
        // selection also cancels movement.
        if (Map.Mobs.FirstOrDefault(m => m.Id == id && m.Alive && m.Footprint().Any(Visible.Contains)) is null) return false;
        TargetId = id; CancelMove(); return true;
    }
    public void CycleTarget()
    {
        if (Send("CycleTarget")) return;
        // Candidates are the creatures sharing the current target's tile, or every visible
        // creature when there is no target.
        var seen = Map.Mobs.Where(m => m.Alive && m.Footprint().Any(Visible.Contains) && (Target is null || m.Position == Target.Position)).ToArray();
        if (seen.Length == 0) return;
        // FindIndex returns -1 when the current target is not a candidate, which makes the cycle
        // start at the first one; the modulo wraps past the last.
        SelectTarget(seen[(Array.FindIndex(seen, m => m.Id == TargetId) + 1) % seen.Length].Id);
    }
    public SummonedPet Pet { get; private set; }
    public double FireWardRemaining { get; private set; }
    public int RecallSerial { get; private set; }
    public string RecallDestination(int slot) => recallAnchors.TryGetValue(slot, out var anchor)
        ? $"Return to {Regions[anchor.Region].Name} ({anchor.Position.X}, {anchor.Position.Y})"
        : "No recall destination is bound.";
    public bool EquipRing(string id, int requestedSlot = -1)
    {
        if (Send("EquipRing", id, requestedSlot)) return true;
        if (Imprisoned && id == "recall-ring") return Fail("Recall enchantments cannot be bound in prison.");
        if (!CanRearrangeBags()) return false;
        // With no slot requested, the first empty slot is used. A full set of rings gives -1,
        // which the range check below rejects.
        int slot = requestedSlot == -1 ? Array.FindIndex(Hero.Rings, r => r == null) : requestedSlot;
        if (!InteractionReady || slot < 0 || slot >= Hero.Rings.Length || Hero.Rings[slot] is not null
            || Hero.Bag.GetValueOrDefault(id) < 1 || !Catalog.Items.TryGetValue(id, out var item)
            || item.Slot != "Ring") return Fail("A free ring slot and a ready action are required.");
        if (!item.Allowed(Hero.Class)) return Fail("Your class cannot equip this ring.");
        if (Hero.Level < item.MinimumLevel) return Fail($"Requires level {item.MinimumLevel} to equip.");
        // Recall rings are recognised by their definition id, so only one of any variant may be
        // bound.
        if (((item.DefinitionId ?? id) == "recall-ring")
            && Hero.Rings.Any(r => r != null && (Catalog.Items[r].DefinitionId ?? r) == "recall-ring"))
            return Fail("You may bind only one recall ring at a time.");
        Adventurer.Remove(Hero.Bag, id);
        Hero.Rings[slot] = id;
        // Binding a recall ring records the current depth and position for that slot.
        if (id == "recall-ring") recallAnchors[slot] = new RegionExit(Depth, Position);
        Spend("Equipping ring", 1);
        return true;
    }

    // Keep the first recall ring where it is and safely move extra ones to the Vault.
    public void RestoreSingleRecallRing()
    {
        bool kept=false;
        for(int slot=0;slot<Hero.Rings.Length;slot++)
        {
            string id=Hero.Rings[slot]; if(id is null||(Catalog.Items[id].DefinitionId??id)!="recall-ring") continue;
            // Rings are kept in slot order: the lowest-numbered recall ring stays, and each later
            // one goes to the vault with its anchor removed.
            if(!kept) kept=true; else { Adventurer.Add(Hero.Vault,id); Hero.Rings[slot]=null; recallAnchors.Remove(slot);
                Log("An extra recall ring has been placed safely in your vault. Only one may be bound."); }
        }
    }
}
