/*
 * Four spells valued by position, from ArcBolt at 0 to MagicMissile at 3.
 */
namespace ProjectLegacy.Simulation;

public enum Spell {
    ArcBolt,
    Mend,
    Aegis,
    MagicMissile
}
