/*
 * Keeps the player's campaign state and turns requests to move, warm spells, release abilities and
 * attack into changes to position, resources, cooldown and creature health. Most actions first
 * offer themselves to Send and return true without touching local state when it reports them
 * handled. Otherwise they validate and refuse through Fail, which logs the reason and keeps it for
 * ReleaseFront, or charge a cooldown through Spend or SpendCombat. Moving is two-step: SelectMove
 * routes to a square, and ConfirmMove either moves at once or leaves the confirmed selection
 * pending. Abilities and attacks fill the Effect fields that describe the visible release, then
 * damage creatures through Hurt.
 */
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    public Tile Position { get; private set; } = Spawn;
    /// <summary>
    /// Seconds per turn. Spend multiplies every cooldown by it, and many durations below are
    /// multiples of it, so the default of 2 makes a one-turn action last 2 seconds.
    /// </summary>
    public double Turn { get; private set; } = 2;
    public string Action { get; private set; } = "Ready";
    public string AfflictionElement { get; private set; } = "";
    /// <summary>
    /// Log keeps at most 1000 entries, dropping the oldest first.
    /// </summary>
    public List<string> Messages { get; } = [];
    public HashSet<Tile> Visible { get; } = [];
    private Dictionary<string, Dictionary<string, int>> localContainers = [];
    public HashSet<string> StoryFlags { get; } = [];
    private int lanternRegion = -1;
    public double PeacefulSeconds { get; private set; } = 30;
    public string GmSkin { get; private set; } = "";
    private Dictionary<string, int> ignarethRecoveredItems = [];
    private List<IgnarethRecoveryCase> ignarethRecoveryQuotes = [];
    public HashSet<string> AcceptedQuests { get; } = [];
    public HashSet<string> CompletedQuests { get; } = [];
    public HashSet<int> DiscoveredWorldRegions { get; } = [];
    private int lastVisionRegion = -1, lastVisionRadius = -1, lastVisionDoor = -1;
    public List<SpellField> Fields { get; } = [];
    private readonly Dictionary<int, RegionExit> recallAnchors = [];
    public Dictionary<string, int> QuestCompletions { get; } = [];
    private readonly Dictionary<string, int> objectiveVictories = [];
    private HashSet<string> abandonedQuests = [];
    private readonly Dictionary<string, int[]> storyProgress = [];
    public Tile[] EchoMarkers { get; private set; } = [];
    private Tile[] sharedLanternSources = [];

    public CampaignWorld(CharacterChoice choice, int seed = 731, bool testerEnabled = false, Region[]? regions = null)
    {
        // Supplied regions pass through ForPlayer; without them, 40 fresh regions numbered 0 to 39
        // are built.
        Regions = regions?.Select(r => r.ForPlayer()).ToArray() ?? Enumerable.Range(0, 40).Select(i => new Region(i)).ToArray();
        Hero = new Adventurer(choice);
        random = new Random(seed);
        localTester = testerEnabled;
        Log("Welcome to Asterfall. Speak with Sage Elowen by the fountain before leaving town; she will direct you to the Veilbinder.");
        AnnounceCity();
        // Vision is computed at spawn so Visible matches the starting position before any target
        // check reads it.
        UpdateVision();
    }

    /// <summary>
    /// Every refusal goes through here, so the reason lands both in the message log and in the
    /// one-shot text that ReleaseFront hands out; returning false lets callers write "return
    /// Fail(...)".
    /// </summary>
    private bool Fail(string message)
    {
        Log(message);
        frontRefusal = message;
        return false;
    }

    private string? frontRefusal;
    /// <summary>
    /// The reason the last refused action gave, for the game's front line (frontError), or empty
    /// when nothing was refused since the last call; each call releases it.
    /// </summary>
    public string ReleaseFront()
    {
        var text = frontRefusal ?? "";
        frontRefusal = null;
        return text;
    }

    private void Log(string message)
    {
        Messages.Add(message);
        // Removing index 0 discards the oldest message, so the list never holds more than 1000
        // entries.
        if (Messages.Count > 1000) Messages.RemoveAt(0);
    }

    private void Spend(string action, double turns = 1)
    {
        // Untimed GM actions cost nothing and leave the hero ready.
        if (UntimedGmActions) { Cooldown = 0; Action = "Ready"; return; }
        // Outside combat in the safe city, these housekeeping actions leave Action and Cooldown as
        // they were.
        if (SafeCity && !InCombat && action is "Equipping" or "Equipping ring" or "Removing ring" or "Studying" or "Door") return;
        Action = action;
        // Worked case: Turn 2, one turn of "Moving" with Wayfarer active gives 2 × 1 × 0.5 = 1
        // second; any other action pays the full 2.
        Cooldown = Turn * turns * (action == "Moving" && WayfarerRemaining > 0 ? 0.5 : 1);
    }

    /// <summary>
    /// Chebyshev distance, so diagonals count as one step: (2,2) to (5,3) is 3.
    /// </summary>
    public static int Distance(Tile a, Tile b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    public Creature? EnemyAt(Tile tile)
    {
        var locked = Target;
        // The locked Target is checked first and without the Alive test applied to the other mobs.
        if (locked?.Occupies(tile) == true) return locked;
        return Map.Mobs.FirstOrDefault(m => m.Alive && m.Occupies(tile));
    }

    /// <summary>
    /// A tile is occupied by another shared player, any enemy covering it, a resident other than a
    /// wanderer, or a guard with health above zero.
    /// </summary>
    private bool Occupied(Tile tile) => Shared?.Occupied(this, Depth, tile) == true || EnemyAt(tile) is not null
        || Map.Residents.Any(n => n.Position == tile && n.Role != "wanderer")
        || Map.Guards.Any(g => g.Health > 0 && g.Position == tile);

    public bool SetPace(double pace)
    {
        if (Send(nameof(SetPace), pace)) return true;
        // Only a tester with a ready action may choose 0.5, 1 or 2; the assignment inside the
        // comparison stores the pace and always yields true.
        return TesterEnabled && Ready && pace is 0.5 or 1 or 2 ? (Turn = pace) == pace : Fail("GM pace requires a ready action: 0.5, 1 or 2 seconds.");
    }

    public bool SelectMove(Tile tile)
    {
        var route = Hero.Health > 0 ? Route(tile) : [];
        // A route includes the starting square, so fewer than two entries means no step is
        // possible; a hero at zero health gets an empty route.
        if (route.Count < 2) return Fail($"Choose a square within {MovementLimit} steps.");
        Selection = route[^1];
        Confirmed = false;
        return true;
    }

    public bool ConfirmMove()
    {
        // With a forwarder present, the selection is sent as a Move and no local state changes.
        if (Forward is not null) return Selection is { } player && Send(nameof(Move), player);
        if (Selection is not Tile target) return false;
        Confirmed = true;
        if (MovementReady)
        {
            // The tile is copied before CancelMove clears Selection and Confirmed, and Move then
            // runs its own readiness checks.
            var ready = Selection!.Value;
            CancelMove();
            return Move(ready);
        }
        return true;
    }

    public void CancelMove()
    {
        if (Send(nameof(CancelMove))) return;
        Selection = null;
        Confirmed = false;
    }

    public bool Move(Tile destination)
    {
        if (Send(nameof(Move), destination)) return true;
        InterruptHomecoming();
        if (!MovementReady) return Fail("Your action is still recovering.");
        var route = Route(destination);
        if (route.Count < 2) return Fail($"Move up to {MovementLimit} squares.");
        var origin = Position;
        var bumped = false;
        var moved = 0;
        double stepCost = 0;
        var forced = false;
        var swamp = Swimming;
        // Starting in a sparring or dummy room lets a move that ends in the safe city wipe combat
        // timing afterwards.
        var guaranteed = Map.InSparringRoom(origin) || Map.InDummyRoom(origin);
        var walking = SafeCity && !InCombat;
        foreach (var step in route.Skip(1))
        {
            if (!CanWalk(Position, step, Map.Open, t => Map.Inside(t) && Map.At(t) == Ground.Tree))
            {
                bumped = true;
                break;
            }
        YieldTownsperson(step);
            YieldCompanion(step);
        if (Occupied(step)) break;
            // Endurance is charged once, after the loop, at the highest single step cost seen so
            // far rather than a sum: step costs 1, 3, 2 charge 3, and each step must be affordable
            // at that running maximum.
            var cost = Math.Max(stepCost, WalkingEnduranceCost(Map.At(step)));
            if (!GameMasterMode && Hero.Endurance < cost)
            {
                forced = true;
                break;
            }
            if (Map.At(step) == Ground.Water) swamp = true;
            // Once water is involved, the route stops after two squares, or one when endurance is
            // zero; the check runs before entering a square, so ground, ground, water halts before
            // the water.
            if (!GameMasterMode && swamp && moved >= (Hero.Endurance > 0 ? 2 : 1)) break;
            Position = step;
            // A glacier fall ends the move at once, skipping facing, endurance, cooldown and
            // vision updates.
            if (FallThroughGlacier()) return true;
            walking &= SafeCity;
            stepCost = cost;
            moved++;
        }
        // Refusal happens only if endurance failed on the very first step; a partly walked route
        // still counts as a move.
        if (forced && moved == 0) return Fail(Encumbered ? "Recover endurance or lighten your load before moving." : "Recover endurance before crossing this harsh terrain.");
        var dx = Math.Sign(Position.X - origin.X);
        var dy = Math.Sign(Position.Y - origin.Y);
        // Facing follows the overall direction from origin to final square: (5,5) to (8,3) gives
        // signs (1,-1) and facing 3; no net movement keeps the old facing.
        Facing = (dx, dy) switch
        {
            (0, -1) => 4,
            (1, -1) => 3,
            (1, 0) => 2,
            (1, 1) => 1,
            (0, 1) => 0,
            (-1, 1) => 7,
            (-1, 0) => 6,
            (-1, -1) => 5,
            _ => Facing
        };
        if (!GameMasterMode) Hero.Endurance = Math.Max(0, Hero.Endurance - stepCost);
        if (!UntimedGmActions && !walking)
        {
            var held = Cooldown;
            var heldAction = Action;
            Spend(bumped ? "Stunned" : "Moving", bumped ? 2 : 1);
            // A move never shortens a longer cooldown already running; the earlier cooldown and
            // its label are restored.
            if (held > Cooldown) { Cooldown = held; Action = heldAction; }
        }
        AnnounceCity();
        // Leaving a sparring or dummy room into the safe city clears combat time and cooldown
        // completely.
        if (guaranteed && SafeCity) { combatRemaining = 0; Cooldown = 0; Action = "Ready"; }
        CancelMove();
        if (bumped)
        {
            Log(GameMasterMode ? "GM route stopped by solid terrain." : "Blocked terrain stops your route. Next action stunned.");
            // BumpSerial counts blocked moves; the stun itself comes from the doubled "Stunned"
            // cooldown above.
            BumpSerial++;
        }
        UpdateVision();
        return true;
    }

    public bool Warm(string id)
    {
        if (Send(nameof(Warm), id)) return true;
        var ability = Catalog.Abilities.FirstOrDefault(a => a.Id == id);
        // Readiness, learning and level are checked before the magic test, so a busy hero gets
        // this message even for techniques.
        if (!CombatReady || ability is null || !Hero.Learned.Contains(id) || ability.Level > Hero.Level) return Fail("Ability is unlearned or your action is busy.");
        if (!ability.Magic) return Fail("This technique is used directly; it does not warm.");
        var manaCost = IgnarethManaCost(ability);
        if (!GameMasterMode && Hero.Mana < manaCost) return Fail("Not enough mana.");
        // Mana is paid at warming, not at release, and its recovery is held off for 8.
        if (!GameMasterMode) { Hero.Mana -= manaCost; ManaRecoveryDelay = 8; }
        BreakOrbConcentration();
        // In GM mode the spell is held immediately; otherwise it sits in Warming and Held is
        // cleared.
        Held = GameMasterMode ? ability : null;
        Warming = GameMasterMode ? null : ability;
        WarmSerial++;
        SpendCombat("Warming", 1);
        Log(GameMasterMode ? ability.Name + " is warmed." : "Warming " + ability.Name + ".");
        return true;
    }

    public bool UseAbility(string id, Tile target)
    {
        if (Send(nameof(UseAbility), id, target)) return true;
        var ability = Catalog.Abilities.FirstOrDefault(a => a.Id == id);
        if (ability?.Effect == Effect.Resurrect)
        {
            // Resurrection bypasses every check below; with no fallen player on the tile an empty
            // name is passed on.
            var fallen = Shared?.Players.FirstOrDefault(p => p != this && p.Depth == Depth && p.Position == target && p.AwaitingResurrection);
            return ResurrectPlayer(fallen?.Hero.Name ?? "");
        }
        if (ability is { Range: > 0 } && !MovingAreas.IsMoving(ability.Effect))
        {
            // A visible player on the target tile turns ranged, non-moving abilities into sparring
            // before the readiness checks run.
            var rival = Shared?.Players.FirstOrDefault(p => p != this && p.Depth == Depth && p.Position == target && p.VisibleTo(this));
            if (rival is not null) return ReleaseSparringAbility(ability, rival);
        }
        if (!CombatReady || ability is null || !Hero.Learned.Contains(id) || ability.Level > Hero.Level) return Fail("Ability unavailable or action recovering.");
        // A magic ability fires only when the same spell is held from Warm.
        if (ability.Magic && Held?.Id != id) return Fail("Warm this spell first.");
        if (!GameMasterMode && !ability.Magic && Hero.Endurance < ability.Cost) return Fail("Not enough endurance.");
        var mob = ability.Range > 0 ? EnemyAt(target) : null;
        if (OffensiveAbility(ability) && !CanBeginHostility(target, mob)) return RejectTownHostility();
        // Area spells may target a tile with no creature, but every ranged use needs the tile
        // visible, in range and in sight; failures keep the held spell.
        if (ability.Range > 0 && (!AreaSpell(ability) && mob is null || !Visible.Contains(target) || Distance(Position, target) > ability.Range || !Sight(Position, target)))
            return Fail("No valid target in range; warmed magic remains held.");
        if (MovingAreas.IsMoving(ability.Effect) && (!Map.Open(target) || target == Position))
        return Fail("Choose open ground away from your feet; warmed magic remains held.");
        if (ability.Effect == Effect.TurnUndead && mob?.Undead != true) return Fail("Turn Undead affects undead creatures only; your spell remains held.");
        if (ability.Range == 0 && target != Position) return Fail("This ability targets your character.");
        if (ability.Effect == Effect.Heal && Hero.Health == Hero.MaxHealth) return Fail("Health is full.");
        if (ability.Effect == Effect.Protection && Hero.BlocksLesserProtection(ability)) return Fail("A Cleric's greater blessing already shelters you; your spell remains held.");
        if (ability.Effect == Effect.Envenom && (!HasDagger || Hero.Bag.GetValueOrDefault("poison-vial") < 1)) return Fail("Equip a dagger and carry a Bottle of blade poison.");
        // Changing stance returns early, consuming neither the held spell nor endurance.
        if (ability.Effect == Effect.Stance)
        {
            Hero.ActiveStance = ability.Id;
            SpendCombat("Changing stance");
            Log(ability.Name + " stance adopted.");
            return true;
        }
            // The held spell is consumed only here, after every validation has passed.
            if (ability.Magic) Held = null;
            else if (!GameMasterMode) Hero.Endurance -= ability.Cost;
            SpendCombat(ability.Magic ? "Releasing" : "Technique");
        Hero.PracticeSkill(ability.Magic ? "Magic" : "Weapons");
            var power = Catalog.AbilityPower(Hero, ability, FocusRemaining > 0);
            power = IgnarethSpellPower(ability, power);
        // Integer curse reduction; with no curse resistance, power 30 becomes 30 × 90 / 100 = 27.
        if (AfflictionRemaining > 0 && AfflictionElement == "curse") power = power * (100 - 10 *
            (100 - Hero.Resistance("curse")) / 100) / 100;
        EffectKey = ability.Id;
        EffectIcon = ability.Icon;
        EffectIsMagic = ability.Magic;
        ReleaseSerial++;
        if (ability.Range > 0) Engage();
        EffectFrom = Position;
        EffectTo = target;
        Face(target);
        // Magic effects show for 0.7 seconds, techniques for 0.25.
        EffectRemaining = ability.Magic ? .7 : .25;
    switch (ability.Effect)
    {
        case Effect.Envenom:
            Adventurer.Remove(Hero.Bag, "poison-vial");
            EnvenomRemaining = Turn * 5;
            break;
        case Effect.Disease:
            // Disease hits for half power, then leaves a four-turn tick of at least 3: power 20
            // hits 10 and ticks 5, power 8 hits 4 and ticks 3.
            Hurt(mob!, power / 2, element: "disease");
            mob!.DiseaseRemaining = Turn * 4;
            mob.DiseaseOwner = Hero.Name;
            mob.DiseaseDamage = Math.Max(3, power / 4);
            break;
        case Effect.Curse:
            Hurt(mob!, power, element: "curse");
            mob!.CurseRemaining = Turn * 4;
            break;
        case Effect.Vitality:
            var heldVitality = Hero.VitalityBonus;
            Hero.VitalityBonus = ability.Power + Hero.Level * 2;
            VitalityRemaining = Catalog.VitalityDuration(ability, Turn);
            // Only the increase over the previous bonus is healed: a bonus raised from 10 to 16
            // restores 6 health, and a lower new bonus heals nothing.
            Hero.Health = Math.Min(Hero.MaxHealth, Hero.Health + Math.Max(0, Hero.VitalityBonus - heldVitality));
            break;
        case Effect.TurnUndead: Hurt(mob!, power * 2, element: "physical"); break;
        case Effect.PoisonCloud:
        case Effect.Whirlwind: CreateMovingField(ability.Effect, target, power); break;
        case Effect.FireField:
        case Effect.IceStorm:
        case Effect.LightningStorm:
        case Effect.Comet:
        case Effect.WitheringField: CreateField(ability, target, power); break;
        case Effect.FireWard: FireWardRemaining = Turn * 12; break;
        case Effect.Protection: ApplyProtection(ability); break;
        // A level 5 summoner gets a pet with 90 health and ability power plus 5, lasting 45 turns;
        // ids containing "sentinel" pick the sentinel name.
        case Effect.Summon: Pet = new() { Position = Position, Region = Depth, Health = 50 + Hero.Level * 8, Power = ability.Power + Hero.Level, Remaining = Turn * 45, Clock = Turn, Name = ability.Id.Contains("sentinel") ? "Rift sentinel" : "Veil wolf" }; break;
        case Effect.Heal: Hero.Health = Math.Min(Hero.MaxHealth, Hero.Health + power); break;
        case Effect.Ward:
            WardRemaining = Catalog.WardDuration(ability, Turn);
            WardPower = ability.Power;
            break;
        case Effect.Focus: FocusRemaining = Turn * 6; break;
        case Effect.Escape: EvasionRemaining = Turn * 2; break;
        case Effect.Burst:
            // Burst hits each living mob within one square of the target that the target tile can
            // see; the array copy keeps the set fixed while Hurt changes mobs.
            foreach (var m in Map.Mobs.Where(m => m.Alive && Distance(m.Position, target) <= 1 && Sight(target, m.Position)).ToArray()) Hurt(m, power, element: Catalog.DamageElement(ability));
            break;
        case Effect.Stun:
            Hurt(mob!, power / 2, element: Catalog.DamageElement(ability));
            if (mob!.Alive)
            {
                // Major encounters get a one-second delay and 12 of stagger recovery instead of a
                // full stun, and nothing at all while that recovery lasts.
                if (IgnarethEncounters.Major(mob.Kind))
                {
                    if (mob.IgnarethStaggerRecovery <= 0)
                    {
                        mob.Clock += 1;
                        mob.IgnarethStaggerRecovery = 12;
                        Log(mob.Name + " staggers briefly, then braces against further control.");
                    }
                }
                else
                {
                    mob.State = Behavior.Stunned;
                    mob.Clock = Turn * 2;
                }
            }
            break;
        case Effect.Poison:
            Hurt(mob!, power / 2, element: Catalog.DamageElement(ability));
            mob!.PoisonRemaining = Turn * 4;
            mob.PoisonOwner = Hero.Name;
            mob.PoisonDamage = Math.Max(3, power / 4);
            break;
        case Effect.Drain:
            var before = mob!.Health;
            Hurt(mob, power, element: Catalog.DamageElement(ability));
            var taken = before - mob.Health;
            // Drain heals a fifth of the health actually removed, so 23 damage heals 4 and a
            // creature already near death yields little.
            Hero.Health = Math.Min(Hero.MaxHealth, Hero.Health + taken / 5);
            break;
        default:
            Hurt(mob!, power, element: Catalog.DamageElement(ability));
            break;
    }
        // Only non-magic Strike techniques with a creature target apply envenomed blades; Attack
        // applies them on every hit.
        if (!ability.Magic && ability.Effect == Effect.Strike && mob is not null) EnvenomHit(mob);
        RelicSpell(ability);
        IgnarethAbilityProc(ability, mob);
        Log(ability.Name + " released.");
        return true;
    }

    public bool Attack(Tile target)
    {
        if (Send(nameof(Attack), target)) return true;
        if (!CanBeginHostility(target, EnemyAt(target))) return RejectTownHostility();
        var rival = Shared?.Players.FirstOrDefault(p => p != this && p.Depth == Depth && p.Position == target && p.VisibleTo(this));
        if (rival is not null) return AttackPlayer(rival.Hero.Name);
        var mob = EnemyAt(target);
        var mainHandId = Hero.Gear["Main hand"];
        var weapon = mainHandId is null ? null : Catalog.Items[mainHandId];
        // Unarmed Martial Artists jump-kick a creature two or three squares away instead of making
        // a normal attack.
        if (mob is not null && Hero.Class == Profession.MartialArtist && Hero.WeaponSkill == "Unarmed")
        {
            var jumpRange = Distance(Position, target);
            if (jumpRange > 1 && jumpRange <= 3) return JumpKick(mob, target);
        }
        if (!CombatReady || mob is null || Distance(Position, target) > Hero.WeaponRange || !Visible.Contains(target) || !Sight(Position, target))
            return Fail("Move into weapon range first.");
        // A weapon attack costs a flat 6 endurance outside GM mode.
        if (!GameMasterMode && Hero.Endurance < 6) return Fail("Not enough endurance.");
        Face(target);
        if (!GameMasterMode) Hero.Endurance -= 6;
        Engage();
        ReleaseSerial++;
    EffectIsMagic = false;
    TargetId = mob.Id;
    AlertCreature(mob);
    BreakOrbConcentration();
        SpendCombat("Attacking", weapon?.AttackRecovery ?? 1);
        Hero.PracticeSkill("Weapons");
    EffectKey = weapon?.Returning == true ? weapon.Id : "weapon-strike";
    EffectIcon = weapon?.Returning == true ? weapon.Icon : weapon?.Range > 1 ? "arrow" : "swordskill";
    EffectFrom = Position;
    EffectTo = target;
    EffectRemaining = weapon?.Returning == true ? .7 : weapon?.Range > 1 ? .45 : .25;
    // A natural 1 always misses and a natural 20 always hits; otherwise roll 12, modifier 3, level
    // 6 (adding 2), proficiency 1 and no stance bonus total 20 and hit defense 18.
    var roll = random.Next(1, 21);
    var ability = Hero.Modifier(Hero.Class is Profession.MartialArtist or Profession.Rogue ? Attribute.Dexterity : Attribute.Strength);
    if (roll == 1 || (roll != 20 && roll + ability + 2 + Hero.Level / 3 + Hero.Proficiency("Weapons") + Hero.StanceAccuracy < mob.Defense))
    {
        Log("Your attack misses.");
        return true;
    }
    // Negative modifiers add nothing here: weapon power 10, modifier 3, level 6, Focus and a d6 of
    // 4 give 31.
    var damage = Hero.WeaponPower + Math.Max(0, ability) + Hero.Level + (FocusRemaining > 0 ? 8 : 0) + random.Next(1, 7);
    // Integer curse reduction: with curse resistance 25, damage is scaled by
    // (100 - 10*75/100)/100 = 93%, so 50 becomes 46. Full resistance leaves damage unchanged.
    if (AfflictionRemaining > 0 && AfflictionElement == "curse") damage = damage * (100 - 10 *
        (100 - Hero.Resistance("curse")) / 100) / 100;
    // The stance percent scales the result: 40 with 25 percent becomes 50.
    damage = damage * (100 + Hero.StanceDamagePercent) / 100;
    // A natural 20 doubles the final damage after curse and stance scaling.
    Hurt(mob, roll == 20 ? damage * 2 : damage, element: IgnarethWeaponElement(weapon));
    EnvenomHit(mob);
    RelicStrike(mob);
    IgnarethWeaponProc(mob);
        return true;
    }

    /// <summary>
    /// Shortcut that keeps this file's calls brief; all damage goes through HurtCreature.
    /// </summary>
    private void Hurt(Creature mob, int damage, Region? region = null,
        bool awardExperience = true, string element = "physical") =>
        HurtCreature(mob, damage, region, awardExperience, element);
}
