namespace ProjectLegacy.Simulation;

/// <summary>A pack left on the ground of the watchpost map: what it holds, its coins and the name it is recovered under.</summary>
public sealed record LootPile(Tile Position, List<string> Items, int Coins, string Label);
