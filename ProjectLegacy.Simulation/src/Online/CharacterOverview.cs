namespace ProjectLegacy.Simulation.Online;

/// <summary>The home-screen summary of a character: level and where they stand.</summary>
public sealed record CharacterOverview(int Level, string Region);
