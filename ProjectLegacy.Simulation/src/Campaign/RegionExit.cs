/*
 * Immutable value pairing a region number with a tile position.
 */
namespace ProjectLegacy.Simulation.Campaign;
public sealed record RegionExit(int Region, Tile Position);
