/*
 * Builds scripted inventory and HUD test scenes, then handles paged dialogue text, two spell
 * overlays and wrapped ability tooltips. SetupCursorInventoryScene first offers the scene name to
 * other setup methods. Otherwise it resets the campaign hero to a fixed bag and cleared cursor
 * state and applies the setup for that scene. Many scenes drive the same click and placement
 * handlers the player uses and throw an Exception when a result differs from what is expected.
 * DrawDialoguePages wraps and stores dialogue rows and page state, which ClickDialoguePages later
 * reads. AbilityHelpRows wraps and caches text rows that DrawAbilityTooltip uses to size its
 * panel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns true when the scene was handled, either by a delegated setup or here, and false for
    /// a name outside CursorInventoryScenes without the "item-catalog-" prefix. The delegated
    /// setups run first, so a scene they claim never reaches the shared reset below.
    /// </summary>
    private bool SetupCursorInventoryScene(string scene)
    {
        if (SetupRecoveryUpdateUiScene(scene)) return true;
        if (SetupBossReview(scene)) return true;
        if (SetupHeraldScene(scene)) return true;
        if (SetupStaffUpdateScene(scene)) return true;
        if (SetupIgnarethServiceScene(scene) || SetupIgnarethPresentationScene(scene)) return true;
        if (SetupBankingInterfaceScene(scene) || SetupUpdate10PresentationScene(scene)) return true;
        if (SetupUpdate9InterfaceScene(scene)) return true;
        if (SetupStewardScene(scene)) return true;
        // Catalog scenes are matched by prefix because their page number is part of the name and
        // is parsed further down.
        if (!CursorInventoryScenes.Contains(scene) && !scene.StartsWith("item-catalog-")) return false;
        var w = campaign;
        w.Test("town"); w.Test("heal");
        // Clearing the bag before seeding fixed counts gives later checks exact baselines, such as
        // 8 balm, which cursor-drop and cursor-belt both reduce to 5.
        w.Hero.Bag.Clear();
        sidebarTab = 0; inventoryPage = 0; cursorItem = null;
        cursorPendingSequence = 0; cursorFeedback = "";
        cursorAttributes = false;
        w.Hero.Bag["fire-ring"] = 1; w.Hero.Bag["brineheart-ring"] = 1; w.Hero.Bag["balm"] = 8; w.Hero.Bag["tonic"] = 6; w.Hero.Bag["lantern"] = 1; modal = "character";
        if (scene == "party-hud" || scene == "party-screen" || scene == "party-self-target")
        {
            modal = scene == "party-screen" ? "group" : "";
            w.Hero.Gear["Lantern"] = "lantern"; w.LightLantern(); w.Test("coins");
            // Health is written through reflection and kept at least 1, so a hero with 100 max
            // health is left at 1 rather than 0 or below.
            typeof(Adventurer).GetProperty("Health")!.SetValue(w.Hero, Math.Max(1, w.Hero.MaxHealth - 120));
            typeof(Adventurer).GetProperty("Mana")!.SetValue(w.Hero, 10d);
            typeof(Adventurer).GetProperty("Endurance")!.SetValue(w.Hero, 10d);
            // The local hero is the first member, and the party-self-target scene depends on that
            // when it clicks row 0.
            partyView = new(w.Hero.Name, "", [
                new(w.Hero.Name, w.Hero.Class, w.Hero.Level, w.Hero.Health, w.Hero.MaxHealth, (int)w.Hero.Mana, w.Hero.MaxMana, (int)w.Hero.Endurance, w.Hero.MaxEndurance, 0, w.Position),
                new("Malistre", Profession.Knight, 8, 105, 160, 12, 28, 65, 100, 0, w.Position),
                new("Elara", Profession.Wizard, 8, 65, 95, 70, 110, 60, 80, 0, w.Position),
                new("Rook", Profession.Rogue, 8, 82, 100, 0, 0, 65, 110, 0, w.Position)
            ], [], "", null, "need-greed", "shared");
            w.ReceiveWorldMessage("[Emote] Malistre raises a lantern.");
            if (scene == "party-hud")
            {
                // Each click below depends on the state the previous one left, so reordering these
                // steps changes which check fails.
                var navigation = CampaignTab(0); CampaignClick(navigation.Center, 1.0);
                if (modal != "" || sidebarTab != 4) throw new Exception("Group navigation must open sidebar without covering world.");
                navigation = GroupManage; CampaignClick(navigation.Center, 1.5);
                if (modal != "group") throw new Exception("Management must open explicitly.");
                modal = "";
                navigation = UtilityButton(0); CampaignClick(navigation.Center, 2.0);
                if (sidebarTab != 1 || modal != "") throw new Exception("Target shortcut must select the target panel.");
                navigation = CampaignTab(1); CampaignClick(navigation.Center, 3.0);
                navigation = UtilityButton(2); CampaignClick(navigation.Center, 4.0);
                // No recall ring is equipped at this point, so Recall must refuse with an
                // explanation instead of opening a window.
                if (modal != "" || !frontError.Contains("Equip a recall ring")) throw new Exception("Unavailable Recall must explain its requirement.");
                frontError = "";
                navigation = CoinSlot(1); CampaignClick(navigation.Center, 5.0);
                if (modal != "coins" || coinType != 1) throw new Exception("Moved gold slot must open its coin selector.");
                modal = ""; textFocus = "";
                // The toggle is forced open first, so the two clicks below must go from expanded
                // to collapsed and back.
                partyExpanded = true;
                navigation = PartyTab; ClickPartyHud(navigation.Center);
                if (partyExpanded) throw new Exception("Border party toggle must collapse the panel.");
                navigation = PartyTab; ClickPartyHud(navigation.Center);
                if (!partyExpanded) throw new Exception("Border party toggle must expand the panel.");
                if (Environment.GetCommandLineArgs().Contains("--party-hud-details"))
                {
                    // Only with the --party-hud-details argument is a recall ring equipped, which
                    // turns the refused Recall above into a confirmation prompt.
                    partyExpanded = false; cleanupPointer = CoinSlot(1).Center;
                    w.Hero.Bag["recall-ring"] = 1;
                    if (!w.EquipRing("recall-ring", 0)) throw new Exception("HUD recall ring could not be equipped.");
                    navigation = UtilityButton(2); CampaignClick(navigation.Center, 6.0);
                    if (modal != "recall-confirm") throw new Exception("Available Recall must ask for confirmation.");
                    modal = "";
                }
            }
            if (scene == "party-self-target")
            {
                partyExpanded = true;
                // Row 0 is the local hero, so selecting it must target the hero's own tile and
                // name.
                var self = PartyRow(0, partyView.Members.Length); ClickPartyHud(self.Center);
                if (sidebarTab != 1 || InspectionTile() != w.Position || InspectedPlayer()?.Name != w.Hero.Name)
                    throw new Exception("Party self-selection must populate Target with the local character.");
                // The first slash opens chat seeded with "/"; the second call must return false
                // because chat already has focus and takes the slash as ordinary text.
                if (!BeginCommandChat('/') || chatInput != "/" || textFocus != "chat") throw new Exception("Slash must focus command input once.");
                if (BeginCommandChat('/')) throw new Exception("Focused chat must receive slash through normal text input.");
                textFocus = ""; chatInput = "";
                // Clears the lantern equipped at the start of the party scenes.
                w.Hero.Gear["Lantern"] = null;
            }
        }
        if (scene == "party-shared-coins")
        {
            var loot = new GroundLoot { Id = 990_001, Position = w.Position, Label = "Meadow beetle" };
            // PartyCoinsShared is set through reflection to 1 so the loot window shows a
            // shared-coin pile.
            typeof(GroundLoot).GetProperty("PartyCoinsShared")!.SetValue(loot, 1L);
            loot.Items["balm"] = 1;
            w.Map.Loot.Add(loot); selectedLoot = loot.Id; modal = "loot";
        }
        if (scene.StartsWith("gm-equipment-"))
        {
            // scene[13..] removes the 13-character "gm-equipment-" prefix and keeps the skin name.
            w.SetSkinRank(255); w.SetGmSkin(scene[13..]);
            // The check expects feedback to read as empty once uiTime has moved 6 forward. uiTime
            // is then restored so the scene's clock is unchanged.
            modal = "character"; cursorFeedback = "Coin selection cancelled."; var now = uiTime;
            uiTime += 6; if (cursorFeedback != "") throw new Exception("Inventory feedback must expire."); uiTime = now; cursorFeedback = "";
        }
        if (scene.StartsWith("social-")) SetupSocialV2Fixture(scene);
        // scene[7..] removes the 7-character "gm-rig-" prefix.
        if (scene.StartsWith("gm-rig-")) { w.SetSkinRank(255); w.SetGmSkin(scene[7..]); modal = ""; }
        if (scene == "skills-update") { modal = "character"; cursorSkills = true; }
        if (scene == "sanctuary" || scene == "gm-appearance")
        {
            gmControlsFixture = scene == "gm-appearance";
            w.SetSkinRank(255); w.SetSanctuaryAccess(true); w.GmSanctuary();
            // Position is moved to tile (19, 12) before RefreshOnlineVision so that vision is
            // computed for the new tile.
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(w, new Tile(19, 12));
            w.RefreshOnlineVision(); w.SetGmSkin("jettison"); onlineRank = 255; w.Test("fog"); modal = scene == "gm-appearance" ? "tester" : ""; testerCategory = 6;
        }
        // The roster holds only this campaign, selected at index 0, on the lobby screen.
        if (scene == "character-select") { roster.Clear(); roster.Add(w); rosterIndex = 0; front = FrontScreen.Lobby; modal = ""; }
        if (scene == "banker-update")
        {
            modal = "banker";
            // Clicks all 20 trade rows (2 sections of 10) in the banker window; none of them may
            // leave an item on the cursor.
            for (int section = 0; section < 2; section++)
                for (int slot = 0; slot < 10; slot++)
                    ClickCursorInventory(TradeRow(section, slot).Center);
            if (cursorItem != null) throw new Exception("Banker click-through regression.");
        }
        if (scene == "equipment-update")
        {
            // The lantern leaves the gear slot and the seeded bag lantern is picked up.
            w.Hero.Gear["Lantern"] = null; PickCursorItem("lantern", "pack", 1);
            // The gear targets are rebuilt for every slot except Ring, so the click at (410, 400)
            // can hit the lantern box without a frame being drawn first.
            cursorTargets.Clear();
            foreach (var slot in w.Hero.Gear.Where(p => p.Key != "Ring")) CursorTarget(CursorGearBox(slot.Key), "gear:" + slot.Key, slot.Value, 1);
            ClickCursorInventory(new Point(410, 400));
            // A successful drop equips the lantern, empties the cursor and removes the bag entry,
            // since its count was 1.
            if (w.Hero.Gear["Lantern"] != "lantern" || cursorItem != null || w.Hero.Bag.ContainsKey("lantern")) throw new Exception("Doll auto-equip failed.");
            // A second lantern dropped on the now occupied slot must stay on the cursor with
            // feedback mentioning the occupied slot.
            w.Hero.Bag["lantern"] = 1; PickCursorItem("lantern", "pack", 1); ClickCursorInventory(new Point(410, 400));
            if (cursorItem?.Id != "lantern" || !cursorFeedback.Contains("occupied")) throw new Exception("Occupied doll drop must retain cursor.");
            // Cancels the held lantern, removes the extra copy and relights the equipped one,
            // leaving the scene as it began.
            CancelCursorInventory(); w.Hero.Bag.Remove("lantern"); w.LightLantern();
        }
        if (scene == "pet-hud")
        {
            modal = "";
            var pet = new SummonedPet { Position = w.Position, Region = w.Depth, Health = 80, Remaining = 120, Power = 8 };
            // The pet is installed through reflection.
            typeof(CampaignWorld).GetProperty("Pet")!.SetValue(w, pet);
            var target = new Creature { Id = 9_901, Kind = "wolf", Name = "Command target" };
            // Sets the creature's position two tiles east of the hero, its health, clock and
            // patrol state through reflection, because the object initializer above sets only Id,
            // Kind and Name.
            foreach (var assignment in new (string name, object value)[]
            {
                ("Position", new Tile(w.Position.X + 2, w.Position.Y)), ("Health", 100), ("MaxHealth", 100), ("Clock", 1000.0), ("State", Behavior.Patrol)
            })
                typeof(Creature).GetProperty(assignment.name)!.SetValue(target, assignment.value);
            w.Map.Mobs.Add(target); w.RefreshOnlineVision();
            // The enemy is selected before Attack, which must then store the order and this
            // creature's Id.
            SelectWorldObject(target.Position, false);
            // Buttons 2, 1 and 0 are checked as Attack, Stay and Follow in turn.
            ClickPetHud(PetHudButton(2).Center);
            if (pet.Order != CompanionOrder.Attack || pet.OrderedTarget != target.Id)
                throw new Exception("Persistent pet Attack failed after enemy selection.");
            ClickPetHud(PetHudButton(1).Center);
            if (pet.Order != CompanionOrder.Stay) throw new Exception("Pet Stay failed.");
            ClickPetHud(PetHudButton(0).Center);
            if (pet.Order != CompanionOrder.Follow) throw new Exception("Pet Follow failed.");
            // Ends on Attack so the scene shows the pet in its attack order.
            ClickPetHud(PetHudButton(2).Center);
        }
        if (scene == "item-art-audit") { modal = ""; itemArtAudit = true; }
        // int.Parse throws on a suffix after "item-catalog-" that is not a number, so the page
        // must be numeric.
        if (scene.StartsWith("item-catalog-")) { modal = ""; itemArtAudit = true; itemArtPage = int.Parse(scene[13..]); }
        if (scene == "gm-tools") { gmControlsFixture = true; modal = "tester"; testerCategory = 2; }
        if (scene == "server-controls") { gmControlsFixture = true; modal = "tester"; testerCategory = 5; gmAnnouncement = "The server will be coming down for maintenance. Please find a safe place and log out."; }
        // The banner lasts 60 uiTime units, and the shutdown time is five minutes after now in
        // UTC.
        if (scene == "world-announcement") { modal = ""; worldBanner = "Server shutdown in 5 minutes. Please find a safe place and log out. Your progress will be saved."; worldBannerUntil = uiTime + 60; scheduledShutdown = DateTimeOffset.UtcNow.AddMinutes(5); }
        if (scene == "backpack-shop")
        {
            // Single throws unless exactly one resident has the "veilbinder" role.
            var mage = w.Map.Residents.Single(n => n.Role == "veilbinder");
            // Places the hero on the tile one row below that resident before opening the merchant
            // window.
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(w, new Tile(mage.Position.X, mage.Position.Y + 1));
            conversationNpc = mage; modal = "merchant";
        }
        if (scene == "cursor-drop")
        {
            dropItemId = "balm"; dropQuantity = "3"; modal = "drop-amount"; textFocus = "dropQuantity";
            // Dropping 3 of the 8 seeded balm must leave 5 in the bag and a pile of 3 on the
            // hero's tile.
            ClickAdventureModal(new Point(600, 515));
            if (w.Hero.Bag["balm"] != 5 || !w.Map.Loot.Any(l => l.Position == w.Position && l.Items.GetValueOrDefault("balm") == 3)) throw new Exception("Drop quantity failed.");
            // The modal is reopened with 5 already entered so the scene shows a filled form.
            dropQuantity = "5"; modal = "drop-amount"; textFocus = "dropQuantity";
        }
        if (scene == "cursor-belt-hud")
        {
            modal = "";
            w.Hero.Belt["balm"] = 9;
            // With 9 balm already on the belt, 8 are picked up from the pack.
            PickCursorItem("balm", "pack", 8);
            ClickCursorInventory(new Point(875, 505));
            // Only 1 can move, bringing the belt from 9 to 10; the bag goes from 8 to 7, the other
            // 7 stay on the cursor, and no window may open.
            if (w.Hero.Belt["balm"] != 10 || w.Hero.Bag["balm"] != 7 || cursorItem?.Count != 7 || modal != "") throw new Exception("HUD belt must fill available space and retain the remainder without opening a window.");
            cleanupPointer = new Point(875, 505);
        }
        if (scene == "cursor-recall")
        {
            w.Hero.Bag["recall-ring"] = 1; if (!w.EquipRing("recall-ring", 0)) throw new Exception("Recall fixture could not bind a ring.");
            // The ring must still be in slot 0 while the confirmation is shown.
            RequestRecall(0);
            if (modal != "recall-confirm" || w.Hero.Rings[0] != "recall-ring") throw new Exception("Recall must ask before consuming the ring.");
        }
        if (scene == "cursor-rings")
        {
            modal = "rings"; w.Hero.Rings[2] = "brineheart-ring";
            // Picking a ring up must not change the bag count, which stays at 1 until the item is
            // placed.
            ClickCursorInventory(CampaignSlot(0).Center);
            if (cursorItem?.Id != "fire-ring" || w.Hero.Bag["fire-ring"] != 1) throw new Exception("Cursor pickup mutated inventory.");
            // Placing on ring slot 2 swaps: fire-ring goes in and brineheart-ring returns to the
            // bag, raising it from 1 to 2.
            PlaceCursorItem("ring:2", "brineheart-ring");
            if (w.Hero.Rings[2] != "fire-ring" || cursorItem != null || w.Hero.Bag["brineheart-ring"] != 2) throw new Exception("Cursor ring swap failed.");
            CancelCursorInventory();
            if (cursorItem != null || w.Hero.Bag["brineheart-ring"] != 2) throw new Exception("Cursor cancel moved an item.");
            // The current weapon and its bag count are recorded so the swap below can be checked
            // for a returned item.
            var held = w.Hero.Gear["Main hand"]; var oldCount = w.Hero.Bag.GetValueOrDefault(held); w.Hero.Bag["spent-staff"] = 1;
            PickCursorItem("spent-staff", "pack", 1);
            // The mutation callback is deliberately deferred until an accepted
            // placement's inventory snapshot broadcasts.  Preserve the next serial
            // here so this negative case exercises its actual response path.
            cursorPendingSerial = w.InventoryPlacementSerial;
            // With no post-placement callback, FinishCursorPlacement must keep the staff on the
            // cursor instead of clearing it.
            cursorAfterPlacement = null;
            FinishCursorPlacement();
            if (cursorItem?.Id != "spent-staff") throw new Exception("Refused transfer cleared held item.");
            // Swapping into the main hand must equip the staff, empty the cursor and return the
            // old weapon to the bag with its count raised by 1.
            PlaceCursorItem("gear:Main hand", held);
            if (cursorItem != null || w.Hero.Gear["Main hand"] != "spent-staff" || w.Hero.Bag.GetValueOrDefault(held) != oldCount + 1) throw new Exception("Weapon swap retained ghost cursor or lost returned item.");
            w.Test("heal"); w.Hero.Rings[0] = "recall-ring"; cursorFeedback = "";
            // Picking a ring out of ring slot 0 is refused; the cursor stays empty and the
            // feedback must point to the right-hand panel.
            PickCursorItem("recall-ring", "ring:0", 1);
            if (cursorItem != null || !cursorFeedback.Contains("panel on the right")) throw new Exception("Recall still directs to removed ring link.");
            cursorFeedback = ""; cleanupPointer = new Point(560, 355);
        }
        if (scene == "cursor-belt")
        {
            modal = "belt"; PickCursorItem("balm", "pack", 8);
            // The held stack is cut from 8 to 3, so only 3 reach the belt and the bag must fall
            // from 8 to 5 with the combined total unchanged.
            cursorItem = cursorItem with { Count = 3 };
            var total = w.Hero.Bag["balm"] + w.Hero.Belt.GetValueOrDefault("balm");
            PlaceCursorItem("belt:balm", null);
            if (w.Hero.Bag["balm"] + w.Hero.Belt.GetValueOrDefault("balm") != total || w.Hero.Bag["balm"] != 5) throw new Exception("Cursor belt partial stack lost items.");
            // Leaves 2 tonic on the cursor for the rendered scene.
            PickCursorItem("tonic", "pack", 6); cursorItem = cursorItem with { Count = 2 }; cleanupPointer = new Point(430, 425);
        }
        if (scene == "cursor-bag") { w.Test("backpack"); modal = "character"; cleanupPointer = CursorGearBox("Bag").Center; }
        if (scene == "cursor-vault")
        {
            // Adds a banker standing on the hero's tile, as the banker window below requires.
            w.Map.Residents.Add(new Resident("Cursor vault", Service.Banker, w.Position, "banker"));
            w.Hero.Vault["balm"] = 3; w.Hero.Vault["fire-ring"] = 1;
            // The banker money window must not pick up the hidden vault items when its first row
            // is clicked.
            modal = "banker"; ClickCursorInventory(TradeRow(0, 0).Center);
            if (cursorItem != null) throw new Exception("Banker money window picked up a hidden inventory item.");
            modal = "vault"; PickCursorItem("balm", "vault", 3); cleanupPointer = TradeRow(0, 2).Center;
        }
        if (scene == "cursor-equipment") { w.Hero.Bag["robe"] = 1; PickCursorItem("robe", "pack", 1); cleanupPointer = CursorGearBox("Chest").Center; }
        // Reached only when every check for this scene passed.
        Console.WriteLine("PASS inventory cursor input fixture: " + scene);
        return true;
    }
    /// <summary>
    /// Re-wraps dialogueBody only when the text or UiScale changes, and goes back to page 0 each
    /// time it does. Words fill each row until it would exceed 640 unscaled pixels; the text is
    /// measured at max(10, round(17.92 × UiScale)) pixels, which is 18 at scale 1. A word wider
    /// than the limit gets a row of its own and is not split.
    /// </summary>
    private void DrawDialoguePages(QuestDefinition offer)
    {
        string body = dialogueBody;
        if (pagedDialogue != body || pagedDialogueScale != UiScale)
        {
            pagedDialogue = body; pagedDialogueScale = UiScale;
            var rows = new List<string>();
            string line = "";
            int readerWidth = Math.Max(10, (int)Math.Round(17.92f * UiScale));
            foreach (string word in body.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && nativeText.MeasureWidth(next, readerWidth) / UiScale > 640) { rows.Add(line); line = word; }
                else line = next;
            }
            if (line.Length > 0) rows.Add(line);
            dialogueRows = rows.ToArray(); dialoguePage = 0;
        }
        // An offer leaves room for 3 rows per page, and a plain dialogue gets 6.
        dialogueRowsPerPage = offer is null ? 6 : 3;
        // Ceiling division gives the page count, for example 7 rows at 3 per page gives (7 + 2) /
        // 3 = 3 pages. Empty text still counts as one page.
        int pages = Math.Max(1, (dialogueRows.Length + dialogueRowsPerPage - 1) / dialogueRowsPerPage);
        // The page is clamped because the row count or rows per page may have shrunk since the
        // last page turn.
        dialoguePage = Math.Clamp(dialoguePage, 0, pages - 1);
        int first = dialoguePage * dialogueRowsPerPage;
        for (int row = 0; row < dialogueRowsPerPage && first + row < dialogueRows.Length; row++)
            Text(dialogueRows[first + row], 310, 401 + row * 30, parchmentInk, 1.12f);
        // The page buttons and the counter are drawn only when there is more than one page.
        if (pages <= 1) return;
        PaperButton(DialoguePrevious, "← BACK", false);
        Text($"{dialoguePage + 1} / {pages}", 600, 658, parchmentMuted, 0.80f);
        PaperButton(DialogueNext, "READ ON →", false);
    }
    /// <summary>
    /// Reads the rows per page set by the last draw, so it matches what is on screen. It returns
    /// false with one page or a click outside both buttons so the click can reach other handlers,
    /// and page turns stop at the first and last page.
    /// </summary>
    private bool ClickDialoguePages(Point point)
    {
        int pages = Math.Max(1, (dialogueRows.Length + dialogueRowsPerPage - 1) / dialogueRowsPerPage);
        if (pages <= 1) return false;
        if (DialoguePrevious.Contains(point)) { dialoguePage = Math.Max(0, dialoguePage - 1); return true; }
        if (DialogueNext.Contains(point)) { dialoguePage = Math.Min(pages - 1, dialoguePage + 1); return true; }
        return false;
    }
    /// <summary>
    /// Skips drawing when the art is missing. Alpha is flash × 2.5 clamped to 1, so a flash of 0.2
    /// gives 0.5 and 0.4 or more is fully opaque.
    /// </summary>
    private void DrawSingleLightning(Point p, double flash, int seed)
    {
        if (!campaignArt.TryGetValue("spell-lightning-strike-v1", out var sheet)) return;
        float alpha = Math.Clamp((float)flash * 2.5f, 0f, 1f);
        // The sprite flips on the parity of seed plus uiTime × 14, so it alternates 14 times per
        // uiTime unit, and strikes with seeds of different parity flip out of step.
        bool side = (seed + (int)(uiTime * 14)) % 2 == 0;
        // The sprite is inset 3 pixels on every side of the tile.
        sprites!.Draw(sheet, new Rectangle(p.X + 3, p.Y + 3, TileSize - 6, TileSize - 6), null,
            Color.White * alpha, 0f, Vector2.Zero,
            side ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0f);
    }
    /// <summary>
    /// dx and dy choose one cell of a 3 × 3 grid on the sheet: for example dx = -1 takes the left
    /// third, from 0 to Width / 3, and dx = 1 takes 2 × Width / 3 to Width.
    /// </summary>
    private void DrawWitheringFieldTile(Point p, int dx, int dy, double flash)
    {
        if (!campaignArt.TryGetValue("spell-withering-v1", out var sheet)) return;
        int left = (dx + 1) * sheet.Width / 3, top = (dy + 1) * sheet.Height / 3;
        int right = (dx + 2) * sheet.Width / 3, bottom = (dy + 2) * sheet.Height / 3;
        // Alpha pulses 0.12 either side of 0.70 and rises by up to 0.2 times flash.
        float alpha = 0.70f + 0.12f * MathF.Sin((float)uiTime * 4) + (float)flash * 0.2f;
        sprites!.Draw(sheet, new Rectangle(p.X, p.Y, TileSize, TileSize), new Rectangle(left, top, right - left, bottom - top), Color.White * alpha);
    }
    /// <summary>
    /// Results are cached per text, scale, width and UiScale because the measured widths change
    /// with each. A word too wide for a row is broken letter by letter. Each '\n' paragraph adds at
    /// least one row, so blank lines stay as empty rows. The cached array is returned on later
    /// calls.
    /// </summary>
    private string[] AbilityHelpRows(string text, float scale, int width)
    {
        var key = (text, scale, width, UiScale);
        if (abilityHelpCache.TryGetValue(key, out var cached)) return cached;

        // For example a scale of 0.82 at UiScale 1 measures at round(13.12) = 13 pixels.
        int pixels = Math.Max(10, (int)Math.Round(16f * scale * UiScale));
        bool Fits(string candidate) => nativeText.MeasureWidth(candidate, pixels) / UiScale <= width;
        var rows = new List<string>();
        foreach (string paragraph in text.Split('\n'))
        {
            string line = "";
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (Fits(next)) { line = next; continue; }
                if (line.Length > 0) { rows.Add(line); line = ""; }
                foreach (char letter in word)
                {
                    if (line.Length > 0 && !Fits(line + letter)) { rows.Add(line); line = ""; }
                    line += letter;
                }
            }
            rows.Add(line);
        }
        return abilityHelpCache[key] = [.. rows];
    }
    private void DrawAbilityTooltip(Ability ability, Rectangle slot)
    {
        string[] title = AbilityHelpRows(ability.Name, 0.95f, 522);
        string[] description = AbilityHelpRows(ability.Description, 0.82f, 522);
        string cost = $"Level {ability.Level} · {ability.Cost} {(ability.Magic ? "mana" : "endurance")}";
        // Height adds 25 per title row and 22 per description row to fixed padding, so 1 title row
        // and 3 description rows give 36 + 25 + 66 + 24 = 151.
        int height = 36 + title.Length * 25 + description.Length * 22 + 24;
        // x is clamped between 16 and 714 so the 550-wide panel ends by 1264. The panel sits 10
        // pixels above the slot but never closer than 16 to the top.
        int x = Math.Clamp(slot.X, 16, 714), y = Math.Max(16, slot.Y - height - 10);
        var rect = new Rectangle(x, y, 550, height);
        Panel(rect, gold);
        int row = y + 12;
        foreach (string part in title) { Text(part, x + 14, row, gold, 0.95f); row += 25; }
        row += 6;
        foreach (string part in description) { Text(part, x + 14, row, ink, 0.82f); row += 22; }
        // The cost line sits 8 pixels below the last description row.
        Text(cost, x + 14, row + 8, muted, 0.72f);
    }
}
