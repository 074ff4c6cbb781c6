/*
 * Four encounter tiers in declaration order, from Ordinary at 0 to Endgame at 3.
 */
namespace ProjectLegacy.Simulation.Campaign;

public enum EncounterTier { Ordinary, Mini, Major, Endgame }
