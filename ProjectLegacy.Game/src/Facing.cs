namespace ProjectLegacy.Game;

/// <summary>
/// Facing numbers as the simulation stores them (CampaignWorld.Facing: 0 south, then clockwise
/// in steps of 45 degrees, so 2 east, 4 north, 6 west); the character sheets use the same order.
/// </summary>
public static class Facing
{
    public const int South = 0, East = 2, North = 4, West = 6;
}
