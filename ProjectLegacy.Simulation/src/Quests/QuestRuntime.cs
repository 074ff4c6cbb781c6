using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Quests;

public static class QuestRuntime
{
    /// <summary>
    /// The creature kind a vow's target names: a monster vow names it in its detail, a boss vow by
    /// the boss's id (BossChronicle); a class vow names it in its objective, and so does a region
    /// vow, but only in the region its detail names (region is -1 for every other kind). Empty when
    /// nothing resolves, which matches no creature.
    /// </summary>
    public static string ResolveTarget(string kind, string detail, int region, string objective) => kind switch
    {
        "monster" => detail,
        "boss" => BossChronicle.Entries.FirstOrDefault(b => b.Id == detail)?.Kind ?? "",
        "class" => objective,
        "region" => int.TryParse(detail, out var depth) && depth == region ? objective : "",
        _ => ""
    };
}
