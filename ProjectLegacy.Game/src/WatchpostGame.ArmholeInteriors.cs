/*
 * Prepares the game's art and interface for glacier levels, staff player tools and party loot
 * votes. PrepareArmholeInteriors edits rig sprite sheets once: it can mirror one cell, then
 * flood-fills dark garment openings to transparent and stores the result in artworkAlpha,
 * rigStagingPixels and openedGarments. ChestTemplate maps a chest item to a rig sheet, a
 * long-garment flag and a tint. The glacier methods draw ground, props and ice walls, or return
 * false so the caller's normal drawing runs; SetupGlacierScene places the hero in a preset glacier
 * spot. The staff tools ask for a second identical click before destructive actions, and the loot
 * tab and selection read the same live-roll filters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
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
    /// <summary>
    /// Sheets are 1536x1024 grids of 384x512 cells, indexed 0–7 as column cut % 4 and row cut / 4.
    /// </summary>
    void PrepareArmholeInteriors() {
        foreach (string piece in campaignArt.Keys.Where(k => k.StartsWith("rig-novice-") || k == "rig-stormfist-v11" || k == "rig-starweave-v11" || k == "rig-duskcaller-v11" || k == "rig-dawnwoven-v11" || k == "rig-thornstalker-v11" || k == "rig-sunwarden-v11").ToArray()) {
            Texture2D v = campaignArt[piece];
            // The pixels are cloned, so the mirror and the cut-outs edit a copy before they are
            // written back with SetData.
            Color[] p = (Color[])RigPixels(piece).Clone();
            // cz picks one cell to mirror in place: 3 is column 3, row 0; 5 is column 1, row 1.
            int cz = piece switch { "rig-novice-knight-v14" or "rig-sunwarden-v11" or "rig-stormfist-v11" => 3, "rig-novice-rogue-v14" => 5, _ => -1 };
            if (cz >= 0) {
                int fn = cz % 4 * 384, fo = cz / 4 * 512;
                // Swapping x with 383 - x over the left 192 columns flips the whole 384-wide cell
                // horizontally.
                for (int y = 0; y < 512; y++) for (int x = 0; x < 192; x++) { int a = (fo + y) * v.Width + fn + x, b = (fo + y) * v.Width + fn + 383 - x; (p[a], p[b]) = (p[b], p[a]); }
                v.SetData(p);
                // The alpha cache is rebuilt after each SetData so that it matches the texture.
                artworkAlpha[v] = p.Select(c => c.A).ToArray();
            }
            bool wizard = piece.Contains("wizard") || piece.Contains("thaumaturge") || piece.Contains("starweave") || piece.Contains("duskcaller") || piece.Contains("dawnwoven");
            // Cuts 0 and 4 probe two openings, at 5.5% and 94.5% of the width; cuts 2 and 6 probe
            // one centred opening (the hood); cuts 1 and 5 probe at 17%; cuts 3 and 7 probe at
            // 83%.
            foreach (int cut in Enumerable.Range(0, 8)) foreach (float garmentX in cut is 0 or 4 ? new[] { .055f, .945f } : cut is 2 or 6 ? new[] { .5f } : new[] { cut is 1 or 5 ? .17f : .83f }) {
                Rectangle sz = IllustrationSource(new IllustrationCut(piece, cut % 4 * 384, cut / 4 * 512, 384, 512, 1536, 1024), v);
                int waist = sz.Y + (int)(sz.Height * (wizard ? .35f : GarmentWaist(piece)));
                Rectangle opening = UpperGarmentSource(v, sz, waist);
                bool sleeve = garmentX < .5f;
                bool hood = cut is 2 or 6;
                int archX = opening.X + (int)(opening.Width * garmentX);
                int archY = opening.Y + (int)(opening.Height * (piece == "rig-thornstalker-v11" ? .35f : .43f));
                int darkest = archY * v.Width + archX;
                // The search for a dark seed stays within 2 px for cuts 0 and 4 and widens to 8 px
                // for the rest; only pixels with alpha 200 or more can replace the start pixel.
                int scanRadius = cut is 0 or 4 ? 2 : 8;
                for (int scanY = -scanRadius; scanY <= scanRadius; scanY++) for (int scanX = -scanRadius; scanX <= scanRadius; scanX++) {
                        int candidate = (archY + scanY) * v.Width + archX + scanX;
                        if (p[candidate].A >= 200 && Light(p[candidate]) < Light(p[darkest])) darkest = candidate;
                    }
                Color c = p[darkest];
                // The fill is tried only when the seed is opaque and no brighter than 175 on the
                // Light scale.
                if (c.A >= 200 && Light(c) <= 175) {
                    // The fill must stay inside this box: the full opening width for a hood, or
                    // the left or right 45% for a side opening, from one seventh of the way down
                    // and 3/4 of the height tall.
                    Rectangle ceiling = new(hood ? opening.Left : sleeve ? opening.Left : opening.Left + opening.Width * 55 / 100, opening.Top + opening.Height / 7, opening.Width * (hood ? 100 : 45) / 100, opening.Height * 3 / 4);
                    // Thresholds run from loose to tight in steps of 8. With a seed Light of 100
                    // they are 124, 116, 108, 100; with 170 they are 190, 182, 174, since the next
                    // step falls below the seed.
                    for (int limit = Math.Min(190, Light(c) + 24); limit >= Light(c); limit -= 8) {
                        HashSet<int> region = []; Queue<int> frontier = new(); frontier.Enqueue(darkest); bool leaks = false;
                        while (frontier.TryDequeue(out int pixel)) {
                            int x = pixel % v.Width, y = pixel / v.Width;
                            if (!ceiling.Contains(x, y)) { leaks = true; continue; }
                            // Nearly transparent pixels (alpha under 40) also join the region, so
                            // a fill that reaches the background spreads out of the box and counts
                            // as a leak.
                            if (region.Contains(pixel) || p[pixel].A >= 40 && Light(p[pixel]) > limit) continue;
                            region.Add(pixel); foreach (int next in new[] { pixel - 1, pixel + 1, pixel - v.Width, pixel + v.Width }) frontier.Enqueue(next);
                        }
                        // A region is accepted only if it stays in the box and has between 60
                        // pixels and 20% of the opening area (40% for a hood). The first threshold
                        // that passes wins.
                        if (!leaks && region.Count >= 60 && region.Count <= opening.Width * opening.Height * (hood ? .4f : .2f)) {
                            // Each row is cleared from its leftmost to its rightmost region pixel,
                            // so small bright specks between them are cleared too.
                            foreach (IGrouping<int, int> row in region.GroupBy(i => i / v.Width)) for (int x = row.Min(); x <= row.Max(); x++) p[x] = Color.Transparent;
                            break;
                        }
                    }
                }
            }
            v.SetData(p);
            artworkAlpha[v] = p.Select(c => c.A).ToArray();
            rigStagingPixels[piece] = p; openedGarments[piece] = v;
        }
        // Integer luminance weighted 3:6:1 over red, green and blue; pure white gives
        // (765+1530+255)/10 = 255.
        int Light(Color c) => (c.R * 3 + c.G * 6 + c.B) / 10;
    }
    /// <summary>
    /// An even-odd ray cast: each polygon edge that crosses the horizontal line to the right of the
    /// point flips the result. The straddle test skips horizontal edges, so their zero-height
    /// division is never reached.
    /// </summary>
    static bool InsideGarmentOpening(Vector2 point, Vector2[] polygon) {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++) {
            Vector2 a = polygon[i], b = polygon[j];
            if (a.Y > point.Y != b.Y > point.Y && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }
    /// <summary>
    /// The checks run in priority order: the two pale definition ids, then Ignareth garments, then
    /// a novice- appearance (v14 sheet), then any appearance that has a v11 sheet. Only after those
    /// does the raw item id decide.
    /// </summary>
    GarmentTemplate ChestTemplate(string itemId) { Item item = Catalog.Items[itemId]; string look = item.Appearance; if ((item.DefinitionId ?? itemId) == "pale-robe") return new("rig-starweave-v11", true, new Color(160, 219, 241)); if ((item.DefinitionId ?? itemId) == "pale-scale-armor") return new("rig-sunwarden-v11", false, new Color(155, 215, 240)); if (IsIgnarethGarment(itemId)) return new("rig-" + look + "-v11", IsLongGarment(itemId), IgnarethGarmentShimmer()); if (look.StartsWith("novice-", StringComparison.Ordinal)) return new("rig-" + look + "-v14", IsLongGarment(itemId), Color.White); if (look.Length > 0 && campaignArt.ContainsKey("rig-" + look + "-v11")) return new("rig-" + look + "-v11", IsLongGarment(itemId), Color.White);
        if (itemId == "plain-robe" || itemId == "robe") return new("rig-novice-wizard-v14", true, itemId == "robe" ? new Color(164, 149, 218) : new Color(171, 160, 142));
        if (itemId is "mail" or "plate" or "drake-scale" or "dragon-scale" or "ice-dragon-scale") return new("rig-sunwarden-v11", false, itemId switch { "plate" => new Color(206, 190, 153), "dragon-scale" => new Color(214, 99, 71), "drake-scale" => new Color(100, 146, 178), "ice-dragon-scale" => new Color(160, 224, 255), _ => new Color(176, 189, 201) });
        // Every item left over uses the knight sheet; the switch only picks its tint.
        return new("rig-novice-knight-v14", false, itemId switch { "tanned-jerkin" => new Color(186, 149, 106), "orc-leather" => new Color(131, 158, 105), "reedwoven-mantle" => new Color(124, 153, 113), "tunic" => new Color(142, 177, 149), "frost-pelt" => new Color(190, 211, 224), _ => new Color(188, 163, 135) });
    }
    bool DrawGlacierGround(Region map, Tile tile, Rectangle r, Ground ground) {
        // On depth 8, tiles within 10 of the Pale Mouth count as the road. There only cliffs are
        // drawn here and other ground falls through to the caller.
        bool road = map.Depth == 8 && CampaignWorld.Distance(tile, Region.PaleMouth) < 10;
        if (!map.PaleGlacier && !road) return false;
        if (road && ground != Ground.Cliff) return false;
        string key = ground == Ground.Cliff ? "pale-wall-texture" : map.FragileIce(tile) ? "pale-cracked" : "pale-floor";
        if (!campaignArt.TryGetValue(key, out Texture2D art)) return false;
        // Glacier levels darken with depth past 35. At depth 39, chill is 4, so floor tint is
        // (114,153,183) and cliff tint is (165,185,204).
        int chill = map.PaleGlacier ? map.Depth - 35 : 0;
        Color tint = ground == Ground.Cliff ? new(185 - chill * 5, 205 - chill * 5, 220 - chill * 4) : new(150 - chill * 9, 181 - chill * 7, 199 - chill * 4);
        if (map.FragileIce(tile)) sprites.Draw(art, r, tint);
        else SeamlessTerrain(art, new Rectangle(0, 0, art.Width, art.Height), tile, r, tint);
        // A cliff above an open tile gets an 8-pixel dark band along its bottom edge.
        if (ground == Ground.Cliff && map.Open(new Tile(tile.X, tile.Y + 1))) Fill(new Rectangle(r.X, r.Bottom - 8, r.Width, 8), new Color(9, 30, 50) * .65f);
        return true;
    }
    /// <summary>
    /// Art ids 1400–1405 index the six keys in order. Ids 1400 and 1402 get 55 px of headroom and
    /// the others get 42, drawn above the prop's tile footprint.
    /// </summary>
    bool DrawGlacierProp(TownProp prop, Point p) { if (prop.Art is < 1400 or > 1405) return false; string key = new[] { "pale-tent", "pale-treasure", "pale-spires", "pale-sled", "pale-fossil", "pale-column" }[prop.Art - 1400]; int headroom = prop.Art is 1400 or 1402 ? 55 : 42; StandaloneArt(key, new Rectangle(p.X, p.Y - headroom, prop.Width * TileSize, prop.Height * TileSize + headroom)); return true; }
    void DrawGlacierWalls() {
        CampaignWorld w = campaign;
        // Only walls that have not expired and stand on visible tiles are drawn.
        foreach (TemporaryIceWall wall in w.Map.IceWalls.Where(p => p.Expires > DateTimeOffset.UtcNow && w.Visible.Contains(p.Position))) { Point q = CampaignPoint(wall.Position); StandaloneArt("pale-barricade", new Rectangle(q.X - 4, q.Y - 32, 88, 112)); }
        // While the ice-wall orb is aimed inside the map, the visible tiles of the footprint under
        // the pointer get a translucent highlight.
        if (orbAiming && w.WarmedOrb == "orb-icewall" && mapBounds.Contains(pointerPosition)) { Tile target = CampaignScreenTile(pointerPosition); foreach (Tile q in w.IceWallFootprint(target).Where(w.Visible.Contains)) { Point p = CampaignPoint(q); Fill(new Rectangle(p.X + 2, p.Y + 2, 76, 76), new Color(110, 205, 255) * .22f); } }
    }
    bool SetupGlacierScene(string scene) {
        if (!GlacierScenes.Contains(scene)) return false;
        // Every scene overwrites lantern, orb, first ring and chest gear before it places the
        // hero.
        CampaignWorld w = campaign; w.Hero.Gear["Lantern"] = "lantern"; w.Hero.Gear["Orb"] = "orb-icewall"; w.Hero.Rings[0] = "spellward-ring"; w.Hero.Gear["Chest"] = "pale-robe";
        int depth = scene switch { "pale-mouth" => 8, "pale-entry" => 35, "pale-camp" => 36, "pale-surveyor" => 38, "pale-dragon" => 39, "pale-up" => 36, _ => 35 };
        Tile at = scene switch { "pale-mouth" => new(77, 20), "pale-entry" => new(8, 38), "pale-down" => new(50, 20), "pale-up" => new(51, 20), "pale-camp" => new(37, 18), "pale-surveyor" => new(25, 13), "pale-dragon" => new(47, 19), _ => new(18, 35) };
        // Rope scenes take depth from the third dash-separated part, so "pale-rope-37-up" gives
        // 37. They pick the single rope whose Ascending flag matches the "-up" suffix and stand
        // the hero two tiles below its anchor; Single throws unless exactly one rope matches.
        if (scene.StartsWith("pale-rope-")) { depth = int.Parse(scene.Split('-')[2]); var rope = w.Regions[depth].Ropes.Single(r => r.Ascending == scene.EndsWith("-up")); at = new(rope.Anchor.X, rope.Anchor.Y + 2); }
        // Depth and Position are set through reflection, and vision is refreshed after the move.
        typeof(CampaignWorld).GetProperty("Depth")!.SetValue(w, depth); typeof(CampaignWorld).GetProperty("Position")!.SetValue(w, at); w.LightLantern(); w.RefreshOnlineVision();
        modal = ""; worldZoomIndex = 0; sidebarTab = 3;
        // The wall scene adds three adjacent walls that expire two minutes after setup.
        if (scene == "pale-wall") w.Map.IceWalls.AddRange(new[] { new TemporaryIceWall(new(19, 34), DateTimeOffset.UtcNow.AddMinutes(2)), new TemporaryIceWall(new(20, 34), DateTimeOffset.UtcNow.AddMinutes(2)), new TemporaryIceWall(new(21, 34), DateTimeOffset.UtcNow.AddMinutes(2)) });
        if (scene == "pale-attributes") { modal = "character"; cursorAttributes = true; cursorSkills = false; }
        return true;
    }
    /// <summary>
    /// Buttons sit in two columns 365 px apart with rows 43 px apart; action 5 lands at (747, 392).
    /// </summary>
    static Rectangle GmPlayerAction(int i) => new(382 + i % 2 * 365, 306 + i / 2 * 43, 353, 35);
    void DrawGmPlayerTools() {
        Text("PLAYER TOOLS", 382, 198, gold, 1.1f);
        Text("Enter an online character's name; self resurrection needs no name.", 382, 228, muted, .78f);
        Button(GmPlayerName, gmSummonName.Length == 0 ? "Character name…" : gmSummonName, textFocus == "gmSummonName");
        for (int i = 0; i < StaffActions.Length; i++) if (AllowsTool(StaffActions[i])) Button(GmPlayerAction(i), StaffLabels[i], false, .7f);
        // Amount and coin-unit boxes appear only when a grant tool is allowed.
        if (AllowsTool("grantXp") || AllowsTool("grantCoins")) { Button(StaffAmountBox, "AMOUNT: " + staffAmount, textFocus == "staffAmount", .8f); Button(StaffCoinBox, StaffCoinNames[staffCoinUnit], false, .8f); }
        WrappedText(staffConfirmation.Length > 0 ? "Click the same action again to confirm: " + staffConfirmation : "Resurrection restores full vitality and gives five seconds of shelter. Destructive actions and grants require confirmation.", new(382, 698, 718, 38), muted, .8f);
        WrappedText(WindowFeedback, new(382, 744, 718, 25), gold, .75f);
    }
    void ClickGmPlayerTools(Point p) {
        textFocus = GmPlayerName.Contains(p) ? "gmSummonName" : StaffAmountBox.Contains(p) ? "staffAmount" : "";
        // Changing the coin unit cycles through four units and drops any pending confirmation,
        // since the confirm text includes the unit.
        if (StaffCoinBox.Contains(p)) { staffCoinUnit = (staffCoinUnit + 1) % 4; staffConfirmation = ""; return; }
        string name = gmSummonName.Trim(); CampaignWorld w = campaign;
        for (int i = 0; i < StaffActions.Length; i++) {
            if (!GmPlayerAction(i).Contains(p) || !AllowsTool(StaffActions[i])) continue;
            // An amount that fails to parse becomes 0.
            long.TryParse(staffAmount, out long amount);
            // Action 13 targets the current map, actions 12 and 14 target the inspected creature
            // and tile, and the rest target the typed name.
            string xpAction = StaffLabels[i], xpTarget = i == 13 ? w.Map.Name : i is 12 or 14 ? $"{selectedKind}:{InspectionTile()}:{selectedCreatureId}" : name, confirm = xpAction + " · " + xpTarget + (i is 10 or 11 ? $" · {amount} {(i == 11 ? StaffCoinNames[staffCoinUnit] : "XP")}" : "");
            // Guarded actions need two clicks that produce the same text. The first stores it and
            // returns; a different target or amount makes new text and starts over.
            if (i is 2 or 4 or 5 or 10 or 11 or 12 or 13 && staffConfirmation != confirm) { staffConfirmation = confirm; return; }
            staffConfirmation = "";
            // Coin grants scale by 1, 100, 10000 or 1000000 for the chosen unit. Actions 12 and 14
            // do nothing unless InspectionTile yields a tile.
            switch (i) { case 0: w.GmSummon(name); break; case 1: w.GmGoto(name); break; case 2: w.GmPrison(name); break; case 3: w.GmVisitPrison(); break; case 4: w.GmKick(name); break; case 5: w.GmKill(name); break; case 6: w.GmHeal(name, 0); break; case 7: w.GmResurrect(name); break; case 8: w.GmRelease(name); break; case 9: w.GmResurrect(w.Hero.Name); break; case 10: w.GmGrantXp(name, amount); break; case 11: w.GmGrantCoins(name, amount * new long[] { 1, 100, 10000, 1000000 }[staffCoinUnit]); break; case 12 when InspectionTile() is Tile corpse: w.GmNpc("kill", selectedKind.ToString(), corpse, selectedCreatureId); break; case 13: w.GmRespawnArea(w.Depth); break; case 14 when InspectionTile() is Tile ground: w.GmNpc("summon", selectedKind.ToString(), ground, selectedCreatureId); break; }
            return;
        }
    }
    static Rectangle GroupLootTab => new(220, 86, 156, 18);
    /// <summary>
    /// A roll counts as live until its Until time passes.
    /// </summary>
    ProjectLegacy.Simulation.Online.PartyLootRoll[] LiveLootRolls => partyView.Rolls.Where(r => r.Until > DateTimeOffset.UtcNow).ToArray();
    /// <summary>
    /// A roll needs a vote when the player is eligible, has not voted and has no vote pending
    /// locally.
    /// </summary>
    ProjectLegacy.Simulation.Online.PartyLootRoll[] LootNeedingVote => LiveLootRolls.Where(r => r.Eligible && r.Vote.Length == 0 && !pendingLootVotes.ContainsKey(r.Id)).ToArray();
    void DrawGroupLootTab() {
        int waiting = LootNeedingVote.Length;
        if (waiting == 0) return;
        Rectangle tab = GroupLootTab;
        Fill(tab, new Color(109, 22, 19));
        Fill(new Rectangle(tab.X, tab.Y, 1, tab.Height), Color.Salmon);
        Fill(new Rectangle(tab.Right - 1, tab.Y, 1, tab.Height), Color.Salmon);
        Fill(new Rectangle(tab.X, tab.Bottom - 1, tab.Width, 1), Color.Salmon);
        // The overlay opacity pulses between 0.06 and 0.26 with a period of about 1.57 s.
        Fill(tab, Color.OrangeRed * (.16f + .1f * (float)Math.Sin(uiTime * 4)));
        Text("LOOT · " + waiting + " WAITING", tab.X + 6, tab.Y + 1, Color.White, .7f);
    }
    ProjectLegacy.Simulation.Online.PartyLootRoll SelectedLoot() {
        ProjectLegacy.Simulation.Online.PartyLootRoll[] live = LiveLootRolls;
        var selected = live.FirstOrDefault(r => r.Id == selectedLootRoll);
        // A selection that is no longer live falls back to the first roll needing a vote, then to
        // the first live roll, then to null.
        if (selected == null) selected = LootNeedingVote.FirstOrDefault() ?? live.FirstOrDefault();
        // A changed selection sets a 0.35 s delay in lootReviewAfter.
        if (selected?.Id != selectedLootRoll) { selectedLootRoll = selected?.Id ?? ""; lootReviewAfter = uiTime + .35; }
        return selected;
    }
    void OpenGroupLoot()
    {
        modal = ""; sidebarTab = 4; groupPanelTab = 1; textFocus = "";
        selectedLootRoll = LootNeedingVote.FirstOrDefault()?.Id ?? ""; displayedLootRoll = ""; lootReviewAfter = uiTime + .35;
    }
    bool ClickGroupLootTab(Point p)
    {
        // The tab is clickable only with no modal open and at least one roll waiting, matching
        // when it is drawn.
        if (modal != "" || LootNeedingVote.Length == 0 || !GroupLootTab.Contains(p)) return false;
        OpenGroupLoot();
        return true;
    }
}
