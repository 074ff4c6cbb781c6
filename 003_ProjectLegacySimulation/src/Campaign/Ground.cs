namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Water is zero, so an uninitialized ground value reads as Water.
/// </summary>
public enum Ground
{
    Water, Sand, Grass, Path, Concrete, Floor, Wall, Tree, Building, Up, Down, Lava,
    ForestPath, Furniture, Palisade, Portal, DoorClosed, DoorOpen, FoulWater, Acid, Ice,
    Cliff, Dirt, Shallows, Tall, Bridge
}
