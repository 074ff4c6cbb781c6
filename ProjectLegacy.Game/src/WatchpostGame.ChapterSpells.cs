/*
 * Draws the campaign's spell effects and handles several screens of the game: the ring casket, the
 * picker for creatures that share a tile, the buff strip, loot cards, and moving between the lobby
 * and play. Spell drawing is driven by the campaign's current effect: its key, its icon and how
 * much time it has left. The ring and picker screens each pair a Draw method with a Click method,
 * and they talk through shared fields such as selectedPackRing, targetPickerTile and modal. The
 * lobby methods move characters between the roster list and the active campaign, and they send
 * work to the server through OnlineWork when playing online.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

/// <summary>The playable desktop adventure.</summary>
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Splits the path into nine straight segments and shifts each inner joint sideways by a sine
    /// of step times seed. Step 9 gets no shift, so the bolt always ends exactly on `to`. The same
    /// seed gives the same zigzag every frame. Each segment is drawn as a wide tinted glow at 60%
    /// with a thin white core on top.
    /// </summary>
    private void Lightning(Vector2 from, Vector2 to, Color tint, int seed)
    {
        Vector2 previous = from;
        for (int step = 1; step <= 9; step++)
        {
            Vector2 current = Vector2.Lerp(from, to, step / 9f);
            if (step < 9) current.X += MathF.Sin(step * seed * 1.71f) * 13f;
            DrawLine(previous, current, tint * 0.6f, 7); DrawLine(previous, current, Color.White, 2);
            previous = current;
        }
    }
    /// <summary>
    /// Returns false only when the current effect is not magic; every other case reports the effect
    /// as drawn. Branches are tried in order and the first one that matches returns.
    /// </summary>
    private bool DrawChapterSpell()
    {
        var world = campaign; if (!world.EffectIsMagic) return false;
        Point sourcePoint = CampaignPoint(world.EffectFrom), targetPoint = CampaignPoint(world.EffectTo);
        var source = new Vector2(sourcePoint.X + 40, sourcePoint.Y + 35);
        var target = new Vector2(targetPoint.X + 40, targetPoint.Y + 40);
        // The lotus uses its own 1.8 second clock. With 0.9 s remaining, progress is 1 - 0.9/1.8 =
        // 0.5.
        if (world.EffectKey == "orb-black-lotus")
        { DrawLotusRelease(target, MathHelper.Clamp(1f - (float)world.EffectRemaining / 1.8f, 0f, 1f)); return true; }
        // These keys draw nothing here but still return true.
        if (world.EffectKey is "orb-rime" or "orb-thunderhead" or "wizard-lightning-storm" or "thaumaturge-tempest") return true;
        // The phase runs from 0 to 1 over the last 0.7 s of the effect. With 0.35 s left it is
        // 0.5, and it is clamped at 0 while more than 0.7 s remains.
        float phase = MathHelper.Clamp(1f - (float)(world.EffectRemaining / 0.7), 0f, 1f);
        string icon = world.EffectIcon ?? "missile";
        // The signature is drawn under every icon handled below, including the default missile.
        DrawSpellSignature(world.EffectKey, target, phase);
        // If the veil texture is missing, "veil-ward" matches no later branch and falls through to
        // the three-bolt missile at the end.
        if (icon == "veil-ward" && campaignArt.TryGetValue("spell-veil-ward-v7", out var veil))
        {
            // The veil grows from 105 to 123 pixels by phase 0.2. It holds at 82% opacity until
            // phase 0.75, then fades to zero at phase 1.
            float inT = MathF.Min(1, phase * 5), outT = MathF.Min(1, (1 - phase) * 4) * .82f, size = 105 + 18 * inT;
            sprites.Draw(veil, target - new Vector2(0, 13), null, Color.White * outT, 0, new Vector2(veil.Width / 2f, veil.Height / 2f), new Vector2(size / veil.Width, size / veil.Height), SpriteEffects.None, 0);
            Ring(target + new Vector2(0, 24), 20 + inT * 8, Color.MediumPurple * outT, .45f, 2); return true;
        }
        if (icon is "area-poison-cloud" or "area-whirlwind")
        { Ring(target, 20 + phase * 42, icon == "area-poison-cloud" ? Color.YellowGreen : Color.LightSteelBlue, 1f, 2); return true; }
        if (icon == "rime-spear")
        {
            // The spear head reaches the target at phase 0.625 (1/1.6). The direction is
            // normalized only when it has length, because a zero vector would turn into NaN.
            var head = Vector2.Lerp(source, target, MathF.Min(1, phase * 1.6f)); var aim = target - source; if (aim.LengthSquared() > 0) aim.Normalize();
            DrawLine(head - aim * 48, head + aim * 12, Color.LightCyan, 7); DrawLine(head - aim * 45, head + aim * 16, Color.White, 2);
            Halo(head, 35, Color.CornflowerBlue * .7f); if (phase > .6f) Ring(target, 10 + (phase - .6f) * 100, Color.LightCyan, 1, 3); return true;
        }
        if (icon == "glass-prison")
        {
            for (int i = 0; i < 6; i++)
            {
                // Six shards sit on an ellipse 28 wide and 13 tall, set 15 pixels below the
                // target. They reach their full height of 60 at phase 1/3 and lean slightly
                // inward.
                float angle = i * MathF.PI * 2 / 6; var bottom = target + new Vector2(MathF.Cos(angle) * 28, MathF.Sin(angle) * 13 + 15); var top = bottom - new Vector2(MathF.Cos(angle) * 8, 60 * MathF.Min(1, phase * 3));
                DrawLine(bottom, top, Color.MediumPurple, 5); DrawLine(bottom + new Vector2(2, 0), top + new Vector2(2, 0), Color.LightCyan, 2);
            }
            Ring(target + new Vector2(0, 12), 34, Color.CornflowerBlue, 1, 3); return true;
        }
        if (icon == "comet")
        {
            // The comet starts 110 left of the target and 150 above it, and lands at phase 0.667.
            var start = target + new Vector2(-110, -150); var head = Vector2.Lerp(start, target, MathF.Min(1, phase * 1.5f));
            SkillArt("comet", new Rectangle((int)head.X - 45, (int)head.Y - 45, 90, 90));
            // From phase 0.55 the impact flash grows from 80 to about 228 pixels while fading to
            // 0.55 opacity.
            if (phase > .55f) Vfx(3, target, 80 + (phase - .55f) * 330, 80 + (phase - .55f) * 330, 0, 1 - (phase - .55f));
            // Rays run from radius 10 out to (phase - 0.5) * 150, which is 75 at phase 1.
            if (phase > .55) for (int i = 0; i < 16; i++) { float a = i * MathF.PI * 2 / 16; var dir = new Vector2(MathF.Cos(a), MathF.Sin(a)); DrawLine(target + dir * 10, target + dir * (phase - .5f) * 150, Color.LightCyan, 3); }
            return true;
        }
        // Seed 3 is fixed, so both icons share one unchanging bolt shape.
        if (icon is "bolt" or "storm") { Lightning(source, target, Color.CornflowerBlue, 3); Halo(target, 60, Color.LightSkyBlue * .7f); return true; }
        if (icon is "fire" or "fireball")
        {
            Vector2 head = Vector2.Lerp(source, target, MathF.Min(1, phase * 1.6f));
            // Trail halos are drawn from oldest to newest so the brighter ones land on top. The
            // oldest, i = 8, sits at 44% of the way to the head, has radius 30 and 36% strength.
            for (int i = 8; i >= 0; i--) { Vector2 point = Vector2.Lerp(source, head, 1 - i * .07f); Halo(point, 14 + i * 2, Color.OrangeRed * (1 - i * .08f)); }
            Halo(head, 45, Color.Gold);
            if (phase > .6) Ring(target, 12 + (phase - .6f) * 100, Color.OrangeRed, 1, 5);
            return true;
        }
        // Eight spikes start 12 pixels out and reach 55 pixels by phase 1.
        if (icon is "ice" or "ice-storm") { for (int i = 0; i < 8; i++) { float a = i * MathF.PI * 2 / 8; DrawLine(target + new Vector2(MathF.Cos(a), MathF.Sin(a)) * 12, target + new Vector2(MathF.Cos(a), MathF.Sin(a)) * (20 + phase * 35), Color.LightCyan, 3); } Ring(target, 20 + phase * 22, Color.CornflowerBlue, 1, 2); return true; }
        if (icon is "aegis" or "evade" or "fire-ring" or "focusspell" or "mend" or "holy" or "pet")
        {
            // Healing icons are pale gold, the fire ring is orange, and the rest are aquamarine.
            Color gild = icon is "mend" or "holy" ? Color.LightGoldenrodYellow : icon == "fire-ring" ? Color.Orange : Color.MediumAquamarine;
            Ring(target, 15 + phase * 36, gild, 1, 3);
            if (icon is "aegis" or "fire-ring") DrawCompleteWard(target, phase, gild);
            if (icon is "mend" or "holy") Vfx(6, target - new Vector2(0, phase * 15), 60, 95, 0, .8f);
            // Six halos circle at radius 30 and turn 2 radians over the effect.
            for (int i = 0; i < 6; i++) { float a = i * MathF.PI * 2 / 6 + phase * 2; var q = target + new Vector2(MathF.Cos(a), MathF.Sin(a)) * 30; Halo(q, 12, gild); }
            if (icon == "holy") DrawLine(source, target, gild, 5);
            if (icon == "mend") { DrawLine(target - new Vector2(0, 20), target + new Vector2(0, 20), gild, 5); DrawLine(target - new Vector2(20, 0), target + new Vector2(20, 0), gild, 5); }
            return true;
        }
        if (icon is "drain" or "poison" or "stun")
        {
            Color serpent = icon == "poison" ? Color.YellowGreen : Color.MediumPurple;
            if (icon == "drain") Vfx(7, target, 85, 80, 0, .8f);
            // For drain the sixteen beads run from the target back to the source; the other two
            // icons run toward the target. The sine term moves the wave along as the phase
            // advances.
            for (int i = 0; i < 16; i++) { float travel = i / 15f; var p = Vector2.Lerp(icon == "drain" ? target : source, icon == "drain" ? source : target, travel); p.Y += MathF.Sin(travel * 15 - phase * 10) * 12; Halo(p, 12, serpent * .7f); }
            Ring(target, 25 * phase, serpent, 1, 3);
            return true;
        }
        // Bends the path by a sine arch that peaks halfway. Bolt 0 bows 38 pixels up, bolt 1 stays
        // straight and bolt 2 bows 38 pixels down.
        Vector2 Curve(float fraction, int boltIndex) => Vector2.Lerp(source, target, fraction) + new Vector2(0, MathF.Sin(fraction * MathF.PI) * (boltIndex - 1) * 38);
        for (int bolt = 0; bolt < 3; bolt++)
        {
            // Each bolt starts 0.13 later than the one before. Bolt 0 arrives at phase 0.667 and
            // bolt 2 at 0.84.
            float progress = MathHelper.Clamp(phase * 1.5f - bolt * .13f, 0, 1);
            // Ten trail segments, each 0.025 long, trail behind the head. Older ones are fainter,
            // and they thin from width 5 to 2 because i/3 is integer division.
            for (int i = 10; i >= 1; i--) { float age = MathF.Max(0, progress - i * .025f); DrawLine(Curve(age, bolt), Curve(MathF.Min(progress, age + .025f), bolt), Color.MediumPurple * (1 - i / 12f), MathF.Max(1, 5 - i / 3)); }
            // The sprite is rotated along the line from source to target and turned by a half
            // turn.
            var head = Curve(progress, bolt); Halo(head, 22, Color.MediumPurple); var d = target - source; Vfx(4, head, 42, 26, MathF.Atan2(d.Y, d.X) + MathF.PI, .95f);
            if (progress >= 1) Ring(target, 5 + (phase - .65f) * 60, Color.LightPink, 1f, 2);
        }
        return true;
    }
    /// <summary>
    /// Draws a rotating outline that is set only by the spell key. A null key draws nothing.
    /// </summary>
    private void DrawSpellSignature(string key, Vector2 center, float phase)
    {
        if (key is null) return;
        // Ranks past ten repeat the prints of the first ten.
        string pattern = key; int dash = key.LastIndexOf('-');
        // Example: "frost-15" has rank 15, and (15 - 11) % 10 + 1 = 5, so it uses the print of
        // "frost-5". A key whose last part is not a number is used unchanged.
        if (int.TryParse(key[(dash + 1)..], out int rank)) pattern = key[..dash] + "-" + (rank > 10 ? (rank - 11) % 10 + 1 : rank);
        // Folds the characters into a multiply-by-31 hash and masks off the sign bit so the result
        // is never negative.
        int hash = pattern.Aggregate(17, (a, c) => a * 31 + c) & int.MaxValue;
        // The hash gives 3 to 8 points and a tint somewhere between sky blue and purple.
        int points = 3 + hash % 6; Color tint = Color.Lerp(Color.LightSkyBlue, Color.MediumPurple, hash % 101 / 100f) * .65f;
        float radius = 16 + phase * 22, turn = phase * (hash % 2 == 0 ? 2 : -2);
        for (int i = 0; i < points; i++)
        {
            // An even hash joins neighbouring points into a polygon and spins one way. An odd hash
            // skips one point to draw a star and spins the other way.
            float a = turn + i * MathF.PI * 2 / points, b = a + (1 + hash % 2) * MathF.PI * 2 / points;
            DrawLine(center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius, center + new Vector2(MathF.Cos(b), MathF.Sin(b)) * radius, tint, 1);
        }
    }
    /// <summary>
    /// Five columns by two rows. Slot 7 lands at x 345, y 390.
    /// </summary>
    private static Rectangle RingSlot(int i) => new(65 + i % 5 * 140, 245 + i / 5 * 145, 128, 130);
    private static Rectangle RingsClose => new(732, 144, 36, 34);
    private void DrawRings()
    {
        var a = campaign.Hero; Panel(new Rectangle(40, 130, 744, 532), gold);
        Text("RING CASKET", 65, 155, gold, 1.3f); Button(RingsClose, "X", false, .8f);
        Text("Pick up a ring from your pack and place it in a setting.", 65, 203, ink, .9f);
        // Drops the selection once the bag no longer holds that ring.
        if (selectedPackRing != null && a.Bag.GetValueOrDefault(selectedPackRing) == 0) selectedPackRing = null;
        for (int slot = 0; slot < 10; slot++)
        {
            var r = RingSlot(slot);
            Panel(r, a.Rings[slot] == null ? null : gold);
            Ring(new(r.Center.X, r.Y + 65), 31, new Color(134, Top, 57) * .65f, 1, 1); Ring(new(r.Center.X, r.Y + 65), 28, new(75, 56, 34), 1, 1);
            Text($"{slot + 1}", r.Center.X - 4, r.Y + 9, muted, .8f);
            // The art is drawn only for filled settings; empty slots show just the ring outline
            // and the slot number.
            if (a.Rings[slot] is {} id) { Inspectable(r, id); SkillArt(Catalog.Items[id].Icon, new Rectangle(r.X + 32, r.Y + 30, 64, 64)); }
        }
        Text(selectedPackRing == null ? "Click a worn ring to remove it." : "Selected: " + Catalog.Items[selectedPackRing].Name, 65, 540, gold, .85f);
        Text("Recall rings ask for confirmation before returning you home.", 65, 574, gold, .8f);
        WrappedText(WindowFeedback, new(65, 604, 690, Left), ink, .85f);
    }
    private void ClickRings(Point p)
    {
        // Closing also clears the selected ring, so it does not carry over when the casket is
        // opened again.
        if (RingsClose.Contains(p)) { modal = ""; selectedPackRing = null; return; }
        // The page buttons are checked before the bag page is read, so a page click takes effect
        // on this same click.
        var world = campaign; if (new Rectangle(826, 840, 50, 25).Contains(p)) inventoryPage = Math.Max(0, inventoryPage - 1);
        if (new Rectangle(1185, 840, 50, 25).Contains(p)) inventoryPage = Math.Min(world.Hero.BagPages - 1, inventoryPage + 1);
        var page = Adventurer.DisplaySlots(world.Hero.Bag).Skip(inventoryPage * 8).Take(8).ToArray();
        // Clicking an item that is not a ring clears the selection instead of selecting it.
        for (int i = 0; i < page.Length; i++) if (CampaignSlot(i).Contains(p)) selectedPackRing = Catalog.Items[page[i].Key].Slot == "Ring" ? page[i].Key : null;
        for (int slot = 0; slot < 10; slot++) if (RingSlot(slot).Contains(p))
        {
            // The selection is kept when EquipRing refuses, so the player can try another setting.
            if (selectedPackRing is {} id) { if (world.EquipRing(id, slot)) selectedPackRing = null; }
            else if (world.Hero.Rings[slot] == "recall-ring") RequestRecall(slot); else world.RemoveRing(slot);
        }
    }
    private Creature[] PickerMobs()
    {
        // Returns an empty list when no tile is being picked, or when the tile is not currently
        // visible.
        if (targetPickerTile is not {} t) return [];
        return campaign.Map.Mobs.Where(m => m.Alive && m.Occupies(t) && campaign.Visible.Contains(t)).ToArray();
    }
    private Rectangle PickerRow(int i)
    {
        // Only called while a picker tile is set. At most ten rows stack in one column.
        var p = CampaignPoint(targetPickerTile!.Value); int rows = Math.Min(10, Math.Max(1, PickerMobs().Length));
        // Tiles left of x 405 get the list at x 548, with extra columns stepping left; other tiles
        // get it at x 44, with columns stepping right. The list is centred on the tile, then
        // clamped to stay between y 92 and y 666. Three mobs at tile y 100 give 100 - 69 = 31,
        // which is clamped to 92.
        return new((p.X < 405 ? 548 : 44) + i / 10 * (p.X < 405 ? -244 : 244), Math.Clamp(p.Y - rows * 23, 92, 666 - rows * 46) + i % 10 * 46, 236, 42);
    }
    private void DrawTargetPicker()
    {
        var mobs = PickerMobs();
        for (int i = 0; i < mobs.Length; i++)
        {
            // The mob that is already targeted gets a gold border.
            var m = mobs[i]; var r = PickerRow(i); Panel(r, campaign.TargetId == m.Id ? gold : null);
            DrawTargetCreature(m, new(r.X + 3, r.Y + 3, 34, 34));
            // Names longer than 29 characters are cut to 27 plus an ellipsis.
            Text(m.Name.Length > 29 ? m.Name[..27] + "…" : m.Name, r.X + 42, r.Y + 5, ink, .68f);
            Text($"{m.Health}/{m.MaxHealth} HP", r.X + 42, r.Y + 20, gold, .65f);
            // Max(1, ...) keeps a mob with zero max health from dividing by zero.
            Fill(new(r.X + 42, r.Bottom - 6, 187, 3), new Color(50, 24, 24)); Fill(new(r.X + 42, r.Bottom - 6, (int)(187f * m.Health / Math.Max(1, m.MaxHealth)), 3), Color.IndianRed);
        }
    }
    private bool ClickTargetPicker(Point p, double seconds)
    {
        // Any click closes the picker. It returns true only when a row was hit; that row becomes
        // the selection and the campaign target.
        var mobs = PickerMobs(); for (int i = 0; i < mobs.Length; i++) if (PickerRow(i).Contains(p)) { selectedCreatureId = mobs[i].Id; RememberSelection(SelectedKind.Creature, mobs[i].Position); campaign.SelectTarget(mobs[i].Id); targetPickerTile = null; return true; }
        targetPickerTile = null; return false;
    }
    private void DrawBuffStrip()
    {
        // The offset is clamped so the last page stays full. With 6 buffs the largest offset is 2,
        // which shows buffs 3 to 6.
        var buffs = campaign.Buffs().ToArray(); buffOffset = Math.Clamp(buffOffset, 0, Math.Max(0, buffs.Length - 4));
        if (buffs.Length == 0) { Text("NO ACTIVE EFFECTS", 833, 242, muted, .7f); return; }
        Button(new(832, 238, 20, 28), "‹", false, .8f); Button(new(956, 238, 20, 28), "›", false, .8f);
        var page = buffs.Skip(buffOffset).Take(4).ToArray();
        for (int i = 0; i < page.Length; i++)
        {
            var chip = new Rectangle(853 + i * 25, 239, 24, 26); Panel(chip, gold); SkillArt(page[i].Token, new(chip.X + 1, chip.Y + 1, 22, 22));
            // A negative Remaining marks a worn effect; otherwise the seconds left are shown as a
            // whole number.
            if (chip.Contains(pointerPosition)) { Panel(new(805, 275, 443, 92), gold); WrappedText(page[i].Name + (page[i].Remaining < 0 ? " · worn effect" : $" · {page[i].Remaining:0}s"), 817, 286, 53, 23); }
        }
    }
    /// <summary>
    /// Three columns; card 4 sits at x 335, y 392.
    /// </summary>
    private static Rectangle LootCard(int i) => new(155 + i % 3 * 180, 280 + i / 3 * 112, 168, Top);
    private void DrawLootCards(GroundLoot pile)
    {
        // Nine cards per page, using shopPage as the page number.
        var page = pile.Items.Skip(shopPage * 9).Take(9).ToArray();
        for (int i = 0; i < page.Length; i++)
        {
            var card = LootCard(i); var item = Catalog.Items[page[i].Key]; Inspectable(card, page[i].Key);
            // Rare items and scrolls get a purple border.
            Panel(card, item.Rare || item.Slot == "Scroll" ? Color.MediumPurple : gold);
            SkillArt(item.Icon, new(card.X + 50, card.Y + 5, 62, 62)); Fill(new(card.Right - 45, card.Y + 45, 42, 24), new Color(5, 10, 16));
            Text("x" + page[i].Value, card.Right - 42, card.Y + 46, Color.White, .8f);
            string name = item.Name.Length > 20 ? item.Name[..18] + ".." : item.Name; Text(name, card.X + 5, card.Y + 75, ink, .78f);
            // Hovering a card shows its full, untruncated name at the bottom.
            if (card.Contains(pointerPosition)) Text(item.Name, 155, 680, gold, .9f);
        }
        Button(new(155, 710, 110, 32), "PREVIOUS", false, .7f); Button(new(575, 710, 110, 32), "NEXT", false, .7f);
    }

    private void ExitLobby(bool quit)
    {
        // Ignored while an online request is still running.
        if (onlineBusy) return;
        if (!Online || onlineToken.Length == 0) { StopGame(quit); return; }
        // The lobby post completes before the game stops, and this callback clears onlineBusy
        // itself.
        OnlineWork(async () => { await PostAsync("lobby/" + onlineToken); onlineBusy = false; StopGame(quit); });
    }
    private void DeleteSelectedCharacter()
    {
        // The typed confirmation must match the character name exactly, including case.
        if (deleteConfirmation != deleteName) { frontError = "Type the full character name exactly to confirm."; return; }
        // The name and confirmation are copied into locals, so the request and the local cleanup
        // use the values from the moment of the click.
        if (Online) { var name = deleteName; var confirmation = deleteConfirmation; OnlineWork(async () => { await Lobby("delete", new Dictionary<string, string> { ["name"] = name, ["confirmation"] = confirmation, ["dimension"] = choice.SelectedDimension }); onlineBusy = false; FinishCharacterDeletion(name); }); return; }
        FinishCharacterDeletion(deleteName);
    }
    private void FinishCharacterDeletion(string name)
    {
        // Removes every roster entry with this hero name, not just the selected one.
        roster.RemoveAll(w => w.Hero.Name == name); onlineRosterOverview.Remove(name);
        if (campaign?.Hero.Name == name) campaign = null; deletingCharacter = false; deleteConfirmation = ""; textFocus = ""; frontError = "";
        // Keeps the index inside the shorter roster, and at 0 when the roster is empty.
        rosterIndex = Math.Clamp(rosterIndex, 0, Math.Max(0, roster.Count - 1));
        // With no characters left, the player is sent straight to character creation.
        if (roster.Count == 0) { front = FrontScreen.Creation; creationName = creationSurname = ""; }
    }
    private void OpenLobby()
    {
        // When online, the action depends on the screen: leave from play, sign in from the front
        // screen, and do nothing elsewhere.
        if (Online) { if (front == FrontScreen.Playing) LeaveOnline(); else if (front == FrontScreen.Front) SignInOnline(); return; }
        // Leaving play stays put when the campaign refuses to return to the lobby.
        if (front == FrontScreen.Playing && campaign is not null && !campaign.TryReturnToLobby()) return;
        // The active campaign is kept in the roster so it can be chosen again.
        campaignChant?.Stop(); if (campaign is not null && !roster.Contains(campaign)) roster.Add(campaign);
        // An empty roster gets one freshly built world, so the lobby always has an entry to
        // select.
        if (roster.Count == 0) roster.Add(new CampaignWorld(choice, 731, true, null));
        rosterIndex = Math.Clamp(rosterIndex, 0, roster.Count - 1); front = FrontScreen.Lobby; modal = ""; textFocus = ""; abilityCursor = null;
    }
    private void EnterSelectedCharacter()
    {
        if (Online) { EnterOnline(false); return; }
        if (roster.Count == 0) return;
        // Clears picker and tile state left over from any earlier campaign before play starts.
        campaign = roster[rosterIndex]; targetPickerTile = null; lastCampaignTile = null; campaign.MigrateSingleBackpack(); front = FrontScreen.Playing; modal = ""; sidebarTab = inventoryPage = 0;
        // Copies each event serial into its heard counter, so the counters start level with the
        // campaign's current values.
        heardRelease = campaign.ReleaseSerial; heardHit = campaign.HitSerial; heardBlock = campaign.BlockSerial; heardRecall = campaign.RecallSerial;
        heardDragon = campaign.DragonRoarSerial; heardBreath = campaign.DragonBreathSerial; heardDoor = campaign.DoorSerial; playedWarmSerial = campaign.WarmSerial;
        // Selects the first filled action bar slot, or null when the bar is empty.
        selectedAbility = campaign.Hero.ActionBar.FirstOrDefault(id => id != null); playedBumpSerial = campaign.BumpSerial; clickTracker.Reset(); textFocus = ""; password = "";
    }
}
