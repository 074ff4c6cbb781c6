namespace ProjectLegacy.Simulation.Campaign;

/// <summary>A square of one region of the world.</summary>
public readonly record struct Location(int Region, Tile Tile);
