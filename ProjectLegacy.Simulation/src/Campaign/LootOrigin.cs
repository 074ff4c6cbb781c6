/*
 * Four loot origins with implicit values Authored 0, Monster 1, Dropped 2, PlayerDeath 3.
 */
namespace ProjectLegacy.Simulation.Campaign;

public enum LootOrigin {
    Authored,
    Monster,
    Dropped,
    PlayerDeath
}
