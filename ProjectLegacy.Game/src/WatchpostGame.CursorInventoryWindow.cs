/*
 * Draws NPC attention markers, plays creature and dungeon ambience cues, and runs the cursor-based
 * gear modal. Each frame the modal's draw methods rebuild `cursorTargets` through `CursorTarget`.
 * `PickCursorItem` lifts an item onto `cursorItem`. `PlaceCursorItem` validates and applies the
 * move through the campaign. Offline it completes at once; online it records
 * `cursorPendingSequence` until `CompleteCursorInventory` sees that sequence acknowledged.
 * `UpdateCursorInventory` re-clamps the held count every frame, and `CancelCursorInventory` backs
 * out whichever selection is active.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using Attribute = ProjectLegacy.Simulation.Campaign.Attribute;
namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Marks an NPC that wants attention with a box beside its feet, set higher for the king. Quest
    /// and conversation states get an orange glowing star; any other non-None state gets a blue
    /// halo with a question mark.
    /// </summary>
    void DrawNpcAttention(Resident npc, Point feet)
    {
        var attention = campaign!.AttentionFor(npc); if (attention == NpcAttention.None) return;
        var h = new Rectangle(feet.X + 28, feet.Y - (npc.Role == "king" ? 62 : 40), 22, 24);
        if (attention is NpcAttention.QuestAvailable or NpcAttention.Conversation)
        {
            var c = h.Center;
            // Three translucent discs of radius 14, 11 and 8 overlap, so the glow gets stronger
            // toward the centre. Each disc is drawn as 1-pixel rows whose half-width is
            // sqrt(r²−i²); for example r=14, i=10 gives half 9, a 19-pixel row.
            for (var r = 14; r >= 8; r -= 3)
                for (var i = -r; i <= r; i++)
                {
                    var half = (int)Math.Sqrt(r * r - i * i);
                    Fill(new Rectangle(c.X - half, c.Y + i, half * 2 + 1, 1), new Color(255, 100, 0) * 0.09f);
                }
            for (var i = -9; i <= 9; i++)
            {
                // Integer division shapes a diamond: i=0 gives half 3, i=±3 gives 2, and i=±9
                // gives 0. The dark row is one pixel wider on each side, which gives the diamond
                // an outline.
                var half = Math.Max(0, (9 - Math.Abs(i)) / 3);
                Fill(new Rectangle(c.X - half - 1, c.Y + i, half * 2 + 3, 1), new Color(125, 48, 0));
                Fill(new Rectangle(c.X - half, c.Y + i, half * 2 + 1, 1), new Color(255, 145, 15));
            }
            // A wide horizontal bar and a small bright centre turn the diamond into a four-pointed
            // star.
            Fill(new Rectangle(c.X - 8, c.Y - 1, 17, 3), new Color(255, 153, 20));
            Fill(new Rectangle(c.X - 1, c.Y - 2, 3, 5), new Color(255, 235, 155));
        }
        else
        {
            Halo(new Vector2(h.Center.X, h.Center.Y), 38, new Color(30, 135, 255) * 0.7f);
            // The same glyph is drawn twice, one pixel apart, so the dark copy acts as a drop
            // shadow.
            Text("?", h.X + 5, h.Y + 2, new Color(12, 43, 89), 1.2f);
            Text("?", h.X + 6, h.Y + 1, new Color(112, 216, 255), 1.2f);
        }
    }
    /// <summary>
    /// Chooses between two soundscape paths. Whichever path is not running has its region marker
    /// reset to -1, so switching back forces that path to reinitialise.
    /// </summary>
    void UpdateCreatureSoundscape()
    {
        var ignareth = PreserveIgnarethAudio(campaign!.Depth);
        if (!ignareth) heardRegion = -1;
        if (!ignareth) { UpdateReviewedCreatureSoundscape(); return; }
        reviewedHeardRegion = -1;
        var w = campaign!;
        // When the world instance or depth changes, remembered mob states are cleared. The first
        // idle cue is scheduled 5 s later, the first dungeon detail 7 s later, and polling
        // restarts at once.
        if (!ReferenceEquals(heardWorld, w) || heardRegion != w.Depth)
        {
            heardWorld = w; heardRegion = w.Depth; creatureVoices.Clear();
            nextCreatureIdle = uiTime + 5; nextDungeonDetail = uiTime + 7; nextCreaturePoll = 0;
        }
        // Mobs are polled at most every 0.1 s of UI time, and each poll may play at most two cues.
        if (uiTime < nextCreaturePoll) return;
        nextCreaturePoll = uiTime + 0.1;
        var cueBudget = 2;
        foreach (var mob in w.Map.Mobs)
        {
            // Here `changed` is true when this mob was recorded on an earlier poll. A mob seen for
            // the first time plays no action cue, and its last-line time starts at -100 so its
            // first real cue is not throttled.
            var changed = creatureVoices.TryGetValue(mob.Id, out var previous);
            var lastLine = changed ? previous.LastLine : -100;
            // A cue counts as audible only if some footprint tile is in the visible set and the
            // mob is within 8 tiles.
            var visible = mob.Footprint().Any(w.Visible.Contains) && mob.DistanceTo(w.Position) <= 8;
            string? action = null;
            if (changed)
            {
                // Checks are ordered so death wins over everything else. Entering Pursuing or
                // WindingUp counts as an attack, and a health drop counts as hurt.
                if (previous.Health > 0 && !mob.Alive) action = "death";
                else if (mob.Alive && mob.State != previous.State && mob.State is Behavior.Pursuing or Behavior.WindingUp) action = "attack";
                else if (mob.Alive && mob.Health < previous.Health) action = "hurt";
                else if (mob.Alive && mob.State == Behavior.Pursuing && previous.State != Behavior.Pursuing) action = "attack";
            }
            // Non-death cues are throttled to one every 0.9 s per mob; a death cue ignores the
            // throttle but still needs budget. `lastLine` moves only when a cue actually played.
            if (visible && cueBudget > 0 && action is not null && (action == "death" || uiTime - lastLine > .9))
                if (PlayCreatureCue(mob, action, .8f)) { lastLine = uiTime; cueBudget--; }
            // The record is written every poll, even for unseen mobs, so the next poll compares
            // against current health and state.
            creatureVoices[mob.Id] = (mob.Health, mob.State, lastLine);
        }
        var living = w.Map.Mobs.Select(mob => mob.Id).ToHashSet();
        // Records for mobs that have left the map are dropped. `ToArray` is needed so the
        // dictionary is not modified while its keys are enumerated.
        foreach (var stale in creatureVoices.Keys.Where(id => !living.Contains(id)).ToArray()) creatureVoices.Remove(stale);
        if (uiTime >= nextCreatureIdle)
        {
            // Picks the nearest living mob that is idle or patrolling.
            var quietCharacter = w.Map.Mobs.Where(mob => mob.Alive && mob.State is Behavior.Idle or Behavior.Patrol).OrderBy(mob => mob.DistanceTo(w.Position)).FirstOrDefault();
            if (!w.InCombat && quietCharacter is not null && PlayCreatureCue(quietCharacter, "idle", .38f))
            {
                // The indexer cannot miss: this mob is in the map, so the loop above just stored
                // its record. Stamping `lastLine` also delays that mob's next non-death cue by 0.9
                // s.
                var voice = creatureVoices[quietCharacter.Id];
                creatureVoices[quietCharacter.Id] = (voice.Health, voice.State, uiTime);
            }
            // The post-increment varies the gap between 10 and 17 s. For example, a
            // `soundVariation` of 13 gives 10 + 13 % 8 = 15 s.
            nextCreatureIdle = uiTime + 10 + soundVariation++ % 8;
        }
        if (uiTime >= nextDungeonDetail)
        {
            // Depths 2 and 4 always rumble. Elsewhere a chain sound plays when `soundVariation` is
            // a multiple of 3, otherwise a drip. The next detail comes 12–21 s later.
            if (!bypassAmbience && HasAmbientDungeonDetails(w.Map))
                PlayAuthoredCue(w.Depth is 2 or 4 ? "cave-rumble" : soundVariation % 3 == 0 ? "dungeon-chain" : "cave-drip", .3f, 0, 0, 0, true);
            nextDungeonDetail = uiTime + 12 + soundVariation++ % 10;
        }
    }
    /// <summary>
    /// Builds a cue name from the creature's profile and the action, e.g. profile-hurt. Attack cues
    /// are replaced by an effect sound when `IgnarethAttack` maps to one. The method returns false
    /// when the mob's kind has no profile.
    /// </summary>
    bool PlayCreatureCue(Creature mob, string action, float gain = .8f)
    {
        if (!creatureProfiles.TryGetValue(mob.Kind, out var profile)) return false;
        var effectCue = mob.IgnarethAttack switch { "breath" => "dragon-breath", "buffet" or "tail" => "dragon-wing", "slam" => "rockfall", _ => null };
        var cue = profile + "-" + action; if (action == "attack" && effectCue is not null) cue = effectCue;
        var dx = mob.Position.X - campaign!.Position.X;
        var distance = mob.DistanceTo(campaign.Position);
        // Volume fades linearly with distance and is silent from 11 tiles. Pan is dx/8 clamped to
        // ±0.8, so dx=4 pans 0.5 to the right.
        return PlayAuthoredCue(cue, gain * Math.Clamp(1 - distance / 11, 0, 1), Math.Clamp(dx / 8f, -.8f, .8f), action == "death" ? 2 : 1, 0, false);
    }
    /// <summary>
    /// Reading returns the text only within 5 s of the last set; each set, including an empty one,
    /// restarts that window.
    /// </summary>
    private string cursorFeedback { get => uiTime < cursorFeedbackUntil ? cursorFeedbackText : ""; set { cursorFeedbackText = value; cursorFeedbackUntil = uiTime + 5; } }
    private bool CursorInventoryOpen => modal is "inventory" or "character" or "rings" or "belt";

    /// <summary>
    /// Tabs are 137 px wide at a 144 px pitch, so tab 0 starts at x 55 and tab 4 at x 631.
    /// </summary>
    static Rectangle CursorTab(int i) => new(55 + i * 144, 193, 137, 32);
    /// <summary>
    /// Slot boxes use fixed screen positions. Ranged and Focus share one box, and any unlisted slot
    /// falls back to the Necklace position.
    /// </summary>
    static Rectangle CursorGearBox(string slot) => slot switch
    {
        "Orb" => new(576, 247, 192, 52), "Ranged" or "Focus" => new(576, 620, 192, 52), "Ammo" => new(576, 680, 192, 52),
        "Necklace" => new(576, 504, 192, 52), "Lantern" => new(55, 247, 192, 52),
        "Head" => new(324, 247, 176, 52), "Feet" => new(324, 651, 176, 52), "Chest" => new(576, 318, 192, 52),
        "Legs" => new(576, 380, 192, 52), "Off hand" => new(576, 442, 192, 52),
        "Arms" => new(55, 318, 192, 52), "Bracers" => new(55, 380, 192, 52),
        "Main hand" => new(55, 442, 192, 52), "Hands" => new(55, 504, 192, 52),
        "Bag" => new(55, 620, 192, 52),
        _ => new(576, 504, 192, 52)
    };
    /// <summary>
    /// Records a clickable region for this frame. Only occupied targets get an inspection tooltip.
    /// </summary>
    void CursorTarget(Rectangle box, string location, string? item, int count = 1)
    {
        cursorTargets.Add((box, location, item, count));
        if (item is not null) Inspectable(box, item);
    }
    void PickCursorItem(string id, string source, int count)
    {
        if (campaign is null || count <= 0) return;
        // Bags and the recall ring worn in a ring setting cannot be lifted; feedback explains why
        // and the cursor stays empty.
        if (Catalog.Items[id].Slot == "Bag") { cursorFeedback = "Your one backpack stays equipped. Edrin offers upgrade quests."; return; }
        if (source.StartsWith("ring:") && id == "recall-ring") { cursorFeedback = "Recall rings stay bound. Use the Recall panel on the right to recall or unbind the ring."; return; }
        var keyboard = Keyboard.GetState();
        // Holding either Shift key lifts a single item instead of the whole count.
        cursorItem = new(id, source, keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift) ? 1 : count);
        abilityCursor = null;
        campaign.CancelMove();
        cursorFeedback = "";
    }
    void PlaceCursorItem(string destination, string target)
    {
        // Only one placement may be in flight; clicks are ignored until the pending one is
        // acknowledged or cancelled.
        if (cursorItem is null || campaign is null || cursorPendingSequence != 0) return;
        var item = cursorItem;
        cursorCompletionMessage = "Item placed.";
        // Dropping lantern oil from the pack onto the lantern slot refills the lantern instead of
        // moving the oil. The cursor clears only if the refill request succeeds.
        if (item.Id == "lantern-oil" && item.Source == "pack" && destination == "gear:Lantern")
        {
            if (RequestLanternRefill())
                cursorItem = null;
            return;
        }
        var overflow = 0;
        // Moving into a belt pocket from anywhere but that same pocket stores only what fits, and
        // the rest becomes overflow. For example, with a limit of 10, holding 7 onto a pocket with
        // 6 stores 4 and leaves 3 overflow.
        if (destination.StartsWith("belt:") && item.Source != "belt:" + item.Id)
        {
            var stored = Math.Min(item.Count, Adventurer.BeltStackLimit - campaign.Hero.Belt.GetValueOrDefault(item.Id));
            if (stored <= 0) { cursorFeedback = "That belt pocket is full."; return; }
            overflow = item.Count - stored;
            item = item with { Count = stored };
        }
        var error = campaign.InventoryPlacementError(item.Id, item.Count, item.Source, destination, target);
        // Any non-empty error string means the move is refused before anything changes.
        if (error.Length > 0) { cursorFeedback = error; Reject(); return; }
        cursorAfterPlacement = overflow > 0 ? new(item.Id, item.Source, overflow) : null;
        // The serial is snapshotted before placing; `FinishCursorPlacement` treats a changed
        // serial as proof that the placement took effect.
        cursorPendingSerial = campaign.InventoryPlacementSerial;
        if (!campaign.PlaceInventoryItem(item.Id, item.Count, item.Source, destination, target))
        {
            cursorFeedback = campaign.Messages.LastOrDefault() ?? "Placement was refused.";
            return;
        }
        // Online, the result is judged only after the server acknowledges `onlineSequence`;
        // offline it is judged immediately.
        if (Online) { cursorPendingSequence = onlineSequence; cursorFeedback = "Placing item…"; }
        else FinishCursorPlacement();
    }
    void FinishCursorPlacement()
    {
        if (campaign is null) return;
        // On success the cursor keeps only the belt overflow, if any. Otherwise the campaign's
        // latest message explains the failure and the held item stays selected.
        if (campaign.InventoryPlacementSerial != cursorPendingSerial)
        {
            cursorItem = cursorAfterPlacement;
            cursorFeedback = cursorItem is null ? cursorCompletionMessage : "Some items remain selected; choose where to place them.";
        }
        else cursorFeedback = campaign.Messages.LastOrDefault() ?? "The item could not be placed.";
        cursorPendingSequence = 0; cursorAfterPlacement = null;
    }
    void CompleteCursorInventory(long acknowledged)
    {
        // Acknowledgements at or past the pending sequence complete it; later duplicates do
        // nothing because the sequence is reset to 0.
        if (cursorPendingSequence != 0 && acknowledged >= cursorPendingSequence) FinishCursorPlacement();
    }
    /// <summary>
    /// Cancels one thing per call, in priority order: bank coin or quantity entry, disposal, trade
    /// pickup, held coins, then the cursor item. It returns false only when none of these is
    /// active.
    /// </summary>
    bool CancelCursorInventory()
    {
        if (bankCoinSource >= 0 || bankQuantitySource >= 0) { CancelBankCoins(); return true; }
        if (disposalItem is not null) { disposalItem = null; return true; }
        if (tradePickup is not null) { tradePickup = null; cursorFeedback = "Selection cancelled; the offer change will still finish."; return true; }
        if (heldCoins > 0) { heldCoins = 0; cursorFeedback = "Coin selection cancelled."; return true; }
        if (cursorItem is null && cursorPendingSequence == 0) return false;
        var awaitingServer = cursorPendingSequence != 0;
        // Clearing `cursorPendingSequence` means a later acknowledgement will not call
        // `FinishCursorPlacement`, though the sent move still happens.
        cursorItem = null; cursorAfterPlacement = null; cursorPendingSequence = 0;
        cursorFeedback = awaitingServer ? "Selection cancelled; the placement already sent will still finish." : "Selection cancelled. No item moved.";
        return true;
    }

    void UpdateCursorInventory(KeyboardState keyboard, MouseState mouse)
    {
        // Leaving play or dying drops every cursor state.
        if (front != FrontScreen.Playing || campaign is null || campaign.Hero.Health <= 0) { cursorItem = null; cursorPendingSequence = 0; cursorAfterPlacement = null; return; }
        if (cursorItem is null || cursorPendingSequence != 0) return;
        var available = campaign.InventoryItemCount(cursorItem.Source, cursorItem.Id);
        if (available <= 0) { cursorItem = null; cursorFeedback = "The selected item is no longer there."; return; }
        // Non-stackable items are capped at 1 regardless of how many the source holds.
        if (!Catalog.Items[cursorItem.Id].Stackable) available = 1;
        var changed = Math.Min(cursorItem.Count, available);
        if (IsActive && mouse.ScrollWheelValue != previousMouse.ScrollWheelValue)
            changed = Math.Clamp(changed + Math.Sign(mouse.ScrollWheelValue - previousMouse.ScrollWheelValue), 1, available);
        cursorItem = cursorItem with { Count = changed };
    }
    bool DrawCursorInventoryModal()
    {
        if (!CursorInventoryOpen) return false;
        // Targets are cleared and rebuilt on every draw, so click handling must run against the
        // current frame's layout.
        var world = campaign!; var hero = world.Hero; sidebarTab = 0; cursorTargets.Clear();
        Panel(new Rectangle(40, 130, 744, 704), gold); Text("GEAR & BELONGINGS", 55, 151, gold, 1.2f); Button(CursorClose, "X", false, .8f);
        var tabs = new[] { "EQUIPMENT", "RINGS", "BELT", "ATTRIBUTES", "SKILLS" };
        for (var i = 0; i < tabs.Length; i++) Button(CursorTab(i), tabs[i], i == CursorTabIndex(), .73f);
        if (modal == "rings") DrawCursorRings();
        else if (modal == "belt") DrawCursorBelt();
        else if (cursorSkills) DrawCharacterSkills();
        else if (cursorAttributes) DrawCursorAttributes();
        else
        {
            // A GM skin takes precedence; the dressed hero is drawn only when no GM skin was
            // drawn.
            if (!DrawGmSkin(world.GmSkin, new(258, 323, 305, 304), 0)) DrawDressedCharacter(hero, new(258, 315, 305, 320), 0);
            // Rings are skipped here because they have their own tab. The ammo label appends the
            // equipped ammo count.
            foreach (var gear in hero.Gear.Where(p => p.Key != "Ring"))
            {
                var box = CursorGearBox(gear.Key); Panel(box); Text(gear.Key, box.X + 8, box.Y + 4, muted, .7f);
                GearItemLabel(gear.Value is null ? "Empty" : Catalog.Items[gear.Value].Name + (gear.Key == "Ammo" ? $" ×{world.EquippedAmmoCount}" : ""), box);
                CursorTarget(box, "gear:" + gear.Key, gear.Value);
            }
            // The armour and weight summary shares space with feedback and is shown only when
            // nothing is held and no feedback is current.
            if (cursorItem is null && string.IsNullOrEmpty(cursorFeedback))
            {
                Text($"Armor {hero.Armor} / Weapon {hero.WeaponPower}", 270, 750, gold, .78f);
                Text($"Weight {world.CarriedWeight:0.#}/{hero.CarryCapacity:0} lb", 270, 774, muted, .74f);
            }
        }
        DrawCursorFooter();
        return true;
    }

    /// <summary>
    /// Follows the same precedence as the draw branches: rings, belt, skills, attributes, then
    /// equipment.
    /// </summary>
    int CursorTabIndex() => modal == "rings" ? 1 : modal == "belt" ? 2 : cursorSkills ? 4 : cursorAttributes ? 3 : 0;
    void DrawCursorRings()
    {
        var hero = campaign!.Hero; Text("THE RING CASKET", 76, 244, gold, 1.1f); Text("Place a ring from your pack into a setting.", 344, 247, ink, .88f);
        var casket = new Rectangle(55, 278, 708, 324); Fill(new Rectangle(casket.X + 5, casket.Y + 6, casket.Width, casket.Height), Color.Black * .5f);
        Fill(casket, new(111, 73, 35)); Fill(new Rectangle(58, 281, 702, 318), new(190, 146, 76)); Fill(new Rectangle(60, 283, 698, 314), new(49, 31, 22));
        Fill(new Rectangle(66, 289, 686, 302), new(22, 38, 32));
        for (var y = 291; y < 589; y += 5) DrawLine(new(68, y), new(750, y), new Color(41, 58, 45) * .35f, 1);
        DrawLine(new(78, 438), new(740, 438), new Color(156, 119, 61) * .7f, 1);
        foreach (var x in new[] { 68, 750 }) foreach (var y in new[] { 290, 590 }) { Ring(new(x, y), 6, gold, 1); Fill(new Rectangle(x - 2, y - 2, 4, 4), gold); }
        // Ten settings sit in two rows of five. Setting 7 falls in column 2, row 1, which puts its
        // box at (341, 442).
        for (var i = 0; i < 10; i++)
        {
            var box = new Rectangle(55 + (i % 5) * 143, 284 + (i / 5) * 158, 136, 145);
            var center = new Vector2(box.Center.X, box.Center.Y);
            var filled = hero.Rings[i] is not null;
            var hovered = box.Contains(pointerPosition);
            DrawRingSetting(center, hovered);
            if (filled) { var item = hero.Rings[i]!; SkillArt(Catalog.Items[item].Icon, new Rectangle(box.Center.X - 29, box.Center.Y - 29, 58, 58)); }
            // Empty settings still register a target so rings can be dropped into them.
            CursorTarget(box, "ring:" + i, hero.Rings[i]);
        }
        Text("TEN SETTINGS  ·  ONE FOR EACH FINGER", 76, 624, gold, .9f);
        WrappedText("Click a worn ring to lift it. Use the Recall panel to recall immediately or safely unbind a ring.", new(76, 655, 660, 56), ink, .9f);
    }
    void DrawCursorBelt()
    {
        Text("Three pockets · ten matching potions in each", 55, 247, ink, .92f);
        for (var i = 0; i < 3; i++)
        {
            // Each of the three pockets holds one fixed potion kind from `BeltKinds`.
            var potion = Adventurer.BeltKinds[i]; var count = campaign!.Hero.Belt.GetValueOrDefault(potion);
            var pocket = new Rectangle(55 + i * 240, 307, 224, 270);
            Panel(pocket); BeltPocketArt(i, count, new Rectangle(pocket.X + 30, pocket.Y + 30, 165, 155));
            Text(Catalog.Items[potion].Name, pocket.X + 14, pocket.Y + 196, gold, .78f); Text($"{count} / 10", pocket.X + 14, pocket.Y + 230, ink, .9f);
            // An empty pocket registers a null item so it can receive potions. An occupied one
            // passes its full count so lifting takes the whole stack.
            CursorTarget(pocket, "belt:" + potion, count > 0 ? potion : null, count);
        }
        WrappedText("Pick a stack from your pack, adjust the quantity below, then click its pocket. Pick a pocket to return potions to your pack.", new(55, 615, 700, 78), ink, .88f);
    }
    void DrawCursorAttributes()
    {
        var h = campaign!.Hero; Text($"{h.Name} · {h.Class} · Level {h.Level}", 55, 250, gold, .96f);
        for (var i = 0; i < 6; i++)
        {
            // Indexes 0–5 are cast to `Attribute`. The format shows an explicit sign, e.g. +2, -1
            // or 0.
            var attribute = (Attribute)i; Text($"{attribute}: {h.Score(attribute)} ({h.Modifier(attribute):+0;-0;0})", 65, 315 + i * 48, ink, .85f);
            Button(AttributeIncreaseButton(i), $"+ {h.StatCost(attribute)} POINTS", false, .72f);
        }
        Panel(new(465, 291, 290, 328)); Text("RESISTANCES", 482, 303, gold, .88f);
        // Each pair maps an internal resistance key to its label; arcane is shown as Magic.
        var elements = new[] { ("fire","Fire"),("ice","Ice"),("lightning","Lightning"),("poison","Poison"),("arcane","Magic"),("shadow","Shadow"),("death","Death"),("curse","Curse"),("disease","Disease") };
        for (var i=0;i<elements.Length;i++){Text(elements[i].Item2,482,340+i*27,ink,.82f);Text($"{h.Resistance(elements[i].Item1)}%",687,340+i*27,gold,.82f);}
        Text($"Spell Ward: {h.SpellWard}% / 20%",482,592,gold,.78f); Text($"Unspent stats: {h.StatPoints} · Training points: {h.TrainingPoints}",80,623,gold,.88f); Text($"Death scars: {h.DeathScars} (-{h.ScarPenalty} primary / Constitution)",80,659,muted,.82f);
    }
    /// <summary>
    /// Buttons share the 48 px row pitch of the attribute text and start 10 px above each row.
    /// </summary>
    static Rectangle AttributeIncreaseButton(int index) => new(315, 305 + index * 48, 130, 38);
}
