/*
 * Draws the campaign HUD: the hero panel with portrait, resource bars, hand slots and XP strip,
 * the sidebar tabs with the paged bag, the action shortcut slots, status lines and the journey log
 * preview, and leaves the remaining panels to other draw helpers. Two atlas helpers cut cells from
 * sprite sheets. One clips against mapBounds; the other overrides the grid cell with fixed source
 * rectangles for particular sheets. CampaignSmoke reads command-line flags, starts a campaign and
 * drives scripted scenarios through the same walking, lobby and modal entry points a player uses.
 * It throws InvalidOperationException when a checked result does not hold, and SmokeWalkTo serves
 * as its movement helper.
 */
using Microsoft.Xna.Framework;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame
{
    /// <summary>
    /// Draw order matters here: each call paints over earlier ones, so the pack art, footer and
    /// badges are placed after the panels they sit on.
    /// </summary>
    void DrawCampaignHud()
    {
        // The null-forgiving operator makes this method valid only while a campaign is loaded.
        var world = campaign!;
        var h = world.Hero;
        DrawRealmHeading();
        DrawExpeditionHeader();
        Button(CharacterMenuButton, "CHARACTER", false, 0.8f);
        // A staff rank from 25 to 99 gets the guide label and any other rank gets the GM label.
        // The button is highlighted while either mode is on.
        if (CanOpenGmTools) Button(TesterMenuButton, world.StaffRank is >= 25 and < 100 ? "GUIDE TOOLS [F10]" : "GM TOOLS [F10]",
            world.GameMasterMode || world.GuideMode, 0.8f);
        if (world.HiddenFromPlayers) Text("INVISIBILITY ON", 626, 62, Color.LightSkyBlue, 0.65f);
        Panel(new Rectangle(816, TileSize, 432, 300));
        DrawProfilePortrait(h.Body, h.ProfileFace, h.ProfileLook, new Rectangle(832, 92, 144, 140));
        WrappedText(h.FullName, new Rectangle(990, 91, 246, 40), gold, 0.9f);
        Text($"{h.Class} / Level {h.Level}", 990, 128, muted, 0.75f);
        // Health shows a regeneration value of 3 only while the hero is alive, out of combat and
        // not swimming; otherwise it passes 0.
        bool regenerating = h.Health > 0 && !world.InCombat && !world.Swimming;
        CampaignBar("HEALTH", h.Health, h.MaxHealth, 157, Color.IndianRed, regenerating ? 3 : 0);
        if (h.UsesMana) CampaignBar("MANA", h.Mana, h.MaxMana, 196, Color.CornflowerBlue,
            h.Health > 0 && world.RecoveringMana ? h.ManaRecoveryPerTick : 0);
        // Without a mana bar the endurance bar moves up from y 235 to 210, closing the gap left by
        // the missing bar at 196.
        CampaignBar("ENDURANCE", h.Endurance, h.MaxEndurance, h.UsesMana ? 235 : 210, Color.MediumAquamarine,
            h.Health > 0 && (!world.Swimming || world.GameMasterMode) ? 7 : 0);
        // Each title string is also the Gear dictionary key, so "Main hand" and "Off hand" must
        // match the keys used for equipment.
        foreach (var (slot, title) in new[] { (PrimaryHand, "Main hand"), (SecondaryHand, "Off hand") })
        {
            Panel(slot);
            Text(title, slot.X + 9, slot.Y + 5, muted, .65f);
            var equipped = h.Gear[title];
            Inspectable(slot, equipped);
            // The icon is drawn only for an equipped id; the name line falls back to "Fists /
            // empty".
            if (equipped is not null) SkillArt(Catalog.Items[equipped].Icon, new(slot.X + 8, slot.Y + 29, 34, 34));
            Text(equipped is null ? "Fists / empty" : Catalog.Items[equipped].Name, slot.X + Left, slot.Y + 35, ink, .6f);
        }
        Fill(new Rectangle(832, 359, 398, 5), Color.Black);
        // The gold fill is 398 pixels scaled by LevelFraction; for example, 0.5 gives a 199-pixel
        // bar over the black track.
        Fill(new Rectangle(832, 359, (int)(398 * h.LevelFraction), 5), gold);
        // When Level equals TellVisibleRows the target reads MAX; otherwise it shows
        // Threshold(Level + 1) with thousands separators.
        Text($"XP {h.Experience:N0} / {(h.Level == TellVisibleRows ? "MAX" : Adventurer.Threshold(h.Level + 1).ToString("N0"))}   {h.LevelFraction:P0}", 837, 365, gold, .55f);
        string[] tabNames = ["GROUP", "PACK", "JOURNAL", "MAP"];
        // Tab i is highlighted when sidebarTab equals entry i of {4, 0, -1, 3}; for example, PACK
        // lights up at 0 and MAP lights up at 3.
        for (int i = 0; i < 4; i++) Button(CampaignTab(i), tabNames[i], sidebarTab == new[] { 4, 0, -1, 3 }[i], .7f);
        DrawGroupUnread();
        DrawSpellbookShortcut();
        DrawAetherControls();

        Panel(new(816, 538, 432, 334));
        if (sidebarTab is 0)
        {
            CArt("pack-v4", new(816, 538, 432, 300), 1f);
            // Clamping keeps the page valid after the bag shrinks. Math.Clamp throws when its max
            // is below its min, so BagPages must be at least 1.
            inventoryPage = Math.Clamp(inventoryPage, 0, h.BagPages - 1);
            // Each page holds eight display slots; page 1 skips the first eight and shows entries
            // 9 to 16.
            var shown = Adventurer.DisplaySlots(h.Bag).Skip(inventoryPage * 8).Take(8).ToArray();
            for (int i = 0; i < 8; i++)
            {
                var cell = CampaignSlot(i);
                Fill(cell, Color.Black * .45f);
                // Cells past the last item keep their dark fill and get no art or badge.
                if (i >= shown.Length) continue;
                Inspectable(cell, shown[i].Key);
                SkillArt(Catalog.Items[shown[i].Key].Icon, new(cell.X + 10, cell.Y + 6, 62, 62));
                // The count badge is a dark box anchored 44 px left of and 24 px above the cell's
                // bottom-right corner.
                Fill(new(cell.Right - 44, cell.Bottom - 24, 42, 23), new(25, 19, 14));
                Text("x" + shown[i].Value, cell.Right - 40, cell.Bottom - 23, Color.White, .85f);
            }
        }
        // These checks are independent, and each sidebarTab value selects at most one of these
        // panels.
        if (sidebarTab is 5 or 6) DrawTravelEquipmentPanel();
        if (sidebarTab is 4) DrawGroupSidebar();
        if (sidebarTab is 1) DrawTargetPanel();
        if (sidebarTab is 3) DrawMapSidebar();
        // The pack footer is drawn after the other panels so the coin purse and page text sit on
        // top of the pack art.
        if (sidebarTab is 0)
        {
            Fill(new(826, 800, 408, 68), new(25, 19, 14));
            DrawCoinPurse();
            // inventoryPage is zero-based and is displayed one-based.
            Text($"PAGE {inventoryPage + 1}/{h.BagPages}  -  {h.BagSlotsUsed}/{h.BagCapacity} slots", 890, 806, Color.White, .8f);
            Button(new(826, 804, 50, 25), "<", false, .7f); Button(new(1185, 804, 50, 25), ">", false, .7f);
        }

        var abilities = VisibleAbilities();
        // The loop runs to ShortcutCount and indexes abilities directly, so VisibleAbilities must
        // return at least that many entries, with null for empty slots.
        for (int slot = 0; slot < h.ShortcutCount; slot++)
        {
            var r = ActionSlot(slot); Panel(r);
            var a = abilities[slot];
            if (a is null) Text($"{slot + 1} / EMPTY", r.X + 5, r.Y + 60, muted, .55f);
            else
            {
                // The panel is redrawn with a gold border when the ability is the active stance or
                // the current selection.
                Panel(r, h.ActiveStance == a.Id || selectedAbility == a.Id ? gold : null);
                SkillArt(a.Icon, new(r.X + 7, r.Y + 5, 64, 54));
                // Abilities that are not yet learned still appear but are dimmed by a 65% black
                // overlay.
                if (!h.Learned.Contains(a.Id)) Fill(new(r.X + 7, r.Y + 5, 64, 54), Color.Black * .65f);
                Text($"{slot + 1} / L{a.Level}", r.X + 8, r.Y + 60, ink, .55f);
            }
        }
        DrawAdventureButtons();
        DrawBeltHud();
        Button(new(1138, 484, 94, 47), "BELT", false, .8f);
        // Priority: swimming first, then encumbered, then in combat, else an empty string.
        // Swimming also warns about drowning once Endurance is 0.
        Text(world.Swimming ? "SWIMMING / " + (world.Hero.Endurance > 0 ? "2 steps" : "1 step - DROWNING") : world.Encumbered ? "ENCUMBERED · 1 STEP" : world.InCombat ? "IN COMBAT" : "", 340, 665, world.Swimming ? Color.CornflowerBlue : muted, .6f);
        // Priority: awaiting resurrection, then the safe city (when ready and out of combat), then
        // ready, else the action name with its cooldown to one decimal. The line moves up to y 645
        // while loot awaits a vote.
        Text(world.AwaitingResurrection ? "SOUL LINGERS" : world.SafeCity && !world.InCombat && world.Ready ? "SAFE CITY · FREE MOVEMENT" : world.Ready ? "ACTION READY" : $"{world.Action.ToUpperInvariant()}  {world.Cooldown:0.0}s",
            Left, LootNeedingVote.Length > 0 ? 645 : 665, world.Ready ? gold : Color.CornflowerBlue, .65f);
        var loot = JourneyHudBounds;
        Panel(loot);
        if (!PetHudVisible) Text("JOURNEY LOG · CLICK TO EXPAND", 52, loot.Y + 4, gold, .7f);
        int j = 0;
        // Lines are spaced 17 px apart. They start 2 px below the panel top when the pet HUD hides
        // the header, otherwise 23 px down beneath the header text.
        foreach (var line in JourneyPreviewLines)
            DrawJourneyLine(ChatDisplay(line), LootJournal.ItemId(line), 52, loot.Y + (PetHudVisible ? 2 : 23) + j++ * 17, 708, 0.68f, ChatColor(line));
        DrawPetHud();
        DrawPartyHud();
        DrawGroupLootTab();
        DrawChatBar();
        DrawCoinTooltip();
    }

    /// <summary>
    /// Draws cell index of a 4-by-2 atlas into r, but only the part inside mapBounds, and shrinks
    /// the source by the same proportion. Example: an 800x400 sheet gives 200x200 cells; with r at
    /// x 0, width 100, and mapBounds starting at x 50, the target is x 50, width 50, and the source
    /// starts 100 px into the cell with width 100.
    /// </summary>
    void AtlasClipped(string key, int index, Rectangle r)
    {
        if (!campaignArt.TryGetValue(key, out var tex)) return;
        var target = Rectangle.Intersect(r, mapBounds);
        // A rectangle wholly outside the map yields an empty intersection and nothing is drawn.
        if (target.Width <= 0 || target.Height <= 0) return;
        int cw = tex.Width / 4, ch = tex.Height / 2;
        var source = new Rectangle(
            index % 4 * cw + (target.X - r.X) * cw / r.Width,
            index / 4 * ch + (target.Y - r.Y) * ch / r.Height,
            target.Width * cw / r.Width,
            target.Height * ch / r.Height);
        sprites.Draw(tex, target, source, Color.White);
    }

    /// <summary>
    /// Starts from the uniform columns-by-rows cell for index, then lets per-sheet rules replace
    /// it. Later assignments win, and an unknown key draws nothing.
    /// </summary>
    void AtlasArt(string key, int index, int columns, int rows, Rectangle r)
    {
        if (campaignArt.TryGetValue(key, out var tex))
        {
            // This sheet is split into a 2-by-2 layout at y 390 instead of the uniform grid:
            // indices 0 and 1 take the top band and 2 and 3 take the rest.
            var source = key == "folio-v9"
                // Its final cell includes a production-resolution label that
                // leaves a legacy lower-right dot; use the clean section only.
                ? new Rectangle(index % 2 * tex.Width / 2, index < 2 ? 0 : 390,
                    tex.Width / 2, index < 2 ? 390 : tex.Height - 390)
                : new Rectangle(index % columns * tex.Width / columns,
                    index / columns * tex.Height / rows, tex.Width / columns, tex.Height / rows);
            // Index 1 of the folio is then narrowed again, starting at x 800 and ending at y 365.
            if (key == "folio-v9" && index == 1) source = new(800, 0, tex.Width - 800, 365);
            // Fixed rectangles by index; any index of 3 or more maps to the last rectangle.
            source = key == "doors-v10" ? index switch
            {
                0 => new(211, 65, 380, 345),      // bare common doorway
                1 => new(948, 65, 380, 350),      // framed common doorway
                2 => new(318, 474, 165, 472),     // gated common doorway
                _ => new(1033, 474, 230, 472),    // gated ornate doorway
            } : source;
            source = key == "interior-details-v10" ? index switch
            {
                0 => new(0, TileSize, 810, 365),         // lore scholar, seated
                1 => new(805, 5, 725, 490),              // schoolhouse writing room
                2 => new(180, 445, 390, 530),            // deep chapel relief
                _ => new(744, 480, 750, 515),            // thief lair loot corner
            } : source;
            // Column edges come from xs, with a separate edge set for each row; index % 4 picks
            // the column and index < 4 picks the top row. Example: index 5 gives x 481, width 897
            // − 481 = 416, y 448, height 439.
            if (key == "furnishings-v10")
            {
                var xs = index < 4 ? new[] { 0, 503, 911, 1329, 1774 } : new[] { 0, 481, 897, 1318, 1774 };
                source = new Rectangle(xs[index % 4], index < 4 ? 0 : 448,
                    xs[index % 4 + 1] - xs[index % 4], index < 4 ? 443 : 439);
            }
            // Only indices 4 and 5 of the winter sheet are overridden; other indices keep the grid
            // cell.
            source = key == "winter-props-v8" && index == 5 ? new(450, 525, 310, 475) : source;
            source = key == "winter-props-v8" && index == 4 ? new(0, 525, 440, 490) : source;
            // Same two-row edge table scheme as the furnishings sheet, with its own edges and row
            // heights.
            if (key == "landmarks-v9")
            {
                var xs = index < 4 ? new[] { 0, 458, 940, 1347, 1774 } : new[] { 0, 500, 900, 1350, 1774 };
                source = new Rectangle(xs[index % 4], index < 4 ? 0 : 440, xs[index % 4 + 1] - xs[index % 4], index < 4 ? 435 : 447);
            }
            ReadableTexture(tex, r, source, Color.White);
        }
    }

    /// <summary>
    /// Shows the tooltip for whichever action slot is under the pointer. This loop follows the
    /// length of the abilities array rather than ShortcutCount.
    /// </summary>
    void DrawCampaignTooltip()
    {
        var abilities = VisibleAbilities();
        for (int slot = 0; slot < abilities.Length; slot++)
            if (ActionSlot(slot).Contains(pointerPosition) && abilities[slot] is { } ability)
                DrawAbilityTooltip(ability, ActionSlot(slot));
    }

    /// <summary>
    /// Flags are checked in order. The early returns end setup, while the remaining flags can
    /// combine; for example, --campaign-cleric-rig changes the character choice before the campaign
    /// starts and then sets gear afterwards.
    /// </summary>
    void CampaignSmoke()
    {
        var a = Environment.GetCommandLineArgs();
        // Compositions exercise their own path.
        if (WebsiteCapture && (a.Contains("--campaign-staff-update") || a.Any(x => x.StartsWith("--campaign-v11-scene=")))
            && OvernightGallery(a)) return;
        // With the login flag no campaign is started, so the front screen stays as it is.
        if (a.Contains("--campaign-login")) return;
        if (a.Contains("--campaign-creation")) { front = FrontScreen.Creation; return; }
        // Choice edits must happen before StartCampaign, which builds the hero from choice.
        if (a.Contains("--campaign-female")) choice = choice with { Body = 1 };
        if (a.Contains("--campaign-cleric-rig")) choice = choice with { Class = Profession.Cleric, Scores = CharacterChoice.Preset(Profession.Cleric) };
        if (a.Contains("--campaign-knight")) choice = choice with { Class = Profession.Knight, Scores = CharacterChoice.Preset(Profession.Knight) };
        StartCampaign();
        if (FrontierGallery(a)) return;
        if (ExpeditionSmoke(a)) return;
        // Creates a second character, then switches between the two through fixed lobby click
        // positions. It checks that the first world keeps its coins, that the two bags are
        // distinct instances, and that the second world is the Knight.
        if (a.Contains("--campaign-roster-check"))
        {
            var first = campaign!; first.Test("coins"); var coins = first.Hero.Coins;
            choice = choice with { Name = "Second", Surname = "Traveller", Class = Profession.Knight, Scores = CharacterChoice.Preset(Profession.Knight) };
            StartCampaign();
            var second = campaign!;
            OpenLobby(); ClickLobby(new(100, 725)); EnterSelectedCharacter();
            if (campaign != first || campaign.Hero.Coins != coins || ReferenceEquals(first.Hero.Bag, second.Hero.Bag))
                throw new InvalidOperationException("Character switching lost or shared state.");
            OpenLobby(); ClickLobby(new(525, 725));
            EnterSelectedCharacter();
            if (campaign != second || campaign.Hero.Class != Profession.Knight) throw new InvalidOperationException("Character cycling selected the wrong world.");
            OpenLobby();
            return;
        }
        if (a.Contains("--campaign-lobby")) { OpenLobby(); return; }
        if (a.Contains("--campaign-lessons"))
        {
            // Walks to the tile south of the door, toggles the door, then walks through to the
            // trainer.
            SmokeWalkTo(new Tile(49, 57)); campaign!.ToggleDoor(new Tile(49, 56)); SmokeWalkTo(new Tile(49, 54));
            InteractCampaign(campaign!.Nearby(Service.Trainer)!);
            ModalClick(new(900, 205), 1);
            var before = campaign!.Hero.Coins;
            ModalClick(LessonButton(0).Center, 2);
            // Passes only if the lessons modal stays open and the coins spent equal
            // LessonPrice("Casting").
            if (modal is not "lessons" || before - campaign.Hero.Coins != campaign.LessonPrice("Casting"))
                throw new InvalidOperationException("Trainer lesson UI failed to buy instruction.");
        }
        if (a.Contains("--campaign-vault"))
        {
            SmokeWalkTo(new Tile(28, 39)); campaign!.ToggleDoor(new Tile(28, 38)); SmokeWalkTo(new Tile(29, 35));
            InteractCampaign(campaign!.Nearby(Service.Vault)!);
            var balm = campaign.Hero.Bag["balm"];
            // Deposits at the left position and withdraws at the right one; the balm count must be
            // unchanged and the vault empty.
            ModalClick(new(170, 280), 1); ModalClick(new(670, 280), 2);
            if (campaign.Hero.Bag["balm"] != balm || campaign.Hero.Vault.Count != 0) throw new InvalidOperationException("Vault UI round-trip changed inventory.");
        }
        if (a.Contains("--campaign-history")) modal = "history";
        if (a.Contains("--campaign-cleric-rig"))
        {
            campaign!.Hero.Gear["Chest"] = "mail";
            campaign.Hero.Gear["Legs"] = "mail-legs";
            campaign.Hero.Gear["Arms"] = "mail-arms";
            campaign.Hero.Gear["Bracers"] = "steel-bracers";
            campaign.Hero.Gear["Feet"] = "boots";
            modal = "character";
        }
        if (a.Contains("--campaign-chapel"))
        {
            // Moves twenty times toward the chapel tile without checking arrival, unlike
            // SmokeWalkTo.
            for (int i = 0; i < 20; i++) { campaign!.Test("heal"); campaign.Move(new Tile(28, 49)); }
        }
        if (a.Contains("--campaign-rings"))
        {
            campaign!.Test("rares"); campaign.Equip("recall-ring"); campaign.Test("heal"); campaign.Equip("fire-ring");
            modal = "rings";
        }
        if (a.Contains("--campaign-audio")) modal = "audio";
        if (a.Contains("--campaign-tester")) modal = "tester";
        if (a.Contains("--campaign-feedback"))
        {
            campaign!.Test("rares"); campaign.Test("level");
        }
        if (a.Contains("--campaign-loot"))
        {
            // Id 9999 is what selectedLoot points at below, so the loot modal opens on this pile.
            var loot = new GroundLoot { Id = 9999, Position = campaign!.Position, Label = "Relics of the Cinderheart" };
            foreach (var item in new[] { "black-bastard", "recall-ring", "fire-ring", "scroll-wizard-comet", "diamond", "balm" })
                Adventurer.Add(loot.Items, item, item == "balm" ? 4 : 1);
            campaign.Map.Loot.Add(loot); selectedLoot = 9999; modal = "loot";
        }
        if (a.Contains("--campaign-targets"))
        {
            campaign!.Test("floor1"); campaign.Map.Mobs.Clear();
            var spot = new Tile(campaign.Position.X + 1, campaign.Position.Y);
            // Three mobs share one tile, and index 1 is the hobgoblin. After a short advance that
            // mob becomes the selected target.
            for (int i = 0; i < 3; i++) campaign.Map.Spawn(i == 1 ? "hobgoblin" : "orc", spot.X, spot.Y, 3);
            campaign.Advance(.05); campaign.SelectTarget(campaign.Map.Mobs[1].Id);
            targetPickerTile = spot;
        }
        if (a.Contains("--campaign-effects"))
        {
            campaign!.Test("mastery"); campaign.Map.Mobs.Clear(); campaign.Map.Guards.Clear();
            // Warming the spell and then advancing one full turn readies the cast; the extra 0.35
            // afterwards lets the effect play before drawing.
            campaign.Warm("wizard-comet"); campaign.Advance(campaign.Turn);
            campaign.UseAbility("wizard-comet", new Tile(campaign.Position.X + 2, campaign.Position.Y));
            campaign.Advance(.35);
        }
        if (a.Contains("--campaign-knight")) modal = "character";
        if (a.Contains("--campaign-atlas")) { sidebarTab = 3; modal = "atlas"; }
        if (a.Contains("--campaign-caves")) { campaign!.Test("caves"); sidebarTab = 3; }
        if (a.Contains("--campaign-bag")) { campaign!.Test("backpack"); campaign.Test("heal"); modal = "character"; }
        if (a.Contains("--campaign-female")) modal = "character";
        if (a.Contains("--campaign-book-starter"))
        {
            modal = "spellbook";
            // With nothing learned, the book must show exactly one entry, wizard-1.
            if (BookPage().Length != 1 || BookPage()[0].Id != "wizard-1")
                throw new InvalidOperationException("Unlearned abilities leaked into the book.");
        }
        if (a.Contains("--campaign-book")) { campaign!.Test("mastery"); modal = "spellbook";
            // After assigning from the book, switching to page 1 must leave action slot 1 as
            // wizard-2; the page is reset to 0 afterwards.
            ClickSpellbook(new(910, 325), 10); bookPage = 1;
            if (VisibleAbilities()[1]?.Id != "wizard-2") throw new InvalidOperationException("Book paging changed action assignment.");
            bookPage = 0;
        }
        if (a.Contains("--campaign-skills")) { campaign!.Test("mastery"); campaign.Test("skills"); sidebarTab = 2; }
        if (a.Contains("--campaign-thornwatch")) campaign!.Test("thornwatch");
        if (a.Contains("--campaign-unequipped"))
        {
            // The keys are copied first so the loop does not enumerate the live Gear dictionary
            // that Unequip works on.
            foreach (var s in campaign!.Hero.Gear.Keys.ToArray()) { campaign.Test("heal"); campaign.Unequip(s); } modal = "character";
        }
        if (a.Contains("--campaign-trees"))
        {
            campaign!.Map.Mobs.Clear();
            for (int i = 0; i < 5; i++) { campaign.Test("heal"); campaign.Move(new(26, 16)); }
        }
        if (a.Contains("--campaign-room"))
        {
            campaign!.Test("floor1"); campaign.Map.Mobs.Clear();
            for (int i = 0; i < 8; i++) { campaign.Test("heal"); campaign.Move(new(14, 14)); }
        }
        if (a.Contains("--campaign-route")) campaign!.SelectMove(new(TesterPageSize, 3));
        if (a.Contains("--campaign-melee"))
        {
            campaign!.Map.Mobs.Clear();
            var foe = campaign.Map.Spawn("skeleton", 13, 16, 10);
            // Attacks up to ten times and stops as soon as an effect is playing.
            for (int i = 0; i < 10 && campaign.EffectRemaining <= 0; i++) { campaign.Test("heal"); campaign.Attack(foe.Position); }
        }
        if (a.Contains("--campaign-water")) { campaign!.Test("shore"); campaign.Move(new(1, 15)); }
        if (a.Contains("--campaign-lair")) { campaign!.Test("mastery"); campaign.Test("lair"); }
        if (a.Contains("--campaign-character")) modal = "character";
        if (a.Contains("--campaign-bank"))
        {
            // The bank is reached through the same door as the vault, stopping one tile further
            // south.
            SmokeWalkTo(new Tile(28, 39)); campaign!.ToggleDoor(new Tile(28, 38)); SmokeWalkTo(new Tile(28, 37)); InteractCampaign(campaign!.Nearby(Service.Banker)!);
            long before = campaign.Hero.Coins;
            ModalClick(new(450, 340), 1); // deposit one hundred
            if (campaign.Hero.BankCoins != 100 || campaign.Hero.Coins != before - 100) throw new InvalidOperationException("Bank deposit UI failed.");
            ModalClick(new(750, 340), 2); // withdraw one hundred
            if (campaign.Hero.BankCoins != 0 || campaign.Hero.Coins != before) throw new InvalidOperationException("Bank withdrawal UI failed.");
        }
        if (a.Contains("--campaign-merchant")) modal = "merchant";
        if (a.Contains("--campaign-trainer")) modal = "trainer";
        if (a.Contains("--campaign-dungeon")) campaign!.Test("floor1");
    }

    // Walks by repeated clicks and verifies it really arrived.
    void SmokeWalkTo(Tile destination)
    {
        // Makes up to 100 move attempts and throws if the destination is still not reached, then
        // heals once more so later steps start at full health.
        for (int i = 0; i < 100 && campaign!.Position != destination; i++)
        {
            campaign.Test("heal");   // keep regen's full-health cancel out of the way
            campaign.Move(destination);
        }
        if (campaign!.Position != destination) throw new InvalidOperationException($"Smoke route could not reach {destination}");
        campaign.Test("heal");
    }

    /// <summary>
    /// Lays out two columns 500 px apart and rows 42 px apart, each 466x37; for example, column 1,
    /// row 2 starts at (654, 349).
    /// </summary>
    static Rectangle TradeRow(int column, int row) => new(154 + column * 500, 265 + row * 42, 466, 37);

}
