namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Kind match is exact and case-sensitive; any kind not listed, including different casing, counts
/// as living.
/// </summary>
public static class CreatureTraits
{
    public static bool IsUndead(string kind) => kind is
        "skeleton" or "rotguard" or "bonearcher" or "bellwraith" or "icewraith" or
        "frostking" or "drownedcaptain" or "hollowknight" or "eclipseking" or "ignareth-wraith";
}
