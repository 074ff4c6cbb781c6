/*
 * NPC attention levels; None is 0, so an unset value means None.
 */
namespace ProjectLegacy.Simulation.Campaign;

public enum NpcAttention {
    None,
    Conversation,
    QuestAvailable,
    QuestReady
}
