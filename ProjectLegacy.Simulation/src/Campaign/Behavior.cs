/*
 * Ten behavior states, numbered by position from Idle at 0 to Dead at 9.
 */
namespace ProjectLegacy.Simulation.Campaign;

public enum Behavior { Idle, Patrol, Pursuing, WindingUp, Casting, Recovering, Fleeing, Returning, Stunned, Dead }
