/*
 * Turns changes in the campaign world's event counters into sound each frame, loads the campaign
 * art and text-input handling once, and starts a new offline campaign. Each "heard" or "played"
 * field holds the last counter value acted on; a cue plays only when the world's counter differs
 * from it, and the field then catches up. When ObserveInteractionAudio returns true, the counters
 * are taken over without playing, so earlier events are not replayed. StartCampaign zeroes most of
 * these fields before a new world is built.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game {
  void CampaignAudio() {
    var world = campaign;
    // Captured before ObserveInteractionAudio runs, so it reflects the world that was heard on the
    // previous call.
    var switched = interactionAudioWorld != world;
    var observed = ObserveInteractionAudio();
    if (observed) {
      DisposeEffectVoices();
      // A recall is still heard while the same world is at hand, before its serials are taken over.
      if (!switched && world.RecallSerial != heardRecall)
        PlayCampaignSound("teleport");
      // Taking over the counters makes every check below find no difference, so no backlog of cues
      // plays at once.
      heardPoisonTick = world.PoisonTickSerial;
      heardRelease = world.ReleaseSerial; heardHit = world.HitSerial; heardBlock = world.BlockSerial;
        heardDragon = world.DragonRoarSerial; heardBreath = world.DragonBreathSerial; heardDoor = world.DoorSerial;
      heardRecall = world.RecallSerial;
      playedWarmSerial = world.WarmSerial;
      campaignChant?.Stop();
    }
    ObserveAetherAudio(switched);
    // Resets the health baseline so the next hit is measured from the current health.
    if (observed) aetherHeardHealth = world.Hero.Health;
    UpdateIgnarethAudio();
    UpdateCreatureSoundscape();
    // Door and roar counters are only caught up here; this method plays no cue for them.
    if (world.DoorSerial != heardDoor) heardDoor = world.DoorSerial;
    if (world.DragonRoarSerial != heardDragon) heardDragon = world.DragonRoarSerial;
    if (world.DragonBreathSerial != heardBreath) {
      heardBreath = world.DragonBreathSerial;
      // Picks the nearest boss within 8 tiles with part of its footprint on a visible tile; if
      // none is found, the counter is still consumed and nothing plays.
      var beast = world.Map.Mobs.Where(m => m.Boss && m.Footprint().Any(world.Visible.Contains) && m.DistanceTo(world.Position) <= 8).OrderBy(m => m.DistanceTo(world.Position)).FirstOrDefault();
      if (beast != null) PlayCampaignSound(beast.Kind == "dragon" ? "dragon-breath" : "ice");
    }
    if (world.RecallSerial != heardRecall) {
      heardRecall = world.RecallSerial;
      PlayCampaignSound("teleport");
    }
    if (world.WarmSerial != playedWarmSerial) {
      playedWarmSerial = world.WarmSerial;
      campaignChant?.Stop(); campaignChant?.Dispose(); campaignChant = null;
      // Clerics and Knights chant "holy", Thaumaturges "shadow", every other class "arcane".
      var school = world.Hero.Class is Profession.Cleric or Profession.Knight ? "holy" :
        world.Hero.Class == Profession.Thaumaturge ? "shadow" : "arcane";
      if (!mutedAudio && !bypassAudio && IsActive) {
        var sound = CueSound("chant-" + school);
        if (sound != null) {
          campaignChant = sound.CreateInstance();
          // Pitch falls as the turn count grows: turn 2 gives log2(1) = 0, turn 4 gives -1, turn 1
          // gives 1, and turn 8 gives -2, clamped to -1. Turn 0 divides to infinity and clamps to
          // 1.
          campaignChant.Pitch = Math.Clamp((float)Math.Log2(2.0 / world.Turn), -1f, 1f);
          campaignChant.Volume = effectsVolume * .65f;
          // If the instance limit is reached, the new instance is discarded and no chant plays.
          try { campaignChant.Play(); }
          catch (InstancePlayLimitException) { campaignChant.Dispose(); campaignChant = null; }
        }
      }
    }
    // A stopped chant is not restarted here; only a new WarmSerial starts another.
    if (world.Warming is null || mutedAudio || !IsActive) campaignChant?.Stop();
    if (world.ReleaseSerial != heardRelease) {
      heardRelease = world.ReleaseSerial;
      // Physical releases sound by icon or class (arrow, punch, swing); magic ones map groups of
      // effect icons to one cue, with "release" for any unlisted icon.
      var sound = !world.EffectIsMagic ? (world.EffectIcon is "arrow" ? "arrow" : world.Hero.Class == Profession.MartialArtist ? "punch" : "swing") :
        world.EffectIcon switch { "rimeglass-hail" or "ice-storm" => "aether-rimeglass-hail", "comet" => "aether-ice-comet",
          "ice" or "rime-spear" or "glass-prison" => "ice", "storm" or "bolt" => "thunder",
          "fire-ring" or "fire" or "fireball" => "fire", "mend" or "holy" => "heal", "veil-ward" or "aegis" => "ward",
          "hex-field" or "drain" => "shadow", "poison" or "area-poison-cloud" => "poison",
          "area-whirlwind" => "aether-whirlwind", "pet" => "summon", _ => "release" };
      PlayCampaignSound(sound);
    }
    if (world.HitSerial != heardHit) {
      heardHit = world.HitSerial;
      // Injury is the health lost since the last stored baseline, never negative. With MaxHealth
      // 100 and health falling from 80 to 68, injury 12 is at least 6 but under 18, so
      // "hit-medium" plays.
      var injury = Math.Max(0, aetherHeardHealth - world.Hero.Health);
      var sound = PreserveIgnarethAudio(world.Depth) ? "hit" : injury >= world.Hero.MaxHealth * .18 ? "hit-severe" :
        injury >= world.Hero.MaxHealth * .06 ? "hit-medium" : "hit-light";
      PlayCampaignSound(sound);
    }
    if (world.PoisonTickSerial != heardPoisonTick) {
      heardPoisonTick = world.PoisonTickSerial;
      PlayCampaignSound("poison-tick");
    }
    // Stored after the hit check, so this frame's hit is measured against the previous health.
    aetherHeardHealth = world.Hero.Health;
    if (world.BlockSerial != heardBlock) {
      heardBlock = world.BlockSerial;
      PlayCampaignSound("block");
    }
  }

  static Rectangle CreationClass(int i) => new(40, 160 + i * 88, 320, 76);
  static Rectangle PortraitChoice(int i) => new(415 + i * 158, 580, 142, 105);
  static Rectangle StatMinus(int i) => new(980, 220 + i * 51, 32, 32);
  static Rectangle StatPlus(int i) => new(1160, 220 + i * 51, 32, 32);
  static Rectangle CampaignTab(int i) => new(832 + i * 102, 389, 94, 36);
  /// <summary>
  /// Four slots per row: slot 5 is column 1, row 1, at (942, 689).
  /// </summary>
  static Rectangle CampaignSlot(int i) => new(850 + (i % 4) * 92, 593 + (i / 4) * 96, 82, 86);
  Rectangle ModalBounds => new(130, 120, 1020, modal == "spellbook" ? 710 : 670);
  TileCamera CampaignCamera => new(campaign.Position);
  /// <summary>
  /// Converts a tile to screen pixels by offsetting the camera's result by Left and Top.
  /// </summary>
  Point CampaignPoint(ProjectLegacy.Simulation.Tile t) { var (x, y) = CampaignCamera.ToPixels(t); return new(Left + x, Top + y); }

  string PortraitKey(Profession p, int index) => $"profile-{Catalog.Class(p).Art}-{index}";

  void LoadCampaign() {
    LoadCampaignAudio();
    var dir = Path.Combine(AppContext.BaseDirectory, "Content", "Campaign");
    // Without the content folder no art is loaded, but the baking and input wiring below still
    // run.
    if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir, "*.png")) {
      var key = Path.GetFileNameWithoutExtension(f);
      var portrait = key.StartsWith("profile-") || key.StartsWith("sheet-");
      // Portraits, character sheets and the listed whole sheets are not loaded as campaign art here.
      if (!portrait && key is not ("body-v4" or "scenery" or "body-female-v4" or "worn-leather-v4" or "worn-plate-v4" or "dragon-cutout" or "worn-robe-v4" or "creatures")) {
        using var stream = File.OpenRead(f);
        // Colour is premultiplied by alpha; where the artwork is picked by pixel, its alpha is kept as coverage.
        byte[] coverage = null;
        // The callback edits the raw RGBA bytes, four per pixel, before they become the texture.
        var texture = Texture2D.FromStream(GraphicsDevice, stream, rgba => {
          PrepareCharacterAlpha(key, rgba);
          // One coverage byte per pixel, kept only for keys that NeedsArtworkAlpha accepts.
          if (NeedsArtworkAlpha(key)) coverage = new byte[rgba.Length / 4];
          for (var i = 0; i < rgba.Length; i += 4) { var alpha = rgba[i + 3]; if (coverage is not null) coverage[i / 4] = alpha;
            // Each channel is scaled by alpha in integer arithmetic: red 200 at alpha 128 becomes
            // 200 * 128 / 255 = 100.
            rgba[i] = (byte)(rgba[i] * alpha / 255); rgba[i + 1] = (byte)(rgba[i + 1] * alpha / 255); rgba[i + 2] = (byte)(rgba[i + 2] * alpha / 255); }
        });
        // The wrap sheet is prefiltered, which also yields its coverage.
        if (key == "rig-wraps-v15") texture = PrefilterWrapTexture(texture, out coverage);
        campaignArt[key] = texture;
        // Coverage is stored by texture, so lookups need the same instance held in campaignArt.
        if (coverage != null) { artworkAlpha[texture] = coverage; RegisterActorMask(key, texture, coverage); }
      }
    }
    PrepareIgnarethAtlasIsolation();
    BakeIgnarethFire();
    BakeTerrain();
    BakeIdentityPortraits();
    // With this argument the game exports and quits instead of continuing.
    if (Environment.GetCommandLineArgs().Contains("--export-website-characters")) { ExportWebsiteCharacters(); Exit(); }
    // A character is first offered to command chat; otherwise it is typed only when the view is
    // expanded and a field has focus.
    Window.TextInput += (_, e) => { if (BeginCommandChat(e.Character)) return; if (!expanded || string.IsNullOrEmpty(textFocus)) return;
      // Ctrl+V is a paste, not a typed character.
      var nav = Keyboard.GetState(); if ((nav.IsKeyDown(Keys.LeftControl) || nav.IsKeyDown(Keys.RightControl)) && nav.IsKeyDown(Keys.V)) return;
      // Writes through the reference to whichever field the case names; e is passed by reference
      // so Edit can act on the event itself.
      void field(ref string target, int max, bool digits)
        => target = Edit(target, max, digits, ref e);
      switch (textFocus) {
        case "account": field(ref account, 32, false); break;
        case "invitation": field(ref invitation, 64, false); break;
        case "password": field(ref password, 128, false); break;
        case "name": field(ref creationName, 20, false); break;
        case "surname": field(ref creationSurname, 24, false); break;
        case "deleteCharacter": field(ref deleteConfirmation, 20, false); break;
        case "gmAnnouncement": field(ref gmAnnouncement, 240, false); break;
        // Digits only; changing the minutes drops any pending shutdown confirmation.
        case "gmMinutes": field(ref gmShutdownMinutes, 4, true); gmShutdownConfirm = false; break;
        case "chat": field(ref chatInput, 240, false); break;
        case "friendName": field(ref friendName, 20, false); break;
        case "partyName": field(ref partyName, 40, false); break;
        // Reply length is capped at 233 minus the tell's length, but never below 1.
        case "tellReply": field(ref tellReply, System.Math.Max(1, 233 - activeTell.Length), false); break;
        case "groupChat": field(ref groupChatInput, 100, false); break;
        case "coinQuantity": field(ref coinQuantity, 12, true); break;
        case "staffAmount": field(ref staffAmount, 9, true); break;
        case "gmSummonName": field(ref gmSummonName, 40, false); break;
        // A changed search returns the list to its first page.
        case "testerSearch": field(ref testerSearch, 48, false); testerPage = 0; break;
        case "dropQuantity": field(ref dropQuantity, 9, true); break;
        case "amount": field(ref bankAmount, 9, true); break;
      } };
    // In a smoke test, an online check runs when one is set up, otherwise a local campaign run.
    if (smokeTest && expanded) { if (Online && onlineCheck is not null) BeginOnlineCheck(); else CampaignSmoke(); SetupPerformanceRun(); }
  }

  void StartCampaign() {
    // Online play enters through EnterOnline, and none of the local setup below runs.
    if (Online) { EnterOnline(true); return; }
    campaignChant?.Stop();
    // Zeroed so the first frame compares the new world's counters against zero.
    heardRelease = heardHit = heardBlock = heardRecall = heardDragon = heardBreath = 0;
    targetPickerTile = null;
    // A fixed seed makes each offline start produce the same world for the chosen character; it is
    // added to the roster and selected.
    campaign = new CampaignWorld(choice, seed: 731, testerEnabled: true);
    roster.Add(campaign);
    rosterIndex = roster.Count - 1;
    front = FrontScreen.Playing; modal = ""; sidebarTab = inventoryPage = 0;
    // The first skill listed for the class starts selected.
    selectedAbility = Catalog.Skills(choice.Class)[0].Id; abilityCursor = null; clickTracker.Reset();
    textFocus = ""; password = ""; playedWarmSerial = playedBumpSerial = 0;
  }
}
