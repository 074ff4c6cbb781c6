namespace ProjectLegacy.Simulation.Campaign;

/// <summary>A summoned companion, "Veil wolf" by default: its position, health, power, clocks, and the order it follows.</summary>
public sealed class SummonedPet
{
    public Tile Position;
    public int Region;
    public int Health;
    public int Power;
    /// <summary>
    /// A clock, in the same units as Clock.
    /// </summary>
    public double Remaining;
    public double Clock;
    public string Name = "Veil wolf";
    public CompanionOrder Order;
    /// <summary>
    /// Null when the current order names no target.
    /// </summary>
    public int? OrderedTarget;
    public double TauntCooldown;
}
