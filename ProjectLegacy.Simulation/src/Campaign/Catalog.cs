/*
 * Holds the game's static content: six class definitions, every item in a dictionary keyed by id,
 * and the ability list, plus rules that read them for resistances, damage elements, drop pools,
 * merchant stock and ability power. Field initializers run in textual order, so the base items and
 * the ability array exist before the static constructor body. Building the ability array also
 * fills the retired and legacy-discovery tables. The constructor body extends Items through a
 * fixed chain of steps, refreshing icons and lowering equip levels midway, so items added before
 * and after that point differ. Changes store with-copies back under the same key.
 */
namespace ProjectLegacy.Simulation.Campaign;

public static class Catalog
{
    /// <summary>
    /// Ids that a merchant whose name starts with "Mira" sells as the last fallback of
    /// ItemizationMerchantSells. Several ids here, such as starter-jerkin and leather-legs, are
    /// only added in the static constructor; the set holds plain strings, so the order of creation
    /// does not matter. Entries like balm, lantern and lockpick are already accepted for every
    /// ordinary merchant by an earlier check, so for them this set changes nothing.
    /// </summary>
    private static readonly HashSet<string> BasicStock = new(StringComparer.Ordinal)
    {
        "sword", "mace", "staff", "focusstaff", "dagger", "bow", "wraps", "shield", "starter-jerkin",
        "plain-robe", "leather", "robe", "tunic", "hood", "boots", "gloves", "leather-legs",
        "leather-arms", "leather-bracers", "oak-buckler", "balm", "tonic", "draught", "lantern",
        "poison-vial", "lantern-oil", "lockpick"
    };
    /// <summary>
    /// Class(p) reads this array by the Profession's numeric value, so entries must stay in the
    /// enum's order. Each definition's Weapon id is looked up in Items, both as the power baseline
    /// in AbilityPower and as the base of the adventure weapons, so it has to name an item from the
    /// base dictionary. Its Art value becomes part of the starter chest id built by StarterChest.
    /// </summary>
    public static readonly ClassDefinition[] Classes =
    [
        new(Profession.Knight, "Knight", "knight", Attribute.Strength, "Armored defender. Strong melee, shields and protective oaths.", "sword", "plate"),
        new(Profession.Cleric, "Cleric", "cleric", Attribute.Wisdom, "Sacred healer. Maces, shields and restorative light.", "mace", "mail"),
        new(Profession.Wizard, "Wizard", "wizard", Attribute.Intelligence, "Elemental caster. Fragile robes, powerful ranged magic.", "staff", "robe"),
        new(Profession.Thaumaturge, "Thaumaturge", "thaumaturge", Attribute.Wisdom, "Veil mystic. Draining curses, wards and control.", "focusstaff", "robe"),
        new(Profession.Rogue, "Rogue", "rogue", Attribute.Dexterity, "Agile skirmisher. Daggers, bows, venom and evasion.", "dagger", "leather"),
        new(Profession.MartialArtist, "Martial Artist", "martial-artist", Attribute.Dexterity, "Unarmed adept. Strikes, stances and evasive footwork.", "wraps", "tunic")
    ];
    /// <summary>
    /// Passed as the class list of every Knight-and-Cleric item below.
    /// </summary>
    private static readonly Profession[] Heavy = [Profession.Knight, Profession.Cleric];
    /// <summary>
    /// The base items, turned into a dictionary by ToDictionary on Id, which throws during type
    /// initialization if two entries share an id. Positional arguments are id, name, slot, power,
    /// price, stackable flag, art key and an optional class list, the same order Define passes. The
    /// five non-legacy pack ids here are the bases that PackBases lists and that
    /// AddItemizationItems copies into tailored variants.
    /// </summary>
    public static readonly Dictionary<string, Item> Items = new[]
    {
        new Item("starterbag", "Small traveller pack", "Bag", 0, 100, false, "pack") { BagSlots = 16, Acquisition = "Edrin / Veilbinder, The Threadbound Lantern in Asterfall. 1 gold for your only backpack, with binding included. Larger sizes are earned through Edrin's quests." },
        new Item("backpack", "Trailwarden backpack", "Bag", 0, 0, false, "pack") { BagSlots = 24, Rare = true, Acquisition = "Edrin quest: A Pack for the Road, level 5. Upgrades your existing backpack." },
        new Item("expedition-pack", "Expedition backpack", "Bag", 0, 0, false, "pack") { BagSlots = 32, Rare = true, Acquisition = "Edrin quest: Seams Against the Cold, level 10. Upgrades your existing backpack." },
        new Item("wayfarer-pack", "Wayfarer backpack", "Bag", 0, 0, false, "pack") { BagSlots = 40, Rare = true, Acquisition = "Edrin quest: A Thread Through Night, level 20. Upgrades your existing backpack." },
        new Item("legend-pack", "Worldwalker backpack", "Bag", 0, 0, false, "pack") { BagSlots = 48, Rare = true, Acquisition = "Edrin quest: The Last Stitch, level 21. An exceptional multi-boss challenge upgrades your existing backpack." },
        new Item("satchel", "Canvas satchel (legacy)", "Bag", 0, 0, false, "pack") { BagSlots = 16, Acquisition = "Legacy save conversion only. No longer sold or awarded; owned packs convert to the single-backpack system." },
        new Item("sword", "Iron longsword", "Main hand", 10, 90, false, "sword", [Profession.Knight]),
        new Item("mace", "Dawn mace", "Main hand", 9, 90, false, "sword", Heavy),
        new Item("staff", "Oak spellstaff", "Main hand", 5, 70, false, "staff", [Profession.Wizard, Profession.Cleric]),
        new Item("focusstaff", "Veil staff", "Main hand", 6, 80, false, "staff", [Profession.Thaumaturge]),
        new Item("dagger", "Steel dagger", "Main hand", 8, 75, false, "sword", [Profession.Rogue]),
        new Item("bow", "Ash shortbow", "Main hand", 9, 160, false, "bow", [Profession.Rogue]),
        new Item("wraps", "Ironweave wraps", "Main hand", 8, 70, false, "gloves", [Profession.MartialArtist]),
        new Item("shield", "Kite shield", "Off hand", 2, 100, false, "shield", Heavy),
        new Item("focus", "Blue focus", "Off hand", 2, 100, false, "focus", [Profession.Wizard, Profession.Thaumaturge]),
        new Item("plate", "Watch plate", "Chest", 5, 240, false, "armor", [Profession.Knight]),
        new Item("mail", "Sanctuary mail", "Chest", 4, 180, false, "armor", Heavy),
        new Item("robe", "Embroidered robe", "Chest", 1, 70, false, "armor"),
        new Item("leather", "Scout leather", "Chest", 2, 100, false, "armor", [Profession.Rogue, Profession.Knight]),
        new Item("tunic", "Adept tunic", "Chest", 1, 60, false, "armor", [Profession.MartialArtist]),
        new Item("hood", "Traveller hood", "Head", 1, 45, false, "hood"),
        new Item("boots", "Trail boots", "Feet", 1, 40, false, "boots"),
        new Item("gloves", "Leather gloves", "Hands", 1, 35, false, "gloves"),
        new Item("ring", "Warding ring", "Ring", 1, 250, false, "ring"),
        new Item("balm", "Restorative balm", "Consumable", 4, 50, true, "balm"),
        new Item("drake-potion", "Drake Potion", "Consumable", 0, 2500, true, "drake-potion") { Acquisition = "A rare restorative found on dangerous journeys. Drink to remove one death scar; grants no permanent attribute increase." },
        new Item("tonic", "Mana tonic", "Consumable", 30, 60, true, "tonic"),
        new Item("draught", "Endurance draught", "Consumable", 35, 20, true, "stamina"),
        new Item("agate", "Clouded agate", "Gem", 0, 100, true, "gem"), new Item("garnet", "Cut garnet", "Gem", 1, 300, true, "gem"), new Item("sapphire", "Deep sapphire", "Gem", 2, 1000, true, "gem"), new Item("diamond", "Star diamond", "Gem", 3, 4000, true, "gem"), new Item("veilstone", "Palladium veilstone", "Gem", 4, 16000, true, "gem")
    }.ToDictionary(i => i.Id);
    /// <summary>
    /// Filled by RefineClassKits with every non-caster ability outside its keep list. It is
    /// declared before Abilities because static initializers run top to bottom and BuildAbilities
    /// writes into it. Placed below Abilities, it would still be null at that moment.
    /// </summary>
    public static readonly Dictionary<string, Ability> RetiredAbilities = [];
    /// <summary>
    /// Filled by RefineClassKits, before anything is retired, with each built ability whose legacy
    /// learning source is Discovery. The static constructor turns these into scroll items even when
    /// no current ability keeps that id.
    /// </summary>
    public static readonly Dictionary<string, Ability> LegacyDiscoveryAbilities = [];
    /// <summary>
    /// Built once during field initialization, before the static constructor body runs, so the
    /// scroll loop there can read it. The array is the refined class kits sorted by class, level
    /// and name, followed by the protective abilities, which sit unsorted at the end.
    /// </summary>
    public static readonly Ability[] Abilities = BuildAbilities();
    /// <summary>
    /// Ids of the seven forged weapons that AddIgnarethItems registers through Weapon, one per
    /// profession plus a second Knight weapon.
    /// </summary>
    internal static readonly string[] IgnarethWeapons = ["flameforged-blade", "flameforged-greatsword", "emberfall-mace", "everburning-staff", "cinderbrand-scepter", "emberfang", "magmafist-wraps"];
    /// <summary>
    /// Chest ids in Profession order. AddIgnarethItems casts each index to Profession for the owner
    /// and reads the name, power and spell bonus from parallel arrays of the same length, so
    /// reordering any one of them mismatches the others.
    /// </summary>
    internal static readonly string[] IgnarethChests = ["wyrmforged-cuirass", "emberlit-vestments", "everburning-robe", "cinderwake-robe", "wyrmscale-leathers", "ashen-dragonweave"];
    public const int RingArmorLimit = 4;
    public const int RingSpellPowerLimit = 6;
    /// <summary>
    /// Region ids grouped by difficulty for loot. Outfit tiers 1, 2 and 3 take these three lists as
    /// their LootRegions in turn, the minor rings use the early list, and most orbs combine the
    /// early and middle lists.
    /// </summary>
    private static readonly int[] EarlyEquipmentRegions = [0, 1, 2, 3, 5, 6, 13, 20, 23, 24, 31, 32];
    private static readonly int[] MiddleEquipmentRegions = [7, 8, 9, 10, 14, 15, 16, 25, 26];
    private static readonly int[] LateEquipmentRegions = [11, 12, 17, 18, 19, 27, 28, 29, 30, 33, 34];
    /// <summary>
    /// The five base packs in ascending slot count, 16 up to 48. The position picks each tailored
    /// pack's price and art, and TailoredPackFor searches the tailored packs in this order.
    /// </summary>
    private static readonly string[] PackBases = ["starterbag", "backpack", "expedition-pack", "wayfarer-pack", "legend-pack"];
    /// <summary>
    /// The five rares that AddMidTierRares registers.
    /// </summary>
    public static readonly string[] MidTierRareIds = ["brineheart-ring", "rootward-signet", "gaoler-aegis", "tideglass-focus", "briarstep-bracers"];
    /// <summary>
    /// Each item's MinimumLevel as it stood when ApplyNinthEquipmentPolicy ran, keyed by id. Empty
    /// until then, and items created afterwards never get an entry.
    /// </summary>
    private static readonly Dictionary<string, int> originalEquipmentTiers = [];
    /// <summary>
    /// This rewrites Thaumaturge abilities by their numeric id suffix. It uses (advancement - 1) %
    /// 10 to map levels 11 to 21 back onto slots 0 to 9, and the suffix picks the "Greater" or
    /// "Ascendant" name prefix. Power grows by 3 per level from the base level of each slot. For
    /// example, thaumaturge-12 falls into slot 1, and its Venom Thread power is 14 + 10 * 3 = 44.
    /// An id without a numeric suffix, such as thaumaturge-wolf, is returned unchanged.
    /// </summary>
    private static Ability RefineAdventureAbility(Ability a) =>
        a.Id == "rogue-2" ? a with { Name = "Envenom Weapon", Effect = Effect.Envenom, Range = 0, Power = 3, Cost = 12, Description = "Coat an equipped dagger for five turns. Successful dagger hits add poison damage. Consumes one Bottle of blade poison and endurance; does not stack." }
        : a.Class != Profession.Thaumaturge || !int.TryParse(a.Id.Split('-').Last(), out int advancement) ? a
        : (((advancement - 1) % 10, advancement == 21 ? "Ascendant " : advancement > 10 ? "Greater " : "")) switch { (0, string p) => a with { Name = p + "Soul Siphon", Description = "Death damage drains life from one enemy and returns 20% of the damage as health." }, (1, string p) => a with { Name = p + "Venom Thread", Power = 14 + (advancement - 2) * 3, Description = "Poison strikes a target and continues for four turns. Recasting refreshes the poison; it does not stack." }, (3, string p) => a with { Name = p + "Curse of Frailty", Effect = Effect.Curse, Power = 15 + (advancement - 4) * 3, Icon = "poison", Description = "A curse deals dark damage and weakens enemy attacks by 10% for four turns. Recasting does not stack." }, (6, string p) => a with { Name = p + "Grave Fever", Effect = Effect.Disease, Power = 24 + (advancement - 7) * 3, Icon = "poison", Description = "Disease damages one target, then lingers for four turns. Separate from poison, but repeated disease does not stack." }, (7, string p) => a with { Name = p + "Death's Grasp", Effect = Effect.Drain, Power = 35 + (advancement - 8) * 3, Icon = "drain", Description = "Death magic draws life from a single enemy. Deals damage, never an instant-kill effect." }, _ => a.Effect == Effect.Drain ? a with { Description = "Death magic damages one enemy and restores 20% of the damage as health." } : a };

