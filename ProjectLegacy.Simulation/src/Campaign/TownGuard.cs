namespace ProjectLegacy.Simulation.Campaign;

public sealed class TownGuard
{
    /// <summary>
    /// A guard starts at its post with 1400 health. Post never changes, while Position moves.
    /// </summary>
    public TownGuard(Tile post)
    {
        Post = post;
        Position = post;
        Health = 1400;
    }

    public Tile Post { get; }
    public bool Royal { get; init; }
    public Tile Position { get; internal set; }
    public int Health { get; internal set; }
    public bool Alive => Health > 0;
    /// <summary>Whether the guard had a creature to fight at its last action.</summary>
    public bool Alerted { get; internal set; }
    internal double Clock;
    internal int PatrolIndex;
}
