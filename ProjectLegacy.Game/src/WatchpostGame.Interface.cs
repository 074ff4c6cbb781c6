using Microsoft.Xna.Framework;
using ProjectLegacy.Simulation;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Watchpost layout anchors: the sidebar starts at x 816, right of the 768 px wide world panel;
    /// the bag and spellbook fill the sidebar below the tabs and warmed box; the character window's
    /// seven gear slots are placed around the figure drawn at x 520-774, y 223-607.
    /// </summary>
    private const int PanelX = 816, PanelRight = 816, CharacterBagTop = 526, SpellbookTop = 560, CharacterPanelX = 296, CharacterGearTop = 386;

    /// <summary>
    /// The watchpost HUD: header controls, the sidebar (portrait, resources, hands, tabs, warmed
    /// spell and the open tab) and the hotbar, action buttons and log under the world view. The
    /// rectangles are the ones HandleInterfaceClick hit-tests.
    /// </summary>
    private void DrawInterface()
    {
        DrawBrand();
        Button(PaceButton, $"PACE {world.TurnSeconds:0.#} S", false, .8f);
        Button(ReturnButton, world.PlayerHealth == 0 ? "RETURN TO CAMP" : "INTERACT [E]", world.PlayerHealth == 0, .8f);
        Button(RestartButton, "NEW RUN [R]", false, .8f);
        Panel(new(PanelX, TileSize, 432, 792));
        Panel(new(PanelX + 16, Top, 140, 164), gold); Art("portrait", new(PanelX + 18, Top + 2, 136, 160));
        Resource("VITALITY", world.PlayerHealth, Top, Color.IndianRed);
        Resource("MANA", world.Mana, Top + 52, Color.DeepSkyBlue);
        Resource("ENDURANCE", world.Endurance, Top + 104, Color.Goldenrod);
        foreach (var (slot, title) in new[] { (PrimaryHand, "Main hand"), (SecondaryHand, "Off hand") })
        {
            Panel(slot, slot.Contains(pointerPosition) && !characterWindow ? gold : null);
            Text(title.ToUpperInvariant(), slot.X + 8, slot.Y + 4, muted, .7f);
            DrawItem(world.Gear[title], new(slot.X + 8, slot.Y + 28, 40, 40));
            Text(world.Gear[title] ?? "Fists", slot.X + 56, slot.Y + 38, ink, .75f);
        }
        Text($"TURN {world.TurnNumber} / " + (world.PlayerHealth == 0 ? "FALLEN" : world.Ready ? "READY" : $"{world.Action.ToString().ToUpperInvariant()} {world.ActionRemaining:0.0}s"),
            PanelX + 16, 358, world.Ready ? gold : Color.DeepSkyBlue, .8f);
        string[] tabs = ["BAG", "GEAR", "SPELLS", "MAP"];
        for (int i = 0; i < 4; i++) Button(Tab(i), tabs[i], selectedTab == i, .8f);
        Panel(WarmedBox, world.PreparedSpell is not null ? gold : null);
        if (world.PreparedSpell is Spell prepared)
        {
            Art(SpellAsset(prepared), new(WarmedBox.X + 14, WarmedBox.Y + 15, 64, 64));
            Text("WARMED / " + WatchpostWorld.SpellName(prepared).ToUpperInvariant(), WarmedBox.X + 92, WarmedBox.Y + 18, gold);
            Text("Double-click, then click its target to release.", WarmedBox.X + 92, WarmedBox.Y + 54, muted, .7f);
        }
        else if (world.WarmingSpell is Spell warming)
        {
            DrawSpellSigil(warming, new(WarmedBox.X + 46, WarmedBox.Y + 47), 22);
            Text("WARMING / " + WatchpostWorld.SpellName(warming).ToUpperInvariant(), WarmedBox.X + 92, WarmedBox.Y + 18, Color.DeepSkyBlue);
            Text("Ready to release when this action ends.", WarmedBox.X + 92, WarmedBox.Y + 54, muted, .7f);
        }
        else
        {
            Text("NO SPELL WARMED", WarmedBox.X + 16, WarmedBox.Y + 18, muted);
            Text("Choose a spell, then WARM [W] for one turn.", WarmedBox.X + 16, WarmedBox.Y + 54, muted, .7f);
        }
        if (selectedTab == 0) DrawBag();
        else if (selectedTab == 1) DrawGear();
        else if (selectedTab == 2) DrawSpellbook();
        else DrawMap();
        for (int i = 0; i < 4; i++)
        {
            var slot = ActionSlot(i);
            Panel(slot, selectedSpell == (Spell)i ? gold : null);
            Art(SpellAsset((Spell)i), new(slot.X + 11, slot.Y + 4, 56, 50));
            Text($"{i + 1}", slot.X + 6, slot.Y + 54, selectedSpell == (Spell)i ? gold : ink, .7f);
        }
        Button(WarmButton, "WARM [W]", world.WarmingSpell is not null, .75f);
        Button(CastButton, "RELEASE " + WatchpostWorld.SpellName(selectedSpell).ToUpperInvariant(), false, .75f);
        Button(SearchButton, "SEARCH [F]", world.Action == PlayerAction.Searching, .7f);
        Bar("SENTINEL", world.EnemyHealth, 400, 782, Color.IndianRed);
        WrappedText(world.LastMessage, new(48, 782, 340, 86), ink, .75f);
        DrawCastingCursor();
    }

    /// <summary>
    /// Leaving the lobby: quit closes the game, otherwise the sign-in screen opens again and an
    /// online session forgets its token and roster.
    /// </summary>
    private void StopGame(bool quit)
    {
        if (quit) { Exit(); return; }
        if (Online) { onlineToken = ""; roster.Clear(); onlineRosterOverview.Clear(); campaign = null; rosterIndex = 0; }
        front = FrontScreen.Login; modal = ""; textFocus = ""; deletingCharacter = false;
    }
    /// <summary>POST without a body or result, e.g. signing out with "lobby/&lt;token&gt;".</summary>
    private Task PostAsync(string path) => OnlinePost<string>("/api/" + path, new { });
    /// <summary>A lobby action such as "delete", posted to /api/lobby/&lt;action&gt;.</summary>
    private Task Lobby(string action, Dictionary<string, string> body) => OnlinePost<string>("/api/lobby/" + action, body);
}
