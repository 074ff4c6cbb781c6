/*
 * Three companion orders with implicit values: Follow 0, Stay 1, Attack 2.
 */
namespace ProjectLegacy.Simulation.Campaign;

public enum CompanionOrder { Follow, Stay, Attack }
