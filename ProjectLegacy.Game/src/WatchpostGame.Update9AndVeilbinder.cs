/*
 * Runs scripted interface fixtures for a named test scene and draws and handles the veilbinder
 * pack-merchant window, plus a set of world props in the 910–916 art range.
 * SetupUpdate9InterfaceScene resets shared UI state, such as modal, sidebar tab, cursor item and
 * fast-disposal flags, on the campaign world, then drives real click handlers and asserts their
 * effects, so a failing check aborts the scene with an exception. DrawVeilbinderWindow and
 * ClickVeilbinderWindow share the same hard-coded rectangles, so a layout change must be made in
 * both. WrappedText is the shared word-wrapping helper, and a few layout properties derive UI
 * scale and camera from the back buffer and player position.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns false only when neither the audio scenes nor Update9InterfaceScenes claim the scene
    /// name, so the caller can try other fixture groups; a claimed scene either finishes every
    /// check and returns true or throws.
    /// </summary>
    private bool SetupUpdate9InterfaceScene(string scene)
    {
        // Audio scenes are tried first and return straight away, so they skip the state reset
        // below.
        if (SetupAudioUpdateScene(scene)) return true;
        if (!Update9InterfaceScenes.Contains(scene)) return false;
        var w = campaign!;
        // Each scene starts from the "town" test setup on the current world; the lessons and
        // mining scenes replace campaign with a fresh world afterwards, so w no longer points at
        // campaign in those branches.
        w.Test("town");
        modal = "";
        sidebarTab = 0;
        cursorItem = null;
        disposalItem = null;
        cursorPendingSequence = 0;
        fastDrop = fastDestroy = fastRareSell = false;
        ClearSocialSession();
        // Counts checks that passed, for the summary line printed at the end.
        int checks = 0;

        if (scene == "update9-journey")
        {
            // Empty ground and a single old message let the first check see the empty-ground hint
            // in the journey preview.
            w.Map.Loot.Clear();
            w.Messages.Clear();
            w.Messages.Add("An earlier adventure message.");
            OpenLoot();
            Check(JourneyPreview.Contains("Nothing to loot underfoot"), "empty-ground hint initially visible");
            // Re-adding the same messages leaves the history unchanged, which must not count as
            // new activity that clears the hint.
            var unchanged = w.Messages.ToArray();
            w.Messages.Clear();
            w.Messages.AddRange(unchanged);
            Check(JourneyPreview.Contains("Nothing to loot underfoot"), "unchanged online history keeps brief hint");
            w.Messages.Add("A new adventure message.");
            Check(JourneyPreview == w.Messages.Last() && frontError == "", "new entry immediately replaces hint");
            frontError = "Another temporary hint.";
            // Removing the oldest entry before adding keeps the count the same, so the preview
            // must react to new content and not just to a larger count.
            w.Messages.RemoveAt(0);
            w.Messages.Add("A newer message at the same history size.");
            Check(JourneyPreview == w.Messages.Last(), "capped history advancement replaces hint");
            frontError = "Another temporary hint.";
            // Moving uiTime forward by five seconds expires the temporary hint; moving it back
            // afterwards shows that an expired hint stays cleared and does not depend on the
            // clock.
            var anchor = uiTime;
            uiTime += 5;
            Check(JourneyPreview == w.Messages.Last() && frontError == "", "quiet-world hint expires after five seconds");
            uiTime = anchor;
            Check(JourneyPreview == w.Messages.Last(), "expired hint cannot reappear");
            // A login failure is set through the same field but must survive ten seconds without
            // expiring.
            frontError = "Login failure remains visible.";
            uiTime += 10;
            Check(frontError == "Login failure remains visible.", "login error getter does not expire");
            uiTime = anchor;
            frontError = "";
            w.Messages.Add("The Journey Log now shows your latest message.");
        }
        else if (scene == "update9-loot")
        {
            // Two piles on the hero's own tile hold three stacks in all (balm 2, tonic 3,
            // lantern-oil 4), so the underfoot list must merge them into three cards.
            w.Hero.Bag.Clear();
            w.Map.Loot.Clear();
            var first = new GroundLoot { Id = 99001, Position = w.Position, Label = "First drop" };
            var second = new GroundLoot { Id = 99002, Position = w.Position, Label = "Second drop" };
            first.Items["balm"] = 2;
            second.Items["tonic"] = 3;
            second.Items["lantern-oil"] = 4;
            w.Map.Loot.Add(first);
            w.Map.Loot.Add(second);
            OpenLoot();
            Check(UnderfootItems().Length == 3, "all piles visible together");
            // Taking the first card must refresh the list in place to two items while the loot
            // modal stays open.
            ClickUnderfootLoot(LootCard(0).Center); // pickup refreshes at the exact list
            Check(w.Hero.Bag.GetValueOrDefault("balm") == 2 && UnderfootItems().Length == 2
                && modal == "loot",
                "pickup refresh without reopening");
            // This point is the take-all control in the loot window layout; after it, each stack
            // must be in the bag with its full count.
            ClickUnderfootLoot(new Point(850, 330)); // take all
            Check(w.Hero.Bag.GetValueOrDefault("tonic") == 3 && w.Hero.Bag.GetValueOrDefault("lantern-oil") == 4
                && UnderfootItems().Length == 0, "take all conserves all stacks");
            // Restore the loot piles.
            w.Hero.Bag.Clear();
            first.Items["balm"] = 2;
            second.Items["tonic"] = 3;
            second.Items["lantern-oil"] = 4;
            w.Map.Loot.Add(first);
            w.Map.Loot.Add(second);
        }
        else if (scene is "update9-drop" or "update9-destroy")
        {
            // Starts from a known stack of 10 balm: a confirmed drop of 3 leaves 7, then a fast
            // destroy of 2 leaves 5.
            w.Hero.Bag["balm"] = 10;
            PickCursorItem("balm", "pack", 3);
            RequestItemDisposal(false);
            // A normal drop only opens the confirmation; the bag must still hold 10 until the
            // player accepts.
            Check(disposalItem != null && w.Hero.Bag["balm"] == 10, "drop waits for confirmation");
            ClickItemDisposal(DisposalCancel.Center);
            Check(disposalItem == null && cursorItem != null && w.Hero.Bag["balm"] == 10, "cancel keeps selected stack");
            RequestItemDisposal(false);
            ClickItemDisposal(DisposalAccept.Center);
            // The dropped 3 must reach ground loot on the hero's tile; the test uses at least 3
            // and not exactly 3, since other balm may already lie there.
            Check(w.Hero.Bag["balm"] == 7 && w.Map.Loot.Where(p => p.Position == w.Position).Sum(p => p.Items.GetValueOrDefault("balm")) >= 3,
                "confirmed quantity conserved");
            // World time moves 3.0 before the fast-destroy path is tried.
            w.Advance(3.0);
            fastDestroy = true;
            PickCursorItem("balm", "pack", 2);
            RequestItemDisposal(true);
            // With fastDestroy set, the request removes the items at once and no confirmation
            // opens.
            Check(w.Hero.Bag["balm"] == 5 && disposalItem == null, "fast destroy removes selected count");
            fastDestroy = false;
            // The scene ends with 2 balm on the cursor, the character modal open and a drop or
            // destroy request made with fastDestroy off, which sets the state the scene shows.
            PickCursorItem("balm", "pack", 2);
            modal = "character";
            RequestItemDisposal(scene == "update9-destroy");
        }
        else if (scene == "update9-settings")
        {
            modal = "settings";
            // Tab 3 is the settings tab whose item-preference buttons ClickItemPreferences
            // handles.
            settingsTab = 3;
            Check(!fastDrop && !fastDestroy && !fastRareSell, "safe defaults");
            // One click on the fast-drop button must turn on fastDrop alone; the second click
            // turns it back off.
            ClickItemPreferences(FastDropButton.Center);
            Check(fastDrop && !fastDestroy, "options independent");
            ClickItemPreferences(FastDropButton.Center);
            // Preferences are saved to and read from a fixture file under artifacts while
            // preferencesFixturePath is set; it is cleared again below.
            preferencesFixturePath = Path.GetFullPath("artifacts/update9-settings-fixture.json");
            fastDrop = true;
            fastDestroy = false;
            fastRareSell = true;
            effectsVolume = .3f;
            worldZoomIndex = 2;
            SaveClientPreferences(true);
            // Every saved value is changed in memory before the load, so the check can only pass
            // if the load reads them all back from disk.
            fastDrop = false;
            fastDestroy = true;
            fastRareSell = false;
            effectsVolume = .9f;
            worldZoomIndex = 0;
            LoadClientPreferences();
            Check(fastDrop && !fastDestroy && fastRareSell && effectsVolume == .3f && worldZoomIndex == 2,
                "settings survive disk reload");
            preferencesFixturePath = null;
            fastDrop = false;
            worldZoomIndex = 1;
        }
        else if (scene == "update9-lessons")
        {
            // A fresh rogue world on seed 731 is built so that a rogue trainer can be found among
            // the residents.
            choice = new CharacterChoice("Wayfarer", Profession.Rogue, 0,
                CharacterChoice.Preset(Profession.Rogue), 0);
            var fixture = campaign = new CampaignWorld(choice, 731);
            fixture.ToggleGameMaster();
            var thief = fixture.Map.Residents.First(n => n.Service == Service.Trainer && n.Class == Profession.Rogue);
            // Position and Coins are set by reflection to put the hero one tile below the trainer
            // (Y + 1) with 10,000 coins for lessons.
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(fixture,
                new Tile(thief.Position.X, thief.Position.Y + 1));
            conversationNpc = thief;
            typeof(Adventurer).GetProperty("Coins")!.SetValue(fixture.Hero, 10_000L);
            modal = "lessons";
            // Index 0 of LessonSkills lines up with LessonButton(0), the button clicked next.
            var locks = LessonSkills()[0];
            ClickLessons(LessonButton(0).Center);
            Check(fixture.Hero.LessonRemaining(locks) > 0, "lesson becomes active");
            var coinsDuringLesson = fixture.Hero.Coins;
            // A second click on the same button while the lesson runs must leave coins unchanged.
            ClickLessons(LessonButton(0).Center);
            Check(fixture.Hero.Coins == coinsDuringLesson, "active button cannot repurchase");
            var pickCount = fixture.Hero.Bag.GetValueOrDefault("lockpick");
            ClickLessons(GuildPicksButton.Center);
            Check(fixture.Hero.Bag.GetValueOrDefault("lockpick") == pickCount + 1, "rogue guild purchase available");
        }
        else if (scene is "update9-lantern" or "update9-unlit")
        {
            // Lantern fuel starts at 120 with 2 oil in the pack; one refill must use 1 oil and set
            // fuel to 600.
            w.Hero.Gear["Lantern"] = "lantern";
            typeof(Adventurer).GetProperty("LanternFuel")!.SetValue(w.Hero, 120.0);
            w.Hero.Bag["lantern-oil"] = 2;
            // Tab 5 is the sidebar tab whose equipment panel holds the lantern buttons.
            sidebarTab = 5;
            ClickTravelEquipmentPanel(EquipmentSecondary.Center); // begin manual refill
            // The confirmation is accepted only when the refill click has set a lantern refill
            // target.
            if (lanternRefillTarget != null) ClickLanternConfirmation(DisposalAccept.Center);
            Check(w.Hero.Bag["lantern-oil"] == 1 && w.Hero.LanternFuel == 600, "manual refill consumes pack oil");
            Check(w.LanternRemaining <= 0, "refill does not automatically light");
            // The lantern scene then clicks the primary button; the unlit scene removes the
            // remaining oil instead.
            if (scene == "update9-lantern") ClickTravelEquipmentPanel(EquipmentPrimary.Center);
            else w.Hero.Bag.Remove("lantern-oil");
        }
        else if (scene == "update9-tells")
        {
            // One incoming tell from a single sender must keep the badge narrower than 150 px and
            // mark one unread message.
            ReceiveTell(new ChatSignal(1, "tell", "Malistre", "The north road is clear. Meet me by the guild.", DateTimeOffset.UtcNow, ""));
            Check(TellBadge.Width < 150, "single-name close stays adjacent");
            Check(tellConversations["Malistre"].Unread == 1, "unread state present");
        }
        else if (scene == "update9-mining")
        {
            // Another fresh world on seed 731 with a knight, raised by the "level" test setup, is
            // given both ores and the sword so their icons show on the character sheet.
            choice = new CharacterChoice("Wayfarer", Profession.Knight, 0, CharacterChoice.Preset(Profession.Knight), 0);
            var fixture = campaign = new CampaignWorld(choice, 731);
            fixture.Test("level");
            fixture.Hero.Bag["black-ore"] = 1;
            fixture.Hero.Bag["yttril"] = 1;
            fixture.Hero.Gear["Main hand"] = "nighttide-longsword";
            modal = "character";
            sidebarTab = 0;
            Check(Catalog.Items["yttril"].Icon == "yttril", "Yttril uses animated ore illustration");
            Check(Catalog.Items["nighttide-longsword"].Icon == "nighttide-longsword", "sword uses dedicated illustration");
        }
        else if (scene == "update9-targets")
        {
            // The guard is selected, then swapped for a new object at the same post, as an online
            // refresh would do; the selection must rebind to the new instance by its post.
            var guard = new TownGuard(w.Position);
            w.Map.Guards.Add(guard);
            selectedGuard = guard;
            selectedGuardPost = guard.Post;
            RememberSelection(SelectedKind.Guard, guard.Position);
            w.RefreshOnlineVision();
            w.Map.Guards.Remove(guard);
            var fixedGuard = new TownGuard(guard.Post);
            w.Map.Guards.Add(fixedGuard);
            Check(InspectionTile() == fixedGuard.Position && ReferenceEquals(selectedGuard, fixedGuard),
                "guard survives authoritative object replacement");
            var townsperson = new Resident("Townsperson", Service.Citizen, w.Position, "citizen", false);
            BeginConversation(townsperson);
            // Talking to a plain citizen must leave modal empty.
            Check(modal == "", "placeholder does not open dialogue");

            // Invitation capability is client-local pending state, not invited UI membership.
            partyView = new PartyView("Wayfarer", "", [], [], "fixture", ["Malistre"],
                "need-greed", "shared");
            selectedPlayer = "Malistre";
            Check(OutgoingInvitationPending("malistre") && !CanTargetInvite,
                "pending invitation disables duplicates case-insensitively");
            partyView = new PartyView("Wayfarer", "", [], [], "fixture", [],
                "need-greed", "shared");
            Check(!OutgoingInvitationPending("Malistre") && CanTargetInvite,
                "resolved invitation becomes available");

            // A dropped item that happens to occupy a companion's square must never take its click.
            var pet = new SummonedPet { Position = w.Position with { X = w.Position.X + 1 }, Region = w.Depth, Health = 80, Remaining = 120, Power = 8 };
            typeof(CampaignWorld).GetProperty("Pet")!.SetValue(w, pet);
            w.Map.Loot.Add(new GroundLoot { Id = 99100, Position = pet.Position, Label = "Under companion" });
            w.RefreshOnlineVision();
            Check(!SelectWorldObject(pet.Position, false), "pet on loot does not consume movement selection");
            ClickPetHud(new Point(80, 795));
            Check(selectedKind == SelectedKind.Pet, "companion label explicitly selects pet");
            // Preserve the refreshed guard object for the next fixture capture/smoke command.
            RememberSelection(SelectedKind.Guard, fixedGuard.Position);
        }
        Console.WriteLine($"Update 9 UI checks: {scene}: {checks} passed");
        return true;
        // Throws on the first failure, naming the label, so every check after it in the scene is
        // skipped.
        void Check(bool ok, string label)
        {
            if (!ok) throw new InvalidOperationException("Update 9 UI check failed: " + label);
            checks++;
        }
    }

    /// <summary>
    /// Returns false for art outside 910–916 so the caller can draw the prop another way; the size
    /// is 80 px per tile, so a 2 by 1 prop fills 160 by 80.
    /// </summary>
    private bool DrawNinthWorldProp(TownProp prop, Point p)
    {
        if (prop.Art is < 910 or > 916) return false;
        var r = new Rectangle(p.X, p.Y, prop.Width * 80, prop.Height * 80);
        if (prop.Art == 910)
        {
            // A 40 px base near the bottom edge with a portrait drawn above it; the portrait is
            // left out when the texture is not loaded.
            Fill(new Rectangle(r.X + 12, r.Bottom - 45, r.Width - 24, 40), new Color(50, 45, 40));
            RoyalBorder(new Rectangle(r.X + 12, r.Bottom - 45, r.Width - 24, 40), new Color(154, 126, 75), 3);
            if (campaignArt.TryGetValue("malistre-v21", out var m))
                ReadableTexture(m, new Rectangle(r.X + 35, r.Y - 135, r.Width - 70, r.Height + 105),
                    null, new Color(153, 137, 116));
            Halo(new(r.Center.X, r.Y + 20), 95, new Color(150, 55, 35) * .12f);
        }
        else if (prop.Art == 911)
        {
            Fill(r, new Color(124, 105, 58));
            // Thin lines every 6 px, darker seams every 80 px on tile boundaries, then a border.
            for (int y = r.Y + 3; y < r.Bottom; y += 6) Fill(new Rectangle(r.X + 3, y, r.Width - 6, 1), new Color(164, 143, 86));
            for (int x = r.X; x < r.Right; x += 80) Fill(new Rectangle(x, r.Y, 3, r.Height), new Color(69, 64, 38));
            for (int y = r.Y; y < r.Bottom; y += 80) Fill(new Rectangle(r.X, y, r.Width, 3), new Color(69, 64, 38));
            RoyalBorder(r, new Color(69, 64, 38), 4);
        }
        else if (prop.Art == 912)
        {
            // The band reaches 30 px above the footprint and is 70 px tall; stripes repeat every
            // 13 px, each with cross bars every 24 px.
            var low = new Rectangle(r.X, r.Y - 30, r.Width, 70);
            Fill(low, new Color(54, 61, 33));
            for (int x = low.X + 4; x < low.Right; x += 13)
            {
                Fill(new Rectangle(x, low.Y, 9, low.Height), new Color(137, 145, 76));
                Fill(new Rectangle(x + 2, low.Y, 2, low.Height), new Color(178, 179, 104));
                for (int y = low.Y + 12; y < low.Bottom; y += 24)
                    Fill(new Rectangle(x, y, 9, 3), new Color(76, 87, 43));
            }
        }
        else if (prop.Art == 913)
        {
            // One cell of the town-props atlas, reaching 20 px above the footprint.
            AtlasArt("town-props-v7", 4, 4, 3, new Rectangle(r.X, r.Y - 20, r.Width, r.Height + 20));
        }
        else if (prop.Art == 916)
        {
            Fill(new Rectangle(r.X + 36, r.Y + 20, 8, 55), new Color(76, 46, 26));
            var paper = new Rectangle(r.X + 2, r.Y + 5, 76, 42);
            Fill(paper, new Color(62, 42, 25));
            RoyalBorder(paper, new Color(186, 151, 84), 2);
            // The heading text is chosen by the prop's name, and "PRACTICE" is used for any other
            // name.
            string heading = prop.Name == "Live Combat" ? "DANGER" : prop.Name == "Notice of Confinement" ? "GAOL RULES"
                : prop.Name == "Briarclan Claim" ? "CLAIM" : "PRACTICE";
            Text(heading, r.X + 7, r.Y + 13, new(239, 211, 154), .35f);
            // Three rule lines, each 5 px lower and 7 px shorter: 57, 50 and 43 px.
            for (int i = 0; i < 3; i++) Fill(new Rectangle(r.X + 11, r.Y + 27 + i * 5, 57 - i * 7, 1), new Color(178, 151, 101));
        }
        else
        {
            // Only 914 and 915 reach here: 915 draws yttril and 914 draws black ore.
            DrawMiningArtwork(prop.Art == 915 ? "yttril" : "black-ore",
                new Rectangle(r.X + 3, r.Y + 6, r.Width - 6, r.Height - 9));
        }
        return true;
    }

    /// <summary>
    /// Rows are 64 px apart: index 0 at y 460, index 1 at y 524.
    /// </summary>
    private static Rectangle VeilbinderStockRow(int index) => new(155, 460 + index * 64, 440, 54);
    private static Rectangle VeilbinderBindButton => new(655, 604, 440, Left);

    private void WrappedText(string value, Rectangle bounds, Color color, float scale = .9f)
    {
        var y = bounds.Top;
        // A rough per-character width sets the wrap length: scale .9 gives max(8, 8) = 8, so 440
        // px wraps at 55 characters; scale 1 gives 9 and 48 characters.
        int estimatedWidth = Math.Max(8, (int)(9 * scale));
        // Each newline starts a new paragraph, so embedded headings like "WHEN YOU DIE" sit on
        // their own line.
        foreach (var paragraph in value.Split('\n'))
            foreach (var line in WrapLines(paragraph, bounds.Width / estimatedWidth))
            {
                if (y + 22 > bounds.Bottom) return;
                Text(line, bounds.Left, y, color, scale);
                y += 23;
            }
    }

    /// <summary>
    /// Fits the 1280 by 900 layout inside the back buffer without stretching; 1920 by 1080 gives
    /// min(1.5, 1.2) = 1.2.
    /// </summary>
    private float UiScale => Math.Min(
        GraphicsDevice.PresentationParameters.BackBufferWidth / 1280f,
        GraphicsDevice.PresentationParameters.BackBufferHeight / 900f);
    /// <summary>
    /// Scales first, then shifts to the canvas origin, so the offset itself is not scaled.
    /// </summary>
    private Matrix UiTransform =>
        Matrix.CreateScale(UiScale) * Matrix.CreateTranslation(CanvasDestination().X, CanvasDestination().Y, 0);
    private Movement movement => world.Player;
    private TileCamera Camera => new(movement.Position);
    /// <summary>
    /// Uses the merchant the player is talking to, or else the nearby merchant, and shows this
    /// window only when that NPC's role is "veilbinder".
    /// </summary>
    private bool IsVeilbinderWindow => modal == "merchant"
        && (conversationNpc ?? campaign?.Nearby(Service.Merchant))?.Role == "veilbinder";

    private bool DrawVeilbinderWindow()
    {
        if (!IsVeilbinderWindow) return false;
        var cw = campaign!;
        Text("THE THREADBOUND LANTERN", 155, 194, gold, 1.1f);
        Text("Edrin the Veilbinder · Packs and binding", 155, 231, muted, .9f);
        Text(Money.Format(cw.Hero.Coins), 930, 200, gold, .95f);
        Fill(new Rectangle(624, 270, 2, 390), gold * .35f);
        // The greeting and each stock row switch on VeilbindingPurchased: before purchase the rows
        // are buyable items, and after it they become disabled "owned" buttons.
        string greeting = cw.VeilbindingPurchased
            ? "That pack has more journeys in it yet. Bring it back as you travel farther, and we will see about deeper pockets and stronger stitching. Its binding will hold."
            : "A gold piece for a traveller's pack, with my binding included. Should the Veil bring you home, your pack and everything tucked inside will come with you.";
        WrappedText(greeting, new Rectangle(155, 282, 440, 130), ink, 1);
        Text("YOUR ONLY BACKPACK · total carrying slots", 155, 418, gold, .8f);
        for (int i = 0; i < VeilbinderStock.Length; i++)
        {
            var id = VeilbinderStock[i];
            // The starter bag always shows "1 GOLD"; other items show their formatted buy price,
            // or empty text when formatting gives null.
            var price = id == "starterbag" ? "1 GOLD" : Money.Format(cw.BuyPrice(id)) ?? "";
            if (cw.VeilbindingPurchased) Button(VeilbinderStockRow(i), "BACKPACK OWNED · DISCUSS UPGRADES", false, .85f);
            else TradeItemRow(VeilbinderStockRow(i), id, Catalog.Items[id].Name + $" · {Catalog.Items[id].BagSlots} slots · {price}");
        }
        WrappedText("A PACK FOR THE ROAD\nThe farther you travel, the more you will need to carry. Ask what work I have for a traveller, and we can make room for your next journey.",
            new Rectangle(155, 535, 440, 120), ink, .9f);
        Button(new Rectangle(155, 662, 440, 38), "ASK ABOUT IMPROVING MY PACK", false, .85f);
        Text("YOUR CURRENT PACK", 655, 281, gold);
        WrappedText(cw.PackDescription, new Rectangle(655, 319, 440, 62), ink, .85f);
        WrappedText("WHEN YOU DIE\nYour equipped, bound pack and its contents return with you.\nWorn gear, belt potions and coins stay where you fell.",
            new Rectangle(655, 398, 440, 130), ink, 1);
        if (cw.VeilbindingPurchased)
        {
            // The lighten button appears only after purchase and when a tailored pack exists for
            // the hero's bag capacity; it is shown as disabled once the equipped bag is already a
            // tailored pack.
            var favored = Catalog.TailoredPackFor(cw.Hero.BagCapacity);
            if (favored != null)
            {
                bool fitted = cw.Hero.Gear.GetValueOrDefault("Bag") is { } currentBag
                    && Catalog.IsTailoredPack(Catalog.Items[currentBag]);
                Button(new Rectangle(655, 540, 440, 42),
                    fitted ? "LIGHT STITCHING FITTED" : "LIGHTEN PACK · " + Money.Format(cw.BuyPrice(favored)),
                    fitted, .8f);
                Inspectable(new Rectangle(655, 540, 440, 42), favored);
            }
        }
        WrappedText("Binding is included with your first pack and remains through every upgrade.",
            new Rectangle(655, 604, 440, 60), gold, .95f);
        // Shows the last service message across the full width under both columns.
        WrappedText(serviceFeedback, new Rectangle(155, 693, 940, 72), gold, .75f);
        return true;
    }

    /// <summary>
    /// Uses the same rectangles as DrawVeilbinderWindow, and returns true for any click while the
    /// window is open, so clicks never fall through to the screen behind it.
    /// </summary>
    private bool ClickVeilbinderWindow(Point point)
    {
        if (!IsVeilbinderWindow) return false;
        // The lighten-pack area buys the tailored pack for the current bag capacity whenever one
        // exists.
        if (new Rectangle(655, 540, 440, 42).Contains(point))
        {
            var favored = Catalog.TailoredPackFor(campaign!.Hero.BagCapacity);
            if (favored != null)
            {
                ServiceAction(() => campaign!.Buy(favored));
                return true;
            }
        }
        for (int i = 0; i < VeilbinderStock.Length; i++)
        {
            if (!VeilbinderStockRow(i).Contains(point)) continue;
            var id = VeilbinderStock[i];
            // Before the binding is bought, a row click buys that item; after it, the click opens
            // the nearby merchant's conversation.
            if (!campaign!.VeilbindingPurchased) ServiceAction(() => campaign!.Buy(id));
            else BeginConversation(campaign.Nearby(Service.Merchant)); // Bag slot upgrades
            // Goes back to the first inventory page after any row click.
            inventoryPage = 0;
            return true;
        }
        if (new Rectangle(155, 662, 440, 38).Contains(point))
            BeginConversation(campaign!.Nearby(Service.Merchant));
        return true;
    }
}
