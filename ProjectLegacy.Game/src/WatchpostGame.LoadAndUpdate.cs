/*
 * Sets up the game window, loads shared drawing, font and audio resources, and runs the per-frame
 * update loop. The constructor reads launch arguments and the environment to choose between the
 * full campaign and the smaller watchpost expedition, then sizes and places the window.
 * LoadContent builds the canvas and textures, creates audio unless it is bypassed, and applies tab
 * and smoke flags that preset the world and interface. Update hands campaign mode entirely to
 * UpdateCampaign; otherwise it advances the world, turns key and click edges into world actions,
 * and plays sounds when the world's serial counters change.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    public WatchpostGame()
    {
        // Launch options: the full campaign is the normal start and the watchpost expedition runs
        // for its own --smoke-/--tab- flags. Started by the launcher, the game plays online against
        // the realm; ZENNEVO_REALM_URL (the launcher's setting) points it at a loopback stand-in.
        expanded = !launchArguments.Any(a => a.StartsWith("--smoke-") || a.StartsWith("--tab-"));
        string? realm = Environment.GetEnvironmentVariable("ZENNEVO_REALM_URL");
        // The address stays null unless --launcher-started is given; then a non-empty environment
        // value wins over the built-in address.
        serverAddress = !launchArguments.Contains("--launcher-started") ? null : string.IsNullOrEmpty(realm) ? "https://play.zennevo.example" : realm;
        bypassAudio = launchArguments.Contains("--bypass-audio");
        bypassAmbience = launchArguments.Contains("--bypass-ambience");
        performanceScene = ClientLaunch.Option(launchArguments, "--performance");
        performanceLabel = ClientLaunch.Option(launchArguments, "--performance-label") ?? "2026.11.02.1";
        performanceLaunched = Stopwatch.GetTimestamp();
        profileLiveTerrain = launchArguments.Contains("--profile-live-terrain");
        Microsoft.Xna.Framework.Graphics.DisplayMode desktop = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
        Rectangle work = DesktopLayout.WorkArea(desktop.Width, desktop.Height);
        // The window scales to fit the work area, leaving a TileSize margin across and 100 pixels
        // down, and is capped at 1.2. For example, a work area 1000 pixels tall gives (1000 - 100)
        // / 900 = 1.0, so 1280x900 if the width term is larger; a very large desktop tops out at
        // 1536x1080.
        float wideScale = Math.Min(1.2f, Math.Min((work.Width - TileSize) / 1280f, (work.Height - 100) / 900f));
        graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = (int)(1280 * wideScale),
            PreferredBackBufferHeight = (int)(900 * wideScale),
            SynchronizeWithVerticalRetrace = launchArguments.Contains("--profile-vsync")
        };
        // This flag replaces the scaled size with a fixed 1600x700, whatever the work area, and
        // the position below uses that final width.
        if (Environment.GetCommandLineArgs().Contains("--campaign-wide"))
        {
            graphics.PreferredBackBufferWidth = 1600;
            graphics.PreferredBackBufferHeight = 700;
        }
        Window.AllowUserResizing = true;
        // Centers horizontally from the preferred width and sits 35 pixels below the work area's
        // top; Update repeats this once with the real client size.
        Window.Position = new Point(work.X + (work.Width - graphics.PreferredBackBufferWidth) / 2, work.Y + 35);
        Window.Title = "Zennevo: Echoes of the Veil";
        IsMouseVisible = true;
        IsFixedTimeStep = true;
        // With a fixed step, ElapsedGameTime is normally 1/60 s, which the timers in Update
        // assume.
        TargetElapsedTime = TimeSpan.FromSeconds(1 / 60.0);
        LoadClientPreferences();
    }

    protected override void LoadContent()
    {
        sprites = new SpriteBatch(GraphicsDevice);
        pixel = new Texture2D(GraphicsDevice, 1, 1);
        // A single white texel lets sprite draws with a tint color produce solid rectangles.
        pixel.SetData([Color.White]);
        // The canvas takes the back buffer size at load time, so later window resizes do not
        // resize it. Its contents are preserved because NativeText renders new lines into their
        // own targets in the middle of a frame and then switches back to the canvas.
        canvas = new RenderTarget2D(GraphicsDevice, graphics.PreferredBackBufferWidth,
            graphics.PreferredBackBufferHeight, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        nativeText = new NativeText(GraphicsDevice);
        using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Content", "font.png"));
        // Each color channel is scaled by alpha and alpha itself is left alone; for example, red
        // 200 at alpha 128 becomes 200 * 128 / 255 = 100 after integer division.
        fontAtlas = Texture2D.FromStream(GraphicsDevice, stream, rgba =>
        {
            // Premultiply the straight alpha of the PNG.
            for (int index = 0; index < rgba.Length; index += 4)
            {
                for (int channel = 0; channel < 3; channel++)
                    rgba[index + channel] = (byte)(rgba[index + channel] * rgba[index + 3] / 255);
            }
        });
        // Widths are comma-separated floats parsed with the invariant culture so a decimal point
        // reads the same in every locale; a malformed entry throws during load.
        fontWidths = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Content", "font-widths.txt"))
            .Split(',')
            .Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();
        LoadItemSprites();
        LoadVisualAssets();

        // Only the missing-hardware case is caught and it just sets mutedAudio, leaving the sounds
        // null, which the null-conditional calls later tolerate.
        try
        {
            if (!bypassAudio)
            {
                errorSound = MakeTone(false);
                chantSound = MakeTone(true);
                chant = chantSound.CreateInstance();
            }
        }
        catch (NoAudioHardwareException)
        {
            mutedAudio = true;
        }

        if (expanded)
            LoadCampaign();
        // The interface check runs only for smoke runs outside the campaign.
        if (smokeTest && !expanded)
            CheckInterface();
        if (Environment.GetCommandLineArgs().Contains("--tab-character"))
        {
            selectedTab = 1;
            OpenCharacter();
        }
        if (Environment.GetCommandLineArgs().Contains("--tab-spellbook"))
            selectedTab = 2;
        if (Environment.GetCommandLineArgs().Contains("--tab-map"))
            selectedTab = 3;

        // This replaces the world with one using 2.5-second turns before --smoke-target reads
        // PreparedSpell, so the order matters when both flags are given.
        if (Environment.GetCommandLineArgs().Contains("--smoke-warm"))
        {
            world = new WatchpostWorld(2.5);
            world.TryWarm(Spell.Aegis);
        }
        if (Environment.GetCommandLineArgs().Contains("--smoke-target"))
        {
            targetingSpell = world.PreparedSpell;
            pointerPosition = new Point(450, 350);
        }
        // The route flags act on whichever world exists at this point; Update does not advance the
        // world under the blue or missile flags, so the staged state holds.
        if (Environment.GetCommandLineArgs().Contains("--smoke-route-blue"))
        {
            world.TrySearch();
            world.TrySelectMove(new Tile(8, 9));
        }
        if (Environment.GetCommandLineArgs().Contains("--smoke-route-yellow"))
            world.TrySelectMove(new Tile(8, 9));
        // Builds a fixed scene: warms, advances one full turn, relocates the player, casts and
        // advances 0.25 s, then opens the spellbook with the pointer placed over it.
        if (Environment.GetCommandLineArgs().Contains("--smoke-missile"))
        {
            world = new WatchpostWorld(2.5);
            world.TryWarm(Spell.MagicMissile);
            world.Advance(world.TurnSeconds);
            world.Player.Relocate(new Tile(18, 10));
            world.Advance(0.05);
            world.TryCast(Spell.MagicMissile);
            world.Advance(0.25);
            selectedTab = 2;
            selectedSpell = Spell.MagicMissile;
            pointerPosition = new Point(595, 415);
        }
    }

    /// <summary>
    /// The new world keeps the old turn length, and the played serials restart at 0 so they are
    /// compared against the fresh world's counters.
    /// </summary>
    private void NewExpedition()
    {
        chant?.Stop();
        playedWarmSerial = 0;
        world = new WatchpostWorld(world.TurnSeconds);
        errorFlash = 0;
        targetingSpell = null;
        clickTracker.Reset();
        characterWindow = false;
        bagPage = 0;
        playedBumpSerial = 0;
    }

    private void SelectSpell(Spell spell)
    {
        selectedSpell = spell;
        targetingSpell = null;
    }

    private void WarmSelected()
    {
        if (!world.TryWarm(selectedSpell))
            Reject();
        else
            targetingSpell = null;
    }

    private void ReleaseSelected()
    {
        if (!world.TryCast(selectedSpell))
            Reject();
        else
            targetingSpell = null;
    }

    /// <summary>
    /// Campaign mode plays the named block sound; otherwise the error tone plays unless muted. Both
    /// set a half-second flash that Update decays.
    /// </summary>
    private void Reject()
    {
        if (expanded)
            PlayCampaignSound("block");
        else if (!mutedAudio)
            errorSound?.Play();
        errorFlash = 0.5;
    }

    /// <summary>
    /// At zero health the player is revived in the same world; otherwise a whole new expedition
    /// starts.
    /// </summary>
    private void ReturnOrReset()
    {
        if (world.PlayerHealth == 0)
        {
            world.Revive();
            targetingSpell = null;
        }
        else
            NewExpedition();
    }

    protected override void Update(GameTime gameTime)
    {
        // Placement is redone once on the first update, when ClientBounds reflects the actual
        // window size.
        if (!windowPlaced)
        {
            DisplayMode mode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            Rectangle area = DesktopLayout.WorkArea(mode.Width, mode.Height);
            Window.Position = new Point(area.X + (area.Width - Window.ClientBounds.Width) / 2, area.Y + 35);
            windowPlaced = true;
        }
        // Campaign mode returns here, so none of the input, sound or title handling below runs for
        // it; Measure receives the start timestamp.
        if (expanded)
        {
            long started = Stopwatch.GetTimestamp();
            UpdateCampaign(gameTime);
            base.Update(gameTime);
            Measure(measuredUpdate, started);
            return;
        }
        KeyboardState keyboard = Keyboard.GetState();
        MouseState mouse = Mouse.GetState();
        Point point = CanvasPointer(mouse.X, mouse.Y);
        if (!smokeTest)
            pointerPosition = point;

        // The world advances each frame except in the two smoke modes whose staged state must stay
        // frozen.
        if (!smokeTest || !Environment.GetCommandLineArgs().Any(a =>
                a == "--smoke-route-blue" || a == "--smoke-missile"))
        {
            world.Advance(gameTime.ElapsedGameTime.TotalSeconds);
        }

        // A key counts only on the frame it goes down and only while the window is active,
        // compared with the state saved at the end of the previous update.
        bool Pressed(Keys key) => IsActive && keyboard.IsKeyDown(key) && !previousKeyboard.IsKeyDown(key);
        // Targeting is dropped once the world's prepared spell no longer matches it.
        if (targetingSpell != world.PreparedSpell)
            targetingSpell = null;
        // At 60 frames per second a 0.5 flash lasts about 30 frames before reaching 0.
        errorFlash = Math.Max(0, errorFlash - gameTime.ElapsedGameTime.TotalSeconds);

        if (!smokeTest)
        {
            // Escape closes things in layers: the character window first, then any targeting or
            // move selection, and only then exits.
            if (Pressed(Keys.Escape))
            {
                if (characterWindow)
                    characterWindow = false;
                else if (targetingSpell is not null || world.SelectedDestination is not null)
                {
                    targetingSpell = null;
                    world.CancelMoveSelection();
                }
                else
                    Exit();
            }
            if (Pressed(Keys.R))
                ReturnOrReset();
            if (Pressed(Keys.C))
            {
                if (characterWindow)
                    characterWindow = false;
                else
                    OpenCharacter();
            }
            if (Pressed(Keys.D1)) SelectSpell(Spell.ArcBolt);
            if (Pressed(Keys.D2)) SelectSpell(Spell.Mend);
            if (Pressed(Keys.D3)) SelectSpell(Spell.Aegis);
            if (Pressed(Keys.D4)) SelectSpell(Spell.MagicMissile);
            if (Pressed(Keys.W)) WarmSelected();
            if (Pressed(Keys.Space)) ReleaseSelected();
            if (Pressed(Keys.E) && !world.TryInteract()) Reject();
            if (Pressed(Keys.F) && !world.TrySearch()) Reject();
            if (Pressed(Keys.M))
                selectedTab = 3;
            if (Pressed(Keys.V))
            {
                mutedAudio = !mutedAudio;
                if (mutedAudio)
                    chant?.Stop();
            }
            // Clicks fire on the press edge, so holding the button triggers HandleClick once.
            if (IsActive && mouse.LeftButton == ButtonState.Pressed && previousMouse.LeftButton == ButtonState.Released)
                HandleClick(point, gameTime.TotalGameTime.TotalSeconds);
            if (IsActive && mouse.RightButton == ButtonState.Pressed && previousMouse.RightButton == ButtonState.Released)
            {
                targetingSpell = null;
                world.CancelMoveSelection();
                clickTracker.Reset();
            }
        }

        if (world.WarmSerial != playedWarmSerial)
        {
            playedWarmSerial = world.WarmSerial;
            if (chant is not null && !mutedAudio)
            {
                chant.Stop();
                // Pitch follows turn length in octaves: 1.5-second turns give log2(1) = 0, 0.75
                // gives 1.0, and 2.5 gives about -0.74.
                chant.Pitch = (float)Math.Log2(1.5 / world.TurnSeconds);
                chant.Play();
            }
        }
        if (world.Action != PlayerAction.Warming)
            chant?.Stop();
        // A change in the bump counter is treated as a rejection, with the same sound and flash.
        if (playedBumpSerial != world.BumpSerial)
        {
            playedBumpSerial = world.BumpSerial;
            Reject();
        }

        IsMouseVisible = true;
        UpdateGameCursor();
        // The current states are kept for the next frame's edge checks, so they must be stored
        // after all input handling.
        previousKeyboard = keyboard;
        previousMouse = mouse;
        Window.Title = $"Zennevo: Echoes of the Veil | {world.TurnSeconds:0.0}s actions | {world.Action}";
        // Smoke runs close themselves once frames reaches 90.
        if (smokeTest && frames >= 90)
            Exit();
        base.Update(gameTime);
    }
}
