/*
 * Draws and handles clicks for a modal with two modes: a forge commission list, and a recovery
 * expedition with a "retrieve belongings" tab and a "private collection" tab. It also drives
 * positional sound for regions 25–30 and draws their exit art. Drawing and clicking share
 * ignarethServicePage, ignarethCollectionTab and displayedRecoveryCases. Each list shows four rows
 * per page, and only the draw clamps the page. UpdateIgnarethAudio polls at most every 0.1 s and
 * caps new hazard cues per poll. It schedules eruption and detail ambience, and plays a forge cue
 * when a new log line about Torvin mentions forging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns false when the service is closed so the caller can draw something else; otherwise it
    /// draws the whole modal and returns true.
    /// </summary>
    private bool DrawIgnarethServices()
    {
        if (!IgnarethServiceOpen) return false;
        var world = campaign;

        Fill(new Rectangle(0, 0, 1280, 900), Color.Black * 0.77f);
        Panel(ModalBounds, gold);
        Button(ModalClose, "X", false, 0.8f);
        // Any modal value other than "ashrunner recovery" draws the forge view.
        bool recoveryMode = modal == "ashrunner recovery";
        Text(recoveryMode ? "RECOVERY EXPEDITION" : "TORVIN'S MOUNTAIN FORGE", 170, 147, gold, 1.2f);
        if (!recoveryMode)
        {
            WrappedText("A lasting commission. Review the finished item and ingredients before choosing your forge work.", new(170, 202, 910, 48), muted, 0.85f);
            var recipes = world.IgnarethAvailableRecipes.ToArray();
            // The highest page is (n-1)/4, so 9 recipes allow pages 0–2 and an empty list allows
            // page 0. Writing the clamp back also undoes a NEXT click that went past the last
            // page.
            ignarethServicePage = Math.Clamp(ignarethServicePage, 0, Math.Max(0, (recipes.Length - 1) / 4));
            // The row count is min(4, n - page*4); 9 recipes on page 2 give one row, and an empty
            // list gives zero rows.
            for (int row = 0; row < Math.Min(4, recipes.Length - ignarethServicePage * 4); row++)
            {
                var recipe = recipes[ignarethServicePage * 4 + row];
                var item = Catalog.Items[recipe.Item];
                var rowArea = IgnarethServiceRow(row);
                Panel(rowArea);
                SkillArt(item.Icon, new Rectangle(rowArea.X + 10, rowArea.Y + 13, 62, 62));
                Inspectable(new Rectangle(rowArea.X + 8, rowArea.Y + 8, 65, 70), item.Id);
                Text(item.Name, rowArea.X + 86, rowArea.Y + 12, gold, 0.95f);
                int materialX = rowArea.X + 86;
                foreach (var material in recipe.Materials)
                {
                    SkillArt(Catalog.Items[material.Key].Icon, new Rectangle(materialX, rowArea.Y + 44, 31, 31));
                    Inspectable(new Rectangle(materialX, rowArea.Y + 42, 125, 37), material.Key);
                    // Shows owned/required for each material, in ink when the bag holds enough and
                    // muted otherwise.
                    Text($"{world.Hero.Bag.GetValueOrDefault(material.Key)}/{material.Value}", materialX + 36, rowArea.Y + 52, world.Hero.Bag.GetValueOrDefault(material.Key) >= material.Value ? ink : muted, 0.8f);
                    materialX += 142;
                }
                Button(IgnarethServiceAction(row), "FORGE · " + Money.Format(recipe.Silver), false, 0.8f);
                // The button is dimmed unless coins cover the price and no material is short. The
                // click handler does not repeat this check, so the dimming is visual only.
                if (world.Hero.Coins >= recipe.Silver && !recipe.Materials.Any(material => world.Hero.Bag.GetValueOrDefault(material.Key) < material.Value)) continue;
                Fill(IgnarethServiceAction(row), Color.Black * 0.35f);
            }
            if (recipes.Length == 0) WrappedText("Torvin has no commission to discuss yet. Strange discoveries may give him something to think about.", new(190, 300, 840, 100), ink, 0.95f);
            Text("CARRIED COIN", 170, 701, muted, 0.75f);
            Text(Money.Format(world.Hero.Coins), 314, 701, gold, 0.85f);
            // The page count is max(1, ceil(n/4)), so 9 recipes show "/ 3" and none show "/ 1".
            Text($"Page {ignarethServicePage + 1} / {Math.Max(1, (recipes.Length + 3) / 4)}", 646, 745, muted, 0.8f);
        }
        else
        {
            Button(new Rectangle(170, 202, 245, 38), "RETRIEVE BELONGINGS", !ignarethCollectionTab, 0.8f);
            Button(new Rectangle(430, 202, 245, 38), "PRIVATE COLLECTION", ignarethCollectionTab, 0.8f);
            if (!ignarethCollectionTab)
            {
                Text("Fee: 15% of carried and banked coin when you fell; 20% if creatures took your gear.", 170, 253, muted, 0.73f);
                var cases = world.IgnarethRecoveryCases;
                ignarethServicePage = Math.Clamp(ignarethServicePage, 0, Math.Max(0, (cases.Count - 1) / 4));
                // These rows are stored in a field so the click handler acts on exactly the cases
                // drawn on screen.
                displayedRecoveryCases = cases.Skip(ignarethServicePage * 4).Take(4).ToArray();
                for (int row = 0; row < displayedRecoveryCases.Length; row++)
                {
                    var record = displayedRecoveryCases[row];
                    var rowArea = IgnarethServiceRow(row);
                    Panel(rowArea);
                    Text(record.Place, rowArea.X + 13, rowArea.Y + 12, gold, 0.9f);
                    string items = $"{record.ItemCount} items";
                    string money = record.Coins > 0 ? " · " + Money.Format(record.Coins) : "";
                    // Remaining hours are truncated and floored at 0, so 5h40m shows 5h and an
                    // expired case shows 0h.
                    Text(items + money + $" · {Math.Max(0, (int)(record.ExpiresUtc - DateTimeOffset.UtcNow).TotalHours)}h remaining", rowArea.X + 13, rowArea.Y + 43, ink, 0.78f);
                    // Fee already includes TrackingFee, so the base is shown as the difference.
                    // For example, Fee 120 with tracking 20 reads "Recovery: 100 · Creature
                    // tracking: +20".
                    Text("Recovery: " + Money.Format(record.Fee - record.TrackingFee) + (record.TrackingFee > 0 ? " · Creature tracking: +" + Money.Format(record.TrackingFee) : ""), rowArea.X + 13, rowArea.Y + 66, record.TrackingFee > 0 ? gold : muted, 0.68f);
                    int previewX = 0;
                    // Null Items count as empty, and at most four previews are drawn, 48 px apart.
                    foreach (var preview in (record.Items ?? new Dictionary<string, int>()).Take(4))
                    {
                        var place = new Rectangle(rowArea.X + 418 + previewX++ * 48, rowArea.Y + 10, 32, 32);
                        SkillArt(Catalog.Items[preview.Key].Icon, place);
                        Inspectable(place, preview.Key);
                    }
                    Button(IgnarethServiceAction(row), "RETRIEVE · " + Money.Format(record.Fee), false, 0.78f);
                    // The button stays undimmed when the bank alone covers the fee, or when
                    // carried coin covers what the bank lacks. For example, fee 100, bank 60 and
                    // carried 40 give 40 >= 40, so it is enabled.
                    if (world.Hero.BankCoins >= record.Fee || world.Hero.Coins >= record.Fee - world.Hero.BankCoins)
                        continue;
                    Fill(IgnarethServiceAction(row), Color.Black * 0.35f);
                }
                if (cases.Count == 0) WrappedText("No belongings are awaiting recovery. This team retrieves the equipment you left behind, including items carried away by creatures.", new(190, 305, 830, 110), ink, 0.9f);
                Text("AVAILABLE: " + Money.Format(world.Hero.BankCoins) + " banked + " + Money.Format(world.Hero.Coins) + " carried", 170, 701, gold, 0.8f);
            }
            else
            {
                Text("Safe until collected · click an item to collect one · a full pack leaves everything here", 170, 253, muted, 0.78f);
                // Each entry pairs an item id with the count waiting.
                var held = world.IgnarethRecoveredItems.ToArray();
                ignarethServicePage = Math.Clamp(ignarethServicePage, 0, Math.Max(0, (held.Length - 1) / 4));
                for (int row = 0; row < Math.Min(4, held.Length - ignarethServicePage * 4); row++)
                {
                    var entry = held[ignarethServicePage * 4 + row];
                    var rowArea = IgnarethServiceRow(row);
                    Panel(rowArea);
                    SkillArt(Catalog.Items[entry.Key].Icon, new Rectangle(rowArea.X + 12, rowArea.Y + 13, 60, 60));
                    Inspectable(new Rectangle(rowArea.X + 8, rowArea.Y + 8, 630, 75), entry.Key);
                    Text(Catalog.Items[entry.Key].Name, rowArea.X + 88, rowArea.Y + 18, ink, 0.95f);
                    Text($"Waiting: {entry.Value}", rowArea.X + 88, rowArea.Y + 52, muted, 0.85f);
                    Button(IgnarethServiceAction(row), "COLLECT ONE", false, 0.85f);
                }
                if (held.Length == 0) Text("No recovered items are waiting. Your collection is private to this character.", 190, 312, ink, 0.85f);
                // The coin button appears only for a positive balance, and the click handler tests
                // the same condition.
                if (world.IgnarethRecoveredCoins > 0L) Button(new Rectangle(170, 689, 420, 34), "COLLECT COIN · " + Money.Format(world.IgnarethRecoveredCoins), false, 0.8f);
            }
        }
        Button(IgnarethBack, "BACK TO CONVERSATION", false, 0.72f);
        Button(IgnarethPrevious, "PREVIOUS", false, 0.78f);
        Button(IgnarethNext, "NEXT", false, 0.78f);
        WrappedText(WindowFeedback, new Rectangle(170, 784, 910, 36), gold, 0.78f);
        return true;
    }
    /// <summary>
    /// Once the modal is open, every click is consumed and true is returned, even one that hits no
    /// control.
    /// </summary>
    private bool ClickIgnarethServices(Point p)
    {
        if (!IgnarethServiceOpen) return false;
        var world = campaign;
        if (ModalClose.Contains(p))
        {
            modal = "";
            return true;
        }
        if (IgnarethBack.Contains(p))
        {
            // Returns to the remembered NPC's conversation, or closes the modal if there is none.
            if (conversationNpc != null) BeginConversation(conversationNpc);
            else modal = "";
            return true;
        }
        if (IgnarethPrevious.Contains(p))
        {
            ignarethServicePage = Math.Max(0, ignarethServicePage - 1);
            return true;
        }
        if (IgnarethNext.Contains(p))
        {
            // No upper bound is applied here; the next draw clamps the page back into range.
            ignarethServicePage++;
            return true;
        }
        // Forge mode is recognised only by this exact value; every other open modal value falls
        // through to the recovery handling below.
        if (modal == "mountain forge")
        {
            // Rebuilds the same four-item slice that the draw shows for the stored page.
            var recipes = world.IgnarethAvailableRecipes.Skip(ignarethServicePage * 4).Take(4).ToArray();
            for (int row = 0; row < recipes.Length; row++)
            {
                if (!IgnarethServiceAction(row).Contains(p)) continue;
                string id = recipes[row].Item;
                // The id is copied into a local so the lambda captures this row's item.
                ServiceAction(() => world.ForgeIgnareth(id));
            }
            return true;
        }
        // Switching tabs resets the page. The click then continues on to the row checks for the
        // tab just selected.
        if (new Rectangle(170, 202, 245, 38).Contains(p))
        {
            ignarethCollectionTab = false;
            ignarethServicePage = 0;
        }
        if (new Rectangle(430, 202, 245, 38).Contains(p))
        {
            ignarethCollectionTab = true;
            ignarethServicePage = 0;
        }
        if (ignarethCollectionTab)
        {
            // Coins are collected through the same call as items, using the key "coins" and a
            // count of 1.
            if (world.IgnarethRecoveredCoins > 0 && new Rectangle(170, 689, 420, 34).Contains(p))
                ServiceAction(() => world.CollectIgnarethRecovery("coins", 1));
            var held = world.IgnarethRecoveredItems.Skip(ignarethServicePage * 4).Take(4).ToArray();
            for (int row = 0; row < held.Length; row++)
            {
                if (!IgnarethServiceAction(row).Contains(p)) continue;
                string id = held[row].Key;
                ServiceAction(() => world.CollectIgnarethRecovery(id, 1));
            }
        }
        else
        {
            // Uses the array cached by the last draw rather than the live list, so row indexes
            // match what was shown. Each case's QuoteToken is passed along with it.
            var cases = displayedRecoveryCases;
            for (int row = 0; row < cases.Length; row++)
            {
                if (!IgnarethServiceAction(row).Contains(p)) continue;
                var record = cases[row];
                ServiceAction(() => world.RecoverBelongings(record.Region, record.LootId, record.QuoteToken));
            }
        }
        return true;
    }
    /// <summary>
    /// For non-ambience sounds, "rockfall" and "forge" go to PlayAuthoredCue. Every other key is
    /// looked up as "ignareth-" + key in regionalAudio.
    /// </summary>
    private void PlayIgnarethSound(string key, Tile? location = null, float gain = 1f, bool ambience = false)
    {
        bool authoredCue = !ambience && key is "rockfall" or "forge";
        if (authoredCue)
        {
            float distance1 = location is Tile spatial ? CampaignWorld.Distance(campaign.Position, spatial) : 0f;
            // Gain falls off linearly to zero at distance 14, so at distance 7 it is halved. Pan
            // is dx/9 clamped to ±0.8, so dx 4.5 pans 0.5.
            PlayAuthoredCue(key, gain * Math.Clamp(1f - distance1 / 14f, 0f, 1f),
                location is Tile xLocation ? Math.Clamp((xLocation.X - campaign.Position.X) / 9f, -0.8f, 0.8f) : 0f);
            return;
        }
        // The authored path returns above, so only this path checks mute, bypass and window focus.
        // It skips silently when the clip is missing.
        if (mutedAudio || bypassAudio || !IsActive || !regionalAudio.TryGetValue("ignareth-" + key, out var sound)) return;
        float distance = location is Tile t ? CampaignWorld.Distance(campaign.Position, t) : 0f;
        float pan = location is Tile panTile ? Math.Clamp((panTile.X - campaign.Position.X) / 9f, -0.8f, 0.8f) : 0f;
        // Ambience and effects are scaled by separate volume settings before distance attenuation.
        float level = (ambience ? ambienceVolume : effectsVolume) * gain * Math.Clamp(1f - distance / 14f, 0f, 1f);
        // soundVariation % 5 - 2 cycles the pitch through steps of 0.018.
        // InstancePlayLimitException is swallowed, so a sound over the instance limit is simply
        // dropped.
        try { sound.Play(Math.Clamp(level, 0f, 1f), (soundVariation++ % 5 - 2) * 0.018f, pan); } catch (Microsoft.Xna.Framework.Audio.InstancePlayLimitException) { }
    }
    private void UpdateIgnarethAudio()
    {
        var world = campaign;
        // On a depth or world change, the hazard cache is cleared and timers restart. The first
        // eruption comes after 90 s at depth 29 or deeper, otherwise 180 s.
        if (ignarethHeardRegion != world.Depth || ignarethHeardWorld != world)
        {
            ignarethHeardWorld = world;
            ignarethHeardRegion = world.Depth;
            ignarethVoices.Clear();
            ignarethHazardVoices.Clear();
            nextIgnarethEruption = uiTime + (world.Depth >= 29 ? 90 : 180);
            nextIgnarethDetail = uiTime + 8;
            nextIgnarethVoice = uiTime + 5;
            // Zero makes the first poll run on the next update.
            nextIgnarethPoll = 0;
            // Seeding with the current last message stops an old log line from triggering the
            // forge cue.
            ignarethLastLog = world.Messages.LastOrDefault() ?? "";
        }
        // The rope cue plays once on the transition into climbing, at any depth, because it comes
        // before the depth gate.
        if (world.ClimbingRope && !ignarethWasClimbing) PlayIgnarethSound("rope", gain: 0.7f);
        ignarethWasClimbing = world.ClimbingRope;
        // Everything below runs only at depths 25–30, and at most once per 0.1 s.
        if (world.Depth < 25 || world.Depth > 30 || uiTime < nextIgnarethPoll) return;
        nextIgnarethPoll = uiTime + 0.1;

        // Caps new hazard cues at three per poll.
        int budget = 3;

        var currentHazards = new HashSet<string>();
        foreach (var hazard in world.Map.IgnarethHazards)
        {
            // Hazards with no visible tile are skipped, so the stale sweep forgets them and they
            // sound again when seen later.
            if (hazard.Tiles.Count == 0 || !hazard.Tiles.Any(world.Visible.Contains)) continue;
            var spatial = hazard.Tiles[0];
            // Identifies a hazard by its kind and its first tile.
            var key = $"{hazard.Kind}:{spatial.X}:{spatial.Y}";
            bool active = hazard.WarningSeconds <= 0;
            currentHazards.Add(key);
            bool heardBefore = ignarethHazardVoices.TryGetValue(key, out bool heardActive);
            // Plays on a hazard's first sighting or when it flips between warning and active. Its
            // state is recorded at the end of the loop even when the budget is spent, so an
            // over-budget cue is lost, not deferred.
            if (budget > 0 && (!heardBefore || heardActive != active))
            {
                string cue;
                switch (hazard.Kind)
                {
                    // "rockfall" takes the authored-cue path in PlayIgnarethSound.
                    case "rock": cue = active ? "rockfall" : "rock-warning"; break;
                    case "deathburst":
                    case "burst": cue = active ? "pyroclast-burst" : "crack"; break;
                    default: cue = active ? "vent" : "vent-warning"; break;
                }
                PlayIgnarethSound(cue, spatial, 0.75f);
                budget--;
            }
            ignarethHazardVoices[key] = active;
        }
        // Keys are copied with ToArray first because the dictionary cannot be modified while it is
        // enumerated.
        foreach (var stale in ignarethHazardVoices.Keys.Where(k => !currentHazards.Contains(k)).ToArray()) ignarethHazardVoices.Remove(stale);

        if (!bypassAmbience) {
        // Eruptions play only at depth 27 or deeper, louder at depth 30. The next one adds
        // soundVariation*37 % 90 seconds of jitter; for example, 5 gives 185 % 90 = 5.
        if (uiTime >= nextIgnarethEruption && world.Depth >= 27)
        {
            PlayIgnarethSound("eruption",
                gain: world.Depth == 30 ? 0.42f : 0.26f,
                ambience: true);
            nextIgnarethEruption = uiTime + (world.Depth >= 29 ? 90 : 180) + (soundVariation * 37 % 90);
        }

        if (uiTime >= nextIgnarethDetail)
        {
            // Picks the nearest visible thermal vent and bubbles at its position. With no vent, it
            // plays an unpositioned crack, the icy variant at depth 26 or shallower.
            var vents = world.Visible.Where(t => world.Map.At(t) == Ground.ThermalVent)
                .OrderBy(t => CampaignWorld.Distance(world.Position, t)).Take(1).ToArray();
            if (vents.Length != 0)
                PlayIgnarethSound("bubble", vents[0], 0.30f, ambience: true);
            else
                PlayIgnarethSound(world.Depth <= 26 ? "ice-crack" : "crack", gain: 0.12f, ambience: true);
            // The next detail sound comes 10 to 26 seconds later.
            nextIgnarethDetail = uiTime + 10 + soundVariation % 17;
        }
        } // end bypassAmbience

        var latestLog = world.Messages.LastOrDefault() ?? "";
        // Only the newest message is checked. It must differ from the last one seen, mention
        // Torvin, and contain "forg" or "reinforc", all case-insensitive.
        if (latestLog != ignarethLastLog && latestLog.Contains("Torvin", StringComparison.OrdinalIgnoreCase))
        {
            if (latestLog.Contains("forg", StringComparison.OrdinalIgnoreCase) || latestLog.Contains("reinforc", StringComparison.OrdinalIgnoreCase))
                PlayIgnarethSound("forge", gain: 0.6f);
        }
        ignarethLastLog = latestLog;
    }
    /// <summary>
    /// Maps creature kinds to voice names and returns null for any unlisted kind.
    /// </summary>
    private static string IgnarethVoice(string kind) => kind switch
    {
        "ignareth-salamander" or "ignareth-magma-salamander" => "salamander",
        "ignareth-slagling" => "slagling",
        "ignareth-crawler" => "crawler",
        "ignareth-brute" => "brute",
        "ignareth-wraith" => "wraith",
        "ignareth-bat" => "bat",
        "ignareth-elemental" => "elemental",
        "ignareth-stalker" => "stalker",
        "ignareth-drakeling" => "drakeling",
        "ignareth-elder" => "elder",
        "ignareth-sentinel" => "sentinel",
        "kharzun" => "kharzun",
        "vharaxis" => "vharaxis",
        _ => null,
    };
    /// <summary>
    /// A tile counts when it is an exit and either the current map's depth or the exit's
    /// destination region lies in 25–30.
    /// </summary>
    private static bool IsIgnarethExit(Region map, Tile at) => map.Exits.TryGetValue(at, out var exit) &&
        (map.Depth is >= 25 and <= 30 || exit.Region is >= 25 and <= 30);
    /// <summary>
    /// Returns true for every qualifying exit, even when its art key is absent and nothing is
    /// drawn.
    /// </summary>
    private bool DrawIgnarethExit(Tile at)
    {
        var map = campaign.Map;
        if (!IsIgnarethExit(map, at)) return false;
        var rope = map.RopeAt(at);
        bool hasRope = rope != null;
        // A snow entry is a MountainCaves entry leaving this depth from this tile with its rope
        // flag set.
        bool snowEntry = Region.MountainCaves.Any(c => c.fromRegion == map.Depth && c.from == at && c.rope);
        // With a rope, the art is chosen by climb direction; without one, it is the snow cave or
        // the plain cave mouth.
        string artKey = hasRope ? rope.Ascending ? "ignareth-rope-wall" : "ignareth-rope-descent"
            : snowEntry ? "ignareth-cave-snow" : "ignareth-cave-mouth";
        var mapPosition = CampaignPoint(at);
        Color marker = Color.White;
        // The whole image is drawn, into a 160×120 box for ropes and a 240×180 box for caves,
        // raised above the tile.
        if (campaignArt.TryGetValue(artKey, out var art))
            Illustration(new IllustrationCut(artKey, 0, 0, art.Width, art.Height, art.Width, art.Height),
                hasRope ? new Rectangle(mapPosition.X - 40, mapPosition.Y - 100, 160, 120) : new Rectangle(mapPosition.X - 80, mapPosition.Y - 150, 240, 180), marker);
        return true;
    }

    /// <summary>
    /// Builds a new array of scene keys on every access.
    /// </summary>
    private static string[] IgnarethVisualFixScenes => new[] {
        "ignareth-rope-27-0", "ignareth-rope-28-0", "ignareth-rope-28-1", "ignareth-rope-29-0", "ignareth-rope-29-1",
        "ignareth-rope-30-0", "ignareth-entrance-20-0", "ignareth-entrance-25-0", "ignareth-entrance-25-1",
        "ignareth-entrance-26-0", "ignareth-entrance-26-1", "ignareth-entrance-27-0",
        "ignareth-warning-drake", "ignareth-warning-dragon", "ignareth-fire-drake", "ignareth-fire-dragon",
        "ignareth-ground-warmup", "ignareth-ground-active", "ignareth-ground-overlap",
        "ignareth-ground-expired" };
}
