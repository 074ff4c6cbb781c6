/*
 * Holds one creature's combat, movement and encounter state, and maps attributes and elements to
 * effect art keys. Several one-shot Refresh passes adjust stats, each guarded by its own revision
 * counter set to 1 at the end. Most of them rescale Health by the same ratio as MaxHealth, with a
 * ceiling, and clamp it to at least 1 for a living creature. RefreshNocturneProgression and
 * RefreshNocturneBalance also set RoostBalanceRevision, which stops RefreshRoostBalance from
 * raising their new health again by a fifth. Footprint, Occupies and DistanceTo all work on the
 * same Size-by-Size square anchored at Position.
 */
namespace ProjectLegacy.Simulation.Campaign;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record ClassDefinition(Profession Id, string Name, string Art, Attribute Primary, string Description, string Weapon, string Armor);

/// <summary>
/// Chooses effect art keys. Each lookup falls back to a generic key for any input it does not list,
/// so it never returns null.
/// </summary>
public static class BuffTypeArt
{
    /// <summary>
    /// A null attribute, or any value not listed, falls through to "effect-focus".
    /// </summary>
    public static string Attribute(Attribute? attribute) => attribute switch
    {
        Campaign.Attribute.Strength => "effect-strength",
        Campaign.Attribute.Dexterity => "effect-dexterity",
        Campaign.Attribute.Constitution => "effect-constitution",
        Campaign.Attribute.Intelligence => "effect-intelligence",
        Campaign.Attribute.Wisdom => "effect-wisdom",
        Campaign.Attribute.Charisma => "effect-charisma",
        _ => "effect-focus",
    };

    /// <summary>
    /// Matching ignores case through ToLowerInvariant. A null element stays null through ?. and
    /// gets "effect-magic". "storm" shares the lightning art.
    /// </summary>
    public static string Resistance(string? element) => element?.ToLowerInvariant() switch
    {
        "fire" => "effect-fire",
        "ice" => "effect-ice",
        "lightning" or "storm" => "effect-lightning",
        "poison" => "effect-poison",
        "death" => "effect-death",
        _ => "effect-magic",
    };
}

/// <summary>
/// Carries per-encounter fields for several bosses beside the general stats. The Refresh methods
/// change stats in place and can be called repeatedly, because each one sets its revision to 1.
/// </summary>
public sealed class Creature
{
    public string EncounterId { get; internal set; } = "";
    internal double RecoveryQuietSeconds;
    public string IgnarethAttack { get; internal set; } = "";
    public System.Collections.Generic.List<Tile> IgnarethMarkers { get; internal set; } = new();
    public string IgnarethBurnOwner { get; internal set; } = "";
    internal bool FrostmereWildernessAddition;

    public int NocturneProgressionRevision;
    public bool NocturneRoyalGuard;
    public int NocturneBalanceRevision;
    public int NocturneSequence;
    public int NocturnePhase;
    public bool NocturneSummoned;
    public string NocturneAttack;
    public System.Collections.Generic.List<Tile> NocturneMarkers;
    public double FrozenSeconds;
    public double OrbStunSeconds;
    public string? PetTauntOwner;
    public double PetTauntRemaining, PetTauntCooldown;
    public bool PetAttackPending;
    private System.Collections.Generic.List<RecoveryTrace>? recoveryTraces;
    /// <summary>
    /// The list is created on first read and the backing field stays null until then, so merely
    /// reading this property allocates.
    /// </summary>
    public System.Collections.Generic.List<RecoveryTrace> RecoveryTraces
        => recoveryTraces ??= new System.Collections.Generic.List<RecoveryTrace>();
    public string? PoisonOwner, DiseaseOwner;
    public double DiseaseRemaining, CurseRemaining;
    public int DiseaseDamage;
    internal double AggressionRemaining;
    internal int UnreachableTurns;
    internal bool Evading;
    public int Id { get; init; }
    public bool Undead => CreatureTraits.IsUndead(Kind);
    public bool Flying => CreatureTraits.IsFlying(Kind);
    /// <summary>Where a spawned creature comes from, e.g. "reed-camp-…" for a themed camp's mobs; empty otherwise.</summary>
    public string Origin { get; internal set; } = "";
    public Tile Home { get; internal set; }
    public Tile Position { get; internal set; }
    public Tile Telegraph { get; internal set; }
    public int Health { get; internal set; }
    public int MaxHealth { get; internal set; }
    public int Damage { get; internal set; }
    public int Xp { get; internal set; }
    public bool Caster { get; init; }
    public bool Ranged { get; init; }
    public bool Humanoid { get; init; }

