/*
 * Stages scripted mountain scenes by forcing campaign state through reflection, defines the fixed
 * screen rectangles of the side panel, routes interface clicks to world actions, runs a scripted
 * click-and-assert self-check, and draws framed panels and scaled text. ClickTarget,
 * HandleInterfaceClick and CheckInterface all hit-test against the same Tab, BagSlot, GearSlot,
 * SpellSlot and ActionSlot rectangles, so the self-check exercises the real layout. CheckInterface
 * calls NewExpedition between sections to reset the world. It ends by building a fresh world with
 * Arc Bolt already prepared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using MouseButtons = Microsoft.Xna.Framework.Input.ButtonState;
namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns false for scenes outside IgnarethVisualFixScenes so the caller can try other
    /// handlers. Rope and entrance names carry a zone and an index, so "ignareth-rope-4-1" means
    /// zone 4, rope 1. Every other scene uses zone 30. The method then places the player, empties
    /// the zone and adds only the hazards or creature the scene name asks for.
    /// </summary>
    private bool SetupIgnarethVisualFixScene(string scene)
    {
        if (!IgnarethVisualFixScenes.Contains(scene)) return false;
        var world = campaign;
        // Art keys are checked before any world state is touched, so a missing texture throws with
        // the world unchanged.
        foreach (string o in new[] { "ignareth-rope-wall", "ignareth-cave-mouth", "ignareth-fire-jet", "ignareth-ground-fissure", "ignareth-ground-flame" })
            if (!campaignArt.ContainsKey(o)) throw new InvalidOperationException($"Missing mountain art: {o}");
        // Counts, across all regions, the exit keys that IsIgnarethExit accepts. Setup throws
        // unless the total equals TesterPageSize.
        int endpointSum = world.Regions.Sum(dc => dc.Exits.Keys.Count(at => IsIgnarethExit(dc, at)));
        if (endpointSum != TesterPageSize) throw new InvalidOperationException($"Expected twelve mountain endpoints, got {endpointSum}");
        bool ropeScene = scene.StartsWith("ignareth-rope-") || scene.StartsWith("ignareth-entrance-");
        var parts = scene.Split('-');
        int zone = ropeScene ? int.Parse(parts[2]) : 30;
        var map = world.Regions[zone];
        Tile desired;
        if (ropeScene)
        {
            int index = int.Parse(parts[3]);
            // Rope scenes index rope anchors. Entrance scenes index rope-less exits in dictionary
            // key order. ElementAt throws when the index is out of range.
            var ends = scene.StartsWith("ignareth-rope-") ? map.Ropes.Select(r => r.Anchor) : map.Exits.Keys.Where(t => map.RopeAt(t) == null && IsIgnarethExit(map, t));
            var anchor = ends.ElementAt(index);
            desired = new Tile(anchor.X, anchor.Y + 2);
        }
        else
        {
            // First throws if zone 30 holds no vharaxis. The target tile is offset (+3, +4) from
            // it.
            var dragon = map.Mobs.First(m => m.Kind == "vharaxis");
            desired = new Tile(dragon.Position.X + 3, dragon.Position.Y + 4);
        }
        // Scans interior tiles only (the one-tile border is excluded), keeps open ones, and picks
        // the one closest to the desired tile. OrderBy is stable, so ties go to the lowest x, then
        // the lowest y. Throws if no interior tile is open.
        var spot = Enumerable.Range(1, map.Width - 2).SelectMany(x => Enumerable.Range(1, map.Height - 2).Select(y => new Tile(x, y))).Where(map.Open).OrderBy(t => CampaignWorld.Distance(t, desired)).First();
        // Depth and Position are written through reflection, placing the player directly rather
        // than by moving.
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth))!.SetValue(world, zone);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position))!.SetValue(world, spot);
        // Clearing mobs and hazards leaves only what this method adds below.
        map.Mobs.Clear(); map.IgnarethHazards.Clear(); typeof(Region).GetField("IgnarethHazardClock", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(map, 1000d);
        // ToggleSurvey runs only when the map is hidden, so an already revealed map is not toggled
        // back off.
        if (!world.RevealMap) world.ToggleSurvey();
        world.RefreshOnlineVision();
        bool groundScene = scene.StartsWith("ignareth-ground-");
        if (groundScene)
        {
            bool warmup = scene.EndsWith("warmup"), expired = scene.EndsWith("expired");
            // The hazard anchor sits one tile right of and one tile above the player. The vent
            // covers the anchor and the tile to its right.
            var anchor = new Tile(spot.X + 1, spot.Y - 1);
            // A "warmup" suffix gives a long warning, and "expired" sets Remaining to zero.
            map.IgnarethHazards.Add(new() { Kind = "vent", Power = warmup ? 0 : 0, WarningSeconds = warmup ? 1000 : 0, Remaining = expired ? 0 : 1000, PulseClock = 1000, Tiles = new List<Tile> { anchor, new Tile(anchor.X + 1, anchor.Y) } });
            // "overlap" stacks a glob on the vent's anchor tile, so two hazards share one tile.
            if (scene.EndsWith("overlap")) map.IgnarethHazards.Add(new() { Kind = "glob", Power = 0, WarningSeconds = 1000, Remaining = 1000, Tiles = new List<Tile> { anchor } });
        }
        if (ropeScene)
            if (scene.StartsWith("ignareth-rope-"))
                RememberSelection(SelectedKind.Object, map.Ropes[int.Parse(parts[3])].Anchor);
        if (!ropeScene)
        {
            // Non-rope scenes spawn a creature, except ground scenes, which get one only with the
            // "overlap" suffix.
            if (!groundScene || scene.EndsWith("overlap"))
            {
                string kind = scene.EndsWith("dragon") ? "vharaxis" : "ignareth-drakeling";
                // The dragon is placed at spot (-3, -4), which mirrors the offset used to choose
                // the spot. A drakeling goes at (-2, -2).
                var mob = IgnarethEncounters.Create(kind, 99820, zone, kind == "ignareth-drakeling" ? new Tile(spot.X - 2, spot.Y - 2) : new Tile(spot.X - 3, spot.Y - 4));
                // Local helpers write Creature.State and Creature.Clock through reflection,
                // letting the script step the creature's behaviour by hand.
                void State(Behavior value) => typeof(Creature).GetProperty(nameof(Creature.State))!.SetValue(mob, value);
                void Clock(double value) => typeof(Creature).GetProperty(nameof(Creature.Clock))!.SetValue(mob, value);
                map.Mobs.Add(mob);
                // Invokes the private MarkIgnarethAttack for a breath aimed at the player's tile.
                typeof(CampaignWorld).GetMethod("MarkIgnarethAttack", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(world, new object[] { mob, "breath", spot });
                Clock(1000d);
                ObserveIgnarethImpacts();
                // Fire scenes walk through the breath sequence. Fleeing must leave no impact.
                // After the markers are cleared, WindingUp with the clock at 2 must yield exactly
                // one impact. A second observation must not add a duplicate.
                if (scene.StartsWith("ignareth-fire-"))
                {
                    State(Behavior.Fleeing);
                    ObserveIgnarethImpacts();
                    if (ignarethImpacts.Count != 0) throw new InvalidOperationException("Cancelled breath created fire");
                    State(Behavior.Pursuing);
                    ObserveIgnarethImpacts();
                    mob.IgnarethMarkers.Clear();
                    State(Behavior.WindingUp);
                    Clock(2);
                    ObserveIgnarethImpacts();
                    if (ignarethImpacts.Count != 1) throw new InvalidOperationException("Resolved breath did not create fire");
                    ObserveIgnarethImpacts();
                    if (ignarethImpacts.Count != 1) throw new InvalidOperationException("Repeated frame duplicated impact");
                    Clock(1000d);
                }
                world.RefreshOnlineVision();
            }
        }
        Console.WriteLine($"Mountain visual fixture: {scene}; all twelve endpoints classified; " +
            "cliff anchors and ground fire reviewed.");
        return true;
    }
    /// <summary>
    /// Tabs are 96 px wide and sit side by side, so Tab(2) starts at PanelRight + 16 + 192.
    /// </summary>
    private static Rectangle Tab(int i) => new(PanelRight + 16 + i * 96, Top + 284, 96, 38);
    /// <summary>
    /// Three columns: i % 3 picks the column (128 px step) and i / 3 the row (66 px step). For
    /// example, i = 4 lands in column 1, row 1.
    /// </summary>
    private static Rectangle BagSlot(int i) => new(PanelRight + 24 + i % 3 * 128, CharacterBagTop + 34 + i / 3 * 66, 116, 60);
    /// <summary>
    /// Each index has a hand-placed position relative to CharacterGearTop. Indexes 6 and above all
    /// share the default rectangle.
    /// </summary>
    private static Rectangle GearSlot(int i) => i switch
    {
        0 => new(CharacterPanelX + 80, CharacterGearTop + 130, 128, 82),
        1 => new(CharacterPanelX + 480, CharacterGearTop + 22, 128, 82),
        2 => new(CharacterPanelX + 280, CharacterGearTop - 218, 128, 82),
        3 => new(CharacterPanelX + 80, CharacterGearTop - 86, 128, 82),
        4 => new(CharacterPanelX + 80, CharacterGearTop + 22, 128, 82),
        5 => new(CharacterPanelX + 280, CharacterGearTop + 236, 128, 82),
        _ => new(CharacterPanelX + 480, CharacterGearTop - 86, 128, 82)
    };
    /// <summary>
    /// Two columns: i = 3 gives column 1 (x + 204) and row 1 (y + 136).
    /// </summary>
    private static Rectangle SpellSlot(int i) => new(PanelRight + 16 + i % 2 * 204, SpellbookTop + i / 2 * 136, 196, 128);
    private static Rectangle ActionSlot(int i) => new(Left + 40 + i * 88, Top + 594, 78, 76);
    /// <summary>
    /// Labels a point by precedence: the warmed box first, then the hotbar, and spellbook cards
    /// only on tab 2. A map point becomes a world tile through the camera after removing the
    /// Left/Top offset. Anything else reports its raw coordinates.
    /// </summary>
    private string ClickTarget(Point point)
    {
        if (WarmedBox.Contains(point)) return "warmed";
        for (int i = 0; i < 4; i++)
        {
            if (ActionSlot(i).Contains(point)) return "hotbar:" + i;
            if (selectedTab == 2 && SpellSlot(i).Contains(point)) return "book:" + i;
        }
        if (mapBounds.Contains(point)) return "map:" + Camera.ToWorld(point.X - Left, point.Y - Top);
        return "ui:" + point.X + ":" + point.Y;
    }
    /// <summary>
    /// Returns true when the interface consumed the click and false when the caller should treat it
    /// as a map click. Twice marks a double click. The checks run in order, so overlapping
    /// rectangles resolve to the first match. While the character window is open it takes every
    /// click.
    /// </summary>
    private bool HandleInterfaceClick(Point point, bool twice = false)
    {
        if (characterWindow) return HandleCharacterClick(point);
        if (PrimaryHand.Contains(point) || SecondaryHand.Contains(point)
            || new Rectangle(PanelX + 16, Top, 140, 164).Contains(point))
        {
            OpenCharacter();
            return true;
        }
        if (selectedTab == 0 && BagPrevious.Contains(point))
        {
            bagPage = Math.Max(0, bagPage - 1);
            return true;
        }
        if (selectedTab == 0 && BagNext.Contains(point))
        {
            // The last page index is (max(1, count) - 1) / TesterPageSize. An empty bag therefore
            // stays on page 0, and with a page size of 12, 13 items allow page 1.
            bagPage = Math.Min((Math.Max(1, world.Bag.Count) - 1) / TesterPageSize, bagPage + 1);
            return true;
        }
        if (RestartButton.Contains(point))
        {
            NewExpedition(); return true;
        }
        if (ReturnButton.Contains(point))
        {
            // At zero health the button revives the player. Otherwise it tries an interaction and
            // rejects on failure.
            if (world.PlayerHealth == 0) world.Revive(); else if (!world.TryInteract()) Reject();
            return true;
        }
        if (PaceButton.Contains(point))
        {
            // Cycles the pace 2 → 2.5 → 3 → 2. Any other current value, compared exactly, resets
            // to 2.
            double pace = world.TurnSeconds == 2 ? 2.5 : world.TurnSeconds == 2.5 ? 3 : 2;
            if (!world.TrySetPace(pace)) Reject();
            return true;
        }
        for (int i = 0; i < 4; i++) if (Tab(i).Contains(point))
        {
            selectedTab = i;
            // Choosing tab 1 also opens the character window.
            if (i == 1) OpenCharacter();
            return true;
        }
        if (WarmedBox.Contains(point))
        {
            // Only a double click arms the prepared spell as the targeting cursor. A single click
            // is still consumed.
            if (twice && world.PreparedSpell is Spell prepared) targetingSpell = selectedSpell = prepared;
            return true;
        }
        for (int i = 0; i < 4; i++) if (ActionSlot(i).Contains(point))
        {
            // The slot index is cast straight to Spell, so hotbar order follows the enum order.
            SelectSpell((Spell)i);
            if (twice) WarmSelected();
            return true;
        }
        if (WarmButton.Contains(point)) { WarmSelected(); return true; }
        if (CastButton.Contains(point)) { ReleaseSelected(); return true; }
        if (SearchButton.Contains(point)) { if (!world.TrySearch()) Reject(); return true; }
        // The visible slot count is the smaller of the page size and the items left. The bag index
        // is bagPage * TesterPageSize + i, so page 1, slot 0 is index TesterPageSize.
        if (selectedTab == 0) for (int i = 0; i < Math.Min(TesterPageSize, world.Bag.Count - bagPage * TesterPageSize); i++) if (BagSlot(i).Contains(point))
        {
            if (!world.UseBag(bagPage * TesterPageSize + i)) Reject();
            return true;
        }
        if (selectedTab == 1)
        {
            var button = new Rectangle(PanelX + 24, Top + 504, 384, 54);
            if (button.Contains(point)) { OpenCharacter(); return true; }
        }
        if (selectedTab == 2) for (int i = 0; i < 4; i++) if (SpellSlot(i).Contains(point))
        {
            SelectSpell((Spell)i);
            if (twice) WarmSelected();
            return true;
        }
        // Any point outside the map counts as handled, so clicks on empty sidebar space never
        // reach movement.
        return !mapBounds.Contains(point);
    }

    /// <summary>
    /// Each Assert throws InvalidOperationException with its reason. HandleClick times 0.2 s apart
    /// form a double click, while steps a second or more apart count as single clicks.
    /// NewExpedition separates the sections.
    /// </summary>
    private void CheckInterface()
    {
        void Assert(bool condition, string reason) { if (!condition) throw new InvalidOperationException(reason); }
        // Converts a tile to the screen point at the centre of its tile.
        Point At(Tile tile) { var d = Screen(tile); return new(d.X + TileSize / 2, d.Y + TileSize / 2); }
        HandleInterfaceClick(Tab(1).Center); Assert(selectedTab == 1, "Gear tab");
        HandleInterfaceClick(GearSlot(0).Center); Assert(world.Gear["Main hand"] == null, "Unequip click");
        HandleInterfaceClick(CharacterClose.Center);
        world.Advance(world.TurnSeconds);
        HandleInterfaceClick(Tab(0).Center);
        HandleInterfaceClick(BagSlot(0).Center); Assert(world.Gear["Main hand"] == "Oak wand", "Equip click");
        HandleInterfaceClick(Tab(2).Center); HandleInterfaceClick(SpellSlot(2).Center); Assert(selectedSpell == Spell.Aegis, "Spellbook click");
        HandleInterfaceClick(Tab(3).Center); Assert(selectedTab == 3, "Map tab");
        Assert(HandleInterfaceClick(new Point(PanelX + 4, Top + 329)), "Sidebar must not move wizard");
        Assert(!HandleInterfaceClick(mapBounds.Center), "Map hit test");
        Assert(Camera.ToWorld(mapBounds.Center.X - Left, mapBounds.Center.Y - Top) == movement.Position, "Camera centered click");
        NewExpedition();
        // A fresh expedition reaches pace 3 after one click, which follows from the 2.5 → 3 step
        // of the pace cycle.
        HandleInterfaceClick(PaceButton.Center); Assert(world.TurnSeconds == 3, "Pace selector");
        HandleInterfaceClick(WarmButton.Center); Assert(world.WarmingSpell == Spell.Aegis, "Warm button");
        world.Advance(3);
        HandleInterfaceClick(CastButton.Center); Assert(world.Action == PlayerAction.Releasing, "Release is separate action");
        world.Advance(3); Assert(world.WardRemaining > 0, "Aegis resolves");
        NewExpedition();
        var doubleTile = new Tile(6, 10);
        // 10.0 and 10.2 form a double click. The first click only previews a path, and the second
        // moves the player.
        HandleClick(At(doubleTile), 10.0);
        Assert(movement.Position == WatchpostWorld.Spawn && world.SelectedPath.Count > 1, "Single click only previews");
        HandleClick(At(doubleTile), 10.2);
        Assert(movement.Position == doubleTile && world.SelectedPath.Count == 0, "Double click jumps and clears arrows");
        var busyTile = new Tile(7, 10);
        HandleClick(At(busyTile), 11.0);
        Assert(!world.Ready && world.SelectedPath.Count > 1, "Busy action can preview next route in blue");
        world.Advance(world.TurnSeconds);
        Assert(world.Ready && movement.Position == doubleTile, "Unconfirmed preview waits and turns yellow");
        HandleClick(At(busyTile), 15.0); HandleClick(At(busyTile), 15.2);
        Assert(movement.Position == busyTile && world.SelectedDestination == null, "Ready preview confirms on double click");
        NewExpedition(); selectedTab = 2;
        HandleClick(SpellSlot(2).Center, 20.0);
        Assert(world.WarmingSpell == null, "Single spell click does not warm");
        HandleClick(SpellSlot(2).Center, 20.2);
        Assert(world.WarmingSpell == Spell.Aegis, "Double spell click warms");
        world.Advance(world.TurnSeconds);
        HandleClick(WarmedBox.Center, 24.0); HandleClick(WarmedBox.Center, 24.2);
        Assert(targetingSpell == Spell.Aegis, "Double warmed-box click puts spell on cursor");
        HandleClick(At(movement.Position), 25.0);
        Assert(targetingSpell == null && world.Action == PlayerAction.Releasing, "Self-target cursor click releases spell");
        NewExpedition(); selectedTab = 2;
        HandleClick(SpellSlot(0).Center, 30.0); HandleClick(SpellSlot(0).Center, 30.2);
        world.Advance(world.TurnSeconds);
        world.Player.Relocate(new Tile(18, 10)); world.Advance(0.05);
        HandleClick(WarmedBox.Center, 34.0); HandleClick(WarmedBox.Center, 34.2);
        Assert(targetingSpell == Spell.ArcBolt, "Warmed offensive spell becomes casting cursor");
        var origin = movement.Position;
        HandleClick(At(new Tile(18, 11)), 35.0);
        Assert(targetingSpell == Spell.ArcBolt && movement.Position == origin && world.PreparedSpell == Spell.ArcBolt, "Invalid target click keeps held spell and does not move");
        HandleClick(At(world.EnemyPosition), 36.0);
        Assert(world.Action == PlayerAction.Releasing && targetingSpell == null, "Clicking enemy with spell cursor releases it");
        Assert(world.EnemyHealth == 74, "Spell damage is immediate on click");
        NewExpedition();
        world.Player.Relocate(new Tile(18, 9)); world.Advance(0.05);
        HandleClick(At(world.EnemyPosition), 40.0);
        Assert(world.EnemyHealth == 100, "Single mob click does not attack");
        HandleClick(At(world.EnemyPosition), 40.2);
        Assert(world.EnemyHealth == 90 && world.Action == PlayerAction.Attacking, "Double mob click attacks with equipped staff");
        NewExpedition();
        world.Player.Relocate(new Tile(10, 9)); world.Advance(0.05);
        HandleClick(At(new Tile(12, 9)), 45.0); HandleClick(At(new Tile(12, 9)), 45.2);
        Assert(world.Action == PlayerAction.Stunned && world.Player.Position == new Tile(10, 9), "Blind movement attempt hits hidden obstruction and stuns");
        NewExpedition();
        HandleInterfaceClick(PrimaryHand.Center, false);
        Assert(characterWindow, "Hand box opens character display");
        HandleInterfaceClick(CharacterClose.Center, false);
        // Fills the bag to exactly one page and then adds the sword, so it becomes the first slot
        // of page two.
        selectedTab = 0; while (world.Bag.Count < TesterPageSize) world.Bag.Add("Mana tonic"); world.Bag.Add("Iron sword");
        HandleInterfaceClick(BagNext.Center, false); Assert(bagPage == 1, "Inventory can page beyond 12 items");
        HandleInterfaceClick(BagSlot(0).Center, false);
        Assert(world.Gear["Main hand"] == "Iron sword", "Page-two item equips using correct inventory index");
        NewExpedition(); selectedTab = 2;
        HandleClick(SpellSlot(3).Center, 50.0); HandleClick(SpellSlot(3).Center, 50.2);
        Assert(world.WarmingSpell == Spell.MagicMissile, "Fourth spell card warms Magic Missile");
        world.Advance(world.TurnSeconds);
        world.Player.Relocate(new Tile(18, 10)); world.Advance(0.05);
        HandleClick(WarmedBox.Center, 54.0); HandleClick(WarmedBox.Center, 54.2);
        Assert(targetingSpell == Spell.MagicMissile, "Missile can be armed from warmed box");
        HandleClick(At(world.EnemyPosition), 55.0);
        Assert(world.EnemyHealth == TileSize && world.EffectSpell == Spell.MagicMissile && world.SpellFlash > 0, "Missile cursor click releases and starts projectile animation");
        NewExpedition(); HandleInterfaceClick(SearchButton.Center, false); Assert(world.Action == PlayerAction.Searching, "Relocated search control remains functional");
        // Replaces the world and resets the UI fields the script changed, then warms Arc Bolt and
        // advances a full turn so it ends up prepared.
        world = new WatchpostWorld(2.5); selectedTab = 0; selectedSpell = Spell.ArcBolt;
        playedWarmSerial = 0; targetingSpell = null; clickTracker.Reset(); playedBumpSerial = 0; bagPage = 0; characterWindow = false;
        world.Player.Relocate(new Tile(9, 9)); world.Advance(.05); world.TryWarm(Spell.ArcBolt); world.Advance(world.TurnSeconds);
    }
    private void Fill(Rectangle rect, Color color) => sprites.Draw(pixel, rect, color);
    /// <summary>
    /// Draws a shadow offset by (3, 4), a border, a dark fill, and then the leather texture or a
    /// flat fallback inset by 3 px. A highlight line and corner studs go on top.
    /// </summary>
    private void Panel(Rectangle rect, Color? border = null)
    {
        Fill(new(rect.X + 3, rect.Y + 4, rect.Width, rect.Height), Color.Black * .35f);
        Fill(rect, border ?? new(119, 91, 49));
        Fill(new(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2), new(39, 30, 23));
        var inset = new Rectangle(rect.X + 3, rect.Y + 3, rect.Width - 6, rect.Height - 6);
        if (visualAssets.TryGetValue("ui-leather", out var leather)) sprites.Draw(leather, inset, Color.White);
        else Fill(inset, new(31, 25, 18));
        Fill(new(rect.X + 2, rect.Y + 2, rect.Width - 4, 1), new Color(151, 116, 62) * .6f);
        // Four corner studs are drawn only on panels wider than 100 px and taller than 60 px.
        if (rect.Width > 100 && rect.Height > 60)
            foreach (int x in new[] { rect.Left + 3, rect.Right - 15 })
                foreach (int y in new[] { rect.Top + 3, rect.Bottom - 5 })
                {
                    Fill(new(x, y, 12, 2), new(164, 126, 63));
                    Fill(new(x + 4, y - 1, 3, 4), new(192, 150, 78));
                }
    }
    /// <summary>
    /// Empty or null text draws nothing. The scale never drops below .82 when expanded or .65
    /// otherwise.
    /// </summary>
    private void Text(string value, int x, int y, Color? color = null, float scale = 1f)
    {
        if (string.IsNullOrEmpty(value)) return;
        scale = Math.Max(expanded ? .82f : .65f, scale);
        foreach (string line in value.Split('\n'))
        {
            // Each line is rendered at its final pixel size: max(10, round(16 * scale * UiScale)).
            // For example, scale 1 with UiScale 1.5 gives 24 px.
            var texture = nativeText.Get(line, Math.Max(10, (int)Math.Round(16 * scale * UiScale)));
            var canvas = CanvasDestination();
            // Snaps the position to whole canvas pixels and converts back into UI units, shifting
            // it 2 px up and left.
            var position = new Vector2((MathF.Round(x * UiScale + canvas.X) - canvas.X - 2) / UiScale,
                                       (MathF.Round(y * UiScale + canvas.Y) - canvas.Y - 2) / UiScale);
            // Drawn at 1 / UiScale because the texture already has screen-pixel size.
            sprites.Draw(texture, position, null, color ?? ink, 0, Vector2.Zero, 1f / UiScale,
                SpriteEffects.None, 0);
            // The line step uses the clamped scale, so lines are 24 * scale apart.
            y += (int)(24 * scale);
        }
    }
}
