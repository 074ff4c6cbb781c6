/*
 * Checks the built regions: forty depths, a hero of every class starting in town, every quest
 * giver and story site on reachable ground, Asterfall's named halls, trainers and gates, and
 * features of several other regions. Reachable does a breadth-first walk from each region's entry
 * tiles, passing through closed doors, and WithinReach accepts a target one step from that walked
 * ground.
 */
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Tests;

/// <summary>The world-building members: every region, the campaign, the quests' givers and sites.</summary>
[Collection("world")]
public class WorldBuildTests(SharedRegions shared)
{
    /// <summary>Tiles reachable on foot (closed doors open) from the region's ways in.</summary>
    static HashSet<Tile> Reachable(Region map)
    {
        // Seeds are the exit tiles plus the spawn on depth 0 or the Up tile deeper down; seen.Add
        // keeps a tile that is both from being queued twice.
        var seen = new HashSet<Tile>(); var queue = new Queue<Tile>();
        foreach (var start in map.Exits.Keys.Append(map.Depth == 0 ? CampaignWorld.Spawn : map.Up)) if (seen.Add(start)) queue.Enqueue(start);
        // Each tile spreads to its four neighbours when they are inside the map and open or a
        // closed door; diagonals are not followed.
        while (queue.TryDequeue(out var t))
            foreach (var n in new Tile[] { new(t.X + 1, t.Y), new(t.X - 1, t.Y), new(t.X, t.Y + 1), new(t.X, t.Y - 1) })
                if (map.Inside(n) && (map.Open(n) || map.At(n) == Ground.DoorClosed) && seen.Add(n)) queue.Enqueue(n);
        return seen;
    }

    /// <summary>
    /// A target counts when any reached tile is within distance 1, so it may stand on a tile the
    /// walk never enters.
    /// </summary>
    static bool WithinReach(HashSet<Tile> reachable, Tile at) => reachable.Any(t => CampaignWorld.Distance(t, at) <= 1);

    [Fact]
    public void EveryRegionACampaignForEachClassAndTheSharedWorldBuild()
    {
        // Depths run 0 to 39 in order, one region per index.
        Assert.Equal(Enumerable.Range(0, 40), shared.Regions.Select(r => r.Depth));
        // Every region has at least one tile that is neither wall nor water.
        Assert.All(shared.Regions, r => Assert.Contains(r.Tiles.Cast<Ground>(), g => g is not (Ground.Wall or Ground.Water)));
        foreach (var profession in Enum.GetValues<Profession>())
        {
            var world = shared.World(profession);
            Assert.Equal(profession, world.Hero.Class);
            Assert.Equal(0, world.Depth);
            Assert.True(world.Map.InTown(world.Position));
        }
        // Built with no arguments, this campaign makes its own regions; region 0 must hold exactly
        // one veilbinder.
        var campaign = new SharedCampaign();
        Assert.Equal(40, campaign.Regions.Length);
        Assert.Single(campaign.Regions[0].Residents, n => n.Role == "veilbinder");
    }

    [Fact]
    public void EveryQuestFindsItsGiverAndItsSitesOnReachableGround()
    {
        var reach = shared.Regions.Select(Reachable).ToArray();
        foreach (var quest in QuestCatalog.All)
        {
            // Givers are collected across every region together with their depth, which indexes
            // the matching reach set.
            var givers = shared.Regions.SelectMany(r => r.Residents.Where(quest.GivenBy).Select(n => (r.Depth, n.Position))).ToArray();
            Assert.True(givers.Length > 0, $"{quest.Id} has no giver");
            // At least one giver must be reachable.
            Assert.Contains(givers, g => WithinReach(reach[g.Depth], g.Position));
            foreach (var step in quest.Steps.Where(s => s.Kind == "site"))
            {
                // Each site step must name exactly one story site with its key in the step's
                // region.
                var site = Assert.Single(shared.Regions[step.Region].StorySites, s => s.Id == step.Key);
                Assert.True(WithinReach(reach[step.Region], site.Position), $"{quest.Id}: {step.Key} cannot be reached");
            }
        }
    }

