/*
 * Holds the fixed stat table for Ignareth creatures, keyed by kind, and two consumers of it.
 * Resistance reads fire and ice values straight from a profile. It then applies rules by kind:
 * constructs are immune to poison and disease, the wraith partly resists poison, disease and
 * death, and constructs have slash and piercing resistance that drops once their health is low.
 * Create copies a profile into a new Creature and derives defense, radii, experience and coins
 * from the kind and level. Both index Profiles directly, so a kind missing from the table makes
 * the dictionary throw KeyNotFoundException.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>Stats and fire/cold resistances for an Ignareth Mountain creature.</summary>
public sealed record IgnarethCreatureProfile(
    string Name,
    int Level,
    int Health,
    int Damage,
    int Fire,
    int Cold,
    int Size = 1);

/// <summary>Static catalog of Ignareth encounter profiles and resistance rules.</summary>
public static class IgnarethEncounters
{
    /// <summary>Per-kind combat profiles for Ignareth creatures.</summary>
    public static readonly IReadOnlyDictionary<string, IgnarethCreatureProfile> Profiles =
        new Dictionary<string, IgnarethCreatureProfile>
        {
            ["ignareth-salamander"] = new("Ember salamander", 13, 430, 38, 85, -25),
            ["ignareth-slagling"] = new("Slagling", 13, 520, 36, 100, -25),
            ["ignareth-crawler"] = new("Ash crawler", 14, 300, 27, 35, 0),
            ["ignareth-magma-salamander"] = new("Magma salamander", 15, 650, 72, 90, -25),
            ["ignareth-brute"] = new("Lava rock brute", 16, 850, 48, 100, -25),
            ["ignareth-wraith"] = new("Ash wraith", 16, 560, 35, 0, 25),
            ["ignareth-bat"] = new("Cinder bat", 15, 230, 24, 75, -25),
            ["ignareth-elemental"] = new("Pyroclast elemental", 17, 720, 96, 100, -30),
            ["ignareth-stalker"] = new("Obsidian stalker", 18, 780, 50, 50, 0),
            ["ignareth-drakeling"] = new("Ignareth drakeling", 18, 950, 130, 90, -25),
            ["ignareth-elder"] = new("Elder drakeling", 19, 1200, 195, 90, -25),
            ["ignareth-sentinel"] = new("Caldera sentinel", 19, 1250, 58, 100, -20),
            ["kharzun"] = new("Kharzun, the Molten Colossus", 18, 3600, 62, 100, -25, 3),
            ["vharaxis"] = new("Vharaxis, the Everburning Wyrm", 20, 11000, 64, 90, -25, 3),
        };

    /// <summary>True when this creature is part of the Ignareth data-driven encounter set.</summary>
    public static bool IsMountain(Creature mob) => Profiles.ContainsKey(mob.Kind);

    /// <summary>Constructs are immune to conventional poison and disease.</summary>
    public static bool Construct(string kind)
        => kind is "ignareth-slagling" or "ignareth-brute" or "ignareth-sentinel" or "kharzun";

    /// <summary>Named world bosses.</summary>
    public static bool Major(string kind) => kind is "kharzun" or "vharaxis";

    /// <summary>Resistance percentage of a live creature against the given element.</summary>
    public static int Resistance(Creature mob, string element)
    {
        // Precondition: mob.Kind must be a Profiles key, which IsMountain checks.
        var profile = Profiles[mob.Kind];
        if (element == "fire") return profile.Fire;
        // "ice" maps to the profile's Cold value, so a negative Cold such as -25 means extra
        // damage from ice.
        if (element == "ice") return profile.Cold;
        // The `or` belongs to the pattern, so this reads as construct AND (poison or disease).
        if (Construct(mob.Kind) && element is "poison" or "disease") return 100;
        if (mob.Kind == "ignareth-wraith" && element is "poison" or "disease" or "death") return 25;
        // Every non-construct, the wraith included, gets 0 for any element not handled above.
        if (!Construct(mob.Kind)) return 0;

        // Kharzun loses armour at half health or less; other constructs at 40% or less. For a
        // sentinel with 1250 max, 500 health gives 2500 <= 2500, so it is low.
        bool lowArmour = mob.Kind == "kharzun"
            ? mob.Health * 2 <= mob.MaxHealth
            : mob.Health * 5 <= mob.MaxHealth * 2;
        // Blunt stays at -25 whatever the health. Low armour cuts slash from 30 to 5 and piercing
        // from 15 to 0.
        return element switch
        {
            "slash" => lowArmour ? 5 : 30,
            "blunt" => -25,
            "piercing" => lowArmour ? 0 : 15,
            _ => 0,
        };
    }

    /// <summary>Construct ready-to-use creature with regional metadata for the assigned id.</summary>
    public static Creature Create(string kind, int id, int depth, Tile at)
    {
        // Throws for an unknown kind, as in Resistance.
        var profile = Profiles[kind];
        // Health starts full. Defense uses integer division, so level 17 gives 9 + 8 = 17. Only
        // the two major kinds get a home radius of 12, and only kharzun (450) and vharaxis (2400)
        // carry coins.
        return new Creature
        {
            Id = id,
            Kind = kind,
            Name = profile.Name,
            Level = profile.Level,
            MaxHealth = profile.Health,
            Health = profile.Health,
            Damage = profile.Damage,
            Defense = 9 + profile.Level / 2,
            Position = at,
            Home = at,
            SpawnHome = at,
            SpawnRegion = depth,
            BodySize = profile.Size,
            NamedBoss = Major(kind),
            MidTierNamed = kind == "kharzun",
            Boss = false,
            AggroRadius = 4,
            HomeRadius = Major(kind) ? 12 : 8,
            PatrolRadius = 1,
            Clock = 2,
            Xp = ProgressionPacing.CreatureExperience(profile.Level, kind == "vharaxis", Major(kind), kind == "kharzun"),
            Coins = kind == "kharzun" ? 450 : kind == "vharaxis" ? 2400 : 0,
            BalanceRevision = 3,
            EconomyRevision = 1,
        };
    }
}
