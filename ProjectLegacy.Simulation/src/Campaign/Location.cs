namespace ProjectLegacy.Simulation.Campaign;

/// <summary>A square of one region of the world.</summary>
public readonly record struct Location(int Region, Tile Tile);

public static class LocationCatalog
{
    /// <summary>
    /// The frontier towns a tester travels between, in region order: Emberwatch (8), Lanternwake
    /// (15) and Thornwatch (20).
    /// </summary>
    public static readonly string[] FieldTestCities = ["Emberwatch", "Lanternwake", "Thornwatch"];
}
