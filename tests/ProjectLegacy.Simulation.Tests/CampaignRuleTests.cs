/*
 * Builds the regions once per test run and shares them with every class in the "world" collection,
 * whose tests xUnit runs one at a time, so a test's temporary changes cannot collide with
 * another's. SharedRegions makes fresh worlds on those regions, places the hero by reflection, and
 * finds a clear square of ground for a test to stage a fight on. CampaignRuleTests then checks the
 * carried-weight, guard, jump-kick and town-wanderer rules.
 */
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Tests;

/// <summary>Builds the 40 regions once (they take seconds); each test makes its own world on them and
/// removes what it adds.</summary>
public sealed class SharedRegions
{
    /// <summary>
    /// Region i is built for i from 0 to 39, so an array index is used as a depth throughout the
    /// tests.
    /// </summary>
    public Region[] Regions { get; } = Enumerable.Range(0, 40).Select(i => new Region(i)).ToArray();

    /// <summary>
    /// Default hero: a knight named Tess with portrait 0 and the class preset scores, which pass
    /// validation.
    /// </summary>
    public CampaignWorld World(Profession profession = Profession.Knight) =>
        new(new CharacterChoice("Tess", profession, 0, CharacterChoice.Preset(profession)), regions: Regions);

    /// <summary>Moves the hero the way the game's scenes do (Depth and Position have private setters).</summary>
    public static void Place(CampaignWorld world, int depth, Tile at)
    {
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth))!.SetValue(world, depth);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position))!.SetValue(world, at);
        // Vision is refreshed after both setters, so it is computed for the new region and tile.
        world.RefreshOnlineVision();
    }

    /// <summary>A tile whose whole square of the given radius is open, unprotected ground nobody stands on.</summary>
    public static Tile? OpenSquare(Region map, int radius) =>
        Enumerable.Range(radius, map.Width - 2 * radius).SelectMany(x => Enumerable.Range(radius, map.Height - 2 * radius).Select(y => new Tile(x, y)))
            .Where(c => Enumerable.Range(-radius, 2 * radius + 1).SelectMany(dx => Enumerable.Range(-radius, 2 * radius + 1).Select(dy => new Tile(c.X + dx, c.Y + dy)))
                .All(t => map.Open(t) && !map.CombatProtected(t) && map.At(t) is not (Ground.Water or Ground.Lava) && !map.Occupied(t)
                    && !map.Exits.ContainsKey(t) && map.RopeAt(t) is null && !map.Props.Any(p => p.Contains(t))
                    && !map.Mobs.Any(m => m.Alive && CampaignWorld.Distance(m.Position, t) <= 6)))
            .Cast<Tile?>().FirstOrDefault();
}

/// <summary>
/// Ties the "world" name to one SharedRegions instance, which xUnit passes to each class's
/// constructor.
/// </summary>
[CollectionDefinition("world")]
public sealed class WorldCollection : ICollectionFixture<SharedRegions> { }

[Collection("world")]
public class CampaignRuleTests(SharedRegions shared)
{
    [Fact]
    public void CarriedWeightCountsBagsInsideBagsOnceEvenWhenTheyHoldEachOther()
    {
        var world = shared.World();
        var before = world.CarriedWeight;
        world.Hero.Bag["backpack"] = 1;
        world.Containers["backpack"] = new() { ["tonic"] = 4, ["satchel"] = 1 };
        world.Containers["satchel"] = new() { ["tonic"] = 2, ["backpack"] = 1 };
        // backpack 2 + (4 tonics 1.0 + satchel 2 + (2 tonics 0.5 + the backpack again as an item, 2))
        Assert.Equal(before + 7.5, world.CarriedWeight, 6);
        // A non-bag never adds contents, even with a container entry under its id.
        world.Containers["tonic"] = new() { ["plate"] = 1 };
        Assert.Equal(before + 7.5, world.CarriedWeight, 6);
        // Whether an item's contents count is decided by the catalog, not by the presence of a
        // Containers entry.
        Assert.True(Catalog.IsContainer("satchel"));
        Assert.False(Catalog.IsContainer("tonic"));
    }

