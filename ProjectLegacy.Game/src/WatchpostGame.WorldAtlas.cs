/*
 * Builds fixed website capture scenes and draws the hero's map charts, both as the small sidebar
 * map and as the full-screen atlas. The chart code shares one texture cache keyed by region depth
 * and town view, plus the atlas selection state. EnsureChartContext must run before any chart is
 * drawn, because it empties that cache and resets the atlas whenever the campaign object or the
 * hero's depth changes. The drawing methods turn region tiles into 3×3-pixel textures, scale them
 * into a screen rectangle, and then map tiles back to screen points so markers and labels can be
 * placed over them.
 */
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
    /// Reads the process arguments on every access and is true only when the exact
    /// "--website-capture" argument is present.
    /// </summary>
    private bool WebsiteCapture => Environment.GetCommandLineArgs().Contains("--website-capture");

    // Static website art: always the real renderer, no browser, navigation,
    // or user action. These are deterministic states rather than a gameplay
    // replay, so reusable graphics can never leak into a player's save slot.
    private bool SetupWebsiteScene(string scene)
    {
        // Unknown scene names return false before any game state is changed.
        if (!WebsiteScenes.Contains(scene)) return false;
        // Only three scenes choose a specific class; every other scene, including the login and
        // lobby scenes, uses a Wizard.
        var profession = scene switch
        {
            "site-combat" => Profession.Knight,
            "player-rogue" => Profession.Rogue,
            "player-martial" => Profession.MartialArtist,
            _ => Profession.Wizard,
        };
        // The fixed name, preset and 731 argument give every run of a scene the same starting
        // inputs.
        choice = new CharacterChoice("Seren", profession, 0, CharacterChoice.Preset(profession), 1, -1, 0, "");
        var campaign = new CampaignWorld(choice, 731);
        this.campaign = campaign;
        front = FrontScreen.Playing;
        modal = "";
        sidebarTab = 0;
        worldZoomIndex = scene == "site-court" ? 1 : 2;
        onlinePeers = [];
        // Depth indexes campaign.Regions; scenes not listed stay in region 0, the same region the
        // town legend reads.
        int depth = scene switch
        {
            "site-greywind" => 20,
            "site-frostmere" => 8,
            "site-mireveil" => 15,
            _ => 0,
        };
        Tile spot = scene switch
        {
            "site-court" => new Tile(40, 28),
            "site-forest" => new Tile(44, 17),
            "site-greywind" => Region.Thornwatch,
            "site-frostmere" => new Tile(60, 20),
            "site-mireveil" => new Tile(55, 81),
            _ => new Tile(40, 47),
        };
        Tile desired = spot;
        Region map = campaign.Regions[depth];
        // Depth is written by reflection rather than by any travel step, and the null-forgiving
        // operator makes a missing Depth property throw here.
        typeof(CampaignWorld).GetProperty("Depth")!.SetValue(campaign, depth);
        // Scans the 7×7 square around the desired tile, offsets -3 to +3 (for (40,47) that is x
        // 37..43, y 44..50), and keeps only open tiles. Descending order on a bool puts tiles
        // reachable from the hero first. First throws if no tile in the square is open.
        var open = Enumerable.Range(desired.X - 3, 7)
            .SelectMany(x => Enumerable.Range(desired.Y - 3, 7).Select(y => new Tile(x, y)))
            .Where(map.Open)
            .OrderByDescending(tile => map.ReachableFrom(campaign.Position).Contains(tile))
            .First();
        // The hero walks with ordinary moves of up to MovementLimit squares, each followed by time
        // for the action to recover; 600 steps of 0.1 s bound a walk whose route stops short.
        void walkToward(Tile target)
        {
            // Each pass is one 0.1 s tick, so the cap is 60 s of game time. Move is issued only
            // when movement is ready, and the loop ends early once the hero stands on the target.
            for (int guard = 0; guard < 600 && campaign.Position != target; guard++)
            {
                if (campaign.MovementReady) campaign.Move(target);
                campaign.Advance(0.1);
            }
        }
        walkToward(open);
        if (scene == "site-combat")
        {
            // First throws if the region has no level-3 wolf.
            Creature wolf = map.Mobs.Where(member => member.Kind == "wolf" && member.Level == 3).First();
            Tile step = new(wolf.Position.X, wolf.Position.Y + 1);
            // The hero stands on the tile south of the wolf, or east of it when south is blocked;
            // the east tile is not checked.
            if (!map.Open(step)) step = new Tile(wolf.Position.X + 1, wolf.Position.Y);
            walkToward(step);
            float health = campaign.Hero.Health;
            int frames = 0;
            // Runs up to 1200 ticks (120 s of game time) and ends when the hero dies or the wolf
            // dies. With 100 starting health the loop also stops once health drops below 80, so
            // the capture shows a fight in progress.
            while (campaign.Hero.Health > 0 && wolf.Alive && frames++ < 1200)
            {
                if (campaign.Ready) campaign.Attack(wolf.Position);
                campaign.Advance(0.1);
                if (campaign.Hero.Health < health - 20) break;
            }
            // Writes a one-line fight summary under artifacts; the elapsed time is the tick count
            // times 0.1 s.
            File.WriteAllText("artifacts/native-knight-wolf.txt", $"Normal level {campaign.Hero.Level} Knight vs level {wolf.Level} wolf. No GM. Health {campaign.Hero.Health:0}/{health:0}; wolf {wolf.Health:0}/{wolf.MaxHealth:0}; elapsed {frames * 0.1:0.0}s.");
            // The wolf is selected both in the UI selection state and in the campaign, so the
            // target shows as chosen in the capture.
            selectedCreatureId = wolf.Id;
            RememberSelection(SelectedKind.Creature, wolf.Position);
            campaign.SelectTarget(wolf.Id);
        }
        if (scene == "player-inspection")
        {
            // Fakes one online peer standing one tile east of the hero. It carries a silver rapier
            // in the main hand and an empty off hand, and its gear is copied into a new
            // dictionary.
            var origin = campaign.Position;
            var other = new Tile(origin.X + 1, origin.Y);
            var app = new Adventurer(new CharacterChoice("Mara", Profession.Rogue, 0, CharacterChoice.Preset(Profession.Rogue), 1, -1, 0, ""));
            app.Gear["Main hand"] = "silver-rapier";
            app.Gear["Off hand"] = null;
            PlayerAppearance player = new("Mara", other, 2, Profession.Rogue, 8, 1, 0,
                new Dictionary<string, string>(app.Gear), Catalog.Items["silver-rapier"].Name,
                "Empty hand");
            onlinePeers = [player];
            selectedPlayer = "Mara";
            RememberSelection(SelectedKind.Player, other);
        }
        if (scene == "player-login-error")
        {
            // Fills the registration fields with a short password and calls SignInOnline, so the
            // capture shows the login screen after that attempt.
            front = FrontScreen.Login;
            onlineRegister = true;
            account = "Wayfarer";
            password = "short";
            SignInOnline();
        }
        if (scene == "player-update-required")
        {
            // Sets the update-required flags and message directly instead of reaching them through
            // a version check.
            front = FrontScreen.Login;
            onlineVersionStarted = true;
            onlineUpdateRequired = true;
            onlineMessage = ClientRelease.UpdateMessage("2026.10.22.1");
        }
        if (scene == "character-delete")
        {
            // The roster holds only this campaign, and the delete dialog opens with an empty
            // confirmation and text focus on the delete field.
            roster.Clear(); roster.Add(campaign);
            rosterIndex = 0; front = FrontScreen.Lobby;
            deletingCharacter = true; deleteName = campaign.Hero.Name;
            deleteConfirmation = ""; textFocus = "deleteCharacter";
        }
        // Scheduled creature time is outside the single-player hold freeze,
        // but a website still must not wait thirty seconds for a wolf/spider
        // pair to visibly arm before capturing an ordinary field image.
        foreach (Creature member in campaign.Regions.SelectMany(region => region.Mobs))
            typeof(Creature).GetProperty(nameof(Creature.Clock))!.SetValue(member, 1000.0);
        pointerPosition = new Point(5, 889);
        // Logs the scene, region name and position so each capture can be checked against its
        // scene.
        Console.WriteLine($"Photograph: {scene} / {campaign.Map.Name} / {campaign.Position}");
        return true;
    }

    /// <summary>
    /// The town view always uses the fixed StartingTownChart window; every other chart covers the
    /// whole region from (0,0).
    /// </summary>
    private Rectangle ChartSource(Region map, bool town) => town
        ? StartingTownChart : new Rectangle(0, 0, map.Width, map.Height);

    /// <summary>
    /// In frost lands, water becomes pale blue, and land, foliage and dead wood become grey-blue.
    /// Every other ground, in any region, uses the switch palette, and grounds it does not list get
    /// the default green.
    /// </summary>
    private static Color TerrainColor(Region map, Ground ground) => map.FrostLand && ground is
        Ground.Water or Ground.Land or Ground.Foliage or Ground.DeadWood
        ? ground == Ground.Water ? new Color(211, 227, 235) : new Color(156, 185, 198)
        : ground switch
    {
        Ground.Cove => new(111, 172, 194), Ground.FloweringMeadow => new(153, 187, 33),
        Ground.Canopy => new(55, 90, 34), Ground.Pier => new(159, 93, 44),
        Ground.Fence => new(207, 163, 113), Ground.Water => new(27, 68, 99),
        Ground.Forest => new(26, 65, 43),
        Ground.Wall or Ground.ChestColumn or Ground.ArcaneSystem => new(14, 19, 28),
        Ground.Foliage or Ground.DeadWood => new(175, 190, 201),
        Ground.Land => new(170, 148, 98), Ground.Cobblestone or Ground.Flagstone => new(139, 123, 90),
        Ground.Mud => new Color(181, 69, 30), Ground.Winter => Color.LightCyan,
        Ground.Treasure or Ground.TreasureFrame => Color.CornflowerBlue,
        _ => new(62, 93, 65),
    };

    /// <summary>
    /// Textures are disposed before the dictionary is cleared, so no cached GPU texture is dropped
    /// while still live.
    /// </summary>
    private void DisposeChartCache()
    {
        foreach (var cached in chartTextures.Values) cached.Texture.Dispose();
        chartTextures.Clear();
    }

    /// <summary>
    /// A new campaign object drops the cache and the town legend, and sets atlasContext to -1 so
    /// the next check also resets the atlas.
    /// </summary>
    private void EnsureChartContext()
    {
        CampaignWorld world = campaign!;
        if (!ReferenceEquals(chartOwner, world))
        {
            DisposeChartCache();
            chartOwner = world; townLegend = null; atlasContext = -1;
        }
        // When the depth changed, or the chosen atlas region can no longer be viewed, the atlas
        // jumps back to the current region with the town view and dropdown closed. Otherwise only
        // the town view is turned off, once the hero leaves the starting town.
        if (atlasContext != world.Depth || !world.CanViewMap(atlasRegion))
        {
            atlasContext = world.Depth;
            atlasRegion = world.Depth;
            atlasTown = false; atlasDropdown = false;
        } else if (!world.InStartingTown) atlasTown = false;
    }

    private Texture2D ChartTexture(Region map, bool town)
    {
        EnsureChartContext();
        CampaignWorld world = campaign!;
        // Only the hero's real current world/town and GM-only reveal show
        // secret ground.
        bool survey = town || (world.GameMasterMode && world.RevealMap && map.Depth == world.Depth);
        // A cached texture is reused only while the explored count, door serial and survey flag
        // all match. Any new explored tile, door change or reveal toggle redraws it.
        var key = (map.Depth, town);
        if (chartTextures.TryGetValue(key, out var cached) &&
            cached.Explored == map.Explored.Count && cached.DoorSerial == world.DoorSerial &&
            cached.Survey == survey) return cached.Texture;
        Rectangle source = ChartSource(map, town);
        // Each tile becomes a 3×3 pixel block; an 80×90 region gives a 240×270 texture, 64,800
        // colors.
        var pixels = new Color[source.Width * source.Height * 3 * 3];
        for (int row = 0; row < source.Height; row++)
            for (int column = 0; column < source.Width; column++)
            {
                Tile tile = new(source.X + column, source.Y + row);
                // Tiles not yet charted are painted near-black.
                var color = survey || world.ChartedIn(map, tile) ? TerrainColor(map, map.At(tile)) : new Color(5, 10, 16);
                for (int dy = 0; dy < 3; dy++)
                    for (int dx = 0; dx < 3; dx++)
                        pixels[(row * 3 + dy) * source.Width * 3 + column * 3 + dx] = color;
            }
        // An existing texture for the same key is refilled rather than reallocated. The same key
        // means the same map and view, so the pixel count matches.
        var texture = cached?.Texture ?? new Texture2D(GraphicsDevice, source.Width * 3, source.Height * 3);
        texture.SetData(pixels);
        chartTextures[key] = new(texture, map.Explored.Count, world.DoorSerial, survey); return texture;
    }

    private Rectangle DrawChart(Region map, bool town, Rectangle bounds)
    {
        Rectangle source = ChartSource(map, town);
        // Uniform scale fits the chart inside bounds. For an 80×60 source in 380×180, the scale is
        // min(4.75, 3) = 3, giving 240×180, centered with a 70-pixel left offset.
        float scale = Math.Min((float)bounds.Width / source.Width, (float)bounds.Height / source.Height);
        int drawnWidth = (int)(source.Width * scale), drawnHeight = (int)(source.Height * scale);
        // Keep the whole Asterfall footprint on the left edge; wilderness
        // charts are still centered for their familiar terrain-only view.
        var drawn = new Rectangle(bounds.X + (town ? 0 : (bounds.Width - drawnWidth) / 2),
            bounds.Y, drawnWidth, drawnHeight);
        sprites.Draw(ChartTexture(map, town), drawn, Color.White);
        return drawn;
    }

    private Point ChartPoint(Region map, bool town, Rectangle drawn, Tile tile)
    {
        Rectangle source = ChartSource(map, town);
        // Adds 0.5 so the point lands in the middle of the tile's scaled cell, not its corner.
        return new(drawn.X + (int)((tile.X - source.X + 0.5f) * drawn.Width / source.Width),
            drawn.Y + (int)((tile.Y - source.Y + 0.5f) * drawn.Height / source.Height));
    }

    private (Tile Tile, string Name)[] TownLegend()
    {
        // Built once and kept until the campaign changes. It lists the centers of interiors with X
        // below 59, then fixed landmarks, and this order sets the legend numbers.
        return townLegend ??= campaign!.Regions[0].Interiors.Where(house => house.X < 59).Select(house =>
            (new Tile(house.X + house.Width / 2, house.Y + house.Height / 2), house.Name))
            .Concat(new (Tile, string)[]
            {
                (new(41, 46), "Sage Elowen"), (new(36, 47), "Ilya · Healer"),
                (new(43, 44), "Lumen · Recall rings"), (new(39, 46), "Fountain of First Light"),
                (new(39, 29), "North gate · forest stair"), (new(63, 43), "East gate · Willowcross"),
                (new(16, 43), "West gate · meadows"), (new(40, 65), "South gate · shore road"),
            }).ToArray();
    }

    private void DrawTownLegend(Rectangle drawn, bool small)
    {
        Region town = campaign!.Regions[0];
        var entries = TownLegend();
        // The small legend shows at most 14 entries.
        for (int index = 0; index < (small ? Math.Min(14, entries.Length) : entries.Length); index++)
        {
            Point point = ChartPoint(town, true, drawn, entries[index].Tile);
            Fill(new Rectangle(point.X - 5, point.Y - 5, small ? 15 : 25, small ? 13 : 20), new Color(8, 17, 23));
            Text((index + 1).ToString(), point.X - 3, point.Y - 5, gold, small ? .5f : .75f);
            // In the small legend, names longer than 23 characters are cut to 22 plus an ellipsis.
            string name = entries[index].Name; if (small && name.Length > 23) name = name[..22] + "…";
            // The numbered list goes in a fixed column, with rows 14 or 26 pixels apart.
            Text($"{index + 1}. {name}", small ? 1028 : 885, (small ? 590 : 235) + index * (small ? 14 : 26), ink, small ? .53f : .67f);
        }
    }

    private void DrawMapSidebar()
    {
        EnsureChartContext();
        CampaignWorld world = campaign!;
        bool town = world.InStartingTown;
        Text(town ? "Asterfall · town map" : world.Map.Name, 839, 554, gold, .9f);
        // The town chart gets a narrower 184-pixel box, leaving room for the legend list beside
        // it.
        Rectangle drawn = DrawChart(world.Map, town, new Rectangle(838, 590, town ? 184 : 380, 180));
        if (town) DrawTownLegend(drawn, true);
        Point p = ChartPoint(world.Map, town, drawn, world.Position);
        // Echo markers are drawn only while echo time remains and only when they fall inside the
        // drawn chart; a null marker list counts as empty.
        if (world.EchoRemaining > 0)
            foreach (Tile marker in world.EchoMarkers ?? [])
            {
                Point m = ChartPoint(world.Map, town, drawn, marker);
                if (drawn.Contains(m))
                {
                    Fill(new(m.X - 3, m.Y - 3, 7, 7), new Color(30, 10, 18));
                    Fill(new(m.X - 2, m.Y - 2, 5, 5), Color.OrangeRed);
                }
            }
        // The player marker is drawn after the echo markers so it stays on top.
        DrawChartPlayer(p);
        if (world.EchoRemaining > 0)
        {
            Text($"ECHO · {Math.Ceiling(world.EchoRemaining):0}s", 838, 774, Color.OrangeRed, .65f);
        }
        Text(town ? "Cyan marker: you · buildings numbered at right" : $"YOU {world.Position.X},{world.Position.Y} · explored terrain", 838, 794, muted, .65f);
        Button(new Rectangle(838, 812, 370, 32), "OPEN ATLAS [M]", false, .8f);
    }

    private void DrawChartPlayer(Point p)
    {
        // Three nested squares: a dark outline, a cyan body and a white center point.
        Fill(new Rectangle(p.X - 6, p.Y - 6, 13, 13), new Color(8, 17, 23));
        Fill(new Rectangle(p.X - 4, p.Y - 4, 9, 9), new Color(101, 226, 222));
        Fill(new Rectangle(p.X - 1, p.Y - 1, 3, 3), Color.White);
    }

    private void DrawWorldAtlas()
    {
        EnsureChartContext();
        CampaignWorld world = campaign!; Region map = world.Regions[atlasRegion];
        Text(atlasTown ? "Asterfall town" : map.Name, 160, 185, gold, 1f);
        // The town toggle appears only while the hero is in the starting town and the atlas shows
        // region 0.
        if (world.InStartingTown && atlasRegion == 0)
            Button(new Rectangle(480, 176, 240, 34), atlasTown ? "WORLD CHART" : "LABELED TOWN MAP", atlasTown, .75f);
        // The region dropdown is offered only when the hero's current map is a world map.
        if (world.Map.IsWorldMap)
            Button(AtlasSelection, map.Name + "  ▾", atlasDropdown, .8f);
        else
            Text("CURRENT DUNGEON ONLY", 825, 185, muted, .75f);
        var drawn = DrawChart(map, atlasTown, new Rectangle(160, 220, atlasTown ? 710 : 940, 535));
        var labelBounds = new List<Rectangle>();
        void Mark(Tile tile, string label, Color color)
        {
            // Outside the town view, markers on tiles the hero has not charted are skipped
            // entirely, label included.
            if (!atlasTown && !world.ChartedIn(map, tile)) return;
            Point p = ChartPoint(map, atlasTown, drawn, tile);
            if (label == "YOU") DrawChartPlayer(p); else Fill(new Rectangle(p.X - 3, p.Y - 3, 7, 7), color);
            // The home icon is complete without redundant text, especially for
            // the globally small labeled town chart.
            if (atlasTown && label == "YOU") return;
            // The font size scales with the UI but never drops below 10; the measured width is
            // divided back into layout units, with 10 pixels of padding.
            int fontSize = Math.Max(10, (int)Math.Round(13.12f * UiScale));
            int width = (int)Math.Ceiling(
                nativeText.MeasureWidth(label, fontSize) / UiScale) + 10;
            // The YOU label is placed below its marker; every other label is placed above.
            Rectangle box = PlaceChartLabel(p, width, drawn, labelBounds, label == "YOU");
            labelBounds.Add(box);
            // The leader line runs from the marker to the nearest point of its label box.
            Vector2 boxCenter = new(Math.Clamp(p.X, box.Left, box.Right), Math.Clamp(p.Y, box.Top, box.Bottom));
            DrawLine(p.ToVector2(), boxCenter, color * .6f, 1f);
            Fill(box, new Color(8, 17, 23)); Text(label, box.X + 5, box.Y + 2, color, .7f);
        }
        if (atlasTown) DrawTownLegend(drawn, false);
        else
        {
            foreach (var exit in map.Exits) Mark(exit.Key, world.Regions[exit.Value.Region].Name, Color.CornflowerBlue);
            if (map.Depth == 0) { Mark(CampaignWorld.Spawn, "Asterfall", ink); Mark(Region.Willowcross, "Willowcross outpost", ink); }
            if (map.Depth == 20) Mark(Region.Thornwatch, "Thornwatch", ink);
            if (map.Depth == 8) Mark(Region.FrostTown, "Emberwatch", ink);
        }
        // YOU is marked only when the atlas shows the hero's own region, and the waypoint only in
        // the region it belongs to.
        if (atlasRegion == world.Depth) Mark(world.Position, "YOU", gold);
        if (atlasWaypoint is Tile waypoint && waypointRegion == atlasRegion) Mark(waypoint, "WAYPOINT", Color.Orange);
        Text(atlasTown ? "Cyan marker: you · numbered destinations at right · M / Esc to close"
            : world.Map.IsWorldMap
                ? "Discovered lands only · choosing a chart does not travel · M / Esc to close" : "Dungeon exploration · only this dungeon is available · M / Esc to close", 160, 761, ink, .75f);
        if (atlasDropdown && world.Map.IsWorldMap)
        {
            // Lists discovered world maps, highlighting the one the atlas is showing.
            var choices = world.DiscoveredWorldMaps.ToArray();
            for (int index = 0; index < choices.Length; index++)
                Button(new Rectangle(765, 214 + index * 37, 335, 35), choices[index].Name, choices[index].Depth == atlasRegion, .8f);
        }
    }

    /// <summary>
    /// Builds 96 candidate boxes: 24 rings, two directions and two sides, with the right side tried
    /// before the left. Each box is clamped inside the map. Ring 0 gives the same boxes for both
    /// signs, and Distinct removes those duplicates. The first box whose 3×2-padded bounds hit no
    /// placed label wins. If every box overlaps, the one with the least total overlap area wins.
    /// </summary>
    private static Rectangle PlaceChartLabel(Point marker, int width, Rectangle map,
        List<Rectangle> occupied, bool below)
    {
        // Width is capped so a long label still fits inside the map with 2 pixels on each side.
        width = Math.Min(width, map.Width - 4);
        var candidates = new List<Rectangle>();
        for (int ring = 0; ring < 24; ring++)
            foreach (int sign in new[] { 1, -1 })
                foreach (int x in new[] { marker.X + 8, marker.X - width - 8 })
                {
                    // Rings start 22 pixels above the marker, or 10 below it, and move 25 pixels
                    // further out per ring.
                    int baseline = below ? marker.Y + 10 : marker.Y - 22;
                    candidates.Add(new(Math.Clamp(x, map.Left + 2, map.Right - width - 2),
                        Math.Clamp(baseline + sign * ring * 25, map.Top + 2, map.Bottom - 24),
                        width, 22));
                }
        var unique = candidates.Distinct().ToArray();
        foreach (var box in unique)
        {
            var padded = box; padded.Inflate(3, 2);
            if (occupied.All(existing => padded.Intersects(existing) == false)) return box;
        }
        return unique.OrderBy(box => occupied.Sum(other => Rectangle.Intersect(box, other).Width * Rectangle.Intersect(box, other).Height)).First();
    }
}
