/*
 * Exercises the HUD's rules on WatchpostWorld only through its public commands: a test places the
 * player with Relocate, then drives time with Advance in 0.05 s frames or one full turn at once.
 * Finish completes the action that is under way, and Until runs frames until a condition holds,
 * optionally issuing a command on each ready frame, then asserts the condition. The order of
 * command, advance and assert within each test is what the checked rule depends on.
 */
using ProjectLegacy.Simulation;

namespace ProjectLegacy.Game.Tests;

/// <summary>
/// The watchpost rules the HUD's buttons and labels rest on (pace button, RETURN TO CAMP, the vault
/// and camp interactions, the blue/yellow route preview), through the library's WatchpostWorld the way
/// the game drives it: Relocate as its smoke setups do, Advance in frame-sized steps.
/// </summary>
public class WatchpostRuleTests
{
    /// <summary>
    /// One frame past the turn length, so an action started this turn has finished when it returns.
    /// </summary>
    static void Finish(WatchpostWorld world) => world.Advance(world.TurnSeconds + .05);

    static void Until(WatchpostWorld world, Func<bool> done, Action? eachReadyFrame = null)
    {
        // The cap of 2400 frames is 120 simulated seconds; if the condition never comes true, the
        // loop ends and the assert below fails instead of hanging the run.
        for (var frame = 0; frame < 2400 && !done(); frame++)
        {
            // The command is issued only on ready frames, the way a button is only usable when the
            // world is ready.
            if (world.Ready) eachReadyFrame?.Invoke();
            world.Advance(.05);
        }
        Assert.True(done());
    }

    [Fact]
    public void PaceChangesOnlyWhenReadyAndOutOfCombat()
    {
        // After TrySetPace(3), TurnSeconds is 3, and the final assert shows that neither refused
        // call changed it.
        var world = new WatchpostWorld(2.5);
        Assert.True(world.TrySetPace(3));
        Assert.True(world.TryWarm(Spell.Aegis));
        // Warming Aegis makes the world busy, so this pace change is refused before any combat.
        Assert.False(world.TrySetPace(2));
        Finish(world);
        // Standing at (18, 9) draws the enemy out of Idle; once the world is ready again it is
        // still in combat, so the pace change is refused again.
        world.Player.Relocate(new Tile(18, 9));
        Until(world, () => world.EnemyState != EnemyState.Idle);
        Until(world, () => world.Ready);
        Assert.False(world.TrySetPace(2));
        Assert.Equal(3, world.TurnSeconds);
    }

    [Fact]
    public void AFallLeavesEverythingInAPackAndReturnRevivesAtCamp()
    {
        var world = new WatchpostWorld();
        world.Player.Relocate(new Tile(18, 9));
        // No command is issued, so the enemy is left to bring health to exactly 0.
        Until(world, () => world.PlayerHealth == 0);
        Assert.Empty(world.Bag);
        Assert.Equal(0, world.Gold);
        Assert.All(world.Gear.Values, Assert.Null);
        var pack = Assert.Single(world.Loot);
        Assert.Equal(new Tile(18, 9), pack.Position);
        Assert.Contains("Apprentice staff", pack.Items);
        // A fallen player cannot select a move until Revive; a second Revive is refused because
        // the player is already standing.
        Assert.False(world.TrySelectMove(new Tile(17, 9)));
        Assert.True(world.Revive());
        Assert.Equal(WatchpostWorld.Camp, world.Player.Position);
        Assert.Equal((100, 70.0), (world.PlayerHealth, world.Mana));
        Assert.False(world.Revive());
    }

    [Fact]
    public void TheVaultHoldsWhileTheSentinelLivesAndTheSigilCompletesTheExpeditionAtCamp()
    {
        var world = new WatchpostWorld();
        // Equips the sword through the bag index; Finish lets that action end before the walk to
        // the vault.
        Assert.True(world.UseBag(world.Bag.IndexOf("Iron sword")));
        Finish(world);
        world.Player.Relocate(new Tile(19, 7));
        world.Advance(.05);
        Assert.False(world.TryInteract());
        Assert.Contains("seal holds", world.LastMessage);
        // Melee is issued on every ready frame until the sentinel's health reaches 0.
        Until(world, () => world.EnemyHealth == 0, () => world.TryMelee());
        // The spoils lie beside the vault and are taken first; the vault on the next interaction.
        Until(world, () => world.VaultOpened, () => world.TryInteract());
        Finish(world);
        Assert.True(world.HasSigil);
        // The sigil stays in the bag: using it from there is refused.
        Assert.False(world.UseBag(world.Bag.IndexOf("Watchpost sigil")));
        // (5, 10) is a square on the route beside Camp that the last test walks; interacting there
        // turns the sigil in, and after one turn the expedition is complete with health at 100.
        world.Player.Relocate(new Tile(5, 10));
        world.Advance(.05);
        Assert.True(world.TryInteract());
        Finish(world);
        Assert.True(world.ExpeditionComplete);
        Assert.Equal(100, world.PlayerHealth);
    }

    [Fact]
    public void AMoveConfirmedWhileBusyWaitsForTheActionAndThenRuns()
    {
        var world = new WatchpostWorld();
        Assert.True(world.TryWarm(Spell.Aegis));
        // The path lists the squares to walk and leaves out the current one.
        Assert.True(world.TrySelectMove(new Tile(6, 10)));
        Assert.Equal([new Tile(4, 10), new Tile(5, 10), new Tile(6, 10)], world.SelectedPath);
        // Confirming while the warm is under way is accepted, but the player stays at Camp until
        // the action's turn is finished.
        Assert.True(world.ConfirmSelectedMove());
        Assert.Equal(WatchpostWorld.Camp, world.Player.Position);
        Finish(world);
        Assert.Equal(new Tile(6, 10), world.Player.Position);
        Assert.Null(world.SelectedDestination);
        Assert.Empty(world.SelectedPath);
    }
}
