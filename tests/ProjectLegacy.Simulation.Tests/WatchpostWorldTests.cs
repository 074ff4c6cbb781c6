/*
 * Tests WatchpostWorld's player actions: walking, searching, interacting, and warming then casting
 * spells. Each successful action starts a timed action, and Finish advances the world just past
 * one turn so that the next action can start. The tests check the world's state after each action
 * has run out.
 */
using ProjectLegacy.Simulation;

namespace ProjectLegacy.Simulation.Tests;

/// <summary>The offline watchpost expedition: the four things a player does in it.</summary>
public class WatchpostWorldTests
{
    /// <summary>
    /// The extra 0.05 seconds carries the clock past the turn's end, so the action finishes.
    /// </summary>
    static void Finish(WatchpostWorld world) => world.Advance(world.TurnSeconds + .05);

    [Fact]
    public void WalkMovesUpToThreeStepsAndSpendsEndurance()
    {
        var world = new WatchpostWorld();
        Assert.True(world.TryWalk(new Tile(6, 10)));
        Assert.Equal(new Tile(6, 10), world.Player.Position);
        Assert.Equal(94, world.Endurance);
        Assert.Equal(PlayerAction.Walking, world.Action);
        // A second walk is refused while the first is still under way.
        Assert.False(world.TryWalk(new Tile(7, 10)));
        Finish(world);
        // From (6,10) to (12,10) is six steps, over the three-step limit.
        Assert.False(world.TryWalk(new Tile(12, 10)));
    }

    [Fact]
    public void SearchNearTheLooseKeystoneOpensTheArchive()
    {
        var world = new WatchpostWorld();
        // Searching far from the keystone still counts as an action, but it leaves the archive
        // shut.
        Assert.True(world.TrySearch());
        Finish(world);
        Assert.False(world.SecretOpen);
        Assert.True(world.TryWalk(new Tile(5, 7)));
        Finish(world);
        Assert.True(world.TrySearch());
        Finish(world);
        Assert.True(world.SecretOpen);
    }

    [Fact]
    public void InteractAtTheGateTogglesItAndNothingNearbyFails()
    {
        var world = new WatchpostWorld();
        Assert.True(world.TryWalk(new Tile(7, 9)));
        Finish(world);
        // Nothing at (7,9) can be used, so the interaction is refused.
        Assert.False(world.TryInteract());
        Assert.True(world.TryWalk(new Tile(10, 9)));
        Finish(world);
        Assert.True(world.TryInteract());
        Finish(world);
        Assert.True(world.GateOpen);
        Assert.True(world.IsOpen(WatchpostWorld.Gate));
    }

    [Fact]
    public void CastNeedsAWarmedSpellAndAegisWardsForEightActions()
    {
        var world = new WatchpostWorld();
        Assert.False(world.TryCast(Spell.Aegis));
        Assert.True(world.TryWarm(Spell.Aegis));
        // Warming pays the mana at once, before the turn ends.
        Assert.Equal(100 - WatchpostWorld.ManaCost(Spell.Aegis), world.Mana);
        Finish(world);
        Assert.Equal(Spell.Aegis, world.PreparedSpell);
        Assert.True(world.TryCast(Spell.Aegis));
        // The ward lasts eight turns, compared to three decimal places.
        Assert.Equal(world.TurnSeconds * 8, world.WardRemaining, 3);
        Assert.Null(world.PreparedSpell);
    }

    [Fact]
    public void OffensiveCastWithoutAVisibleTargetKeepsTheSpellHeld()
    {
        var world = new WatchpostWorld();
        Assert.True(world.TryWarm(Spell.ArcBolt));
        Finish(world);
        // With no visible target the cast fails, the spell stays prepared and the enemy keeps full
        // health.
        Assert.False(world.TryCast(Spell.ArcBolt));
        Assert.Equal(Spell.ArcBolt, world.PreparedSpell);
        Assert.Equal(100, world.EnemyHealth);
    }
}
