/*
 * Ranks staff by a single number: Minimum gives the lowest rank that holds each capability, and
 * the two predicates compare an actor's rank with a target's.
 */
namespace ProjectLegacy.Simulation.Online;

using System.Text.Json;

public static class StaffPolicy
{
    public static readonly Dictionary<string, int> Minimum = new()
    {
        ["guideMode"] = 25,["supportTravel"] = 25,["jail"] = 25,["kick"] = 25,["roster"] = 25,["reports"] = 25,["reference"] = 25,["audit"] = 25,
        ["teleport"] = 50,["summon"] = 50,["release"] = 50,["healPlayer"] = 50,["resurrect"] = 50,["resolveReports"] = 50,["invulnerable"] = 100,["hideSelf"] = 100,["survey"] = 100,["announce"] = 100,
        ["characters"] = 100,["healCreature"] = 100,["killCreature"] = 100,["sounds"] = 100,["grantItems"] = 200,["grantCoins"] = 200,["grantXp"] = 200,["progression"] = 200,["worldTools"] = 200,
        ["killPlayer"] = 200,["respawnArea"] = 200,["moderateAccounts"] = 200,["invitations"] = 200,["news"] = 200,["heraldAuthor"] = 100,["heraldPublish"] = 200,
        ["accounts"] = 255,["items"] = 255,["shutdown"] = 255,["alterPace"] = 255,
    };

    /// <summary>
    /// Exactly the capabilities that GameCommands can return, a subset of the keys in Minimum.
    /// </summary>
    public static readonly string[] GameCapabilities = ["guideMode", "supportTravel", "jail", "kick", "teleport", "summon", "release", "healPlayer", "resurrect", "invulnerable", "hideSelf", "survey", "announce", "healCreature", "killCreature", "grantItems", "grantCoins", "grantXp", "progression", "worldTools", "killPlayer", "respawnArea", "shutdown", "alterPace"];

    // Titles are presentation only; every staff check continues to compare numeric rank so custom future rank values inherit sensible behavior.
    public static string Title(int rank) => rank switch
    {
        >= 255 => "Owner",
        >= 200 => "Lead GM",
        >= 100 => "GM",
        >= 50 => "Guide Supervisor",
        >= 25 => "Guide",
        _ => "Player",
    };

    /// <summary>
    /// Guides and above see hidden targets of equal or lower rank; rank 0 sees no one.
    /// </summary>
    public static bool CanSeeHidden(int observer, int target) => observer >= 25 && observer >= target;

    /// <summary>
    /// Rank 255 can force anyone, even another 255; otherwise the actor needs at least 25 and
    /// strictly more rank, so 100 cannot force 100.
    /// </summary>
    public static bool CanForce(int actor, int target) => actor == 255 || actor >= 25 && actor > target;
}
