/*
 * Simple yes/no classifiers over creature kind strings. Matches are exact and case-sensitive, and
 * any unlisted kind returns false.
 */
namespace ProjectLegacy.Simulation.Campaign;

public static class CreatureTraits
{
    public static bool IsUndead(string kind) => kind is
        "skeleton" or "rotguard" or "bonearcher" or "bellwraith" or "icewraith" or
        "frostking" or "drownedcaptain" or "hollowknight" or "eclipseking" or "ignareth-wraith";
    /// <summary>Winged kinds: bees, bats, drakes and dragons.</summary>
    public static bool IsFlying(string kind) => kind is
        "bee" or "ignareth-bat" or "rimedrake" or "dragon" or "icedragon" or "vharaxis" or
        "ignareth-drakeling" or "ignareth-elder";
}
