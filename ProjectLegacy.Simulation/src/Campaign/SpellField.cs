namespace ProjectLegacy.Simulation.Campaign;

/// <summary>An open casting's area: where it lies, its power, element, clocks, pulses, the tiles it struck, and its pattern and facing.</summary>
public sealed class SpellField
{
    public int Region;
    public Tile Center;
    public int Power;
    public string Element = "fire";
    public double Clock;
    public double Flash;
    public int Pulses = 3;
    /// <summary>
    /// Null when the field has no source.
    /// </summary>
    public int? SourceId;
    public List<Tile> Struck { get; } = [];
    public string? AbilityId;
    /// <summary>
    /// Null, "rimeglass" or "thunderhead" make the field cover the full three-by-three instead of
    /// the facing footprint.
    /// </summary>
    public string? Pattern;
    public Tile Direction;
    public int ElapsedTicks;
    public double TickSeconds;
    public DateTimeOffset ExpiresUtc;
}
