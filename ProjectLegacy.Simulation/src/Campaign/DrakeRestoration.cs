namespace ProjectLegacy.Simulation.Campaign;

/// <summary>Contract for returning adventurers whose previous deaths are unfinished.</summary>
public static class DrakeRestoration
{
    public const string Lore =
        "Each return from death leaves a mark where the soul was torn from the flesh. " +
        "As the scars gather, they weaken both the adventurer's calling and the body that " +
        "shelters it. After the sixth, those marks join into a single, unbroken seam. " +
        "Death can still claim the adventurer, but the soul parts along that old wound " +
        "rather than tearing anew. No further scars form: the wound has become familiar. " +
        "A Drake Potion mends one scar in that seam.";

    /// <summary>
    /// Roll for each enemy that actually persists through the returning unit's death.
    /// Boss chains are intentionally authored; unnamed field hardening ends at the work camps.
    /// </summary>
    public static double DropChance(Creature creature) =>
        creature.Boss ? 0.08 : creature.NamedBoss || creature.ReedwatchKeeper ? 0.04 :
        creature.Level >= 7 ? 0.001 : 0;
}
