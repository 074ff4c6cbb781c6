namespace ProjectLegacy.Simulation.Campaign;

/// <summary>A fellowship — adventurers on one loot agreement: the leader, the members,
/// the loot and coin modes they agreed to, and whose turn it is for loot.</summary>
public sealed class Fellowship
{
    public string Id = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Empty until a leader is assigned.
    /// </summary>
    public string Leader = "";
    public List<string> Members = [];
    public string LootMode = "need-greed";
    public string CoinMode = "shared";
    /// <summary>
    /// Index into Members for whose turn it is to take loot.
    /// </summary>
    public int LootTurn;
}

/// <summary>A live vote in front of the fellowship on one shared item: the voters, what each
/// voted, and when the vote closes.</summary>
public sealed class FellowshipRoll
{
    public string Id = Guid.NewGuid().ToString("N");
    public string GroupId = "";
    public string Item = "";
    public int Depth;
    public int Pile;
    public string[] Members = [];
    /// <summary>
    /// Keyed by member name; one vote per member, and a later vote replaces an earlier one.
    /// </summary>
    public Dictionary<string, string> Votes = [];
    public DateTimeOffset Until;
}
