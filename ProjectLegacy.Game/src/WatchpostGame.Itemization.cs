/*
 * Picks tinted outfit art and fitted head sprites for a hero's gear. It also builds the scripted
 * equipment and tooltip acceptance scenes, keeps a journey preview whose error text clears itself,
 * runs the lantern refill confirmation, and draws the log and lessons windows and handles their
 * clicks. The frontError setter stores a snapshot that the JourneyPreview getter later compares
 * against. RequestLanternRefill sets lanternRefillTarget, which the lantern confirmation draw and
 * click code then read. The journey log flows from JourneyLines, which wraps messages, to
 * DrawJourneyLine, which truncates a line and marks the item name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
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
    /// Returns the fallback art in white unless the slot holds an "outfit-" item and the hero is
    /// not a MartialArtist. Otherwise Knight and Cleric get plate, others get cloth, plus a class
    /// tint. For example, a Wizard with an outfit on "Hands" and part "glove" gets
    /// ("itemization-cloth-glove", (160,100,195)).
    /// </summary>
    private static (string Art, Color Tint) ItemizationMaterial(Adventurer hero, string slot, string fallback, string part)
    {
        var gear = hero.Gear.GetValueOrDefault(slot);
        if (gear is null || !gear.StartsWith("outfit-") || hero.Class == Profession.MartialArtist) return (fallback, Color.White);
        bool plate = hero.Class is Profession.Knight or Profession.Cleric || hero.Class == Profession.MartialArtist && slot == "Hands";
        Color tint = hero.Class switch
        {
            Profession.Knight => new(95, 135, 225),
            Profession.Wizard => new(160, 100, 195),
            Profession.MartialArtist => plate ? new(225, 170, 90) : new(180, 65, 55),
            Profession.Cleric => new(255, 244, 215),
            _ => Color.White
        };
        return ($"itemization-{(plate ? "plate" : "cloth")}-{part}", tint);
    }

    private void DrawItemizationHead(Adventurer hero, Rectangle body, int facing)
    {
        // Only Wizard, Knight and MartialArtist have head art. Other classes get null, so they
        // fall back to the rig hood. "Head" is read with the indexer, unlike the GetValueOrDefault
        // lookup above.
        string name = hero.Gear["Head"].StartsWith("outfit-") ? hero.Class switch
        {
            Profession.Wizard => "itemization-wizard-hat",
            Profession.Knight => "itemization-knight-helm",
            Profession.MartialArtist => "itemization-martial-wrap",
            _ => null
        } : null;
        if (name is null || !campaignArt.TryGetValue(name, out var art)) { DrawRigHood(body, facing); return; }
        // Tight alpha bounds are cached per (art name, facing), so the pixel scan runs once per
        // pair.
        if (!fittedHeadCuts.TryGetValue((name, facing), out var cut))
        {
            // The sheet is 4 columns by 2 rows: facings 0–3 are the top row and 4–7 the bottom.
            // For facing 5 on 256×128 art, the cell is x 64..128 and y 64..128.
            int left = facing % 4 * art.Width / 4, top = facing / 4 * art.Height / 2, right = (facing % 4 + 1) * art.Width / 4, bottom = (facing / 4 + 1) * art.Height / 2;
            // The bounds start inverted so the first opaque pixel sets them. If no pixel passes,
            // the cut collapses to 1×1 at the cell's far corner.
            int l = right, t = bottom, r = left, b = top;
            byte[] alpha = ArtworkAlpha(art);
            // Alpha is read row-major using art.Width. Pixels at 24 or below count as empty, so
            // faint fringes don't widen the cut.
            for (int y = top; y < bottom; y++) for (int x = left; x < right; x++) if (alpha[y * art.Width + x] > 24)
            {
                l = Math.Min(l, x); t = Math.Min(t, y); r = Math.Max(r, x); b = Math.Max(b, y);
            }
            cut = new(l, t, Math.Max(1, r - l + 1), Math.Max(1, b - t + 1));
            fittedHeadCuts[(name, facing)] = cut;
        }
        // Each facing gets its own horizontal anchor, as a fraction of body width. Facing 7, and
        // any value not listed, uses .490.
        float x0 = facing is 0 or 4 ? .545f : facing == 1 ? .515f : facing == 2 ? .50f : facing == 3 ? .505f : facing == 5 ? .530f : facing == 6 ? .480f : .490f;
        // The head's size and top edge scale with body height per class. For a 200-pixel Knight
        // body, the head is 41 pixels tall and its bottom sits 40 pixels below body.Y.
        float headHeight = body.Height * (hero.Class == Profession.Wizard ? .190f : hero.Class == Profession.Knight ? .205f : .140f);
        float headTop = body.Y + body.Height * (hero.Class == Profession.Knight ? .200f : hero.Class == Profession.MartialArtist ? .140f : .085f);
        // Width keeps the cut's aspect ratio, so the trimmed art is never stretched.
        float width = headHeight * cut.Width / cut.Height;
        sprites.Draw(art, new Rectangle((int)(body.X + body.Width * x0 - width / 2), (int)(headTop - headHeight),
            (int)width, (int)headHeight), cut, Color.White * actorOpacity);
    }

    /// <summary>
    /// Returns false for scenes it doesn't own, so the caller can try other setups.
    /// </summary>
    private bool SetupItemizationScene(string scene)
    {
        if (!ItemizationScenes.Contains(scene)) return false;
        // The class comes from substrings of the scene name, with Wizard as the default.
        var profession = scene.Contains("knight") ? Profession.Knight : scene.Contains("martial") ? Profession.MartialArtist : Profession.Wizard;
        // Regions are read before campaign is replaced, so the new world reuses them.
        var regions = campaign.Regions;
        choice = new("Equipment", profession, 0, CharacterChoice.Preset(profession), 0, -1, 0, "Review");
        campaign = new(choice, 731, true, regions);
        var c = campaign;
        c.Test("mastery");
        c.ToggleGameMaster();
        c.Test("town");
        string armor = Catalog.ArmorFamily(profession);
        // Ids built from ArmorFamily plus the lowercase slot start with "outfit-", which passes
        // the checks in ItemizationMaterial and DrawItemizationHead. Chest gets a plain id, so it
        // keeps its fallback art.
        foreach (var slot in new[] { "Head", "Hands", "Arms", "Feet", "Legs" })
            c.Hero.Gear[slot] = $"outfit-{armor}-{slot.ToLowerInvariant()}-2";
        c.Hero.Gear["Chest"] = armor + "-chest";
        c.Hero.Gear["Orb"] = "orb-rime";
        c.Hero.Gear["Lantern"] = "lantern-frost";
        c.Hero.Bag.Clear();
        // The bag is emptied and then gets one of each listed orb and lantern.
        foreach (var orb in new[] { "orb-rime", "orb-storm", "orb-thorn", "orb-respite", "orb-vigor", "lantern-miner", "lantern-ash", "lantern-night" })
            c.Hero.Bag[orb] = 1;
        modal = "character";
        cursorSkills = cursorAttributes = false;
        testerPage = 0; testerSearch = ""; testerGroup = "";
        if (scene.StartsWith("itemization-gm"))
        {
            modal = "tester";
            // A name ending in "character" maps to category 3, one ending in "world" to 4, and
            // anything else to 0.
            testerCategory = scene.EndsWith("character") ? 3 : scene.EndsWith("world") ? 4 : 0;
            var entries = TesterEntries();
            // These throws act as acceptance assertions on the tester's entry list.
            if (testerCategory >= 3 && entries.Any(e => e.Id.StartsWith("group:"))) throw new Exception("Small GM controls must be direct actions.");
            if (testerCategory == 4 && !entries.Take(12).Any(e => e.Id == "heal-target")) throw new Exception("Common target healing must appear on page one.");
        }
        if (scene is "itemization-shop" or "itemization-packs")
        {
            // First throws if no resident matches. The packs scene needs a "veilbinder" and the
            // shop scene a name starting with "Mira".
            var npc = regions[0].Residents.First(n => scene.EndsWith("packs") ? n.Role == "veilbinder" : n.Name.StartsWith("Mira"));
            // Store multi-tile merchants by their exit tile, one tile in front of the occupied cell.
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(c, new Tile(npc.Position.X, npc.Position.Y + 1));
            // Vision is recomputed after the position is written directly.
            c.RefreshOnlineVision();
            conversationNpc = npc;
            modal = "merchant";
            buyPage = sellPage = 0;
            shopAllClasses = false;
            if (scene.EndsWith("packs")) { c.Test("coins"); c.Buy("starterbag", 1); }
            else
            {
                // The shop must first show only class-allowed items. Clicking (450,210) must then
                // grow the list, and a second click restores the filter.
                if (ShopItems().Any(id => !Catalog.Items[id].Allowed(profession))) throw new Exception("Shop class filter failed.");
                var filtered = ShopItems().Length; ClickFrontierModal(new Point(450, 210)); if (ShopItems().Length <= filtered) throw new Exception("All-classes shop toggle failed."); ClickFrontierModal(new Point(450, 210));
            }
        }
        // The orbs scene closes the modal and resets both pages to 0.
        if (scene == "itemization-orbs") { modal = ""; bagPage = inventoryPage = 0; }
        Console.WriteLine("Itemization native acceptance: " + scene);
        return true;
    }

    private bool SetupItemInspectionScene(string scene)
    {
        // Returns false for scenes it doesn't own, so the caller can try other setups.
        if (!ItemInspectionScenes.Contains(scene)) return false;
        var c = campaign;
        c.Test("town");
        c.Hero.Bag.Clear();
        string item = scene switch
        {
            "inspect-wayfarer" => "orb-wayfarer",
            "inspect-miasma" => "orb-miasma",
            _ => Catalog.ArmorFamily(c.Hero.Class) + "-relic"
        };
        c.Hero.Bag[item] = 1;
        sidebarTab = 0;
        bagPage = inventoryPage = 0;
        modal = "";
        var audit = new List<object>();
        var total = 0;
        // Every catalog item is checked under both GM states and both modals ("" and "merchant").
        // GM mode is toggled only when it differs, so each pass starts from a known state.
        foreach (bool gameMaster in (bool[])[false, true])
        {
            if (c.GameMasterMode != gameMaster) c.ToggleGameMaster();
            foreach (var itemModal in (string[])["", "merchant"])
            {
                modal = itemModal;
                foreach (var definition in Catalog.Items.Values.ToArray())
                {
                    var lines = ItemInspectionLines(definition).Select(l => l.Text).ToArray();
                    // A copy with sentinel acquisition and loot values must produce exactly the
                    // same tooltip text. Otherwise one of those fields is reaching the tooltip.
                    var privateLines = ItemInspectionLines(definition with
                    {
                        Acquisition = "PRIVATE_DROP_SOURCE_DO_NOT_DISPLAY",
                        LootMinimumLevel = 98_761,
                        LootMaximumLevel = 98_762,
                        LootRegions = [98_763],
                        GuardianLootOnly = !definition.GuardianLootOnly
                    }).Select(l => l.Text).ToArray();
                    if (!lines.SequenceEqual(privateLines) || privateLines.Any(l => l.Contains("PRIVATE_DROP")))
                        throw new InvalidOperationException("Private acquisition data reached an item tooltip: " + definition.Id);
                    if (definition.Slot == "Orb" && string.IsNullOrWhiteSpace(OrbPlayerDescription(definition.Id)))
                        throw new InvalidOperationException("Missing player orb effect: " + definition.Id);
                    // Only the non-GM, no-modal pass is recorded. Items therefore equals the
                    // catalog size, and Contexts is four times that.
                    if (!gameMaster && itemModal == "")
                        audit.Add(new { definition.Id, definition.Name, definition.Slot, Lines = lines });
                    total++;
                }
            }
        }
        Directory.CreateDirectory("artifacts/item-inspection-hotfix");
        File.WriteAllText("artifacts/item-inspection-hotfix/player-tooltip-audit.json",
            JsonSerializer.Serialize(new { Items = audit.Count, Contexts = total, Records = audit },
                new JsonSerializerOptions { WriteIndented = true }));
        // GM mode is switched back off so the scene ends in player mode.
        if (c.GameMasterMode) c.ToggleGameMaster();
        modal = "";
        Console.WriteLine($"Item tooltip audit passed: {audit.Count} items, {total} player/GM/shop contexts.");
        return true;
    }

    /// <summary>
    /// This runs only in smoke-test overnight gallery runs. The "today-orb" scene hovers the orb
    /// button, and inspection scenes hover campaign slot 0.
    /// </summary>
    private void PositionItemInspectionFixturePointer()
    {
        // Hover-inspection captures need the cursor over the product, not the previous scene.
        if (smokeTest && overnightGallery && frontierScenes[frontierScene] == "today-orb") pointerPosition = OrbButton.Center;
        if (smokeTest && overnightGallery && ItemInspectionScenes.Contains(frontierScenes[frontierScene])) pointerPosition = CampaignSlot(0).Center;
    }

    private string frontError
    {
        get => frontErrorText;
        // Setting the error starts a 5-second expiry and records the current world. It also
        // snapshots the messages, or an empty array when the error is cleared.
        set
        {
            frontErrorText = value;
            journeyHintUntil = uiTime + 5;
            journeyHintWorld = campaign;
            journeyHintBaseline = value.Length == 0 ? [] : campaign?.Messages.ToArray() ?? [];
        }
    }
    private string JourneyPreview
    {
        get
        {
            // The error clears once it expires, when the campaign is replaced or null, or when the
            // message list changes from the snapshot. Clearing goes through the setter, which
            // resets the baseline.
            if (frontErrorText.Length > 0 && (uiTime >= journeyHintUntil || !ReferenceEquals(campaign, journeyHintWorld) ||
                campaign is null || !campaign.Messages.SequenceEqual(journeyHintBaseline))) frontError = "";
            return frontErrorText is { Length: > 0 } error ? error : campaign?.Messages.LastOrDefault() ?? "";
        }
    }

    private string[] JourneyPreviewLines
    {
        get
        {
            // This read is for its side effect: an expired error is cleared before the lines are
            // built.
            _ = JourneyPreview;
            var latest = campaign?.Messages.LastOrDefault() ?? "";
            var lastError = frontErrorText.Length > 0 ? frontErrorText : campaign?.Messages.SkipLast(1).LastOrDefault() ?? "";
            // With an error, the lines are the latest message and then the error. Without one,
            // they are the previous message and then the latest. Empty strings are dropped, so 0
            // to 2 lines come back.
            string[] lines = frontErrorText.Length > 0 ? [latest, lastError] : [lastError, latest];
            return lines.Where(s => s.Length > 0).ToArray();
        }
    }

    /// <summary>
    /// Both layouts end at y 846. The pet HUD only moves the top edge down and shrinks the height.
    /// </summary>
    private Rectangle JourneyHudBounds => new(40, PetHudVisible ? 808 : 782, 736, PetHudVisible ? 38 : 64);
    private IEnumerable<(string Text, string Item, Color Color)> JourneyLines(string message)
    {
        string item = LootJournal.ItemId(message);
        string raw = ChatDisplay(message);
        if (item != null)
        {
            string name = "[" + Catalog.Items[item].Name + "]";
            // Keep the title intact as one clickable match while wrapping, then restore its normal spaces.
            raw = raw.Replace(name, name.Replace(' ', '\u00A0'));
        }
        // Wrapping is by character count (102). Every wrapped line carries the same item id and
        // message color.
        foreach (string line in WrapLines(raw, 102)) yield return (line.Replace('\u00A0', ' '), item, ChatColor(message));
    }

    private void DrawJourneyLine(string text, string? item, int x, int y, int width, float scale, Color color)
    {
        // Text height is at least 10. The scale is floored at .82 when expanded and .65 otherwise.
        int height = Math.Max(10, (int)Math.Round(16 * Math.Max(expanded ? .82f : .65f, scale) * UiScale));
        int Width(string value) => (int)Math.Ceiling(nativeText.MeasureWidth(value, height) / UiScale);
        // An overlong line loses one character at a time until it fits with a trailing ellipsis.
        if (Width(text) > width) { while (text.Length > 0 && Width(text + "…") > width) text = text[..^1]; text += "…"; }
        string name = item is null ? "" : "[" + Catalog.Items[item].Name + "]";
        // If truncation cut into the bracketed name, the ordinal search fails and the line is
        // drawn plainly.
        int i = name.Length > 0 ? text.IndexOf(name, StringComparison.Ordinal) : -1;
        if (i < 0) { Text(text, x, y, color, scale); return; }
        // The line is drawn in three pieces. The name is gold with a half-opacity underline and is
        // registered as inspectable for hovering.
        int pieceX = x + Width(text[..i]), pieceW = Width(name);
        Text(text[..i], x, y, color, scale); Text(name, pieceX, y, gold, scale);
        Text(text[(i + name.Length)..], pieceX + pieceW, y, color, scale);
        var piece = new Rectangle(pieceX, y, pieceW, (int)Math.Ceiling(height / UiScale) + 3);
        Fill(new(pieceX, piece.Bottom - 1, pieceW, 1), gold * .5f); Inspectable(piece, item);
    }

    private bool RequestLanternRefill()
    {
        var c = campaign;
        // Refills happen immediately when no lantern is equipped, there is no oil, fuel is at
        // 599.999 or more, or fuel is below 60. For example, fuel 300 with oil in the bag skips to
        // the confirmation instead.
        if (c.EquippedLantern is null || c.Hero.Bag.GetValueOrDefault("lantern-oil") == 0 || c.Hero.LanternFuel >= 599.999) return c.RefillLantern();
        if (c.Hero.LanternFuel < 60d) return c.RefillLantern();
        // The confirmation remembers which lantern was equipped when it was requested.
        lanternRefillTarget = c.Hero.Gear["Lantern"];
        return false;
    }

    private bool ClickLanternConfirmation(Point p)
    {
        if (lanternRefillTarget == null) return false;
        // While the prompt is open it takes every click, including clicks outside both buttons.
        if (DisposalCancel.Contains(p)) lanternRefillTarget = null;
        else if (DisposalAccept.Contains(p))
        {
            string id = lanternRefillTarget;
            lanternRefillTarget = null;
            // The refill goes ahead only if the same lantern is still equipped. On success the
            // held cursor item is dropped.
            if (campaign.Hero.Gear["Lantern"] == id && campaign.RefillLantern()) cursorItem = null;
        }
        return true;
    }

    private void DrawLanternConfirmation()
    {
        if (lanternRefillTarget == null) return;
        // A translucent full-screen overlay dims the game behind the dialog.
        Fill(new(0, 0, 1280, 900), Color.Black * .65f);
        Panel(DisposalBox, gold);
        Text("REFILL YOUR LANTERN?", 380, 315, gold, 1.1f);
        WrappedText("Your lantern still holds oil. Are you sure you wish to use another flask?", new(380, 370, 510, 100), ink, .95f);
        Button(DisposalAccept, "REFILL", false, .85f); Button(DisposalCancel, "KEEP THE OIL", false, .85f);
    }

    bool DrawLivingModal()
    {
        var a = campaign;
        var h = a.Hero;
        // The expedition modal takes priority. A true result means this method drew the current
        // modal.
        if (DrawExpeditionModal()) return true;
        if (modal == "dialogue")
        {
            Text(dialogueTitle, 175, 215, gold, 1.4f); WrappedText(dialogueBody, 175, 290, 88, 30);
            Text("Click close to continue your journey.", 175, 680, muted, .9f);
            return true;
        }
        if (modal == "history")
        {
            Text("JOURNEY LOG", 170, 200, gold, 1.2f);
            var lines = a.Messages.SelectMany(JourneyLines).ToArray();
            // historyOffset counts wrapped lines back from the newest, with 16 shown. For 40
            // lines, offset 0 shows 24..39 and offset 30 shows 0..9.
            int end = Math.Max(0, lines.Length - historyOffset), visible = 16, start = Math.Max(0, end - visible);
            for (int i = start; i < end; i++) DrawJourneyLine(lines[i].Text, lines[i].Item, 170, 247 + (i - start) * 27, 940, .9f, lines[i].Color);
            Button(new Rectangle(170, 720, 180, 38), "OLDER ↑", false, 1);
            Button(new Rectangle(370, 720, 180, 38), "NEWER ↓", false, 1);
            Button(new Rectangle(570, 720, 180, 38), "LATEST", false, 1);
            return true;
        }
        if (modal == "lessons")
        {
            Text("CRITIQUE & PRACTICE", 170, 200, gold, 1.2f);
            Text("Paid instruction helps your next practice uses advance up to 20% faster.", 170, 238, muted, .9f);
            for (int i = 0; i < Adventurer.SkillNames.Length; i++)
            {
                string skill = Adventurer.SkillNames[i]; int y = 285 + i * 45;
                Text(skill, 170, y, ink, .9f); Text($"{h.SkillTitle(skill)} · {h.SkillRank(skill)} / {h.SkillCap}", 370, y, gold, .85f); Text($"{h.SkillProgress(skill):P0} to next rank", 655, y, muted, .85f);
                Button(new Rectangle(900, y - 5, 200, 35), "LESSON · " + Money.Format(a.LessonPrice(skill)), false, .85f);
            }
            Text(WindowFeedback, 170, 730, gold, .8f);
            return true;
        }

        if (modal == "banker") { DrawBankingWindow(); return true; }
        if (modal == "vault") { DrawVaultWindow(); return true; }
        return false;
    }
    private void TradeItemRow(Rectangle bounds, string itemId, string label)
    {
        Inspectable(bounds, itemId);
        Panel(bounds, bounds.Contains(pointerPosition) ? gold : null);
        SkillArt(Catalog.Items[itemId].Icon, new Rectangle(bounds.X + 4, bounds.Y + 3, 30, 30));
        // The character limit assumes about 6.4 pixels per character, with a floor of 12. For a
        // width of 300 the limit is 39.
        int limit = Math.Max(12, (int)((bounds.Width - 48) / 6.4f));
        string shown = label.Length > limit ? label[..(limit - 1)] + "…" : label;
        Text(shown, bounds.X + 43, bounds.Y + 10, ink, .75f);
    }
    bool ClickLivingModal(Point p)
    {
        var a = campaign;
        if (ClickExpeditionModal(p)) return true;
        if (modal == "dialogue") return true;
        if (modal == "history")
        {
            // "OLDER" steps back by TesterPageSize. The offset is capped at one less than the
            // total wrapped line count, so at least one line stays visible.
            if (new Rectangle(170, 720, 180, 38).Contains(p)) historyOffset = Math.Min(Math.Max(0, a.Messages.SelectMany(m => WrapLines(m, 102)).Count() - 1), historyOffset + TesterPageSize);
            if (new Rectangle(370, 720, 180, 38).Contains(p)) historyOffset = Math.Max(0, historyOffset - TesterPageSize);
            if (new Rectangle(570, 720, 180, 38).Contains(p)) historyOffset = 0;
            return true;
        }
        // Each hit box is the lesson button drawn at y-5 for that skill's row. Any click is
        // consumed while lessons are open.
        if (modal == "lessons") { for (int i = 0; i < Adventurer.SkillNames.Length; i++) if (new Rectangle(900, 280 + i * 45, 200, 35).Contains(p)) a.BuyLesson(Adventurer.SkillNames[i]); return true; }

        // Banking and vault clicks are tried last.
        if (ClickBankingWindow(p, false) || ClickVaultWindow(p)) return true;
        return false;
    }
    private static IEnumerable<string> WrapLines(string value, int width)
    {
        string current = "";
        // Greedy wrap on single spaces. A word longer than the width gets a line of its own
        // without being split. For width 10, "aa bbb cccc dd" gives "aa bbb" then "cccc dd".
        foreach (string word in value.Split(' '))
        {
            if (current.Length + word.Length + 1 > width && current.Length > 0) { yield return current; current = ""; }
            current += (current.Length == 0 ? "" : " ") + word;
        }
        if (current.Length > 0) yield return current;
    }

    void WrappedText(string value, int x, int y, int width, int spacing)
    {
        // The width here is a character count passed to WrapLines, not pixels.
        foreach (string line in WrapLines(value, width)) { Text(line, x, y, ink); y += spacing; }
    }
}
