/*
 * Reads and writes the client's local settings as JSON, and draws and handles several panels:
 * item-handling toggles, skill lessons, the drop/destroy confirmation and the loot-within-reach
 * window. LoadClientPreferences copies saved values into fields, and SaveClientPreferences writes
 * those fields back when their serialized text differs from the last successful write.
 * RequestItemDisposal records the held item and mode, then either finishes at once through
 * CompleteItemDisposal or leaves disposalItem set so the confirmation dialog draws and
 * ClickItemDisposal later accepts or cancels it. The loot draw and click handlers each rebuild the
 * same pile and item lists and clamp shopPage to nine items per page.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns with fields untouched when persistence is off, the file is missing or the JSON is a
    /// literal null. Finite volumes are clamped to 0..1, so 1.3 becomes 1, and NaN or infinity fall
    /// back to .7, .5 and .4. Zoom is clamped to a valid WorldColumns index. A saved key map
    /// applies only when no key repeats, and then only to actions already in keyBindings, skipping
    /// undefined or None keys one by one.
    /// </summary>
    private void LoadClientPreferences()
    {
        if (!PersistPreferences) return;
        try
        {
            if (!File.Exists(PreferencesPath)) return;
            var settings = JsonSerializer.Deserialize<ClientPreferences>(File.ReadAllText(PreferencesPath));
            if (settings == null) return;
            mutedAudio = settings.Muted;
            effectsVolume = float.IsFinite(settings.Effects) ? Math.Clamp(settings.Effects, 0f, 1f) : .7f;
            ambienceVolume = float.IsFinite(settings.Ambience) ? Math.Clamp(settings.Ambience, 0f, 1f) : .5f;
            musicVolume = float.IsFinite(settings.Music) ? Math.Clamp(settings.Music, 0f, 1f) : .4f;
            worldZoomIndex = Math.Clamp(settings.Zoom, 0, WorldColumns.Length - 1);
            // A local display preference; not multiplayer world state.
            graphics.SynchronizeWithVerticalRetrace = settings.Vsync;
            fastDrop = settings.FastDrop;
            fastDestroy = settings.FastDestroy;
            fastRareSell = settings.FastRareSell;
            // Saved maps that bind one key twice are never applied.
            if (settings.Keys != null && settings.Keys.Values.Distinct().Count() == settings.Keys.Count)
                foreach (var (action, key) in settings.Keys)
                    if (keyBindings.ContainsKey(action) && Enum.IsDefined(key) && key != Keys.None) keyBindings[action] = key;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Reading and parsing happen before any field is assigned, so on these errors every
            // current setting stays as it was.
            preferencesError = "Saved settings could not be read; defaults remain available.";
        }
    }
    /// <summary>
    /// Unforced calls are throttled to one check per second of uiTime; forced calls skip the
    /// throttle but still push the next check a second ahead.
    /// </summary>
    private void SaveClientPreferences(bool force = false)
    {
        if (!PersistPreferences || (!force && uiTime < preferencesNextCheck)) return;
        // Do not serialize the preferences on every drawn frame; a one-second
        // poll catches real changes without putting disk work on every frame.
        preferencesNextCheck = uiTime + 1d;
        // The indented JSON doubles as the fingerprint of what was last written successfully.
        string current = JsonSerializer.Serialize(CurrentPreferences(), new JsonSerializerOptions { WriteIndented = true });
        // The fingerprint is only updated after a successful write, so a failed save is retried at
        // every later check until it succeeds.
        if (current == preferencesFingerprint) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous settings file whole.
            File.WriteAllText(PreferencesPath + ".tmp", current);
            File.Move(PreferencesPath + ".tmp", PreferencesPath, true);
            preferencesFingerprint = current;
            // A successful save also clears any message left by a failed load.
            preferencesError = "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The settings still apply; the explicit message keeps the failed
            // save from going unnoticed.
            preferencesError = "Settings apply now, but could not be saved on this computer.";
        }
    }
    private void DrawItemPreferences()
    {
        Text("ITEM HANDLING", 190, 265, gold, 1.1f);
        Button(FastDropButton, "FAST DROP: " + (fastDrop ? "ON" : "OFF"), fastDrop, .9f);
        WrappedText("When off, dropping asks for confirmation. Drop a held item onto the world to leave it at your feet.", new Rectangle(190, 380, 860, 45), ink, .85f);
        Button(FastDestroyButton, "FAST DESTROY: " + (fastDestroy ? "ON" : "OFF"), fastDestroy, .9f);
        WrappedText("When on, Destroy immediately removes the selected quantity permanently. This is separate from dropping and cannot be undone.", new Rectangle(190, 502, 860, 65), ink, .85f);
        Button(FastRareSellButton, "FAST RARE SELL: " + (fastRareSell ? "ON" : "OFF"), fastRareSell, .9f);
        WrappedText("When on, rare items sell without asking again. Locked items remain protected.", new Rectangle(190, 632, 860, 45), ink, .85f);
        Text("All options start off. Your choices are saved on this computer.", 190, 700, muted, .85f);
    }
    /// <summary>
    /// Each toggle is tested separately, and the save is forced even when no button was hit; the
    /// fingerprint check then keeps such clicks from touching the disk.
    /// </summary>
    private void ClickItemPreferences(Point p)
    {
        if (FastDropButton.Contains(p)) fastDrop = !fastDrop;
        if (FastDestroyButton.Contains(p)) fastDestroy = !fastDestroy;
        if (FastRareSellButton.Contains(p)) fastRareSell = !fastRareSell;
        SaveClientPreferences(true);
    }
    /// <summary>
    /// Lit lanterns draw in their own colours; unlit ones are tinted dark grey.
    /// </summary>
    private void DrawCenteredLantern(Rectangle box, bool lit)
    {
        Illustration(InventoryArtwork.Cut("sanctuary-8"), box, lit ? Color.White : new Color(85, 85, 85), false);
    }

    /// <summary>
    /// Rows are 96 pixels apart from y=290, and each button sits 24 pixels below its row's top, so
    /// row 2 starts at 482 and its button at 506.
    /// </summary>
    private static Rectangle LessonRow(int i) { return new Rectangle(170, 290 + i * 96, 930, 85); }
    private static Rectangle LessonButton(int i) { return new Rectangle(820, 314 + i * 96, 264, 38); }
    /// <summary>
    /// The conversation partner takes precedence over a nearby trainer; when neither exists the
    /// null-conditional yields null and the discount is off, and both hero and instructor must be
    /// Rogues.
    /// </summary>
    private bool RogueGuildDiscount => campaign.Hero.Class == Profession.Rogue
        && (conversationNpc ?? campaign.Nearby(Service.Trainer))?.Class == Profession.Rogue;
    private void DrawLessons()
    {
        // Capture the world and hero once for the whole panel.
        var local = campaign;
        var hero = local.Hero;
        Text("SKILL", 184, 263, muted, .76f); Text("PRACTICE TO NEXT RANK", 454, 263, muted, .76f); Text("INSTRUCTION", 836, 263, muted, .76f);
        var skills = LessonSkills();
        for (int i = 0; i < skills.Length; i++)
        {
            string skill = skills[i];
            // A skill counts as complete once its rating reaches the class ceiling for that skill.
            int ceiling = TrainingPolicy.Ceiling(hero.Class, skill);
            int remaining = hero.LessonRemaining(skill);
            bool complete = hero.SkillRating(skill) >= ceiling;
            var row = LessonRow(i);
            Panel(row, gold * .35f);
            Text(skill, row.X + 14, row.Y + 15, ink, .95f);
            Text($"Rank {hero.SkillRank(skill)} · {hero.SkillTitle(skill)}", row.X + 14, row.Y + 48, muted, .78f);
            Fill(new Rectangle(454, row.Y + 18, 335, 12), Color.Black);
            // The bar width scales 335 pixels by progress clamped to 0..1, so 0.4 fills 134
            // pixels.
            Fill(new Rectangle(454, row.Y + 18, (int)(335 * Math.Clamp(hero.SkillProgress(skill), 0, 1)), 12), Color.MediumAquamarine * .8f);
            // The shown limit is floor(ceiling × 19 / 210) in floating point; a ceiling of 100
            // gives 1900 / 210 = 9.05, shown as 9.
            Text($"{hero.SkillProgress(skill):P0} · Coaching limit {(int)Math.Floor(ceiling * 19 / 210d)}", 454, row.Y + 45, muted, .78f);
            // Completion wins over an active lesson, and the price appears only when the skill is
            // neither complete nor in training.
            string label = complete ? "COACHING COMPLETE" : remaining > 0 ? "IN TRAINING" : Money.Format(local.LessonPrice(skill));
            Button(LessonButton(i), label, remaining > 0 && !complete, .78f);
            // A translucent black overlay greys out buttons that cannot currently be bought.
            if (remaining > 0 || complete) Fill(LessonButton(i), Color.Black * .22f);
        }
        // The throwing-weapon offer is drawn only for Martial Artists and Rogues facing an
        // instructor of their own class.
        if (hero.Class is Profession.MartialArtist or Profession.Rogue)
        {
            var instructor = conversationNpc ?? local.Nearby(Service.Trainer);
            if (instructor?.Class == hero.Class)
                Button(TrainingProjectilesButton, "BUY 10 THROWING WEAPONS · 30 silver", false, .65f);
        }
        if (RogueGuildDiscount) Button(GuildPicksButton, "BUY LOCKPICK · " + Money.Format(10), false, .74f);
        Text("Lessons improve your next practice uses; they do not expire on a timer.", 170, 737, muted, .78f);
    }
    private void ClickLessons(Point p)
    {
        // Capturing campaign once makes every queued purchase act on the same world instance even
        // if the field is later replaced.
        var local = campaign;
        string[] skills = LessonSkills();
        // Repeats the drawn label's conditions, so only a button that shows a price starts a
        // purchase.
        for (int i = 0; i < skills.Length; i++)
            if (LessonButton(i).Contains(p) && local.Hero.LessonRemaining(skills[i]) <= 0 && local.Hero.SkillRating(skills[i]) < TrainingPolicy.Ceiling(local.Hero.Class, skills[i])) ServiceAction(() => local.BuyLesson(skills[i]));
        if (TrainingProjectilesButton.Contains(p)) ServiceAction(() => local.BuyTrainingProjectiles(10));
        if (RogueGuildDiscount && GuildPicksButton.Contains(p)) ServiceAction(() => local.BuyGuildLockpicks(1));
    }
    private void RequestItemDisposal(bool destroy)
    {
        // Nothing happens without a held item or while an earlier online placement is still
        // awaiting its sequence.
        if (cursorItem == null || cursorPendingSequence != 0) return;
        // The held item's reference is kept so CompleteItemDisposal can check that the same item
        // is still held.
        disposalItem = cursorItem;
        disposalDestroy = destroy;
        // The matching fast option skips the window; otherwise the explicit
        // confirmation stays because the outcomes are intentionally asymmetric.
        if (destroy ? fastDestroy : fastDrop) CompleteItemDisposal();
    }
    private void CompleteItemDisposal()
    {
        // Clearing disposalItem first closes the dialog on every exit path, including the early
        // returns.
        CursorItem pending = disposalItem;
        disposalItem = null;
        // If the held item changed since the request, or no campaign exists, the disposal is
        // quietly dropped.
        if (pending == null || cursorItem != pending || campaign == null) return;
        if (!disposalDestroy)
        {
            PlaceCursorItem("ground", null);
            return;
        }
        // The placement serial and completion message are recorded before the destroy call so the
        // later completion reports it. A refusal shows the campaign's last message, an online
        // destroy waits for its sequence number, and offline play finishes at once.
        cursorPendingSerial = campaign.InventoryPlacementSerial;
        cursorCompletionMessage = "Item destroyed.";
        cursorAfterPlacement = null;
        if (!campaign.DestroyInventoryItem(pending.Id, pending.Count, pending.Source))
            cursorFeedback = campaign.Messages.LastOrDefault() ?? "Destruction refused.";
        else if (Online) cursorPendingSequence = onlineSequence;
        else FinishCursorPlacement();
    }
    /// <summary>
    /// Quest, rare-sale and lantern confirmations are checked first; while the disposal dialog is
    /// open every click is consumed, and a click outside both buttons leaves it open.
    /// </summary>
    private bool ClickItemDisposal(Point p)
    {
        if (ClickQuestAbandonConfirmation(p)) return true;
        if (ClickRareSaleConfirmation(p)) return true;
        if (ClickLanternConfirmation(p)) return true;
        if (disposalItem == null) return false;
        if (DisposalAccept.Contains(p)) CompleteItemDisposal();
        else if (DisposalCancel.Contains(p)) disposalItem = null;
        return true;
    }
    private void DrawItemDisposal()
    {
        // The disposal dialog is drawn after the other confirmations, so its dimming and panel
        // cover them.
        DrawLanternConfirmation();
        DrawRareSaleConfirmation();
        DrawQuestAbandonConfirmation();
        var item = disposalItem;
        if (item == null) return;
        Fill(new Rectangle(0, 0, 1280, 900), Color.Black * .65f);
        Panel(DisposalBox, disposalDestroy ? Color.IndianRed : gold);
        Text(disposalDestroy ? "DESTROY ITEM?" : "DROP AT YOUR FEET?", 380, 315, disposalDestroy ? Color.IndianRed : gold, 1.1f);
        SkillArt(Catalog.Items[item.Id].Icon, new Rectangle(380, 365, 64, 64));
        WrappedText($"{item.Count} × {Catalog.Items[item.Id].Name}", new Rectangle(460, 370, 430, 55), ink, .95f);
        Text(disposalDestroy ? "Permanently removed. This cannot be undone." : "The item remains on the ground until picked up or decayed.", 380, 447, muted, .75f);
        Button(DisposalAccept, disposalDestroy ? "DESTROY" : "DROP", false, .85f);
        Button(DisposalCancel, "KEEP ITEM", false, .85f);
    }
    /// <summary>
    /// With lootWindowTile set only reachable piles on that tile count, otherwise every reachable
    /// pile; sorting by distance, then id, keeps the order the same between draw and click.
    /// </summary>
    private GroundLoot[] UnderfootPiles() => [.. campaign.Map.Loot
        .Where(l => (!lootWindowTile.HasValue || l.Position == lootWindowTile.Value) && campaign.CanReachLoot(l))
        .OrderBy(l => CampaignWorld.Distance(l.Position, campaign.Position)).ThenBy(l => l.Id)];
    /// <summary>
    /// Each pile's item dictionary is flattened into (pile id, item id, count) triples, keeping the
    /// pile order.
    /// </summary>
    private (int Pile, string Item, int Count)[] UnderfootItems() => [.. UnderfootPiles().SelectMany(p => p.Items.Select(i => (p.Id, i.Key, i.Value)))];
    private void DrawUnderfootLoot()
    {
        GroundLoot[] piles = UnderfootPiles();
        var items = UnderfootItems();
        // With nine items per page the last page index is (n − 1) / 9: 19 items give pages 0 to 2,
        // and zero items give page 0.
        shopPage = Math.Clamp(shopPage, 0, Math.Max(0, (items.Length - 1) / 9));
        Text(lootWindowTile == campaign.Position ? "LOOT AT YOUR FEET" : "LOOT WITHIN REACH", Left + 107, 200, ink, .9f);
        long coins = piles.Sum(p => p.Coins), shared = piles.Sum(p => p.PartyCoinsShared);
        Text(coins > 0 ? Money.Format(coins) : shared > 0 ? "Already shared with party: " + Money.Format(shared) : "No coins", Left + 107, 235, gold, .8f);
        // The final page shows only what is left; page 2 of 19 items shows one card.
        for (int i = 0; i < Math.Min(9, items.Length - shopPage * 9); i++)
        {
            var (pile, id, count) = items[shopPage * 9 + i]; var item = Catalog.Items[id]; var row = LootCard(i);
            Inspectable(row, id);
            // Rare items and scrolls get a purple frame.
            Panel(row, item.Rare || item.Slot == "Scroll" ? Color.MediumPurple : gold);
            SkillArt(item.Icon, new Rectangle(row.X + 50, row.Y + 5, 62, 62));
            Fill(new Rectangle(row.Right - 45, row.Y + 45, 42, 24), new Color(5, 10, 16)); Text("x" + count, row.Right - 42, row.Y + 46, Color.White, .8f);
            // Names longer than 20 characters are cut to 18 characters plus two dots.
            Text(item.Name.Length > 20 ? item.Name[..18] + ".." : item.Name, row.X + 5, row.Y + 75, ink, .78f);
        }
        if (items.Length == 0) Text("No items remain here.", Left + 107, 300, muted, .9f);
        Button(new Rectangle(Left + 107, 710, 110, 32), "PREVIOUS", false, .7f);
        Button(new Rectangle(Left + 527, 710, 110, 32), "NEXT", false, .7f);
        // The page total is n / 9 rounded up with a minimum of one, so 19 items give 3.
        Text($"Page {shopPage + 1} / {Math.Max(1, (items.Length + 8) / 9)}", Left + 292, 718, muted, .75f);
        Button(new Rectangle(Left + TesterPageSize * 56, 300, 345, 60), "TAKE ALL", true, 1);
        Button(new Rectangle(Left + TesterPageSize * 56, 380, 345, 50), "TAKE MONEY", false, .9f);
        WrappedText(WindowFeedback, new Rectangle(Left + TesterPageSize * 56, 455, 345, 160), gold, .8f);
    }
    private bool ClickUnderfootLoot(Point p)
    {
        if (modal != "loot") return false;
        // The list is rebuilt and the page re-clamped because the loot may have changed since the
        // last draw.
        var items = UnderfootItems(); shopPage = Math.Clamp(shopPage, 0, Math.Max(0, (items.Length - 1) / 9));
        // These rectangles must match the ones drawn in DrawUnderfootLoot, or clicks will miss the
        // visible buttons.
        Rectangle previous = new(Left + 107, 710, 110, 32), next = new(Left + 527, 710, 110, 32), all = new(Left + TesterPageSize * 56, 300, 345, 60), money = new(Left + TesterPageSize * 56, 380, 345, 50);
        // The else-if chain runs at most one action per click, and a card click loots just that
        // item from its own pile.
        if (previous.Contains(p)) shopPage = Math.Max(0, shopPage - 1);
        else if (next.Contains(p)) shopPage = Math.Min(Math.Max(0, (items.Length - 1) / 9), shopPage + 1);
        else if (all.Contains(p)) { foreach (GroundLoot pile in UnderfootPiles()) campaign.Loot(pile.Id, null, false); }
        else if (money.Contains(p)) { foreach (GroundLoot pile in UnderfootPiles()) campaign.Loot(pile.Id, null, true); }
        else for (int i = 0; i < Math.Min(9, items.Length - shopPage * 9); i++)
            if (LootCard(i).Contains(p)) { var (pile, id, _) = items[shopPage * 9 + i]; campaign.Loot(pile, id, false); break; }
        return false;
    }
}