    /// <summary>
    /// Worked cases: an undead creature against death gets 25. If it is also a Mini-tier encounter,
    /// the result is min(80, 25 + 5) = 30. A dragon against ice gets 0 from the table, or 5 only if
    /// it is Mini. Element strings are compared exactly, so "Fire" does not match "fire".
    /// </summary>
    public static int CreatureResistance(Creature mob, string element)
    {
        // The mountain creatures of Ignareth use their own resistance table. Everything else gets
        // a flat 25 against a matching element, or 0.
        int resistance = IgnarethEncounters.IsMountain(mob) ? IgnarethEncounters.Resistance(mob, element) : mob.Undead && (element == "poison" || element == "disease" || element == "death") ? 25 : mob.Kind is "icedragon" or "icewraith" or "frostking" && element == "ice" ? 25 : mob.Kind == "dragon" && element == "fire" ? 25 : 0;
        // Mini encounters get 5 extra points of resistance to any non-physical, non-empty element,
        // capped at 80. Resistance that is already 100 or more is returned untouched, so immunity
        // is never lowered by the cap.
        return resistance < 100 && !string.IsNullOrEmpty(element) && element != "physical" && BossChronicle.Tier(mob) == EncounterTier.Mini ? Math.Min(80, resistance + 5) : resistance;
    }
    /// <summary>
    /// Picks the element of a creature's attacks by Kind. Casters default to shadow, so an unlisted
    /// caster kind deals shadow. Non-casters deal physical, except bogtoad, which deals poison. The
    /// kinds cultist and frostcultist are separate: the first gives curse and the second ice.
    /// </summary>
    public static string EnemyElement(Creature mob) => mob.Caster
        ? mob.Kind switch { "mirewitch" => "disease", "icewraith" or "frostking" or "frostcultist" => "ice", "bellwraith" or "drownedcantor" => "curse", "hollowknight" or "eclipseking" => "death", "cultist" => "curse", _ => "shadow" }
        : mob.Kind == "bogtoad" ? "poison" : "physical";
    /// <summary>
    /// Public entry point for shop stock; it forwards to ItemizationMerchantSells.
    /// </summary>
    public static bool MerchantSells(Resident merchant, Item item) => ItemizationMerchantSells(merchant, item);
    /// <summary>
    /// The same four kinds for which MidTierDropPool returns a non-empty list.
    /// </summary>
    public static bool MidTierCreatureKind(string kind) => kind is "brinewidow" or "rootboar" or "ironwarden" or "drownedcaptain";
    /// <summary>
    /// Adventure-loot status is keyed purely on text. An item counts only while its Acquisition
    /// begins with this exact, case-sensitive prefix. Add and the ring loop in
    /// AddAdventureEquipment write that prefix, so rewording those strings, or any later step that
    /// replaces Acquisition, removes items from the adventure part of EquipmentDropPool.
    /// </summary>
    public static bool AdventureDrop(Item item) => item.Acquisition.StartsWith("Adventure loot:", StringComparison.Ordinal);
    /// <summary>
    /// An affinity that matches an ability id shows that ability's name, so missile-staff's
    /// wizard-1 affinity displays as Magic Missile. Otherwise the four school keywords get fixed
    /// labels, and any other string, including an empty one, is returned as it is.
    /// </summary>
    public static string SpellAffinityName(Item item) => Abilities.FirstOrDefault(a => a.Id == item.SpellAffinity)?.Name ?? item.SpellAffinity switch { "healing" => "Healing", "fire" => "Fire spells", "poison" => "Poison spells", "death" => "Death spells", _ => item.SpellAffinity };
    /// <summary>
    /// Adds ward rings and necklaces, talismans, block-chance jewellery, affinity weapons, and
    /// three tiers of class weapons and bracers. It runs after AddLivingWorldEquipment, so the
    /// class weapons it copies already carry their Skill, Range and TwoHanded values. It runs
    /// before the icon refresh and the ninth-level pass, so its items go through both.
    /// </summary>
    private static void AddAdventureEquipment()
    {
        // Added directly rather than through Add, so the vial stays non-rare and its text lacks
        // the adventure-loot prefix. That keeps it out of the adventure-loot check and lets
        // ItemizationMerchantSells offer it at every ordinary merchant. Items.Add throws if the id
        // already exists.
        Items.Add("poison-vial", new Item("poison-vial", "Bottle of blade poison", "Reagent", 0, 35, true, "poison") { Acquisition = "General provisioners and occasional rogue/enemy supplies. One bottle coats a Rogue's dagger for five turns." });
        // These rings must already exist in Items. The breath, strength, dexterity, frost, storm
        // and fire rings are added by the static constructor before this method runs.
        foreach (var (id, level) in new[] { ("ring", 3), ("breath-ring", 5), ("strength-ring", 6), ("dexterity-ring", 6), ("frost-ring", 8), ("storm-ring", 8), ("fire-ring", 8) })
            Items[id] = Items[id] with { Rare = true, MinimumLevel = level, Acquisition = "Adventure loot: rings from creatures near their equipment level and named dungeon enemies." };
        // Parallel arrays: index i pairs an element with its display prefix. The bracers loop
        // below reuses wards by index 0 to 5, so both arrays need at least six entries.
        string[] wards = ["fire", "ice", "poison", "disease", "death", "curse"];
        string[] wardNames = ["Ember", "Rime", "Serpent", "Cleanwater", "Graveward", "Hexward"];
        for (int i = 0; i < wards.Length; i++)
        {
            // Prices and levels step with i. The fire band (i = 0) costs 240 at level 3, and the
            // curse band (i = 5) costs 240 + 225 = 465 at level 8. Pendants run from 360 at level
            // 4 to 760 at level 9. Add then forces Rare and the adventure-loot text onto both.
            Add(new Item($"ward-ring-{wards[i]}", $"{wardNames[i]} Band", "Ring", 0, 240 + i * 45, false, "ring") { MinimumLevel = 3 + i, ResistElement = wards[i], Resistance = 10 });
            Add(new Item($"ward-necklace-{wards[i]}", $"{wardNames[i]} Pendant", "Necklace", 0, 360 + i * 80, false, "necklace") { MinimumLevel = 4 + i, ResistElement = wards[i], Resistance = 12, WeightOverride = 0.15 });
        }
        // One +1 talisman per listed attribute. The id uses the sign in lower case, for example
        // necklace-ox, and all six share price 500 and level 5.
        foreach (var (attribute, sign) in new[] { (Attribute.Strength, "Ox"), (Attribute.Dexterity, "Fox"), (Attribute.Constitution, "Oak"), (Attribute.Intelligence, "Owl"), (Attribute.Wisdom, "Dawn"), (Attribute.Charisma, "Envoy") })
            Add(new Item($"necklace-{sign.ToLowerInvariant()}", $"Talisman of the {sign}", "Necklace", 0, 500, false, "necklace") { MinimumLevel = 5, BonusAttribute = attribute, AttributeBonus = 1, WeightOverride = 0.15 });
        Add(new Item("aegis-band", "Lesser Shield Ring", "Ring", 0, 700, false, "ring") { MinimumLevel = 7, BlockChance = 2 });
        Add(new Item("aegis-signet", "Sentinel Shield Ring", "Ring", 0, 1800, false, "ring") { MinimumLevel = 14, BlockChance = 3 });
        Add(new Item("aegis-torque", "Sentinel Torque", "Necklace", 0, 1300, false, "necklace") { MinimumLevel = 12, BlockChance = 2, BonusAttribute = Attribute.Constitution, AttributeBonus = 1 });
        // Three class-bound weapons whose SpellAffinity ties them to one ability id or one school;
        // SpellAffinityName turns that value into display text.
        Add(new Item("missile-staff", "Staff of Magic Missiles", "Main hand", 6, 600, false, "staff", [Profession.Wizard]) { MinimumLevel = 4, Skill = "Blunt", Appearance = "staff", SpellAffinity = "wizard-1", PotencyPercent = 5 });
        Add(new Item("mercy-mace", "Mace of Quiet Mercy", "Main hand", 11, 650, false, "mace", [Profession.Cleric]) { MinimumLevel = 4, Skill = "Blunt", Appearance = "mace", SpellAffinity = "healing", PotencyPercent = 5 });
        Add(new Item("venom-focusstaff", "Staff of Withering", "Main hand", 7, 650, false, "focusstaff", [Profession.Thaumaturge]) { MinimumLevel = 4, Skill = "Blunt", Appearance = "focusstaff", SpellAffinity = "poison", PotencyPercent = 5 });
        // Every profession gets three tiers, so this loop adds three weapons and three bracers per
        // class. Because it uses Add, a repeated id throws.
        foreach (Profession profession in Enum.GetValues<Profession>())
        {
            for (int tier = 0; tier < 3; tier++)
            {
                // Equip levels 4, 9 and 15 are the pre-policy values. The ninth-level pass later
                // lowers them to 3, 8 and 13, while EquipmentAcquisitionLevel keeps reporting 4, 9
                // and 15 for loot filtering.
                int level = new[] { 4, 9, 15 }[tier];
                string family = ArmorFamily(profession);
                string prefix = new[] { "Wayfarer's", "Warden's", "Ancient" }[tier];
                // The class's starter weapon from the base dictionary. The with-copy below
                // inherits its Skill, Range and other members that are not overridden.
                var baseWeapon = Items[Class(profession).Weapon];
                string weaponName = profession switch { Profession.Knight => "Oathblade", Profession.Cleric => "Prayer Mace", Profession.Wizard => "Ember Staff", Profession.Thaumaturge => "Grave Staff", Profession.Rogue => "Venom Dagger", _ => "Striking Gauntlets" };
                // Each tier adds 4 power on top of +2 and 900 to the price. The base weapon's
                // appearance is kept, falling back to its id. Only tier 2 gains a primary
                // attribute point.
                var weapon = baseWeapon with { Id = $"adventure-{family}-weapon-{tier}", Name = $"{prefix} {weaponName}", Power = baseWeapon.Power + 2 + tier * 4, Price = 450 + 900 * tier, MinimumLevel = level, Appearance = baseWeapon.Appearance.Length > 0 ? baseWeapon.Appearance : baseWeapon.Id, Classes = [profession], SpellAffinity = profession switch { Profession.Knight => "knight-7", Profession.Cleric => "healing", Profession.Wizard => "fire", Profession.Thaumaturge => "death", _ => "" }, PotencyPercent = IsCaster(profession) || profession == Profession.Knight ? 5 : 0, BonusAttribute = Class(profession).Primary, AttributeBonus = tier == 2 ? 1 : 0 };
                // Worked numbers for a Knight, whose starter sword has power 10: tier 0 gives 12
                // at 450, tier 1 gives 16 at 1350, and tier 2 gives 20 at 2250. Rogues and Martial
                // Artists get an empty affinity and no potency. Knights get 5% potency tied to
                // knight-7.
                Add(weapon);
                // The ward element index is tier * 2 + class parity, so it picks from the first
                // six ward elements. Tier 2, odd class: index 5, which is curse.
                Add(new Item($"adventure-{family}-bracers-{tier}", $"{prefix} {Class(profession).Name} Bracers", "Bracers", 1 + tier / 2, 350 + 700 * tier, false, $"{family}-bracers", [profession]) { MinimumLevel = level, Appearance = family, ResistElement = wards[tier * 2 + (int)profession % 2], Resistance = 6 + tier * 3, BonusAttribute = Class(profession).Primary, AttributeBonus = tier == 2 ? 1 : 0 });
            }
        }
    }
    /// <summary>
    /// A Thaumaturge ability's element comes only from its Effect, with shadow as the default. For
    /// everyone else the Icon and Id are checked in order. Rime Spear has icon rime-spear, which
    /// holds no "ice", so the id's "rime" makes it ice. Turn Undead keeps its bolt icon and, as a
    /// Knight ability, falls through to arcane.
    /// </summary>
    public static string DamageElement(Ability a) => a.Class == Profession.Thaumaturge
        ? a.Effect is Effect.Poison or Effect.PoisonCloud ? "poison" : a.Effect == Effect.Disease ? "disease" : a.Effect == Effect.Curse ? "curse" : a.Effect == Effect.Drain ? "death" : "shadow"
        : a.Effect == Effect.Envenom ? "poison" : a.Icon.Contains("fire") ? "fire" : a.Icon.Contains("ice") || a.Id.Contains("rime") ? "ice" : a.Icon == "poison" ? "poison" : a.Class == Profession.Cleric ? "holy" : "arcane";
    /// <summary>
    /// Creatures below level 4 drop no orbs. The base set is always eligible. Other orbs must pass
    /// the region and level loot rules, and the quest-only orbs are always excluded even if they
    /// were given loot data.
    /// </summary>
    public static string[] AetherOrbDropPool(Creature mob, int region) => mob.Level < 4 ? [] : new[] { "orb-wayfarer", "orb-echo", "orb-stillwater", "orb-lanternwake", "orb-cinderburst", "orb-starshard", "orb-mercy" }
        .Concat(Items.Values.Where(i => i.Slot == "Orb" && (i.DefinitionId ?? i.Id) is not "orb-asterfall" and not "orb-black-lotus" and not "orb-dawns-reprieve" && ItemizationLootEligible(i, mob, region)).Select(i => i.Id)).ToArray();
    /// <summary>
    /// Service roles sell nothing here. Otherwise any merchant offers ranged-bow, arrow-basic and
    /// focus-slot items of level 3 or lower. Merchants whose names contain Thornwatch, Lanternwake,
    /// Frost or Emberwatch add steel arrows and steel throwing weapons, and all of those except
    /// Thornwatch add silver arrows.
    /// </summary>
    private static bool AetherMerchantSells(Resident merchant, Item item)
    {
        if (merchant.Role is "recall" or "veilbinder" or "ignareth-smith") return false;
        bool lantern = merchant.Name.Contains("Thornwatch") || merchant.Name.Contains("Lanternwake") || merchant.Name.Contains("Frost") || merchant.Name.Contains("Emberwatch");
        bool ranged = merchant.Name.Contains("Lanternwake") || merchant.Name.Contains("Frost") || merchant.Name.Contains("Emberwatch");
        return item.Id is "ranged-bow" or "arrow-basic" || item.Slot == "Focus" && item.MinimumLevel <= 3
            || lantern && item.Id is "arrow-steel" or "steel-throwing-dagger" or "steel-throwing-star"
            || ranged && item.Id == "arrow-silver";
    }
    /// <summary>
    /// False for an unknown id as well as for items of any other slot.
    /// </summary>
    public static bool IsOrb(string id) => Items.TryGetValue(id, out Item? item) && item.Slot == "Orb";
    /// <summary>
    /// Containers are the items in slot Bag, which includes the legacy satchel and the tailored
    /// packs.
    /// </summary>
    public static bool IsContainer(string id) => Items.TryGetValue(id, out Item? item) && item.Slot == "Bag";
    /// <summary>
    /// Runs after the ninth-level pass, so these items keep their stated levels and have no
    /// recorded tier. Define uses the item id as the art key and overwrites any existing item with
    /// the same id.
    /// </summary>
    private static void AddAetherItems()
    {
        // Classes that can use the bows and arrows defined below.
        Profession[] archers = [Profession.Knight, Profession.Rogue, Profession.MartialArtist];
        // Each orb is defined at price 400, level 1 and with no class restriction, and the shared
        // suffix is appended to its text. Define marks every Orb-slot item rare.
        foreach ((string id, string name, string effect) in new[] { ("orb-dawns-reprieve", "Dawn's Reprieve Aether Orb", "Rare level-10+ dungeon guardian treasure (2% independent chance). Single use: resurrect another lingering soul within four squares. Retains belongings but charges normal death XP loss; no stat scar. Returns with 10% health, zero mana and endurance."), ("orb-echo", "Wayfarer's Echo", "Rare wilderness treasure. Reveals nearby creature positions on your small map for 30 seconds, within twelve squares. 15-minute cooldown."), ("orb-black-lotus", "Orb of the Black Lotus", "Root-listener Edda's quest: A Bloom Beyond the Sun. Restore up to 60 mana after warming and releasing. 10-minute cooldown."), ("orb-stillwater", "Stillwater Aether Orb", "Rare dungeon treasure. Cleanses poison from the bearer. 10-minute cooldown."), ("orb-asterfall", "Orb of Asterfall", "Tomas the courier's level 3 quest, A Road Back Home, in Asterfall. Quest reward only; never random loot. Outside combat, stand still through a four-second homecoming to Asterfall. Damage or combat interrupts it. One-hour cooldown after arrival."), ("orb-wayfarer", "Wayfarer's Aether Orb", "Rare wilderness treasure. Warm, then gain double walking speed for 20 seconds. Combat actions end the effect. 15-minute cooldown."), ("orb-lanternwake", "Lanternwake Aether Orb", "Rare dungeon treasure. Warm, then create brilliant personal light for 60 seconds, reaching one square farther than a lit lantern. 10-minute cooldown."), ("orb-cinderburst", "Cinderburst Aether Orb", "Rare dungeon treasure. Single use: 160 fire damage to hostile creatures near a target within four squares."), ("orb-starshard", "Starshard Aether Orb", "Rare wilderness treasure. Single use: a volley dealing 200 arcane damage to one enemy within four squares."), ("orb-mercy", "Mercy's Aether Orb", "Rare dungeon treasure. Reusable: restore up to 60 health to yourself or a nearby ally. 10-minute cooldown; unused if the target is at full health.") })
            Define(id, name, "Orb", 0, 400, false, null, effect + " All classes; requires warming, no mana upkeep. Regular attacks break concentration.");
        // Rewrites the lotus orb after the loop, narrowing it to three caster classes at level 10;
        // the text the loop gave it is replaced.
        Items["orb-black-lotus"] = Items["orb-black-lotus"] with { Classes = [Profession.Wizard, Profession.Thaumaturge, Profession.Cleric], MinimumLevel = 10, Acquisition = "Root-listener Edda, A Bloom Beyond the Sun quest (level 10). Wizard, Thaumaturge or Cleric. Warm, then restore 60 mana; 10-minute cooldown." };
        // Three schools times four ranks give twelve focus items. The school string is what
        // AbilityPower matches against an ability's effect, so a hex doll only helps drains,
        // poisons, disease, curses and the two hex area effects.
        foreach ((Profession caster, string focus, string school) in new[] { (Profession.Wizard, "spellbook", "arcane"), (Profession.Thaumaturge, "hex-doll", "hex"), (Profession.Cleric, "ankh", "healing") })
            foreach ((string name, int bonus, int price, int level) in new[] { ("apprentice", 5, 80, 1), ("adept", 5, 80, 1), ("master", 10, 1800, 10), ("exalted", 15, 6000, 16) })
            {
                // The rank name's first letter is upper-cased for the display name, and hyphens in
                // the focus become spaces, so focus-hex-doll-master is named "Master hex doll".
                string id = "focus-" + focus + "-" + name; char c = char.ToUpper(name[0]);
                Define(id, $"{c}{name.Substring(1)} {focus.Replace('-', ' ')}", "Focus", 0, price, false, [caster], level < 10 ? "Available from supply merchants." : "Rare treasure carried by enemies of the required level or higher.", "", level);
                // Define cannot set the focus members, so a second write stores a copy with them.
                // The apprentice and adept entries are rewritten again in AddItemizationItems.
                Items[id] = Items[id] with { FocusPercent = bonus, FocusSchool = school };
            }
        // Throwing weapons are stackable, and Define gives every Ranged item a range of 4.
        Define("throwing-dagger", "Practice throwing dagger", "Ranged", 3, 3, true, [Profession.Rogue], "Rogue trainers sell these inexpensive expendable throwing blades.", "Throwing", 1);
        Define("throwing-star", "Practice throwing star", "Ranged", 3, 3, true, [Profession.MartialArtist], "Martial Artist trainers sell these inexpensive expendable throwing stars.", "Throwing", 1);
        Define("steel-throwing-dagger", "Steel throwing dagger", "Ranged", 6, 12, true, [Profession.Rogue], "Thornwatch and distant suppliers; humanoid loot.", "Throwing", 5);
        Define("steel-throwing-star", "Steel throwing star", "Ranged", 6, 12, true, [Profession.MartialArtist], "Thornwatch and distant suppliers; humanoid loot.", "Throwing", 5);
        // Defining ranged-bow here replaces the item of that id from an earlier step; later
        // Acquisition text comes only from this line.
        Define("ranged-bow", "Ash hunting bow", "Ranged", 4, 85, false, archers, "Supply merchants sell this bow. Requires equipped arrows.", "Shooting", 1);
        // Define leaves Rare false here, since this item neither returns nor is an orb.
        Define("ranged-warbow", "Yew warbow", "Ranged", 8, 700, false, archers, "Rare drop from level 7+ humanoids. Requires equipped arrows.", "Shooting", 7);
        Define("ranged-frostbow", "Rimewood bow", "Ranged", 11, 1500, false, archers, "Rare drop from level 12+ humanoids. Requires equipped arrows.", "Shooting", 12);
        // Ammo gets weight 0.01 from Define and, with no level argument, level 1.
        Define("arrow-basic", "Iron arrow", "Ammo", 1, 1, true, archers, "Supply merchants; humanoid loot.");
        Define("arrow-steel", "Steel arrow", "Ammo", 3, 4, true, archers, "Thornwatch and distant suppliers; level 7+ humanoid loot.");
        Define("arrow-silver", "Silver-tipped arrow", "Ammo", 5, 10, true, archers, "Lanternwake and Frostmere suppliers; level 12+ humanoid loot.");
        // This replaces the main-hand returning hammer and axe added by AddLivingWorldEquipment,
        // because Define writes through the indexer.
        Define("returning-hammer", "Obsidian Returning Hammer", "Ranged", 21, 6500, false, [Profession.Knight], "Knight quest: The Stone That Remembers. Returns after each attack; no ammunition.", "Throwing", 6, true);
        // Define writes a fresh item, so the earlier axe's AttackRecovery and Appearance are not
        // carried over. Passing returns as true makes it rare and returning.
        Define("returning-axe", "Obsidian Returning Axe", "Ranged", 29, 9500, false, [Profession.Knight], "Knight quest: The Unhatched Ember. Requires an obsidian egg; returns after each attack.", "Throwing", 10, true);
        Define("returning-dagger", "Silver Returning Dagger", "Ranged", 23, 7500, false, [Profession.Rogue], "Rogue quest: A Promise in Silver. Returns after every throw.", "Throwing", 7, true);
        Define("returning-star", "Silver Returning Throwing Star", "Ranged", 23, 7500, false, [Profession.MartialArtist], "Martial Artist quest: The Returning Moon. Returns after every throw.", "Throwing", 7, true);
        // A quest item with no class list and price 0.
        Define("obsidian-egg", "Obsidian egg", "Quest", 0, 0, false, null, "Found on a cinder guardian in the Ashen Observatory depths. Needed for The Unhatched Ember.");
    }
    /// <summary>
    /// Creates a signature gear piece and signet for each boss chronicle entry except brakka. It
    /// runs after AddItemizationItems and RingArtwork.Apply and writes through the indexer, so any
    /// existing item with the same id is replaced.
    /// </summary>
    private static void AddBossChronicleItems()
    {
        // Counts the handled entries; it drives the class cycle, the slot cycle and the ring
        // attribute.
        int index = 0;
        // Brakka is skipped and does not advance index. So his skip does not shift the rotation of
        // classes and slots for the entries after him.
        foreach (var entry in BossChronicle.Entries) if (entry.Id != "brakka")
        {
            // After the increment, index counts the entries handled so far. Professions cycle
            // through the 6 classes. Major and higher tiers are one level stronger, capped
            // at 21.
            Profession profession = (Profession)(index++ % 6); int level = Math.Min(21, entry.Level + (entry.Tier >= EncounterTier.Major ? 1 : 0));
            // The slot advances once per full cycle of 6 classes. The tier comes from the capped
            // level: 16 and up is 3, 10 to 15 is 2, and anything lower is 1. That only works
            // because outfit ids for tiers 1 to 3 exist by the time this runs.
            int tier = level >= 16 ? 3 : level >= 10 ? 2 : 1; string slot = new[] { "head", "hands", "arms", "feet", "legs" }[(index / 6) % 5];
            // This looks up the outfit piece created by AddItemizationItems, so that method has to
            // run first. The boss name is cut at its first comma.
            var piece = Items[$"outfit-{ArmorFamily(profession)}-{slot}-{tier}"]; string name = entry.Name.Split(',')[0];
            // Shared text for both items of an entry, chosen by whether the encounter is Mini
            // tier.
            string story = $"Exclusive encounter reward: {entry.Name}. " + (entry.Tier == EncounterTier.Mini ? "Two signature items share the 15% rare category; 75% useful common equipment, 10% Drake Potion instead." : "One to three signature rares, plus two to three useful lower-tier pieces; 8% additional Drake Potion.");
            // Clearing the loot fields leaves LootMinimumLevel at 0, which ItemizationLootEligible
            // always rejects, so these items stay out of random pools. Worked case: a level 12
            // entry gives a piece at level 11 costing 1400 with +1 to the class's primary
            // attribute. A level 16 entry gives level 15, price 1800 and +2.
            Items[$"signature-{entry.Id}-gear"] = piece with
            {
                Id = $"signature-{entry.Id}-gear", Name = $"{name}'s {piece.Name}",
                Icon = entry.Tier == EncounterTier.Mini ? $"signature-{entry.Id}-gear" : piece.Icon,
                MinimumLevel = Math.Max(1, level - 1), Rare = true, Price = 200 + level * 100,
                BonusAttribute = Class(profession).Primary, AttributeBonus = level >= 16 ? 2 : 1,
                LootRegions = [], LootMinimumLevel = 0, LootMaximumLevel = 0,
                Acquisition = story
            };
            // This uses index - 1 because index was already incremented above, so the ring
            // attribute matches the same cycle position as the profession.
            Attribute attribute = (Attribute)((index - 1) % 6); Item ring = Items[$"minor-ring-{attribute.ToString().ToLowerInvariant()}"];
            // The signet copies the minor ring of the attribute at the same cycle position and
            // keeps that ring's BonusAttribute.
            string ringId = $"signature-{entry.Id}-ring";
            // The resistance element comes from the region: 25 to 30 is fire, 8 to 12 is ice, and
            // anything else is poison. The amount is 8 from level 12 up, else 4. A level 12 entry
            // in region 9 yields an ice signet of 8 at price 250 + 1200 = 1450.
            Items[ringId] = ring with
            {
                Id = $"signature-{entry.Id}-ring", Name = $"{name}'s Signet",
                Icon = entry.Tier == EncounterTier.Mini ? $"signature-{entry.Id}-ring" : ring.Icon, MinimumLevel = Math.Max(1, level - 1), Rare = true, Price = 250 + level * 100, AttributeBonus = level >= 16 ? 2 : 1,
                ResistElement = entry.Region is >= 25 and <= 30 ? "fire" : entry.Region is >= 8 and <= 12 ? "ice" : "poison", Resistance = level >= 12 ? 8 : 4, LootRegions = [], LootMinimumLevel = 0, LootMaximumLevel = 0, Acquisition = story
            };
        }
    }
    /// <summary>
    /// The static constructor runs in a fixed order that later steps depend on. The adventure
    /// equipment step reads the rings added here, the icon refresh has to come before the
    /// ninth-level policy, and the boss chronicle items look up the outfit pieces and minor rings
    /// that AddItemizationItems creates. Moving a step earlier than the ids it reads makes the
    /// indexer throw KeyNotFoundException inside the type initializer, and the whole Catalog then
    /// becomes unusable.
    /// </summary>
    static Catalog()
    {
        // Each Items.Add in this body throws ArgumentException on an id that is already present,
        // which aborts the type initializer just as a missing key would.
        Items.Add("lockpick", new Item("lockpick", "Lockpick", "Tool", 0, 15, true, "lockpick") { Acquisition = "Supply merchants. Used to pick locks; may break, especially against difficult locks." });
        Items.Add("lantern-oil", new Item("lantern-oil", "Lantern oil", "Consumable", 0, 20, true, "lantern-oil") { Acquisition = "Supply merchants; occasional humanoid drops. Refills the equipped lantern. Right-click to use." });
        // Both rare lanterns are rewritten by the ninth-level pass. MinimumLevel becomes 1 and the
        // text is replaced, so it no longer starts with the adventure-loot prefix. The warden
        // lantern's efficiency of 1.5 prints as 15 minutes, and their recorded acquisition levels
        // stay 5 and 12.
        Items.Add("warden-lantern", new Item("warden-lantern", "Warden lantern", "Lantern", 0, 350, false, "sanctuary-8") { FuelEfficiency = 1.5, Rare = true, MinimumLevel = 5, Acquisition = "Adventure loot: uncommon magical equipment found while exploring. A full reservoir lasts 45 minutes." });
        Items.Add("everwatch-lantern", new Item("everwatch-lantern", "Everwatch lantern", "Lantern", 0, 900, false, "sanctuary-8") { FuelEfficiency = 2, Rare = true, MinimumLevel = 12, Acquisition = "Adventure loot: rare expedition treasure. A full reservoir lasts one hour." });
        // Six worn weapons share power 2 and price 4, and the tuple's number picks the sanctuary
        // art key from 10 to 15. Only worn-bow gets range 5 and the bow appearance; the dagger
        // looks like a dagger and the rest like swords.
        foreach ((string id, string name, int art, string skill) in new[] { ("rusty-sword", "Rusty sword", 10, "One-hand slash"), ("worn-spear", "Worn spear", 11, "Piercing"), ("battered-club", "Battered club", 12, "Blunt"), ("chipped-axe", "Chipped axe", 13, "One-hand slash"), ("rusty-dagger", "Rusty dagger", 14, "Piercing"), ("worn-bow", "Worn shortbow", 15, "Archery") })
            Items.Add(id, new Item(id, name, "Main hand", 2, 4, false, "sanctuary-" + art) { Skill = skill, Range = id == "worn-bow" ? 5 : 1, Appearance = id == "worn-bow" ? "bow" : id == "rusty-dagger" ? "dagger" : "sword", Acquisition = "Recovered from armed humanoids. Worn and worth very little." });
        Items.Add("spent-staff", new Item("spent-staff", "Weathered spellstaff", "Main hand", 2, 4, false, "item-art-12") { Skill = "Blunt", Acquisition = "Carried by humanoid spellcasters. Its old enchantment is spent; worth very little." });
        // The basic lantern is later reset to level 1 with fixed text by the ninth-level pass,
        // like every Lantern-slot item present then.
        Items.Add("lantern", new Item("lantern", "Expedition lantern", "Lantern", 0, 60, false, "lantern") { Acquisition = "Quest reward: A Light Before the Stair, from Ilya / Healer. Also sold by general merchants and found in dungeon supply caches; equip it in the lantern slot and use the lantern control. Refill with lantern oil." });
        // Rare only for the three dragon and drake hides. RefreshOrdinaryRarity later forces
        // orc-hide and frost-hide non-rare regardless.
        foreach ((string id, string name) in new[] { ("orc-hide", "Orc hide"), ("frost-hide", "Frostwolf pelt"), ("drake-hide", "Rime drake hide"), ("dragon-hide", "Cinder dragon hide"), ("ice-dragon-hide", "Ice dragon hide") })
            Items.Add(id, new Item(id, name, "Material", 0, 50, true, "hide") { Rare = id is not "orc-hide" and not "frost-hide" });
        // orc-leather, hide, tanned-jerkin and tanned-legs are also among the ids that
        // RefreshOrdinaryRarity keeps non-rare.
        Items.Add("orc-leather", new Item("orc-leather", "Orc-hide leather jerkin", "Chest", 3, 250, false, "tanned-chest") { Rare = false });
        Items.Add("frost-pelt", new Item("frost-pelt", "Frostwolf mantle", "Chest", 3, 850, false, "frost-pelt") { Rare = true, ResistElement = "ice", Resistance = 15 });
        Items.Add("drake-scale", new Item("drake-scale", "Rime drake cuirass", "Chest", 5, 4000, false, "drake-scale") { Rare = true, ResistElement = "ice", Resistance = 20 });
        // The cinder dragon cuirass, like the Cinder Oath and Emberguard rings, uses the separate
        // FireResistance member rather than ResistElement and Resistance.
        Items.Add("dragon-scale", new Item("dragon-scale", "Cinder dragon cuirass", "Chest", 7, 8000, false, "dragon-scale") { Rare = true, FireResistance = 30 });
        Items.Add("ice-dragon-scale", new Item("ice-dragon-scale", "Glacial sovereign cuirass", "Chest", 9, 15000, false, "ice-dragon-scale") { Rare = true, ResistElement = "ice", Resistance = 35 });
        Items.Add("rimecleaver", new Item("rimecleaver", "Rimecleaver", "Main hand", 29, 16000, false, "rimecleaver", [Profession.Knight]) { Rare = true, AttackRecovery = 0.9 });
        Items.Add("winterheart-staff", new Item("winterheart-staff", "Winterheart Spire", "Main hand", 16, 18000, false, "winterheart", [Profession.Wizard, Profession.Thaumaturge]) { Rare = true, SpellBonus = 12 });
        Items.Add("cinder-oath", new Item("cinder-oath", "Ring of the Cinder Oath", "Ring", 0, 15000, false, "cinder-oath") { Rare = true, FireResistance = 50 });
        Items.Add("hide", new Item("hide", "Supple beast hide", "Material", 0, 12, true, "hide") { Rare = false });
        Items.Add("tanned-jerkin", new Item("tanned-jerkin", "Briarhide jerkin", "Chest", 3, 200, false, "tanned-chest") { Rare = false });
        Items.Add("tanned-legs", new Item("tanned-legs", "Briarhide leggings", "Legs", 2, 150, false, "tanned-legs") { Rare = false });
        // These starter pieces are listed in BasicStock, which is how the Mira shop offers them.
        Items.Add("starter-jerkin", new Item("starter-jerkin", "Worn leather jerkin", "Chest", 1, 30, false, "armor"));
        Items.Add("plain-robe", new Item("plain-robe", "Faded wool robe", "Chest", 0, 20, false, "armor"));
        Items.Add("leather-legs", new Item("leather-legs", "Leather leggings", "Legs", 1, 45, false, "armor"));
        Items.Add("leather-arms", new Item("leather-arms", "Padded sleeves", "Arms", 1, 35, false, "armor"));
        Items.Add("leather-bracers", new Item("leather-bracers", "Leather bracers", "Bracers", 1, 30, false, "gloves"));
        Items.Add("mail-legs", new Item("mail-legs", "Sanctuary greaves", "Legs", 2, 150, false, "armor", Heavy));
        Items.Add("mail-arms", new Item("mail-arms", "Sanctuary pauldrons", "Arms", 2, 120, false, "armor", Heavy));
        Items.Add("steel-bracers", new Item("steel-bracers", "Steel vambraces", "Bracers", 2, 110, false, "gloves", Heavy));
        Items.Add("breath-ring", new Item("breath-ring", "Ring of Enduring Breath", "Ring", 0, 650, false, "buff-breath") { Breath = true });
        // Attribute rings give +2 here. AddAdventureEquipment later makes them rare adventure loot
        // at level 6.
        Items.Add("strength-ring", new Item("strength-ring", "Ring of the Ox", "Ring", 0, 800, false, "buff-strength") { BonusAttribute = Attribute.Strength, AttributeBonus = 2 });
        Items.Add("dexterity-ring", new Item("dexterity-ring", "Ring of the Fox", "Ring", 0, 800, false, "buff-dexterity") { BonusAttribute = Attribute.Dexterity, AttributeBonus = 2 });
        Items.Add("frost-ring", new Item("frost-ring", "Rimeguard ring", "Ring", 0, 900, false, "buff-ice") { ResistElement = "ice", Resistance = 25 });
        Items.Add("storm-ring", new Item("storm-ring", "Stormward ring", "Ring", 0, 900, false, "buff-storm") { ResistElement = "lightning", Resistance = 25 });
        Items.Add("black-bastard", new Item("black-bastard", "Glowing Black Bastard Sword", "Main hand", 26, 12000, false, "black-sword", [Profession.Knight]) { Rare = true, AttackRecovery = 0.85 });
        Items.Add("starfall-staff", new Item("starfall-staff", "Starfall spellstaff", "Main hand", 14, 9000, false, "staff", [Profession.Wizard, Profession.Thaumaturge]) { Rare = true, SpellBonus = 8 });
        Items.Add("gale-edge", new Item("gale-edge", "Gale Edge", "Main hand", 17, 8000, false, "sword", [Profession.Rogue]) { Rare = true, AttackRecovery = 0.75 });
        Items.Add("recall-ring", new Item("recall-ring", "Recall ring", "Ring", 0, 75, false, "recall"));
        Items.Add("fire-ring", new Item("fire-ring", "Emberguard ring", "Ring", 0, 1800, false, "fire-ring") { FireResistance = 25, Rare = true });
        // AddLivingWorldEquipment marks this greatsword two-handed by id, so it must exist before
        // that call.
        Items.Add("greatsword", new Item("greatsword", "Iron greatsword", "Main hand", 16, 230, false, "sword", [Profession.Knight]));
        // One scroll per ability whose current or legacy source is Discovery. DistinctBy keeps the
        // first occurrence, and current abilities come first in the Concat, so a still-learnable
        // ability wins over its legacy copy. The price is 60 per ability level. Only legacy-only
        // entries get the retired-manual text; the rest keep an empty Acquisition.
        foreach (Ability ability in Abilities.Where(a => Learning.Source(a) == LearningSource.Discovery).Concat(LegacyDiscoveryAbilities.Values).DistinctBy(a => a.Id))
            Items.Add(Learning.ScrollId(ability), new Item(Learning.ScrollId(ability), (ability.Magic ? "Scroll: " : "Manual: ") + ability.Name, "Scroll", 0, ability.Level * 60, true, "scroll", [ability.Class]) { Acquisition = Abilities.Any(a => a.Id == ability.Id && Learning.Source(a) == LearningSource.Discovery) ? "" : "Retired class manual. Retained in existing packs and sellable; no longer teaches an ability or drops." });
        // The order matters: AddLivingWorldEquipment reads weapon ids added above and must precede
        // AddAetherItems, which replaces its returning hammer and axe. Everything from here to
        // AddUpdateNineItems passes through the icon refresh and the ninth-level pass.
        AddLivingWorldEquipment();
        AddStoryRelics();
        // Mid-tier rares come before the ninth-level pass, so their levels 5 and 6 become 4 and 5
        // while drop filtering still uses 5 and 6.
        AddMidTierRares();
        RegisterStartingAppearance();
        AddAdventureEquipment();
        AddReedwatchItems();
        AddUpdateNineItems();
        // The loop walks a snapshot array because replacing values while enumerating Items.Values
        // directly would invalidate the enumerator. Items added after this point keep the icon set
        // by their constructor, because this pass never sees them.
        foreach (Item item in Items.Values.ToArray())
            Items[item.Id] = item with { Icon = InventoryArtwork.Key(item) };
        // This has to run exactly once and after the icon refresh. It records each item's
        // pre-policy MinimumLevel in originalEquipmentTiers, and only the first record is kept
        // because of TryAdd. Items registered after this call get no entry, so
        // EquipmentAcquisitionLevel falls back to their current MinimumLevel.
        ApplyNinthEquipmentPolicy();
        // From here on, items skip the icon refresh pass and the ninth-level policy above.
        AddIgnarethItems();
        AddStillwaterItems();
        // AddAetherItems must precede AddItemizationItems, which rewrites the apprentice and adept
        // focus items it defines.
        AddAetherItems();
        // The outfits and minor rings created here are read by AddBossChronicleItems two calls
        // later.
        AddItemizationItems();
        RingArtwork.Apply();
        AddBossChronicleItems();
        // AddPaleItems reads the curse ward ring and necklace from AddAdventureEquipment. Its
        // indexer writes would replace any signature item with the same id made just before.
        AddPaleItems();
        AddNewGems();
    }
    /// <summary>
    /// Throws IndexOutOfRangeException for a Profession value outside the array's range.
    /// </summary>
    public static ClassDefinition Class(Profession p) => Classes[(int)p];
    /// <summary>
    /// Every profession except Martial Artist and Rogue uses mana, so Knights do too.
    /// </summary>
    public static bool UsesMana(Profession profession) => profession is not Profession.MartialArtist and not Profession.Rogue;
    /// <summary>
    /// Sorted only by level. OrderBy is stable, so abilities of equal level keep their order in
    /// Abilities.
    /// </summary>
    public static Ability[] Skills(Profession p) => Abilities.Where(a => a.Class == p).OrderBy(a => a.Level).ToArray();
    /// <summary>
    /// Knights are not casters here, even though their later abilities are magic.
    /// </summary>
    public static bool IsCaster(Profession profession) => profession is Profession.Wizard or Profession.Thaumaturge or Profession.Cleric;
    /// <summary>
    /// Power is the sum of base power, the equipment spell bonus for magic, twice the proficiency,
    /// twice the primary attribute modifier, the hero level, and 8 when focused. Knights casting
    /// magic use Wisdom instead of their primary attribute.
    /// </summary>
    public static int AbilityPower(Adventurer hero, Ability ability, bool focused)
    {
        // Worked case: a level 5 Knight using Resolute Strike (power 13, non-magic) with Weapons
        // proficiency 2 and a Strength modifier of 3 starts at 13 + 4 + 6 + 5 = 28. The strike
        // rule below adds (5 - 1) * 2 = 8, plus 4 for a power-14 weapon, giving 40. With no stance
        // bonus the result stays 40.
        int power = ability.Power + (ability.Magic ? hero.EquipmentSpellBonus : 0) + hero.Proficiency(ability.Magic ? "Magic" : "Weapons") * 2
            + hero.Modifier(ability.Magic && hero.Class == Profession.Knight ? Attribute.Wisdom : Class(hero.Class).Primary) * 2 + hero.Level + (focused ? 8 : 0);
        // Physical strikes, stuns and poisons gain 2 per level the hero has above the ability's
        // level. They also gain any weapon power above the class's starter weapon. A Knight with a
        // power-14 weapon gains 4 over the iron sword's 10.
        if (!ability.Magic && ability.Effect is Effect.Strike or Effect.Stun or Effect.Poison)
            power += Math.Max(0, hero.Level - ability.Level) * 2 + Math.Max(0, hero.WeaponPower - Items[Class(hero.Class).Weapon].Power);
        // Damaging caster spells are multiplied after adding the level gap, by 3 for Wizards and
        // 2.7 for Clerics and Thaumaturges. For example, a base of 40 with a gap of 2 gives 126
        // for a Wizard.
        if (IsCaster(hero.Class) && ability.Effect is Effect.Strike or Effect.Stun or Effect.Poison or Effect.Drain or Effect.Burst or Effect.Disease or Effect.Curse)
            power = (int)Math.Round((power + Math.Max(0, hero.Level - ability.Level)) * (hero.Class == Profession.Wizard ? 3 : 2.7));
        // Examples: a Thaumaturge's drain with a hex doll adds the doll's FocusPercent, and so
        // does Poison Cloud, but the same doll adds nothing to a heal. Non-magic techniques never
        // get a focus bonus.
        int focusBonus = 0;
        // A focus adds its percent only when its school matches the ability's effect. A focus id
        // that is missing from Items adds nothing.
        if (ability.Magic && hero.Gear.GetValueOrDefault("Focus") is { } focusId && Items.TryGetValue(focusId, out Item? focus)) focusBonus = focus.FocusSchool switch
        {
            "arcane" when ability.Effect is Effect.Strike or Effect.Burst or Effect.FireField or Effect.IceStorm or Effect.Comet or Effect.LightningStorm or Effect.Whirlwind => focus.FocusPercent,
            "hex" when ability.Effect is Effect.Drain or Effect.Poison or Effect.Disease or Effect.Curse or Effect.PoisonCloud or Effect.WitheringField => focus.FocusPercent,
            "healing" when ability.Effect == Effect.Heal => focus.FocusPercent,
            _ => 0
        };
        // The final percentage uses spell potency plus focus for magic, or stance damage for
        // techniques. For example, 100 power with 5% potency and a 10% focus gives 115.
        return (int)Math.Round(power * (100 + (ability.Magic ? hero.SpellPotency(ability) + focusBonus : hero.StanceDamagePercent)) / 100d);
    }
    /// <summary>
    /// Runs after the ninth-level pass, so the levels here, 13 to 19, are final and
    /// EquipmentAcquisitionLevel reports them unchanged.
    /// </summary>
    private static void AddIgnarethItems()
    {
        // Only the core, the hide and the fang are rare; all six materials are stackable.
        Supply("ever-molten-core", "Ever-Molten Core", 2, 500, "Kharzun on Ignareth's Caldera Shelf: one-in-three chance. Torvin forges one weapon from one core, twelve Salamander Scales, ten Obsidian Shards and 45 gold.", true);
        Supply("vharaxis-hide", "Hide of Vharaxis", 4, 1500, "One shared hide from Vharaxis. Bring to Torvin with 175 gold for legendary armor suited to your class.", true);
        Supply("wyrm-ember-fang", "Wyrm's Ember Fang", 0.5, 1000, "Vharaxis: 25% chance. Torvin can reinforce legendary armor with one fang and 50 gold.", true);
        Supply("salamander-scales", "Salamander Scales", 0.1, 5, "Ignareth salamanders: 45% chance. Twelve needed for a flameforged weapon.");
        Supply("obsidian-shards", "Obsidian Shards", 0.25, 5, "Ignareth's molten stone creatures: 40% chance. Kharzun carries 3–5. Ten needed for a flameforged weapon.");
        Supply("drakeling-scales", "Drakeling Scales", 0.1, 18, "Ignareth drakelings: 50% chance. Valuable trade material.");
        Register(new Item("dagny-locket", "Dagny's Silver Locket", "Quest", 0, 0, false, "dagny-locket") { WeightOverride = 0.05, Acquisition = "A personal keepsake recovered from Emberhollow's split-chimney house for Dagny at The Copper Kettle. Return it rather than selling or destroying it." });
        // Weapon stores the id as RelicEffect, and RelicDescription falls back to
        // IgnarethEffectDescription, so each forged weapon's effect text comes from that switch.
        Weapon("flameforged-blade", "Flameforged Blade", Profession.Knight, 29, "One-hand slash", .85, Attribute.Strength, "sword");
        Weapon("flameforged-greatsword", "Flameforged Greatsword", Profession.Knight, 33, "Two-hand slash", .95, Attribute.Strength, "greatsword", twoHanded: true);
        Weapon("emberfall-mace", "Emberfall Mace", Profession.Cleric, 24, "Blunt", 1, Attribute.Wisdom, "mace", spell: 5);
        Weapon("everburning-staff", "Staff of the Everburning", Profession.Wizard, 17, "Blunt", 1, Attribute.Intelligence, "staff", spell: 14);
        Weapon("cinderbrand-scepter", "Cinderbrand Scepter", Profession.Thaumaturge, 19, "Blunt", 1, Attribute.Wisdom, "staff", spell: 13);
        Weapon("emberfang", "Emberfang", Profession.Rogue, 24, "Piercing", .8, Attribute.Dexterity, "dagger");
        Weapon("magmafist-wraps", "Magmafist Wraps", Profession.MartialArtist, 24, "Unarmed", .9, Attribute.Dexterity, "wraps");
        // Parallel arrays indexed like IgnarethChests; all three need at least six entries.
        string[] names = ["Wyrmforged Cuirass", "Emberlit Vestments", "Everburning Robe", "Cinderwake Robe", "Wyrmscale Leathers", "Ashen Dragonweave"];
        int[] powers = [11, 10, 8, 8, 9, 9];
        int[] spells = [0, 6, 7, 7, 0, 0];
        for (int i = 0; i < IgnarethChests.Length; i++)
        {
            Profession owner = (Profession)i;
            Item chest = new(IgnarethChests[i], names[i], "Chest", powers[i], 28000, false, IgnarethChests[i], [owner])
            {
                MinimumLevel = 19, BonusAttribute = Class(owner).Primary, AttributeBonus = 3, SpellBonus = spells[i], FireResistance = 45,
                Rare = true, Appearance = ArmorFamily(owner), Acquisition = "Torvin at Ignareth's outpost: one Hide of Vharaxis and 175 gold. Class-specific legendary chest armor; 45% fire resistance. An Ember Fang and 50 gold reinforce it to 50%."
            };
            Register(chest);
            // The reinforced copy keeps every other member of the base chest, including level 19,
            // its single class and the +3 attribute.
            Register(chest with
            {
                Id = chest.Id + "-reinforced", Name = "Reinforced " + chest.Name, FireResistance = 50, Price = 33000,
                Acquisition = "Torvin reinforces this class's Ignareth chest armor using one Wyrm's Ember Fang and 50 gold. Armor must be in your pack. Preserves its other statistics."
            });
        }
        // Four rare pieces with their own levels; Register throws if an id repeats.
        Register(new Item("ashwalker-band", "Ashwalker's Band", "Ring", 1, 2200, false, "ashwalker-band") { MinimumLevel = 13, Rare = true, FireResistance = 20, BonusAttribute = Attribute.Constitution, AttributeBonus = 1, Acquisition = "Dagny's keepsake quest at The Copper Kettle, Asterfall. Recover his wife's locket in Emberhollow." });
        Register(new Item("cinderstep-boots", "Cinderstep Boots", "Feet", 3, 1600, false, "cinderstep-boots") { MinimumLevel = 14, Rare = true, FireResistance = 10, Acquisition = "Uncommon equipment carried by Ignareth creatures." });
        Register(new Item("forgegrip-gloves", "Forgegrip Gloves", "Hands", 3, 2400, false, "forgegrip-gloves") { MinimumLevel = 16, Rare = true, FireResistance = 15, Acquisition = "Uncommon equipment carried by Ignareth's upper-mountain creatures." });
        Register(new Item("glassheart-signet", "Glassheart Signet", "Ring", 1, 3100, false, "glassheart-signet") { MinimumLevel = 17, Rare = true, FireResistance = 15, BonusAttribute = Attribute.Constitution, AttributeBonus = 1, Acquisition = "Uncommon equipment from Ignareth's upper mountain." });
    }
    /// <summary>
    /// Returns an empty string for any id it does not list, which is also what RelicDescription
    /// yields for an unknown effect.
    /// </summary>
    public static string IgnarethEffectDescription(string id) => id switch
    {
        "flameforged-blade" => "+7 separate fire damage on a successful basic hit.",
        "flameforged-greatsword" => "+9 separate fire damage on a successful basic hit.",
        "emberfall-mace" => "+6 separate fire damage on a successful basic hit; +5% healing potency.",
        "everburning-staff" => "Learned Fireball gains 10% potency and costs 15% less mana. Normal preparation and mana still apply.",
        "cinderbrand-scepter" => "Direct death/poison casts brand for 4 fire damage per turn over three turns; eight-second recovery. Damage-over-time cannot trigger the brand.",
        "emberfang" => "+5 separate fire damage on a successful basic hit, compatible with blade poison.",
        "magmafist-wraps" => "+5 separate fire damage on a successful basic hit; Open Palm brands for 4 fire damage per turn over three turns, with eight-second recovery.",
        _ => ""
    };
    /// <summary>
    /// An item is loot-eligible only when it has a positive LootMinimumLevel, the creature's level
    /// is inside the item's range, and the region is in its list. Items with a loot minimum of 0
    /// never pass. The region argument overrides the creature's spawn region, and a null spawn
    /// region fails. Guardian-only items also require some boss flag.
    /// </summary>
    public static bool ItemizationLootEligible(Item item, Creature mob, int? region = null) => item.LootMinimumLevel > 0 && mob.Level >= item.LootMinimumLevel
        && mob.Level <= item.LootMaximumLevel && (region ?? mob.SpawnRegion) is int loaded && item.LootRegions.Contains(loaded)
        && (!item.GuardianLootOnly || mob.Boss || mob.NamedBoss || mob.MidTierNamed);
    /// <summary>
    /// Checks the definition id when one is present, so an instance copy of a tailored pack still
    /// counts.
    /// </summary>
    public static bool IsTailoredPack(Item item) => (item.DefinitionId ?? item.Id).StartsWith("tailored-");
    /// <summary>
    /// This returns the first tailored pack whose slot count equals the capacity, or null when no
    /// pack matches.
    /// </summary>
    public static string? TailoredPackFor(int capacity) => PackBases.Select(id => "tailored-" + id).FirstOrDefault(id => Items[id].BagSlots == capacity);
    /// <summary>
    /// Builds 120 class outfit pieces, one minor ring per Attribute value, seven guardian lanterns,
    /// five tailored packs, ammunition and orbs, then adjusts several shop items. It runs after the
    /// ninth-level pass, so none of these levels are lowered. It reads ids from
    /// AddLivingWorldEquipment and AddAetherItems, and it must precede AddBossChronicleItems.
    /// </summary>
    private static void AddItemizationItems()
    {
        // The order fixes professionIndex, which selects names and outfit art and makes indexes 0
        // and 1, Knight and Cleric, the warriors.
        Profession[] professions = [Profession.Knight, Profession.Cleric, Profession.Wizard, Profession.Thaumaturge, Profession.Rogue, Profession.MartialArtist];
        // Slot names; lower-cased, they form the middle part of each outfit id.
        string[] pieces = ["Head", "Hands", "Arms", "Feet", "Legs"];
        // Indexed as [profession, piece].
        string[,] specificNames = {
            { "helm", "gauntlets", "plate sleeves", "sabatons", "greaves" },
            { "coif", "chain gloves", "mail sleeves", "chapel boots", "mail leggings" },
            { "wizard hat", "spellweaver gloves", "embroidered sleeves", "mage boots", "silk leggings" },
            { "hex hood", "ritual gloves", "ritual sleeves", "soft boots", "ritual leggings" },
            { "leather hood", "fingerless gloves", "leather armguards", "stalking boots", "leather leggings" },
            { "headwrap", "knuckle gauntlets", "arm wraps", "training shoes", "training trousers" }
        };
        // Indexed as [tier, profession]. Tier 2 with the Wizard column gives Frostscript, which
        // joins with specificNames[2, 0] into "Frostscript wizard hat".
        string[,] outfitNames = {
            { "Squire's", "Acolyte's", "Apprentice's", "Initiate's", "Wayfarer's", "Pupil's" },
            { "Briarsteel", "Dawnroad", "Reedstar", "Mourning Thread", "Marshrunner", "Reedwind" },
            { "Rimeguard", "Bellkeeper", "Frostscript", "Fen Oracle", "Miststalker", "Winter Palm" },
            { "Eclipse Sentinel", "Last Vigil", "Night Astronomer", "Ash Prophet", "Moonless Hunter", "Ember Disciple" }
        };
        // Four tiers times six classes times five pieces.
        for (int tier = 0; tier < 4; tier++)
        for (int professionIndex = 0; professionIndex < professions.Length; professionIndex++)
        for (int pieceIndex = 0; pieceIndex < pieces.Length; pieceIndex++)
        {
            Profession profession = professions[professionIndex];
            bool warrior = professionIndex < 2;
            // The id ends with the tier digit, for example outfit-starweave-head-2.
            // RefreshOrdinaryRarity and AddBossChronicleItems both rely on that shape.
            string id = $"outfit-{ArmorFamily(profession)}-{pieces[pieceIndex].ToLowerInvariant()}-{tier}";
            // Bag here is the armor power. Knights and Clerics gain more from tier 1 upward. The
            // legs line caps at the same values, so it changes nothing at the current numbers.
            int bag = tier switch { 0 => 1, 1 => warrior ? 2 : 1, _ => warrior ? 3 : 2 };
            if (pieceIndex == 4) bag = Math.Min(bag, warrior ? 3 : 2);
            // Tier 0 gets no loot regions, and its loot level range of 0 to 0 set below means it
            // never drops.
            int[] regions = tier switch { 1 => EarlyEquipmentRegions, 2 => MiddleEquipmentRegions, 3 => LateEquipmentRegions, _ => [] };
            string source = tier switch
            {
                0 => "Mira's Outfitters in Asterfall; basic fitted equipment.",
                1 => "Uncommon treasure from level 5–10 enemies in Asterfall, its caves and Greywind March.",
                2 => "Uncommon treasure from level 10–16 enemies in Frostmere, Mireveil, Ashen Observatory and Heartroot Depths.",
                _ => "Rare equipment roll from level 16+ enemies in the high Frostmere reaches, Verdant Maw, Nocturne and Ignareth."
            };
            // Head, hands, arms and feet index the outfit art by piece and class, 6 per piece.
            // Legs get their art from InventoryArtwork instead.
            string art = pieceIndex < 4 ? $"outfit-art-{pieceIndex * 6 + professionIndex}" : InventoryArtwork.Key(new Item(id, "leggings", pieces[pieceIndex], 0, 0, false, "armor"));
            // Prices are 45 per piece at tier 0 (55 for legs), then 250, 700 and 1500. The power
            // argument is the bag value computed above.
            Items[id] = new Item(id, $"{outfitNames[tier, professionIndex]} {specificNames[professionIndex, pieceIndex]}", pieces[pieceIndex], bag, tier switch { 0 => pieceIndex == 4 ? 55 : 45, 1 => 250, 2 => 700, _ => 1500 }, false, art, [profession])
            {
                // Equip levels are 1, 4, 8 and 12, and only tier 3 is rare. Resistance is 4 at
                // tier 1 and 8 from tier 2, with the element alternating by class parity. Only the
                // tier 3 head adds +1 to the class's primary attribute. Tier 0 keeps
                // LootMinimumLevel 0, the same test ItemizationMerchantSells uses to let the Mira
                // shop sell outfits.
                MinimumLevel = new[] { 1, 4, 8, 12 }[tier], Rare = tier == 3, Appearance = ArmorFamily(profession), WeightOverride = warrior ? pieceIndex == 4 ? 4 : 2 : pieceIndex == 4 ? 1.5 : .75,
                ResistElement = tier == 3 ? professionIndex % 2 == 0 ? "death" : "fire" : tier == 2 ? professionIndex % 2 == 0 ? "ice" : "poison" : tier == 1 ? professionIndex % 2 == 0 ? "poison" : "curse" : "", Resistance = tier == 0 ? 0 : tier == 1 ? 4 : 8,
                BonusAttribute = tier == 3 && pieceIndex == 0 ? Class(profession).Primary : null, AttributeBonus = tier == 3 && pieceIndex == 0 ? 1 : 0,
                LootMinimumLevel = new[] { 0, 5, 10, 16 }[tier], LootMaximumLevel = new[] { 0, 10, 16, 99 }[tier], LootRegions = tier == 0 ? [] : regions, Acquisition = source
            };
        }
        // AddBossChronicleItems later builds minor-ring ids from Attribute values 0 to 5 through
        // ToString, so each of those values must be a named member or the lookup misses.
        Attribute[] attributes = Enum.GetValues<Attribute>();
        for (int i = 0; i < attributes.Length; i++)
        {
            Attribute attribute = attributes[i]; string id = $"minor-ring-{attribute.ToString().ToLowerInvariant()}";
            // All share price 220, level 2 and loot from levels 3 to 8 in the early regions. The
            // art key is derived from a throwaway ring item.
            Items[id] = new Item(id, $"Ring of {attribute}", "Ring", 0, 220, false, InventoryArtwork.Key(new Item(id, "ring", "Ring", 0, 0, false, "ring")))
            { BonusAttribute = attribute, AttributeBonus = 1, MinimumLevel = 2, Rare = false, LootMinimumLevel = 3, LootMaximumLevel = 8, LootRegions = EarlyEquipmentRegions, Acquisition = "Uncommon treasure from level 3–8 enemies in Asterfall and Greywind. Attribute bonuses combine up to +6 per attribute across worn gear." };
        }
        (string key, string name, double weight, int gp, int brightness, int fuelCost, int[] region, (string element, int power) upkeep)[] lanterns =
        [
            ("shuttered", "Shuttered trail lantern", 1.2, 150, 5, 10, EarlyEquipmentRegions, ("", 0)),
            ("miner", "Blackvein miner's lantern", 1.4, 280, 7, 10, [23, 24], ("poison", 3)),
            ("marsh", "Marshglass lantern", 1.6, 420, 8, 15, [6, 14, 15, 16], ("poison", 5)),
            ("frost", "Frostglass lantern", 1.8, 600, 10, 18, [8, 9, 10, 25, 26], ("ice", 5)),
            ("abbey", "Bellwatch lantern", 2, 850, 12, 17, [16], ("curse", 5)),
            ("ash", "Ashwarden lantern", 2.2, 1200, 15, 20, [28, 29, 30], ("fire", 5)),
            ("night", "Nightwatch lantern", 2.5, 1800, 18, 25, [18, 19, 33, 34], ("death", 5))
        ];
        // The tuple names are reused. The weight field feeds FuelEfficiency, brightness and
        // fuelCost are the loot level range, and the text uses them as level bounds. Upkeep is the
        // ward element and its amount.
        foreach ((string key, string name, double weight, int gp, int brightness, int fuelCost, int[] region, (string element, int power) upkeep) in lanterns)
        {
            // The art index is the lantern's position in the list plus 5, so utility-art-5 through
            // 11. Reordering the tuples changes their art.
            Items[$"lantern-{key}"] = new Item($"lantern-{key}", name, "Lantern", 0, gp, false, "utility-art-" + (5 + Array.FindIndex(lanterns, x => x.key == key))) { FuelEfficiency = weight, WeightOverride = key == "miner" ? 2 : 1, Rare = true, ResistElement = upkeep.element, Resistance = upkeep.power, LootMinimumLevel = brightness, LootMaximumLevel = fuelCost, LootRegions = region, GuardianLootOnly = true, Acquisition = $"Uncommon equipment treasure from named guardians or bosses, level {brightness}–{fuelCost}, in {string.Join(", ", region.Select(EquipmentRegionName))}. No equip level requirement." };
        }
        // Walks PackBases in order, so i matches the price table.
        for (int i = 0; i < PackBases.Length; i++)
        {
            // The copy keeps BagSlots, which TailoredPackFor matches by capacity. The legacy
            // satchel is not a base, so a capacity of 16 resolves to tailored-starterbag.
            var b = Items[PackBases[i]]; string id = $"tailored-{b.Id}";
            // Tailored packs halve the base pack weight, with a floor of 0.25. Pack positions 3
            // and 4 share the art utility-art-15.
            Items[id] = b with { Id = id, Name = "Lightstitched " + b.Name, Price = new[] { 75, 150, 300, 600, 900 }[i], Rare = false, Icon = "utility-art-" + (12 + Math.Min(i, 3)), WeightOverride = Math.Max(.25, b.Weight * .5), Acquisition = "Edrin's tailoring service after earning the matching pack capacity. Remakes your existing bound pack with lighter stitching; preserves all contents, capacity and binding." };
        }
        // Ammunition and orbs are added before the shop tweaks below, and neither tweak reads
        // them.
        AddItemizationAmmunition();
        AddItemizationOrbs();
        // Rare = false keeps these five items past the Rare check in ItemizationMerchantSells,
        // where only Thornwatch merchants stock them.
        foreach (string id in new[] { "dawn-shield", "bulwark-shield", "arming-sword", "falchion", "estoc" })
            Items[id] = Items[id] with { Rare = false, Acquisition = "Thornwatch Supplier in Greywind March; field weapons and shields." };
        // Rewrites the apprentice and adept focus of each school made in AddAetherItems. The
        // indexer read throws if those were not defined.
        foreach (string school in new[] { "spellbook", "hex-doll", "ankh" })
        {
            var apprentice = $"focus-{school}-apprentice"; Items[apprentice] = Items[apprentice] with { Acquisition = "Mira's Outfitters in Asterfall. A modest 5% focus bonus." };
            // Adept foci rise from 80 to 220 gold and gain a ward of 3: ice for the spellbook,
            // curse for the hex doll and death for the ankh.
            var adept = $"focus-{school}-adept"; Items[adept] = Items[adept] with { Price = 220, Resistance = 3, ResistElement = school == "spellbook" ? "ice" : school == "hex-doll" ? "curse" : "death", Acquisition = "Thornwatch, Emberwatch and Lanternwake suppliers. A modest ward accompanies its 5% focus bonus." };
        }
    }
    /// <summary>
    /// Display names for region ids in lantern acquisition text; any id not listed reads as "the
    /// far lands".
    /// </summary>
    private static string EquipmentRegionName(int depth) => depth switch
    {
        0 => "Asterfall Isle", 1 => "Drowned Halls", 2 => "Iron Warrens", 3 => "Veil Sepulchre", 5 => "Saltglass Caverns", 6 => "Hollowroot Den", 13 => "Sluice Abyss", 20 => "Greywind March", 23 => "Blackvein Mine", 24 => "Yttril Workings", 31 => "Reedwatch Hideout", 32 => "Mourning Vein",
        8 => "Frostmere", 9 => "Rimebound Halls", 10 => "Glass Sepulchre", 14 => "Heartroot Depths", 15 => "Mireveil Fen", 16 => "Bellwater Abbey", 25 => "Far Ridge", 26 => "Thawing Vein", 28 => "Scorched Terraces", 29 => "Caldera Shelf", 30 => "The Throat",
        18 => "Nocturne", 19 => "Palace of the Last Eclipse", 33 => "Sunken Processional", 34 => "Hollow Crown", _ => "the far lands"
    };
    /// <summary>
    /// Seven arrows usable by Knights, Rogues and Martial Artists. Plain arrows reuse the
    /// steel-arrow art and elemental ones the silver-arrow art. The tuple's last value is the equip
    /// level.
    /// </summary>
    private static void AddItemizationAmmunition()
    {
        foreach (var (id, name, power, price, element, brightness) in new[] { ("arrow-flint", "Flint hunting arrow", 2, 2, "", 1), ("arrow-bodkin", "Bodkin arrow", 4, 6, "", 5), ("arrow-ember", "Emberhead arrow", 3, 7, "fire", 5), ("arrow-rime", "Rimehead arrow", 3, 7, "ice", 5), ("arrow-venom", "Venomthorn arrow", 3, 7, "poison", 5), ("arrow-sun", "Sunsteel arrow", 4, 12, "fire", 10), ("arrow-night", "Nightglass arrow", 4, 12, "death", 10) })
        {
            Items[id] = new Item(id, name, "Ammo", power, price, true, element == "" ? "arrow-steel" : "arrow-silver", [Profession.Knight, Profession.Rogue, Profession.MartialArtist]) { MinimumLevel = brightness, WeightOverride = .01, ProjectileElement = element, Acquisition = id switch { "arrow-flint" => "Mira's Outfitters and road suppliers.", "arrow-bodkin" => "Thornwatch, Emberwatch and Lanternwake suppliers.", "arrow-rime" => "Thornwatch and Emberwatch suppliers.", "arrow-ember" or "arrow-sun" => "Emberwatch Supplier in Frostmere Reach.", _ => "Lanternwake Supplier in Mireveil Fen." } };
        }
    }
    /// <summary>
    /// Returns extra orb data for five ids and null for every other id, including the thunderhead
    /// and miasma orbs from AddItemizationOrbs.
    /// </summary>
    public static AdditionalOrbEffect? ExtraOrb(string id) => id switch
    {
        "orb-rime" => new("ice", 140, 0, 0, "ice-storm"),
        "orb-storm" => new("lightning", 200, 0, 0, "storm"),
        "orb-thorn" => new("poison", 150, 0, 0, "poison", 12, 8),
        "orb-respite" => new("", 0, 30, 30, "mend"),
        "orb-vigor" => new("", 0, 0, 60, "focusspell"),
        _ => null
    };
    /// <summary>
    /// Adds seven rare loot orbs with loot levels up to 99, so any creature at or above an orb's
    /// loot minimum in one of its regions qualifies.
    /// </summary>
    private static void AddItemizationOrbs()
    {
        Items["orb-thunderhead"] = new Item("orb-thunderhead", "Thunderhead Aether Orb", "Orb", 0, 650, false, "area-orb-lightning") { Rare = true, WeightOverride = 1, LootMinimumLevel = 9, LootMaximumLevel = 99, LootRegions = [.. EarlyEquipmentRegions, .. MiddleEquipmentRegions], Acquisition = "Rare treasure from level 9+ enemies in Asterfall, Greywind, Frostmere and Mireveil. Single use: strikes enemies across a 3-by-3 patch with 140 lightning damage and stuns damaged enemies for two seconds. All classes; warm before use. Holding costs no mana; a regular attack breaks concentration." };
        Items["orb-miasma"] = new Item("orb-miasma", "Miasma Aether Orb", "Orb", 0, 750, false, "area-orb-poison") { Rare = true, WeightOverride = 1, LootMinimumLevel = 11, LootMaximumLevel = 99, LootRegions = MiddleEquipmentRegions, Acquisition = "Rare treasure from level 11+ enemies in Frostmere and Mireveil. Single use: seven squares of drifting gas poison enemies for 30 damage per tick. Lasts eight turns, moving away every second turn; poison lingers for two ticks. Your cloud can harm you. All classes; warm before use. Holding costs no mana; a regular attack breaks concentration." };
        // Each tuple gives the orb key, its label, its loot minimum, its regions and its effect
        // text. Rime is the only one limited to the middle regions.
        foreach (var (name, label, level, regions, effect) in new[] { ("rime", "Rimeglass", 8, MiddleEquipmentRegions, "Deal 140 ice damage across a 3-by-3 area within four squares, rooting damaged enemies in place for six seconds. The ground stays icy for six seconds."), ("storm", "Stormspark", 8, [.. EarlyEquipmentRegions, .. MiddleEquipmentRegions], "Deal 200 lightning damage to one enemy within four squares."), ("thorn", "Thornheart", 5, [.. EarlyEquipmentRegions, .. MiddleEquipmentRegions], "Deal 150 poison damage to one enemy within four squares, then poison it for 12 damage every two seconds for eight seconds. Repeated poison refreshes rather than stacks."), ("respite", "Respite", 6, [.. EarlyEquipmentRegions, .. MiddleEquipmentRegions], "Restore up to 30 health and 30 endurance to yourself or an ally within three squares."), ("vigor", "Vigor", 4, [.. EarlyEquipmentRegions, .. MiddleEquipmentRegions], "Restore up to 60 endurance to yourself or an ally within three squares.") })
        {
            // Id is declared here but only assigned in the indexer expression on the next line,
            // and that expression is evaluated before the Item constructor reads it.
            string id, source = $"Rare treasure from level {level}+ enemies in {(name == "rime" ? "Frostmere and Mireveil" : "Asterfall, Greywind, Frostmere and Mireveil")}{(name is "vigor" or "respite" ? ". Reusable with a 10-minute cooldown: " : ". Single use: ")}{effect} All classes; warm before use. Holding costs no mana; a regular attack breaks concentration.";
            // Art keys utility-art-0 to 4 follow the key; vigor takes the default 4.
            Items[id = $"orb-{name}"] = new Item(id, $"{label} Aether Orb", "Orb", 0, 400, false, "utility-art-" + (name switch { "rime" => 0, "storm" => 1, "thorn" => 2, "respite" => 3, _ => 4 })) { Rare = true, WeightOverride = 1, LootMinimumLevel = level, LootMaximumLevel = 99, LootRegions = regions, Acquisition = source };
        }
    }
    /// <summary>
    /// Items built from a definition are never sold. The curse wards and the spell ward are checked
    /// before the Rare test so Mira and Thornwatch can sell them anyway. After that, role-specific
    /// merchants are handled before any name-based stock.
    /// </summary>
    public static bool ItemizationMerchantSells(Resident merchant, Item item)
    {
        // The check order matters: definition-bound copies first, then the curse wards, then
        // rarity, then the service roles.
        if (item.DefinitionId is not null) return false;
        if (item.Id is "spellward-ring" or "ward-ring-curse" or "ward-necklace-curse") return merchant.Name.StartsWith("Mira") || merchant.Name.Contains("Thornwatch");
        if (item.Rare) return false;
        // The veilbinder sells only the starter bag and tailored packs; the larger base backpacks
        // are rare and never reach this line.
        if (merchant.Role == "veilbinder") return item.Id == "starterbag" || IsTailoredPack(item);
        if (merchant.Role == "recall") return item.Id == "recall-ring";
        // The forge merchant stocks consumables, lantern supplies and the recall ring.
        if (merchant.Role == "ignareth-smith") return item.Id is "balm" or "tonic" or "draught" or "recall-ring" or "lantern-oil" or "lantern";
        // The stock of named merchants is decided by substrings of the merchant's display name, so
        // renaming a resident changes what they sell.
        bool miraKind = merchant.Name.StartsWith("Mira"); bool thornwatch = merchant.Name.Contains("Thornwatch"); bool frost = merchant.Name.Contains("Emberwatch") || merchant.Name.Contains("Frost"); bool lantern = merchant.Name.Contains("Lanternwake"); bool ranged = thornwatch || frost || lantern;
        // Only outfits with LootMinimumLevel 0, the tier 0 set, are sold, and only in the Mira
        // shop.
        if (item.Id.StartsWith("outfit-")) return miraKind && item.LootMinimumLevel == 0;
        if (item.Id is "dawn-shield" or "bulwark-shield" or "arming-sword" or "falchion" or "estoc") return thornwatch;
        // && binds tighter than ||, so apprentice foci sell in the Mira shop and adept foci at
        // ranged merchants. Master and exalted foci are never sold. The base focus item has slot
        // Off hand and is handled further down.
        if (item.Slot == "Focus") return item.Id.EndsWith("apprentice") && miraKind || item.Id.EndsWith("adept") && ranged;
        // Every non-service merchant sells basic and flint arrows, and ranged merchants add steel
        // and bodkin. Elemental arrows depend on the name flags, and unlisted ammo returns false.
        if (item.Slot == "Ammo") return item.Id switch { "arrow-basic" or "arrow-flint" => true, "arrow-steel" or "arrow-bodkin" => ranged, "arrow-ember" or "arrow-sun" => frost, "arrow-rime" => thornwatch || frost, "arrow-venom" or "arrow-night" => lantern, "arrow-silver" => frost || lantern, _ => false };
        if (item.Id == "focus") return miraKind;
        // The hunting bow is sold in the Mira shop and by every ranged merchant.
        if (item.Id == "ranged-bow") return miraKind || ranged;
        if (item.Id is "steel-throwing-dagger" or "steel-throwing-star") return ranged;
        // Reached by any non-service merchant, so these basics are sold everywhere else.
        if (item.Id is "balm" or "tonic" or "draught" or "lantern" or "lantern-oil" or "poison-vial" or "lockpick") return true;
        // The bow is excluded from Mira's basic stock even though BasicStock lists it.
        return miraKind && BasicStock.Contains(item.Id) && item.Id != "bow";
    }
    /// <summary>
    /// These slugs are embedded in many ids, such as outfit, relic and bracers ids. Changing one
    /// renames those items and breaks any lookup built from the old slug.
    /// </summary>
    public static string ArmorFamily(Profession profession) => profession switch
    {
        Profession.Knight => "sunwarden", Profession.Cleric => "dawnwoven", Profession.Wizard => "starweave",
        Profession.Thaumaturge => "duskcaller", Profession.Rogue => "thornstalker", _ => "stormfist"
    };
    /// <summary>
    /// Builds a new dictionary on each call, mapping each class to family-piece, for example
    /// sunwarden-chest for a Knight and the piece chest.
    /// </summary>
    public static IReadOnlyDictionary<Profession, string> ClassArmor(string piece) => Enum.GetValues<Profession>().ToDictionary(p => p, p => ArmorFamily(p) + "-" + piece);
    /// <summary>
    /// Adds weapons, shields and four class set pieces per profession. It reads ids added earlier
    /// in the static constructor and runs before the ninth-level pass, so its levels are lowered
    /// there.
    /// </summary>
    private static void AddLivingWorldEquipment()
    {
        // The base shield needs IsShield set after the fact; the new shields below set it
        // themselves.
        Items["shield"] = Items["shield"] with { IsShield = true };
        // Every id listed must already exist. The bow gets range 4, and the greatsword,
        // rimecleaver and bow become two-handed.
        foreach ((string id, string skill) in new[] { ("sword", "One-hand slash"), ("black-bastard", "One-hand slash"), ("greatsword", "Two-hand slash"), ("rimecleaver", "Two-hand slash"), ("dagger", "Piercing"), ("gale-edge", "Piercing"), ("mace", "Blunt"), ("staff", "Blunt"), ("focusstaff", "Blunt"), ("starfall-staff", "Blunt"), ("winterheart-staff", "Blunt"), ("bow", "Archery"), ("wraps", "Unarmed") })
            Items[id] = Items[id] with { Skill = skill, Range = id == "bow" ? 4 : 1, TwoHanded = id is "greatsword" or "bow" or "rimecleaver" };
        Register(new Item("arming-sword", "Asterfall arming sword", "Main hand", 12, 280, false, "arming-sword", [Profession.Knight]) { Skill = "One-hand slash", MinimumLevel = 3, Appearance = "arming-sword" });
        Register(new Item("falchion", "Briar steel falchion", "Main hand", 14, 460, false, "falchion", [Profession.Knight, Profession.Rogue]) { Skill = "One-hand slash", AttackRecovery = 1.1, MinimumLevel = 5, Appearance = "falchion" });
        Register(new Item("estoc", "Watchman's estoc", "Main hand", 13, 420, false, "estoc", [Profession.Knight, Profession.Rogue]) { Skill = "Piercing", MinimumLevel = 5, Appearance = "estoc" });
        Register(new Item("silver-rapier", "Moonlit silver rapier", "Main hand", 15, 2600, false, "silver-rapier", [Profession.Knight, Profession.Rogue]) { Skill = "Piercing", AttackRecovery = .9, MinimumLevel = 7, Rare = true, WeightOverride = 3.0, Appearance = "silver-rapier", Acquisition = "Rare drop: level 7+ humanoids; higher chance from named guardians." });
        Register(new Item("moon-dagger", "Crescent moon dagger", "Main hand", 17, 5200, false, "moon-dagger", [Profession.Rogue]) { Skill = "Piercing", AttackRecovery = .8, MinimumLevel = 10, Rare = true, WeightOverride = 1.5, Appearance = "moon-dagger", Acquisition = "Rare drop: level 10+ humanoids; higher chance from named guardians." });
        Register(new Item("returning-axe", "Returning Axe of the Greenwood", "Main hand", 18, 6500, false, "returning-axe", [Profession.Knight, Profession.Rogue]) { Skill = "One-hand slash", Range = 4, Returning = true, AttackRecovery = 1.1, MinimumLevel = 8, Rare = true, WeightOverride = 4, Appearance = "returning-axe", Acquisition = "Rare drop: level 8+ orcs, hobgoblins, bandits, rotguards, fenstalkers (swallowed loot) and Oruun. Returns after every throw; no ammunition consumed." });
        Register(new Item("returning-hammer", "Returning Hammer of the Bellwarden", "Main hand", 17, 6500, false, "returning-hammer", Heavy) { Skill = "Blunt", Range = 4, Returning = true, AttackRecovery = 1.15, MinimumLevel = 8, Rare = true, WeightOverride = 6, Appearance = "returning-hammer", Acquisition = "Rare drop: level 8+ undead and frost humanoids, including Mother Veyra. Returns after every throw; no ammunition consumed." });
        Register(new Item("oak-buckler", "Ironbound oak buckler", "Off hand", 1, 110, false, "oak-buckler", [Profession.Knight, Profession.Cleric, Profession.Rogue]) { Appearance = "oak-buckler", IsShield = true, WeightOverride = 3 });
        Register(new Item("dawn-shield", "Shield of the Dawn Chapel", "Off hand", 3, 480, false, "dawn-shield", Heavy) { MinimumLevel = 4, Appearance = "dawn-shield", IsShield = true, WeightOverride = 6 });
        Register(new Item("bulwark-shield", "Asterfall tower bulwark", "Off hand", 4, 1100, false, "bulwark-shield", Heavy) { MinimumLevel = 7, Appearance = "bulwark-shield", IsShield = true, WeightOverride = 8 });
        // Four items per profession: chest, bracers, legs and an awakened relic.
        foreach (Profession profession in Enum.GetValues<Profession>())
        {
            string family = ArmorFamily(profession), setName = profession switch { Profession.Knight => "Sunwarden", Profession.Cleric => "Dawnwoven", Profession.Wizard => "Starweave", Profession.Thaumaturge => "Duskcaller", Profession.Rogue => "Thornstalker", _ => "Stormfist" };
            string garment = profession switch { Profession.Knight => "cuirass", Profession.Cleric => "vestments", Profession.Wizard or Profession.Thaumaturge => "robe", Profession.Rogue => "leathers", _ => "tunic" };
            int power = profession == Profession.Knight ? 5 : profession == Profession.Cleric ? 4 : profession is Profession.Rogue or Profession.MartialArtist ? 3 : 2;
            bool caster = profession is Profession.Wizard or Profession.Thaumaturge or Profession.Cleric;
            double weight = profession == Profession.Rogue ? 6 : profession == Profession.Cleric ? 9 : profession == Profession.Knight ? 14 : 3;
            Attribute attribute = Class(profession).Primary;
            // Levels 4, 8, 10 and 14 on these four pieces become 3, 7, 8 and 12 after the
            // ninth-level pass.
            Register(new Item($"{family}-chest", $"{setName} {garment}", "Chest", power, 750, false, $"{family}-chest", [profession]) { MinimumLevel = 4, Rare = true, WeightOverride = weight, Appearance = family, Acquisition = "Guaranteed class reward: Greenwood Patrol, from Sage Elowen after Echoes Below the Grove." });
            Register(new Item($"{family}-bracers", $"{setName} bracers", "Bracers", 1, 1400, false, $"{family}-bracers", [profession]) { MinimumLevel = 8, Rare = true, WeightOverride = profession is Profession.Knight or Profession.Cleric ? 2 : 1, BonusAttribute = attribute, AttributeBonus = 1, Appearance = family, Acquisition = "Guaranteed class reward: Hold the Lantern, from the Emberwatch sage." });
            Register(new Item($"{family}-legs", $"{setName} leggings", "Legs", profession is Profession.Knight or Profession.Cleric ? 3 : 2, 2400, false, $"{family}-legs", [profession]) { MinimumLevel = 10, Rare = true, WeightOverride = profession is Profession.Knight or Profession.Cleric ? 5 : 2, ResistElement = "poison", Resistance = 10, Appearance = family, Acquisition = "Guaranteed class reward: Bells Beneath the Mire, from the Lanternwake sage." });
            // The relic adds 3 power for Knights and Clerics and 2 for the others, so a Knight's 5
            // becomes 8 and a Wizard's 2 becomes 4.
            Register(new Item($"{family}-relic", $"Awakened {setName} {garment}", "Chest", power + (profession is Profession.Knight or Profession.Cleric ? 3 : 2), 9000, false, $"{family}-chest", [profession]) { MinimumLevel = 14, Rare = true, WeightOverride = weight, BonusAttribute = attribute, AttributeBonus = 2, SpellBonus = caster ? 5 : 0, ResistElement = "poison", Resistance = 15, Appearance = family, Acquisition = "Guaranteed class reward: The Root That Remembers. Also rare on level 14+ humanoids, casters and named guardians; all six class variants share the drop pool." });
        }
    }
    /// <summary>
    /// Worked case: a level 20 ordinary creature caps equipmentLevel at 15, so adventure items with
    /// acquisition levels 10 to 20 qualify. The tier 2 adventure weapon, recorded at 15, can drop
    /// although its equip level is now 13. The tier 0 one, recorded at 4, cannot.
    /// </summary>
    public static IReadOnlyList<string> EquipmentDropPool(Creature mob, int? region = null)
    {
        // Named mid-tier creatures combine their local rare pool, filtered by acquisition level,
        // with the normal adventure and itemization pool. Distinct removes overlaps. Equipment
        // level is capped at 15, so at level 15 and above the lower bound stays at 10.
        int equipmentLevel = Math.Min(mob.Level, 15); if (mob.MidTierNamed) return MidTierDropPool(mob.Kind).Where(id => EquipmentAcquisitionLevel(Items[id]) <= mob.Level)
            .Concat(Items.Values.Where(i => AdventureDrop(i) && EquipmentAcquisitionLevel(i) <= mob.Level && EquipmentAcquisitionLevel(i) >= equipmentLevel - 5 || i.Slot != "Orb" && ItemizationLootEligible(i, mob, region)).Select(i => i.Id)).Distinct().ToArray();
        // Adventure drops fall in a window from five levels below the capped level up to the
        // creature's level, so creatures over 15 keep finding level-10 gear. Orbs are left out
        // here because AetherOrbDropPool handles them.
        var pool = Items.Values.Where(i => AdventureDrop(i) && EquipmentAcquisitionLevel(i) <= mob.Level && EquipmentAcquisitionLevel(i) >= equipmentLevel - 5 || i.Slot != "Orb" && ItemizationLootEligible(i, mob, region)).Select(i => i.Id).ToList();
        // These two rares have neither the adventure prefix nor loot levels, so they only enter
        // the pool through these checks.
        if (mob.Humanoid && mob.Level >= 7) pool.Add("silver-rapier"); if (mob.Humanoid && mob.Level >= 10) pool.Add("moon-dagger");
        // The two kind lists do not overlap, so the warbow is added at most once.
        if (mob.Level >= 8 && mob.Kind is "orc" or "hobgoblin" or "bandit" or "fenstalker" or "rotguard" or "ancienttreant") pool.Add("ranged-warbow");
        if (mob.Level >= 8 && mob.Kind is "skeleton" or "bonearcher" or "bellwraith" or "snowgoblin" or "frostcultist" or "rimegiant" or "icesentinel") pool.Add("ranged-warbow");
        // The six relic variants are added together, so every class's version can drop from any
        // qualifying creature.
        if (mob.Level >= 14 && (mob.Humanoid || mob.Caster || mob.NamedBoss || mob.Boss)) pool.AddRange(Enum.GetValues<Profession>().Select(p => ArmorFamily(p) + "-relic"));
        return pool;
    }
    /// <summary>
    /// Mid-tier named creatures are checked first, so one that is also a boss still gets 0.22.
    /// </summary>
    public static double EquipmentDropChance(Creature mob) => mob.MidTierNamed ? .22 : mob.Boss || mob.NamedBoss ? .30 : .035;
    /// <summary>
    /// Eight techniques appended after the class kits are refined, so TechniqueKit,
    /// RefineAdventureAbility and the icon remapping never touch them. The positional order matches
    /// Row's: id, name, class, level, effect, power, cost, range, magic flag, icon and description.
    /// </summary>
    private static IEnumerable<Ability> AetherTechniques()
    {
        yield return new("ma-stoneguard", "Stoneguard", Profession.MartialArtist, 1, Effect.Stance, 0, 0, 0, false, "ma-stoneguard", "Stance: +2 defense, 12% less attack damage. Only one stance can be active.");
        yield return new("ma-tigerfang", "Tiger Fang", Profession.MartialArtist, 1, Effect.Stance, 0, 0, 0, false, "ma-tigerfang", "Stance: 12% more attack damage, -2 defense.");
        yield return new("ma-flowingreed", "Flowing Reed", Profession.MartialArtist, 1, Effect.Stance, 0, 0, 0, false, "ma-flowingreed", "Balanced stance: normal offense and defense.");
        yield return new("rogue-shadowstep", "Shadowstep", Profession.Rogue, 1, Effect.Stance, 0, 0, 0, false, "rogue-shadowstep", "Stance: +2 defense, -2 attack accuracy.");
        yield return new("rogue-deadeye", "Deadeye", Profession.Rogue, 1, Effect.Stance, 0, 0, 0, false, "rogue-deadeye", "Stance: +2 attack accuracy, -2 defense.");
        yield return new("ma-whirlwind", "Whirlwind Palm", Profession.MartialArtist, 7, Effect.Burst, 13, 24, 0, false, "ma-whirlwind", "Strike nearby enemies in a sweeping circle. Costs endurance; does not warm.");
        yield return new("rogue-venomdart", "Venom Dart", Profession.Rogue, 6, Effect.Poison, 18, 18, 3, false, "tech-6", "Launch a poisoned dart at an enemy within three squares. Deals poison damage over four turns; spends endurance.");
        yield return new("knight-rally", "Rallying Breath", Profession.Knight, 7, Effect.Heal, 18, 22, 0, false, "knight-rally", "Regain a little health by gathering your resolve. Costs endurance; does not warm.");
    }
    /// <summary>
    /// Cleric wards always last 1800, a Thaumaturge ward lasts 30, and anything else lasts six
    /// times the turn length, for example 12 for a turn of 2.
    /// </summary>
    public static double WardDuration(Ability ability, double turn) => ability.Class switch { Profession.Cleric => 1800, Profession.Thaumaturge when ability.Effect == Effect.Ward => 30, _ => turn * 6 };
    /// <summary>
    /// Five rares registered before the ninth-level pass. Their levels 5 and 6 become 4 and 5, but
    /// EquipmentDropPool still compares the creature's level against 5 and 6.
    /// </summary>
    private static void AddMidTierRares()
    {
        Register(new Item("brineheart-ring", "Brineheart Ring", "Ring", 0, 1100, false, "brineheart-ring") { Rare = true, MinimumLevel = 5, BonusAttribute = Attribute.Constitution, AttributeBonus = 1, ResistElement = "ice", Resistance = 8, Acquisition = "Rare local lair drop: Sereva, Old Bracken, Gaoler Kharzug or Captain Nhal. 22% local equipment roll, one equally selected eligible item." });
        Register(new Item("rootward-signet", "Rootward Signet", "Ring", 0, 1300, false, "rootward-signet") { Rare = true, MinimumLevel = 6, BonusAttribute = Attribute.Constitution, AttributeBonus = 1, ResistElement = "poison", Resistance = 10, Acquisition = "Rare local lair drop: Sereva, Old Bracken, Gaoler Kharzug or Captain Nhal. 22% local equipment roll, one equally selected eligible item." });
        Register(new Item("gaoler-aegis", "Aegis of the Broken Chain", "Off hand", 3, 1900, false, "gaoler-aegis", [Profession.Knight, Profession.Cleric]) { Rare = true, MinimumLevel = 6, IsShield = true, BonusAttribute = Attribute.Strength, AttributeBonus = 1, WeightOverride = 6, Appearance = "bulwark-shield", Acquisition = "Gaoler Kharzug in the Iron Warrens: 22% local roll split equally among Brineheart Ring, Rootward Signet and this shield (7.33% each)." });
        Register(new Item("tideglass-focus", "Tideglass Memory", "Off hand", 1, 1700, false, "tideglass-focus", [Profession.Cleric, Profession.Wizard, Profession.Thaumaturge]) { Rare = true, MinimumLevel = 6, SpellBonus = 3, ResistElement = "ice", Resistance = 8, Appearance = "focus", Acquisition = "Sereva in Saltglass Caverns or Captain Nhal in the Drowned Halls: 22% local roll; Sereva chooses among three items (7.33% each), Nhal among four (5.5% each)." });
        Register(new Item("briarstep-bracers", "Briarstep Bracers", "Bracers", 1, 1500, false, "briarstep-bracers", [Profession.Rogue, Profession.MartialArtist]) { Rare = true, MinimumLevel = 6, BonusAttribute = Attribute.Dexterity, AttributeBonus = 1, ResistElement = "poison", Resistance = 8, Appearance = "leather", Acquisition = "Old Bracken in Hollowroot Den or Captain Nhal in the Drowned Halls: 22% local roll; Bracken chooses among three items (7.33% each), Nhal among four (5.5% each)." });
    }
    /// <summary>
    /// Pools for the four mid-tier kinds; any other kind gets an empty list, so only the general
    /// pool applies.
    /// </summary>
    public static IReadOnlyList<string> MidTierDropPool(string kind) => kind switch
    {
        "brinewidow" => ["brineheart-ring", "rootward-signet", "tideglass-focus"],
        "rootboar" => ["brineheart-ring", "rootward-signet", "briarstep-bracers"],
        "ironwarden" => ["brineheart-ring", "rootward-signet", "gaoler-aegis"],
        "drownedcaptain" => ["brineheart-ring", "rootward-signet", "tideglass-focus", "briarstep-bracers"],
        _ => []
    };
    /// <summary>
    /// This returns the level an item was balanced for, taken before the ninth-level reduction.
    /// Loot filtering uses it so that lowering equip levels doesn't move items into the pools of
    /// lower-level creatures.
    /// </summary>
    public static int EquipmentAcquisitionLevel(Item item) => originalEquipmentTiers.GetValueOrDefault(item.Id, item.MinimumLevel);
    /// <summary>
    /// For every item present right now, this records its original MinimumLevel as its acquisition
    /// tier and then lowers the equip level through RefreshNinthRestoredItem. It walks a ToArray
    /// copy so the dictionary can be written inside the loop.
    /// </summary>
    public static void ApplyNinthEquipmentPolicy()
    {
        foreach (KeyValuePair<string, Item> pair in Items.ToArray())
        {
            Item item = pair.Value;
            originalEquipmentTiers.TryAdd(item.Id, item.MinimumLevel);
            // Worked case: the falchion at level 5 is recorded as 5 and stored at 4. The arming
            // sword at level 3 is recorded but kept at 3, below the policy's range.
            Items[pair.Key] = RefreshNinthRestoredItem(item);
        }
    }
    /// <summary>
    /// This can also be called on an item that already exists, such as an instance carrying a
    /// DefinitionId. Lookups use DefinitionId when present, so copies follow the same rule as their
    /// base definition.
    /// </summary>
    public static Item RefreshNinthRestoredItem(Item item)
    {
        // Rarity is normalised first, so every return path below carries the corrected flag.
        item = RefreshOrdinaryRarity(item);
        string definition = item.DefinitionId ?? item.Id;
        // Lantern-slot items return from this branch and never reach the tier rule.
        if (item.Slot == "Lantern")
        {
            string acquisition = definition == "lantern" ? "Supply merchants and A Light Before the Stair quest. One oil charge burns for 10 minutes; refill manually from your pack."
                : definition is "warden-lantern" or "everwatch-lantern"
                ? $"Rare treasure from {(definition == "warden-lantern" ? "level 5+" : "level 12+")} named guardians and bosses. No level requirement to equip. One oil charge burns for {10 * item.FuelEfficiency:0} minutes."
                : item.Acquisition;
            // Lanterns of every kind can be equipped at level 1. Only the two rare lanterns get
            // their burn time rewritten here, as 10 minutes times FuelEfficiency. For the
            // everwatch lantern with an efficiency of 2, that gives "20 minutes".
            return item with { MinimumLevel = 1, Acquisition = acquisition };
        }
        // Exempt by definition id from the level rule below, and instance copies of them are
        // exempt too.
        if (definition is "nighttide-longsword" or "tideward-pendant") return item;
        // The level is lowered only when the item's level still equals its recorded tier and that
        // tier is between 4 and 17. That keeps a second call from lowering it again. Tiers of 10
        // and above drop by 2, lower ones by 1: a tier-12 ring becomes level 10, and a tier-5 one
        // becomes level 4.
        if (originalEquipmentTiers.TryGetValue(definition, out int tier) && tier >= 4 && tier < 18 && item.MinimumLevel == tier && item.Slot is "Main hand" or "Off hand" or "Necklace" or "Head" or "Legs" or "Feet" or "Ring" or "Chest" or "Hands" or "Bracers")
            return item with { MinimumLevel = tier - (tier >= 10 ? 2 : 1) };
        // Items whose slot is outside the list, or whose tier was never recorded, come back
        // unchanged apart from rarity.
        return item;
    }
    /// <summary>
    /// Hides, tanned leather, minor attribute rings and outfit tiers 1 and 2 are forced back to
    /// non-rare. The &amp;&amp; item.Rare only skips making a copy when the item is already
    /// non-rare. Tier 0 and tier 3 outfits are left as they are.
    /// </summary>
    public static Item RefreshOrdinaryRarity(Item item)
    {
        string definition = item.DefinitionId ?? item.Id;
        // For example, outfit-thornstalker-feet-2 and minor-ring-wisdom lose Rare, while
        // outfit-thornstalker-feet-3 keeps it.
        return definition is "hide" or "orc-hide" or "frost-hide" or "orc-leather" or "tanned-jerkin" or "tanned-legs"
                || definition.StartsWith("minor-ring-", StringComparison.Ordinal)
                || (definition.StartsWith("outfit-", StringComparison.Ordinal) && (definition.EndsWith("-1", StringComparison.Ordinal) || definition.EndsWith("-2", StringComparison.Ordinal))) && item.Rare
            ? item with { Rare = false } : item;
    }
    /// <summary>
    /// Writes through the indexer, so these ids replace any earlier item with the same id.
    /// </summary>
    private static void AddPaleItems()
    {
        // Appends to the existing curse ward text, so those two ids must already exist from
        // AddAdventureEquipment.
        foreach (string id in new[] { "ward-ring-curse", "ward-necklace-curse" })
            Items[id] = Items[id] with { Acquisition = Items[id].Acquisition + " Also sold by Mira and Thornwatch suppliers." };
        // Placed in the early check of ItemizationMerchantSells, so the Mira shop and Thornwatch
        // merchants sell it.
        Items["spellward-ring"] = new("spellward-ring", "Spellward ring", "Ring", 0, 600, false, "pale-spellward") { MinimumLevel = 5, SpellWardPercent = 5, Acquisition = "Sold by Mira in Asterfall and Thornwatch suppliers. General spell reduction 5%; shared maximum 20%." };
        Items["pale-dragon-scale"] = new("pale-dragon-scale", "Ice Dragon Scales", "Material", 0, 400, true, "pale-scales") { Rare = true, WeightOverride = .5, Acquisition = "Aevriss, the Buried Winter. Two scales per victory; used by Emberwatch's tanner or Wizard Eiris." };
        Items["pale-scale-armor"] = new("pale-scale-armor", "Ice Dragon Scale Armor", "Chest", 8, 6000, false, "pale-armor", [Profession.Knight, Profession.Cleric]) { Rare = true, MinimumLevel = 14, ResistElement = "ice", Resistance = 25, BonusAttribute = Attribute.Constitution, AttributeBonus = 2, Appearance = "sunwarden", Acquisition = "Emberwatch's tanner: two Ice Dragon Scales and 30 gold." };
        Items["pale-robe"] = new("pale-robe", "Robe of the Still Glacier", "Chest", 3, 5000, false, "pale-robe", [Profession.Wizard, Profession.Thaumaturge, Profession.Cleric]) { Rare = true, MinimumLevel = 14, ResistElement = "ice", Resistance = 25, SpellBonus = 3, Appearance = "starweave", Acquisition = "Wizard Eiris in Emberwatch enchants two Ice Dragon Scales after her survey quest." };
        Items["orb-icewall"] = new("orb-icewall", "Glacierwall Aether Orb", "Orb", 0, 1800, false, "pale-orb") { Rare = true, MinimumLevel = 8, Acquisition = "Mara's Pale Descent expedition quest. Reusable: raises a three-square ice wall for 12 seconds; 10-minute recovery." };
        Items["signature-rusk-gear"] = new("signature-rusk-gear", "Icecutters' Grips", "Hands", 3, 1600, false, "signature-rusk-gear", [Profession.Knight, Profession.Rogue, Profession.MartialArtist]) { Rare = true, MinimumLevel = 10, BonusAttribute = Attribute.Strength, AttributeBonus = 1, ResistElement = "ice", Resistance = 8, Appearance = "gloves", Acquisition = "Rusk's exclusive rare reward." };
        Items["signature-rusk-ring"] = new("signature-rusk-ring", "Foreman's Frost Signet", "Ring", 0, 1600, false, "signature-rusk-ring") { Rare = true, MinimumLevel = 10, BonusAttribute = Attribute.Constitution, AttributeBonus = 1, ResistElement = "ice", Resistance = 8, Acquisition = "Rusk's exclusive rare reward." };
        Items["signature-ilyra-gear"] = new("signature-ilyra-gear", "The Surveyor's Star", "Main hand", 12, 2100, false, "signature-ilyra-gear", [Profession.Wizard, Profession.Thaumaturge, Profession.Cleric]) { Rare = true, MinimumLevel = 13, Skill = "Blunt", SpellBonus = 4, ResistElement = "ice", Resistance = 8, Acquisition = "Ilyra's exclusive rare reward." };
        Items["signature-ilyra-ring"] = new("signature-ilyra-ring", "Lost Star Signet", "Ring", 0, 2100, false, "signature-ilyra-ring") { Rare = true, MinimumLevel = 13, SpellWardPercent = 5, BonusAttribute = Attribute.Wisdom, AttributeBonus = 1, Acquisition = "Ilyra's exclusive rare reward." };
        Items["signature-aevriss-gear"] = new("signature-aevriss-gear", "Winterfang", "Main hand", 19, 3800, false, "pale-winterfang", [Profession.Knight, Profession.Rogue]) { Rare = true, MinimumLevel = 15, Skill = "Sword", ResistElement = "ice", Resistance = 10, Acquisition = "Aevriss's exclusive rare reward." };
        // Copies the Ilyra ring, which therefore has to be written first. The copy keeps its
        // SpellWardPercent and Wisdom bonus while raising the bonus to 2.
        Items["signature-aevriss-ring"] = Items["signature-ilyra-ring"] with { Id = "signature-aevriss-ring", Name = "Heart of the Glacier", Icon = "pale-spellward", MinimumLevel = 15, AttributeBonus = 2, Price = 3800, Acquisition = "Aevriss's exclusive rare reward." };
    }
    /// <summary>
    /// The elements a protection ability guards against. wizard-fire-ward covers both fire and ice,
    /// and any other ability gets an empty array.
    /// </summary>
    public static string[] ProtectionElements(Ability a) => a.Id switch
    {
        "cleric-protection-fire" => ["fire"], "cleric-protection-ice" => ["ice"],
        "cleric-protection-poison" or "thaumaturge-protection-poison" => ["poison"],
        "cleric-protection-magic" => ["arcane"], "wizard-fire-ward" => ["fire", "ice"], _ => []
    };
    /// <summary>
    /// Cleric protections last 1800 and all others 900. VitalityDuration below gives Clerics 1800
    /// and others sixty turns.
    /// </summary>
    public static double ProtectionDuration(Ability a) => a.Class == Profession.Cleric ? 1800 : 900;
    public static double VitalityDuration(Ability a, double turn) => a.Class == Profession.Cleric ? 1800 : turn * 60;
    public static bool HelpfulAbility(Ability a) => a.Effect is Effect.Heal or Effect.Ward or Effect.Focus or Effect.FireWard or Effect.Vitality or Effect.Protection or Effect.Resurrect;
    /// <summary>
    /// Any Protection ability qualifies, but Ward and Vitality only for Clerics, so the Knight's
    /// Oath of Vitality is not open.
    /// </summary>
    public static bool OpenBlessing(Ability a) => a.Effect == Effect.Protection || a.Class == Profession.Cleric && a.Effect is Effect.Ward or Effect.Vitality;
    /// <summary>
    /// Seven abilities appended after sorting in BuildAbilities, so they bypass the kit refinement
    /// and sit at the end of Abilities.
    /// </summary>
    private static IEnumerable<Ability> ProtectiveAbilities()
    {
        yield return new("cleric-resurrect", "Resurrect", Profession.Cleric, 11, Effect.Resurrect, 0, 45, 4, true, "mend", "Call a fallen adventurer back to life before their soul departs. They keep their belongings and experience, returning with a tenth of their health and no mana or endurance.");
        yield return new("cleric-protection-fire", "Protection from Fire", Profession.Cleric, 6, Effect.Protection, 30, 14, 0, true, "buff-fire", "A blessing against flame. Grants yourself or another adventurer 30% fire protection for thirty minutes. Replaces lesser fire wards.");
        yield return new("cleric-protection-ice", "Protection from Ice", Profession.Cleric, 8, Effect.Protection, 30, 14, 0, true, "ice", "A blessing against bitter cold. Grants yourself or another adventurer 30% ice protection for thirty minutes. Replaces lesser ice wards.");
        yield return new("cleric-protection-poison", "Protection from Poison", Profession.Cleric, 9, Effect.Protection, 30, 14, 0, true, "poison", "A blessing against venom. Grants yourself or another adventurer 30% poison protection for thirty minutes. Replaces lesser poison wards.");
        yield return new("cleric-protection-magic", "Protection from Magic", Profession.Cleric, 12, Effect.Protection, 30, 18, 0, true, "aegis", "A sacred veil against arcane magic. Grants yourself or another adventurer 30% arcane protection for thirty minutes. Elemental dangers require their own blessings.");
        yield return new("cleric-vitality", "Blessing of Vitality", Profession.Cleric, 8, Effect.Vitality, 20, 18, 0, true, "mend", "Strengthen yourself or another adventurer for thirty minutes, gaining 20 health plus twice the caster's level. Repeated blessings do not add together.");
        yield return new("thaumaturge-protection-poison", "Venom Veil", Profession.Thaumaturge, 8, Effect.Protection, 25, 14, 0, true, "poison", "A pale veil grants 25% poison protection for fifteen minutes. A Cleric's greater blessing takes precedence.");
    }
    /// <summary>
    /// Both items use Items.Add and run before the ninth-level pass, so their level of 5 becomes 4.
    /// </summary>
    private static void AddReedwatchItems() { Items.Add("marshwarden-buckler", new Item("marshwarden-buckler", "Marshwarden's buckler", "Off hand", 2, 560, false, "world-reedwatch-buckler", [Profession.Knight, Profession.Cleric, Profession.Rogue]) { MinimumLevel = 5, Rare = true, IsShield = true, Appearance = "oak-buckler", WeightOverride = 2.5, ResistElement = "poison", Resistance = 6, Acquisition = "Brakka Reedknife in Reedwatch Hideout. Each defeat awards one of his two keepsakes, equally likely. He returns 24 hours after death." }); Items.Add("reedwoven-mantle", new Item("reedwoven-mantle", "Reedwoven mantle", "Chest", 2, 540, false, "world-reedwatch-mantle") { MinimumLevel = 5, Rare = true, Appearance = "leather", WeightOverride = 2, ResistElement = "poison", Resistance = 8, BonusAttribute = Attribute.Wisdom, AttributeBonus = 1, Acquisition = "Brakka Reedknife in Reedwatch Hideout. Each defeat awards one of his two keepsakes, equally likely. He returns 24 hours after death." }); }
    /// <summary>
    /// Builds novice- followed by the class's Art value; RegisterStartingAppearance registers an
    /// item under exactly this id.
    /// </summary>
    public static string StarterChest(Profession profession) => "novice-" + Class(profession).Art;
    /// <summary>
    /// The names are indexed by the Profession value, so the array follows the enum order.
    /// </summary>
    private static void RegisterStartingAppearance()
    {
        string[] names = ["Recruit's quilted gambeson", "Novice sunwoven vest", "Apprentice constellation robe", "Initiate's veilwrap", "Wayfarer's scouting vest", "Disciple's woven tunic"];
        foreach (Profession profession in Enum.GetValues<Profession>())
        {
            // Only Wizard and Thaumaturge count here, unlike IsCaster. They get power 0, price 20
            // and weight 3, while Clerics get 1, 30 and 4 like the other classes.
            bool caster = profession is Profession.Wizard or Profession.Thaumaturge;
            string id = StarterChest(profession);
            Items.Add(id, new Item(id, names[(int)profession], "Chest", caster ? 0 : 1, caster ? 20 : 30, false, id) { Appearance = id, Acquisition = "Starting garment for " + Class(profession).Name + ". Removable and tradable; it has no hidden class bonus.", WeightOverride = caster ? 3 : 4 });
        }
    }
    /// <summary>
    /// Three items added through Items.Add before the ninth-level pass, so the finished necklace's
    /// level 6 becomes 5.
    /// </summary>
    private static void AddStillwaterItems() { Items.Add("adamantium", new Item("adamantium", "Adamantium", "Material", 0, 60, true, "adamantium") { Rare = true, WeightOverride = .5, Acquisition = "Carried by the rare Ossuary Warden in the Mourning Vein, a natural cave in western Greywind March. The warden returns thirty minutes after death." }); Items.Add("adamantium-yttril-necklace-unenchanted", new Item("adamantium-yttril-necklace-unenchanted", "Unenchanted Adamantium Yttril Necklace", "Quest", 0, 0, false, "adamantium-yttril-necklace-unenchanted") { Rare = true, WeightOverride = .15, Acquisition = "Dain's commission in Thornwatch: one Adamantium, one Yttril and three Black ore after Miren's referral. Bring the finished necklace back to Miren; it has no mana-recovery effect until enchanted." }); Items.Add("adamantium-yttril-necklace", new Item("adamantium-yttril-necklace", "Adamantium Yttril Necklace", "Necklace", 0, 1800, false, "adamantium-yttril-necklace") { Rare = true, WeightOverride = .15, MinimumLevel = 6, ManaRegeneration = 1, Acquisition = "Complete Miren's four-part commission. Dain forges the necklace in Thornwatch; Selene enchants it in Lanternwake for 5 gold. Wear it for +1 mana per ordinary two-second recovery tick, stacking with Meditation." }); }
    /// <summary>
    /// Six relic keys have fixed text; any other key, such as a forged weapon id, falls back to
    /// IgnarethEffectDescription.
    /// </summary>
    public static string RelicDescription(string effect) => effect switch
    { "oathguard" => "Last Oath: at or below half health, reduce one incoming hit by 14; 20-second recovery.", "dawnmercy" => "Afterglow: healing magic grants an 8-second ward absorbing 5 damage per hit; 16-second recovery.", "starmemory" => "Spell Memory: every third damaging magic release restores 8 mana; never exceeds maximum mana.", "freecovenant" => "Willing Covenant: summoned companions gain 45 health and 4 attack power.", "nightvenom" => "Nightglass: a successful basic hit applies three turns of 6 poison damage; 12-second recovery.", "stillstorm" => "Stillstorm: every third successful basic hit restores 12 endurance and 6 health.", _ => IgnarethEffectDescription(effect) };
    /// <summary>
    /// Each relic goes through Items.Add before the ninth-level pass. Level 16 relics become 14 and
    /// level 17 ones 15, while the level 19 and 20 rings keep their levels, because only tiers
    /// below 18 are lowered.
    /// </summary>
    private static void AddStoryRelics()
    {
        void Story(Item item) => Items.Add(item.Id, item);
        Story(new Item("crownward-signet", "Crownward Signet", "Ring", 0, 1200, false, "buff-strength") { BonusAttribute = Attribute.Constitution, AttributeBonus = 2, ResistElement = "fire", Resistance = 8, MinimumLevel = 9, Rare = true, Acquisition = "Quest: The Crown's Trust III: The Unbroken Oath. Awarded by King Aurelian." });
        Story(new Item("meadow-charm", "Mae's Meadow Charm", "Necklace", 0, 60, false, "necklace") { BonusAttribute = Attribute.Constitution, AttributeBonus = 1, Rare = true, Acquisition = "Quest: Room for the Bees." });
        Story(new Item("courier-boots", "Boots of the Homeward Road", "Feet", 2, 500, false, "boots") { BonusAttribute = Attribute.Dexterity, AttributeBonus = 1, MinimumLevel = 3, Rare = true, Acquisition = "Quest: The Road Remembers." });
        Story(new Item("tidewatch-ring", "Tidewatch Rescue Ring", "Ring", 0, 850, false, "buff-breath") { Breath = true, MinimumLevel = 5, Rare = true, Acquisition = "Quest: Those the Tide Kept. Protects against drowning, not exhaustion." });
        Story(new Item("sluice-bracers", "Pumpkeeper's Bracers", "Bracers", 1, 350, false, "gloves") { ResistElement = "poison", Resistance = 8, MinimumLevel = 3, Rare = true, Acquisition = "Quest: The Water Remembers." });
        Story(new Item("unbroken-medallion", "Medallion of the Unbowed", "Ring", 1, 800, false, "buff-strength") { BonusAttribute = Attribute.Constitution, AttributeBonus = 1, MinimumLevel = 5, Rare = true, Acquisition = "Quest: No Crown in Chains." });
        Story(new Item("brine-mirror", "Sanctuary Brine Mirror", "Off hand", 2, 1600, false, "focus") { SpellBonus = 3, ResistElement = "ice", Resistance = 10, MinimumLevel = 7, Rare = true, Acquisition = "Quest: Three Faces of the Sea." });
        Story(new Item("root-listener-hood", "Hood of the First Song", "Head", 2, 2400, false, "hood") { BonusAttribute = Attribute.Wisdom, AttributeBonus = 2, ResistElement = "poison", Resistance = 10, MinimumLevel = 10, Rare = true, Acquisition = "Quest: The Song Under the Roots." });
        Story(new Item("waykeeper-mantle", "Mantle of the Last Warm Road", "Chest", 3, 1200, false, "frost-pelt") { ResistElement = "ice", Resistance = 18, MinimumLevel = 5, Rare = true, Acquisition = "Quest: The Last Warm Road." });
        Story(new Item("emberwatch-signet", "Emberwatch Letterkeeper's Signet", "Ring", 1, 2500, false, "buff-ice") { ResistElement = "ice", Resistance = 15, MinimumLevel = 10, Rare = true, Acquisition = "Quest: Letters Never Sent." });
        Story(new Item("stormwitness-ring", "Stormwitness Ring", "Ring", 1, 6000, false, "buff-storm") { BonusAttribute = Attribute.Constitution, AttributeBonus = 2, ResistElement = "ice", Resistance = 15, MinimumLevel = 14, Rare = true, Acquisition = "Quest: A Name Above the Storm." });
        Story(new Item("bellkeepers-chain", "Chain of the Remembered", "Ring", 1, 3000, false, "ring") { BonusAttribute = Attribute.Wisdom, AttributeBonus = 1, ResistElement = "poison", Resistance = 12, MinimumLevel = 11, Rare = true, Acquisition = "Quest: A Bell for Every Name." });
        Story(new Item("wickkeeper-gloves", "Wickkeeper's Gloves", "Hands", 2, 1400, false, "gloves") { FireResistance = 10, MinimumLevel = 8, Rare = true, Acquisition = "Quest: The Ones Who Light the Way." });
        Story(new Item("nocturne-compass", "Compass of the Unwritten Dawn", "Off hand", 3, 6000, false, "focus") { BonusAttribute = Attribute.Wisdom, AttributeBonus = 2, SpellBonus = 4, ResistElement = "shadow", Resistance = 10, MinimumLevel = 16, Rare = true, Acquisition = "Quest: Where the Stars Go. Offers early shadow protection but does not increase Nocturne's light radius." });
        Story(new Item("dawn-returned", "Ring of the Returned Dawn", "Ring", 2, 15000, false, "buff-fire") { BonusAttribute = Attribute.Constitution, AttributeBonus = 2, ResistElement = "shadow", Resistance = 20, MinimumLevel = 19, Rare = true, Acquisition = "Quest: The Dawn We Owe." });
        Story(new Item("eclipse-heart", "Heart of the Last Eclipse", "Ring", 1, 18000, false, "buff-storm") { BonusAttribute = Attribute.Intelligence, AttributeBonus = 2, SpellBonus = 3, ResistElement = "shadow", Resistance = 15, MinimumLevel = 20, Rare = true, Acquisition = "Guaranteed drop: Avaroth, King of the Last Eclipse." });
        Story(new Item("oathkeeper-aegis", "Oathkeeper's Aegis", "Off hand", 5, 14000, false, "oathkeeper-aegis", [Profession.Knight]) { BonusAttribute = Attribute.Strength, AttributeBonus = 2, IsShield = true, MinimumLevel = 16, Rare = true, Appearance = "bulwark-shield", RelicEffect = "oathguard", Acquisition = "Knight-only quest: The Shield That Stayed." });
        Story(new Item("dawns-morrow", "Dawn's Morrow", "Main hand", 21, 14000, false, "dawns-morrow", [Profession.Cleric]) { BonusAttribute = Attribute.Wisdom, AttributeBonus = 2, SpellBonus = 4, Skill = "Blunt", MinimumLevel = 16, Rare = true, Appearance = "returning-hammer", RelicEffect = "dawnmercy", Acquisition = "Cleric-only quest: Mercy After the Bells." });
        Story(new Item("star-memory", "Memory of the Unwritten Star", "Main hand", 15, 16000, false, "star-memory", [Profession.Wizard]) { BonusAttribute = Attribute.Intelligence, AttributeBonus = 2, SpellBonus = 8, Skill = "Blunt", MinimumLevel = 17, Rare = true, Appearance = "staff", RelicEffect = "starmemory", Acquisition = "Wizard-only quest: The Star That Remembered." });
        Story(new Item("veil-covenant", "Focus of the Willing Covenant", "Off hand", 3, 16000, false, "veil-covenant", [Profession.Thaumaturge]) { BonusAttribute = Attribute.Wisdom, AttributeBonus = 2, SpellBonus = 5, MinimumLevel = 17, Rare = true, Appearance = "focus", RelicEffect = "freecovenant", Acquisition = "Thaumaturge-only quest: A Covenant Without Chains." });
        Story(new Item("nightglass-fang", "Nightglass Fang", "Main hand", 21, 14000, false, "nightglass-fang", [Profession.Rogue]) { BonusAttribute = Attribute.Dexterity, AttributeBonus = 2, Skill = "Piercing", AttackRecovery = .85, MinimumLevel = 16, Rare = true, Appearance = "moon-dagger", RelicEffect = "nightvenom", Acquisition = "Rogue-only quest: The Theft of a Shadow." });
        Story(new Item("stillstorm-wraps", "Wraps of the Stillstorm", "Main hand", 20, 16000, false, "stillstorm-wraps", [Profession.MartialArtist]) { BonusAttribute = Attribute.Dexterity, AttributeBonus = 2, Skill = "Unarmed", AttackRecovery = .9, MinimumLevel = 17, Rare = true, Appearance = "wraps", RelicEffect = "stillstorm", Acquisition = "Martial Artist-only quest: The Stillness Inside Thunder." });
    }
    /// <summary>
    /// The longsword and the pendant are exempt from the ninth-level lowering by id, so they keep
    /// levels 7 and 8.
    /// </summary>
    private static void AddUpdateNineItems()
    {
        Items.Add("black-ore", new Item("black-ore", "Black ore", "Material", 0, 12, true, "black-ore") { WeightOverride = .5, Acquisition = "Briarclan miners in Blackvein Mine and the Yttril Workings (25% per kill). Torren needs one for his sword." });
        Items.Add("yttril", new Item("yttril", "Yttril", "Material", 0, 40, true, "yttril") { WeightOverride = .5, Rare = true, Acquisition = "Rare blue-sparking ore carried by orcs and goblins in Blackvein Mine (6%) and the deeper Yttril Workings (10%). Torren needs one." });
        Items.Add("nighttide-longsword", new Item("nighttide-longsword", "Nighttide longsword", "Main hand", 17, 1400, false, "nighttide-longsword", [Profession.Knight, Profession.Rogue]) { MinimumLevel = 7, Rare = true, Skill = "One-hand slash", Appearance = "sword", BonusAttribute = Attribute.Strength, AttributeBonus = 1, Acquisition = "Quest reward: The Fire in Black Stone. Torren's one-handed black blade carries Yttril's living blue glow." });
        Items.Add("tideward-pendant", new Item("tideward-pendant", "Tideward pendant", "Necklace", 0, 700, false, "necklace") { MinimumLevel = 8, Rare = true, ResistElement = "ice", Resistance = 8, BonusAttribute = Attribute.Constitution, AttributeBonus = 1, Acquisition = "Quest reward: A Watch Without Dawn. Silence Ser Caldris in the swimming-only Tidebound Keep." });
    }
    /// <summary>
    /// Description text for utility orbs; an unknown id yields an empty string.
    /// </summary>
    public static string UtilityOrbDescription(string id) => id switch
    {
        "orb-icewall" => "Raise a three-square ice wall across your aim for 12 seconds. Blocks movement and sight, including for companions. Warm, then choose open ground within four squares. Reusable; 10-minute cooldown.",
        "orb-dawns-reprieve" => "Call a lingering soul back with a tenth of their health and no mana or endurance. Their belongings remain, but death still claims its usual experience. Warm before release. Consumed on a successful resurrection.",
        "orb-echo" => "Sense nearby creatures within twelve squares for 30 seconds on the small map. Does not reveal terrain or allow attacks through walls. 15-minute cooldown.",
        "orb-stillwater" => "Cleanse the bearer's poison. 10-minute cooldown; unused if not poisoned.",
        "orb-black-lotus" => "Restore up to 60 mana to yourself. Wizards, Thaumaturges and Clerics only. Warm before release. 10-minute cooldown; unused when your mana is full.",
        "orb-asterfall" => "Warm, then stand still outside combat for four seconds to return to Asterfall. Movement, damage or combat interrupts. One-hour cooldown begins on arrival.",
        _ => ""
    };
    /// <summary>
    /// Five gems written through the indexer after every other step, so they keep their gem- art
    /// keys and have no recorded tier.
    /// </summary>
    private static void AddNewGems()
    {
        foreach ((string id, string name, int price) in new[] { ("smoky-quartz", "Smoky quartz", 150), ("royal-amethyst", "Royal amethyst", 600), ("star-sapphire", "Star Sapphire", 2000), ("verdant-emerald", "Verdant emerald", 8000), ("blue-diamond", "Blue Diamond", 20000) })
            Items[id] = new(id, name, "Gem", 0, price, true, "gem-" + id);
    }
    /// <summary>
    /// Add makes everything it adds a rare adventure drop, replacing the given Rare and
    /// Acquisition. Dictionary.Add throws on a duplicate id.
    /// </summary>
    static void Add(Item i) { Items.Add(i.Id, i with { Rare = true, Acquisition = "Adventure loot: uncommon on creatures near this item's level; more frequent on named dungeon enemies. Never sold by general merchants." }); }
    /// <summary>
    /// Unlike Add, this keeps the item's own Rare and Acquisition; like it, this throws on a
    /// duplicate id.
    /// </summary>
    static void Register(Item item) => Items.Add(item.Id, item);
    /// <summary>
    /// Define overwrites an existing id instead of throwing. Returning items and orbs are always
    /// rare.
    /// </summary>
    static void Define(string id, string name, string slot, int power, long price, bool stack, Profession[]? classes, string description, string skill = "", int level = 1, bool returns = false) => Items[id] = new(id, name, slot, power, price, stack, id, classes)
    {
        Skill = skill, MinimumLevel = level, Range = slot == "Ranged" ? 4 : 1, Returning = returns,
        Acquisition = description, WeightOverride = slot == "Ammo" ? .01 : 1, Rare = returns || slot == "Orb"
    };
    /// <summary>
    /// Builds ten abilities per class from table rows, derives levels 11 to 21 from them, adds the
    /// special spells, then refines the kits and appends the protective abilities.
    /// </summary>
    private static Ability[] BuildAbilities()
    {
        // Grows in class order; RefineClassKits sorts the result.
        var list = new List<Ability>();
        void Row(Profession p, string[] names, Effect[] effects, string[] icons, bool caster)
        {
            // Each class row expects exactly 10 names, effects and icons. A shorter array throws
            // IndexOutOfRangeException.
            for (int i = 0; i < 10; i++)
            {
                Effect effect = effects[i];
                // Knights become magic users from their fifth ability on. Casters are always
                // magic.
                bool magic = caster || (p == Profession.Knight && i >= 4);
                // Damaging effects start at 13 and gain 4 per step, heals start at 24 and gain 4,
                // and wards gain 1 every two steps. Cost is 8 + 2i, so the tenth ability costs 26.
                int power = effect is Effect.Strike or Effect.Drain or Effect.Burst ? 13 + i * 4 : effect == Effect.Ward ? 3 + i / 2 : effect == Effect.Heal ? 24 + i * 4 : 3 + i;
                // Range is 0 for self-targeted effects, 4 for magic and for the Rogue's stun and
                // poison, and 1 otherwise. The Knight's Pommel Shock (i = 2, not yet magic) gets
                // 1, and Judgment (i = 7, magic) gets 4.
                int range = effect is Effect.Heal or Effect.Ward or Effect.Escape or Effect.Focus ? 0 : magic || p == Profession.Rogue && effects[i] is Effect.Stun or Effect.Poison ? 4 : 1;
                string desc = effect switch { Effect.Strike => "Deal direct damage.", Effect.Heal => "Restore your vitality.", Effect.Ward => p == Profession.Thaumaturge ? "Reduce incoming damage for 30 seconds." : "Reduce incoming damage for 6 turns.", Effect.Stun => "Damage and interrupt the target for 2 turns.", Effect.Poison => "Damage over 4 turns.", Effect.Drain => "Damage target and restore 20% of the damage as health.", Effect.Burst => "Damage enemies within 1 tile of target.", Effect.Escape => "Evade attacks for 2 turns.", _ => "Increase weapon and spell damage for 6 turns." };
                // Ids are the lower-cased enum name plus a 1-based index, such as martialartist-3,
                // with no hyphen inside the class part.
                list.Add(new($"{p.ToString().ToLowerInvariant()}-{i + 1}", names[i], p, i + 1, effect, power, 8 + i * 2, range, magic, icons[i], desc));
            }
        }
        // Each row passes ten names, effects and icons, and the last argument marks the whole
        // class as casters.
        Row(Profession.Knight, ["Resolute Strike", "Shield Brace", "Pommel Shock", "Sweeping Steel", "Dawn Renewal", "Oath of Iron", "Sunlance", "Judgment", "Aegis of Valor", "Crownfire"], [Effect.Strike, Effect.Ward, Effect.Stun, Effect.Burst, Effect.Heal, Effect.Focus, Effect.Strike, Effect.Stun, Effect.Ward, Effect.Burst], ["swordskill", "aegis", "stun", "swordskill", "mend", "focusspell", "bolt", "stun", "aegis", "fire"], false);
        Row(Profession.Cleric, ["Dawn Ray", "Mending Light", "Sanctuary", "Rebuke", "Renewal", "Radiant Ring", "Mercy Ward", "Searing Prayer", "Greater Mend", "Daybreak"], [Effect.Strike, Effect.Heal, Effect.Ward, Effect.Stun, Effect.Heal, Effect.Burst, Effect.Ward, Effect.Strike, Effect.Heal, Effect.Burst], ["holy", "mend", "aegis", "holy", "mend", "holy", "aegis", "holy", "mend", "holy"], true);
        Row(Profession.Wizard, ["Magic Missile", "Arc Bolt", "Frost Bind", "Aegis", "Ember Lance", "Arcane Focus", "Ice Nova", "Chain Spark", "Starfire", "Veilstorm"], [Effect.Strike, Effect.Strike, Effect.Stun, Effect.Ward, Effect.Strike, Effect.Focus, Effect.Burst, Effect.Burst, Effect.Strike, Effect.Burst], ["missile", "bolt", "ice", "aegis", "fire", "focusspell", "ice", "bolt", "fire", "missile"], true);
        Row(Profession.Thaumaturge, ["Soul Thread", "Wither", "Veil Ward", "Mind Lock", "Siphon", "Spirit Focus", "Night Bloom", "Soul Shackle", "Deep Renewal", "Rift Devourer"], [Effect.Drain, Effect.Poison, Effect.Ward, Effect.Stun, Effect.Drain, Effect.Focus, Effect.Burst, Effect.Stun, Effect.Heal, Effect.Drain], ["drain", "poison", "veil-ward", "stun", "drain", "focusspell", "drain", "stun", "mend", "drain"], true);
        Row(Profession.Rogue, ["Quick Cut", "Venom Dart", "Evasive Step", "Ambush", "Crippling Shot", "Keen Eye", "Blade Fan", "Deep Venom", "Shadow Guard", "Assassinate"], [Effect.Strike, Effect.Poison, Effect.Escape, Effect.Strike, Effect.Stun, Effect.Focus, Effect.Burst, Effect.Poison, Effect.Ward, Effect.Strike], ["swordskill", "poison", "evade", "swordskill", "arrow", "focusspell", "swordskill", "poison", "evade", "swordskill"], false);
        Row(Profession.MartialArtist, ["Open Palm", "Stone Stance", "Sweeping Kick", "Inner Breath", "Twin Fists", "Flowing Step", "Iron Focus", "Thunder Palm", "Diamond Body", "Dragon Form"], [Effect.Strike, Effect.Ward, Effect.Stun, Effect.Heal, Effect.Strike, Effect.Escape, Effect.Focus, Effect.Burst, Effect.Ward, Effect.Burst], ["fistskill", "aegis", "stun", "mend", "fistskill", "evade", "focusspell", "fistskill", "aegis", "fire"], false);
        foreach (Profession p in Enum.GetValues<Profession>())
        {
            // Snapshotted before the loop adds anything, so it holds exactly the class's ten base
            // abilities.
            var tier = list.Where(a => a.Class == p).ToArray();
            // Levels 11 through 21 reuse the class's first-tier abilities in a cycle. Wards add
            // ceil(levelGap / 3), and everything else adds 4 per level. For example, knight-12 is
            // based on Shield Brace at level 2 with power 3, which gives 3 + 4 = 7.
            for (int level = 11; level <= 21; level++)
            {
                // Level 11 and level 21 both reuse the first ability, and level 21 gets the
                // Ascendant prefix. Cost grows by the level gap: wizard-11, from Magic Missile at
                // cost 8 and power 13, starts at cost 18 and power 53 before refinement.
                var basis = tier[(level - 11) % tier.Length];
                list.Add(basis with
                {
                    Id = $"{p.ToString().ToLowerInvariant()}-{level}", Name = (level == 21 ? "Ascendant " : "Greater ") + basis.Name,
                    Level = level, Power = basis.Effect == Effect.Ward ? basis.Power + (int)Math.Ceiling((level - basis.Level) / 3.0) : basis.Power + (level - basis.Level) * 4,
                    Cost = basis.Cost + (level - basis.Level), Description = basis.Description + " Advanced discipline."
                });
            }
        }
        // Hand-set spells with fixed numbers. They still pass through RefineClassKits, so their
        // costs change there too: Rime Spear's 48 becomes round(31.2) = 31 and then, as a caster
        // Strike, 6 + 15 / 2 = 13.
        list.AddRange([
            new("wizard-rime-spear", "Rime Spear", Profession.Wizard, 16, Effect.Strike, 88, 48, 4, true, "rime-spear", "A piercing lance of cold strikes one enemy."),
            new("thaumaturge-glass-prison", "Glass Prison", Profession.Thaumaturge, 17, Effect.Stun, 112, 52, 4, true, "glass-prison", "Crystal shards damage and stun one enemy for two turns."),
            new("wizard-fireball", "Fireball", Profession.Wizard, 5, Effect.FireField, 42, 24, 4, true, "fireball", "Ignites 3x3 tiles for 3 pulses. Friendly fire!"),
            new("wizard-ice-storm", "Ice Storm", Profession.Wizard, 9, Effect.IceStorm, 60, 32, 4, true, "ice-storm", "Ice batters a 3-by-3 area for three pulses. The first impact roots damaged enemies for two seconds; later pulses do not renew the frost."),
            new("wizard-comet", "Ice Comet", Profession.Wizard, 18, Effect.Comet, 100, 65, 4, true, "comet", "Devastating 3x3 impact; harms allies."),
            new("wizard-fire-ward", "Ember Mantle", Profession.Wizard, 4, Effect.FireWard, 40, 16, 0, true, "buff-fire", "40% fire resistance for 12 turns."),
            new("thaumaturge-wolf", "Call Veil Wolf", Profession.Thaumaturge, 3, Effect.Summon, 12, 20, 0, true, "pet", "Summons a guardian wolf for 45 turns. One pet at a time."),
            new("thaumaturge-sentinel", "Call Rift Sentinel", Profession.Thaumaturge, 12, Effect.Summon, 28, 38, 0, true, "pet", "A stronger summoned guardian for 45 turns."),
            new("thaumaturge-tempest", "Withering Hex", Profession.Thaumaturge, 14, Effect.WitheringField, 66, 42, 4, true, "hex-field", "A withering seal spreads across nearby ground. Three pulses of death magic weaken enemy attacks by 10% for eight seconds. Repeated hexes do not stack."),
            new("wizard-lightning-storm", "Lightning Storm", Profession.Wizard, 14, Effect.LightningStorm, 90, 42, 4, true, "storm", "Three thunderclaps each strike four unpredictable squares within a 3-by-3 area. Each bolt hits half again as hard as an ordinary area pulse. Empty ground offers no reward."),
            new Ability("thaumaturge-poison-cloud", "Poison Cloud", Profession.Thaumaturge, 15, Effect.PoisonCloud, 105, 46, 4, true, "area-poison-cloud", "A bank of venomous mist poisons enemies across seven squares and drifts away from you. Lasts eight turns; advances every second turn. Your own cloud can harm you."),
            new Ability("wizard-whirlwind", "Whirlwind", Profession.Wizard, 16, Effect.Whirlwind, 115, 48, 4, true, "area-whirlwind", "Seven whirling funnels scour enemies as they sweep away from you. Lasts eight turns; advances every second turn. Your own winds can harm you.")
        ]);
        // wizard-fire-ward is rewritten after refinement, and the protective abilities are
        // concatenated without re-sorting.
        return [.. RefineClassKits(list).Select(a => a.Id == "wizard-fire-ward"
            ? a with { Name = "Frostfire Mantle", Effect = Effect.Protection, Power = 25, Cost = 14, Description = "A mantle of frost and flame grants 25% fire and ice protection for fifteen minutes. A Cleric's greater blessing takes precedence." }
            : a.Class == Profession.Cleric && a.Effect == Effect.Ward ? a with { Description = "A sacred ward softens incoming blows for thirty minutes. May bless yourself or another adventurer." }
            : a).Concat(ProtectiveAbilities())];
    }
    /// <summary>
    /// Worked cost trace for wizard-11: TechniqueKit turns 18 into round(11.7) = 12, then the
    /// caster-strike reset gives 6 + (11 - 1) / 2 = 11.
    /// </summary>
    private static Ability[] RefineClassKits(List<Ability> original)
    {
        // Legacy discovery abilities are recorded before any are retired, so the scroll items
        // built in the static constructor can still cover them.
        foreach (Ability ability in original.Where(a => Learning.LegacySource(a) == LearningSource.Discovery)) LegacyDiscoveryAbilities.Add(ability.Id, ability);
        // Fourteen technique ids are kept. All other Knight, Rogue and Martial Artist rows,
        // including their level 11 to 21 versions, are retired.
        HashSet<string> keep = ["knight-1", "knight-2", "knight-3", "knight-5", "knight-6", "knight-7", "rogue-1", "rogue-2", "rogue-3", "rogue-5", "martialartist-1", "martialartist-2", "martialartist-3", "martialartist-6"];
        foreach (Ability ability in original.Where(a => !IsCaster(a.Class) && !keep.Contains(a.Id))) RetiredAbilities.Add(ability.Id, ability);
        // Only caster abilities and the kept technique ids survive. Each then goes through
        // TechniqueKit, then the adventure refinement, then a cost reset for caster strikes and
        // drains, then new technique icons. Items is not yet built while this runs, and no step
        // here reads it.
        return original.Where(a => IsCaster(a.Class) || keep.Contains(a.Id)).Select(TechniqueKit).Select(RefineAdventureAbility)
            .Select(a => IsCaster(a.Class) && a.Effect is Effect.Strike or Effect.Drain ? a with { Cost = 6 + (a.Level - 1) / 2 } : a)
            .Select(a => a.Magic ? a : a with { Icon = a.Id switch { "martialartist-1" => "tech-0", "martialartist-2" => "tech-1", "martialartist-3" => "tech-2", "martialartist-6" => "tech-3", "rogue-1" => "tech-5", "rogue-2" => "tech-9", "rogue-3" => "tech-7", "rogue-5" => "tech-8", "knight-1" => "tech-10", "knight-2" => "tech-11", "knight-3" => "tech-10", _ => a.Icon } })
            .Concat(AetherTechniques())
            .OrderBy(a => a.Class).ThenBy(a => a.Level).ThenBy(a => a.Name).ToArray();
    }
    /// <summary>
    /// Caster abilities not listed keep 65% of their cost, at least 4. Math.Round rounds midpoints
    /// to even, so a Cleric cost of 10 becomes round(6.5) = 6. The listed Knight, Rogue and Martial
    /// Artist ids get new levels, so Pommel Shock moves from level 3 to 11.
    /// </summary>
    private static Ability TechniqueKit(Ability a) => a.Id switch
    {
        "knight-1" => a with { Cost = 10, Description = "A forceful melee strike. Damage improves with character level; spends endurance." },
        "knight-2" => a with { Level = 5, Cost = 16, Description = "Brace against incoming attacks for 6 turns. Spends endurance." },
        "knight-3" => a with { Level = 11, Cost = 22, Power = 24, Description = "A melee blow that interrupts and stuns for 2 turns. Spends endurance." },
        "knight-5" => a with { Name = "Dawn Renewal", Level = 3, Power = 18, Cost = 9, Description = "A modest self-heal. Requires warming and mana." },
        "knight-6" => a with { Name = "Oath of Vitality", Level = 8, Effect = Effect.Vitality, Power = 20, Cost = 12, Description = "Raise maximum health by 20 plus twice your level for 60 turns. Recasting refreshes the duration; it does not stack." },
        "knight-7" => a with { Name = "Turn Undead", Level = 14, Effect = Effect.TurnUndead, Power = 64, Cost = 18, Range = 4, Description = "Sacred light damages an undead target. Has no effect on living creatures or constructs." },
        "rogue-1" => a with { Cost = 10, Description = "A precise melee cut. Damage improves with character level; spends endurance." },
        "rogue-2" => a with { Level = 4, Power = 18, Cost = 18, Description = "A venom dart deals damage over 4 turns. Spends endurance." },
        "rogue-3" => a with { Level = 8, Cost = 20, Description = "Evade attacks for 2 turns. Spends endurance." },
        "rogue-5" => a with { Level = 14, Power = 28, Cost = 26, Description = "A crippling ranged attack interrupts and stuns for 2 turns. Spends endurance." },
        "martialartist-1" => a with { Cost = 10, Description = "A focused unarmed strike. Damage improves with character level; spends endurance." },
        "martialartist-2" => a with { Name = "Stone Breath", Level = 4, Cost = 16, Description = "A brief breathing technique reduces damage for 6 turns. Spends endurance." },
        "martialartist-3" => a with { Level = 9, Power = 25, Cost = 22, Description = "A close sweeping kick interrupts and stuns for 2 turns. Spends endurance." },
        "martialartist-6" => a with { Level = 15, Cost = 20, Description = "Evade attacks for 2 turns with controlled footwork. Spends endurance." },
        _ => IsCaster(a.Class) ? a with { Cost = Math.Max(4, (int)Math.Round(a.Cost * .65)) } : a
    };
    /// <summary>
    /// Every forged weapon is a rare level 17 item costing 12000 with +2 to the given attribute.
    /// Its acquisition text ends with the weapon's effect description.
    /// </summary>
    static void Weapon(string id, string name, Profession p, int power, string skill, double rec, Attribute a, string appearance, int spell = 0, bool twoHanded = false) => Register(new Item(id, name, "Main hand", power, 12000, false, id, [p])
    {
        MinimumLevel = 17, Skill = skill, AttackRecovery = rec, BonusAttribute = a, AttributeBonus = 2, Appearance = appearance,
        SpellBonus = spell, TwoHanded = twoHanded, Rare = true, RelicEffect = id, Acquisition = "Torvin's forge at Ignareth's outpost: one Ever-Molten Core, twelve Salamander Scales, ten Obsidian Shards and 45 gold. " + IgnarethEffectDescription(id)
    });
    /// <summary>
    /// Registers a stackable material whose art key is its id, with the given weight and rarity.
    /// </summary>
    static void Supply(string id, string name, double weight, long price, string source, bool rare = false) => Register(new Item(id, name, "Material", 0, price, true, id) { WeightOverride = weight, Rare = rare, Acquisition = source });
}
