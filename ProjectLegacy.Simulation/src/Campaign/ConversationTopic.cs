/*
 * Immutable dialogue topic, optionally tied to a quest by its id.
 */
namespace ProjectLegacy.Simulation.Campaign;
public sealed record ConversationTopic(string Id, string Label, string? QuestId = null);
