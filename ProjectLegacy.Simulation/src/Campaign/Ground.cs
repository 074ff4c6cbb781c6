/*
 * Declares the terrain kinds a campaign map cell can hold as one enum. Its members take
 * consecutive integer values in the order they are listed, and one alias shares a value with an
 * earlier member.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Water is zero, so an uninitialized ground value reads as Water.
/// </summary>
public enum Ground
{
    /// <summary>
    /// Values count up from zero in listing order, so Sand is 1 and Lava is 11; inserting or
    /// reordering a member renumbers every member after it.
    /// </summary>
    Water, Sand, Grass, Path, Concrete, Floor, Wall, Tree, Building, Up, Down, Lava,
    ForestPath, Furniture, Palisade, Portal, DoorClosed, DoorOpen, FoulWater, Acid, Ice,
    Cliff, Dirt, Shallows, Tall, Bridge,
    ArcaneSystem, AshBrush, AshBuried, AshburstVent, Beach, BoneDrift, BurnedOuter, Canopy, Carpet, CarvedFloor,
    Causeway, Cavern, Chapel, Chasm, ChestColumn, CobbleRoad, Cobblestone, ConsecratedAsh, Courtyard, Cove,
    CrevasseCrossing, Crystal, DarkBich, DeadWood, DeepCrevasse, DeepIce, DeepWater, DoorLocked, Doorway, Drift,
    ElvenSunkenRoad, FarmPatch, Fence, Fill, Flagstone, FloweringMeadow, Foliage, Forest, ForestGround, Gate,
    /// <summary>
    /// The member named Ground shares the enum's name, so it is written Ground.Ground.
    /// </summary>
    Glassworks, Ground, GuardTower, Hedge, Hole, IceCave, Ladder, Land, Marsh, MawlandSunkenRoad, MindShrine,
    MineFloor, MireSantuary, ModernFence, ModernHedge, Mud, ObsidianColumn, PackedSnow, Pathway, Pavement,
    Pier, Pillar, Pit, Plaster, Plaza, PlowedField, PrisonBars, Road, Rock, RoofPlot, RopeDown, RopeUp, Rubble,
    ShopFloor, Snow, Stair, SteamVent, Stone, StoneWall, Stubble, TallBoulder, TallRock, TempleStone, ThermalVent,
    Tombstone, TownDirt, TownDoor, TownGrassBright, TownLake, ToxicPool, Trail, Treasure, TreasureFrame, Veil,
    /// <summary>
    /// Monument reuses Furniture's value, so converting that value to a name may give either name.
    /// </summary>
    WildWheat, Winter, WoodFloor, Yard,
    // A monument is furniture: solid, yet loot that lies on it can be reached.
    Monument = Furniture
}
