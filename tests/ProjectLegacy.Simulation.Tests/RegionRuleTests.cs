/*
 * Each fact reads a region at a given depth, either from the shared regions supplied through the
 * constructor by the "world" collection or from a new Region, calls one rule query or maintenance
 * method, and asserts the tile, lock or resident state it yields.
 */
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Tests;

/// <summary>Region rules: combat protection, locks, staff residents, per-player views and dungeon carving.
/// Tests that change a region build their own (small) one; the rest read the shared regions.</summary>
[Collection("world")]
public class RegionRuleTests(SharedRegions shared)
{
    [Fact]
    public void TownIsProtectedButTheSparringRoomAndTheDungeonsAreNot()
    {
        // Tiles one step inside each room's corner, so both lie within the room bounds.
        var island = shared.Regions[0];
        var sparring = new Tile(Region.SparringRoom.X + 1, Region.SparringRoom.Y + 1);
        var dummy = new Tile(Region.DummyRoom.X + 1, Region.DummyRoom.Y + 1);
        // The sparring tile is safe yet not combat protected, while the dummy room tile keeps
        // protection.
        Assert.True(island.Safe(sparring));
        Assert.True(island.InSparringRoom(sparring));
        Assert.False(island.CombatProtected(sparring));
        Assert.False(island.InSparringRoom(dummy));
        Assert.True(island.CombatProtected(dummy));
        Assert.True(island.ProtectedTile(dummy));
        // In region 4 the up stair is unprotected, and the town's sparring coordinates do not
        // count as a sparring room there.
        var lair = shared.Regions[4];
        Assert.False(lair.CombatProtected(lair.Up));
        Assert.False(lair.InSparringRoom(sparring));
    }

    [Fact]
    public void ACreatureIsProtectedOnlyWhereItStands()
    {
        // In region 21 a rat spawned at (15, 15) is protected where it stands; in region 4 no mob
        // is.
        var sanctuary = new Region(21);
        var rat = sanctuary.Spawn("rat", 15, 15, 1);
        Assert.True(sanctuary.CombatProtected(rat));
        var lair = new Region(4);
        Assert.DoesNotContain(lair.Mobs, m => lair.CombatProtected(m));
    }

    [Fact]
    public void TheCofferIsLockedUntilOpenedAndALostLockTableGetsItBack()
    {
        var foothills = new Region(Region.IgnarethBase);
        // Only the coffer tile (58, 15) is locked; its neighbour (57, 15) is not.
        var coffer = new Tile(58, 15);
        Assert.True(foothills.Locked(coffer));
        Assert.False(foothills.Locked(new Tile(57, 15)));
        foothills.Locks[coffer].Unlocked = true;
        Assert.False(foothills.Locked(coffer));

        // With Locks nulled, Locked answers false instead of throwing; EnsureLocks rebuilds the
        // table, and calling it again keeps a single entry.
        typeof(Region).GetProperty(nameof(Region.Locks))!.SetValue(foothills, null);
        Assert.False(foothills.Locked(coffer));
        foothills.EnsureLocks();
        Assert.True(foothills.Locked(coffer));
        Assert.Equal("the Bakehouse Coffer", foothills.Locks[coffer].Name);
        foothills.EnsureLocks();
        Assert.Single(foothills.Locks);
    }

    [Fact]
    public void StaffRemovalsAndMovesOutliveRebuildsUntilTheAreaIsRestored()
    {
        var foothills = new Region(Region.IgnarethBase);
        var removed = foothills.Residents[0];
        var moved = foothills.Residents[1];
        var spot = new Tile(moved.Position.X + 1, moved.Position.Y);
        // Records one removal and one move by name, as staff edits.
        foothills.StaffRemovedResidents[removed.Name] = removed;
        foothills.Residents.Remove(removed);
        foothills.StaffResidentPositions[moved.Name] = spot;

        // A content pass puts the authored residents back where they were.
        foothills.Residents.Add(removed);
        // After the authored resident is re-added, ApplyStaffResidents removes it again and
        // reapplies the moved position.
        foothills.ApplyStaffResidents();
        Assert.DoesNotContain(foothills.Residents, n => n.Name == removed.Name);
        Assert.Equal(spot, foothills.Residents.Single(n => n.Name == moved.Name).Position);

        // RestoreStaffResidents returns how many it put back: 1 here, then 0 once the removal
        // record is empty.
        Assert.Equal(1, foothills.RestoreStaffResidents());
        Assert.Contains(foothills.Residents, n => n.Name == removed.Name);
        Assert.Empty(foothills.StaffRemovedResidents);
        Assert.Equal(0, foothills.RestoreStaffResidents());
    }

    [Fact]
    public void EachPlayerViewSharesTheWorldButExploresOnItsOwn()
    {
        var region = new Region(1);
        var first = region.ForPlayer();
        var second = region.ForPlayer();
        // Views share Tiles and Mobs by reference, but Explored belongs to each view, so the
        // second view and the region itself stay unexplored.
        first.Explored.Add(region.Up);
        Assert.Same(region.Tiles, first.Tiles);
        Assert.Same(region.Mobs, second.Mobs);
        Assert.DoesNotContain(region.Up, second.Explored);
        Assert.DoesNotContain(region.Up, region.Explored);
    }

    [Theory]
    [InlineData(1)] [InlineData(9)] [InlineData(13)]
    public void CarvedDungeonsAreWalkableFromTheEntranceToEveryRoomCreatureAndExit(int depth)
    {
        var map = shared.Regions[depth];
        var reach = map.ReachableFrom(map.Up);
        // If the up stair is not open, the flood starts from the first open exit; First throws if
        // no exit is open.
        if (!map.Open(map.Up)) reach = map.ReachableFrom(map.Exits.Keys.First(map.Open));
        // More than 300 reachable tiles, then every open tile in the map must be reachable, so no
        // open pocket is cut off.
        Assert.True(reach.Count > 300);
        Assert.All(map.Exits.Keys, exit => Assert.Contains(exit, reach));
        Assert.All(map.Mobs.Where(m => m.Alive), m => Assert.Contains(m.Position, reach));
        for (int x = 0; x < map.Width; x++)
        for (int y = 0; y < map.Height; y++)
            if (map.Open(new Tile(x, y))) Assert.Contains(new Tile(x, y), reach);
    }

    [Fact]
    public void EveryWayOutOfTheNocturneExpanseIsAStairThatTheInteractKeyTakes()
    {
        var expanse = shared.Regions[18];
        // The failure message names the exit tile and the ground it lies on.
        Assert.All(expanse.Exits.Keys, exit => Assert.True(expanse.At(exit) is Ground.Up or Ground.Down or Ground.Portal, $"{exit} lies on {expanse.At(exit)}"));
    }

    [Fact]
    public void CaveRadiiLeaveTheEmberLakeAsARingAroundTheRoost()
    {
        // Region 4 must hold some lava and still leave (32, 22) open.
        var lair = shared.Regions[4];
        Assert.Contains(Enumerable.Range(0, lair.Width).SelectMany(x => Enumerable.Range(0, lair.Height).Select(y => new Tile(x, y))),
            t => lair.At(t) == Ground.Lava);
        Assert.True(lair.Open(new Tile(32, 22)));
    }

    [Fact]
    public void AFloorNamedApartFromItsDungeonIsHeadedByItsOwnFloorName()
    {
        // Depth 6 with its region's name must be headed "Hollowroot Den".
        Assert.Equal("Hollowroot Den", WorldIdentity.Floor(6, shared.Regions[6].Name));
    }
}
