namespace ProjectLegacy.Simulation.Campaign;

// The six core Attributes.
public enum Attribute { Strength, Dexterity, Constitution, Intelligence, Wisdom, Charisma }
