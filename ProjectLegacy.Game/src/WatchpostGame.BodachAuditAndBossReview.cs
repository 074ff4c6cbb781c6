/*
 * Scripted review scenes for the game. One builds a fresh test campaign and plays one or two
 * quests through the same movement, dialogue and combat calls a player triggers, logging each
 * stage. Another places the hero beside a chosen boss or a merchant by setting campaign properties
 * through reflection, then refreshes vision. The rest are drawing helpers (boss portraits and
 * sprites, timber crossings, effect icons) and audio loading that falls back to muted output when
 * no audio hardware exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
    /// Returns false only when the scene lacks the "bodach-" prefix, so other setups can be tried;
    /// otherwise it returns true even when the run fails, because failures are recorded as FAIL
    /// lines in the log.
    /// </summary>
    private bool SetupBodachAudit(string scene)
    {
        if (!scene.StartsWith("bodach-")) return false;
        var guardEntry = scene == "bodach-tower-entrance";
        // The seven-character prefix is cut off, so "bodach-crown-orcs" yields "crown-orcs"; the
        // tower-entrance scene instead runs "tidebound-watch".
        var questId = guardEntry ? "tidebound-watch" : scene[7..];
        var log = new List<string>();
        // A new campaign replaces whatever world was loaded, so every audit starts from the same
        // seed and character.
        campaign = new ProjectLegacy.Simulation.Campaign.CampaignWorld(new CharacterChoice("Routeaudit", Profession.Knight, 0, CharacterChoice.Preset(Profession.Knight), 0, -1), 731, testerEnabled: true);
        campaign.Hero.GainExperience(Adventurer.Threshold(21)); // ordinary objective-test cost: high but not a GM level
        // An item is equipped only if the catalog has it and the hero's class may use it;
        // otherwise that slot keeps its current contents.
        foreach (var (slot, item) in new[]{("Main hand","arming-sword"),("Off hand","bulwark-shield"),("Chest","knight-chest"),("Head","hood"),("Hands","gloves"),("Feet","boots"),("Lantern","lantern")})
            if (Catalog.Items.ContainsKey(item) && Catalog.Items[item].Allowed(campaign.Hero.Class)) campaign.Hero.Gear[slot] = item;
        foreach (var skill in Adventurer.SkillNames) campaign.Hero.Practice[skill] = SkillProgression.Threshold(10);
        // Quests whose id starts with "pale-" also get level-gated gear, seven rings and all
        // remaining stat points.
        if (questId.StartsWith("pale-"))
        {
            foreach (var id in new[] { "black-bastard", "oathkeeper-aegis", "mail-arms", "mail-legs", "steel-bracers", "wickkeeper-gloves" })
                if (Catalog.Items.TryGetValue(id, out var item) && item.Allowed(campaign.Hero.Class) && item.MinimumLevel <= campaign.Hero.Level) campaign.Hero.Gear[item.Slot] = id;
            for (var i = 0; i < 3; i++) campaign.Hero.Rings[i] = "frost-ring";
            // Ring slots 0–2 get frost rings and 3–6 spellward rings, so Rings needs at least
            // seven entries.
            for (var i = 3; i < 7; i++) campaign.Hero.Rings[i] = "spellward-ring";
            var spread = 0;
            // Points go Intelligence, Strength, Strength, repeating: spread 0 and 3 pick
            // Intelligence, 1, 2, 4 and 5 pick Strength; the loop ends when points run out or
            // AllocateStat refuses.
            while (campaign.Hero.StatPoints > 0 && campaign.Hero.AllocateStat(spread++ % 3 == 0 ? ProjectLegacy.Simulation.Campaign.Attribute.Intelligence : ProjectLegacy.Simulation.Campaign.Attribute.Strength)) { }
        }
        foreach (var supply in new[] { "balm", "tonic", "draught" }) campaign.Hero.Bag[supply] = 100;
        campaign.Hero.Restore(); campaign.LightLantern(); modal = ""; worldZoomIndex = 0; int moves = 0, attacks = 0, water = 0;
        try
        {
            // For "royal-chains" and "pale-survey" the earlier quest is played first, then the
            // named one; other ids run alone.
            foreach (var questIdForScene in questId == "royal-chains" ? new[] { "royal-road", "royal-chains" } : questId == "pale-survey" ? new[] { "pale-cutters", "pale-survey" } : new[] { questId })
            {
            // Reassigning questId means the log file at the end is named after the quest that was
            // last started, whether it passed or failed.
            questId = questIdForScene;
            // Single throws on no match or duplicates; the catch below turns that into a FAIL
            // line.
            var quest = QuestCatalog.All.Single(q => q.Id == questId);
            log.Add($"{quest.Name}; ordinary L21 test knight, rank10 skills, finite supplies; no GM mode");
            // The quest giver is the first resident in any region whose GivenBy test passes, and
            // that region's depth is where conversations happen.
            var (region, giver) = campaign.Regions.SelectMany(r => r.Residents.Select(n => (r, n))).First(p => quest.GivenBy(p.n));
            // Walks toward the target one planned move at a time until standing on it (exact) or
            // within range (range is ignored when exact is true); it throws after four times the
            // map's tile count of passes.
            void Go(ProjectLegacy.Simulation.Tile target, int range, bool exact)
            { for (var guard = 0; guard < campaign.Map.Width * campaign.Map.Height * 4; guard++) {
                if (exact && campaign.Position.Equals(target)) return; if (!exact && ProjectLegacy.Simulation.Campaign.CampaignWorld.Distance(campaign.Position, target) <= range) return; campaign.Move(target);
                // The first advance runs one second and the second waits 1.05 times the pace of
                // one move, so each move finishes before the next route is planned. Each pass
                // counts as one move, and it counts water only when the target tile itself is
                // water.
                campaign.Advance(1.0); campaign.Advance(1.05 * campaign.Turn); moves++; if (campaign.Map.At(target) == Ground.Water) water++; } throw new Exception("Could not converge at " + campaign.Position); }
            campaign.TestTravel(region.Depth);
            // The giver is looked up again by name on each retry so the latest position is used;
            // after 20 tries the conversation is held regardless.
            for (int retry = 0; retry < 20; retry++) { giver = region.Residents.Single(n => n.Name == giver.Name); if (ProjectLegacy.Simulation.Campaign.CampaignWorld.Distance(campaign.Position, giver.Position) <= 1) break; Go(giver.Position, 1, true); }campaign.HoldConversation(giver);
            log.Add($"Giver {giver.Name} at {giver.Position}, player {campaign.Position}, eligible {campaign.QuestEligible(quest)}, topics {string.Join(";", campaign.ConversationTopics(giver).Select(t => t.Id))}");
            // The same UI path a player uses: open the conversation, pick this quest's topic, then
            // click the page at (400, 620); First throws if no topic belongs to the quest.
            BeginConversation(giver); SelectConversationTopic(campaign.ConversationTopics(giver).First(t => t.QuestId == quest.Id)); ClickConversationPage(new Point(400, 620));
            if (!campaign.AcceptedQuests.Contains(questId)) throw new Exception("Acceptance failed: " + dialogueBody);
            log.Add("Accepted through dialogue"); modal = "";
            // The tower-entrance run only walks to the keep entrance and returns early, so it
            // writes no log file, only the console line.
            if (guardEntry)
            {
                Go(new ProjectLegacy.Simulation.Tile(134, 20), 0, true);
                Console.WriteLine("Reached the southern keep entrance by ordinary movement; swimming tiles " + water);
                return true;
            }
            // For "crown-orcs", the nearest living orc in region 0 is hunted five times before the
            // quest steps run.
            if (questId == "crown-orcs") for (var i = 0; i < 5; i++) { var target = campaign.Regions[0].Mobs.Where(m => m.Alive && m.Kind == "orc").OrderBy(m => ProjectLegacy.Simulation.Campaign.CampaignWorld.Distance(campaign.Position, m.Position)).First(); campaign.TestTravel(0); Go(target.Position, 1, true); Attack(target); }
            // Each step first travels to its region; "site" steps examine the landmark and confirm
            // its page, "kill" steps fight the first living mob whose name or kind matches, Count
            // times.
            foreach (var step in quest.Steps)
            {
                campaign.TestTravel(step.Region);
                if (step.Kind == "site") { var site = campaign.Map.StorySites.Single(s => s.Id == step.Key); Go(site.Position, 1, true); ExamineLandmark(site); ClickConversationPage(new Point(400, 620)); log.Add($"Activated {site.Name} at {campaign.Position}: {campaign.QuestProgress(questId)}"); modal = ""; }
                if (step.Kind == "kill") for (int n = 0; n < step.Count; n++) { var target = campaign.Map.Mobs.First(m => m.Alive && (m.Name == step.Key || m.Kind == step.Key)); Go(target.Position, 1, true); Attack(target); }
            }
            if (!campaign.QuestReady(questId)) throw new Exception("Objectives did not complete: " + campaign.QuestProgress(questId));
            // Returns to the giver with the same retry loop as acceptance, since the quest steps
            // may have moved the hero to another region.
            campaign.TestTravel(region.Depth); for (int retry = 0; retry < 20; retry++) { giver = region.Residents.Single(n => n.Name == giver.Name); if (ProjectLegacy.Simulation.Campaign.CampaignWorld.Distance(campaign.Position, giver.Position) <= 1) break; Go(giver.Position, 1, true); }
            campaign.HoldConversation(giver);
            log.Add($"Giver {giver.Name} at {giver.Position}, player {campaign.Position}, eligible {campaign.QuestEligible(quest)}, topics {string.Join(";", campaign.ConversationTopics(giver).Select(t => t.Id))}");
            BeginConversation(giver); SelectConversationTopic(campaign.ConversationTopics(giver).First(t => t.QuestId == quest.Id)); ClickConversationPage(new Point(400, 620));
            // Turn-in counts as passed only if the quest now appears in CompletedQuests.
            if (!campaign.CompletedQuests.Contains(questId)) throw new Exception("Turn-in failed: " + dialogueBody);
            log.Add("PASS turn-in: " + dialogueBody);
            }
        }
        catch (Exception exception)
        {
            // Any failure stops the remaining quests, closes the open modal and switches the
            // sidebar to tab 3.
            log.Add("FAIL: " + exception.Message);
            modal = ""; sidebarTab = 3;
        }
        log.Add($"Movement commands {moves}; swimming tiles {water}; attack commands {attacks}; location {campaign.Depth}:{campaign.Position}");
        // Results go to a text file named after the current questId, overwriting an earlier run of
        // the same quest.
        Directory.CreateDirectory("artifacts/bodach-quest-audit"); File.WriteAllLines("artifacts/bodach-quest-audit/" + questId + ".txt", log);
        Console.WriteLine(string.Join("\n", log));
        return true;
    }
    // ── One-creature and boss-legacy review scenes ─────────────────────────────
    // These setups choose an existing creature or Blight and reuse the ordinary focused
    // inspector.  No map, population, or table is generated for review.
    /// <summary>
    /// Fights the creature with ordinary attacks until it falls, advancing time in 0.1 s steps; it
    /// stops when the hero dies or after 2,500 steps.
    /// </summary>
    private void Attack(Creature mob)
    {
        // An attack is issued only when the campaign reports Ready, and time advances 0.1 s per
        // pass, so the cap is 250 simulated seconds.
        for (var guard = 0; mob.Alive && campaign.Hero.Health > 0 && guard < 2500; guard++)
        {
            if (campaign.Ready) campaign.Attack(mob.Position);
            campaign.Advance(0.1);
        }
    }
    /// <summary>
    /// Scales boss art to fit the box with its aspect kept, centred horizontally and resting on the
    /// bottom edge: 400×800 art in a 100×100 box gets scale 0.125, giving 50×100. Returns false
    /// without boss art so the caller can draw something else.
    /// </summary>
    private bool DrawBossPortrait(Creature mob, Rectangle box)
    {
        var boss = BossChronicle.Find(mob);
        if (boss == null || !campaignArt.TryGetValue("boss-" + boss.Id, out var art)) return false;
        var scale = Math.Min((float)box.Width / art.Width, (float)box.Height / art.Height);
        var w = (int)(art.Width * scale); var h = (int)(art.Height * scale);
        ReadableTexture(art, new Rectangle(box.Center.X - w / 2, box.Bottom - h, w, h), null, Color.White);
        return true;
    }

    private bool DrawBossSprite(Creature mob, Point p)
    {
        var boss = BossChronicle.Find(mob);
        if (boss == null) return false;
        // "aevriss" and "brakka" have their own draw sizes and other bosses use 72×74;
        // Endgame-tier bosses override all of these with 108×111.
        var shrinkW = boss.Id == "aevriss" ? 235 : boss.Id == "brakka" ? 94 : 72;
        var shrinkH = boss.Id == "aevriss" ? 225 : boss.Id == "brakka" ? 100 : 74;
        if (boss.Tier == EncounterTier.Endgame) { shrinkW = 108; shrinkH = 111; }
        // Only "aevriss" is centred over its full multi-tile footprint; other bosses are placed
        // within a single tile.
        var cell = boss.Id == "aevriss" ? mob.Size * TileSize : TileSize;
        // The portrait box is centred horizontally in the cell, with its bottom 10 pixels above
        // the cell's lower edge.
        return DrawBossPortrait(mob, new Rectangle(p.X + (cell - shrinkW) / 2, p.Y + cell - 10 - shrinkH, shrinkW, shrinkH));
    }

    private bool SetupBossReview(string scene)
    {
        if (!scene.StartsWith("boss-review-")) return false;
        var world = campaign;
        var id = scene[12..];
        // "art-N" only turns on the art audit at page N; int.Parse throws if N is not a number.
        if (id.StartsWith("art-")) { itemArtAudit = true; signatureArtAudit = true; itemArtPage = int.Parse(id[4..]); return true; }
        if (id is "sale" or "confirm")
        {
            // Depth and Position are written through reflection, so the hero is placed directly
            // without travel or movement.
            typeof(CampaignWorld).GetProperty("Depth")!.SetValue(world, 0);
            var merchant = world.Map.Residents.First(n => n.Service == Service.Merchant);
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(world, merchant.Position);
            // The bag is emptied so the merchant view shows exactly one orb and three balms;
            // "sale" locks the orb, "confirm" starts a sale request for it.
            world.Hero.Bag.Clear(); world.Hero.Bag["orb-vigor"] = 1; world.Hero.Bag["balm"] = 3; modal = "merchant";
            if (id == "sale") world.SetItemSaleLock("orb-vigor", true); else RequestItemSale("orb-vigor");
        }
        else
        {
            var entry = ProjectLegacy.Simulation.Campaign.BossChronicle.Entries.Single(e => e.Id == id);
            typeof(CampaignWorld).GetProperty("Depth")!.SetValue(world, entry.Region);
            var mob = world.Map.Mobs.Single(m => ProjectLegacy.Simulation.Campaign.BossChronicle.Find(m)?.Id == id);
            // Searches the 5×5 square centred on the boss for open tiles the boss does not occupy
            // and takes the nearest; First throws if none is free.
            var tile = Enumerable.Range(-2, 5).SelectMany(x => Enumerable.Range(-2, 5).Select(y => new ProjectLegacy.Simulation.Tile(mob.Position.X + x, mob.Position.Y + y))).Where(t => world.Map.Open(t) && !mob.Occupies(t)).OrderBy(t => ProjectLegacy.Simulation.Campaign.CampaignWorld.Distance(t, mob.Position)).First();
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(world, tile);
            selectedCreatureId = mob.Id; RememberSelection(SelectedKind.Creature, mob.Position); sidebarTab = 1;
        }
        // Vision is recomputed after the direct move so the view matches the new depth and
        // position.
        typeof(CampaignWorld).GetMethod("UpdateVision", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(world, [true]);
        return true;
    }

    /// <summary>
    /// Water or marsh is drawn first, then a plank deck inset across the crossing, with shadow,
    /// five board seams, two rails and two capped posts per rail.
    /// </summary>
    private void DrawTimberCrossing(Region map, ProjectLegacy.Simulation.Tile tile, Rectangle r, bool vertical)
    {
        // The larger footprint is water-led like every other crossing; the planks remain
        // secondary detail rather than the whole world-map background.
        if (map.MireLand) DrawMarshWater(map, tile, r, Ground.Marsh);
        else AtlasArt("terrain-v7", 2, 4, 2, r);
        // For a 64-pixel tile the inset is 8 and the rail 4, leaving a 48-pixel deck; small tiles
        // still keep these minimums.
        var sideInset = Math.Max(8, r.Width / 8); var railW = Math.Max(4, r.Width / 16);
        var deck = vertical ? new Rectangle(r.X + sideInset, r.Y, r.Width - sideInset * 2, r.Height)
            : new Rectangle(r.X, r.Y + sideInset, r.Width, r.Height - sideInset * 2);
        Fill(new Rectangle(deck.X + 4, deck.Y + 5, deck.Width, deck.Height), Color.Black * 0.55f);
        AtlasArt("terrain-v7", 6, 4, 2, deck);
        Fill(deck, new Color(72, 49, 28) * .2f);
        for (var i = 0; i < 5; i++)
        {
            // Integer division spaces seams at fifths: for 64 pixels they fall at 0, 12, 25, 38
            // and 51.
            var p = i * (vertical ? r.Height : r.Width) / 5;
            var board = vertical ? new Rectangle(deck.X, r.Y + p, deck.Width, 2) : new Rectangle(r.X + p, deck.Y, 2, deck.Height);
            Fill(board, new Color(37, 26, 18) * .9f);
        }
        foreach (var side in new[]{0,1})
        {
            var rail = vertical ? new Rectangle(side == 0 ? deck.Left : deck.Right - railW, r.Y, railW, r.Height)
                : new Rectangle(r.X, side == 0 ? deck.Top : deck.Bottom - railW, r.Width, railW);
            Fill(rail, new Color(69,47,29)); Fill(vertical ? new Rectangle(rail.X, rail.Y, 2, rail.Height) : new Rectangle(rail.X, rail.Y, rail.Width, 2), new Color(173,137,85));
            for (var n = 0; n < 2; n++)
            {
                // Caps sit at the start and halfway point of each rail, 2 pixels in, each with a
                // small light rivet.
                var cap = vertical ? new Rectangle(rail.X - 1, r.Y + n * r.Height/2 + 2, railW + 2, 8) : new Rectangle(r.X + n * r.Width/2 + 2, rail.Y - 1, 8, railW + 2);
                Fill(cap,new Color(44,31,22)); Fill(new Rectangle(cap.X+2,cap.Y+2,3,3),new Color(155,155,138));
            }
        }
    }
    private void DrawBuffTypeReview()
    {
        // Drawn only when that exact launch argument is present; icons are laid out five per row,
        // 220 pixels apart across and 135 down.
        if (Array.IndexOf(launchArguments, "--campaign-v11-scene=buff-types") < 0) return;
        Fill(new Rectangle(0,0,1280,900), Color.Black * .9f); Panel(new Rectangle(70,60,1140,780), gold);
        Text("EFFECT SYMBOLS", 100, 78, gold, 1.1f);
        for (var i = 0; i < BuffTypeKeys.Length; i++)
        {
            var x = 100 + i % 5 * 220; var y = 120 + i / 5 * 135; SkillArt("effect-" + BuffTypeKeys[i], new(x,y,76,76));
            SkillArt("effect-" + BuffTypeKeys[i], new(x + 95, y + 24, 22, 22)); Text(BuffTypeKeys[i], x, y+83, ink, .75f);
        }
    }

    /// <summary>
    /// Returns false when the key lacks the "effect-" prefix or its remainder is not in
    /// BuffTypeKeys; once matched it returns true even with no atlas loaded, so nothing else is
    /// drawn for it.
    /// </summary>
    private bool DrawBuffTypeIcon(string key, Rectangle bounds)
    {
        if (!key.StartsWith("effect-", StringComparison.Ordinal)) return false;
        var index = Array.IndexOf(BuffTypeKeys, key[7..]); if (index < 0) return false;
        var column = index % 5; var row = index / 5;
        if (!campaignArt.TryGetValue("buff-types-v1", out var atlas)) return true;
        // Atlas boundaries are stored against a 1254-unit size and scaled to the real texture,
        // trimmed 2 units on each side: boundaries 0 and 250 on a 1254-pixel atlas give x 2 and
        // width 246.
        var source = new Rectangle((BuffAtlasColumns[column]+2) * atlas.Width / 1254, (BuffAtlasRows[row]+2) * atlas.Height / 1254, (BuffAtlasColumns[column+1]-BuffAtlasColumns[column]-4) * atlas.Width / 1254, (BuffAtlasRows[row+1]-BuffAtlasRows[row]-4) * atlas.Height / 1254);
        var s = Math.Min((float)bounds.Width/source.Width, (float)bounds.Height/source.Height);
        var w = (int)(source.Width*s); var h = (int)(source.Height*s);
        sprites.Draw(atlas, new Rectangle(bounds.X + (bounds.Width - w) / 2, bounds.Y + (bounds.Height - h) / 2, w, h), source, Color.White);
        return true;
    }
    private void LoadCampaignAudio()
    {
        if (bypassAudio) return;
        // regionalAudioReady is set only if both loads finish without an exception.
        try { LoadAuthoredAudio(); PreloadRegionalAudio(); regionalAudioReady = true; }
        catch (NoAudioHardwareException)
        {
            // On missing hardware, sounds loaded so far are disposed and cleared, and audio is
            // marked muted.
            foreach (var sound in campaignSounds.Values) sound.Dispose(); campaignSounds.Clear();
            mutedAudio = true;
        }
    }
    /// <summary>
    /// "dragon-roar" is played with the "dragon-attack" cue; every other key is passed unchanged.
    /// </summary>
    private void PlayCampaignSound(string key) => PlayAuthoredCue(key == "dragon-roar" ? "dragon-attack" : key, 1, 0, 2, 0, false);
}
