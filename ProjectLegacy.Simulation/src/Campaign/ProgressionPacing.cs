/*
 * Derives level pacing from one per-level baseline experience value. Each level's cost is that
 * baseline times a kill count, raised 6% per level past 5. LevelThreshold adds those costs up into
 * cumulative totals. KillExperience caps and scales kill rewards by the level gap, and
 * BalanceQuest sets quest experience as multiples of the same baseline.
 */
namespace ProjectLegacy.Simulation.Campaign;

public static class ProgressionPacing
{
    /// <summary>
    /// The baseline grows by 8 per level from 16, so level 1 gives 16 and level 5 gives 48; levels
    /// outside the valid range are clamped first.
    /// </summary>
    public static int OrdinaryExperience(int level) => 16 + 8 * (Math.Clamp(level, 1, Adventurer.MaxLevel) - 1);
    /// <summary>
    /// Kill count is quadratic in l = level - 1, with the level clamped to 1..20, then raised 1%
    /// per level above 5 and rounded up; level 10 gives 232 kills, times 1.05, which is 244.
    /// </summary>
    public static int OrdinaryKillsPerLevel(int level)
    {
        var l = Math.Clamp(level, 1, 20) - 1;
        var kills = 16 + 6 * l + 2 * l * l;
        var adjustment = Math.Max(0, Math.Clamp(level, 1, 20) - 5);
        return (kills * (100 + adjustment) + 99) / 100;
    }
    public static long LegacyLevelCost(int level) => (long)OrdinaryExperience(level) * OrdinaryKillsPerLevel(level);
    /// <summary>
    /// Level 1 costs 16 × 16 = 256; from level 6 on, the legacy cost compounds by 6% per level and
    /// is rounded up.
    /// </summary>
    public static long LevelCost(int level) =>
        (long)Math.Ceiling(LegacyLevelCost(level) * Math.Pow(1.06, Math.Max(0, level - 5)));
    /// <summary>
    /// Experience needed to reach a level is the sum of the costs of all levels below it, so level
    /// 1 yields 0.
    /// </summary>
    public static long LevelThreshold(int level) =>
        Enumerable.Range(1, Math.Clamp(level, 1, Adventurer.MaxLevel) - 1).Select(LevelCost).Sum();

    /// <summary>
    /// Boss outranks the other flags, and mid-tier outranks named.
    /// </summary>
    public static int EncounterMultiplier(bool boss, bool named, bool midTierNamed = false) =>
        boss ? 6 : midTierNamed ? 3 : named ? 4 : 1;
    public static int CreatureExperience(int level, bool boss, bool named, bool midTierNamed = false) =>
        OrdinaryExperience(level) * EncounterMultiplier(boss, named, midTierNamed);

    public static int KillExperience(Creature creature, int playerLevel)
    {
        var targetLevel = creature.Level;
        var diff = targetLevel - playerLevel;
        if (diff <= -6) return 0;
        var encounter = EncounterMultiplier(creature.Boss, creature.NamedBoss, creature.MidTierNamed);
        // The reward is capped by the creature's own Xp, by the baseline two levels above the
        // player times the encounter multiplier, and by a quarter of the player's current level
        // cost.
        var experience = Math.Min(creature.Xp, OrdinaryExperience(playerLevel + 2) * encounter);
        experience = (int)Math.Min(experience, LevelCost(playerLevel) / 4);
        // Creatures 3 to 5 levels below the player give a half, a quarter or an eighth; anything
        // closer or higher gives full value.
        return diff switch
        {
            -5 => experience / 8,
            -4 => experience / 4,
            -3 => experience / 2,
            _ => experience
        };
    }

    public static double RespawnSeconds(string kind, int region, bool boss, bool named,
        bool midTierNamed = false) => midTierNamed ? 1_800 : boss || named ? 43_200 : 300;

    public static QuestDefinition BalanceQuest(QuestDefinition quest)
    {
        // Known ids fix a reward level and a multiplier; all others use their minimum level, and
        // the adventure- prefix is checked before the class-restriction fallback.
        var (level, multiplier) = quest.Id switch
        {
            "veilbinding" => (1, 1),
            "meadow-ward" => (1, 2),
            "first-lantern" => (2, 2),
            "asterfall-homecoming" => (3, 2),
            "sage-Sage Elowen" => (2, 4),
            "sage-Willowcross sage" => (4, 4),
            "crown-orcs" => (3, 2),
            "royal-road" => (3, 4),
            "royal-chains" => (6, 8),
            "royal-oath" => (9, 12),
            "drowned-valves" => (3, 5),
            "courier-letters" => (5, 6),
            "greenwood-patrol" => (4, 6),
            "iron-prisoner" or "tidewatch-names" => (5, 6),
            "winter-road" => (5, 7),
            "saltglass-mirrors" => (7, 8),
            "hold-the-lantern" or "fen-lights" => (8, 6),
            "root-song" or "emberwatch-supplies" => (10, 8),
            "bells-beneath-mire" => (10, 10),
            "bellwater-names" => (11, 8),
            "sage-Thornwatch sage" => (12, 8),
            "mountain-witness" or "root-that-remembers" => (14, 12),
            "dark-threshold" => (16, 10),
            "last-dawn" => (19, 24),
            "stillwater-metals" or "stillwater-forging" => (6, 2),
            "stillwater-resonance" => (6, 1),
            "stillwater-enchantment" => (8, 6),
            _ when quest.Id.StartsWith("adventure-") => (quest.MinimumLevel, 6),
            _ when quest.RequiredClass is not null => (quest.MinimumLevel, 16),
            _ => (quest.MinimumLevel, 6)
        };
        var minimum = quest.Id switch
        {
            "sage-Thornwatch sage" => 12,
            "sage-Willowcross sage" => 4,
            "crown-orcs" => 3,
            "courier-letters" => 5,
            _ => quest.MinimumLevel
        };
        // Returns a changed copy; for example, royal-oath gets 80 × 12 = 960 experience.
        return quest with { Experience = OrdinaryExperience(level) * multiplier, MinimumLevel = minimum };
    }
}