    [Fact]
    public void AsterfallHasTheHallsOtherCodeLooksUpAndKeepsCreaturesOutsideItsWalls()
    {
        var city = shared.Regions[0];
        // Single demands exactly one interior for each of these names.
        foreach (var name in new[] { "The Astral Archive", "Hall of Still Water", "The Iron Oath", "The Threadbound Lantern", "The Crown Hall", "The Copper Kettle" })
            Assert.Single(city.Interiors, h => h.Name == name);
        var lantern = city.Interiors.Single(h => h.Name == "The Threadbound Lantern");
        var edrin = Assert.Single(city.Residents, n => n.Name == CampaignWorld.VeilbinderName);
        Assert.Equal(("veilbinder", Service.Merchant), (edrin.Role, edrin.Service));
        Assert.True(lantern.Contains(edrin.Position));
        Assert.True(city.Interiors.Single(h => h.Name == "The Crown Hall").Contains(city.Residents.Single(n => n.Role == "king").Position));
        // One Asterfall teacher and one advanced Thornwatch master for every class.
        foreach (var profession in Enum.GetValues<Profession>())
        {
            Assert.Single(city.Residents, n => n.Service == Service.Trainer && n.Class == profession && !n.Advanced);
            Assert.Single(shared.Regions[Region.GreywindRegion].Residents, n => n.Service == Service.Trainer && n.Class == profession && n.Advanced);
        }
        var reach = Reachable(city);
        // Each of the four gate tiles must lie in town and be reached by the walk.
        foreach (var gate in new Tile[] { new(16, 43), new(63, 43), new(39, 29), new(40, 65) })
            Assert.True(city.InTown(gate) && reach.Contains(gate), $"gate {gate}");
        // No creature may stand inside the town.
        Assert.DoesNotContain(city.Mobs, m => city.InTown(m.Position));
        // The old tidewatch ruins lie outside the walls and keep their restless guards.
        Assert.False(city.InTown(new Tile(24, 52)));
        // At least one skeleton is homed within 4 tiles of the ruin tile just shown to lie outside
        // town.
        Assert.Contains(city.Mobs, m => m.Kind == "skeleton" && CampaignWorld.Distance(m.Home, new Tile(24, 52)) <= 4);
    }

    [Fact]
    public void FrostmereReachIsASnowfieldCrossedByItsRoadsWithOutcropsAndBonesOnTheSnow()
    {
        var reach = shared.Regions[8];
        var ground = reach.Tiles.Cast<Ground>().ToArray();
        // Grass must outnumber forest path more than four to one.
        Assert.True(ground.Count(g => g == Ground.Grass) > 4 * ground.Count(g => g == Ground.ForestPath));
        Assert.Contains(reach.Props, p => p.Name == "Wind-carved ice outcrop");
        Assert.Contains(reach.Props, p => p.Name == "Bones in the whiteout");
    }

    [Fact]
    public void OnlyAWalledFrontierTownGetsAPalisadeAndEachTownItsFountain()
    {
        var greywind = shared.Regions[Region.GreywindRegion];
        var fen = shared.Regions[15];
        var thornwatch = Region.Thornwatch;
        // The palisade stands at (-6,-5) from Thornwatch, and the tile at (-6,0) is left open.
        Assert.Equal(Ground.Palisade, greywind.At(new Tile(thornwatch.X - 6, thornwatch.Y - 5)));
        Assert.True(greywind.Open(new Tile(thornwatch.X - 6, thornwatch.Y)), "the west gap of the palisade stays open");
        // The 13 by 11 box around Lanternwake, offsets -6..6 and -5..5, must hold no palisade.
        Assert.DoesNotContain(Enumerable.Range(-6, 13).SelectMany(dx => Enumerable.Range(-5, 11).Select(dy => new Tile(Region.Lanternwake.X + dx, Region.Lanternwake.Y + dy))),
            t => fen.At(t) == Ground.Palisade);
        Assert.True(fen.InTown(Region.Lanternwake) && greywind.InTown(thornwatch));
        // Each town keeps exactly one fountain prop under its own name.
        Assert.Single(fen.Props, p => p.Name == "Lanternwake fountain" && p.Art == 100);
        Assert.Single(greywind.Props, p => p.Name == "Thornwatch fountain");
    }
}
