namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Frozen dungeon-pressure rules. Revision 3 lets spellcasters push through light
/// selective blocking, the same as melee fighters; resistances apply only afterward.
/// </summary>
public static class EncounterPressure
{
    public const int Revision = 3;

    /// <summary>
    /// Boss-tier creatures gain 3 extra accuracy; a level 5 boss gets 11.
    /// </summary>
    public static int Accuracy(Creature mob) =>
        mob.Level + 3 + (BossChronicle.Tier(mob) != EncounterTier.Ordinary ? 3 : 0);

    /// <summary>
    /// Mid-tier named creatures are excluded even though they carry the named flag.
    /// </summary>
    public static bool Guardian(Creature mob) => mob.Boss || (mob.NamedBoss && !mob.MidTierNamed);

    /// <summary>
    /// A surviving hit's existing raw damage expression. Boss levels make most posture
    /// tactical rather than a one-shot execution, so the curve is shallow.
    /// </summary>
    public static int GuardianImpact(Creature mob, int damage, int playerLevel) =>
        Math.Max(1, (int)Math.Floor(damage * Math.Pow(Guardian(mob) ? 0.85 : 0.88,
            Math.Max(0, mob.Level - playerLevel - 2))));

    /// <summary>
    /// Exact selective-block avoidance before any damage resistance subtraction.
    /// Attribute modifiers are clamped to zero; adventurer levels are intrinsic.
    /// </summary>
    public static int Avoidance(Adventurer hero, bool magic) => magic
        ? 10 + Math.Max(0, hero.Modifier(Attribute.Wisdom)) + hero.Level / 2
        : 10 + Math.Max(0, hero.Armor - 10) / 2 + hero.Level / 2;

    /// <summary>Post-mitigation consequence plus the existing enemy-level swing.</summary>
    public static int Damage(int rawDamage, int mitigation, int enemyLevel, int playerLevel) =>
        Math.Max(1, (int)Math.Ceiling(Math.Max((int)Math.Ceiling(rawDamage * 0.25), rawDamage - mitigation) *
            Math.Min(2.4, 1 + Math.Max(0, enemyLevel - playerLevel) * 0.2)));

    /// <summary>Authored named levels and kinds are stable save identity, not quest names.</summary>
    public static int Health(string kind, int level, bool named, bool midTierNamed)
    {
        // Named mid-tier variants of other kinds take their ordinary health with 40 percent more.
        if (midTierNamed && kind is not ("brinewidow" or "rootboar" or "ironwarden" or "drownedcaptain"))
            return (int)Math.Ceiling(Health(kind, level, false, false) * 1.4);
        int primary = kind switch { "dragon" => 650, "rimedrake" => 900, "icedragon" => 1600,
            "brinewidow" => 300, "rootboar" => 430, "ironwarden" => 560, "drownedcaptain" => 160,
            "bee" => 18 + level * 6, "beetle" => 22 + level * 6, "wolf" => 48 + level * 22,
            "shadehound" => 155 + level * 10,"hollowknight" => 180 + level * 12,
            "gloomweaver" => 125 + level * 10,"duskmaw" => 170 + level * 11,
            "eclipseking" => 1900,
            "bear" => 100 + level * 18,"boar" => 65 + level * 16,"bogtoad" => 80 + level * 18,
            "fenstalker" => 70 + level * 20, "rotguard" => 60 + level * 20,"mirewitch" => 50 + level * 18,
            "bellwraith" => 740,"ancienttreant" => 1100,
            _ => (kind == "frostwolf" ? 100 + level * 20 : 24 + level * 17) * (named ? 2 : 1) };
        // Boss kinds double their health regardless of level; others gain 4 percent per level
        // above 3, or 2.5 for mid-tier named.
        bool boss = kind is "dragon" or "rimedrake" or "icedragon" or "frostking" or "eclipseking" or "bellwraith" or "ancienttreant";
        double step = boss ? 2.0 : 1 + Math.Max(0, level - 3) * (midTierNamed ? 0.025 : 0.04);
        return (int)Math.Ceiling(primary * step);
    }

    public static int BaseDamage(string kind, int level, bool midTierNamed) =>
        midTierNamed ? 7 + level * 2 :
        kind is "bee" or "beetle" ? 2 + level : kind == "wolf" ? 8 + level * 3 :
        kind == "eclipseking" ? 59 :
        kind == "icedragon" ? 62 : kind== "rimedrake" ? 44 : kind == "dragon" ? 38 :
        kind == "bellwraith" ? 34 : kind == "ancienttreant" ? 45 :
        (kind == "frostwolf" ? 18 : kind is "bear" or "fenstalker" ? 10 : 5) +
            level * 2 + (kind == "orc" ? 3 : 0);

    /// <summary>Retags only after the caller has proven the instance is otherwise unchanged.</summary>
    public static bool Refresh(Creature creature)
    {
        if (creature.BalanceRevision >= 3) return false;
        // One release retained this guardian's old value; consume that mark, not live damage.
        if (creature.BalanceRevision == 2 && creature.Kind != "ironwarden") { creature.BalanceRevision = 3; return false; }
        // Guards against dividing by zero when scaling current health to the new maximum.
        int ceiling = Math.Max(1, creature.MaxHealth);
        int maximum = Health(creature.Kind, creature.Level, creature.NamedBoss, creature.MidTierNamed);
        // Keeps the same health fraction; a living creature never drops to 0 from rescaling.
        creature.Health = creature.Health <= 0 ? 0 : Math.Clamp((int)Math.Ceiling(
            (double)creature.Health * maximum / ceiling), 1, maximum);
        creature.MaxHealth = maximum;
        creature.Damage = BaseDamage(creature.Kind, creature.Level, creature.MidTierNamed);
        creature.BalanceRevision = 3;
        return true;
    }
}
