/*
 * Six professions declared in pairs, valued from Knight at 0 to MartialArtist at 5.
 */
namespace ProjectLegacy.Simulation.Campaign;

public enum Profession {
    Knight, Cleric,
    Wizard, Thaumaturge,
    Rogue, MartialArtist
}
