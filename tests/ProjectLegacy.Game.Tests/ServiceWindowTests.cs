/*
 * Drives the game's private merchant-click, key-capture and per-frame update handlers directly,
 * after swapping a test-built campaign world into the game. Each test sets private fields by
 * reflection to put the hero or the open window into a known state, invokes one handler, then
 * reads private fields back to check what changed. The region array is generated lazily once and
 * handed to every test's new CampaignWorld.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game.Tests;

/// <summary>
/// Clicks in the merchant window (WatchpostGame.FrontierWindowClicks.cs), key capture in SETTINGS (WatchpostGame.ElementalSceneAndCharacterWindow.cs)
/// and Escape in the spellbook (WatchpostGame.CampaignUpdate.cs), through the game's own handlers on an offline campaign world. The game is constructed but never run;
/// its private members are reached by reflection. Needs a display for SDL (tests/run.sh). It shares one collection
/// with TellTests, so no two games are constructed at once in the test process.
/// </summary>
[Collection(nameof(WatchpostGame))]
public sealed class ServiceWindowTests : IDisposable
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Static and lazy, so region generation runs only for the first test that needs it and later
    /// instances reuse the same array.
    /// </summary>
    static readonly Lazy<Region[]> Regions = new(() => new CampaignWorld(Choice()).Regions);
    readonly WatchpostGame game = new();
    readonly CampaignWorld world = new(Choice(), regions: Regions.Value);

    /// <summary>
    /// Replaces the game's "campaign" field with this test's world, so every handler invoked below
    /// acts on it.
    /// </summary>
    public ServiceWindowTests() => Set("campaign", world);
    public void Dispose() => game.Dispose();

    static CharacterChoice Choice() => new("Tess", Profession.Wizard, 0, CharacterChoice.Preset(Profession.Wizard));
    object? Field(string name) => typeof(WatchpostGame).GetField(name, Private)!.GetValue(game);
    void Set(string name, object? value) => typeof(WatchpostGame).GetField(name, Private)!.SetValue(game, value);
    bool Click(Point p) => (bool)typeof(WatchpostGame).GetMethod("ClickFrontierModal", Private)!.Invoke(game, [p])!;
    /// <summary>
    /// Screen point of a sell row: x is always 754; rows start at y 265 and are 42 apart, so row 0
    /// gives (754, 283) and row 1 gives (754, 325).
    /// </summary>
    static Point SellRow(int row) => new(154 + 500 + 100, 265 + row * 42 + 18);

    void StandBeside(int depth, Func<Resident, bool> who)
    {
        var region = world.Regions[depth];
        var npc = region.Residents.First(who);
        // Scans the 5x5 square around the resident, row by row from its top-left, for the first
        // open tile at Distance 1; First throws if none exists.
        var spot = Enumerable.Range(-2, 5).SelectMany(dy => Enumerable.Range(-2, 5).Select(dx => new Tile(npc.Position.X + dx, npc.Position.Y + dy)))
            .First(t => CampaignWorld.Distance(t, npc.Position) == 1 && region.Open(t));
        // Depth and Position are written through their setters by reflection, and vision is
        // refreshed only after both are set.
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth))!.SetValue(world, depth);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position))!.SetValue(world, spot);
        world.RefreshOnlineVision();
        Set("modal", "merchant");
    }

    [Fact]
    public void ARareItemsSellRowAsksFirstFastRareSellSellsAtOnceAndALockedItemStays()
    {
        StandBeside(0, n => n.Service == Service.Merchant);
        world.Hero.Bag.Clear();
        world.Hero.Bag["orb-vigor"] = 3;
        var coins = world.Hero.Coins;

        // The first click on a rare item only records it as the pending sale target; the bag still
        // holds 3.
        Assert.True(Click(SellRow(0)));
        Assert.Equal("orb-vigor", Field("rareSaleTarget"));
        Assert.Equal(3, world.Hero.Bag["orb-vigor"]);

        // With no pending target and fastRareSell on, the same click sells one unit at once, 3 to
        // 2, and adds coins.
        Set("rareSaleTarget", null);
        Set("fastRareSell", true);
        Click(SellRow(0));
        Assert.Equal(2, world.Hero.Bag["orb-vigor"]);
        Assert.True(world.Hero.Coins > coins);

        // After the item is locked, a further click leaves the count at 2.
        world.SetItemSaleLock("orb-vigor", true);
        Click(SellRow(0));
        Assert.Equal(2, world.Hero.Bag["orb-vigor"]);
    }

    [Fact]
    public void SpeakWithTorvinOpensTheSmithsConversation()
    {
        StandBeside(27, n => n.Role == "ignareth-smith");
        // Click point for speaking with the smith found at depth 27 by role.
        Click(new Point(430, 205));
        Assert.Equal("Torvin Halbrand", ((Resident)Field("conversationNpc")!).Name);
    }

    [Fact]
    public void KeyFiveStaysWithTheActionBar()
    {
        Set("modal", "settings");
        Set("bindingCapture", "Loot");
        // Pressing D5 while capturing for Loot leaves Loot on L and sets a reserved-key message.
        typeof(WatchpostGame).GetMethod("CaptureBinding", Private)!.Invoke(game, [new KeyboardState(Keys.D5)]);
        Assert.Equal(Keys.L, ((Dictionary<string, Keys>)Field("keyBindings")!)["Loot"]);
        Assert.StartsWith("That key is reserved", (string)Field("bindingMessage")!);
    }

    [Fact]
    public void EscapeHeldOverFramesClosesTheInspectedSpellButNotTheSpellbook()
    {
        ((IGraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager))!).CreateDevice();
        // Marks the platform active and puts Escape into MonoGame's static keyboard key list, so
        // UpdateCampaign reads it as held.
        var platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", Private)!.GetValue(game)!;
        platform.GetType().GetProperty("IsActive")!.SetValue(platform, true);
        var keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Set("bypassAudio", true);
        // double.MaxValue keeps the next preferences check beyond any game time these frames
        // reach.
        Set("preferencesNextCheck", double.MaxValue);
        Set("front", FrontScreen.Playing);
        Set("modal", "spellbook");
        Set("inspectedBookAbility", Catalog.Abilities[0]);
        keys.Add(Keys.Escape);
        // The finally removes Escape from the static list even if an update throws, so it cannot
        // stay pressed for other tests.
        try
        {
            // Escape is held for three frames; the asserts require the inspected spell to close
            // while the spellbook modal survives the later frames.
            for (var frame = 0; frame < 3; frame++)
                typeof(WatchpostGame).GetMethod("UpdateCampaign", Private)!.Invoke(game, [new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60d))]);
        }
        finally { keys.Remove(Keys.Escape); }
        Assert.Null(Field("inspectedBookAbility"));
        Assert.Equal("spellbook", Field("modal"));
    }
}
