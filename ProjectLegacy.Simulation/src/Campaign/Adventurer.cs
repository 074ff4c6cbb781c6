/*
 * Models one hero's persistent state: identity, level and experience, attribute scores, health,
 * mana and endurance pools, inventory and equipped gear, skills, stances, protections and lessons.
 * Derived combat numbers such as armor, resistances and damage taken are computed on each read
 * from the gear slots, the ring array and the catalog, so changing equipment changes them at once.
 * Some player actions go through `Send`, which forwards them as commands when `Forward` is set and
 * only applies them locally otherwise. Several methods upgrade older saves by rescaling experience
 * and practice, gated by revision counters.
 */
using ProjectLegacy.Simulation.Online;
using System.Text.Json;

namespace ProjectLegacy.Simulation.Campaign;

public sealed class Adventurer
{
    /// <summary>
    /// When set, `AllocateStat` and `AssignAction` pass their arguments here as a serialized
    /// command and report success without changing local state.
    /// </summary>
    public System.Action<GameCommand>? Forward;
    public const double LanternFuelCapacity = 600;
    /// <summary>
    /// Holds the threshold for each level from 0 to `MaxLevel`. Reading `MaxLevel` before its
    /// declaration works because it is a compile-time constant.
    /// </summary>
    private static readonly long[] ExperienceThresholds = Enumerable.Range(0, MaxLevel + 1).Select(ProgressionPacing.LevelThreshold).ToArray();
    public const int MaxLevel = 21;
    public static readonly string[] BeltKinds = ["balm", "tonic", "draught"];
    public const int BeltStackLimit = 10;
    public static readonly string[] SkillNames = ["Casting", "One-hand slash", "Two-hand slash", "Piercing", "Blunt", "Archery",
        "Unarmed", "Defense", "Shields", "Lockpicking", "Meditation", "Throwing", "Shooting"];
    public string Name { get; }
    public string FullName => string.IsNullOrWhiteSpace(Surname) ? Name : $"{Name} {Surname}";
    public string Surname { get; } = "";
    public Profession Class { get; }
    public int Portrait { get; }
    public int[] StartingScores { get; }
    public int Body { get; }
    public int Level { get; private set; } = 1;
    public long Experience { get; private set; }
    public int TrainingPoints { get; private set; }
    public int Health { get; internal set; }
    public double Mana { get; internal set; }
    public double Endurance { get; internal set; }
    public long Coins { get; internal set; } = 150;
    public long BankCoins { get; internal set; }
    public int VaultCapacity { get; internal set; } = 100;
    public List<string> BankLedger { get; } = [];
    public int DeathScars { get; private set; }
    /// <summary>
    /// Every two scars cost one point, so the cap of 6 scars in `ApplyDeathPenalty` limits the loss
    /// to 3 points of the primary attribute and Constitution.
    /// </summary>
    public int ScarPenalty => DeathScars / 2;
    public void ClearLegacyDeathScars() => DeathScars = 0;
    internal bool MendDeathScar()
    {
        if (DeathScars == 0) return false;
        DeathScars--;
        return true;
    }
    public int StatPoints { get; private set; }
    public Dictionary<string, int> Bag { get; } = [];
    public Dictionary<string, int> Vault { get; } = [];
    public Dictionary<string, string?> Gear { get; } = new()
    {
        ["Main hand"] = null, ["Off hand"] = null, ["Head"] = null, ["Chest"] = null,
        ["Hands"] = null, ["Feet"] = null, ["Ring"] = null, ["Bag"] = null, ["Legs"] = null,
        ["Arms"] = null, ["Bracers"] = null, ["Necklace"] = null, ["Lantern"] = null, ["Orb"] = null
    };
    public HashSet<string> Learned { get; } = [];
    public Dictionary<string, int> Practice { get; } = new() { ["Weapons"] = 0, ["Magic"] = 0, ["Defense"] = 0 };
    public List<string> Friends { get; internal set; } = [];
    private List<Vow>? vows;
    /// <summary>Vows the hero holds; a creature whose kind an unwithdrawn vow names does not recover.
    /// A save from before vows has no such field, so the list starts empty on first read.</summary>
    public List<Vow> Vows => vows ??= [];
    public int[] AllocatedStats { get; } = new int[6];
    public int ClassKitRevision {get;internal set;}=1;
    public double LanternFuel {get;internal set;}=600;
    public int FuelRevision { get; internal set; } = 2;
    private int highestLevel = 1;
    private int progressionRevision = 1;
    public Dictionary<string, int> Belt { get; } = [];
    public HashSet<string> SaleLocks { get; private set; } = [];
    /// <summary>
    /// The null check lets a deserialized hero whose lock set is null report every item as
    /// unlocked.
    /// </summary>
    public bool SaleLocked(string id) => SaleLocks?.Contains(id) == true;
    internal void SetSaleLock(string id, bool locked)
    {
        SaleLocks ??= [];
        if (locked) SaleLocks.Add(id); else SaleLocks.Remove(id);
    }
    public string[] Rings { get; } = new string[10];
    public string[] ActionBar { get; private set; } = new string[5];
    public Dictionary<string, DateTimeOffset> OrbCooldowns { get; private set; } = [];
    public int ProgressionRevision { get; private set; } = 1;
    public int ProfileFace { get; private set; }
    public int ProfileLook { get; private set; }
    public bool SetProfilePortrait(int face, int look)
    {
        if (face is < 0 or > 7 || look is < 0 or > 1) return false;
        ProfileFace = face;
        ProfileLook = look;
        return true;
    }
    public bool HasShield
    {
        get
        {
            string? id = Gear["Off hand"];
            return id != null && Catalog.Items[id].IsShield;
        }
    }

