/*
 * Defines the Herald resident's name, role and spoken texts, and Ensure, which places it in the
 * surface region. Ensure removes any resident that matches the Herald by role or by name before
 * adding a fresh one, so repeated calls leave exactly one Herald. The rest are small state
 * holders: an ice wall with an expiry time, per-cache search state, a hazard area with its timing,
 * element and power, and a first-kill record.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>A temporary ice wall that expires at the given time.</summary>
public sealed record TemporaryIceWall(Tile Position, DateTimeOffset Expires);
/// <summary>
/// The Herald storyteller resident of the surface region and the texts it speaks.
/// </summary>
public static class HeraldResident
{
    /// <summary>
    /// Ensure uses this name both to find old entries and to create the new one.
    /// </summary>
    public const string Name = "The Herald";
    public const string Away = "The Herald is currently away and will return soon.";
    /// <summary>
    /// The role tag that Ensure matches on to replace an existing Herald.
    /// </summary>
    public const string Role = "herald-storyteller";

    public const string Introduction =
        "I am the Herald, keeper of travelers' tales and listener at the crossroads. " +
        "The roads of Zennevo carry more than footsteps: old griefs, whispered wonders, " +
        "and stories still waiting for their ending. Ask me of the lands beyond your sight. " +
        "I can offer a tale or a little counsel, but the discovery shall be yours.";

    public const string Memory =
        "Once, at a winter crossroads, I found a traveller waiting beside an unlit lamp. " +
        "He had forgotten the name of the village he sought, but remembered the song his " +
        "mother sang there. We followed that song from hearth to hearth until someone " +
        "finished its final verse. Since then I have gathered the things a map cannot hold: " +
        "names, warnings, small kindnesses. A road is not truly lost while someone remembers " +
        "its story.";

    public const string Counsel =
        "I listen to those who return, and I remember those who do not. Ask about distant " +
        "lands, the troubles stirring there, or how to prepare for a journey. A rumour is " +
        "still a rumour, even in a wizard's mouth. I will not promise that an old tale is " +
        "the whole truth. Walk the road yourself, and bring me what you learn.";

    public const string Telepathy =
        "Distance need not end our conversation. Wherever your travels take you, send a " +
        "thought with /tell Herald followed by your message. For example: /tell Herald " +
        "Tell me a tale of Asterfall. If no answer comes, my thoughts are elsewhere for a " +
        "time; try again later.";

    /// <summary>Idempotent; places the Herald in the surface region only.</summary>
    public static void Ensure(Region region)
    {
        // Regions below the surface are left untouched, including any Herald already in them.
        if (region.Depth != 0) return;
        // Matching on role or name also clears an entry that shares only one of them, so no second
        // Herald can build up.
        region.Residents.RemoveAll(n => n.Role == Role || n.Name == Name);
        // Role is set in the initializer so that the next call's RemoveAll matches this entry.
        region.Residents.Add(new Resident(Name, Service.Citizen, new Tile(40, 49), "herald-v1") { Role = Role });
    }
}

public sealed class IgnarethCacheState
{
    public DateTimeOffset SearchAfter { get; set; }
    private HashSet<string>? searchedHouses;
    /// <summary>
    /// Created on first read, so callers never get null even when the backing field was never set.
    /// </summary>
    public HashSet<string> SearchedHouses => searchedHouses ??= [];
}
public sealed class IgnarethHazard
{
    public List<Tile> Tiles { get; set; } = [];
    public double WarningSeconds { get; set; } = 2;
    /// <summary>
    /// Starts equal to the default WarningSeconds of 2. Changing one default without the other
    /// makes them differ.
    /// </summary>
    public double Remaining { get; set; } = 2;
    public double PulseClock { get; set; }
    /// <summary>
    /// Defaults to 0 until the creator sets it.
    /// </summary>
    public int Power { get; set; }
    public string Element { get; set; } = "fire";
    public string Kind { get; set; } = "vent";
}
/// <summary>Record of the first adventurers to kill an Ignareth boss.</summary>
public sealed record IgnarethFirstKill(string Boss, DateTimeOffset Time, string[] Adventurers);
