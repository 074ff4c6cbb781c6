/*
 * Handles clicks on the map and renders each frame into an offscreen canvas. After drawing, it
 * copies that canvas to the back buffer, and in smoke-test mode it times draws and writes
 * screenshots and text reports. It also disposes loaded resources, builds short procedural sound
 * effects, animates water and fountain overlays, and exports character sheets as PNG files. Draw
 * fills `canvas` before `Capture` reads it back, so captures run only at the end of a completed
 * frame. `CanvasDestination` and `CanvasPointer` both rely on the same 1280×900 logical canvas
 * size and the current `UiScale`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using SimMap = ProjectLegacy.Simulation.WatchpostWorld;

namespace ProjectLegacy.Game;

/// <summary>
/// Native 9×7 2D UI with a live character viewport. The renderer uses 100-percent-scale
/// logical coordinates; the OS window may be larger and is scaled while preserving the aspect ratio.
/// </summary>
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Tries each case in a fixed order: interface widgets first, then spell targeting, then the
    /// enemy tile, then confirming the selected destination, and finally selecting a new
    /// destination. The `drag` flag returned by `clickTracker.Register` gates both melee and move
    /// confirmation.
    /// </summary>
    private void HandleClick(Point pointer, double seconds)
    {
        var drag = clickTracker.Register(ClickTarget(pointer), seconds);
        // A click consumed by the interface, or one that falls outside `mapBounds`, never reaches
        // the world simulation.
        if (HandleInterfaceClick(pointer, drag) || !mapBounds.Contains(pointer)) return;
        var camera = Camera;
        // Subtracts `Left` and `Top` so the camera receives coordinates relative to the map area
        // rather than to the whole canvas.
        var tile = camera.ToWorld(pointer.X - Left, pointer.Y - Top);
        if (targetingSpell is Spell spell)
        {
            // Offensive spells need the enemy's tile, and only while it is visible. Other spells
            // need the player's own tile. Targeting ends only when `TryCast` succeeds; otherwise
            // it stays armed and the click is rejected.
            if (((SimMap.IsOffensive(spell) && tile == world.EnemyPosition && world.Visible.Contains(tile)) ||
                    (!SimMap.IsOffensive(spell) && tile == world.Player.Position)) && world.TryCast(spell))
                targetingSpell = null;
            else Reject();
        }
        else if (world.EnemyHealth > 0 && tile == world.EnemyPosition && world.Visible.Contains(tile))
        {
            // When `drag` is false, a click on a live visible enemy does nothing and does not call
            // `Reject`.
            if (drag && !world.TryMelee()) Reject();
        }
        else if (drag && world.SelectedDestination == tile)
        {
            if (!world.ConfirmSelectedMove()) Reject();
        }
        else if (!world.TrySelectMove(tile)) Reject();
    }

    protected override void Draw(GameTime gameTime)
    {
        // One timestamp feeds both `Measure` and the smoke-test profile, so both cover the whole
        // frame including the final copy to the back buffer.
        long drawStarted = Stopwatch.GetTimestamp();
        var presentation = GraphicsDevice.PresentationParameters;
        // Recreates `canvas` whenever the back buffer size changes, so the canvas always matches
        // the window. `PreserveContents` keeps its pixels after the target switches back, and
        // `Capture` reads those pixels then.
        if (canvas.Width != presentation.BackBufferWidth || canvas.Height != presentation.BackBufferHeight)
        {
            canvas.Dispose();
            canvas = new RenderTarget2D(GraphicsDevice, presentation.BackBufferWidth, presentation.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        }
        nativeText.BeginFrame();
        GraphicsDevice.SetRenderTarget(canvas);
        GraphicsDevice.Clear(new Color(19, 16, 13));
        // The first pass draws in logical coordinates through `UiTransform`. Later calls inside
        // the branch paint over earlier ones, so the backdrop comes first and the help text last.
        sprites.Begin(samplerState: SamplerState.LinearClamp, transformMatrix: UiTransform);
        if (expanded)
        {
            PrepareOvernightFrame();
            DrawCampaign();
        }
        else
        {
            DrawBackdrop();
            DrawWorld();
            DrawInterface();
            DrawCharacterWindow();
            DrawContextHelp();
        }
        sprites.End();
        // The second pass copies the finished canvas to the back buffer at 1:1 with no transform.
        GraphicsDevice.SetRenderTarget(null);
        GraphicsDevice.Clear(Color.Black);
        sprites.Begin(samplerState: SamplerState.LinearClamp);
        sprites.Draw(canvas, Vector2.Zero, Color.White);
        sprites.End();
        nativeText.EndFrame();
        presentedDrawCalls = GraphicsDevice.Metrics.DrawCount;
        Measure(measuredDraw, drawStarted);
        // Frames before 15 are skipped. Samples are added at frames 15 through 89, so the report
        // at frame 90 covers 75 samples.
        if (smokeTest && frames >= 15) profileDrawTimes.Add(Stopwatch.GetElapsedTime(drawStarted).TotalMilliseconds);
        frames++;
        if (smokeTest && frames == 90 && profileDrawTimes.Count > 0)
        {
            // With 75 sorted samples the p95 index is (int)(75 × .95) = 71, the 72nd smallest
            // time. `values[^1]` is the slowest.
            var values = profileDrawTimes.OrderBy(value => value).ToArray(); Directory.CreateDirectory("artifacts");
            var report = $"Draw CPU ms: mean {values.Average():F2}; p95 {values[(int)(values.Length * .95)]:F2}; max {values[^1]:F2}; samples {values.Length}. Audio enabled: {!mutedAudio}. Last-frame GPU draw calls: {GraphicsDevice.Metrics.DrawCount}";
            // The live and cached terrain modes write to separate files, so two runs can be
            // compared. Gallery runs also keep a copy per scene.
            File.WriteAllText(Path.Combine("artifacts", profileLiveTerrain ? "terrain-profile-live.txt" : "terrain-profile-cached.txt"), report);
            if (overnightGallery) File.WriteAllText(Path.Combine("artifacts", "terrain-profile-" + frontierScenes[frontierScene] + ".txt"), report);
            profileDrawTimes.Clear();
        }
        // The capture happens after the frame is fully drawn, so the saved canvas shows the frame
        // that just finished. Advancing the gallery afterwards affects the frames that follow.
        if (smokeTest && frames == SmokeFrameLimit) { Capture(); AdvanceFrontierGallery(); }
        base.Draw(gameTime);
    }

    /// <summary>
    /// Centers the 1280×900 logical canvas, scaled by `UiScale`, inside the back buffer. Example: a
    /// 1920×1080 buffer at scale 1.2 gives a 1536×1080 rectangle at (192, 0).
    /// </summary>
    Rectangle CanvasDestination()
    {
        var presentation = GraphicsDevice.PresentationParameters;
        var bounds = new Rectangle(0, 0, presentation.BackBufferWidth, presentation.BackBufferHeight);
        var scale = UiScale; var width = (int)(1280f * scale); var height = (int)(900f * scale);
        return new Rectangle((bounds.Width - width) / 2, (bounds.Height - height) / 2, width, height);
    }
    /// <summary>
    /// Inverts `CanvasDestination` to map window pixels back to logical coordinates. With the
    /// example above, pixel (960, 540) maps to ((960 − 192) × 1280 / 1536, 540 × 900 / 1080) =
    /// (640, 450). `Floor` sends points left of or above the canvas to negative values.
    /// </summary>
    Point CanvasPointer(int x, int y)
    {
        var destination = CanvasDestination();
        return new((int)Math.Floor((x - destination.X) * 1280.0 / destination.Width), (int)Math.Floor((y - destination.Y) * 900.0 / destination.Height));
    }
    void Capture()
    {
        Directory.CreateDirectory("artifacts");
        // The online check writes its report first and then throws if fewer than two frames
        // arrived or nothing moved, so a failed run still leaves the JSON behind.
        if (onlineCheck != null)
        {
            SaveOnlineLatencyCheck();
            File.WriteAllText("artifacts/online-check.json", JsonSerializer.Serialize(new { Frames = onlineCheckFrames, Moved = onlineCheckMoved }));
            if (onlineCheckFrames < 2 || !onlineCheckMoved)
                throw new InvalidOperationException("Online native check failed: " + onlineMessage);
        }
        // The file name starts from the selected tab. Each later assignment overrides it in turn,
        // so a frontier gallery scene wins over every other choice.
        var png = selectedTab == 1 ? "character.png" : selectedTab == 2 ? "spellbook.png" : selectedTab == 3 ? "map.png" : "first-window.png";
        if (Environment.GetCommandLineArgs().Contains("--smoke-route-blue")) png = "route-blue.png";
        if (Environment.GetCommandLineArgs().Contains("--smoke-route-yellow")) png = "route-yellow.png";
        if (Environment.GetCommandLineArgs().Contains("--smoke-missile")) png = "magic-missile.png";
        if (expanded) png = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--campaign-"))?.TrimStart('-') + ".png";
        // The name prefix depends on `overnightGallery` first, then `polishGallery`; any other
        // gallery falls back to the third prefix.
        if (frontierScene >= 0 && frontierScene < frontierScenes.Length) png = (overnightGallery ? "campaign-v11-" : polishGallery ? "campaign-v10-" : "campaign-v9-") + frontierScenes[frontierScene] + ".png";
        using (var file = File.Create(Path.Combine("artifacts", png)))
            canvas.SaveAsPng(file, canvas.Width, canvas.Height);
        // Crops the map area out of the scaled canvas. `Ceiling` on the origin and `Floor` on the
        // size keep the crop inside the scaled map. Example: at scale 1.5, X = 11 gives 16.5,
        // which becomes 17; a width of 101 gives 151.5, which becomes 151.
        if (WebsiteCapture && frontierScene >= 0 && frontierScenes[frontierScene].StartsWith("site-"))
        {
            var destination = CanvasDestination();
            var crop = new Rectangle(destination.X + (int)Math.Ceiling(mapBounds.X * UiScale), destination.Y + (int)Math.Ceiling(mapBounds.Y * UiScale), (int)Math.Floor(mapBounds.Width * UiScale), (int)Math.Floor(mapBounds.Height * UiScale));
            // Copies the pixels into a separate texture because `SaveAsPng` writes a whole
            // texture, not a sub-rectangle.
            var pixels = new Color[crop.Width * crop.Height]; canvas.GetData(0, crop, pixels, 0, pixels.Length);
            using var texture = new Texture2D(GraphicsDevice, crop.Width, crop.Height); texture.SetData(pixels);
            using var file = File.Create(Path.Combine("artifacts", frontierScenes[frontierScene] + ".png"));
            texture.SaveAsPng(file, crop.Width, crop.Height);
        }
        if (expanded && soundscapeVoices.Count > 0) File.WriteAllText(Path.Combine("artifacts", Path.GetFileNameWithoutExtension(png) + "-audio.txt"), string.Join("\n", soundscapeVoices.Select(v => $"{v.Key}: {v.Value.Instance.State}, volume {v.Value.Instance.Volume:0.000}")));
        var adapter = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
        var area = DesktopLayout.WorkArea(adapter.Width, adapter.Height);
        var dimensions = CanvasDestination();
        var center = CanvasPointer(dimensions.Center.X, dimensions.Center.Y);
        // Self-check for the canvas transforms: the horizontal and vertical scales must agree
        // within .002, and the canvas center must map back to (640, 450) within one pixel.
        // Otherwise the smoke run fails after its PNG is written.
        if (Math.Abs(dimensions.Width / 1280.0 - dimensions.Height / 900.0) > .002 || Math.Abs(center.X - 640) > 1 || Math.Abs(center.Y - 450) > 1)
            throw new InvalidOperationException("Canvas aspect or pointer transform mismatch.");
        var client = Window.ClientBounds;
        var smoke = $"Rendered {frames} frames; 9x7 viewport. Client bounds: {client}; work area: {area}; " +
            $"client fits: {area.Contains(client)}. Native target {canvas.Width}x{canvas.Height}. {DesktopLayout.NativeWindowReport()} Adapter: {GraphicsAdapter.DefaultAdapter.Description}";
        File.WriteAllText(Path.Combine("artifacts", Path.GetFileNameWithoutExtension(png) + "-window.txt"), smoke);
    }
    protected override void UnloadContent()
    {
        // Preferences are saved before anything is disposed.
        SaveClientPreferences(true);
        // Cancels pending online work before disposing the HTTP client it uses.
        onlineCancel?.Cancel(); onlineHttp.Dispose(); DisposeTerrainCache(); DisposeChartCache();
        artworkAlpha.Clear();
        foreach (var mask in actorMasks.Values) mask.Dispose();
        actorMasks.Clear();
        foreach (var texture in campaignArt.Values) texture.Dispose();
        Mouse.SetCursor(MouseCursor.Arrow);
        mapClip.Dispose(); DisposeEffectVoices(); DisposeRegionalSoundscape(); campaignChant?.Dispose(); foreach (var sound in campaignSounds.Values) sound.Dispose(); chant?.Dispose(); chantSound?.Dispose(); errorSound?.Dispose();
        foreach (var texture in visualAssets.Values) texture.Dispose();
        glow.Dispose(); pixel.Dispose(); nativeText.Dispose(); fontAtlas.Dispose(); canvas.Dispose(); sprites.Dispose();
        foreach (var cached in itemSprites.Values) cached.Dispose();
        base.UnloadContent();
    }

    /// <summary>
    /// Builds 16-bit mono PCM at 22050 Hz, low byte first. The short cue lasts 0.16 s, giving 3528
    /// samples or 7056 bytes. The chant lasts 1.5 s, giving 33075 samples.
    /// </summary>
    static SoundEffect MakeTone(bool chanting)
    {
        const int rate = 22050; var length = chanting ? 1.5 : .16;
        var audio = new byte[(int)(rate * length) * 2];
        for (var i = 0; i < audio.Length / 2; i++)
        {
            var t = i / (double)rate;
            double sample;
            // The phase 2π(330t − 600t²) gives an instantaneous frequency of 330 − 1200t Hz,
            // falling to 138 Hz at t = .16. The amplitude fades linearly from .18 to zero.
            if (!chanting) sample = Math.Sin(2 * Math.PI * (330 * t - 600 * t * t)) * .18 * (1 - t / length);
            else
            {
                // Splits the chant into three 0.5 s steps. `Math.Min` keeps the final sample, at t
                // just under 1.5, on step 2.
                var step = Math.Min(2, (int)(t / .5)); var localT = t % .5;
                // Each step's envelope rises and falls over its first .46 s and is silent for the
                // last .04 s, which separates the notes.
                var bowing = Math.Pow(Math.Sin(Math.PI * Math.Clamp(localT / .46, 0, 1)), 1.3);
                var fundamental = step == 0 ? 126.0 : step == 1 ? 142.0 : 112.0;
                var formant = step == 0 ? 680.0 : step == 1 ? 420.0 : 760.0;
                var impact = step == 0 ? 1120.0 : step == 1 ? 1650.0 : 1250.0;
                sample = 0;
                for (var part = 1; part <= 35; part++)
                {
                    var frequency = fundamental * part;
                    // Harmonic weight is a 1/n falloff plus Gaussian bumps around the formant and
                    // impact frequencies. Example: in step 1, harmonic 3 is 426 Hz, near the 420
                    // Hz formant, so its weight is about .033 + .25.
                    var band = .10 / part + Math.Exp(-Math.Pow((frequency - formant) / 160, 2)) * .25 +
                        Math.Exp(-Math.Pow((frequency - impact) / 220, 2)) * .15;
                    sample += Math.Sin(2 * Math.PI * frequency * t + .03 * Math.Sin(t * 25)) * band;
                }
                sample *= bowing * .28;
            }
            // Clamping to ±.9 before scaling keeps summed harmonics from wrapping around the short
            // range.
            var pcm = (short)(Math.Clamp(sample, -.9, .9) * short.MaxValue);
            audio[i * 2] = (byte)pcm; audio[i * 2 + 1] = (byte)(pcm >> 8);
        }
        return new(audio, rate, AudioChannels.Mono);
    }

    void DrawWaterMotion()
    {
        var campaign = this.campaign;
        // Scans two tiles beyond each edge of the 9×7 view, so ripples near the border keep
        // animating while their tiles scroll in.
        for (var screenY = -2; screenY < 9; screenY++)
            for (var screenX = -2; screenX < 11; screenX++)
            {
                var tile = CampaignCamera.ToWorld(screenX * TileSize, screenY * TileSize);
                if (!campaign.Visible.Contains(tile)) continue;
                var ground = campaign.Map.At(tile);
                if (ground is not (Ground.Water or Ground.MawlandSunkenRoad or Ground.ElvenSunkenRoad)) continue;
                // `Math.Abs` keeps `seed` non-negative, so the later `%` offsets stay within 0–46
                // for negative tile coordinates as well.
                var point = CampaignPoint(tile); var seed = Math.Abs(tile.X * 71 + tile.Y * 197);
                // The Mawland sunken road color is tested first, so it wins over the land-wide
                // dark and mire tints.
                var color = ground == Ground.MawlandSunkenRoad ? Color.YellowGreen : campaign.Map.DarkLand ? Color.SlateBlue : campaign.Map.MireLand ? Color.CadetBlue : Color.LightSkyBlue;
                for (var ring = 0; ring < 3; ring++)
                {
                    // `phase` cycles through 0–1 with the three rings a third apart. Alpha follows
                    // a sine that peaks at .25 mid-cycle, and each ring drifts 6 px down as it
                    // fades.
                    var phase = ((float)uiTime * .22f + seed * .037f + ring / 3f) % 1f; var alpha = MathF.Sin(phase * MathF.PI) * .25f;
                    var x = point.X + 16 + (seed + ring * 19) % 47; var y = point.Y + 13 + ring * TellVisibleRows + phase * 6;
                    // Three segments draw each ripple as a shallow raised arch.
                    DrawLine(new(x - 9, y), new(x - 3, y - 1.5f), color * alpha); DrawLine(new(x - 3, y - 1.5f), new(x + 5, y - 1.5f), color * alpha);
                    DrawLine(new(x + 5, y - 1.5f), new(x + 10, y), color * alpha);
                }
            }
    }

    void DrawFountainWater(Rectangle art)
    {
        // Converts fractions of the artwork rectangle into canvas positions, so the effect scales
        // with the art.
        Vector2 At(float x, float y) => new(art.X + art.Width * x, art.Y + art.Height * y);
        var spray = new Color(177, 230, 242);
        foreach (var lane in new[] { -.23f, -.13f, .13f, .23f })
        {
            // The tops are pulled toward the center (factor .68), so the four streams splay
            // outward as they fall.
            var top = At(.5f + lane * .68f, .35f); var bottom = At(.5f + lane, .72f);
            DrawLine(top, bottom, spray * .22f, 2);
            for (var drop = 0; drop < 4; drop++)
            {
                // Subtracting `Floor` rather than using `%` keeps `phase` in [0, 1) even when a
                // negative lane offset makes the sum negative.
                var phase = (float)uiTime * .85f + drop * .25f + lane; phase -= MathF.Floor(phase);
                var point = Vector2.Lerp(top, bottom, phase); DrawLine(point, point + new Vector2(0, art.Height * .035f), spray * (.35f + .25f * phase), 2);
            }
        }
        for (var ring = 0; ring < 4; ring++)
        {
            // Four splash rings grow from radius 3 to 15 and fade as they grow. The vertical
            // radius is squashed to .35 so each ring reads as a flat ellipse.
            var phase = ((float)uiTime * .7f + ring * .25f) % 1; var center = At(.32f + ring * .12f, .75f); var radius = 3 + phase * 12;
            for (var segment = 0; segment < 8; segment++)
            {
                var start = segment * MathF.Tau / 8; var end = (segment + 1) * MathF.Tau / 8;
                DrawLine(center + new Vector2(MathF.Cos(start) * radius, MathF.Sin(start) * radius * .35f),
                    center + new Vector2(MathF.Cos(end) * radius, MathF.Sin(end) * radius * .35f), spray * ((1 - phase) * .3f));
            }
        }
    }

    void ExportWebsiteCharacters()
    {
        // The armor-fit flag diverts the whole export to `ExportArmorFitMatrices`.
        if (Environment.GetCommandLineArgs().Contains("--export-armor-fit")) { ExportArmorFitMatrices(); return; }
        var output = Path.GetFullPath("artifacts/website-characters"); Directory.CreateDirectory(output);
        foreach (var profession in Enum.GetValues<Profession>())
            for (var female = 0; female < 2; female++)
            {
                // Uses a fresh transparent 384×512 target for each profession and sex; `using`
                // disposes it at the end of each iteration.
                using var target = new RenderTarget2D(GraphicsDevice, 384, 512, false, SurfaceFormat.Color, DepthFormat.None);
                GraphicsDevice.SetRenderTarget(target); GraphicsDevice.Clear(Color.Transparent);
                sprites.Begin(samplerState: SamplerState.LinearClamp);
                var sample = new Adventurer(new CharacterChoice("WebsitePreview", profession, 0, CharacterChoice.Preset(profession), female, -1, 0, ""));
                DrawDressedCharacter(sample, new(0, 0, 384, 512), 0, false);
                sprites.End(); GraphicsDevice.SetRenderTarget(null);
                // `MartialArtist` is hyphenated by hand; other names are lowercased, giving files
                // such as "martial-artist-female.png".
                var stem = profession == Profession.MartialArtist ? "martial-artist" : profession.ToString().ToLowerInvariant();
                using var file = File.Create(Path.Combine(output, stem + "-" + (female == 0 ? "male" : "female") + ".png"));
                target.SaveAsPng(file, 384, 512);
            }
    }

    void ExportArmorFitMatrices()
    {
        var output = Path.GetFullPath("artifacts/armor-fit-current"); Directory.CreateDirectory(output);
        // Splitting at the first '=' only keeps any further '=' characters inside the value.
        var layerFilter = Environment.GetCommandLineArgs().FirstOrDefault(value =>
            value.StartsWith("--armor-fit-filter=", StringComparison.Ordinal))?.Split('=', 2)[1];
        if (Environment.GetCommandLineArgs().Contains("--armor-fit-layers"))
        {
            var layerFolder = Path.Combine(output, "layers"); Directory.CreateDirectory(layerFolder);
            foreach (var artwork in openedGarments)
            {
                using var file = File.Create(Path.Combine(layerFolder, artwork.Key + ".png"));
                artwork.Value.SaveAsPng(file, artwork.Value.Width, artwork.Value.Height);
            }
        }
        var evidenceOutfit = Environment.GetCommandLineArgs().FirstOrDefault(value =>
            value.StartsWith("--armor-fit-outfit=", StringComparison.Ordinal))?.Split('=', 2)[1];
        var evidenceItem = Environment.GetCommandLineArgs().FirstOrDefault(value =>
            value.StartsWith("--armor-fit-item=", StringComparison.Ordinal))?.Split('=', 2)[1];
        if (evidenceItem != null)
        {
            // Validates the requested item before any rendering, so a non-chest or unknown id
            // stops the export with an `ArgumentException`.
            if (!Catalog.Items.TryGetValue(evidenceItem, out var chest) || chest.Slot != "Chest")
                throw new ArgumentException("Armor-fit item must be a catalogue chest item.");
        }
        var measurements = new List<object>();
        foreach (var profession in Enum.GetValues<Profession>())
            for (var female = 0; female < 2; female++)
                for (var column = 0; column < 8; column++)
                {
                    // Records body and arm fits for all eight directions of each profession and
                    // sex.
                    var sheet = IdentityAtlas(profession, female); var profile = BodyProfile(sheet, column);
                    var frontArm = FittedArm(sheet, column, true); var backArm = FittedArm(sheet, column, false);
                    measurements.Add(new { Sheet = sheet, Direction = column, Body = profile, FrontArm = frontArm, BackArm = backArm });
                }
        // `IncludeFields` makes the serializer write public fields of the measured values as well
        // as their properties.
        File.WriteAllText(Path.Combine(output, "measurements.json"), JsonSerializer.Serialize(measurements, new JsonSerializerOptions(JsonSerializerDefaults.General) { IncludeFields = true, WriteIndented = true }));
        foreach (var profession in Enum.GetValues<Profession>())
            for (var female = 0; female < 2; female++)
                foreach (var outfit in new[] { "starter", "relic", "mixed", "bare", "chest", "limbs" })
                {
                    var name = Catalog.Class(profession).Art + "-" + (female == 0 ? "male" : "female") + "-" + outfit;
                    // The filter is a comma-separated list; a sheet is kept when its name contains
                    // any token. The outfit filter below requires an exact match.
                    if (layerFilter != null && !layerFilter.Split(',').Any(token => name.Contains(token, StringComparison.Ordinal))) continue;
                    if (evidenceOutfit != null && outfit != evidenceOutfit) continue;
                    using var target = new RenderTarget2D(GraphicsDevice, 1536, 1104, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
                    GraphicsDevice.SetRenderTarget(target); GraphicsDevice.Clear(new(18, 28, 34)); sprites.Begin(samplerState: SamplerState.LinearClamp);
                    var sample = VisualFixtureHero(profession, female, outfit);
                    // The evidence item replaces whatever chest gear the fixture outfit sets, and
                    // its id is appended to the file name.
                    if (evidenceItem != null) sample.Gear["Chest"] = evidenceItem;
                    Text(Catalog.Class(profession).Name + " / " + (female == 0 ? "Male" : "Female") + " / " + outfit, 18, TesterPageSize, gold);
                    for (var direction = 0; direction < 8; direction++)
                        DrawDressedCharacter(sample, new(direction % 4 * 384, Left + direction / 4 * 528, 384, 512), direction, false);
                    sprites.End(); GraphicsDevice.SetRenderTarget(null);
                    using var file = File.Create(Path.Combine(output, name + (evidenceItem == null ? "" : "-" + evidenceItem) + ".png"));
                    target.SaveAsPng(file, target.Width, target.Height);
                }
    }
}
