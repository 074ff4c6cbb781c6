/*
 * Three learning sources; Asterfall is 0 and therefore the default value.
 */
namespace ProjectLegacy.Simulation.Campaign;

public enum LearningSource { Asterfall, Thornwatch, Discovery }
