/*
 * Draws and handles clicks for a game-master tester window, a lantern and recall-ring equipment
 * panel, and the vendor coin strip. It also sets up scripted training and presentation scenes that
 * rewrite the campaign state and assert layout rules, and it provides helpers for client
 * preferences. Each Draw method has a matching Click method that tests the same hard-coded
 * rectangles, so a layout change must be made in both. Clicks write shared UI state
 * (testerCategory, testerPage, testerGroup, testerSearch, modal, textFocus, sidebarTab), and the
 * next draw reads it back. The scene setups set properties through reflection, throw on the first
 * failed check and print a summary line to the console.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    void DrawTesterWindow()
    {
        // Losing GM access while the window is open clears the modal, so the window closes on the
        // next frame instead of drawing tools the user may no longer use.
        if (!CanOpenGmTools) { modal = ""; return; }
        // A stored category that is no longer allowed falls back to the first allowed index and
        // resets paging and search; First throws if no category at all is allowed.
        if (!TesterCategoryAllowed(testerCategory))
        { testerCategory = Enumerable.Range(0, TesterCategories.Length).First(TesterCategoryAllowed); testerPage = 0; testerSearch = ""; }
        for (int i = 0; i < TesterCategories.Length; i++)
            if (TesterCategoryAllowed(i)) Button(TesterCategoryBox(i), TesterCategories[i], testerCategory == i, 0.8f);
        // Categories 7, 6 and 5 have their own screens and skip the shared list, search and paging
        // below; ClickTesterWindow routes them the same way.
        if (testerCategory == 7) { DrawGmPlayerTools(); return; }
        if (testerCategory == 6) { DrawGmAppearance(); return; }
        if (testerCategory == 5) { DrawGmServerControls(); return; }
        Text(TesterCategories[testerCategory] + (testerGroup.Length > 0 ? " / " + testerGroup : ""),
            382, 196, gold, 0.85f);
        if (testerGroup.Length > 0) Button(new Rectangle(170, 740, 188, 32), "BACK TO CATEGORIES", false, 0.65f);
        Text(TesterHints[testerCategory], 382, 224, muted, 0.77f);
        WrappedText("Choose a section, then search by name. Actions apply immediately.", new Rectangle(170, 640, 188, 88), muted, 0.8f);
        Panel(TesterSearch, textFocus == "testerSearch" ? gold : null);
        Text(testerSearch.Length == 0 ? "Search " + TesterCategories[testerCategory].ToLowerInvariant() + "…" : testerSearch, 394, 260, ink, 0.85f);
        TesterEntry[] entries = TesterEntries();
        // This is a ceiling division with at least one page, so an empty result still shows "Page
        // 1 of 1"; for example, 25 entries with a page size of 10 gives (25 + 9) / 10 = 3 pages.
        int pages = Math.Max(1, (entries.Length + TesterPageSize - 1) / TesterPageSize);
        // The page is clamped every frame because a narrower search or a group change can shrink
        // the entry list below the stored page.
        testerPage = Math.Clamp(testerPage, 0, pages - 1);
        TesterEntry[] visible = entries.Skip(testerPage * TesterPageSize).Take(TesterPageSize).ToArray();
        for (int row = 0; row < visible.Length; row++)
        {
            Rectangle box = TesterEntryBox(row);
            // Only toggle and pace entries can be highlighted, and each reflects live campaign
            // state; a pace entry is lit when Turn equals its number exactly.
            bool active = visible[row].Id switch { "hide" => campaign.HiddenFromPlayers, "gm" => campaign.GameMasterMode, "guide" => campaign.GuideMode, "fog" => campaign.RevealMap, "pace .5" => campaign.Turn == 0.5, "pace 1" => campaign.Turn == 1, "pace 2" => campaign.Turn == 2, _ => false };
            Button(box, "", active);
            WrappedText(visible[row].Label, new Rectangle(box.X + 9, box.Y + 7, box.Width - 18, 35), ink, 0.76f);
            // Item entries in category 2 get an inspect tooltip keyed by item id, while group
            // headers have no item behind them.
            if (testerCategory == 2 && !visible[row].Id.StartsWith("group:")) Inspectable(box, visible[row].Id);
        }
        if (visible.Length == 0) Text("No matching entries.", 394, 324, muted, 0.9f);
        if (testerPage > 0) Button(new Rectangle(382, 700, 150, 34), "PREVIOUS", false, 0.8f);
        Text($"Page {testerPage + 1} of {pages} · {entries.Length} entries", 588, 711, muted, 0.8f);
        if (testerPage + 1 < pages) Button(new Rectangle(950, 700, 150, 34), "NEXT", false, 0.8f);
        WrappedText(WindowFeedback, new Rectangle(382, 748, 718, 32), gold, 0.7f);
    }

    void ClickTesterWindow(Point p)
    {
        if (!CanOpenGmTools) { modal = ""; return; }
        // Switching category resets group, page, search and focus, so a query from one category
        // never filters another.
        for (int i = 0; i < TesterCategories.Length; i++)
            if (TesterCategoryAllowed(i) && TesterCategoryBox(i).Contains(p))
            { testerGroup = ""; testerCategory = i; testerPage = 0; testerSearch = ""; textFocus = ""; return; }
        if (testerCategory == 7) { ClickGmPlayerTools(p); return; }
        if (testerCategory == 6) { ClickGmAppearance(p); return; }
        if (testerCategory == 5) { ClickGmServerControls(p); return; }
        // Same rectangle as the BACK TO CATEGORIES button drawn by DrawTesterWindow; it is
        // hit-testable even when no group is open.
        if (new Rectangle(170, 740, 188, 32).Contains(p)) { testerGroup = ""; testerPage = 0; return; }
        textFocus = TesterSearch.Contains(p) ? "testerSearch" : "";
        // The entries are rebuilt here so that row indexes match what the last draw showed for the
        // same search and group.
        var entries = TesterEntries();
        if (new Rectangle(382, 700, 150, 34).Contains(p)) { testerPage = Math.Max(0, testerPage - 1); return; }
        // The last page index is (count - 1) / page size, and max(0, …) keeps it at 0 for an empty
        // list; for example, 25 entries with a page size of 10 allows pages 0 to 2.
        if (new Rectangle(950, 700, 150, 34).Contains(p)) { testerPage = Math.Min((Math.Max(0, entries.Length - 1)) / TesterPageSize, testerPage + 1); return; }
        for (int row = 0; row < TesterPageSize; row++)
        {
            int index = testerPage * TesterPageSize + row;
            if (index >= entries.Length || !TesterEntryBox(row).Contains(p)) continue;
            var entry = entries[index];
            // Group ids carry a six-character "group:" prefix, so "group:weapons" opens the group
            // "weapons" and restarts at its first page.
            if (entry.Id.StartsWith("group:")) { testerGroup = entry.Id[6..]; testerPage = 0; return; }
            // Categories 0 to 2 act on the entry's region, creature or item id; later branches
            // match fixed ids, and any unmatched id goes to campaign.Test.
            if (testerCategory == 0) campaign.TestTravel(entry.Region);
            else if (testerCategory == 1) campaign.TestSpawnCreature(entry.Region, entry.Creature);
            else if (testerCategory == 2) campaign.TestGrantItem(entry.Id);
            else if (entry.Id == "heal-target") campaign.GmHeal(selectedKind == SelectedKind.Player ? selectedPlayer : "", selectedCreatureId);
            else if (entry.Id == "sanctuary") campaign.GmSanctuary();
            else if (entry.Id == "return-location") campaign.GmReturn();
            else if (entry.Id == "hide") campaign.ToggleHidden();
            else if (entry.Id == "guide") campaign.ToggleGuideMode();
            else if (entry.Id == "gm") campaign.ToggleGameMaster();
            else if (entry.Id == "fog") campaign.ToggleSurvey();
            else if (entry.Id.StartsWith("pace ")) campaign.SetPace(double.Parse(entry.Id[5..], System.Globalization.CultureInfo.InvariantCulture));
            else if (entry.Id == "new hero") { front = FrontScreen.Creation; modal = ""; textFocus = "name"; }
            else campaign.Test(entry.Id);
            // At most one row can contain the point, so handling it ends the click.
            return;
        }
    }

    bool SetupTrainingScene(string scene)
    {
        // Unknown scene names return false so the caller can try other scene setups.
        if (!TrainingScenes.Contains(scene)) return false;
        var world = campaign;
        world.Hero.Learned.Clear();
        // Coins are set through reflection to 100,000, and the null-forgiving operator means a
        // renamed property fails with an exception.
        typeof(Adventurer).GetProperty("Coins")!.SetValue(world.Hero, 100_000L);
        Resident trainer = new("Master of the Veil", Service.Trainer, new(40, 65), "wizard", true) { Class = Profession.Wizard };
        // The map's residents are replaced by the single trainer, and the hero is moved onto its
        // tile so the trainer conversation can open right away.
        world.Map.Residents.Clear();
        world.Map.Residents.Add(trainer);
        typeof(CampaignWorld).GetProperty("Position")!.SetValue(world, trainer.Position);
        conversationNpc = trainer;
        modal = scene == "training-coaching" ? "lessons" : "trainer";
        foreach (string skill in Adventurer.SkillNames)
            world.Hero.Practice[skill] = SkillProgression.Threshold(Math.Min(18, Math.Max(0, (int)(TrainingPolicy.Ceiling(world.Hero.Class, skill) * 19.0 / 210) - 1)));
        shopPage = scene == "training-advanced" ? 1 : 0;
        // Logical sizes convert to native pixels with a floor of 10; for example, 12.48 at UiScale
        // 1.5 rounds 18.72 to 19.
        int nativeFont(float logical) => Math.Max(10, (int)Math.Round(logical * UiScale));
        // Every coaching level from 0 to 210 is measured at the real native font size; the width
        // is divided back by UiScale and compared with the button width less 20 logical pixels of
        // padding.
        foreach (int level in Enumerable.Range(0, 211))
        {
            string price = Money.Format(TrainingEconomy.CoachingPrice(level));
            if (nativeText.MeasureWidth(price, nativeFont(12.48f)) / UiScale > LessonButton(0).Width - 20)
                throw new Exception("Coaching price overflows its button: " + price);
        }
        // Ability tuition is checked for levels 1 through TellVisibleRows against a fixed
        // 260-pixel row width.
        foreach (int level in Enumerable.Range(1, TellVisibleRows))
        {
            string price = Money.Format(TrainingEconomy.AbilityPrice(level)) + " / 1 point";
            if (nativeText.MeasureWidth(price, nativeFont(11.2f)) / UiScale > 260)
                throw new Exception("Ability tuition overflows its row: " + price);
        }
        world.RefreshOnlineVision();
        Console.WriteLine($"Training native view: {scene}; level20 tuition {TrainingEconomy.AbilityPrice(20)} silver");
        return true;
    }

    void DrawTravelEquipmentPanel()
    {
        bool lanternTab = sidebarTab == 5;
        var world = campaign;
        // The remembered finger is used only if it still holds a recall ring; otherwise the first
        // ring slot holding one is used, and the result is -1 when there is none.
        int ring = recallFinger >= 0 && recallFinger < world.Hero.Rings.Length && world.Hero.Rings[recallFinger] == "recall-ring" ? recallFinger : Array.FindIndex(world.Hero.Rings, r => r == "recall-ring");
        bool equipped = lanternTab ? world.EquippedLantern is not null : ring >= 0;
        // The lantern tab counts as burning only with a lantern equipped and time remaining; on
        // the ring tab burning is always false.
        bool burning = lanternTab && equipped && world.LanternRemaining > 0;
        Panel(EquipmentPanel, gold * 0.6f);
        Text(lanternTab ? "LANTERN" : "RECALL RING", 840, 553, gold, 0.95f);
        Vector2 center = new(1032, 648); Rectangle orb = new((int)center.X - 43, (int)center.Y - 43, 86, 86);
        Ring(center, 53, new(95, 78, 50), width: 2); Ring(center, 57, gold * 0.35f, width: 1);
        if (equipped)
        {
            if (burning || !lanternTab)
            {
                Color flame = lanternTab ? Color.Orange : Color.DeepSkyBlue;
                // The pulse swings between 0.23 and 0.47 in alpha, faster for the lantern (7
                // rad/s) than for the ring (2.5 rad/s).
                float pulse = 0.35f + 0.12f * MathF.Sin((float)uiTime * (lanternTab ? 7 : 2.5f));
                Halo(center, 128, flame * pulse);
                for (int i = 0; i < 9; i++)
                {
                    // Nine embers sit 40° apart on a 49-pixel orbit that turns at 0.55 radians per
                    // second of uiTime.
                    float a = i * MathF.Tau / 9 + (float)uiTime * 0.55f;
                    Vector2 ember = center + new Vector2(MathF.Cos(a) * 49, MathF.Sin(a) * 49);
                    Halo(ember, 8, flame * 0.65f);
                }
            }
            if (lanternTab) DrawCenteredLantern(orb, burning);
            else SkillArt("recall", orb);
            // An equipped but unlit lantern is dimmed by half so it reads as extinguished.
            if (lanternTab && !burning) Fill(orb, Color.Black * 0.5f);
            if (burning)
            {
                // Remain warm even inside a bright lamp graphic.
                Vector2 base_ = center + new Vector2(0, -5); float flicker = MathF.Sin((float)uiTime * 13) * 3;
                Halo(base_, 30 + flicker, Color.Orange * 0.6f); Halo(base_ + new Vector2(0, -5), 14 + flicker, Color.LightGoldenrodYellow * 0.8f);
            }
        }
        else
        {
            Halo(center, 85, Color.Black * 0.85f); Ring(center, 23, new(55, 53, 49), width: 5);
            Text("NOT EQUIPPED", 978, 704, muted * 0.7f, 0.76f);
        }
        if (lanternTab)
        {
            Text(!equipped ? "Equip a lantern to carry light." : (burning ? "BURNING" : "EXTINGUISHED") + " · " + world.FuelMinutes.ToString("0.0") + " minutes remaining", 840, 575, muted, 0.8f);
            // The bar fills in proportion to LanternFuel / 600, clamped to the range 0 to 1; for
            // example, 300 fuel fills 192 of 384 pixels.
            Fill(new(840, 715, 384, 9), Color.Black); Fill(new(840, 715, (int)(384.0 * (equipped ? Math.Clamp(world.Hero.LanternFuel / 600.0, 0, 1) : 0)), 9), gold);
            Text(equipped ? $"Fuel {world.Hero.LanternFuel / 600.0:P0}" : "Fuel —", 840, 733, muted, 0.76f);
            Button(EquipmentPrimary, burning ? "EXTINGUISH LANTERN" : "LIGHT LANTERN", burning, 0.95f);
            int oil = world.Hero.Bag.GetValueOrDefault("lantern-oil");
            Panel(LanternRefillBox, oil > 0 && equipped ? gold * 0.7f : gold * 0.25f);
            SkillArt(Catalog.Items["lantern-oil"].Icon, new(850, 809, 38, 38));
            Text($"×{oil}", 898, 819, oil > 0 ? gold : muted, 0.9f);
            Text(oil > 0 ? "CLICK TO REFILL" : "NO OIL IN PACK", 1000, 820, muted, 0.73f);
            // Without oil or a lantern the refill box stays visible but is shaded, matching the
            // click handler, which ignores refills when no lantern is equipped.
            if (oil == 0 || !equipped) Fill(LanternRefillBox, Color.Black * 0.3f);
        }
        else
        {
            // The destination text needs a valid ring index, so it is skipped when no recall ring
            // is worn.
            if (equipped) WrappedText(world.RecallDestination(ring), new(840, 704, 384, 46), muted, 0.84f);
            Button(EquipmentPrimary, "RECALL", false, 1); Button(EquipmentSecondary, "UNBIND & REMOVE", false, 0.78f);
            // The hint line gives way to any window feedback, which is drawn in the same area
            // below.
            if (WindowFeedback.Length == 0) Text("Recalling consumes the ring. Unbinding keeps it.", 840, 853, muted, 0.69f);
        }
        if (WindowFeedback.Length > 0) WrappedText(WindowFeedback, new(840, 851, 384, 20), gold, 0.64f);
        if (!equipped)
        {
            // When nothing is equipped, both action controls are shaded; the click handler
            // separately refuses them through its own null and index checks.
            Fill(EquipmentPrimary, Color.Black * 0.55f);
            Fill(lanternTab ? LanternRefillBox : EquipmentSecondary, Color.Black * 0.55f);
        }
    }

    bool ClickTravelEquipmentPanel(Point p)
    {
        // Returning false lets other handlers receive clicks outside this panel or while a modal
        // is open; any click inside the panel is consumed, even when it hits no button.
        if (modal != "" || (sidebarTab != 5 && sidebarTab != 6) || !EquipmentPanel.Contains(p)) return false;
        var world = campaign;
        if (sidebarTab == 5)
        {
            // The primary lantern button works only with an empty cursor and an equipped lantern.
            if (EquipmentPrimary.Contains(p) && cursorItem is null && world.EquippedLantern is not null) world.LightLantern();
            if (LanternRefillBox.Contains(p) && world.EquippedLantern is not null)
            {
                // Holding anything other than lantern oil taken from the pack only shows feedback;
                // an empty cursor or pack oil tries a refill, and the cursor is cleared only if
                // the refill request succeeds.
                if (cursorItem is not null and not CursorItem { Id: "lantern-oil", Source: "pack" }) cursorFeedback = "Use lantern oil from your pack.";
                else if (RequestLanternRefill()) cursorItem = null;
            }
        }
        else
        {
            // The ring index is resolved the same way as in DrawTravelEquipmentPanel, so the click
            // acts on the ring that was displayed.
            int ring = recallFinger >= 0 && recallFinger < world.Hero.Rings.Length && world.Hero.Rings[recallFinger] == "recall-ring" ? recallFinger : Array.FindIndex(world.Hero.Rings, r => r == "recall-ring");
            if (ring >= 0 && cursorItem is null)
            {
                // The RECALL button calls RemoveRing and UNBIND & REMOVE calls UnbindRecall; both
                // require an empty cursor.
                if (EquipmentPrimary.Contains(p)) world.RemoveRing(ring);
                if (EquipmentSecondary.Contains(p)) world.UnbindRecall(ring);
            }
        }
        return true;
    }

    void DrawVendorCoins()
    {
        for (int i = 0; i < 4; i++)
        {
            Rectangle box = new(730 + CoinColumn(i) * 96, 752, 92, 31);
            Panel(box);
            CoinIcon(i, box.X + 16, box.Y + 15);
            // Each column divides the total by its coin value, and the first three keep only the
            // remainder below 100; for example, with a value of 100 and 123,456 coins, 1,234
            // becomes 34, while the fourth column shows the full quotient.
            long count = campaign.Hero.Coins / CoinValues[i];
            if (i < 3) count %= 100;
            Text(count.ToString(), box.X + 31, box.Y + 8, gold, 0.78f);
            // The hover label is drawn above the coin box at a fixed y of 718.
            if (box.Contains(pointerPosition)) { Panel(new(box.X, 718, 92, 28), gold); Text(CoinNames[i], box.X + 7, 724, ink, 0.7f); }
        }
    }

    bool SetupUpdate10PresentationScene(string scene)
    {
        if (!Update10PresentationScenes.Contains(scene)) return false;
        var world = campaign;
        modal = ""; sidebarTab = 0; frontError = "";
        int checks = 0;
        // Check counts each passed assertion for the final summary and throws on the first one
        // that fails, which stops the scene setup.
        void Check(bool valid, string message) { if (!valid) throw new InvalidOperationException(message); checks++; }
        // Place sets depth and position through reflection, marks every map tile explored, and
        // then refreshes vision so the scene shows the whole map.
        void Place(int depth, Tile position)
        {
            typeof(CampaignWorld).GetProperty("Depth")!.SetValue(world, depth);
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(world, position);
            for (int y = 0; y < world.Map.Height; y++) for (int x = 0; x < world.Map.Width; x++) world.Map.Explored.Add(new(x, y));
            world.RefreshOnlineVision();
        }
        if (scene.StartsWith("update10-journey"))
        {
            // The three drafts cover narrow letters, wide letters and multi-char glyphs, so the
            // viewport is tested against measured width rather than character count.
            foreach (string original in new[] { new string('i', 90), new string('W', 120), string.Concat(Enumerable.Repeat("é🌙", 60)) })
            {
                string visible = TellInputViewport(original, 502);
                // The font scale is the larger of the layout scale and 0.8, which gives 0.82 when
                // expanded and 0.8 otherwise, times 16 and UiScale, with a floor of 10.
                int nativeFont = Math.Max(10, (int)Math.Round(16f * Math.Max(expanded ? 0.82f : 0.65f, 0.8f) * UiScale));
                Check(nativeText.MeasureWidth(visible, nativeFont) / UiScale <= 502,
                    "Tell viewport fits actual font width");
                Check(original.EndsWith(visible, StringComparison.Ordinal), "Tell viewport retains the draft's ending");
                // Ninety narrow characters fit within 502 pixels, so they must come back whole.
                if (original[0] == 'i') Check(visible == original, "Narrow text may use more than 65 characters");
            }
            world.Messages.Clear(); world.Messages.Add("You arrive beneath the shelter of Asterfall's walls.");
            frontError = "Nothing to loot underfoot. Stand on a corpse or dropped belongings.";
            // The journey preview must show the newest journal line followed by the hint, two
            // lines in total.
            Check(JourneyPreviewLines.Length == 2 && JourneyPreviewLines[0] == world.Messages.Last() && JourneyPreviewLines[1] == frontError,
                "Hint must share space with, not replace, newest entry.");
            world.Messages.Add("[Who] 2 adventurer(s) online.");
            // Adding a journal message must clear frontError, leaving the newest message as the
            // last preview line.
            Check(JourneyPreviewLines[^1] == world.Messages.Last() && frontError == "",
                "New journal message retires stale hint and appears below older history.");
            foreach (string who in new[] { "[Who] 2 adventurer(s) online.", "[Who] Malistre · Thaumaturge · Asterfall Isle", "[Who GM255] Jettison · Wizard · Asterfall Isle", "[Who GM] Warden · Knight · Greywind March" })
                Check(ChatColor(who) == Color.LightSkyBlue, "All /who responses must be blue.");
            Check(ChatDisplay("[Who GM255] Jettison").Contains("[GM]"), "GM badge survives who coloring.");
            frontError = "Temporary click feedback.";
            // The clock is moved forward five seconds so the hint expires, and then it is restored
            // so later timing is unaffected.
            double previousClock = uiTime; uiTime += 5;
            Check(JourneyPreviewLines.Length == 2 && frontError == "", "Expired hint yields to preceding history.");
            uiTime = previousClock;
            world.Messages.Add("[Who GM255] Jettison · Wizard · Asterfall Isle");
            world.Messages.Add("[Who] Malistre · Thaumaturge · Asterfall Isle");
            if (scene.EndsWith("-pet"))
            {
                // The pet is placed one tile east of the hero in the same region, so the companion
                // HUD appears for the checks below.
                typeof(CampaignWorld).GetProperty("Pet")!.SetValue(world,
                    new SummonedPet {
                        Position = new(world.Position.X + 1, world.Position.Y), Region = world.Depth,
                        Health = TileSize, Remaining = 120, Power = 8 });
                Check(JourneyHudBounds.Height >= 38 && PetHudButton(2).Bottom < JourneyHudBounds.Top,
                    "Two log lines fit below companion commands.");
                Check(ClickPetHud(new(TileSize, 795)) && selectedKind == SelectedKind.Pet,
                    "Companion label remains clickable.");
            }
        }
        else if (scene is "update10-dummy" or "update10-lockbox")
        {
            string role = scene.EndsWith("dummy") ? "knight-practice-dummy" : "rogue-practice-lockbox";
            // First throws if the starting region has no resident with this role, which ends the
            // scene with an exception.
            Resident target = world.Regions[0].Residents.First(n => n.Role == role);
            // The hero stands one tile south of the target, and the target is selected so its
            // description can be checked.
            Place(0, new(target.Position.X, target.Position.Y + 1)); selectedResident = target; RememberSelection(SelectedKind.Resident, target.Position);
            Check(!ResidentDescription(target).Contains("Citizen") && ResidentDescription(target).StartsWith("Practice"), "Practice object has purpose-specific description.");
        }
        else
        {
            // Greywind maps to depth 20, the upper mine to 23 and the lower mine to 24; every
            // other scene stays at depth 0.
            int depth = scene == "update10-greywind" ? 20 : scene == "update10-mine-upper" ? 23 : scene == "update10-mine-lower" ? 24 : 0;
            Tile spawn = scene switch { "update10-camp" => new(19, 73), "update10-castle" => new(134, TellVisibleRows), "update10-observatory" => new(148, 49), "update10-smith" => new(145, 77), _ => depth == 20 ? Region.Thornwatch : depth == 0 ? new(40, 65) : new Tile(4, 15) };
            Place(depth, spawn);
            if (scene is "update10-asterfall" or "update10-greywind" or "update10-mine-upper" or "update10-mine-lower") { modal = "atlas"; atlasRegion = depth; atlasTown = false; }
            sidebarTab = 3;
            var placed = new List<Rectangle>(); Rectangle map = new(160, 220, 940, 535);
            // All four labels are placed around the same point, (295, 265), with widths of length
            // × 8 + 10 ("YOU" is 34); each box must stay inside the map and clear of the boxes
            // placed before it.
            foreach (string label in new[] { "Blackvein Mine", "The Drowned Halls", "Hollowroot Den", "YOU" })
            { Rectangle box = PlaceChartLabel(new(295, 265), label.Length * 8 + 10, map, placed, label is "YOU"); Check(map.Contains(box) && placed.All(old => !old.Intersects(box)), "Nearby map labels remain separate and inside map."); placed.Add(box); }
        }
        Console.WriteLine($"Update 10 presentation: {scene}: {checks} passed"); return true;
    }

    /// <summary>
    /// A null invitation list is treated as empty, and names are compared without regard to case.
    /// </summary>
    bool OutgoingInvitationPending(string name) => Array.Exists(partyView.OutgoingInvites ?? [], p =>
        p.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A fixture path, when set, replaces the per-user local application data location, and
    /// SpecialFolderOption.Create makes that folder if it is missing.
    /// </summary>
    string PreferencesPath => preferencesFixturePath ??
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Zennevo", "client-settings.json");
    /// <summary>
    /// Smoke, screenshot and campaign-launch runs do not save preferences, unless a fixture path is
    /// set to test saving.
    /// </summary>
    bool PersistPreferences => preferencesFixturePath is not null || !launchArguments.Any(
        a => a.Contains("smoke") || a.Contains("screenshot") || a.StartsWith("--campaign-"));

    /// <summary>
    /// A new record is built from the live settings on each call.
    /// </summary>
    ClientPreferences CurrentPreferences() => new(mutedAudio, effectsVolume, ambienceVolume, musicVolume, worldZoomIndex,
        graphics.SynchronizeWithVerticalRetrace, fastDrop, fastDestroy, new(keyBindings), fastRareSell);
}
