/*
 * Draws the right-hand sidebar widgets, the casting cursor, the header artwork and the footer help
 * line at fixed pixel positions on a 1280×900 layout, using the shared Panel, Fill, Text and
 * DrawLine helpers. Hover highlights test pointerPosition and are switched off while
 * characterWindow is open. It also builds test scenes for interface versions 15 to 17. Each setup
 * method returns false for a scene name it does not own; otherwise it moves the campaign to town,
 * changes UI and world state (some of it private, through reflection) and throws an exception when
 * a checked layout or behaviour does not match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Draws a panel button whose look depends on its state: selected wins over hover, and hover is
    /// ignored while the character window is open.
    /// </summary>
    private void Button(Rectangle rect, string label, bool selected = false, float scale = 1f)
    {
        bool hover = !characterWindow && rect.Contains(pointerPosition);
        // A null border colour passes the panel's default styling through to Panel.
        Panel(rect, selected ? gold : hover ? new Color(230,193,123) : null);
        if (hover) Fill(new Rectangle(rect.X + 2, rect.Y + 2, rect.Width - 4, rect.Height - 4), new Color(220,172,87) * 0.13f);
        if (selected) Fill(new Rectangle(rect.X + 1, rect.Y + 1, 3, rect.Height - 2), gold);
        // Centres the label for a 22-pixel text line. A 54-high button gives (54-22)/2 = 16, so
        // the text starts 16 pixels below the top.
        Text(label, rect.X + 10, rect.Y + (rect.Height - 22) / 2, selected ? gold : ink, scale);
    }
    /// <summary>
    /// Draws a labelled 0–100 gauge with its numeric reading to the right of the label.
    /// </summary>
    private void Bar(string label, double value, int x, int y, Color color)
    {
        Text(label, x, y, muted); Text($"{(int)value}/100", x + 278, y);
        Fill(new Rectangle(x, y + 25, 368, 10), new(10,15,23));
        // The fill width is 368 times the clamped fraction. A value of 45 gives 165 pixels after
        // truncation, and 150 is capped at the full 368, so out-of-range values never overflow the
        // track.
        Fill(new Rectangle(x, y + 25, (int)(368 * Math.Clamp(value / 100, 0, 1)), 10), color);
    }

    private void DrawBag()
    {
        // Keeps the page index valid after the bag shrinks. 25 items give (25-1)/12 = 2, so pages
        // 0 to 2 are allowed; an empty bag is treated as one item, so the only page is 0.
        bagPage = Math.Clamp(bagPage, 0, (Math.Max(1, world.Bag.Count) - 1) / 12);
        Text($"PACK / {world.Bag.Count} ITEMS / {world.Gold} COINS", 840, 539, muted, 0.85f);
        for (var i = 0; i < 12; i++)
        {
            var cell = BagSlot(i); Panel(cell);
            // Maps the visible cell to its bag index. Cell 3 on page 2 is item 27.
            var itemIndex = bagPage * 12 + i;
            // Empty cells past the end still get their frame from the line above but show no item.
            if (itemIndex >= world.Bag.Count) continue;
            var identifier = world.Bag[itemIndex];
            if (cell.Contains(pointerPosition) && !characterWindow) Fill(new Rectangle(cell.X + 2,cell.Y + 2,cell.Width - 4,cell.Height - 4), new Color(67,174,186) * .18f);
            DrawItem(identifier, new Rectangle(cell.X + 42, cell.Y + 1, 32, 32));
            Text(identifier, cell.X + 6, cell.Y + 32, ink, 0.7f);
        }
        Button(BagPrevious, "<", scale: .8f); Button(BagNext, ">", scale: .8f);
        // Uses the same page-count formula as the clamp above, so 25 items read as "PAGE x/3".
        Text($"PAGE {bagPage + 1}/{(Math.Max(1, world.Bag.Count)-1)/12+1} / CLICK TO EQUIP", 892, 831, gold, .75f);
        Text("Changing gear or using items: 1 action.", 840, 853, muted, 0.85f);
    }
    /// <summary>
    /// Shows only static hints. Equipment itself is edited in the character window.
    /// </summary>
    private void DrawGear()
    {
        Text("CHARACTER EQUIPMENT", 840, 548, gold);
        Button(new(840, 600, 384, 54), "OPEN CHARACTER [C]");
        Text("Hat / torso / hands / feet / ring", 840, 686, muted, .85f);
        Text("Primary weapon / secondary item", 840, 720, muted, .85f);
        Text("Click portrait or hand boxes to open.", 840, 785, ink, .85f);
    }
    private void DrawMap()
    {
        Text("EXPLORED WATCHPOST / [M]", 840, 543, gold);
        // Each explored tile is an 11-pixel square on a 12-pixel grid, leaving a 1-pixel gap. Tile
        // (3,2) lands at (916,603). Open tiles in view are lighter than open tiles out of view,
        // and closed tiles are grey.
        foreach (var tile in world.Explored) Fill(new Rectangle(880 + tile.X * 12, 579 + tile.Y * 12, 11,11), world.IsOpen(tile) ? (world.Visible.Contains(tile) ? new Color(92,112,104) : new Color(46,58,59)) : new Color(112,114,120));
        // Markers are inset by 2 pixels and appear only on explored tiles, so unseen places are
        // not revealed.
        void Marker(Tile t, Color color) { if (world.Explored.Contains(t)) Fill(new Rectangle(880 + t.X * 12 + 2, 579 + t.Y * 12 + 2, 9, 9), color); }
        Marker(WatchpostWorld.Camp, Color.Gold);
        // The cache marker disappears once the vault has been opened.
        if (!world.VaultOpened) Marker(WatchpostWorld.Cache, gold);
        foreach (var pile in world.Loot) Marker(pile.Position, Color.Orange);
        // The enemy is marked only while it is currently visible and still has health.
        if (world.Visible.Contains(world.EnemyPosition) && world.EnemyHealth > 0) Marker(world.EnemyPosition, Color.IndianRed);
        // The player marker is drawn last so it paints over any other marker on the same tile.
        Marker(movement.Position, Color.DeepSkyBlue);
        Text("BLUE you / GOLD camp / ORANGE pack", 840, 800, muted, .85f);
        // The objective line moves from finding the vault, to returning the sigil, to complete.
        Text(world.ExpeditionComplete ? "Sigil delivered. Expedition complete." : world.HasSigil ? "Return the sigil to camp." : "Find the sealed eastern vault.", 840, 825, gold, .85f);
        Text("Search unusual stonework [F].", 840, 850, muted, .85f);
    }

    /// <summary>
    /// Draws crosshair feedback only while a spell is being targeted; the pattern match exits when
    /// no spell is pending.
    /// </summary>
    private void DrawCastingCursor()
    {
        if (targetingSpell is not { } spell) return;
        var point = pointerPosition;
        var color = spell == Spell.MagicMissile ? new Color(193, 137, 255) : spell == Spell.Mend ? gold : spell == Spell.ArcBolt ? Color.DeepSkyBlue : Color.LightSeaGreen;
        DrawLine(new Vector2(point.X - 12, point.Y), new Vector2(point.X + 12, point.Y), color, 3);
        DrawLine(new Vector2(point.X, point.Y - 12), new Vector2(point.X, point.Y + 12), color, 3);
        Fill(new Rectangle(point.X - 3, point.Y - 3, 7, 7), Color.White);
        // Clamps the label so it stays on screen near the right and bottom edges; the x position
        // stops at 1130.
        Text(WatchpostWorld.SpellName(spell).ToUpperInvariant(), Math.Clamp(point.X + 17, 0, 1280 - 150), Math.Clamp(point.Y + 12, 0, 900 - 30), color);
    }
    private void DrawBrand()
    {
        var cap = new Color(215, 181, 122);
        DrawLine(new Vector2(45, 14), new(65, 37), gold, 2f); DrawLine(new Vector2(65, 37), new Vector2(45, 63), gold, 2f);
        DrawLine(new Vector2(45, 63), new Vector2(25, 37), cap, 2f); DrawLine(new Vector2(25, 37), new Vector2(45, 14), cap, 2f);
        DrawLine(new Vector2(45, 25), new Vector2(45, 51), cap, 3f);
        Text("ZENNEVO", 82, 9, gold, 2.15f); Text("E C H O E S  O F  T H E  V E I L", 84, 51, muted, .7f);
        Text("THE RUINED", 410, 20, ink, .85f); Text("WATCHPOST", 410, 40, new Color(215,181,122), .85f);
        Fill(new(24,73,1224,1), new(119,91,49)); Text("ZENNEVO · ECHOES OF THE VEIL", 24, 879, muted, .65f);
    }
    /// <summary>
    /// Draws a small icon for a spell around a centre point. Arc bolt gets a zig-zag, magic missile
    /// a cross, and every other spell a shield outline.
    /// </summary>
    private void DrawSpellSigil(Spell spell, Point point, int radius)
    {
        var color = spell == Spell.MagicMissile ? new Color(193,137,255) : spell == Spell.Mend ? gold : spell == Spell.Aegis ? new Color(111,227,175) : new Color(105,199,255);
        var center = new Vector2(point.X, point.Y);
        // The zig-zag ends reach radius pixels above and below the centre, so radius sets the icon
        // height.
        if (spell == Spell.ArcBolt) { DrawLine(center + new Vector2(4,-radius), center + new Vector2(-7,2), color, 3); DrawLine(center + new Vector2(-7,2), center + new Vector2(7,-2), color, 3); DrawLine(center + new Vector2(7,-2), center + new Vector2(-4,radius), color, 3); }
        else if (spell == Spell.MagicMissile) { DrawLine(center + new Vector2(0,-radius), center + new Vector2(0,radius), color, 4); DrawLine(center + new Vector2(-radius,0), center + new Vector2(radius,0), color, 4); }
        else { DrawLine(center + new Vector2(-radius,-radius), center + new Vector2(radius,-radius), color, 2); DrawLine(center + new Vector2(-radius,-radius), center + new Vector2(-radius,1), color, 2); DrawLine(center + new Vector2(radius,-radius), center + new Vector2(radius,1), color, 2); DrawLine(center + new Vector2(-radius,1), center + new Vector2(0,radius), color, 2); DrawLine(center + new Vector2(radius,1), center + new Vector2(0,radius), color, 2); }
    }
    /// <summary>
    /// Chooses one help line by priority: the character window first, then the hovered control,
    /// then a hovered filled bag cell on tab 0. Otherwise the default text stays.
    /// </summary>
    private void DrawContextHelp()
    {
        var text = "Click to preview / double-click to move / C character / V audio";
        if (characterWindow) text = "Equipment stays live: click a slot to remove gear / Esc closes";
        else if (WarmedBox.Contains(pointerPosition)) text = "Double-click your warmed spell, then click its target to release instantly.";
        else if (PrimaryHand.Contains(pointerPosition) || SecondaryHand.Contains(pointerPosition)) text = "Click to inspect your character and equipment.";
        else if (PaceButton.Contains(pointerPosition)) text = "Turn pace: 2 / 2.5 / 3 seconds. Change when ready and out of combat.";
        else if (RestartButton.Contains(pointerPosition)) text = "New run resets this expedition, including equipment and progress.";
        else if (selectedTab == 0) for (var i = 0; i < 12; i++) { var item = bagPage * 12 + i; if (BagSlot(i).Contains(pointerPosition) && item < world.Bag.Count) text = $"{world.Bag[item]} / Click to equip or use / costs one action"; }
        Text(text, 205, 879, new Color(198,179,148), .75f);
    }
    private bool SetupInterfaceV15Scene(string scene)
    {
        // Returns false for scene names outside the v15 set so another setup method can try them.
        if (!InterfaceV15Scenes.Contains(scene)) return false;
        var c = campaign; c.Test("town");
        var sage = c.Map.Residents.Single(n => n.Name == "Sage Elowen");
        // Puts the hero one tile below the named resident by setting the Position property through
        // reflection.
        typeof(CampaignWorld).GetProperty("Position")!.SetValue(c, new Tile(sage.Position.X, sage.Position.Y + 1));
        // Calls the non-public UpdateVision with true so visibility is recomputed for the new
        // position.
        typeof(CampaignWorld).GetMethod("UpdateVision", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(c, [true]);
        if (scene == "v15-town-atlas") { EnsureChartContext(); atlasRegion = 0; atlasTown = true; modal = "atlas"; }
        // Travels with TestTravel(20) and returns to town before opening the atlas dropdown.
        if (scene == "v15-world-dropdown") { c.TestTravel(20); c.Test("town"); EnsureChartContext(); atlasDropdown = true; modal = "atlas"; }
        if (scene == "v15-target-npc") { SelectWorldObject(sage.Position, false); sidebarTab = 1; }
        if (scene == "v15-bag-header") sidebarTab = 0;
        // Dialogue scenes open the conversation; the quest scene picks the first topic that
        // carries a quest id. Setting parchmentOpened one unit before uiTime backdates the
        // parchment opening.
        if (scene is "v15-onboarding" or "v15-topics" or "v15-quest") { BeginConversation(sage); if (scene == "v15-topics") conversationTopics = true; if (scene == "v15-quest") SelectConversationTopic(c.ConversationTopics(sage).First(t => t.QuestId is not null)); parchmentOpened = uiTime - 1; }
        // Tester scenes map the suffix to a category (items 2, controls 4, otherwise 0), assert
        // 8-pixel gaps between header buttons, then check GM filtering. With only hideSelf, the
        // only entry is hide and category 2 is refused; with no capabilities, nothing opens. The
        // finally block restores the server field, capabilities and category even when a check
        // throws.
        if (scene.StartsWith("v15-tester")) { testerCategory = scene.EndsWith("items") ? 2 : scene.EndsWith("controls") ? 4 : 0; testerPage = 0; testerSearch = scene.EndsWith("items") ? "ring" : ""; modal = "tester"; if (CharacterMenuButton.Left != 816 || ExitWorldButton.Right != 1248 || RingsButton.Left - CharacterMenuButton.Right != 8 || SettingsButton.Left - RingsButton.Right != 8 || ExitWorldButton.Left - SettingsButton.Right != 8 || TesterMenuButton.Left - QuestButton.Right != 8) throw new Exception("Header controls are not aligned to the character panel."); var serverField = typeof(WatchpostGame).GetField("serverAddress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!; var server = serverAddress; var caps = onlineCapabilities; var previousCategory = testerCategory; try { serverField.SetValue(this, "http://127.0.0.1:15078"); onlineCapabilities = ["hideSelf"]; testerCategory = 4; if (!CanOpenGmTools || TesterEntries().Any(e => e.Id != "hide") || TesterCategoryAllowed(2)) throw new Exception("Partial GM capability filtering failed."); onlineCapabilities = []; if (CanOpenGmTools || TesterEntries().Length != 0) throw new Exception("Ordinary account can see GM tools."); } finally { serverField.SetValue(this, server); onlineCapabilities = caps; testerCategory = previousCategory; } }
        Console.WriteLine("Interface v15 fixture: " + scene); return true;
    }
    private bool SetupInterfaceV16Scene(string scene)
    {
        // Accepts only names in the v16 set.
        if (!InterfaceV16Scenes.Contains(scene)) return false;
        var c = campaign; c.Test("town"); sidebarTab = 0;
        // Creation scenes return straight away. Portrait scenes also click the designer at
        // (880,600) and require the draft look to become 1.
        if (scene is "v16-portrait-male" or "v16-portrait-female" or "v16-creation") { front = FrontScreen.Creation; creationBody = scene.EndsWith("female") ? 1 : 0; creationProfileFace = 3; creationProfileLook = 0; creationName = "Portrait preview"; if (scene != "v16-creation") { OpenPortraitDesigner(); ClickPortraitDesigner(new Point(880, 600)); if (draftProfileLook != 1) throw new Exception("Portrait look selector failed."); } return true; }
        // Copies the gear keys first so the loop walks a snapshot while the slot values change. It
        // then saves face 4 and requires the profile face to stay unchanged, the character modal
        // to be open and the designer closed; v16-profile then closes the modal.
        if (scene is "v16-profile" or "v16-undressed") { foreach (var slot in c.Hero.Gear.Keys.ToArray()) c.Hero.Gear[slot] = null; var previousFace = c.Hero.ProfileFace; OpenPortraitDesigner(); ClickPortraitDesigner(ProfileFaceBox(4).Center); ClickPortraitDesigner(ProfileSave.Center); CampaignClick(new Point(880, 140), uiTime); if (c.Hero.ProfileFace != previousFace || modal != "character" || portraitDesignerOpen) throw new Exception("In-game profile must open gear and preserve identity."); if (scene == "v16-profile") modal = ""; }
        // Fills the pack with three ring types, moves the slot-0 pack ring onto finger 7, checks
        // that finger 7 holds the fire ring, then heals and clicks pack slot 2.
        if (scene == "v16-rings") { c.Hero.Bag.Clear(); c.Hero.Bag["fire-ring"] = 2; c.Hero.Bag["recall-ring"] = 1; c.Hero.Bag["brineheart-ring"] = 1; modal = "rings"; ClickRings(CampaignSlot(0).Center); ClickRings(RingSlot(7).Center); if (c.Hero.Rings[7] != "fire-ring") throw new Exception("Pack to chosen finger input failed."); c.Test("heal"); ClickRings(CampaignSlot(2).Center); }
        if (scene == "v16-merchant") { conversationNpc = c.Map.Residents.First(n => n.Role == "veilbinder"); Walk(new Tile(conversationNpc.Position.X, conversationNpc.Position.Y + 1), 0); modal = "merchant"; }
        if (scene is "v16-dialogue" or "v16-quest" or "v16-star") { var sage = c.Map.Residents.Single(n => n.Name == "Sage Elowen"); Walk(new Tile(sage.Position.X, sage.Position.Y + 1), 0); if (scene != "v16-star") { BeginConversation(sage); if (scene == "v16-quest") SelectConversationTopic(c.ConversationTopics(sage).First(t => t.QuestId is not null)); parchmentOpened = uiTime - 1; } }
        // Walks to the named pack in region 7 and opens its loot modal.
        if (scene == "v16-supplies") { var pack = c.Regions[7].Loot.Single(l => l.Label == "Abandoned expedition pack"); Walk(pack.Position, 7); selectedLoot = pack.Id; modal = "loot"; }
        if (scene == "v16-observatory-door") Walk(new Tile(8, 15), 7);
        return true;
    }
    private bool SetupInterfaceV17Scene(string scene)
    {
        // Owns any name with the v17- prefix, including names not matched below, which fall
        // through to return true.
        if (!scene.StartsWith("v17-")) return false;
        var c = campaign; c.Test("town"); OpenJournal();
        if (scene == "v17-empty") return true;
        // Clicks the settings corner at time 1 and requires the settings modal and no overlap with
        // the neighbouring header buttons.
        if (scene == "v17-settings") { modal = ""; CampaignClick(SettingsButton.Center, 1); if (modal != "settings" || SettingsButton.Intersects(TesterMenuButton) || ExitWorldButton.Intersects(SettingsButton)) throw new Exception("Corner settings navigation failed."); return true; }
        if (scene == "v17-reward") { var mae = c.Map.Residents.Single(n => n.Name == "Mae the gardener"); typeof(CampaignWorld).GetProperty("Position")!.SetValue(c, new Tile(mae.Position.X, mae.Position.Y + 1)); BeginConversation(mae); SelectConversationTopic(c.ConversationTopics(mae).Single(t => t.QuestId == "meadow-ward")); parchmentOpened = uiTime - 1; return true; }
        foreach (var quest in QuestCatalog.All) c.AcceptedQuests.Add(quest.Id);
        // Moves one quest from accepted to completed so the checks below can tell the active list
        // from the history list.
        c.AcceptedQuests.Remove("veilbinding"); c.CompletedQuests.Add("veilbinding");
        if (JournalQuests().Any(q => q.Id == "veilbinding")) throw new Exception("Completed quest leaked into active journal.");
        // The click must select entry 3 on page 1, which matches three entries per page as in the
        // page formula below.
        ClickFantasyJournal(new Point(525, 625)); if (journalPage != 1 || journalSelection != 3) throw new Exception("Journal paging failed.");
        // The history filter must show exactly the one completed quest.
        ClickFantasyJournal(JournalHistory.Center); if (JournalQuests().Length != 1) throw new Exception("Journal history filter failed.");
        if (scene == "v17-history") return true;
        // Selects the quest and derives its page; index 4 gives page 1. A missing quest gives -1,
        // and -1/3 truncates to page 0.
        ClickFantasyJournal(JournalActive.Center); journalSelection = Array.FindIndex(JournalQuests(), q => q.Id == "meadow-ward"); journalPage = journalSelection / 3;
        // Sets the private victory count for the quest to 3, moves beside the quest giver and
        // recomputes vision, then requires the quest-ready attention marker.
        if (scene == "v17-turnin") { modal = ""; var mae = c.Map.Residents.Single(n => n.Name == "Mae the gardener"); ((Dictionary<string, int>)typeof(CampaignWorld).GetField("objectiveVictories", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(c))!["meadow-ward"] = 3; typeof(CampaignWorld).GetProperty("Position")!.SetValue(c, new Tile(mae.Position.X, mae.Position.Y + 1)); typeof(CampaignWorld).GetMethod("UpdateVision", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(c, [true]); if (c.AttentionFor(mae) != NpcAttention.QuestReady) throw new Exception("Turn-in marker fixture failed."); }
        return true;
    }
}