    public bool Boss { get; init; }
    public Behavior State { get; internal set; }
    public double Clock { get; internal set; }
    public double PoisonRemaining { get; internal set; }
    public int PoisonDamage { get; internal set; }
    public long Coins { get; internal set; }
    public int LootedWeapon { get; internal set; }
    public bool NamedBoss { get; init; }
    public bool MidTierNamed { get; init; }
    public int BossChronicleRevision { get; internal set; }
    public System.DateTimeOffset BossRespawnAt { get; internal set; }
    public int CinderBreaths { get; internal set; }

    /// <summary>
    /// Returns true only for the listed region numbers. For example, 8 returns false.
    /// </summary>
    public static bool DungeonHome(int depth) => depth is 1 or 2 or 3 or 4 or 5 or 6 or 7 or 9 or 10 or 13 or 14 or 16 or 17 or 19 or 23 or 24 or 26 or 31 or 32 or 33 or 34;
    public int DungeonDurabilityRevision { get; internal set; }
    public void RefreshDungeonDurability()
    {
        // The revision is set even when the creature does not qualify, so an excluded creature is
        // never scaled by a later call either.
        if (DungeonDurabilityRevision >= 1) return;
        if (DungeonHome(SpawnRegion) && !Boss && !NamedBoss && !MidTierNamed && !ReedwatchKeeper && !IgnarethSummoned && !NocturneSummoned && BossChronicle.Tier(this) == EncounterTier.Ordinary)
        {
            // Flooring at 1 keeps the ratio below from dividing by zero when MaxHealth is 0.
            var before = System.Math.Max(1, MaxHealth);
            // Example: MaxHealth 40 becomes 46, because 40 × 1.15 = 46.
            var after = (int)System.Math.Round(before * 1.15, System.MidpointRounding.AwayFromZero);
            MaxHealth = after;
            // Example: 13 of 40 becomes ceil(13 × 46 / 40) = ceil(14.95) = 15. A dead creature
            // stays at 0, and a living one cannot drop to 0 here.
            Health = Health <= 0 ? 0 : System.Math.Clamp((int)System.Math.Ceiling(Health * (double)after / before), 1, after);
        }
        DungeonDurabilityRevision = 1;
    }
    // Malformed/legacy persistence may omit these references.
    internal void RestoreIgnarethDefaults()
    {
        IgnarethMarkers ??= new();
        IgnarethAttack ??= "";
        IgnarethBurnOwner ??= "";
        // Only a damage of exactly 200 is replaced. Any other value is left alone.
        if (Kind == "ignareth-elder" && Damage == 200) Damage = 195;
    }
    public Tile IgnarethFacing { get; internal set; }
    public int IgnarethPhase { get; internal set; }
    public int IgnarethSequence { get; internal set; }
    public bool IgnarethSummoned { get; internal set; }
    public bool IgnarethGmTouched { get; internal set; }
    public double IgnarethStaggerRecovery { get; internal set; }
    public System.DateTimeOffset IgnarethRespawnAt { get; internal set; }
    public double IgnarethBurnSeconds { get; internal set; }
    public int IgnarethBurnPower { get; internal set; }
    public int MinibossDurabilityRevision { get; internal set; }
    internal void RefreshNocturneProgression()
    {
        // Returns without touching the revision when the region or kind does not match. A creature
        // that later meets the conditions can still be refreshed.
        if (NocturneProgressionRevision >= 1 || SpawnRegion is not (18 or 19 or 33 or 34) || Kind is not ("shadehound" or "hollowknight" or "gloomweaver" or "duskmaw") || NocturneSummoned) return;
        // The guard admits only regions 18, 19, 33 and 34, so 19 is the only region that reaches
        // tier 3.
        var tier = SpawnRegion switch { 18 => 0, 33 => 1, 34 => 2, _ => 3 };
        var before = System.Math.Max(1, MaxHealth);
        // In tiers 0 and 1, the home column picks between two levels. For example, tier 0 with
        // Home.X 60 gives level 17.
        Level = tier switch
        {
            0 => Home.X < 55 ? 16 : 17,
            1 => Home.X < 43 ? 18 : 19,
            2 => 20,
            _ => 21,
        };
        var boss = Kind switch { "hollowknight" => 100, "duskmaw" => 65, "shadehound" => 30, _ => 0 };
        // Example: a tier 1 hollowknight gets 610 + 100 = 710 health, and a gloomweaver adds
        // nothing.
        var health = tier switch { 0 => 470, 1 => 610, 2 => 790, _ => 930 } + boss;
        Damage = (tier switch { 0 => 35, 1 => 43, 2 => 54, _ => 64 }) + (Kind == "duskmaw" ? 4 : 0);
        Defense = 17 + tier;
        // Royal guards in tiers 2 and 3 ignore the kind bonuses, because health, damage and
        // defense are all replaced.
        if (NocturneRoyalGuard && tier >= 2)
        {
            health = tier == 2 ? 1250 : 1500;
            Damage = tier == 2 ? 67 : 76;
            Defense = 21;
        }
        MaxHealth = health;
        Health = Health <= 0 ? 0 : System.Math.Clamp((int)System.Math.Ceiling(Health * (double)health / before), 1, health);
        AggroRadius = 3;
        HomeRadius = 7;
        // XP is recomputed because the level was just replaced.
        Xp = ProgressionPacing.CreatureExperience(Level, Boss, NamedBoss, MidTierNamed);
        // Marks the roost pass as done, so RefreshRoostBalance will not multiply these set values
        // by 6/5.
        RoostBalanceRevision = 1;
        NocturneProgressionRevision = 1;
    }
    internal void RefreshNocturneBalance()
    {
        // Applies only to the eclipseking or a royal guard, and sets fixed stats whatever the
        // creature's level.
        if (NocturneBalanceRevision >= 1 || (Kind != "eclipseking" && !NocturneRoyalGuard)) return;
        var before = System.Math.Max(1, MaxHealth);
        var health = Kind == "eclipseking" ? 10500 : 1500;
        MaxHealth = health;
        Health = Health <= 0 ? 0 : System.Math.Clamp((int)System.Math.Ceiling(Health * (double)health / before), 1, health);
        if (Kind == "eclipseking")
        {
            Damage = 94; BodySize = 3; HomeRadius = 13; AggroRadius = 3; Defense = 22;
        }
        else { Damage = 76; Defense = 21; AggroRadius = 3; HomeRadius = 7; }
        // Marked for the same reason as in RefreshNocturneProgression: these fixed values must not
        // be raised again by the roost pass.
        RoostBalanceRevision = 1;
        NocturneBalanceRevision = 1;
    }
    public bool ReedwatchKeeper { get; internal set; }
    public System.DateTimeOffset ReedwatchRespawnAt { get; internal set; }
    public bool ThemeRoamer { get; internal set; }
    public int HobgoblinThemeRevision { get; internal set; }
    // Hobgoblin durability is raised once; fixed keepers are left as they are.
    internal void RefreshHobgoblinTheme()
    {
        // Keepers still get their revision set below, so they are skipped for good rather than
        // retried.
        if (Kind != "hobgoblin" || HobgoblinThemeRevision >= 1) return;
        if (!ReedwatchKeeper)
        {
            var before = System.Math.Max(1, MaxHealth);
            // Example: 50 becomes ceil(54.0) = 54, and 51 becomes ceil(55.08) = 56.
            MaxHealth = (int)System.Math.Ceiling(before * 1.08);
            Health = Health <= 0 ? 0 : System.Math.Clamp((int)System.Math.Ceiling(Health * (double)MaxHealth / before), 1, MaxHealth);
            ++Damage;
        }
        HobgoblinThemeRevision = 1;
    }
    public int BalanceRevision { get; internal set; }
    public int EconomyRevision { get; internal set; }
    public double GuardianRecovery { get; internal set; }
    /// <summary>
    /// Order of precedence: a positive BossChronicle value first, then keeper (86400), kharzun,
    /// vharaxis, the mountain creatures by level, and otherwise the general pacing table. The
    /// values match the seconds-based pacing call.
    /// </summary>
    public double RespawnDelay => BossChronicle.Respawn(this) is var custom && custom > 0
        ? custom : ReedwatchKeeper ? 86400 : Kind == "kharzun" ? 1800 : Kind == "vharaxis" ? 21600
        : IgnarethEncounters.IsMountain(this) ? (Level >= 17 ? 600 : 480)
        : ProgressionPacing.RespawnSeconds(Kind, SpawnRegion, Boss, NamedBoss, MidTierNamed);

