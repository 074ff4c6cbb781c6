/*
 * Loads a voice bank of cue keys, each with a list of take names, plus a creature-to-profile map,
 * and decodes every referenced WAV into a shared sound table. Playback plays each cue's takes in
 * turn, suppresses rapid repeats of a key, and keeps a capped, priority-ranked list of live voices
 * whose volume follows the sliders. A per-frame observer compares the world against stored
 * baselines to fire footstep, door, progress and inventory cues. The remaining code runs scripted
 * audio and loot checks, draws and handles the sound settings window, and lays out coin
 * denominations for the bank screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using System.Text.Json;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Cue lists are read before any WAV is opened, because the decode loop below takes its file
    /// names from them. The quest-progress and poison-tick entries are written after the other
    /// loaders, so they replace any entries with those keys that the loaders added.
    /// </summary>
    private void LoadAuthoredAudio()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Content", "Audio", "Voices");
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "bank.json")));
        foreach (var cue in document.RootElement.GetProperty("cues").EnumerateObject())
            audioCues[cue.Name] = cue.Value.EnumerateArray().Select(x => x.GetString()!).ToArray();
        foreach (var creature in document.RootElement.GetProperty("creatures").EnumerateObject())
            creatureProfiles[creature.Name] = creature.Value.GetString()!;
        // Distinct means a take shared by several cues is decoded once and the same SoundEffect is
        // reused.
        foreach (var key in audioCues.Values.SelectMany(x => x).Distinct())
        {
            using var stream = File.OpenRead(Path.Combine(root, key + ".wav"));
            campaignSounds[key] = SoundEffect.FromStream(stream);
        }
        LoadReviewedCreatureAudio();
        LoadAetherAudio();
        audioCues["quest-progress"] = ["quest-progress"];
        using (var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Content", "Audio", "quest-progress.wav")))
            campaignSounds["quest-progress"] = SoundEffect.FromStream(stream);
        audioCues["poison-tick"] = ["poison-tick"];
        using (var stream = File.OpenRead(Path.Combine(root, "poison-tick.wav")))
            campaignSounds["poison-tick"] = SoundEffect.FromStream(stream);
    }
    /// <summary>
    /// Plays a cue's takes in turn: with three takes and no stored counter, the first call returns
    /// take 0 and stores 1, then the next calls return take 1, take 2 and take 0 again. The modulo
    /// on read keeps a stored index inside the array if the take list has changed length. Returns
    /// null for an unknown key, an empty list, or a take with no decoded sound.
    /// </summary>
    private SoundEffect? CueSound(string key)
    {
        // The rotation counter and the cue lookup use the key returned here, while the repeat
        // throttle in PlayAuthoredCue uses the caller's key.
        key = AetherAudioKey(key);
        if (!audioCues.TryGetValue(key, out var takes) || takes.Length == 0) return null;
        var take = audioTakes.GetValueOrDefault(key);
        audioTakes[key] = (take + 1) % takes.Length;
        return campaignSounds.GetValueOrDefault(takes[take % takes.Length]);
    }
    /// <summary>
    /// Returns true only when a voice actually started. Priority ranks cues for eviction, and
    /// priorities 0 and 1 count as low.
    /// </summary>
    private bool PlayAuthoredCue(string key, float gain = 1f, float pan = 0, int priority = 2, float pitch = 0, bool ambience = false)
    {
        // Finished voices are removed first, so the limits below count only sounds that are still
        // live.
        MaintainEffectVoices();
        var volume = ambience ? ambienceVolume : effectsVolume;
        // Ambience cues are scaled by the ambience slider and can also be blocked on their own by
        // bypassAmbience.
        if (mutedAudio || bypassAudio || !IsActive || volume <= 0 || ambience && bypassAmbience) return false;
        // A key is ignored if it played less than 0.12 s ago; the timestamp is written only after
        // a successful play.
        if (audioLastPlayed.TryGetValue(key, out var last) && uiTime - last < 0.12) return false;
        // The take counter advances here, even if the voice limits below then drop the cue.
        var sound = CueSound(key);
        if (sound is null) return false;
        // No more than four low-priority voices can sound at once; a fifth low-priority cue is
        // dropped.
        if (effectVoices.Count(v => v.Priority <= 1) >= 4 && priority <= 1) return false;
        // With twelve live voices, the first voice of strictly lower priority is stopped to make
        // room. If all twelve are priority 2, a new priority-2 cue is dropped, but a priority-3
        // cue replaces the first priority-2 voice.
        if (effectVoices.Count >= 12)
        {
            var weak = effectVoices.FirstOrDefault(v => v.Priority < priority);
            if (weak is null) return false;
            weak.Instance.Stop();
            weak.Instance.Dispose();
            effectVoices.Remove(weak);
        }
        SoundEffectInstance? instance = null;
        try
        {
            instance = sound.CreateInstance();
            // For example, a slider at 0.5 and a gain of 0.7 gives a volume of 0.35.
            instance.Volume = Math.Clamp(volume * gain, 0, 1);
            instance.Pan = Math.Clamp(pan, -1, 1);
            instance.Pitch = Math.Clamp(pitch, -1, 1);
            instance.Play();
            // Gain is kept so that MaintainEffectVoices can rescale the voice when a slider moves.
            effectVoices.Add(new EffectVoice(instance, priority, gain, ambience));
            audioLastPlayed[key] = uiTime;
            return true;
        }
        catch (InstancePlayLimitException)
        {
            instance?.Dispose();
            return false;
        }
    }
    /// <summary>
    /// Walks the list backwards so that RemoveAt does not skip the next element. Muting, losing
    /// focus or leaving the Playing screen stops and disposes every voice. Otherwise each voice's
    /// volume is set to the current slider multiplied by its stored gain.
    /// </summary>
    private void MaintainEffectVoices()
    {
        for (int i = effectVoices.Count - 1; i >= 0; i--)
        {
            var voice = effectVoices[i];
            if (mutedAudio || !IsActive || front != FrontScreen.Playing || voice.Instance.State == SoundState.Stopped)
            {
                voice.Instance.Stop();
                voice.Instance.Dispose();
                effectVoices.RemoveAt(i);
                continue;
            }
            voice.Instance.Volume = Math.Clamp((voice.Ambience ? ambienceVolume : effectsVolume) * voice.Gain, 0, 1);
        }
    }
    private void DisposeEffectVoices()
    {
        foreach (var voice in effectVoices)
        {
            voice.Instance.Stop();
            voice.Instance.Dispose();
        }
        effectVoices.Clear();
    }
    /// <summary>
    /// Returns true when the world instance or its depth changed since the last call. In that case
    /// no cues play and only the baselines are reset, so entering an area does not announce its
    /// existing state.
    /// </summary>
    private bool ObserveInteractionAudio()
    {
        if (campaign is not CampaignWorld world) return false;
        bool region = !ReferenceEquals(interactionAudioWorld, world) || interactionAudioRegion != world.Depth;
        // Door states are taken only from visible tiles within distance 5 of the hero.
        var doors = world.Visible.Where(t => CampaignWorld.Distance(world.Position, t) <= 5 && world.Map.At(t) is Ground.DoorClosed or Ground.DoorOpen).ToDictionary(t => t, world.Map.At);
        bool pet = world.Pet is { Health: > 0 };
        if (!region)
        {
            // A footstep plays only for a move of one tile or less, so teleports are silent, and
            // at most once every 0.22 s.
            if (world.Position != audioPosition && CampaignWorld.Distance(world.Position, audioPosition) <= 1 && uiTime >= nextFootstep)
            {
                var step = world.Map.At(world.Position);
                // WoodFloor sounds like wood only inside an interior; everything else not listed
                // falls back to concrete.
                var floor = step switch
                {
                    Ground.Water or Ground.DeepWater or Ground.DeepIce => "water",
                    Ground.Grass or Ground.WildWheat => "grass",
                    Ground.Snow => "snow",
                    Ground.WoodFloor when world.Map.Interiors.Any(h => h.Contains(world.Position)) => "wood",
                    _ => "concrete"
                };
                PlayAuthoredCue("step-" + floor, 0.50f, priority: 0);
                nextFootstep = uiTime + 0.22;
            }
            // Only doors already tracked on the previous call and whose state changed make a
            // sound, so a door coming into range is silent.
            foreach (var door in doors)
                if (audioDoors.TryGetValue(door.Key, out var before) && before != door.Value)
                    PlayAuthoredCue(door.Value == Ground.DoorOpen ? "door-open" : "door-close", 0.70f);
            if (world.BumpSerial != audioBump) PlayAuthoredCue("bump", 0.50f, priority: 0);
            if (world.Hero.Level > audioLevel) PlayAuthoredCue("level-up", 0.9f, priority: 3);
            if (world.Hero.Learned.Count > audioKnown) PlayAuthoredCue("discover", 0.8f, priority: 3);
            // When coins and the inventory change on the same call, only the coin sound plays.
            if (world.Hero.Coins != audioCoins) PlayAuthoredCue("coins", 0.65f, priority: 0);
            else if (world.InventoryPlacementSerial != audioInventory) PlayAuthoredCue("inventory", 0.6f, priority: 0);
            if (pet != audioPet) PlayAuthoredCue(pet ? "summon" : "dismiss", 0.70f);
            if (modal != audioModal && modal is "book" or "journal") PlayAuthoredCue("book", 0.65f, priority: 0);
        }
        // Baselines are updated on every call, including region changes, so the next call compares
        // against the current state.
        interactionAudioWorld = world;
        interactionAudioRegion = world.Depth;
        audioPosition = world.Position;
        audioLevel = world.Hero.Level;
        audioKnown = world.Hero.Learned.Count;
        audioCoins = world.Hero.Coins;
        audioInventory = world.InventoryPlacementSerial;
        audioBump = world.BumpSerial;
        audioPet = pet;
        audioModal = modal;
        audioDoors = doors;
        return region;
    }
    /// <summary>
    /// Runs scripted checks for the three audio scenes and returns false for any other name. Expect
    /// counts each check and throws InvalidOperationException carrying its label on the first
    /// failure.
    /// </summary>
    private bool SetupAudioUpdateScene(string scene)
    {
        if (scene is not ("audio-ward" or "audio-loot" or "audio-bank")) return false;
        var world = campaign!;
        int checks = 0;
        void Expect(bool condition, string label) { checks++; if (!condition) throw new InvalidOperationException(label); }
        world.Test("town");
        sidebarTab = 0;
        modal = "";
        if (scene == "audio-ward")
        {
            world.Hero.Learned.Add("thaumaturge-3");
            world.Hero.ActionBar[0] = "thaumaturge-3";
            Expect(world.Warm("thaumaturge-3") && world.UseAbility("thaumaturge-3", world.Position), "Veil Ward casts normally");
            Expect(world.EffectIcon == "veil-ward", "Dedicated ward icon reaches renderer");
            Expect(Math.Abs(world.WardRemaining - 30) < .001, "Veil Ward starts at thirty seconds");
            overnightSpell = "thaumaturge-3";
            overnightTarget = world.Position;
        }
        else if (scene == "audio-loot")
        {
            world.Map.Loot.Clear(); world.Hero.Bag.Clear();
            var here = world.Position; var adjacent = new Tile(here.X + 1, here.Y);
            world.Map.Tiles[adjacent.X, adjacent.Y] = Ground.Monument;
            world.Map.Props.Add(new TownProp(adjacent, 406, "Old monument", Ground.Monument, 1, 1));
            var under = new GroundLoot { Id = 98101, Position = here, Label = "At your feet" }; under.Items["balm"] = 1;
            var beside = new GroundLoot { Id = 98102, Position = adjacent, Label = "Remains beside the monument" }; beside.Items["tonic"] = 2;
            world.Map.Loot.Add(under); world.Map.Loot.Add(beside); world.RefreshOnlineVision();
            // L with no tile argument must choose the pile on the hero's own tile when piles exist
            // both there and on the adjacent tile.
            OpenLoot(); Expect(UnderfootItems().Length == 1 && UnderfootPiles().Single().Id == under.Id, "L prefers own tile");
            OpenLoot(adjacent); Expect(UnderfootPiles().Single().Id == beside.Id, "Right-click focuses reachable tile");
            Expect(world.PlaceInventoryItem("tonic", 1, "loot:98102", "pack", null), "Cursor pickup beside solid scenery");
            Expect(beside.Items["tonic"] == 1 && UnderfootItems().Length == 1, "Open window refreshes exact remainder");
            world.Loot(under.Id, "balm"); OpenLoot();
            Expect(UnderfootPiles().Single().Id == beside.Id, "L falls back to nearby corpse");
            Expect(!world.Map.Open(adjacent), "Monument remains solid");
        }
        else
        {
            // The thresholds require the full production bank to have been loaded and decoded.
            Expect(audioCues.Count > 140 && campaignSounds.Count > 400, "Production WAV bank decoded by MonoGame");
            foreach (var kind in world.Regions.SelectMany(r => r.Mobs).Select(m => m.Kind).Distinct())
                Expect(creatureProfiles.ContainsKey(kind), "Explicit sound profile: " + kind);
            foreach (var cue in audioCues)
            {
                var effect = CueSound(cue.Key); Expect(effect is not null && effect.Duration.TotalSeconds > 0, "Decodable cue " + cue.Key);
                // For a cue with several takes, two calls in a row must return different sound
                // objects, which depends on the rotation in CueSound.
                if (cue.Value.Length > 1) Expect(!ReferenceEquals(effect, CueSound(cue.Key)), "Rotating take " + cue.Key);
            }
            // The earlier mute state is restored after the check so that the following steps run
            // with normal audio.
            var wasMuted = mutedAudio; mutedAudio = true;
            Expect(!PlayAuthoredCue("orc-attack") && effectVoices.Count == 0, "Mute suppresses and disposes one-shots");
            // The first observation sets the baselines, and the next check confirms that it did so
            // without treating existing progress as new.
            mutedAudio = wasMuted; ObserveInteractionAudio();
            Expect(audioLevel == world.Hero.Level && audioKnown == world.Hero.Learned.Count, "Login baselines do not announce old progress");
            CheckReviewedCreatureAudio(Expect);
        }
        Console.WriteLine($"Audio update native checks: {scene}: {checks} passed");
        return true;
    }
    /// <summary>
    /// The three rows sit at y = 335, 455 and 575. Each bar fills 400 times its value, so 50% draws
    /// 200 px. The two test buttons line up with the first two rows.
    /// </summary>
    private void DrawAudioWindow()
    {
        Text("SOUND & ATMOSPHERE", 170, 247, gold, 1.1f);
        Button(new Rectangle(900, 242, 195, 40), mutedAudio ? "UNMUTE ALL [V]" : "MUTE ALL [V]", mutedAudio, .8f);
        var rows = new[] { "Effects and warming chants", "Environmental ambience", "Town music" };
        for (int i = 0; i < rows.Length; i++)
        {
            float value = i == 0 ? effectsVolume : i == 1 ? ambienceVolume : musicVolume;
            int y = 335 + i * 120;
            Text(rows[i], 180, y - 40, ink); Button(new Rectangle(180, y, 65, 42), "-", false, 1);
            Text(value.ToString("P0"), 280, y + 8, gold); Fill(new Rectangle(380, y + 8, 400, 20), Color.Black);
            Fill(new Rectangle(380, y + 8, (int)(400 * value), 20), Color.MediumAquamarine); Button(new Rectangle(830, y, 65, 42), "+", false, 1);
        }
        Button(new Rectangle(910, 335, 180, 42), "TEST EFFECT", false, .82f);
        Button(new Rectangle(910, 455, 180, 42), "TEST DRIPS", false, .82f);
        Text("Now playing: " + soundscapeLabel, 180, 650, gold, .8f);
        Text("Click +/- or the level bar. Set a channel to 0% to mute it.", 180, 687, muted, .85f);
        Text("Music softens in combat. Soundscapes follow your surroundings and fade between areas.", 180, 717, muted, .78f);
    }
    /// <summary>
    /// The bar's hit area is 42 px tall, taller than the drawn bar; a click at x = 580 sets that
    /// row to (580 - 380) / 400 = 0.5. Rows that were not hit get a delta of 0 and keep their value
    /// after clamping.
    /// </summary>
    private void ClickAudioWindow(Point p)
    {
        if (new Rectangle(910, 335, 180, 42).Contains(p)) { PlayCampaignSound("dragon-roar"); return; }
        if (new Rectangle(910, 455, 180, 42).Contains(p)) { PlayCampaignSound("cave-drip"); return; }
        // Muting also stops both chant sounds immediately, because they are not among the tracked
        // effect voices.
        if (new Rectangle(900, 242, 195, 40).Contains(p)) { mutedAudio = !mutedAudio; if (mutedAudio) { campaignChant?.Stop(); chant?.Stop(); } return; }
        for (int i = 0; i < 3; i++)
        {
            int y = 335 + i * 120;
            float delta = new Rectangle(180, y, 65, 42).Contains(p) ? -.1f : new Rectangle(830, y, 65, 42).Contains(p) ? .1f : 0;
            float value = i == 0 ? effectsVolume : i == 1 ? ambienceVolume : musicVolume;
            if (new Rectangle(380, y, 400, 42).Contains(p)) value = (p.X - 380) / 400f; else value += delta;
            value = Math.Clamp(value, 0, 1);
            if (i == 0) effectsVolume = value; else if (i == 1) ambienceVolume = value; else musicVolume = value;
        }
    }
    /// <summary>
    /// Each cell is (width + 6) / 4 wide and each slot is 6 px narrower, which leaves the gaps.
    /// CoinColumn decides which column a denomination is drawn in.
    /// </summary>
    private void DrawBalanceCoins(long amount, Rectangle bounds)
    {
        int cell = (bounds.Width + 6) / 4;
        for (int i = 0; i < 4; i++)
        {
            var slot = new Rectangle(bounds.X + CoinColumn(i) * cell, bounds.Y, cell - 6, bounds.Height);
            Panel(slot); CoinIcon(i, slot.X + 17, slot.Center.Y);
            // The first three denominations show only their count modulo 100; the last shows its
            // full count.
            long value = amount / CoinValues[i]; if (i < 3) value %= 100;
            Text(value.ToString(), slot.X + 34, slot.Center.Y - 7, gold, .8f);
            if (slot.Contains(pointerPosition))
            {
                var tip = new Rectangle(slot.X, slot.Y - 29, Math.Max(96, slot.Width), 26);
                Panel(tip, gold); Text(CoinNames[i], tip.X + 7, tip.Y + 6, ink, .7f);
            }
        }
    }
    /// <summary>
    /// The popup is placed over the source side (a source of -1 is treated as side 0). Its top sits
    /// 20 px above the chosen coin row, clamped to between 300 and 418.
    /// </summary>
    private Rectangle BankQuantityPopup => new(200 + Math.Max(0, bankQuantitySource) * 500, Math.Clamp(BankCoinStack(Math.Max(0, bankQuantitySource), bankDenomination).Y - 20, 300, 418), 350, 142);
    private Rectangle BankQuantityConfirm => new(BankQuantityPopup.X + 16, BankQuantityPopup.Y + 96, 152, 32);
    private Rectangle BankQuantityCancel => new(BankQuantityPopup.X + 182, BankQuantityPopup.Y + 96, 152, 32);
    private static Rectangle BankSide(int side) => new(155 + side * 500, 270, 455, 252);
    private static Rectangle BankCoinStack(int side, int denomination) => new(173 + side * 500, 307 + CoinColumn(denomination) * 43, 419, 37);
    private Rectangle BankQuantityBox => new(BankQuantityPopup.X + 16, BankQuantityPopup.Y + Left, 318, 34);
    /// <summary>
    /// Side 0 is the hero's carried coins and side 1 is the bank balance.
    /// </summary>
    private long BankSourceBalance(int side) => side == 0 ? campaign!.Hero.Coins : campaign!.Hero.BankCoins;
    /// <summary>
    /// Uses the same rule as DrawBalanceCoins: the top denomination is uncapped and the others wrap
    /// at 100.
    /// </summary>
    private long BankCoinCount(int side, int denomination) { long count = BankSourceBalance(side) / CoinValues[denomination]; return denomination == 3 ? count : count % 100; }
    /// <summary>
    /// A value of -1 means no source is selected; amount text focus is released so typing stops
    /// going to the closed popup.
    /// </summary>
    private void CancelBankCoins() { bankCoinSource = bankQuantitySource = -1; if (textFocus == "amount") textFocus = ""; }
}