    public int WeaponRange
    {
        get
        {
            string? id = Gear["Main hand"];
            return id == null ? 1 : Catalog.Items[id].Range;
        }
    }

    public int VitalityBonus { get; internal set; }

    /// <summary>
    /// Chains the slot values with the separate ring array and skips empty entries, so every worn
    /// item is counted once per occurrence.
    /// </summary>
    private IEnumerable<Item> WornItems => Gear.Values.Concat(Rings).Where(id => id != null).Select(id => Catalog.Items[id!]);

    /// <summary>
    /// Ring spell bonuses are capped as a group at the catalog limit, while gear-slot bonuses have
    /// no cap.
    /// </summary>
    public int EquipmentSpellBonus => Gear.Values.Where(id => id != null).Sum(id => Catalog.Items[id!].SpellBonus) +
        Math.Min(Catalog.RingSpellPowerLimit, Rings.Where(id => id != null).Sum(id => Catalog.Items[id!].SpellBonus));
    /// <summary>
    /// Potency from matching gear is capped at 10.
    /// </summary>
    public int SpellPotency(Ability a) => Math.Min(10, WornItems
        .Where(i => i.SpellAffinity == a.Id || i.SpellAffinity == "healing" && a.Effect == Effect.Heal ||
                    i.SpellAffinity == Catalog.DamageElement(a))
        .Sum(i => i.PotencyPercent));
    public bool UsesMana => Catalog.UsesMana(Class);
    public int ShieldRingBlockChance => Math.Min(8, WornItems.Sum(i => i.BlockChance));
    /// <summary>
    /// Applies only to a Martial Artist fighting unarmed with an empty off hand. For example, an
    /// Unarmed rating of 96 gives 2 + 96/16 = 8 percent, and the result never exceeds 15.
    /// </summary>
    public int UnarmedBlockChance => Class != Profession.MartialArtist || WeaponSkill != "Unarmed" || Gear["Off hand"] != null
        ? 0
        : Math.Min(15, 2 + SkillRating("Unarmed") / 16);
    public string ActiveStance { get; internal set; } = "";
    public int StanceAccuracy => ActiveStance switch { "rogue-shadowstep" => -2, "rogue-deadeye" => 2, _ => 0 };
    public int StanceDefense => ActiveStance is "rogue-shadowstep" or "ma-stoneguard" ? 2
        : ActiveStance is "rogue-deadeye" or "ma-tigerfang" ? -2 : 0;
    public int StanceDamagePercent => ActiveStance switch { "ma-tigerfang" => 12, "ma-stoneguard" => -12, _ => 0 };
    public bool HasRangedSlot => Class is Profession.Knight or Profession.Rogue or Profession.MartialArtist;
    /// <summary>
    /// Classes with a ranged slot get four shortcuts instead of five, but the action bar array
    /// keeps five entries either way.
    /// </summary>
    public int ShortcutCount => HasRangedSlot ? 4 : 5;
    
