namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// A hero's vow against a target: TargetKind is "monster", "boss", "class" or "region", TargetDetail
/// names the creature kind, boss id or region depth, and Objective the creature kind a class or region
/// vow is sworn against. A withdrawn vow stays in the list but binds nothing.
/// </summary>
public sealed class Vow
{
    public bool Withdrawn { get; init; }
    public string TargetKind { get; init; } = "";
    public string TargetDetail { get; init; } = "";
    public string Objective { get; init; } = "";
}
