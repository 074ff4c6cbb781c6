/*
 * Draws and handles clicks for the player-to-player trade modal, a portrait designer used during
 * character creation, a polled quest-progress and ambient creature sound cue, and a set of
 * self-checking staged scenes. Most trade changes go through TradeCommand, which locks the modal
 * while an online change is pending. The trade screen remembers the trade id and revision it last
 * drew, and acceptance is only sent for that exact version. The portrait designer edits draft face
 * and look values that are copied to the creation fields only on save. The quest cue compares
 * stored progress per quest on each poll, and the staged scenes set fields through reflection and
 * throw on the first failed check.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    bool DrawPlayerTrade()
    {
        // Returns false when this modal is not active so the caller can draw something else.
        if (modal != "player-trade" || playerTrade is not { } trade) return false;
        // Records the id and revision shown this frame; ClickPlayerTrade refuses to accept if the
        // trade has moved on since it was drawn.
        sidebarTab = 0; displayedTradeId = trade.Id; displayedTradeRevision = trade.Revision;
        Panel(TradeBounds, gold);
        Text("TRADE · " + trade.Partner, 55, 170, gold, 1.10f);
        Button(new(726, 163, 34, 30), "X", false);
        Text("YOUR OFFER", 55, 213, gold, .9f);
        Text(trade.Partner.ToUpperInvariant() + " OFFERS", 420, 213, gold, .85f);
        // Two passes: your side in the left column at x 55, the partner's at x 420.
        foreach (bool yours in new[] { true, false })
        {
            var entries = (yours ? trade.Yours : trade.Theirs).ToArray();
            // Eight row boxes are always drawn; entries past the eighth are not shown.
            for (int i = 0; i < 8; i++)
            {
                Rectangle box = PlayerOfferRow(yours, i); Panel(box);
                if (i < entries.Length)
                {
                    var item = entries[i];
                    Inspectable(box, item.Key);
                    SkillArt(Catalog.Items[item.Key].Icon, new(box.X + 9, box.Y + 5, 60, 60));
                    // A count badge appears only for stacks larger than one.
                    if (item.Value > 1) { Fill(new(box.Right - 30, box.Bottom - 22, 26, 18), new Color(24, 20, 18)); Text(item.Value + "", box.Right - 27, box.Bottom - 21, ink, .75f); }
                }
            }
            Rectangle coins = TradeCoins(yours); Panel(coins);
            Text(yours ? "YOUR COINS" : "THEIR COINS", coins.X + 10, coins.Y + 7, muted, .72f);
            Text(Money.Format(yours ? trade.YourCoins : trade.TheirCoins), coins.X + 10, coins.Y + 32, gold, .85f);
            Text((yours ? trade.YouAccepted : trade.TheyAccepted) ? "✓ ACCEPTED" : "AWAITING ACCEPTANCE", yours ? 55 : 420, 518, (yours ? trade.YouAccepted : trade.TheyAccepted) ? Color.MediumAquamarine : muted, .78f);
        }
        Button(new(55, 555, 180, 36), "CANCEL TRADE", false, .8f);
        // Label priority: a pending update, then your own acceptance, then the review window that
        // follows a change, and only then the accept prompt.
        Button(new(420, 555, 333, 36), tradePendingSequence > 0 ? "UPDATING OFFER…" : (trade.YouAccepted ? "WAITING FOR PARTNER" : (uiTime < tradeReviewAfter ? "REVIEW CHANGED OFFER" : "ACCEPT CURRENT OFFER")), trade.YouAccepted, .78f);
        WrappedText(tradeFeedback.Length > 0 ? tradeFeedback : "Changing either offer clears both acceptances.", new(55, 606, 696, 28), ink, .78f);
        Text("Drop coins anywhere here to offer them. Pick up your offers to remove them.", 55, 650, muted, .72f);
        return true;
    }
    /// <summary>
    /// Snapshots onlineSequence; if the action advanced it, the change went online and
    /// tradePendingSequence is set, which locks the modal. For example, 41 before and 42 after
    /// gives a pending value of 42. If nothing was sent and the action failed, the last campaign
    /// message or a fallback is shown.
    /// </summary>
    void TradeCommand(Func<bool> action) { long before = onlineSequence; tradeFeedback = ""; bool ok = action(); if (onlineSequence > before) tradePendingSequence = onlineSequence; else if (!ok) tradeFeedback = campaign.Messages.LastOrDefault() ?? "Offer could not be changed."; }
    bool ClickPlayerTrade(Point p)
    {
        if (modal != "player-trade" || playerTrade is not { } trade) return false;
        var w = campaign;
        // Held coins dropped anywhere inside the panel are added to the offer; while a change is
        // pending the click is swallowed and the coins stay held.
        if (heldCoins > 0 && TradeBounds.Contains(p)) { if (tradePendingSequence == 0) { long held = heldCoins; TradeCommand(() => w.AddTradeCoins(trade.Id, trade.Revision, held)); heldCoins = 0; } return true; }
        if (new Rectangle(726, 163, 34, 30).Contains(p)) { modal = ""; textFocus = ""; return true; }
        // Closing and cancelling are checked before the pending lock below, so both still work
        // while an update is in flight.
        if (new Rectangle(55, 555, 180, 36).Contains(p)) { w.CancelTrade(trade.Id); modal = ""; textFocus = ""; cursorItem = null; return true; }
        // While an update is pending, every other click is consumed.
        if (tradePendingSequence > 0) return true;
        if (ClickCoinPurse(p)) return true;
        // Coins held over a point outside the panel swallow the click, so they are not dropped
        // anywhere else.
        if (heldCoins > 0) return true;
        textFocus = "";
        if (new Rectangle(420, 555, 333, 36).Contains(p))
        {
            // Acceptance needs the drawn id and revision to match the current trade and the review
            // window to have passed, and it sends the revision that was actually drawn.
            if (displayedTradeId != trade.Id || displayedTradeRevision != trade.Revision || uiTime < tradeReviewAfter) tradeFeedback = "The offer changed. Review it before accepting.";
            else TradeCommand(() => w.AcceptTrade(trade.Id, displayedTradeRevision));
            return true;
        }
        // Clicking your coin box with an empty cursor records the amount in tradePickup and sets
        // the offered coins back to zero.
        if (TradeCoins(true).Contains(p) && cursorItem is null && trade.YourCoins > 0) { tradePickup = (trade.Id, "", 0, trade.YourCoins); TradeCommand(() => w.OfferTradeCoins(trade.Id, trade.Revision, 0)); return true; }
        var yourRows = trade.Yours.ToArray();
        for (int i = 0; i < 8; i++) if (PlayerOfferRow(true, i).Contains(p))
        {
            if (cursorItem is { } held)
            {
                // OfferTradeItem takes the new total, so the held count is added to the amount
                // already offered: 3 offered plus 2 dropped sends 5.
                if (held.Source != "pack") tradeFeedback = "Only items in your pack can be offered.";
                else { TradeCommand(() => w.OfferTradeItem(trade.Id, trade.Revision, held.Id, held.Count + trade.Yours.GetValueOrDefault(held.Id))); cursorItem = null; }
            }
            else if (i < yourRows.Length) { var item = yourRows[i]; tradePickup = (trade.Id, item.Key, item.Value, 0); TradeCommand(() => w.OfferTradeItem(trade.Id, trade.Revision, item.Key, 0)); }
            return true;
        }
        // Page buttons keep inventoryPage between 0 and BagPages - 1.
        if (new Rectangle(826, 804, 50, 25).Contains(p)) inventoryPage = Math.Max(0, inventoryPage - 1);
        if (new Rectangle(1185, 804, 50, 25).Contains(p)) inventoryPage = Math.Min(w.Hero.BagPages - 1, inventoryPage + 1);
        var items = Adventurer.DisplaySlots(w.Hero.Bag).Skip(inventoryPage * 8).Take(8).ToArray();
        for (int i = 0; i < items.Length; i++) if (CampaignSlot(i).Contains(p))
        {
            // Only the unoffered part can be picked up, capped by the slot's count: a slot of 10
            // with 12 in the bag and 5 offered yields 7.
            var entry = items[i]; int available = Math.Min(entry.Value, w.Hero.Bag.GetValueOrDefault(entry.Key) - trade.Yours.GetValueOrDefault(entry.Key));
            if (available > 0) PickCursorItem(entry.Key, "pack", available); else tradeFeedback = "That item is already in your offer.";
        }
        // Every click is consumed while the modal is open, even one that hits nothing.
        return true;
    }
    /// <summary>
    /// A grid of four columns on a 126 by 142 pitch; face 5 falls in column 1, row 1, at (736,
    /// 392).
    /// </summary>
    static Rectangle ProfileFaceBox(int i) => new(610 + (i % 4) * 126, 250 + (i / 4) * 142, 114, 120);
    /// <summary>
    /// During creation this reads the body chosen on the creation screen; otherwise it reads the
    /// hero's body.
    /// </summary>
    int ProfileBody => front == FrontScreen.Creation ? creationBody : campaign.Hero.Body;
    void OpenPortraitDesigner()
    {
        if (front != FrontScreen.Creation) return;
        // A negative creationProfileFace means no face has been picked yet, so the draft starts at
        // the creationClass value.
        draftProfileFace = creationProfileFace < 0 ? creationClass : creationProfileFace;
        draftProfileLook = creationProfileLook;
        textFocus = "";
        portraitDesignerOpen = true;
    }
    void DrawProfilePortrait(int body, int face, int look, Rectangle bounds)
    {
        // Look 1 selects the groomed sheet; if that texture is not loaded, nothing is drawn.
        string source = look == 1 ? "portraits-groomed-v16" : "portraits-v16";
        if (!campaignArt.TryGetValue(source, out var art)) return;
        // The manifest index runs 0 to 15, with women offset by 8, and the sheet is cut into four
        // columns. Woman face 5 gives 13, which is column 1, row 3.
        int manifest = (body == (int)BodyType.Woman ? 8 : 0) + Math.Clamp(face, 0, 7);
        var rows = ProfileOriginalRows;
        int row = manifest / 4;
        // Row bounds come from ProfileOriginalRows, scaled from a 1254-pixel reference height to
        // the texture's real height, with a 2-pixel inset on each edge.
        var source2 = new Rectangle(manifest % 4 * art.Width / 4 + 2, rows[row] * art.Height / 1254 + 2, art.Width / 4 - 4, (rows[row + 1] - rows[row]) * art.Height / 1254 - 4);
        ReadableTexture(art, bounds, source2, Color.White);
    }
    void DrawPortraitDesigner()
    {
        Fill(new(0, 0, 1280, 900), Color.Black * .80f);
        Panel(new(130, 120, 1020, 670), gold);
        Text("DESIGN YOUR PORTRAIT", 170, 155, gold, 1.35f);
        Text("Your profile picture · equipment stays on the Character screen", 170, 205, muted, .9f);
        DrawProfilePortrait(ProfileBody, draftProfileFace, draftProfileLook, new(170, 260, 390, 390));
        string[] names = ProfileBody == (int)BodyType.Woman ? FemaleFaceNames : MaleFaceNames;
        for (int i = 0; i < 8; i++)
        {
            Rectangle b = ProfileFaceBox(i); Panel(b, i == draftProfileFace ? gold : null);
            DrawProfilePortrait(ProfileBody, i, draftProfileLook, new(b.X + 3, b.Y + 3, b.Width - 6, 108));
            Text(names[i], b.X + 4, b.Bottom + 2, i == draftProfileFace ? gold : ink, .72f);
        }
        Text("FACE & COMPLEXION", 610, 222, gold, .85f);
        Text("HAIR & GROOMING", 610, 554, gold, .9f);
        Button(new(610, 585, 235, 42), "ORIGINAL LOOK", draftProfileLook == 0, .85f);
        Button(new(865, 585, 240, 42), "ALTERNATE LOOK", draftProfileLook == 1, .85f);
        Text("Authored hair colors, beards and scars vary by face and look.", 610, 644, muted, .72f);
        Text(names[draftProfileFace], 170, 670, gold, 1.15f);
        Button(ProfileCancel, "CANCEL");
        Button(ProfileSave, "USE PORTRAIT", true);
        Text("Your portrait is permanent once you create your character.", 170, 754, muted, .85f);
    }
    void ClickPortraitDesigner(Point p)
    {
        // Does nothing outside character creation.
        if (front != FrontScreen.Creation) return;
        for (int i = 0; i < 8; i++) if (ProfileFaceBox(i).Contains(p)) draftProfileFace = i;
        if (new Rectangle(610, 585, 235, 42).Contains(p)) draftProfileLook = 0;
        if (new Rectangle(865, 585, 240, 42).Contains(p)) draftProfileLook = 1;
        // Only saving copies the draft into the creation fields; cancelling leaves them unchanged.
        if (ProfileSave.Contains(p) && front == FrontScreen.Creation) { creationProfileFace = draftProfileFace; creationProfileLook = draftProfileLook; }
        if (ProfileSave.Contains(p) || ProfileCancel.Contains(p)) { portraitDesignerOpen = false; modal = ""; }
    }

    void UpdateQuestProgressCue()
    {
        // Outside play, the stored progress is cleared so that re-entering records a fresh
        // baseline instead of cueing.
        if (front != FrontScreen.Playing || campaign is not { } w) { questHeardHero = null; questHeardProgress.Clear(); return; }
        if (uiTime < nextQuestAudioPoll) return;
        // Polls at most four times per second.
        nextQuestAudioPoll = uiTime + .25;
        // A change of hero name makes this pass record a baseline only, with no cue.
        bool sameHero = questHeardHero == w.Hero.Name;
        bool advanced = false;
        var known = w.AcceptedQuests.Concat(w.CompletedQuests).ToHashSet();
        // Drops quests that are no longer accepted or completed.
        foreach (string stale in questHeardProgress.Keys.Where(name => !known.Contains(name)).ToArray()) questHeardProgress.Remove(stale);
        foreach (string name in known)
        {
            // Completion adds 100000, so finishing a quest counts as an advance even when its
            // progress count is unchanged.
            int progress = w.QuestProgress(name) + (w.CompletedQuests.Contains(name) ? 100_000 : 0);
            // Only quests heard on an earlier poll can trigger the cue, so a newly accepted quest
            // stays silent.
            if (sameHero && questHeardProgress.TryGetValue(name, out int heard) && progress > heard) advanced = true;
            questHeardProgress[name] = progress;
        }
        questHeardHero = w.Hero.Name;
        if (advanced) PlayAuthoredCue("quest-progress", .48f, priority: 3);
        if (uiTime < nextDistantCall) return;
        // The next distant call comes 35 + ((n * 17) % 31) seconds later, using the counter before
        // it is incremented: n = 0 gives 35, n = 1 gives 52 and n = 2 gives 38.
        nextDistantCall = uiTime + 35 + ((distantCallVariation++ * 17) % 31);
        // The timer is already rescheduled, so a call skipped here waits a full interval.
        if (w.InCombat || w.Map.IsWorldMap || PreserveIgnarethAudio(w.Depth)) return;
        // Picks creatures within 12 tiles on both axes, skipping any on the hero's own row or
        // column. The counter rotates among the first three by Id, and there may be none.
        var mob = w.Map.Mobs.Where(m => Math.Abs(m.Position.X - w.Position.X) is > 0 and <= 12 && Math.Abs(m.Position.Y - w.Position.Y) is > 0 and <= 12)
            .OrderBy(m => m.Id).Skip(distantCallVariation % 3).FirstOrDefault();
        // Pan follows the horizontal offset over 12, clamped to ±0.65; creatures without a voice
        // profile stay silent.
        if (mob is not null && reviewedVoiceProfiles.TryGetValue(mob.Kind, out var voice))
            PlayAuthoredCue(voice.CuePrefix + "-idle", .090f * voice.Gain, Math.Clamp((mob.Position.X - w.Position.X) / 12f, -.65f, .65f), 0, -.12f, true);
    }

    /// <summary>
    /// Returns false for an unknown scene; otherwise a failed check throws an Exception whose
    /// message is the check's name.
    /// </summary>
    bool SetupQuestPolishScene(string scene)
    {
        // Sets a public property through reflection; a missing property name makes the
        // null-forgiving access throw.
        void Set(object x, string name, object value) => x.GetType().GetProperty(name)!.SetValue(x, value);
        if (!QuestPolishScenes.Contains(scene)) return false;
        var w = campaign; w.Test("town"); int checks = 0;
        void Check(bool value, string name) { if (!value) throw new Exception(name); checks++; }
        // Builds a minimal WorldFrame whose only feedback is a single entry for the given
        // sequence.
        WorldFrame Frame(long seq, string text) => new(1, seq, 1, choice, StateCodec.Capture(w), w.Map, Array.Empty<Tile[]>(), Array.Empty<PlayerAppearance>(), new(), "", Array.Empty<string>(), null, null, null, null, null, new[] { new CommandFeedback(seq, text) }, null);
        if (scene == "polish-picker")
        {
            var anchor = new Tile(w.Position.X + 2, w.Position.Y);
            var creatures = w.Map.Mobs.Where(m => m.Alive).Take(3).ToArray();
            // Stacks up to three living creatures on the tile two east of the hero.
            foreach (var creature in creatures) { Set(creature, "Position", anchor); Set(creature, "Clock", 1000d); }
            w.RefreshOnlineVision();
            foreach (int zoom in new[] { 0, 1, 2 })
            {
                worldZoomIndex = zoom; targetPickerTile = anchor;
                for (int i = 0; i < creatures.Length; i++)
                {
                    // Reset on every pass because a successful portrait click clears the picker
                    // tile.
                    targetPickerTile = anchor;
                    var row = PickerRow(i);
                    Check(row.Left >= 40 && row.Right <= 790 && row.Top >= 90 && row.Bottom <= 670, "Picker stays in map");
                    Check(ClickTargetPicker(new(row.X + 16, row.Y + 16), 10 + i), "Portrait consumes the click");
                    Check(w.TargetId == creatures[i].Id && targetPickerTile is null, "Portrait targets exact stacked creature");
                }
            }
            worldZoomIndex = 1; targetPickerTile = anchor; sidebarTab = 1;
        }
        else if (scene == "polish-orbs")
        {
            w.Hero.Bag.Clear();
            foreach (string orb in new[] { "orb-black-lotus", "orb-echo", "orb-stillwater", "orb-asterfall" }) w.Hero.Bag[orb] = 1;
            w.Hero.Gear["Orb"] = "orb-black-lotus"; sidebarTab = 0;
            Set(w, "WarmedOrb", "orb-black-lotus"); Set(w, "OrbPreparation", 0d);
            Check(CampaignWorld.SelfOrb(w.EquippedOrb), "Lotus supports self activation");
        }
        else if (scene == "polish-homecoming")
        {
            w.Hero.Gear["Orb"] = "orb-asterfall"; Check(w.WarmOrb() && w.UseOrb(w.Position), "Real homecoming starts before visual capture"); sidebarTab = 3;
        }
        else if (scene == "polish-echo")
        {
            w.Hero.Gear["Orb"] = "orb-echo";
            foreach (var (m, i) in w.Map.Mobs.Take(3).Select((m, i) => (m, i))) { Set(m, "Position", new Tile(w.Position.X + 4 + i, w.Position.Y + 3)); Set(m, "Clock", 1000d); }
            Check(w.WarmOrb() && w.UseOrb(w.Position), "Echo starts before visual capture"); sidebarTab = 3;
        }
        else
        {
            BeginStoryDialogue("Sage Elowen", "You recount your deeds…");
            // Sequence 90 is tracked before its feedback arrives, so the reply replaces the
            // pending dialogue text.
            TrackFeedback(new(90, "TurnInQuest", []));
            ApplyScopedFeedback(Frame(90, "Elowen listens as you tell of the drowned halls. Your deeds are remembered."));
            Check(dialogueBody!.Contains("Your deeds are remembered"), "Confirmed quest reply replaces pending prose");
            // Sequence 91 is tracked and then a new conversation starts, so its late reply must
            // leave the new text untouched.
            TrackFeedback(new(91, "TurnInQuest", [])); modal = ""; RefreshFeedbackScope();
            BeginStoryDialogue("Another tale", "A different conversation.");
            ApplyScopedFeedback(Frame(91, "Old reply"));
            Check(dialogueBody == "A different conversation.", "Late reply cannot overwrite a new visit");
            // Leaves the confirmed reply on screen for capture.
            BeginStoryDialogue("Sage Elowen", "Elowen listens as you tell of the drowned halls. Your deeds are remembered.");
        }
        // Moves the pointer to (800, 880) and prints how many checks passed.
        cleanupPointer = new(800, 880); Console.WriteLine($"{scene}: {checks} native checks passed."); return true;
    }
}