    public int BagCapacity
    {
        get
        {
            string? id = Gear.GetValueOrDefault("Bag");
            // Without a bag the hero has 8 slots, which is one page in `BagPages`.
            return id == null ? 8 : Catalog.Items[id].BagSlots;
        }
    }
    public int BagPages => BagCapacity / 8;

    public int BagSlotsUsed
    {
        get
        {
            int slots = 0;
            // A stackable item takes one slot whatever its count, and a non-stackable item takes
            // one slot per unit.
            foreach(var e in Bag)slots+=Catalog.Items[e.Key].Stackable?1:e.Value;
            return slots;
        }
    }

    public static int UsedSlots(Dictionary<string,int> inventory)
    {
        int slots=0;
        foreach(var e in inventory)slots+=Catalog.Items[e.Key].Stackable?1:e.Value;
        return slots;
    }

    public static bool Fits(Dictionary<string,int> inventory,string id,int count,int capacity)
    {
        // A stackable id already present needs no new slot. For example, with 6 of 8 slots used,
        // adding 3 non-stackable units needs 9 and fails, while a new stackable id needs 7 and
        // fits.
        int needed=UsedSlots(inventory)+(Catalog.Items[id].Stackable?(inventory.ContainsKey(id)?0:1):count);
        return needed<=capacity;
    }

    /// <summary>
    /// Splits each non-stackable entry into one entry of count 1 per unit, so the display matches
    /// the slot count from `UsedSlots`.
    /// </summary>
    public static KeyValuePair<string,int>[] DisplaySlots(Dictionary<string,int> inventory)
        => inventory.SelectMany(e=>Catalog.Items[e.Key].Stackable?new[]{e}:Enumerable.Repeat(new KeyValuePair<string,int>(e.Key,1),e.Value)).ToArray();

    public static void Add(Dictionary<string, int> bag, string id, int count = 1)
    {
        // Unknown ids and non-positive counts throw, and `checked` turns a count overflow into an
        // `OverflowException` instead of wrapping around.
        if (count <= 0 || !Catalog.Items.ContainsKey(id)) throw new ArgumentException("Invalid inventory addition");
        bag[id] = checked(bag.GetValueOrDefault(id) + count);
    }

    public static bool Remove(Dictionary<string, int> bag, string id, int count = 1)
    {
        // Removes nothing and returns false when the stock is short. A key that reaches zero is
        // deleted, so stored counts are always positive.
        if (count <= 0 || bag.GetValueOrDefault(id) < count) return false;
        bag[id] -= count;
        if (bag[id] == 0) bag.Remove(id);
        return true;
    }

    /// <summary>
    /// Counts carried units in both the bag and the potion belt.
    /// </summary>
    public int PotionCount(string id) => Bag.GetValueOrDefault(id) + Belt.GetValueOrDefault(id);
    public double CarryCapacity => 60 + Score(Attribute.Strength) * 6;
    public bool EnduringBreath => Rings.Any(id => id != null && Catalog.Items[id].Breath);

    public Adventurer(CharacterChoice choice)
    {
        // `Validate` returns an error message or null, and any message aborts construction.
        string? error = choice.Validate();
        if (error != null) throw new ArgumentException(error);
        Name = choice.Name.Trim();
        Surname = choice.Surname?.Trim() ?? "";
        Class = choice.Class;
        Portrait = choice.Portrait;
        Body = choice.Body;
        // A negative profile face falls back to the class's enum value. Out-of-range values are
        // refused by `SetProfilePortrait` and leave the defaults of 0.
        SetProfilePortrait(choice.ProfileFace < 0 ? (int)choice.Class : choice.ProfileFace, choice.ProfileLook);
        // Cloned so that later changes to the choice's array do not change this hero's base
        // scores.
        StartingScores = (int[])choice.Scores.Clone();
        var definition = Catalog.Class(Class);
        Gear["Main hand"] = definition.Weapon;
        Gear["Chest"] = Catalog.StarterChest(Class);
        // The two caster classes start without leg armor.
        Gear["Legs"] = Class is Profession.Wizard or Profession.Thaumaturge ? null : "leather-legs";
        Add(Bag, "balm", 5);
        if (UsesMana) Add(Bag, "tonic", 3);
        Add(Bag, "draught", 3);
        Learned.Add(Catalog.Skills(Class)[0].Id);
        RestoreAetherEquipment();
        ActionBar[0] = Catalog.Skills(Class)[0].Id;
        // Replaces the three default practice keys with one zero entry per name in `SkillNames`.
        Practice.Clear();
        foreach (string skill in SkillNames) Practice[skill] = 0;
        // Runs last, so the pools start full using the final gear and scores.
        Restore();
    }