    [Fact]
    public void AGuardIsAlertedWhileItHasACreatureToFight()
    {
        var world = shared.World();
        var town = shared.Regions[0];
        var guard = town.Guards.First(g => g.Alive && !g.Royal);
        var beside = Enumerable.Range(-1, 3).SelectMany(dx => Enumerable.Range(-1, 3).Select(dy => new Tile(guard.Position.X + dx, guard.Position.Y + dy)))
            .First(t => t != guard.Position && town.Open(t) && town.Safe(t) && !town.Occupied(t) && t != world.Position);
        var rat = town.Spawn("rat", beside.X, beside.Y, 1);
        try
        {
            // Clock is zeroed before each single 0.05 s step; the asserts rely on the guard
            // reacting within that step, first striking the rat and then dropping the alert once
            // the rat is gone.
            guard.Clock = 0;
            world.Advance(.05);
            Assert.True(guard.Alerted);
            Assert.True(rat.Health < rat.MaxHealth);
            town.Mobs.Remove(rat);
            guard.Clock = 0;
            world.Advance(.05);
            Assert.False(guard.Alerted);
        }
        finally { town.Mobs.Remove(rat); }
    }

    [Fact]
    public void AJumpKickLandsBesideTheEnemyOrFailsWhenEveryLandingIsTaken()
    {
        var world = shared.World(Profession.MartialArtist);
        world.Hero.Gear["Main hand"] = null;
        // The first wild region, one whose tile (0, 0) is not safe, that has an open 5x5 square;
        // the hero starts two squares west of its centre, still inside the cleared square.
        var depth = Enumerable.Range(1, 39).First(d => !shared.Regions[d].Safe(new Tile(0, 0)) && SharedRegions.OpenSquare(shared.Regions[d], 2) is not null);
        var map = shared.Regions[depth];
        var centre = SharedRegions.OpenSquare(map, 2)!.Value;
        var start = new Tile(centre.X - 2, centre.Y);
        var added = new List<Creature>();
        try
        {
            var rat = map.Spawn("rat", centre.X, centre.Y, 1); added.Add(rat);
            var ring = Enumerable.Range(-1, 3).SelectMany(dx => Enumerable.Range(-1, 3).Select(dy => new Tile(centre.X + dx, centre.Y + dy))).Where(t => t != centre).ToArray();
            // Rats on all eight squares around the target leave nowhere to land, so the kick
            // fails, adds the message below and leaves the hero at the start.
            foreach (var t in ring) added.Add(map.Spawn("rat", t.X, t.Y, 1));
            SharedRegions.Place(world, depth, start);
            Assert.False(world.Attack(centre));
            Assert.Equal("There is no clear place to land beside that enemy.", world.Messages[^1]);
            Assert.Equal(start, world.Position);

            // Removes the eight ring rats but keeps the target; placing the hero again resets the
            // start before the kick that succeeds.
            foreach (var m in added.Skip(1)) map.Mobs.Remove(m);
            SharedRegions.Place(world, depth, start);
            Assert.True(world.Attack(centre));
            // The hero ends one square from the target, on open ground and off the start square.
            Assert.Equal(1, CampaignWorld.Distance(world.Position, centre));
            Assert.NotEqual(start, world.Position);
            Assert.True(map.Open(world.Position));
        }
        finally { foreach (var m in added) map.Mobs.Remove(m); }
    }

    [Fact]
    public void AsterfallsWanderersStepOnStreetAndPlazaAndStayNearTheirHomeSpots()
    {
        var world = shared.World();
        var town = shared.Regions[0];
        var homes = new Dictionary<string, Tile> { ["Mae the gardener"] = new(35, 44), ["Tomas the courier"] = new(50, 46) };
        var before = town.Residents.ToList();
        try
        {
            var seen = homes.Keys.ToDictionary(name => name, _ => new HashSet<Tile>());
            // 600 steps of 0.05 s, 30 simulated seconds, recording every tile each named resident
            // stands on.
            for (int i = 0; i < 600; i++)
            {
                world.Advance(.05);
                foreach (var n in town.Residents.Where(n => homes.ContainsKey(n.Name))) seen[n.Name].Add(n.Position);
            }
            foreach (var (name, home) in homes)
            {
                Assert.True(seen[name].Count > 1, name + " never stepped");
                // Each tile must be within 2 of the resident's home and be cobblestone or plaza;
                // more than one tile seen means the resident moved.
                Assert.All(seen[name], t => Assert.True(CampaignWorld.Distance(t, home) <= 2 && town.At(t) is Ground.Cobblestone or Ground.Plaza));
            }
        }
        finally { town.Residents.Clear(); town.Residents.AddRange(before); }
    }
}
