/*
 * Holds one immutable item definition: positional values for identity, slot, power, price,
 * stackability, icon and an optional profession list, plus many init-only optional properties that
 * default to neutral values. Computed members derive class permission, gem status and carry weight
 * from those values, so they always reflect the record's current data.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Record equality compares Classes and LootRegions by array reference, so two items whose arrays
/// merely hold equal contents are not equal.
/// </summary>
public sealed record Item(
    string Id,
    string Name,
    string Slot,
    int Power,
    long Price,
    bool Stackable,
    string Icon,
    Profession[]? Classes = null)
{
    /// <summary>
    /// A null class list permits every profession, while an empty array permits none because
    /// Contains never matches.
    /// </summary>
    public bool Allowed(Profession profession) => Classes is null || Classes.Contains(profession);
    /// <summary>
    /// The slot comparison is exact and case-sensitive, like every slot match in Weight.
    /// </summary>
    public bool Gem => Slot == "Gem";
    public int ManaRegeneration { get; init; }
    /// <summary>Lamp-fuel multiplier while carried; below one means the same light lasts longer.</summary>
    public double FuelEfficiency { get; init; } = 1;
    public int BlockChance { get; init; }
    public string SpellAffinity { get; init; } = "";
    public int PotencyPercent { get; init; }
    public string RelicEffect { get; init; } = "";
    public string Skill { get; init; } = "";
    public int Range { get; init; } = 1;
    public bool Returning { get; init; }
    public bool TwoHanded { get; init; }
    public bool IsShield { get; init; }
    public int MinimumLevel { get; init; } = 1;
    public int FocusPercent { get; init; }
    public string Acquisition { get; init; } = "";
    public string Appearance { get; init; } = "";
    public string FocusSchool { get; init; } = "";
    public double? WeightOverride { get; init; }
    /// <summary>
    /// WeightOverride wins whenever it is set. Otherwise the slot decides: a "Main hand" item whose
    /// Id contains "staff" weighs 4 and other main-hand items weigh 5. Chest weighs 18 only for an
    /// Id of exactly "plate" or "mail". Any unlisted slot weighs 1.
    /// </summary>
    public double Weight => WeightOverride ?? (Slot switch
    {
        "Main hand" => Id.Contains("staff") ? 4 : 5,
        "Chest" => Id is "plate" or "mail" ? 18 : 4,
        "Legs" => 4,
        "Arms" => 2,
        "Bracers" => 1,
        "Bag" => 2,
        "Ring" or "Gem" => 0.05,
        "Consumable" => 0.25,
        "Scroll" => 0.1,
        _ => 1
    });
    /// <summary>Movement drag when this worn item carries an extra load unit.</summary>
    public double ContentWeightFactor { get; init; } = 1;
    public bool Breath { get; init; }
    public Attribute? BonusAttribute { get; init; }
    public int AttributeBonus { get; init; }
    public string ResistElement { get; init; } = "";
    public int Resistance { get; init; }
    public bool Rare { get; init; }
    public double AttackRecovery { get; init; } = 1;
    public int SpellBonus { get; init; }
    public int FireResistance { get; init; }
    public int BagSlots { get; init; }
    /// <summary>Identifies the single source definition shared by the world item and every bag copy.</summary>
    public string? DefinitionId { get; init; }
    public double? StoredLanternFuel { get; init; }
    public int LootMinimumLevel { get; init; }
    public int LootMaximumLevel { get; init; } = 99;
    public int[] LootRegions { get; init; } = [];
    public bool GuardianLootOnly { get; init; }
    public string ProjectileElement { get; init; } = "";
    public int SpellWardPercent { get; init; }
}