    /// <summary>
    /// Normalizes a hero loaded from any state. It learns every class stance, drops a stance the
    /// class no longer has, raises Shooting to Archery for ranged classes, and adds the Orb and
    /// Ranged or Focus slots (plus Ammo). It also moves a returning axe or hammer out of the main
    /// hand and widens the action bar to five entries.
    /// </summary>
    internal void RestoreAetherEquipment()
    {
        OrbCooldowns ??= [];
        foreach (Ability stance in Catalog.Skills(Class).Where(a => a.Effect == Effect.Stance)) Learned.Add(stance.Id);
        ActiveStance ??= "";
        if (ActiveStance.Length > 0 && !Catalog.Skills(Class).Any(a => a.Id == ActiveStance && a.Effect == Effect.Stance))
            ActiveStance = "";
        if (HasRangedSlot && Practice.GetValueOrDefault("Archery") > Practice.GetValueOrDefault("Shooting"))
            Practice["Shooting"] = Practice["Archery"];
        Gear.TryAdd("Orb", null);
        Gear.TryAdd(HasRangedSlot ? "Ranged" : "Focus", null);
        if (HasRangedSlot) Gear.TryAdd("Ammo", null);
        // A Knight with an empty Ranged slot gets the weapon there. Any other hero gets it in the
        // bag, and the main hand is then emptied.
        if (Gear.GetValueOrDefault("Main hand") is{} stored && stored is "returning-axe" or "returning-hammer")
        {
            if (Class == Profession.Knight && Gear.GetValueOrDefault("Ranged") == null) Gear["Ranged"] = stored;
            else Add(Bag, stored);
            Gear["Main hand"] = null;
        }
        if (ActionBar.Length < 5) { var slots = new string?[5]; Array.Copy(ActionBar, slots, ActionBar.Length); ActionBar = slots!; }
    }

    internal void RefreshProgression()
    {
        // The per-level cost of the older curve. At level 1 it is the ordinary experience value
        // times 16.
        long OldCost(int level) => (long)ProgressionPacing.OrdinaryExperience(level) * (16 + 6 * (level - 1) + 2 * (level - 1) * (level - 1));
        // Conversion runs only when the revision is below 1. A new hero starts at 1, so for it
        // this returns at once.
        if (ProgressionRevision >= 1) return;
        long previous = Enumerable.Range(1, Math.Max(0, Level - 1)).Sum(OldCost);
        // Keeps the hero's fraction of progress through the current level. For example, halfway
        // under the old cost becomes the threshold plus half the new cost.
        double progress = Level >= MaxLevel ? 0 : Math.Clamp((double)(Experience - previous) / OldCost(Level), 0, 1);
        Experience = Threshold(Level) + (Level >= MaxLevel ? 0 : (long)Math.Floor(progress * ProgressionPacing.LevelCost(Level)));
        ProgressionRevision = 1;
    }

    internal void RefreshClassKit()
    {
        foreach (string skill in SkillNames) Practice.TryAdd(skill, 0);
        RefreshProgression();
        // Drops retired abilities, then clears action bar slots whose ability is no longer learned
        // or is above the hero's level.
        if (ClassKitRevision < 1)
        {
            foreach (string learned in Learned.ToArray())
                if (Catalog.RetiredAbilities.ContainsKey(learned)) Learned.Remove(learned);
            for (int slot = 0; slot < ActionBar.Length; slot++)
            {
                string? id = ActionBar[slot];
                if (id != null && (!Learned.Contains(id) || !Catalog.Abilities.Any(a => a.Id == id && a.Level <= Level)))
                    ActionBar[slot] = null!;
            }
            ClassKitRevision = 1;
        }
        // Clamping is needed because the maxima may have changed since the pools were saved.
        Mana = Math.Clamp(Mana, 0, MaxMana);
        Health = Math.Clamp(Health, 0, MaxHealth);
    }

    public int Score(Attribute a)
        => Math.Max(3, StartingScores[(int)a] + AllocatedStats[(int)a] + RingBonus(a) - ((a == Catalog.Class(Class).Primary || a == Attribute.Constitution) ? ScarPenalty : 0));
    public int StatCost(Attribute attribute)
        => 1 + Math.Max(0, StartingScores[(int)attribute] + AllocatedStats[(int)attribute] - 13) / 4;