    // How far away something can be before this creature notices it. The
    // minimum gives even weak guards a readable presence; authored aggro
    // radii let larger guards and bosses claim their surrounding area.
    public int AwarenessRadius => System.Math.Max(4, AggroRadius);
    // Soft home range.
    public int PursuitRadius => HomeRadius + System.Math.Max(4, AwarenessRadius);

    public int SpawnRegion { get; init; }
    public Tile SpawnHome { get; internal set; }

    public System.Collections.Generic.Dictionary<string, int> SpawnLoot { get; } = new();

    // Monsters occupy a square footprint anchored at their Position.
    public int BodySize { get; internal set; } = 1;
    /// <summary>
    /// Bosses use a 2-by-2 footprint whatever BodySize holds. BodySize applies only to non-bosses.
    /// </summary>
    public int Size => Boss ? 2 : BodySize;
    /// <summary>
    /// Takes the smallest distance from any footprint tile, so large creatures reach targets
    /// sooner. Passing an anchor measures from a position the creature is not in yet.
    /// </summary>
    public int DistanceTo(Tile t, Tile? anchor = null)
        => Footprint(anchor).Min(p => CampaignWorld.Distance(p, t));
    /// <summary>
    /// The square grows toward +X and +Y from Position, the same as Footprint.
    /// </summary>
    public bool Occupies(Tile t) => t.X >= Position.X && t.X < Position.X + Size
                                    && t.Y >= Position.Y && t.Y < Position.Y + Size;
    /// <summary>
    /// Yields tiles lazily, row by row. For example, Size 2 at (5,5) yields (5,5), (6,5), (5,6),
    /// (6,6).
    /// </summary>
    public System.Collections.Generic.IEnumerable<Tile> Footprint(Tile? anchor = null)
    {
        var p = anchor ?? Position;
        for (int y = 0; y < Size; ++y) for (int x = 0; x < Size; ++x) yield return new(p.X + x, p.Y + y);
    }
    public string Kind { get; init; } = "rat";
    public string Name { get; set; } = "Marsh rat";
    public int Level { get; internal set; } = 1;
    public int Defense { get; internal set; } = 10;
    public System.Collections.Generic.Dictionary<string, int> Carried { get; } = new();
    /// <summary>
    /// Kinds that are not listed belong to no squad and get an empty string.
    /// </summary>
    public string Squad => Kind is "orc" or "hobgoblin" ? "Briarclan"
        : Kind is "skeleton" or "bonearcher" ? "Restless"
        : Kind is "bandit" or "archer" ? "Outlaws"
        : Kind is "cultist" or "acolyte" ? "Cult"
        : "";
    public bool Alive => Health > 0;

