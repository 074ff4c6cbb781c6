namespace ProjectLegacy.Simulation.Campaign;

/// <summary>An open trade between two characters — the coins and items each side offers, their acceptance, and when the trade runs out (five minutes after it opens).</summary>
internal sealed class PlayerTrade
{
    public required CampaignWorld A;
    public required CampaignWorld B;
    public string Id = Guid.NewGuid().ToString("N");
    public long CoinsA, CoinsB;
    public Dictionary<string, int> ItemsA = new();
    public Dictionary<string, int> ItemsB = new();
    public bool AcceptedA, AcceptedB;
    /// <summary>
    /// Starts at 1.
    /// </summary>
    public int Revision = 1;
    /// <summary>
    /// Empty until that side has recorded a fingerprint.
    /// </summary>
    public string FingerprintA = "";
    public string FingerprintB = "";
    /// <summary>
    /// Set when the trade object is created, so the five minutes run from construction.
    /// </summary>
    public DateTimeOffset Until = DateTimeOffset.UtcNow.AddMinutes(5);
}