    public int RingBonus(Attribute attribute)
        => Math.Min(6, Gear.Values.Concat(Rings).Where(id => id != null).Sum(id =>
            Catalog.Items[id!].BonusAttribute == attribute ? Catalog.Items[id!].AttributeBonus : 0));

    /// <summary>
    /// Fire resistance counts both an item's fire value and its element match. The strongest active
    /// protection for the element is added, and the total is capped at 80.
    /// </summary>
    public int Resistance(string element)
        => Math.Min(80, ProtectionBonus(element) + Rings.Concat(Gear.Values).Where(id => id != null).Sum(id =>
            (element == "fire" ? Catalog.Items[id!].FireResistance : 0) +
            (Catalog.Items[id!].ResistElement == element ? Catalog.Items[id!].Resistance : 0)));

    public bool AllocateStat(Attribute attribute)
    {
        if (Send("AllocateStat", attribute))
            return true;
        // Refuses undefined attributes, too few points and a dead hero. The cost is read before
        // the increment, so it uses the current total.
        if (!Enum.IsDefined(attribute) || StatPoints < StatCost(attribute) || Health <= 0) return false;
        StatPoints -= StatCost(attribute);
        AllocatedStats[(int)attribute]++;
        return true;
    }

    private bool Send(string name, params object[] args)
    {
        if (Forward == null) return false;
        // Each argument is serialized with its runtime type, and a null argument is serialized as
        // `object`.
        Forward(new GameCommand(0, name, args.Select(a => JsonSerializer.SerializeToElement(a, a?.GetType() ?? typeof(object))).ToArray()));
        return true;
    }

