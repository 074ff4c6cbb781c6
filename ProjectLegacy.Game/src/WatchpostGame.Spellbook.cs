/*
 * Builds the in-game spellbook screen and handles its clicks, alongside ring artwork, prison and
 * lockpick drawing, and scripted test scenes that put the campaign into a fixed state. Both book
 * views share the same page of learned abilities, drawn from the same card rectangles that clicks
 * are hit-tested against, so drawing and input stay aligned. A chosen ability is held in
 * assignmentCursor until a click on an action slot hands it to the hero. Right-click inspection
 * fills inspectedBookAbility, and while it is set the overlay blocks every other book click until
 * the close button is hit. The setup methods return false for scene names they do not own, so
 * callers can try them in turn.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using Effect = ProjectLegacy.Simulation.Campaign.Effect;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Handles any scene starting with "staff-update-" by moving the campaign to town with full
    /// rank (255) and GM controls, then applying the per-scene extras below. It returns false for
    /// other names without touching any state.
    /// </summary>
    private bool SetupStaffUpdateScene(string scene)
    {
        if (!scene.StartsWith("staff-update-")) return false;
        staffRingReview = false;
        lanternRefillTarget = null;
        CampaignWorld game = campaign;
        game.Test("town");
        // Rank is set to 255 for every scene here; the guide scene lowers it to 25 again before
        // toggling guide mode.
        game.SetSkinRank(255);
        game.SetOnlineRank(true);
        gmControlsFixture = true;
        onlineRank = 255;
        modal = ""; sidebarTab = 0;
        if (scene == "staff-update-tools") { modal = "tester"; testerCategory = 7; gmSummonName = "Malistre"; }
        if (scene == "staff-update-guide") { game.SetSkinRank(25); game.ToggleGuideMode(); modal = "tester"; testerCategory = 4; }
        if (scene == "staff-update-rings") { staffRingReview = true; }
        if (scene == "staff-update-lantern")
        {
            game.Hero.Gear["Lantern"] = "lantern";
            // LanternFuel is written through reflection on the hero's runtime type, so a rename of
            // that property makes the null-forgiving lookup throw.
            typeof(Adventurer).GetProperty("LanternFuel")!.SetValue(game.Hero, 120d);
            game.Hero.Bag["lantern-oil"] = 3;
            // The scene needs the first refill request to ask for confirmation: it must return
            // false and leave a pending lanternRefillTarget, otherwise setup throws.
            if (RequestLanternRefill() || lanternRefillTarget is null) throw new Exception("Fuel confirmation missing");
            // Clicking the cancel button's centre must leave all three oil flasks in the bag; the
            // refill is then requested again so the scene ends showing the confirmation.
            ClickLanternConfirmation(DisposalCancel.Center); if (game.Hero.Bag["lantern-oil"] != 3) throw new Exception("Cancel consumed oil");
            RequestLanternRefill();
        }
        return true;
    }
    /// <summary>
    /// Draws one of two layouts: the martial panel with class-specific titles, or the illustrated
    /// grimoire, which also offers carried scrolls. Both share the paging buttons, the five action
    /// slots and the detail overlay, which is drawn last so it covers everything.
    /// </summary>
    void DrawCampaignSpellbook()
    {
        var hero = campaign.Hero;
        bool combatBook = MartialBook;
        if (combatBook)
        {
            Panel(new Rectangle(145, 185, 980, 540), gold);
            Text(hero.Class == Profession.Knight ? "THE OATHBOUND ARSENAL" : hero.Class == Profession.Rogue ? "THE QUIET HAND" : "THE HALL OF DISCIPLINE", 180, 220, gold, 1.1f);
            Text(hero.Class == Profession.Knight ? "TECHNIQUES & SPELLS" : "TECHNIQUES", 180, 253, muted, .72f);
        }
        else
        {
            CArt("book-v9", new(145, 185, 980, 550));
            Text(bookScrollPicker ? "CARRIED SCROLLS" : "THE GRIMOIRE", 225, 236, parchmentInk, 1.05f);
        }
        // When the scroll picker draws itself it replaces the ability grid entirely, so nothing
        // after this line is drawn that frame.
        if (DrawBookScrollPicker()) return;
        if (!combatBook) Button(BookScrollButton, "SCROLLS", false, .65f);
        var page = BookPage();
        // The grimoire always draws eight squares, filling the unused ones with blank squares that
        // can take a scroll. The martial book only draws cards for the abilities actually on the
        // page.
        for (int slot = 0; slot < (combatBook ? page.Length : 8); slot++)
        {
            if (slot >= page.Length) { DrawBlankBookSquare(AbilityCard(slot)); continue; }
            var ability = page[slot];
            var card = AbilityCard(slot);
            if (combatBook)
            {
                Panel(card, assignmentCursor == ability.Id ? gold : null);
                SkillArt(ability.Icon, new(card.X + 8, card.Y + 8, 62, 62));
                WrappedText(ability.Name, new(card.X + 78, card.Y + 12, 128, 46), ink, .74f);
                Text($"Lv{ability.Level} · {ability.Cost} {(ability.Magic ? "MP" : "EP")}", card.X + 78, card.Y + 66, muted, .6f);
            }
            else
            {
                // The grimoire marks the selected ability with a translucent gold square behind
                // its icon, while the martial book gives the selected card a gold frame.
                if (assignmentCursor == ability.Id) Fill(new Rectangle(card.X + 28, card.Y - 3, 94, 94), gold * .4f);
                SkillArt(ability.Icon, new(card.X + 35, card.Y + 4, 80, 80));
                WrappedText(ability.Name, new(card.X, card.Y + 97, 158, 48), parchmentInk, .76f);
            }
            if (card.Contains(pointerPosition)) DrawBookHelp(ability.Description);
        }
        if (combatBook && StanceEntries.Length > 0)
        {
            Text("STANCES · ONE ACTIVE", 180, 535, gold, .75f);
            for (int i = 0; i < StanceEntries.Length; i++)
            {
                // Stance boxes are 282 wide on a 302 pitch, so the second starts at x=482 and
                // hovering can match at most one.
                var stance = StanceEntries[i]; var r = new Rectangle(180 + i * 302, 562, 282, 70);
                Fill(r, new Color(73, 49, 25)); Panel(r, hero.ActiveStance == stance.Id ? gold : muted * .5f);
                SkillArt(stance.Icon, new(r.X + 8, r.Y + 8, 52, 52)); Text(stance.Name, r.X + 72, r.Y + 17, ink, .83f);
                Text(hero.ActiveStance == stance.Id ? "ACTIVE" : "STANCE", r.X + 72, r.Y + 42, gold, .6f);
                if (r.Contains(pointerPosition)) DrawBookHelp(stance.Description);
            }
        }
        Button(new(180, 640, 110, 32), "PREVIOUS", false, .65f);
        Button(new(990, 640, 110, 32), "NEXT", false, .65f);
        Text($"Page {bookPage + 1} / {BookPageCount}", 567, 650, combatBook ? ink : parchmentInk, .65f);
        if (WindowFeedback.Length > 0) DrawBookHelp(WindowFeedback);
        if (!DrawBookScrollSelection())
        {
            Text($"Pick an icon, then place it in a slot.", 180, 741, ink, .74f);
            Button(BookPutBackButton, "DESELECT", false, .7f);
        }
        // Slot index 4 doubles as the ranged slot when the hero has one. It shows the equipped
        // ranged item's icon instead of an action, and the empty/filled label is skipped.
        for (int i = 0; i < 5; i++)
        {
            var slot = AssignmentSlot(i);
            Panel(slot);
            if (i == 4 && hero.HasRangedSlot)
            {
                if (hero.Gear.GetValueOrDefault("Ranged") is { } gunId) SkillArt(Catalog.Items[gunId].Icon, new(slot.X + 14, slot.Y + 4, 54, 50));
                Text("5 / RANGED", slot.X + 6, slot.Bottom - 17, muted, .5f);
                continue;
            }
            // Action bar entries are ids, so the icon is looked up in the catalog. An unknown or
            // empty id draws the label with " / EMPTY".
            var action = Catalog.Abilities.FirstOrDefault(a => a.Id == hero.ActionBar[i]);
            if (action is not null) SkillArt(action.Icon, new(slot.X + 14, slot.Y + 4, 54, 50));
            Text((i + 1) + (action is null ? " / EMPTY" : ""), slot.X + 8, slot.Bottom - 17, ink, .55f);
        }
        DrawSpellInformation();
    }
    /// <summary>
    /// Click handling runs in priority order: the open detail overlay, scroll controls, paging,
    /// deselect, grimoire empty squares, ability cards, stance boxes, and finally action slots. The
    /// first handler that consumes the click returns.
    /// </summary>
    void ClickSpellbook(Point p, double seconds)
    {
        if (inspectedBookAbility is not null)
        {
            if (SpellInfoClose.Contains(p)) inspectedBookAbility = null;
            return;
        }
        if (ClickBookScrolls(p)) return;
        // Paging is clamped at both ends, so PREVIOUS on page 0 stays on page 0.
        if (new Rectangle(180, 640, 110, 32).Contains(p)) { bookPage = Math.Max(0, bookPage - 1); return; }
        if (new Rectangle(990, 640, 110, 32).Contains(p)) { bookPage = Math.Min(BookPageCount - 1, bookPage + 1); return; }
        if (BookPutBackButton.Contains(p)) { assignmentCursor = null; selectedBookSpell = -1; return; }
        var page = BookPage();
        // In the grimoire only two cases are taken here: any square while a scroll is carried, or
        // an empty square without one. A click on an occupied square with nothing carried falls
        // through to normal ability selection below.
        if (!MartialBook) for (int slot = 0; slot < 8; slot++) if (AbilityCard(slot).Contains(p) && (cursorItem is not null || slot >= page.Length))
        {
            // A carried scroll can only be copied onto an empty square; an occupied square just
            // shows a feedback message. Clicking an empty square with nothing carried opens the
            // scroll picker at its first page.
            if (cursorItem is not null) { if (slot >= page.Length) CopyBookScroll(); else serviceFeedback = "Place the scroll on an empty square."; }
            else { bookScrollPicker = true; bookScrollPage = 0; }
            return;
        }
        for (int i = 0; i < page.Length; i++) if (AbilityCard(i).Contains(p)) { assignmentCursor = page[i].Id; selectedBookSpell = i; return; }
        // Stances can be picked for assignment like abilities, but selectedBookSpell keeps its old
        // value because a stance has no card index.
        if (MartialBook) for (int i = 0; i < StanceEntries.Length; i++) if (new Rectangle(180 + i * 302, 562, 282, 70).Contains(p)) { assignmentCursor = StanceEntries[i].Id; return; }
        for (int i = 0; i < campaign.Hero.ShortcutCount; i++)
            if (AssignmentSlot(i).Contains(p) && assignmentCursor is not null) { campaign.Hero.AssignAction(i, assignmentCursor); assignmentCursor = null; selectedBookSpell = -1; return; }
    }
    /// <summary>
    /// Stance abilities are left out of the book even when learned; the stance row draws them.
    /// </summary>
    Ability[] BookAbilities() => Catalog.Skills(campaign.Hero.Class).Where(a => campaign.Hero.Learned.Contains(a.Id) && a.Effect != Effect.Stance).ToArray();
    /// <summary>
    /// Makes the selected ability's icon follow the pointer, offset 12 pixels down and right, but
    /// only while the spellbook modal is open.
    /// </summary>
    void DrawAssignmentCursor()
    {
        if (modal != "spellbook" || assignmentCursor is null) return;
        var ability = Catalog.Abilities.FirstOrDefault(a => a.Id == assignmentCursor);
        if (ability is not null) SkillArt(ability.Icon, new(pointerPosition.X + 12, pointerPosition.Y + 12, 46, 46));
    }
    static Rectangle SpellInfoClose => new(941, 261, 38, 34);
    /// <summary>
    /// Opens the detail overlay for the card or stance under the point and is ignored while the
    /// scroll picker is shown. Cards take precedence and also drop any pending assignment; a stance
    /// hit leaves the cursor as it was.
    /// </summary>
    void InspectBookSpell(Point point)
    {
        if (bookScrollPicker) return;
        var page = BookPage();
        for (var index = 0; index < page.Length; index += 1)
            if (AbilityCard(index).Contains(point)) { inspectedBookAbility = page[index]; assignmentCursor = null; return; }
        if (MartialBook) for (int i = 0; i < StanceEntries.Length; i++) if (new Rectangle(180 + i * 302, 562, 282, 70).Contains(point)) inspectedBookAbility = StanceEntries[i];
    }
    /// <summary>
    /// Dims the whole book area, 980 by 620 from (145, 185), and lays a gold-framed panel over it.
    /// The close button at (941, 261) sits inside the panel's top-right corner, which ends at
    /// x=1000.
    /// </summary>
    void DrawSpellInformation()
    {
        var ability = inspectedBookAbility;
        if (ability is null) return;
        Fill(new Rectangle(145, 185, 980, 620), Color.Black * .72f);
        var panel = new Rectangle(280, 240, 720, 455);
        Panel(panel, gold);
        SkillArt(ability.Icon, new Rectangle(panel.X + 30, panel.Y + 36, 86, 86));
        WrappedText(ability.Name, new Rectangle(panel.X + 140, panel.Y + 38, 490, 65), gold, 1.05f);
        Text($"{(ability.Magic ? "Spell" : "Technique")} level {ability.Level} · {Catalog.Class(ability.Class).Name}", panel.X + 140, panel.Y + 112, muted, .8f);
        // A Range of zero or less is described as "Self"; positive ranges are given in squares.
        Text($"Cost: {ability.Cost} {(ability.Magic ? "mana" : "endurance")}{(ability.Range > 0 ? $" · Reach: {ability.Range} squares" : " · Self")}", panel.X + 30, panel.Y + 162, ink, .85f);
        WrappedText(ability.Description, new Rectangle(panel.X + 30, panel.Y + 208, 650, 185), ink, .88f);
        Text("Right-click a spell or technique to read its details.", panel.X + 30, panel.Y + 420, muted, .68f);
        Button(SpellInfoClose, "×", false, 1f);
    }
    /// <summary>
    /// Draws ring artwork for keys of the form "staff-ring-N". "staff-ring-" is 11 characters, so
    /// key[11..] is the index: "staff-ring-7" gives 7. Non-numeric or out-of-range indices (outside
    /// 0–34) return false so the caller can draw something else.
    /// </summary>
    bool DrawStaffRing(string key, Rectangle target)
    {
        if (!key.StartsWith("staff-ring-") || !int.TryParse(key[11..], out var ringIndex) ||
            ringIndex < 0 || ringIndex >= 35) return false;
        if (ringIndex == 22)
        {
            // Ring 22 is shrunk inside its target by an eighth of the width on each side; a
            // 64-pixel target gets an 8-pixel inset and draws at 48 by 48. The inset never drops
            // below 1 pixel.
            var inset = Math.Max(1, target.Width / 8);
            target = new Rectangle(target.X + inset, target.Y + inset, target.Width - inset * 2, target.Height - inset * 2);
        }
        return Illustration(RingArtwork.Cut(key), target);
    }
    /// <summary>
    /// Covers the full 1280 by 900 area with a gallery of every ring, seven per row, on a 178 by
    /// 174 grid. Index 8, for example, falls in column 1, row 1 at (208, 199).
    /// </summary>
    void DrawStaffRingReview()
    {
        if (!staffRingReview) return;
        Fill(new Rectangle(0, 0, 1280, 900), new Color(20, 17, 14));
        for (int i = 0; i < RingArtwork.Ids.Length; i++)
        {
            int x = 30 + i % 7 * 178, y = 25 + i / 7 * 174;
            Panel(new Rectangle(x, y, 168, 164));
            SkillArt("staff-ring-" + i, new Rectangle(x + 35, y + 12, 100, 100));
            WrappedText(Catalog.Items[RingArtwork.Ids[i]].Name, new Rectangle(x + 8, y + 120, 152, 40), ink, .7f);
        }
    }
    /// <summary>
    /// Handles scenes starting with "update8-": it resets to town with no modal and no social
    /// session, builds the named situation, and checks its expected UI state. Check throws with the
    /// given name as the message, so a failed expectation aborts setup instead of printing the PASS
    /// line.
    /// </summary>
    bool SetupStewardScene(string scene)
    {
        if (!scene.StartsWith("update8-")) return false;
        var game = campaign;
        void Check(bool value, string name) { if (!value) throw new Exception(name); }
        game.Test("town");
        modal = ""; sidebarTab = 0;
        ClearSocialSession();
        if (scene.StartsWith("update8-world-"))
        {
            // Any "update8-world-" name not listed falls to the default depth 22 and tile (22,
            // 17).
            var (depth, position) = scene switch
            {
                "update8-world-ma" => (0, new Tile(38, 39)),
                "update8-world-knight" => (0, new Tile(39, 59)),
                "update8-world-castle" => (0, new Tile(134, 16)),
                "update8-world-mine" => (24, new Tile(18, 17)),
                "update8-world-smith" => (0, new Tile(147, 84)),
                _ => (22, new Tile(22, 17))
            };
            // Depth and Position are set by reflection, and the vision refresh afterwards updates
            // what is visible from the new spot. World scenes return here, before the PASS line.
            typeof(CampaignWorld).GetProperty("Depth")!.SetValue(game, depth);
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(game, position);
            game.Hero.Gear["Lantern"] = "lantern"; game.LightLantern();
            worldZoomIndex = 0;
            game.RefreshOnlineVision();
            return true;
        }
        if (scene == "update8-tells")
        {
            var names = new[] { "Malistre", "Elara", "Rook", "Thorne", "Althea", "Dorian", "Fenwick", "Isolde" };
            long serial = 0;
            // Eight tells arrive with serials 1 to 8, which fills the tell list enough that it
            // needs scrolling.
            foreach (var name in names) ReceiveTell(new ChatSignal(++serial, "tell", name, "Ready for the next adventure? I am at the fountain.", DateTimeOffset.UtcNow));
            OpenTellHistory(); Check(modal == "tell-list", "Multiple conversations open scrollable list");
            // With the list scrolled by three, the click is expected to open the fourth stored
            // name.
            tellListScroll = 3; ClickTells(new Point(310, 72 + 68)); Check(activeTell == TellNames[3] && modal == "tells", "Scrolled selection opens correct conversation");
            CloseTells(); Check(VisibleTell is not null, "Close retains notification");
            ClickTellBadge(new Point(TellBadge.Right - 10, TellBadge.Center.Y));
            // Dismissing the badge must hide the notice while keeping all eight conversations.
            Check(VisibleTell is null && tellConversations.Count == 8, "Dismiss preserves all session history");
            OpenTellHistory(); Check(modal == "tell-list", "Dismissed history remains accessible");
            ReceiveTell(new ChatSignal(++serial, "tell-sent", "Malistre", "Meet you there.", DateTimeOffset.UtcNow));
            Check(VisibleTell == "Malistre", "New outgoing tell resurfaces notice");
            tellListScroll = 0;
        }
        else if (scene == "update8-lantern" || scene == "update8-lantern-dark")
        {
            game.Hero.Gear["Lantern"] = "lantern"; game.Hero.Bag["lantern-oil"] = 3; game.LightLantern();
            // The dark variant calls LightLantern a second time after the first lighting.
            if (scene.EndsWith("dark")) game.LightLantern();
            sidebarTab = 5; Check(modal == "", "Lantern stays in sidebar");
        }
        else if (scene == "update8-recall" || scene == "update8-recall-missing")
        {
            // All ring slots are emptied first. Only the plain recall scene then equips a recall
            // ring, so the missing variant tests the request with no ring worn.
            Array.Clear(game.Hero.Rings);
            if (scene == "update8-recall") { game.Hero.Bag["recall-ring"] = 1; game.EquipRing("recall-ring", 0); }
            RequestRecall(-1); Check(sidebarTab == 6 && modal == "", "Recall stays in sidebar even when missing");
        }
        else if (scene == "update8-notice")
        {
            worldBanner = "The server will close for maintenance in thirty minutes. Find a safe place and finish your travels.";
            // The banner is set to last 100 seconds of UI time, so it is still showing when its
            // close button's centre is clicked. The second banner is left showing for the scene.
            worldBannerUntil = uiTime + 100;
            CampaignClick(WorldNoticeClose.Center, uiTime);
            Check(worldBanner.Length == 0, "Announcement X dismisses without click-through");
            worldBanner = "A new announcement can still reach you. Close this notice whenever you are ready."; worldBannerUntil = uiTime + 100;
        }
        else if (scene == "update8-gm")
        {
            gmControlsFixture = true; onlineRank = 255; gmSummonName = "Malistre"; modal = "tester"; testerCategory = 7;
        }
        else if (scene == "update8-prison")
        {
            game.TestTravel(22); worldZoomIndex = 0;
        }
        else if (scene == "update8-sanctuary")
        {
            game.TestTravel(21); worldZoomIndex = 0;
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(game, new Tile(19, 12)); game.RefreshOnlineVision();
        }
        else if (scene == "update8-vendor")
        {
            // First throws if the map has no merchant whose role is not "veilbinder". The hero is
            // placed one tile below the one it finds.
            var vendor = game.Map.Residents.First(n => n.Service == Service.Merchant && n.Role != "veilbinder");
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(game, new Tile(vendor.Position.X, vendor.Position.Y + 1));
            game.RefreshOnlineVision(); modal = "merchant"; shopPage = 0;
        }
        Console.WriteLine($"PASS native fixture {scene}"); return true;
    }
    /// <summary>
    /// Draws six vertical bars 13 pixels apart, starting 7 pixels in, so they span r.X+7 to r.X+77.
    /// Each bar is 5 wide with a 1-pixel highlight on its left edge, and two rails cross them 10
    /// pixels below the top and 15 above the bottom.
    /// </summary>
    void DrawPrisonBars(Rectangle r)
    {
        Fill(r, new Color(28, 30, 33));
        for (int i = 0; i < 6; i++)
        {
            int x = r.X + 7 + i * 13;
            Fill(new Rectangle(x, r.Y, 5, r.Height), new Color(77, 84, 89));
            Fill(new Rectangle(x, r.Y, 1, r.Height), new Color(139, 145, 147));
        }
        Fill(new Rectangle(r.X, r.Y + 10, r.Width, 5), new Color(95, 99, 101));
        Fill(new Rectangle(r.X, r.Bottom - 15, r.Width, 5), new Color(95, 99, 101));
    }
    void DrawLockpickIcon(Rectangle r)
    {
        // P maps fractions of the rectangle to screen points, so the icon scales with its target.
        Vector2 P(float x, float y) => new(r.X + r.Width * x, r.Y + r.Height * y);
        // Line thickness grows with width: a 48-wide icon uses 2 pixels, anything under 48 uses 1,
        // and the handles are drawn three times thicker.
        int t = Math.Max(1, r.Width / 24);
        DrawLine(P(.2f, .8f), P(.72f, .22f), Color.Silver, t);
        DrawLine(P(.72f, .22f), P(.86f, .22f), Color.Silver, t);
        DrawLine(P(.24f, .85f), P(.4f, .66f), new Color(123, 75, 39), t * 3);
        DrawLine(P(.8f, .82f), P(.3f, .25f), gold, t);
        DrawLine(P(.3f, .25f), P(.3f, .13f), gold, t);
        DrawLine(P(.8f, .82f), P(.65f, .64f), new Color(95, 57, 31), t * 3);
    }
}