    public int RoostBalanceRevision { get; internal set; }
    /// <summary>
    /// Named creatures count as ordinary only for the one region-25 ridge wolf with this exact
    /// name. Bosses, mid-tier named creatures, keepers and major Ignareth kinds are always
    /// excluded.
    /// </summary>
    public static bool OrdinaryEnemy(Creature mob) => !mob.Boss
        && (!mob.NamedBoss || (mob.Kind == "wolf" && mob.SpawnRegion == 25 && mob.Name == "Rimeback ridge wolf"))
        && !mob.MidTierNamed && !mob.ReedwatchKeeper
        && !IgnarethEncounters.Major(mob.Kind);
    public void RefreshRoostBalance()
    {
        if (RoostBalanceRevision >= 1) return;
        var before = System.Math.Max(1, MaxHealth);
        // Integer form of a rounded-up 1.2 times. Example: 46 gives (276 + 4) / 5 = 56.
        // Non-ordinary creatures keep their health.
        var health = OrdinaryEnemy(this) ? (before * 6 + 4) / 5 : before;
        // Keepers get a fixed 1000, whatever the scaling above gave them.
        if (ReedwatchKeeper) health = 1000;
        // This one dragon gets fixed stats, and its XP is recomputed for the new level. Its health
        // takes the place of the 6/5 result.
        if (Kind == "dragon" && SpawnRegion == 4)
        {
            health = 1560;
            Level = 12;
            Defense = 15;
            Damage = 40;
            Xp = ProgressionPacing.CreatureExperience(Level, Boss, NamedBoss, MidTierNamed);
        }
        MaxHealth = health;
        // Health keeps its proportion to the new maximum under the same clamp used by the other
        // passes.
        Health = Health <= 0 ? 0 : System.Math.Clamp((int)System.Math.Ceiling(Health * (double)health / before), 1, health);
        RoostBalanceRevision = 1;
    }

    // Spawn-in aggro radius, and the soft leash around its home.
    public int AggroRadius { get; internal set; } = 7;
    public int HomeRadius { get; internal set; } = 18;
    public int PatrolRadius { get; init; } = 2;
    public Tile? PursuitExit { get; internal set; }
    public int PursuitDepth { get; internal set; }
    public double PursuitRemaining { get; internal set; }
}
