/*
 * Runs the regional ambience and music and sets up scripted self-check scenes for the recovery,
 * journal, merchant and resurrection screens. Each frame UpdateRegionalSoundscape zeroes every
 * voice's target and asks RequireSoundscape again for the voices that the hero's depth, town and
 * indoor state call for. It then fades each voice's mix and gain, and disposes voices that have
 * gone silent. PreloadRegionalAudio fills regionalAudio once, and any key that fails to load or
 * play is kept in missingAudio so it is never tried again. The setup methods change the campaign
 * directly, partly by reflection on Position and Depth, and throw when an expected UI result does
 * not appear.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

/// <summary>Native MonoGame shell around the tested campaign model.</summary>
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns false for scene names it does not handle, so the caller can try other setups. A
    /// handled scene either passes every assertion or throws InvalidOperationException at the first
    /// one that fails.
    /// </summary>
    private bool SetupRecoveryUpdateUiScene(string scene)
    {
        if (scene is not ("buff-types" or "quest-abandon" or "fast-rare-sell" or "soulbinder") && !scene.StartsWith("recovery-town-"))
            return false;
        var w = campaign!;
        int checks = 0;
        // Counts only passed checks, so the summary line reports how many held before the scene
        // finished.
        void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException("Recovery UI assertion failed: " + message); checks++; }
        if (scene == "buff-types")
        {
            // Empties every ring and gear slot so that the buffs of each catalog item are seen on
            // their own.
            Array.Fill(w.Hero.Rings, null);
            foreach (var k in w.Hero.Gear.Keys.ToArray()) w.Hero.Gear[k] = null;
            foreach (var item in Catalog.Items.Values)
            {
                // Puts each item in ring slot 0 and in the main hand at once. Every buff key it
                // yields must start with "effect-" and end in a suffix listed in BuffTypeKeys.
                w.Hero.Rings[0] = item.Id; w.Hero.Gear["Main hand"] = item.Id;
                foreach (var b in w.Buffs()) Require(b.Item2.StartsWith("effect-") && BuffTypeKeys.Contains(b.Item2["effect-".Length..]), "unmapped effect for " + item.Id + ": " + b.Item2);
            }
            // Symbols are unique exactly when the count after Distinct equals the array length.
            var attributes = Enum.GetValues<ProjectLegacy.Simulation.Campaign.Attribute>().Select(a => BuffTypeArt.Attribute(a)).ToArray();
            Require(attributes.Distinct().Count() == attributes.Length, "attributes have distinct symbols");
            var resistances = new[] { "fire", "ice", "lightning", "poison", "magic", "death" }.Select(BuffTypeArt.Resistance).ToArray();
            Require(resistances.Distinct().Count() == resistances.Length, "resistances have distinct symbols");
            // Empties the slots again so the item left from the last pass does not stay equipped.
            Array.Fill(w.Hero.Rings, null); w.Hero.Gear["Main hand"] = null;
        }
        else if (scene == "quest-abandon")
        {
            var id = QuestCatalog.All.First().Id;
            w.AcceptedQuests.Add(id);
            OpenJournal();
            journalSelection = Array.FindIndex(JournalQuests(), q => q.Id == id);
            // The first click should only stage pendingAbandonQuest and leave the quest accepted
            // until the player confirms.
            ClickFantasyJournal(JournalAbandon.Center);
            Require(pendingAbandonQuest == id && w.AcceptedQuests.Contains(id), "abandon waits for confirmation");
            ClickItemDisposal(DisposalCancel.Center);
            Require(pendingAbandonQuest is null && w.AcceptedQuests.Contains(id), "cancel preserves quest");
            ClickFantasyJournal(JournalAbandon.Center);
            ClickItemDisposal(DisposalAccept.Center);
            Require(!w.AcceptedQuests.Contains(id), "confirmed abandon removes active quest");
            // Adds the quest again and reopens the prompt, so the scene ends with the confirmation
            // showing.
            w.AcceptedQuests.Add(id);
            // The index is looked up again because the abandon changed the journal's quest list.
            journalSelection = Array.FindIndex(JournalQuests(), q => q.Id == id);
            ClickFantasyJournal(JournalAbandon.Center);
        }
        else if (scene == "soulbinder" || scene.StartsWith("recovery-town-"))
        {
            // For example "recovery-town-12" parses to depth 12, while "soulbinder" always uses
            // depth 8.
            int depth = scene == "soulbinder" ? 8 : int.Parse(scene["recovery-town-".Length..]);
            typeof(CampaignWorld).GetProperty("Depth")!.SetValue(w, depth);
            // Depth 27 expects the "ignareth-recovery" resident and other depths expect
            // "corpse-recovery". Single throws unless exactly one resident has that role.
            string role = scene == "soulbinder" ? "soulbinder" : depth == 27 ? "ignareth-recovery" : "corpse-recovery";
            var npc = w.Map.Residents.Single(n => n.Role == role);
            // Scans the 3×3 block around the NPC and takes the first tile that is open, is not the
            // hero's tile, lies inside no prop with a positive size and is within distance 1. The
            // hero is moved there. First throws if no tile qualifies.
            var companionDrop = Enumerable.Range(-1, 3).SelectMany(dx => Enumerable.Range(-1, 3)
                .Select(dy => new Tile(npc.Position.X + dx, npc.Position.Y + dy)))
                .First(v => v != w.Position && w.Map.Open(v)
                    && !w.Map.Props.Any(p => p.Width > 0 && p.Height > 0 && v.X >= p.Position.X && v.X < p.Position.X + p.Width && v.Y >= p.Position.Y && v.Y < p.Position.Y + p.Height)
                    && CampaignWorld.Distance(npc.Position, v) <= 1);
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(w, companionDrop);
            // Vision is refreshed after the move so the visible set matches the new position
            // before peers are filtered.
            w.RefreshOnlineVision(); worldZoomIndex = 0;
            RefreshLocalRemoteVisibility();
            Require(w.Map.Residents.Count(n => n.Role == "recovery-companion") == 2, "team has two companions");
            if (scene == "soulbinder")
            {
                BeginConversation(npc);
                SelectConversationTopic(new ConversationTopic("bind-soul", "Bind my soul"));
                Require(w.SoulboundTownName == "Emberwatch" && dialogueBody!.Contains("Emberwatch"), "binding dialogue reports the actual town");
            }
        }
        else
        {
            w.Test("town");
            var merchant = w.Map.Residents.First(n => n.Service == Service.Merchant);
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(w, merchant.Position);
            // Starts with two orbs so each path of the sale can be seen in the count: prompt keeps
            // 2, fast sale leaves 1, locked sale keeps 1.
            w.Hero.Bag["orb-vigor"] = 2;
            modal = "merchant"; fastRareSell = false; RefreshLocalRemoteVisibility();
            RequestItemSale("orb-vigor");
            // In ordinary mode the request only sets rareSaleTarget and sells nothing.
            Require(rareSaleTarget == "orb-vigor" && w.Hero.Bag["orb-vigor"] == 2, "ordinary mode confirms rare sale");
            ClickRareSaleConfirmation(DisposalCancel.Center);
            fastRareSell = true; RefreshLocalRemoteVisibility();
            Require(RequestItemSale("orb-vigor") && w.Hero.Bag["orb-vigor"] == 1 && rareSaleTarget is null, "fast mode sells without prompt");
            RefreshLocalRemoteVisibility();
            // Locking the item must stop the sale even in fast mode, so the count has to stay at
            // 1.
            w.SetItemSaleLock("orb-vigor", true); RefreshLocalRemoteVisibility();
            Require(!RequestItemSale("orb-vigor") && w.Hero.Bag["orb-vigor"] == 1, "fast mode never bypasses item lock");
        }
        // Moves the pointer to a fixed spot and clears text focus so the final view is the same on
        // every run.
        pointerPosition = new Point(1200, 850); textFocus = "";
        Console.WriteLine($"Recovery UI: {scene}: {checks} checks passed.");
        return true;
    }

    private void UpdateRegionalSoundscape(double elapsed)
    {
        // Effect voices and the quest cue are kept up even when regional audio is not ready.
        MaintainEffectVoices();
        UpdateQuestProgressCue();
        if (!regionalAudioReady) return;
        // Limits a frame to 0.25 s so that a stall cannot jump fades and ducking forward.
        float delta = (float)Math.Clamp(elapsed, 0, 0.25);
        // Any voice that is not requested again below keeps a zero target and fades out.
        foreach (var voice in soundscapeVoices.Values) voice.Target = 0;
        if (front == FrontScreen.Playing && campaign is { } w)
        {
            bool town = w.Map.InTown(w.Position);
            bool indoors = w.Map.Interiors.Any(h => h.Contains(w.Position));
            var (ambience, loop, label) = SoundscapeFor(w.Depth, town);
            if (w.Depth == 27 && indoors) RequireSoundscape("ignareth-ambient-stove", false, .55f);
            soundscapeLabel = label;
            RequireSoundscape(ambience, false, indoors ? .25f : .42f);
            // The loop plays at .18 in dark lands and at depths 4, 12 and 30. Otherwise it plays
            // at .65 indoors and .75 outdoors.
            if (loop is not null) RequireSoundscape(loop, true, w.Map.DarkLand || w.Depth is 4 or 12 or 30 ? .18f : indoors ? .65f : .75f);
            double fountainLevel = 0;
            if (!indoors)
                foreach (var p in w.Map.Props.Where(p => p.Art is 100 or 300))
                {
                    // The emitter is the centre of the prop, rounded down by integer division.
                    var emitter = new Tile(p.Position.X + p.Width / 2, p.Position.Y + p.Height / 2);
                    double d = CampaignWorld.Distance(w.Position, emitter);
                    // The level is (7 − d) / 5, capped at .8, and needs line of sight. For example
                    // d = 5 gives .4, d = 2 gives 1.0 capped to .8, and d ≥ 7 adds nothing.
                    if (d < 7 && w.Sight(w.Position, emitter)) fountainLevel = Math.Max(fountainLevel, Math.Clamp((7 - d) / 5, 0, .8));
                }
            if (fountainLevel > .02) RequireSoundscape("ambient-fountain", false, (float)fountainLevel);
            float combatDuck = w.InCombat || w.Warming is not null ? .33f : 1;
            // Eases toward .33 in combat or while warming up, and toward 1 otherwise. The rate is
            // delta/.65 when dropping and delta/2.8 when rising. With delta .1, going from 1 to
            // .33 moves .67×.1/.65 ≈ .10, so the duck is about .90.
            musicDuck += (combatDuck - musicDuck) * Math.Min(1, delta / (combatDuck < musicDuck ? .65f : 2.8f));
        }
        else soundscapeLabel = "Quiet";
        foreach (string id in soundscapeVoices.Keys.ToArray())
        {
            var voice = soundscapeVoices[id];
            float fade = voice.Music ? 6 : 3.2f;
            // Mix rises or falls in a straight line over 6 s for music and 3.2 s for ambience,
            // whatever the target level.
            voice.Mix = Approach(voice.Mix, voice.Target > 0 ? 1 : 0, delta / fade);
            // Gain only moves while the voice is wanted, so a fading voice keeps its last gain as
            // its mix drops.
            if (voice.Target > 0) voice.Gain += (voice.Target - voice.Gain) * Math.Min(1, delta / .75f);
            float category = voice.Music ? musicVolume * musicDuck : ambienceVolume;
            float focus = IsActive ? 1 : .25f;
            // Volume is √mix × gain × category × focus, with ambience boosted 1.3×, clamped to
            // 0..1. Example: mix .25, gain .42, ambience volume 1, window active gives .5 × .42 ×
            // 1.3 ≈ .27. An inactive window cuts it to a quarter.
            voice.Instance.Volume = mutedAudio ? 0 : Math.Clamp(MathF.Sqrt(voice.Mix) * voice.Gain * category * focus * (voice.Music ? 1 : 1.3f), 0, 1);
            // A voice is disposed and removed only once its mix has reached 0 and no one wants it.
            if (voice.Mix <= 0 && voice.Target <= 0) { voice.Instance.Stop(); voice.Instance.Dispose(); soundscapeVoices.Remove(id); }
        }
    }

    /// <summary>
    /// Moves from toward to by at most amount and never overshoots.
    /// </summary>
    private static float Approach(float from, float to, float amount) => from < to ? Math.Min(to, from + amount) : Math.Max(to, from - amount);
    private static (string Ambience, string? Loop, string Label) SoundscapeFor(int depth, bool town)
    {
        // Depths 25–30 are checked before town, so they always get Ignareth ambience. Only depth
        // 30 also gets a music loop.
        if (depth is >= 25 and <= 30)
            return ("ignareth-ambient-" + depth switch { 25 => "ridge", 26 => "tube", 27 => "base", 28 => "terraces", 29 => "shelf", _ => "rim" },
                depth == 30 ? "music-deep-oath" : null, "Ignareth · the mountain remembers fire");
        // These four depths use the same sound in town and in the wild.
        if (depth is 18 or 19 or 33 or 34) return ("ambient-dungeon", "music-deep-oath", "Nocturne · the listening dark");
        // Town depths always get a music loop. Wild depths get one only at depth 4, and unlisted
        // wild depths use glacier sound for 35–39 and dungeon sound otherwise.
        return town
            ? depth switch
            {
                8 => ("ambient-winter", "music-emberwatch", "Emberwatch · A Lantern in the Snow"),
                15 => ("ambient-swamp", "music-lanternwake", "Lanternwake · Lights on Still Water"),
                20 => ("ambient-town", "music-asterfall", "Thornwatch · shelter from Greywind"),
                _ => ("ambient-town", "music-asterfall", "Hearth and Home · town air")
            }
            : depth switch
            {
                0 => ("ambient-woodland", null, "Asterfall · woodland and wind"), 20 => ("ambient-woodland", null, "Greywind March · woods and rising wind"),
                8 or 11 or 12 => ("ambient-winter", null, "Frostmere · wind and settling ice"), 23 or 24 => ("ambient-dungeon", null, "Blackvein · stone and distant picks"),
                32 => ("ambient-dungeon", null, "Mourning Vein · forgotten depths"), 9 or 10 => ("ambient-glacier", null, "Frozen vaults · ice and deep echoes"),
                4 => ("ambient-ember", "music-deep-oath", "Cinderheart · beneath the hearth"), 2 => ("ambient-dungeon", null, "Iron Warrens · distant chains and hollow stone"),
                15 => ("ambient-swamp", null, "Mireveil · reeds, frogs and water"), 1 or 5 or 13 or 16 => ("ambient-flooded", null, "Flooded stone · water and deep echoes"),
                6 or 14 or 17 => ("ambient-roots", null, "Root caves · dripping water and timber"),
                _ => ((depth is >= 35 and <= 39 ? ("ambient-glacier", null, "The Pale Descent · settling glacier ice") : ("ambient-dungeon", null, "Ancient stone · drips and distant echoes")))
            };
    }

    private void PreloadRegionalAudio()
    {
        string root = Path.Combine(AppContext.BaseDirectory, "Content", "Audio");
        // Without the folder nothing is loaded, so RequireSoundscape later marks each key it is
        // asked for as missing.
        if (!Directory.Exists(root)) return;
        foreach (string path in Directory.GetFiles(root, "*.wav").Concat(Directory.GetFiles(Path.Combine(root, "Voices"), "ambient-*.wav")))
        {
            // The id is the bare file name. A file in Voices whose name matches a top-level file
            // replaces it, and the older effect is disposed first.
            string id = Path.GetFileNameWithoutExtension(path);
            try
            {
                using var stream = File.OpenRead(path);
                regionalAudio.GetValueOrDefault(id)?.Dispose(); regionalAudio[id] = SoundEffect.FromStream(stream);
            }
            catch (Exception error) when (error is IOException or NoAudioHardwareException)
            { missingAudio.Add(id); Console.Error.WriteLine($"Soundscape {id} unavailable: {error.Message}"); }
        }
    }

    private void RequireSoundscape(string key, bool music, float target)
    {
        // The bypass flags are checked first. Ambience alone can be bypassed while music still
        // plays.
        if (bypassAudio || (!music && bypassAmbience)) return;
        // A voice that is already playing only gets its new target, even when audio is muted.
        if (soundscapeVoices.TryGetValue(key, out var existing)) { existing.Target = target; return; }
        if (mutedAudio || missingAudio.Contains(key)) return;
        SoundEffectInstance? created = null;
        try
        {
            if (!regionalAudio.TryGetValue(key, out var effect)) { missingAudio.Add(key); return; }
            // The instance loops and starts playing at volume 0. The update loop raises it as the
            // mix fades in.
            created = effect.CreateInstance(); created.IsLooped = true; created.Volume = 0; created.Play();
            // Gain starts at the target so only the mix ramps. Clearing created hands the instance
            // to the dictionary, so finally disposes it only when setup failed part-way.
            soundscapeVoices.Add(key, new(created, music) { Target = target, Gain = target }); created = null;
        }
        catch (Exception error) when (error is IOException or NoAudioHardwareException or InstancePlayLimitException)
        { missingAudio.Add(key); Console.Error.WriteLine($"Soundscape {key} unavailable: {error.Message}"); }
        finally { created?.Dispose(); }
    }

    private void DisposeRegionalSoundscape()
    {
        // Voices are stopped and disposed before the effects they were created from.
        foreach (var voice in soundscapeVoices.Values) { voice.Instance.Stop(); voice.Instance.Dispose(); }
        soundscapeVoices.Clear();
        foreach (var effect in regionalAudio.Values) effect.Dispose();
        regionalAudio.Clear();
    }
    /// <summary>
    /// A known art name takes priority. Otherwise the text comes from the role.
    /// </summary>
    private static string ResidentDescription(Resident resident) => resident.Art switch
    {
        "herald-v1" => "Keeper of tales and distant whispers",
        "aether-scholar" => "Scholar of the Veil",
        "silversmith" => "Silversmith of Thornwatch",
        "blue-enchanter" => "Enchanter of the Blue Lantern",
        _ => ResidentRoleDescription(resident)
    };
    private static string ResidentRoleDescription(Resident resident) => resident.Role switch
    {
        "knight-practice-dummy" => "Practice Dummy · basic weapon training",
        "rogue-practice-lockbox" => "Practice Lockbox · basic lockpicking",
        "king" => "King of Asterfall",
        "queen" => "Queen of Asterfall",
        "jester" => "Court jester",
        _ => resident.Class is { } profession ? Catalog.Class(profession).Name + " instructor" : resident.Service.ToString()
    };

    private void DrawLingeringSpirit(Rectangle bounds)
    {
        Illustration(new IllustrationCut("spirit-lingering-v1",0,0,1143,1400,1143,1400), bounds);
    }

    /// <summary>
    /// A 142 px card inset 16 px from the bottom-left of the map. Its width is up to 680 px but
    /// never wider than the map minus 32.
    /// </summary>
    private Rectangle SoulCard => new(mapBounds.X + 16, mapBounds.Bottom - 154, Math.Min(680, mapBounds.Width - 32), 142);
    /// <summary>
    /// A 190×32 button 15 px in from the card's right edge and 11 px above its bottom.
    /// </summary>
    private Rectangle SoulReleaseButton => new(SoulCard.Right - 205, SoulCard.Bottom - 43, 190, 32);
    private void DrawSoulWindow()
    {
        var w = campaign!; var p = SoulCard;
        Panel(p, gold);
        Text("YOUR SOUL LINGERS", p.X + 16, p.Y + 12, gold);
        // Rounding up means 0.2 s left shows 00:01, and 75 s shows 01:15.
        int seconds = (int)Math.Ceiling(w.SoulSecondsRemaining);
        Text($"Release in {seconds / 60:00}:{seconds % 60:00}", p.Right - 190, p.Y + 15, ink, .8f);
        Text("A Cleric may call you back. Your belongings remain with you.", p.X + 16, p.Y + 45, ink, .72f);
        Text(w.StaffDeathProtected ? "Your belongings are protected; releasing still costs experience." : "Releasing costs experience and worn gear. Your coin stays with you.", p.X + 16, p.Y + 67, muted, .72f);
        Text("Group chat and tells remain open.", p.X + 16, p.Y + 106, muted, .70f);
        Button(SoulReleaseButton, "RELEASE SOUL", false, .78f);
    }

    private bool SetupResurrectionScene(string scene)
    {
        var regions = campaign!.Regions;
        choice = new("Dawnkeeper",
            Profession.Cleric, 0, CharacterChoice.Preset(Profession.Cleric));
        // Replaces the current campaign with a fresh Cleric on seed 731 that keeps the existing
        // regions.
        campaign = new(choice, 731, true, regions);
        var w = campaign;
        w.Test("mastery");
        Tile at = new(73, 43);
        typeof(CampaignWorld).GetProperty("Position")!.SetValue(w, at);
        w.Hero.Gear["Orb"] = "orb-dawns-reprieve"; w.Hero.Gear["Lantern"] = "warden-lantern";
        w.Hero.ActionBar[0] = "cleric-resurrect"; selectedAbility = "cleric-resurrect";
        w.RefreshOnlineVision(); worldZoomIndex = 1; sidebarTab = 5;
        onlinePeers = [];
        if (scene.StartsWith("resurrection-wait", StringComparison.Ordinal))
        {
            w.Test("die"); sidebarTab = 4;
            // Names ending "wide" use zoom 0, names ending "tight" use zoom 2, and any other name
            // uses zoom 1.
            worldZoomIndex = scene.EndsWith("wide") ? 0 : scene.EndsWith("tight") ? 2 : 1;
            // Programmatic click tests the visible rectangle, not the raw text string.
            CampaignClick(new Point(SoulReleaseButton.Center.X, SoulReleaseButton.Bottom + 4), 1);
            // A click 4 px below the button must leave the soul waiting.
            if (!w.AwaitingResurrection) throw new InvalidOperationException("Soul release accepted an outside point.");
            CampaignClick(SoulReleaseButton.Center, 2);
            if (w.AwaitingResurrection || w.Hero.Health <= 0) throw new InvalidOperationException("Soul release missed its center.");
            // Dies again after the successful release so the scene shows the waiting soul under
            // the pointer.
            w.Test("die"); pointerPosition = SoulReleaseButton.Center;
        }
        else
        {
            // The companion stands one tile east of the hero and is selected as the resurrection
            // target.
            Tile companionDrop = new(w.Position.X + 1, w.Position.Y);
            onlinePeers = [new PlayerAppearance("Companion", companionDrop,
                0, Profession.Knight, 12, 0, 0, new Dictionary<string, string>(), "Empty hand", "Empty hand")];
            selectedPlayer = "Companion";
            RememberSelection(SelectedKind.Player, companionDrop);
            if (scene == "resurrection-orb")
            {
                w.WarmOrb();
                // Advances 2.1 s after warming the orb or the ability so the cast is ready to aim.
                w.Advance(2.1);
                orbAiming = true;
            }
            else
            {
                w.Warm("cleric-resurrect"); w.Advance(2.1);
                abilityCursor = "cleric-resurrect";
            }
        }
        Console.WriteLine($"Resurrection native view {scene}; soul {w.AwaitingResurrection}; remaining {w.SoulSecondsRemaining:F0}");
        return true;
    }

    /// <summary>
    /// Brings an offline scene's view up to date the way a server frame would: vision is refreshed
    /// for the hero's current place, and players out of sight are no longer shown.
    /// </summary>
    private void RefreshLocalRemoteVisibility()
    {
        campaign.RefreshOnlineVision();
        // Filters after the vision refresh, so peers are checked against the current visible set.
        // A null peer list becomes empty.
        onlinePeers = onlinePeers?.Where(peer => campaign.Visible.Contains(peer.Position)).ToArray() ?? [];
    }
    /// <summary>
    /// Matches the 25–30 range that SoundscapeFor treats as Ignareth.
    /// </summary>
    private static bool PreserveIgnarethAudio(int region) => region is >= 25 and <= 30;

    /// <summary>
    /// True only off the world map, at depths other than 11 and 12, and either shallower than 25 or
    /// in a dark land or pale glacier region.
    /// </summary>
    private static bool HasAmbientDungeonDetails(Region map) =>
        !map.IsWorldMap && map.Depth is not (11 or 12)
        && (map.Depth < 25 || map.DarkLand || map.PaleGlacier);
}
