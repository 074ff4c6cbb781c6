/*
 * Draws aim previews for moving and anchored area spells and orbs, draws the nocturne props, boss
 * warning markers and court rings, and builds scripted area and nocturne scenes by rewriting the
 * shared campaign, modal and pointer state directly. It also gates online tools, caches peer
 * heroes by appearance, runs a loopback online check and builds server URIs. DrawAreaAimPreview
 * calls PositionAreaFixturePointer before its bounds test, so scripted aim scenes put the pointer
 * on tile (14,12) before the preview is drawn. That tile matches the target that
 * SetupMovingAreaScene uses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using Effect = ProjectLegacy.Simulation.Campaign.Effect;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Draws nothing unless a modal-free pointer is over the map and either a moving-area ability
    /// is on the cursor or an orb is being aimed. It then tints the spell's tiles and draws a star
    /// marker on the aimed tile, plus a direction arrow for moving areas.
    /// </summary>
    void DrawAreaAimPreview()
    {
        var subject = campaign;
        PositionAreaFixturePointer();
        if (modal != "" || !mapBounds.Contains(pointerPosition)) return;
        var ability = abilityCursor == null ? null : Catalog.Abilities.FirstOrDefault(a => a.Id == abilityCursor);
        // The miasma orb counts as a moving aim even though it is an orb, so it gets the moving
        // pattern and arrow rather than the anchored shape.
        var movingAim = ability != null && MovingAreas.IsMoving(ability.Effect)
            || orbAiming && subject.WarmedOrb == "orb-miasma";
        var anchoredAim = orbAiming && MovingAreas.IsAreaOrb(subject.WarmedOrb);
        if (!movingAim && !anchoredAim) return;
        var anchor = CampaignScreenTile(pointerPosition);
        var direction = MovingAreas.Direction(subject.Position, anchor);
        // A target is valid only if it is visible, open, in line of sight and within range. Orbs
        // have no ability, so their range falls back to 4 tiles. A moving aim also may not target
        // the hero's own tile.
        var valid = subject.Visible.Contains(anchor) && subject.Map.Open(anchor)
            && subject.Sight(subject.Position, anchor, false)
            && CampaignWorld.Distance(subject.Position, anchor) <= (ability?.Range ?? 4)
            && (movingAim ? anchor != subject.Position : true);
        // Because && binds tighter than ||, any poison source turns a valid aim yellow-green.
        // Other valid aims are sky blue, and any invalid aim is red.
        var color = !valid ? Color.IndianRed
            : ability != null && ability.Effect == Effect.PoisonCloud || subject.WarmedOrb == "orb-miasma"
                ? Color.YellowGreen : Color.LightSkyBlue;
        // The "preview" pattern is used only for moving aims, and only tiles the hero can
        // currently see are drawn.
        var preview = new SpellField { Center = anchor, Direction = direction, Pattern = movingAim ? "preview" : null };
        foreach (var tile in MovingAreas.Tiles(preview, subject.Map).Where(subject.Visible.Contains))
        {
            var point = CampaignPoint(tile);
            Fill(new Rectangle(point.X + 3, point.Y + 3, TileSize - 6, TileSize - 6), color * 0.12f);
            Ring(new Vector2(point.X + TileSize / 2f, point.Y + TileSize / 2f), 27f, color * 0.5f, 1f);
        }
        if (!subject.Visible.Contains(anchor)) return;
        var anchorPoint = CampaignPoint(anchor);
        var center = new Vector2(anchorPoint.X + TileSize / 2f, anchorPoint.Y + TileSize / 2f);
        // Builds a 16-point star. Even points sit at radius 25 and odd points at 11. For a moving
        // aim the first point is pushed out to 43 along the aim angle, so the star points where
        // the area will travel.
        const int points = 16;
        var angle = MathF.Atan2(direction.Y, direction.X);
        Vector2 first = Vector2.Zero, previous = Vector2.Zero;
        for (var i = 0; i < points; i++)
        {
            var a = angle + i * MathF.PI * 2 / points;
            var radius = i == 0 && movingAim ? 54 - 11 : i % 2 == 0 ? 25 : 11;
            var point = center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
            if (i == 0) first = point; else DrawLine(previous, point, color, 2);
            previous = point;
        }
        // Closes the outline from the last point back to the first one.
        DrawLine(previous, first, color, 2);
        // Draws an arrow shaft 55 px long. The two head strokes run back to 44 px, offset 7 px to
        // each side.
        if (movingAim)
        {
            var forward = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            var side = new Vector2(-forward.Y, forward.X);
            DrawLine(center, center + forward * 55, color, 2);
            DrawLine(center + forward * 55, center + forward * 44 + side * 7, color, 2);
            DrawLine(center + forward * 55, center + forward * 44 - side * 7, color, 2);
        }
    }

    /// <summary>
    /// Returns false for names it does not handle. Otherwise it replaces the campaign with a fresh
    /// seed-731 world that keeps the current regions, places the hero at (12,12) on depth 2, and
    /// sets up the area spell or orb the scene needs.
    /// </summary>
    bool SetupMovingAreaScene(string scene)
    {
        if (!MovingAreaScenes.Contains(scene)) return false;
        // Scene names containing "cloud" use a Thaumaturge for the poison cloud. All other scenes
        // use a Wizard for the whirlwind.
        var profession = scene.Contains("cloud") ? Profession.Thaumaturge : Profession.Wizard;
        var regions = campaign.Regions;
        choice = new CharacterChoice("Stormwatcher", profession, 0, CharacterChoice.Preset(profession), 0, -1, 0, "");
        campaign = new CampaignWorld(choice, 731, true, regions);
        var subject = campaign;
        subject.Test("mastery"); subject.ToggleGameMaster();
        subject.GetType().GetProperty("Position").SetValue(subject, new Tile(12, 12));
        subject.GetType().GetProperty("Depth").SetValue(subject, 2);
        // Carves a 17×17 floor from 6 to 22 on both axes, so the hero, the target and the mobs all
        // stand on open ground.
        for (var y = 6; y < 23; y++)
            for (var x = 6; x < 23; x++)
                subject.Map.Tiles[x, y] = Ground.CarvedFloor;
        subject.Map.Mobs.Clear(); subject.Map.Guards.Clear();
        subject.Map.Residents.Clear(); subject.Map.Props.Clear();
        // Adds three idle level-15 orcs with ids 9000 to 9002 at (15,12), (16,12) and (17,12),
        // each with 2000 health. Their position, home and spawn home are all set to the same tile.
        for (var i = 0; i < 3; i++) { var mob = new Creature { Id = 9000 + i, Kind = "orc", Name = "Orc raider", SpawnRegion = 2 };
            mob.GetType().GetProperty("Level").SetValue(mob, 15);
            mob.GetType().GetProperty("Health").SetValue(mob, 2000);
            mob.GetType().GetProperty("MaxHealth").SetValue(mob, 2000);
            var tile = new Tile(15 + i, 12);
            foreach (var name in new[] { "Position", "Home", "SpawnHome" }) mob.GetType().GetProperty(name).SetValue(mob, tile);
            mob.GetType().GetProperty("State").SetValue(mob, Behavior.Idle);
            mob.GetType().GetProperty("Clock").SetValue(mob, 10000d);
            subject.Map.Mobs.Add(mob); }
        // Starts with the miasma orb equipped and exactly one of each of the four listed items in
        // a cleared bag.
        subject.Hero.Gear["Orb"] = "orb-miasma";
        subject.Hero.Bag.Clear();
        foreach (var id in new[] { "orb-thunderhead", "orb-miasma", "scroll-thaumaturge-poison-cloud", "scroll-wizard-whirlwind" })
            subject.Hero.Bag[id] = 1;
        subject.RefreshOnlineVision();
        modal = ""; CancelActionAim();
        // (14,12) is two tiles east of the hero and is the same tile PositionAreaFixturePointer
        // aims at.
        var target = new Tile(14, 12);
        // Two clicks on the warmed box 0.1 apart must enter crosshair aiming. Cancelling must
        // leave the orb warmed, and a second double-click leaves the scene in aiming mode.
        if (scene == "area-orb-aim")
        {
            subject.Hero.Gear["Orb"] = "orb-cinderburst";
            subject.WarmOrb();
            ClickAetherControls(CampaignWarmedBox.Center, 100);
            ClickAetherControls(CampaignWarmedBox.Center, 100.1);
            if (!orbAiming || !AimingAction) throw new Exception("Warmed orb double-click must enter crosshair aiming.");
            CancelActionAim();
            if (AimingAction || subject.WarmedOrb == null) throw new Exception("Cancel aim must preserve the warmed orb.");
            ClickAetherControls(CampaignWarmedBox.Center, 102);
            ClickAetherControls(CampaignWarmedBox.Center, 102.1);
        }
        else if (scene != "area-icons")
        {
            // Scenes ending in "aim" only learn and warm the spell and put it on the cursor. Every
            // other scene casts it at the target at once and throws if the cast is refused.
            var id = profession == Profession.Thaumaturge ? "thaumaturge-poison-cloud" : "wizard-whirlwind";
            subject.Hero.Learned.Add(id);
            subject.Warm(id);
            if (scene.EndsWith("aim")) abilityCursor = id;
            else if (!subject.UseAbility(id, target)) throw new Exception("Native area spell failed to release.");
        }
        // The icons scene resets the sidebar tab and both page indexes to their first values.
        if (scene == "area-icons")
        {
            sidebarTab = 0; inventoryPage = 0; bagPage = 0;
        }
        Console.WriteLine($"Moving area native acceptance: {scene}");
        return true;
    }

    /// <summary>
    /// Only in the smoke-test overnight gallery, and only when the current frontier scene name
    /// starts with "area-" and ends with "aim", is the pointer pinned to the centre of tile
    /// (14,12).
    /// </summary>
    void PositionAreaFixturePointer()
    {
        if (!smokeTest || !overnightGallery || !frontierScenes[frontierScene].StartsWith("area-") || !frontierScenes[frontierScene].EndsWith("aim")) return;
        var p = CampaignPoint(new Tile(14, 12));
        pointerPosition = new Point(p.X + TileSize / 2, p.Y + TileSize / 2);
    }

    /// <summary>
    /// Art values 1300 to 1303 select one quadrant of a 1254×1254 sheet. Any other value returns
    /// false so the caller draws the prop another way. For example, Art 1301 gives index 1, the cut
    /// at x 647 with width 607, and 647+607 = 1254.
    /// </summary>
    bool DrawNocturneProp(TownProp prop, Point p)
    {
        var art = prop.Art is < 1300 or > 1303 ? -1 : prop.Art - 1300;
        if (art < 0) return false;
        var cut = art switch
        {
            0 => new Rectangle(0, 0, 647, 640),
            1 => new Rectangle(647, 0, 607, 640),
            2 => new Rectangle(0, 640, 647, 614),
            _ => new Rectangle(647, 640, 607, 614)
        };
        // The destination starts 30 px above the prop's tile and is 28 px taller, so the art rises
        // above its footprint.
        Illustration(new IllustrationCut("nocturne-ruins-v1", cut.X, cut.Y, cut.Width, cut.Height, 1254, 1254),
            new Rectangle(p.X + 3, p.Y - 30, prop.Width * TileSize - 6, prop.Height * TileSize + 28), null, true);
        return true;
    }

    /// <summary>
    /// Runs only on dark-land maps. While the warning preview flag is set, every call forces the
    /// eclipse king into winding up with three fixed star markers.
    /// </summary>
    void DrawNocturneWarnings()
    {
        var subject = campaign;
        if (!subject.Map.DarkLand) return;
        DrawNocturneCourtInlay();
        if (nocturneWarningPreview)
        {
            var marshal = subject.Map.Mobs.FirstOrDefault(m => m.Kind == "eclipseking");
            if (marshal != null)
            {
                typeof(Creature).GetProperty("State").SetValue(marshal, Behavior.WindingUp); marshal.NocturneAttack = "stars";
                marshal.NocturneMarkers = [new Tile(52, 14), new Tile(53, 16), new Tile(51, 16)];
            }
        }
        // Only living eclipse kings that have markers and are winding up or casting get warnings
        // drawn.
        foreach (var mob in subject.Map.Mobs.Where(m => m.Alive && m.Kind == "eclipseking" && m.NocturneMarkers != null &&
            m.State is Behavior.WindingUp or Behavior.Casting))
        {
            var burst = mob.State == Behavior.Casting;
            // While casting, the brightness ramps as Clock/2 clamped to 0–1, so a Clock of 1 gives
            // 0.5. While winding up, it oscillates between 0.36 and 0.60.
            var pulse = burst ? (float)Math.Clamp(mob.Clock / 2, 0, 1) : .48f + .12f * MathF.Sin((float)uiTime * 5);
            foreach (var tile in mob.NocturneMarkers)
            {
                if (!subject.Visible.Contains(tile)) continue;
                var p = CampaignPoint(tile);
                var colour = new Color(178, 125, 255) * pulse;
                Fill(new Rectangle(p.X + 2, p.Y + 2, TileSize - 4, TileSize - 4), colour * (burst ? .32f : .07f));
                // Draws 16 marks at 22.5° steps. When winding up, the ring is still and alternates
                // radius 29 and 21. When bursting, it rotates with uiTime, shrinks to 24×pulse and
                // adds a vertical streak at each mark.
                for (var r = 0; r < 16; r++)
                {
                    var a = r * MathF.PI / 8 + (burst ? (float)uiTime * .3f : 0);
                    var distance = burst ? 24f * pulse : r % 2 == 0 ? 29 : 21;
                    var x = p.X + TileSize / 2 + (int)(MathF.Cos(a) * distance);
                    var y = p.Y + TileSize / 2 + (int)(MathF.Sin(a) * distance);
                    Fill(new Rectangle(x - 2, y - 2, burst ? 5 : 3, burst ? 5 : 3), colour);
                    if (burst) Fill(new Rectangle(x, y - 10, 2, 12), new Color(220, 205, 255) * pulse * .6f);
                }
            }
        }
    }

    /// <summary>
    /// Drawn only at depth 19. It traces rings of radius 1.7 and 3.2 tiles around the centre of
    /// tile (55,14) in 96 segments each.
    /// </summary>
    void DrawNocturneCourtInlay()
    {
        var subject = campaign;
        if (subject.Depth != 19) return;
        var origin = CampaignPoint(new Tile(55, 14));
        var center = new Vector2(origin.X + TileSize / 2f, origin.Y + TileSize / 2f);
        foreach (var radius in new[] { 1.7f, 3.2f })
            for (var i = 0; i < 96; i++)
            {
                var a = i * MathF.PI * 2 / 96; var b = (i + 1) * MathF.PI * 2 / 96;
                var p = new Vector2(MathF.Cos(a) * radius, MathF.Sin(a) * radius);
                var q = new Vector2(MathF.Cos(b) * radius, MathF.Sin(b) * radius);
                // Each segment end is mapped back to the tile under it. A segment is skipped
                // unless both end tiles are visible carved floor, so the rings stop at walls and
                // unseen areas.
                var pt = new Tile((int)MathF.Floor(55.5f + p.X), (int)MathF.Floor(14.5f + p.Y));
                var qt = new Tile((int)MathF.Floor(55.5f + q.X), (int)MathF.Floor(14.5f + q.Y));
                if (!subject.Visible.Contains(pt) || !subject.Visible.Contains(qt) ||
                    subject.Map.At(pt) != Ground.CarvedFloor || subject.Map.At(qt) != Ground.CarvedFloor) continue;
                DrawLine(center + p * TileSize, center + q * TileSize, new Color(145, 139, 151) * .27f, 2);
                // Every 12th sample adds a short radial tick, giving 8 ticks per ring.
                if (i % 12 == 0) DrawLine(center + p * (TileSize * .95f), center + p * (TileSize * 1.05f), new Color(160, 148, 124) * .32f, 2);
            }
    }

    /// <summary>
    /// Returns false for unknown scene names and hands resurrection scenes to their own setup.
    /// Other scenes move the current campaign to a chosen depth and arrival tile, give the hero a
    /// lit warden lantern and heal them.
    /// </summary>
    bool SetupNocturneScene(string scene)
    {
        if (!NocturneScenes.Contains(scene)) return false;
        if (scene.StartsWith("resurrection-")) return SetupResurrectionScene(scene);
        nocturneWarningPreview = scene == "nocturne-throne";
        var subject = campaign;
        // Processional scenes use depth 33, crown scenes 34, outside 7, throne and vestibule 19,
        // and all the rest 18.
        var depth = scene.StartsWith("nocturne-processional-") ? 33 : scene.StartsWith("nocturne-crown-") ? 34
            : scene == "nocturne-outside" ? 7 : scene is "nocturne-throne" or "nocturne-vestibule" ? 19 : 18;
        var at = scene switch
        {
            "nocturne-outside" => new Tile(47, 36), "nocturne-threshold" => new Tile(8, 36), "nocturne-refuge" => new Tile(24, 37),
            "nocturne-orrery" => new Tile(25, 16), "nocturne-gate" => new Tile(84, 18), "nocturne-vestibule" => new Tile(7, 16),
            "nocturne-throne" => new Tile(53, 14), "nocturne-processional-entry" or "nocturne-crown-entry" => new Tile(7, 16),
            "nocturne-processional-bells" => new Tile(17, 46), "nocturne-processional-descent" => new Tile(76, 49),
            "nocturne-crown-cloister" => new Tile(18, 36), "nocturne-crown-descent" => new Tile(68, 47),
            _ => new Tile(42, 19)
        };
        subject.GetType().GetProperty("Depth").SetValue(subject, depth);
        // The requested tile goes through the depth's region NocturneArrival before it becomes the
        // hero position.
        subject.GetType().GetProperty("Position").SetValue(subject, subject.Regions[depth].NocturneArrival(at));
        subject.Hero.Gear["Lantern"] = "warden-lantern";
        subject.LightLantern();
        subject.Test("heal");
        // The three lighting scenes switch on game-master mode. Every other scene switches on
        // survey mode instead.
        if (scene is "nocturne-unlit" or "nocturne-lantern" or "nocturne-orb")
        {
            if (scene == "nocturne-orb")
            {
                subject.Hero.Gear["Orb"] = "orb-lanternwake";
                subject.WarmOrb();
                subject.UseOrb(subject.Position);
            }
            if (scene == "nocturne-unlit") subject.LightLantern();
            subject.ToggleGameMaster();
        }
        else subject.ToggleSurvey();
        if (scene == "nocturne-throne")
        {
            var marshal = subject.Map.Mobs.Single(m => m.Kind == "eclipseking");
            marshal.NocturneAttack = "stars";
            marshal.NocturneMarkers = [new Tile(52, 17), new Tile(54, 17), new Tile(53, 19)];
            marshal.GetType().GetProperty("State").SetValue(marshal, Behavior.WindingUp);
        }
        // The cleric scene swaps in a new seed-731 Cleric world that shares the regions. The depth
        // and position set above belong to the old world, and the later steps act on the new one.
        if (scene == "nocturne-cleric")
        {
            choice = new CharacterChoice("Dawnkeeper", Profession.Cleric, 0, CharacterChoice.Preset(Profession.Cleric), 0, -1, 0, "");
            campaign = new CampaignWorld(choice, 731, true, subject.Regions);
            subject = campaign;
            subject.Test("mastery"); subject.ToggleGameMaster();
            modal = "spellbook";
        }
        subject.RefreshOnlineVision();
        worldZoomIndex = 1;
        sidebarTab = 3;
        // Outside the lighting scenes, every map tile is marked visible so the whole level can be
        // seen.
        if (scene is not ("nocturne-unlit" or "nocturne-lantern" or "nocturne-orb"))
        {
            for (var y = 0; y < subject.Map.Height; y++)
                for (var x = 0; x < subject.Map.Width; x++)
                    subject.Visible.Add(new Tile(x, y));
        }
        Console.WriteLine($"Nocturne native view: {scene}; sight {subject.SightRadius}; lit {subject.LanternRemaining}; orb {subject.OrbLightRemaining}");
        return true;
    }


    /// <summary>
    /// Online mode is determined only by whether a server address has been set.
    /// </summary>
    bool Online { get { return serverAddress != null; } }

    /// <summary>
    /// Online, a tool is allowed only if the server listed its capability. Offline, it depends on
    /// tester mode, which is false when there is no campaign.
    /// </summary>
    bool AllowsTool(string capability)
    {
        if (Online)
            return Array.IndexOf(onlineCapabilities, capability) >= 0;
        return campaign?.TesterEnabled ?? false;
    }

    /// <summary>
    /// Website capture hides GM tools unless the GM controls fixture is on. Online, any single
    /// granted capability is enough to open them.
    /// </summary>
    bool CanOpenGmTools
    {
        get
        {
            if (WebsiteCapture && !gmControlsFixture)
                return false;
            if (Online)
                return onlineCapabilities.Length > 0;
            return campaign?.TesterEnabled ?? false;
        }
    }

    /// <summary>
    /// Caches one hero per peer name. The cached hero is reused while the class, body, portrait and
    /// gear string stay the same, and any change rebuilds it.
    /// </summary>
    Adventurer PeerHero(PlayerAppearance peer)
    {
        var appearance = $"{peer.Class}/{peer.Body}/{peer.Portrait}/" +
            string.Join(';', peer.Gear.Select(pair => pair.Key + "=" + pair.Value));
        if (peerArtwork.TryGetValue(peer.Name, out var cached) &&
            cached.Appearance == appearance)
            return cached.Hero;
        var hero = new Adventurer(new CharacterChoice(peer.Name, peer.Class, peer.Portrait,
            CharacterChoice.Preset(peer.Class), peer.Body));
        // Every gear slot is overwritten, so a slot the peer did not send gets the default value.
        foreach (var slot in hero.Gear.Keys.ToArray())
            hero.Gear[slot] = peer.Gear.GetValueOrDefault(slot);
        peerArtwork[peer.Name] = (appearance, hero);
        return hero;
    }

    /// <summary>
    /// Throws unless the health URI is a loopback address. It reads the Token and Character fields
    /// from the check file, adds a single Wizard to the roster and enters online play.
    /// </summary>
    void BeginOnlineCheck()
    {
        if (!OnlineUri("/health").IsLoopback)
            throw new InvalidOperationException("Native checks require loopback.");
        using var request = JsonDocument.Parse(File.ReadAllText(onlineCheck));
        InitializeOnlineLatencyCheck(request.RootElement);
        onlineToken = request.RootElement.GetProperty("Token").GetString();
        var name = request.RootElement.GetProperty("Character").GetString();
        roster.Add(new CampaignWorld(new CharacterChoice(name, Profession.Wizard, 0,
            CharacterChoice.Preset(Profession.Wizard)), 731, false, null));
        rosterIndex = 0;
        EnterOnline(false);
    }

    /// <summary>
    /// Does nothing until a check is active and a campaign exists, and the latency check takes
    /// priority each frame. On the first pass it records the origin and moves to the first open
    /// tile east, south or west that has a route. Later frames set the moved flag once the hero
    /// leaves the origin.
    /// </summary>
    void CheckOnlineFrame()
    {
        if (onlineCheck == null || campaign == null)
            return;
        onlineCheckFrames++;
        if (CheckOnlineLatencyFrame())
            return;
        if (onlineCheckOrigin == null)
        {
            onlineCheckOrigin = campaign.Position;
            var origin = campaign.Position;
            var next = new[]
            {
                new Tile(origin.X + 1, origin.Y),
                new Tile(origin.X, origin.Y + 1),
                new Tile(origin.X - 1, origin.Y)
            }.First(t => campaign.Map.Open(t) && campaign.Route(t).Count > 1);
            campaign.Move(next);
        }
        else if (campaign.Position != onlineCheckOrigin.Value)
            onlineCheckMoved = true;
    }

    Uri OnlineUri(string path)
    {
        var address = new Uri(serverAddress.TrimEnd('/') + path);
        if (address.Scheme != "https" &&
            !(address.Scheme == "http" && address.IsLoopback))
            throw new InvalidOperationException("Use HTTPS for a remote server.");
        return address;
    }
}