    public int GainExperience(long amount)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        int before = Level;
        // Experience stops at the top threshold, so excess gain is discarded and a hero at the cap
        // gains nothing.
        Experience += Math.Min(amount, Threshold(MaxLevel) - Experience);
        // One call can raise several levels. Each level adds 12 health and 8 mana, up to the
        // maxima.
        while (Level < MaxLevel && Experience >= Threshold(Level + 1))
        {
            Level++;
            // Training and stat points are granted only the first time a level is reached, so
            // regaining levels lost to death grants nothing.
            if (Level > highestLevel)
            {
                TrainingPoints++;
                StatPoints += 3;
                highestLevel = Level;
            }
            Health = Math.Min(MaxHealth, Health + 12);
            Mana = Math.Min(MaxMana, Mana + 8);
        }
        return Level - before;
    }

    public long ApplyDeathPenalty(bool addScar = true)
    {
        // The hero loses one twentieth of their experience, at least 1 when any remains. For
        // example, 1000 loses 50 and 10 loses 1.
        long lost = Experience == 0 ? 0 : Math.Max(1, Experience / 20);
        Experience -= lost;
        while (Level > 1 && Experience < Threshold(Level)) Level--;
        if (addScar) DeathScars = Math.Min(6, DeathScars + 1);
        return lost;
    }
    /// <summary>
    /// Levels outside 1 to `MaxLevel` are clamped, so `Threshold(MaxLevel + 1)` equals the top
    /// threshold.
    /// </summary>
    public static long Threshold(int level) => ExperienceThresholds[Math.Clamp(level, 1, MaxLevel)];
    /// <summary>
    /// Uses floor, so a score of 9 gives -1 rather than 0.
    /// </summary>
    public int Modifier(Attribute a) => (int)Math.Floor((Score(a) - 10) / 2d);
    /// <summary>
    /// For example, a level 5 Knight with Constitution 14 has 90 + 4 × 12 + 28 = 166, plus any
    /// vitality bonus.
    /// </summary>
    public int MaxHealth => (Class == Profession.Knight ? 90 : Class is Profession.Wizard or Profession.Thaumaturge ? 60 : 75)
        + (Level - 1) * (Class == Profession.Knight ? 12 : Class is Profession.Wizard or Profession.Thaumaturge ? 6 : Class == Profession.Cleric ? 7 : 9)
        + Score(Attribute.Constitution) * 2 + VitalityBonus;
    /// <summary>
    /// Classes that do not use mana have 0. A Knight's mana grows from Wisdom, and other mana users
    /// grow from their primary attribute.
    /// </summary>
    public int MaxMana => UsesMana ? (Class == Profession.Knight ? 12 + Score(Attribute.Wisdom) / 2 + (Level - 1) * 2 : 40 + Score(Catalog.Class(Class).Primary) * 2 + (Level - 1) * 8) : 0;
    public int MaxEndurance => 70 + Score(Attribute.Constitution) * 2 + (Level - 1) * 3;
    public int SkillRatingCap => 210;

    public int Proficiency(string skill) => SkillRating(skill) / 25;

    public int SkillRating(string skill)
        => SkillProgression.Rating(Practice.GetValueOrDefault(ResolveSkill(skill)));

    public string WeaponSkill
    {
        get
        {
            string? id = Gear["Main hand"];
            string? skill = id != null ? Catalog.Items[id].Skill : null;
            return string.IsNullOrEmpty(skill) ? "Unarmed" : skill;
        }
    }

    /// <summary>
    /// "Magic" and "Weapons" are aliases. "Weapons" maps to whatever skill the equipped main-hand
    /// weapon uses.
    /// </summary>
    private string ResolveSkill(string skill) => skill switch { "Magic" => "Casting", "Weapons" => WeaponSkill, _ => skill };

    public int RingArmorBonus => Math.Min(Catalog.RingArmorLimit, Rings.Where(r => r != null).Sum(r => Catalog.Items[r].Power));
    private int HeroRingArmor => RingArmorBonus;

    /// <summary>
    /// Base 10 plus stance, rings, defense proficiency, shield proficiency when a shield is worn,
    /// and a non-negative Dexterity modifier. Items whose catalog slot is a weapon, bag, orb,
    /// focus, ranged or ammo slot add no armor.
    /// </summary>
    public int Armor => StanceDefense + HeroRingArmor + 10 + Proficiency("Defense") + (HasShield ? Proficiency("Shields") : 0) +
        Math.Max(0, Modifier(Attribute.Dexterity)) +
        Gear.Values.Where(id => id != null && !new[] { "Main hand", "Bag", "Orb", "Focus", "Ranged", "Ammo" }.Contains(Catalog.Items[id!].Slot))
            .Sum(id => Catalog.Items[id!].Power);

    public int WeaponPower
    {
        get
        {
            string? id = Gear["Main hand"];
            // With an empty main hand, a Martial Artist hits for 8 and others for 4.
            return id == null ? (Class == Profession.MartialArtist ? 8 : 4) : Catalog.Items[id].Power;
        }
    }

    public int FireResistance => Resistance("fire");
    public bool AssignAction(int slot, string? id)
    {
        if (Send("AssignAction", slot, id!)) return true;
        // A slot must lie below `ShortcutCount`. A null id clears the slot, and any other id must
        // already be learned.
        if (slot < 0 || slot >= ShortcutCount || (id != null && !Learned.Contains(id))) return false;
        ActionBar[slot] = id!;
        return true;
    }

    /// <summary>
    /// Gives the share of the way from the current threshold to the next, and 1 at the level cap.
    /// </summary>
    public double LevelFraction => Level == MaxLevel ? 1 : (double)(Experience - Threshold(Level)) / (Threshold(Level + 1) - Threshold(Level));
    public void Restore() { Health = MaxHealth; Mana = MaxMana; Endurance = MaxEndurance; }
    internal void MaxSkills() { foreach (string skill in SkillNames) Practice[skill] = SkillProgression.Threshold(19); }

    public bool Learn(Ability ability)
    {
        // Spends one training point. `Scribe` below has the same checks but costs nothing.
        if (ability.Class != Class || Level < ability.Level || Learned.Contains(ability.Id) ||
            TrainingPoints <= 0) return false;
        TrainingPoints--;
        Learned.Add(ability.Id);
        return true;
    }

    internal bool Scribe(Ability ability)
    {
        if (ability.Class != Class || Level < ability.Level || Learned.Contains(ability.Id)) return false;
        Learned.Add(ability.Id);
        return true;
    }

    private List<ElementalProtection>? elementalProtections;
    public IEnumerable<ElementalProtection> Protections => elementalProtections ?? Enumerable.Empty<ElementalProtection>();
    /// <summary>
    /// Uses the strongest unexpired protection for the element. `DefaultIfEmpty` makes the result 0
    /// when none exists.
    /// </summary>
    internal int ProtectionBonus(string element) => Protections.Where(p => p.Element == element && p.Remaining > 0).Select(p => p.Bonus).DefaultIfEmpty().Max();
    /// <summary>
    /// A non-cleric ability is blocked while any of its elements holds an unexpired cleric
    /// protection.
    /// </summary>
    internal bool BlocksLesserProtection(Ability ability) => ability.Class != Profession.Cleric && Protections.Any(p => p.Cleric && p.Remaining > 0 && Catalog.ProtectionElements(ability).Contains(p.Element));
    internal void GrantProtection(Ability ability)
    {
        elementalProtections ??= [];
        foreach (string element in Catalog.ProtectionElements(ability))
        {
            // Keeps one protection per element, so a new grant replaces the old one rather than
            // stacking.
            elementalProtections.RemoveAll(p => p.Element == element);
            elementalProtections.Add(new() { Element = element, Ability = ability.Id, Bonus = ability.Power, Remaining = Catalog.ProtectionDuration(ability), Cleric = ability.Class == Profession.Cleric });
        }
    }
    internal void TickProtections(double seconds)
    {
        if (elementalProtections == null) return;
        // Expired entries are removed right after the countdown, so the list holds only active
        // protections.
        foreach (var p in elementalProtections) p.Remaining = Math.Max(0, p.Remaining - seconds);
        elementalProtections.RemoveAll(p => p.Remaining <= 0);
    }
    internal void ClearProtections() => elementalProtections?.Clear();

    public bool CanMeditate => Class is Profession.Cleric or Profession.Wizard or Profession.Thaumaturge;
    public int MeditationBonus
    {
        get
        {
            if (!CanMeditate) return 0;
            int rank = SkillRank("Meditation");
            // Meditation ranks 3, 8, 13 and 19 give bonuses of 1, 2, 3 and 4.
            return rank >= 19 ? 4 : rank >= 13 ? 3 : rank >= 8 ? 2 : rank >= 3 ? 1 : 0;
        }
    }
    public int EquipmentManaRegeneration => Rings.Concat(Gear.Values).Where(id => id != null).Sum(id => Math.Max(0, Catalog.Items[id!].ManaRegeneration));
    public int ManaRecoveryPerTick => UsesMana ? 1 + MeditationBonus + EquipmentManaRegeneration : 0;
    public int RogueEnduranceRecovery => Class != Profession.Rogue ? 0 : Level >= 20 ? 2 : Level >= 15 ? 1 : 0;
    public int SkillCap => 19;
    public int SkillRank(string skill)
        => SkillProgression.Rank(Practice.GetValueOrDefault(ResolveSkill(skill)));
    public string SkillTitle(string skill)
        => (skill == "Meditation" ? SkillProgression.Meditation :
            skill == "Casting" ? SkillProgression.Magic :
            skill == "Lockpicking" ? SkillProgression.Locks :
            skill == "Unarmed" && Class == Profession.MartialArtist ? SkillProgression.Martial :
            SkillProgression.General)[SkillRank(skill)];
    public void RestoreProgression()
    {
        // Like `RefreshProgression`, this runs only when the revision is below 1. It rescales
        // experience within the level and converts each skill's practice.
        if (progressionRevision >= 1) return;
        long oldTotal = 0;
        for (int i = 1; i < Level; i++) oldTotal += ProgressionPacing.LegacyLevelCost(i);
        double fraction = Level >= MaxLevel ? 1 : Math.Clamp((double)(Experience - oldTotal) / ProgressionPacing.LegacyLevelCost(Level), 0, 1);
        Experience = Level >= MaxLevel ? Threshold(MaxLevel) : Threshold(Level) + (long)Math.Floor(fraction * ProgressionPacing.LevelCost(Level));
        foreach (string skill in SkillNames)
        {
            // Old practice is divided by 5 and capped at both 210 and ten times the level. For
            // example, a level 4 hero with 300 practice keeps min(40, 60) = 40.
            double old = Math.Min(Math.Min(210, Level * 10), Practice.GetValueOrDefault(skill) / 5d);
            Practice[skill] = SkillProgression.FromLegacy(old);
            if (skill == "Meditation")
            {
                // Meditation keeps at least the rank its old value had reached. For example, an
                // old value of 90 keeps at least rank 8.
                int rank = old >= 210 ? 19 : old >= 140 ? 13 : old >= 80 ? 8 : old >= 30 ? 3 : 0;
                Practice[skill] = Math.Max(Practice[skill], SkillProgression.Threshold(rank));
            }
        }
        Practice.Remove(MeditationRemainder);
        progressionRevision = 1;
    }
    public double SkillProgress(string skill) => SkillProgression.Fraction(Practice.GetValueOrDefault(ResolveSkill(skill)));
    public int SpellWard => Math.Clamp(Rings.Concat(Gear.Values).Where(id => id != null).Sum(id => Catalog.Items.GetValueOrDefault(id!)?.SpellWardPercent ?? 0), 0, 20);
    public int ProtectedDamage(int power, string element, bool spell, int bonusResistance = 0)
    {
        int resistance = Math.Clamp(Resistance(element) + bonusResistance, 0, 80);
        // The spell ward reduces only non-physical spell damage, and it multiplies with
        // resistance.
        int remaining = (100 - resistance) * (100 - (spell && element != "physical" ? SpellWard : 0));
        // At least 20 percent of the damage always lands, and at least 1 point. For example, power
        // 50 against 80 resistance and a 20 ward gives 20 × 80 = 1600, which is raised to 2000, so
        // 10 damage lands.
        return Math.Max(1, (int)((long)Math.Max(0, power) * Math.Max(2000, remaining) / 10000L));
    }
    public bool WearsRelic(string effect) => Rings.Concat(Gear.Values).Where(id => id != null).Any(id => Catalog.Items[id!].RelicEffect == effect);
    internal const string MeditationRemainder = "Meditation recovery pulses";
    internal const int MeditationPulsesPerCredit = 1;

    internal void PracticeMeditation()
    {
        if (!CanMeditate || SkillRating("Meditation") >= SkillRatingCap) return;
        // With one pulse per credit, the clamp gives 0 + 1 = 1 and the remainder resets to 0, so
        // every call practices Meditation once.
        int pulses = Math.Clamp(Practice.GetValueOrDefault(MeditationRemainder), 0, MeditationPulsesPerCredit - 1) + 1;
        Practice[MeditationRemainder] = pulses % MeditationPulsesPerCredit;
        if (pulses >= MeditationPulsesPerCredit) PracticeSkill("Meditation");
    }

    private readonly Dictionary<string, int> lessons = [];

    internal bool PrepareLesson(string skill)
    {
        bool party = skill is "Throwing" or "Shooting";
        if (party && !HasRangedSlot) return false;
        // Only one lesson per skill may be pending, and none is allowed at the class ceiling for
        // that skill. Throwing and Shooting also need a ranged slot.
        if (!SkillNames.Contains(skill) || SkillRating(skill) >= TrainingPolicy.Ceiling(Class, skill) || lessons.GetValueOrDefault(skill) > 0) return false;
        // The lesson length is half the next rank's cost rounded up, and at least 50. For example,
        // a cost of 131 gives 66.
        lessons[skill] = Math.Max(50, (SkillProgression.Cost(SkillRank(skill)) + 1) / 2);
        return true;
    }
    public int LessonRemaining(string skill) => lessons.GetValueOrDefault(skill);
    private readonly Dictionary<string, int> lessonCredit = [];
    private int PracticeCredit(string skill)
    {
        // Each practice spends one lesson unit. During a lesson, every fifth practice gives 2
        // credit instead of 1.
        if (SkillRating(skill) >= TrainingPolicy.Ceiling(Class, skill) || lessons.GetValueOrDefault(skill) <= 0) return 1;
        lessons[skill]--;
        int used = lessonCredit.GetValueOrDefault(skill) + 1;
        lessonCredit[skill] = used % 5;
        return used >= 5 ? 2 : 1;
    }
    public void PracticeSkill(string skill)
    {
        skill = ResolveSkill(skill);
        if (skill == "Meditation" && !CanMeditate) return;
        if ((skill is "Throwing" or "Shooting") && !HasRangedSlot) return;
        int credit = PracticeCredit(skill);
        // For non-rogues, lockpicking credit is halved with carry. The first practice of 1 adds
        // nothing, and the second adds 1.
        if (skill == "Lockpicking" && Class != Profession.Rogue)
        {
            lockpickCredit += credit;
            credit = lockpickCredit / 2;
            lockpickCredit %= 2;
        }
        // Practice is capped at the threshold for rank 19.
        Practice[skill] = Math.Min(SkillProgression.Threshold(19),
            Practice.GetValueOrDefault(skill) + credit);
    }
    private int lockpickCredit;
}
