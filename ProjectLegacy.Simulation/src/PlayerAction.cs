/*
 * Eight player action states; Ready is 0 and so the default value.
 */
namespace ProjectLegacy.Simulation;

public enum PlayerAction {
    Ready,
    Walking,
    Warming,
    Releasing,
    Interacting,
    Searching,
    Stunned,
    Attacking
}
