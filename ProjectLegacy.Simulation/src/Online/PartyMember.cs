using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Online
{
    /// <summary>Snapshot of a party member's class, level, vitals, depth and world position.</summary>
    public sealed record PartyMember(
        string Name,
        Profession Class,
        int Level,
        int Health,
        int MaxHealth,
        int Mana,
        int MaxMana,
        int Endurance,
        int MaxEndurance,
        int Depth,
        Tile Position);
}
