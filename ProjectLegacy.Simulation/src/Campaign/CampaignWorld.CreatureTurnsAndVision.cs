/*
 * Runs each creature's turn, moves creatures along routed paths, traces lines of sight, and
 * rebuilds the hero's visible tiles. TickCreature works through a priority chain of special
 * handlers. It then settles stuns, resolves a telegraphed strike one turn after it was announced,
 * and otherwise roams, flees, telegraphs or chases, relying on Sight and StepMob. UpdateVision
 * shares Map, Position, Visible and Map.Explored with these routines, and it caches the last
 * region, position, radius and door serial so it only rebuilds when one of them changes. Test
 * commands teleport the hero or grant items, then force a vision rebuild.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ProjectLegacy.Simulation.Campaign;

/// <summary>A complete, closed-source-of-truth town-to-deep-dungeon descent.</summary>
public sealed partial class CampaignWorld
{
    /// <summary>
    /// Town arrival tile; the "town" test command places the hero here at depth 0.
    /// </summary>
    public static readonly Tile Spawn = new Tile(39, 44);
    public static readonly Tile PrisonArrival = new Tile(19, 20);

    #region Combat, conditions, and turn advancement
    /// <summary>A creature's informed action: roam, wind up, strike, breathe, recover, chase, or guard its post.</summary>
    private void TickCreature(Creature mob)
    {
        if (StaffProtected) ClearGmThreat(mob);
        // Each handler returns true when it has used up the creature's turn, so the order of these
        // calls sets their priority.
        if (TickPetTaunt(mob)) return;
        if (TickIgnarethCreature(mob)) return;
        if (TickNocturneCreature(mob)) return;
        if (ContinueCreatureReturn(mob)) return;
        if (AttackGuard(mob)) return;
        // A stunned creature spends this turn recovering into pursuit and rouses idle or
        // patrolling squadmates within 4 tiles, but it does not move.
        if (mob.State == Behavior.Stunned)
        {
            mob.State = Behavior.Pursuing;
            if (mob.Squad != "")
                foreach (var m in Map.Mobs.Where(m => m != mob && m.Alive && m.Squad == mob.Squad
                         && Distance(m.Position, mob.Position) <= 4)) { if (m.State is Behavior.Patrol or Behavior.Idle) m.State = Behavior.Pursuing; }
            return;
        }
        var threat = CreatureHasThreat(mob);
        if (mob.Evading) { ContinueCreatureReturn(mob); return; }
        // A wind-up or cast set on an earlier turn resolves now, so the hero has had a turn to
        // leave the telegraphed tile.
        if (mob.State is Behavior.WindingUp or Behavior.Casting)
        {
            if (!threat)
            {
                mob.State = Behavior.Returning;
                StepMob(mob, mob.Home);
                return;
            }
            if (mob.Boss)
            {
                DragonBreath(mob);
                return;
            }
            // The foes reaching this point are not bosses, so the tolerance is 0: the living,
            // unprotected hero must still stand on the telegraphed tile and be in sight.
            var striking = !StaffProtected && Hero.Health > 0 && Distance(Position, mob.Telegraph) <= (mob.Boss ? 1 : 0)
                && Sight(mob.Position, Position);
            if (striking)
            {
                Engage(); int roll = random.Next(1, 21);
                // && binds tighter than ||. Active evasion or a natural 1 always misses, and a
                // natural 20 always hits; otherwise roll 12 with accuracy 3 gives 15, which misses
                // against avoidance 16 and hits against 15.
                bool missed = EvasionRemaining > 0 || roll == 1 || roll != 20
                    && roll + EncounterPressure.Accuracy(mob) < EncounterPressure.Avoidance(Hero, mob.Caster);
                // Only physical hits can be blocked, with the chance capped at 20%: unarmed 12
                // plus ring 15 still blocks on 20 of 100 draws.
                if (!missed && !mob.Caster && random.Next(100) <
                    Math.Min(20, Hero.UnarmedBlockChance + Hero.ShieldRingBlockChance))
                    { missed = true; if (Hero.UnarmedBlockChance > 0) Hero.PracticeSkill("Unarmed"); }
                if (missed) { BlockSerial++; Log($"You block or evade {mob.Name}."); }
                else
                {
                    // Spells are reduced by a positive Wisdom modifier, and physical blows by half
                    // the armor above 12 (armor 19 gives 3). An active ward adds its power to
                    // either.
                    int ward = (WardRemaining > 0 ? WardPower : 0)
                        + (mob.Caster ? Math.Max(0, Hero.Modifier(Attribute.Wisdom)) : Math.Max(0, Hero.Armor - 12) / 2);
                    // A looted weapon adds a third of its value, rounded down by integer division.
                    int harm = EncounterPressure.Damage(mob.Damage + mob.LootedWeapon / 3, ward, mob.Level, Hero.Level);
                    // A curse cuts damage to 90% with a floor of 1: 7 becomes 6, and 1 stays 1.
                    if (mob.CurseRemaining > 0) harm = Math.Max(1, harm * 90 / 100);
                    harm = Hero.ProtectedDamage(harm, Catalog.EnemyElement(mob), mob.Caster);
                    ApplyEnemyAffliction(mob);
                    harm = RelicMitigation(harm);
                    // Health is captured before the subtraction so CheckConcentration can compare
                    // it, and the clamp makes the zero check below exact.
                    int before = Hero.Health; Shared?.ReportHostileCombat(this); Hero.Health = Math.Max(0, Hero.Health - harm);
                    ++HitSerial;
                    Engage();
                    Hero.PracticeSkill("Defense");
                    if (Hero.HasShield) Hero.PracticeSkill("Shields");
                    Log($"{mob.Name} hits for {harm}.");
                    CheckConcentration(harm, before, mob.Level);
                    if (Hero.Health == 0) Die();
                }
            }
            // Every resolved wind-up, whether it hit, missed or was out of reach, ends in
            // Recovering, which has no branch of its own in this method.
            mob.State = Behavior.Recovering;
            return;
        }        int distance = mob.DistanceTo(Position);
        if (!threat)
        {
            // With no threat, a creature off its spawn depth heads for the stairs. Otherwise it
            // walks home and, once there, takes a one-in-three chance each turn to step toward a
            // random tile within its roam box.
            if (Map.Depth != mob.SpawnRegion && BeginHomeward(Map, mob)) { FollowStairs(Map, mob); return; }
            mob.State = mob.Position == mob.Home ? Behavior.Idle : Behavior.Returning;
            if (mob.State == Behavior.Returning) { StepMob(mob, mob.Home); return; }
            if (random.Next(3) == 0)
            {
                int roam = mob.ThemeRoamer ? 4 : mob.PatrolRadius;
                StepMob(mob, new Tile(mob.Home.X + random.Next(-roam, roam + 1), mob.Home.Y + random.Next(-roam, roam + 1)));
            }
            return;
        }
        // Only ordinary bandits or archers below a quarter of max health flee; with max 30 that
        // means health 6 or less.
        bool flees = BossChronicle.Tier(mob) == 0 && !mob.NamedBoss && !mob.Boss
            && mob.Health < mob.MaxHealth / 4 && mob.Kind is "bandit" or "archer";
        if (flees)
        {
            mob.State = Behavior.Fleeing;
            // The goal lies three tiles farther from the hero on each axis; an axis where they are
            // aligned has sign 0 and stays put.
            StepMob(mob, new Tile(mob.Position.X + Math.Sign(mob.Position.X - Position.X) * 3,
                mob.Position.Y + Math.Sign(mob.Position.Y - Position.Y) * 3));
            return;
        }
        // Casters and ranged foes telegraph from 4 tiles, and melee foes from 1. The hero's
        // current tile is recorded as the strike target.
        if (distance <= (mob.Caster || mob.Ranged ? 4 : 1) && Sight(mob.Position, Position))
        {
            mob.State = mob.Caster ? Behavior.Casting : Behavior.WindingUp;
            mob.Telegraph = Position;
            if (mob.Boss) DragonRoarSerial++;
            Log(mob.Boss
                ? $"{mob.Name} draws {(mob.Kind == "dragon" ? "furnace" : "glacial")} breath."
                : $"{mob.Name} {(mob.Caster ? "chants" : "aims a strike")}.");
            return;
        }        mob.State = Behavior.Pursuing;
        if (mob.Squad != "")
            foreach (var m in Map.Mobs.Where(m => m != mob && m.Alive && m.Squad == mob.Squad
                     && Distance(m.Position, mob.Position) <= 4)) { if (m.State is Behavior.Patrol or Behavior.Idle) m.State = Behavior.Pursuing; }
        StepMob(mob, Position);
    }
    /// <summary>
    /// A tile is free, or it may be shared by a squad creature with at most two living occupants,
    /// all from its own squad. Creatures without a squad never share.
    /// </summary>
    internal static bool CanOccupyWithSquad(Region region, Creature actor, Tile tile)
    {
        var occupants = region.Mobs.Where(m => m != actor && m.Alive && m.Occupies(tile)).ToArray();
        return occupants.Length == 0 || (actor.Squad != "" && occupants.Length < 3
            && occupants.All(m => m.Squad == actor.Squad));
    }
    /// <summary>Closes through closed gates or closes when blocked; ordinary foes otherwise wait patiently.</summary>
    private void StepMob(Creature mob, Tile target)
    {
        // Frozen creatures skip moving; the small threshold ignores floating-point residue.
        if (mob.FrozenSeconds > 1e-5) return;
        // While aggressive, the leash grows from the home radius to the pursuit radius.
        var allowedRadius = mob.AggressionRemaining > 0 ? mob.PursuitRadius : mob.HomeRadius;
        // Remember the full compatible approach before committing to one
        // step; choosing squares greedily strands narrow summit/ambush
        // routes even though a legal path exists.
        var route = SpiritAwareRoute(Map, mob, t => target == Position ? mob.DistanceTo(target, t) <= 1
                : target == mob.Home ? t == target : Distance(t, target) <= 1, t => FitsCreature(Map, mob, t, Position)
                && CanOccupyWithSquad(Map, mob, t)
                && (BossChronicle.Tier(mob) != 0 && mob.AggressionRemaining > 0
                    || mob.Evading || Distance(mob.Position, mob.Home) > allowedRadius || Distance(t, mob.Home) <= allowedRadius)
                && (target != Position || !Map.Safe(t)), 1200);
        if (route is not null && route.Count > 1)
        {
            // Humanoids advance two route entries and others one, clamped to the end, so on a
            // two-entry route a humanoid also moves one tile.
            mob.Position = route[Math.Min(mob.Humanoid ? 2 : 1, route.Count - 1)];
            mob.UnreachableTurns = 0;
        }
        else if (target == Position && mob.DistanceTo(Position) > 1 && ++mob.UnreachableTurns >= 3)
            BeginCreatureReturn(mob);
    }
    #endregion
    #region Sight, vision, and telemetry
    /// <summary>Supercover line: exact area-of-effect legality without diagonal leaks or walls becoming ghosts.</summary>
    public bool Sight(Tile from, Tile to, bool wallTarget = false)
    {
        if (!Map.Inside(to)) return false;
        int dx = to.X - from.X, dy = to.Y - from.Y, stepX = Math.Sign(dx), stepY = Math.Sign(dy);
        // Each entry is the fraction of the line one axis step covers; starting at half a step
        // puts crossings at cell borders. From (0,0) to (2,1) the steps go x, y, x.
        double nextX = dx == 0 ? double.PositiveInfinity : 1.0 / Math.Abs(dx);
        double nextY = dy == 0 ? double.PositiveInfinity : 1.0 / Math.Abs(dy);
        double travelledX = nextX / 2, travelledY = nextY / 2;
        var current = from; int trees = 0;
        while (current != to)
        {
            // At an exact corner crossing the line moves diagonally, and it is blocked only when
            // both orthogonal neighbours are opaque.
            if (Math.Abs(travelledX - travelledY) < 1e-6)
            {
                if (!Map.SeeThrough(new Tile(current.X + stepX, current.Y))
                    && !Map.SeeThrough(new Tile(current.X, current.Y + stepY))) return false;
                current = new Tile(current.X + stepX, current.Y + stepY);
                travelledX += nextX; travelledY += nextY;
            }
            else if (travelledX < travelledY) { current = new Tile(current.X + stepX, current.Y); travelledX += nextX; }
            else { current = new Tile(current.X, current.Y + stepY); travelledY += nextY; }
            // Two trees in a row block the line before the target.
            trees = Map.At(current) == Ground.Tree ? trees + 1 : 0;
            // Only consecutive trees count; a second tree that is itself the target stays visible.
            if (trees >= 2 && current != to) return false;
            // An opaque tile ends the line, unless it is the target and wallTarget allows it.
            if (!Map.SeeThrough(current)) { if (!wallTarget || current != to) return false; }
        }
        return true;
    }
    public void RefreshSharedVision() => UpdateVision();
    /// <summary>Beacons make named targets within their torch radius visible exactly like a hero's own lantern.</summary>
    private void UpdateVision(bool force = false)
    {
        RefreshDiscovery();
        // Other players' lanterns reach 2 tiles in dark lands and 5 elsewhere.
        int radius = SightRadius, lampRadius = Map.DarkLand ? 2 : 5;
        if (Shared is not null)
        {
            // A source is another living player on this depth who is visible to this one, carries
            // a lit lantern, and is within lamp reach and in sight. Deduplicating and sorting
            // makes the sequence comparison independent of enumeration order.
            var sources = Shared.Players.Where(p => p != this && p.Depth == Depth && p.Hero.Health > 0
                && p.VisibleTo(this) && p.HasLantern && p.LanternRemaining > 0
                && Distance(Position, p.Position) <= lampRadius && Sight(Position, p.Position))
                .Select(p => p.Position).Distinct().OrderBy(t => t.Y).ThenBy(t => t.X).ToArray();
            if (!((IReadOnlyList<Tile>)(sharedLanternSources ?? System.Array.Empty<Tile>())).SequenceEqual(sources))
                force = true;
            sharedLanternSources = sources;
        }
        sharedLanternSources ??= System.Array.Empty<Tile>();
        // The rebuild is skipped when nothing in the cache key changed; a door change alters
        // DoorSerial and so forces one.
        if (!force && lastVisionRegion == Depth && lastVisionPosition == Position
            && lastVisionRadius == radius && lastVisionDoor == DoorSerial) return;
        lastVisionRegion = Depth; lastVisionPosition = Position;
        lastVisionRadius = radius; lastVisionDoor = DoorSerial;
        // Recompute the present circle; once seen, the terrain remains only
        // as quiet remembered lore with no crisp hidden monster.
        Visible.Clear();
        // A source can stand up to lampRadius away and light lampRadius farther, so the scan box
        // widens to twice that: 10 tiles for a lamp radius of 5.
        int scan = sharedLanternSources.Length == 0 ? radius : Math.Max(radius, lampRadius * 2);
        for (int y = Position.Y - scan; y <= Position.Y + scan; y++)
            for (int x = Position.X - scan; x <= Position.X + scan; x++)
            {
            var t = new Tile(x, y);
            // A tile counts as visible within the hero's own radius, or when some source lights it
            // with sight that includes walls, and it must also pass PartlyVisible.
            if (((Distance(Position, t) <= radius || sharedLanternSources.Any(source => Distance(source, t) <= lampRadius
                && Sight(source, t, true)))
                && PartlyVisible(t)))
            {
                Visible.Add(t);
                Map.Explored.Add(t);
            }
            }
    }
    #endregion

	#region Administrative test commands
	/// <summary>Development powers are local authority: they depend neither on seed nor branch progress.</summary>
	public bool Test(string command)
    {
        // When Send reports true, nothing below runs.
        if (Send("Test", command)) return true;
        if (!TesterEnabled) return Fail("GM tools are disabled for this session.");
        if (command == "gm") return ToggleGameMaster();
        if (command == "armory") return TestClassArmory();
        // The invariant culture makes "pace 1.5" parse the same on every locale.
        if (command.StartsWith("pace ") && double.TryParse(command[5..],
            CultureInfo.InvariantCulture, out double factor)) return SetPace(factor);
        switch (command)
        {
            case "fog": return ToggleSurvey();
            case "nocturne": Depth = 18; Position = Region.DarkEntry; break;
            case "eclipse": Depth = 19; Position = Map.Up; break;
            case "mireveil": Depth = 15; Position = Region.MireveilEntry; break;
            case "lanternwake": Depth = 15; Position = Region.Lanternwake; break;
            case "abbey": Depth = 16; Position = Map.Up; break;
            case "maw": Depth = 17; Position = Map.Up; break;
            case "mountain": Depth = 11; Position = Map.Up; break;
            case "summit": Depth = 12; Position = Map.Up; break;

            case "lantern":
                Adventurer.Add(Hero.Bag, "lantern", 1);
                LanternRemaining = 1800;
                break;
            case "rares":
                // Each rare is added only if it fits in the bag; those that don't fit are skipped
                // silently.
                foreach (var id in new[] { "black-bastard", "starfall-staff", "gale-edge", "recall-ring", "fire-ring", "scroll-wizard-comet", "scroll-thaumaturge-tempest" })
                    if (Adventurer.Fits(Hero.Bag, id, 1, Hero.BagCapacity)) Adventurer.Add(Hero.Bag, id);
                break;
            case "frostmere": Depth = 8; Position = new Tile(8, 35); break;
            case "rimehalls": Depth = 9; Position = Map.Up; break;
            case "glasscrypt": Depth = 10; Position = Map.Up; break;
            case "willowcross": Depth = 0; Position = Region.Willowcross; break;
            case "hides": Adventurer.Add(Hero.Bag, "hide", 12); break;
            case "caves": Depth = 5; Position = Map.Up; break;
            case "hollowroot": Depth = 6; Position = Map.Up; break;
            case "observatory": Depth = 7; Position = Map.Up; break;
            // Upgrades only when no bag is worn or the worn bag has fewer than 24 slots.
            case "backpack": if (Hero.Gear["Bag"] == null || Catalog.Items[Hero.Gear["Bag"]].BagSlots < 24) UpgradeBackpack("backpack"); break;
            case "skills": Hero.MaxSkills(); break;
            case "scrolls":
                foreach (var ability in Catalog.Skills(Hero.Class).Where(a => Learning.Source(a) == LearningSource.Discovery))
                    Adventurer.Add(Hero.Bag, Learning.ScrollId(ability));
                break;
            case "thornwatch": Depth = 20; Position = Region.Thornwatch; break;
            case "mastery":
                Hero.GainExperience(Adventurer.Threshold(21));
                foreach (var ability in Catalog.Skills(Hero.Class)) Hero.Scribe(ability);
                Hero.Restore();
                break;
            case "shore": Depth = 0; Position = new Tile(2, 15); survivalClock = 0; break;
            case "lair": Depth = 4; Position = new Tile(32, 15); break;
            case "heal": Hero.Restore(); Cooldown = 0; Action = "Ready"; break;
            // Grants exactly the gap to the next level's threshold; at max level it grants 0.
            case "level": Hero.GainExperience(Hero.Level < Adventurer.MaxLevel ? Adventurer.Threshold(Hero.Level + 1) - Hero.Experience : 0); break;
            case "coins": Hero.Coins += 10_000; break;
            case "die":
                if (StaffProtected) return Fail("Disable GM mode before testing death.");
                if (Hero.Health <= 0) return false;
                Hero.Health = 0;
                Die();
                break;
            case "supplies": Adventurer.Add(Hero.Bag, "balm", 10); Adventurer.Add(Hero.Bag, "tonic", 10); break;
            case "town": Depth = 0; Position = Spawn; break;
            default:
                // "floor3" moves the hero to depth 3. "floor5" or a bare "floor" returns false
                // without the arrival steps.
                if (command.StartsWith("floor") && int.TryParse(command[5..], out int floor) && floor is >= 1 and <= 4)
                { Depth = floor; Position = Map.Up; break; }
                return false;
        }
        // Arrival is a clean visual state regardless of the returned condition.
        CancelMove(); Held = null; Warming = null; UpdateVision(true);
        Log("[GM] " + command);
        return true;
    }
    #endregion

    #region Floor storage and recovery
    /// <summary>Unpacks bags nested in the given items, remembering the roomiest bag found.</summary>
    private void FlattenNestedContainers(Dictionary<string, int> items, ref string best, HashSet<string> visited)
    {
        // A carried container may host the sack it replaced.
        foreach (var packed in items.Where(p => Catalog.Items[p.Key].Slot == "Bag").ToArray())
        {
            // The whole entry is removed whatever its count. On equal slot counts the bag seen
            // first stays the best.
            items.Remove(packed.Key);
            if (best is null || Catalog.Items[packed.Key].BagSlots > Catalog.Items[best].BagSlots)
                best = packed.Key;
            // The visited set stops cycles, and removing from Containers means each nested bag is
            // unpacked only once. Inner bags are stripped by the recursion before their contents
            // merge in.
            if (visited.Add(packed.Key) && Containers.Remove(packed.Key, out var nested))
            {
                FlattenNestedContainers(nested, ref best, visited);
                foreach (var item in nested) Adventurer.Add(items, item.Key, item.Value);
            }
        }
    }
    #endregion

    #region Ground recovery records and vision primitives
    /// <summary>
    /// Returns the catalog entry with the same id only when the hero has learned it and meets its
    /// level; otherwise, or for null input, it returns null.
    /// </summary>
    private Ability LearnedAbility(Ability ability) => ability is not null ? Catalog.Abilities.FirstOrDefault(n =>
        n.Id == ability.Id && n.Level <= Hero.Level && Hero.Learned.Contains(n.Id)) : null;
    private static void AddToPile(GroundLoot pile, string id, int amount = 1) => Adventurer.Add(pile.Items, id, amount);
    private sealed record RecoverySource(int Region, int Id, Dictionary<string, int> Items,
        List<RecoveryTrace> Traces, GroundLoot Pile = null, Creature Mob = null);
    private sealed partial record RecoveryPart(RecoverySource Source, RecoveryTrace Trace, string Item, int Count);

    /// <summary>
    /// Tiles never seen count as passable. Known tiles must be open, and a currently visible
    /// occupied tile is never passable.
    /// </summary>
    private bool MaybePassable(Tile t) => Map.Inside(t)
        && (!Visible.Contains(t) && !Map.Explored.Contains(t) || Map.Open(t))
        && !(Visible.Contains(t) && Occupied(t));
    #endregion
}
