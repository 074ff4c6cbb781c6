/*
 * Immutable quest description whose optional properties decide who offers it, who may take it and
 * which reward each profession receives.
 */
namespace ProjectLegacy.Simulation.Campaign;

public sealed record QuestDefinition(string Id, string Name, string Description, int Goal, long Silver,
    int Experience, bool Repeatable, string? Reward = null)
{
    public string GiverName { get; init; } = "";
    public string GiverRole { get; init; } = "";
    public int MinimumLevel { get; init; } = 1;
    public string? Prerequisite { get; init; }
    public Profession? RequiredClass { get; init; }
    public bool CasterOnly { get; init; }
    public QuestStep[] Steps { get; init; } = [];
    public IReadOnlyDictionary<Profession,string>? ClassRewards { get; init; }
    /// <summary>
    /// A profession-specific reward wins; a missing entry falls back to the shared Reward.
    /// </summary>
    public string? RewardFor(Profession profession) =>
        ClassRewards?.GetValueOrDefault(profession) ?? Reward;
    /// <summary>
    /// When class rewards exist, the shared Reward is left out of the list.
    /// </summary>
    public IEnumerable<string> Rewards => ClassRewards?.Values.Distinct() ?? (Reward is null ? [] : [Reward]);
    /// <summary>
    /// Match order is the giver name ignoring case, then the exact role, then the id convention: a
    /// king gives crown-orcs, and any other resident gives sage- plus their name, for example
    /// sage-Sage Elowen.
    /// </summary>
    public bool GivenBy(Resident npc) => GiverName.Length > 0
        ? string.Equals(npc.Name, GiverName, StringComparison.OrdinalIgnoreCase)
        : GiverRole.Length > 0 ? npc.Role == GiverRole
        : string.Equals(Id, npc.Role == "king" ? "crown-orcs" : "sage-" + npc.Name, StringComparison.OrdinalIgnoreCase);
}
