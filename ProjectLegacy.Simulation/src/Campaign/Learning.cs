namespace ProjectLegacy.Simulation.Campaign;

/// <summary>Where an ability can be learned. Non-caster abilities are taught at Asterfall up to level 5 and at Thornwatch past it; caster and retired abilities follow the older rules, where a few named spells and the levels 7, 10, 14, 18 and 21 are discoveries.</summary>
public static class Learning
{
    /// <summary>
    /// Caster-class and retired abilities use the older table; every other ability depends only on
    /// its level, with level 5 and below taught at Asterfall.
    /// </summary>
    public static LearningSource Source(Ability ability) =>
        Catalog.IsCaster(ability.Class) || Catalog.RetiredAbilities.ContainsKey(ability.Id)
            ? LegacySource(ability)
            : ability.Level > 5 ? LearningSource.Thornwatch : LearningSource.Asterfall;

    /// <summary>
    /// The named spells are checked first, so they are discoveries at any level; otherwise levels
    /// 7, 10, 14, 18 and 21 are discoveries even though they are above 5.
    /// </summary>
    internal static LearningSource LegacySource(Ability ability) =>
        ability.Id is "wizard-rime-spear" or "thaumaturge-glass-prison" or "thaumaturge-poison-cloud" or "wizard-whirlwind"
            ? LearningSource.Discovery
        : ability.Level is 7 or 10 or 14 or 18 or 21
            ? LearningSource.Discovery
        : ability.Level > 5
            ? LearningSource.Thornwatch
        : LearningSource.Asterfall;

    /// <summary>
    /// Matches the same four ids that LegacySource treats as discoveries.
    /// </summary>
    public static bool FrostmereOnly(Ability ability) =>
        ability.Id is "wizard-rime-spear" or "thaumaturge-glass-prison" or "thaumaturge-poison-cloud" or "wizard-whirlwind";

    public static bool UltraRare(Ability ability) =>
        ability.Id is "wizard-comet" or "thaumaturge-tempest" or "wizard-lightning-storm";

    public static string ScrollId(Ability ability) => "scroll-" + ability.Id;

    /// <summary>The discoveries a creature of this level can yield: from three levels below to two above, leaving out the ultra-rare and Frostmere-only ones.</summary>
    public static Ability[] DungeonDiscoveries(int creatureLevel) =>
        [.. Catalog.Abilities.Where(a => Source(a) == LearningSource.Discovery && !UltraRare(a) && !FrostmereOnly(a)
            && a.Level >= creatureLevel - 3 && a.Level <= creatureLevel + 2)];
}
