/*
 * Six enemy states; Idle is 0, so a default EnemyState is Idle.
 */
namespace ProjectLegacy.Simulation;

public enum EnemyState {
    Idle,
    Pursuing,
    Returning,
    WindingUp,
    Recovering,
    Dead
}
