/*
 * Draws and handles clicks for the expedition dungeon view, the world atlas, world-wide notices,
 * the GM server panel and exit portraits. Screen turns a tile into a screen point by adding Left
 * and Top to the camera's pixel offset, and every world drawing call goes through it. DrawWorld
 * paints in layers: terrain, then objects, path arrows, the sentinel, the wizard, missiles and
 * attack effects, so each later layer covers the earlier ones. ApplyWorldNotices fills the banner
 * and shutdown fields that DrawWorldNotices and ClickWorldNotice later read. The GM shutdown
 * button needs two clicks: the first arms a confirm flag and the second schedules.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using Gfx = Microsoft.Xna.Framework.Graphics.SpriteEffects;
using Tx = Microsoft.Xna.Framework.Graphics.SpriteEffect;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Click handling runs in a fixed order, and the first match returns: the selector toggle, then
    /// the open dropdown, then the town toggle, then a click on the chart itself.
    /// </summary>
    private void ClickWorldAtlas(Microsoft.Xna.Framework.Point p)
    {
        EnsureChartContext();
        var map = campaign;
        if (map.Map.IsWorldMap && AtlasSelection.Contains(p)) { atlasDropdown = !atlasDropdown; return; }
        if (atlasDropdown)
        {
            // Dropdown rows start at y 214 and are 37 px apart, so row 2 covers y 288 to 322.
            var maps = map.DiscoveredWorldMaps.ToArray();
            for (int i = 0; i < maps.Length; i++)
            {
                var r = new Microsoft.Xna.Framework.Rectangle(765, 214 + i * 37, 335, 35);
                // atlasRegion stores the map's Depth, and map.Regions is indexed by it below, so
                // depth must match the index in Regions.
                if (r.Contains(p)) { atlasRegion = maps[i].Depth; atlasTown = false; atlasDropdown = false; return; }
            }
            // Any click outside the rows closes the dropdown and is used up, so it never reaches
            // the chart behind it.
            atlasDropdown = false;
            return;
        }
        // The town chart can only be chosen in the starting town while region 0 is selected.
        if (map.InStartingTown && atlasRegion == 0 && new Rectangle(480, 176, 240, 34).Contains(p)) { atlasTown = !atlasTown; return; }
        var chosen = map.Regions[atlasRegion];
        var src = ChartSource(chosen, atlasTown);
        // The scale fits the source rectangle into 940×535 px, or 710 px wide for the town. A
        // 200×100 source gives min(4.7, 5.35) = 4.7.
        float scale = Math.Min((atlasTown ? 710f : 940f) / src.Width, 535f / src.Height);
        var area = new Microsoft.Xna.Framework.Rectangle(160, 220, (int)(src.Width * scale), (int)(src.Height * scale));
        if (!area.Contains(p)) return;
        // This undoes the drawing scale. With scale 4.7, a click 47 px right of area.X maps to
        // src.X + 10.
        var tile = new Tile(src.X + (int)((p.X - area.X) / scale), src.Y + (int)((p.Y - area.Y) / scale));
        // Outside the town, clicks on tiles not yet charted in that region are ignored.
        if (!atlasTown && !map.ChartedIn(chosen, tile)) return;
        atlasWaypoint = tile;
        // The waypoint keeps its region depth, because tile coordinates only make sense within one
        // region.
        waypointRegion = chosen.Depth;
    }

    private Microsoft.Xna.Framework.Point Screen(Tile tile)
    {
        var p = Camera.ToPixels(tile);
        return new(Left + p.PixelX, Top + p.PixelY);
    }

    private void DrawWorld()
    {
        Panel(new(24, TileSize, 768, 592));
        foreach (var corner in new[] { new Microsoft.Xna.Framework.Point(28, 100), new Microsoft.Xna.Framework.Point(788, 100), new Microsoft.Xna.Framework.Point(28, 668), new Microsoft.Xna.Framework.Point(788, 668) })
        {
            // Corners left of x 400 draw their bracket to the right, and corners above y 400 draw
            // it downward.
            int x = corner.X < 400 ? 1 : -1, y = corner.Y < 400 ? 1 : -1;
            DrawLine(new(corner.X, corner.Y), new(corner.X + x * 14, corner.Y), gold, 2); DrawLine(new(corner.X, corner.Y), new(corner.X, corner.Y + y * 18), gold, 2);
        }
        // The visible window is 9 columns by 7 rows, counted from Camera.Origin.
        for (int row = 0; row < 7; row++) for (int col = 0; col < 9; col++)
        {
            var tile = new Tile(Camera.Origin.X + col, Camera.Origin.Y + row);
            var p = Screen(tile); bool visible = world.Visible.Contains(tile);
            // Unexplored tiles get a flat dark square and skip all further detail.
            if (!world.Explored.Contains(tile)) { Fill(new(p.X, p.Y, TileSize - 1, TileSize - 1), new(10, 15, 22)); continue; }
            bool wall = !world.IsOpen(tile);
            // Open floor alternates two shades by the parity of X + Y to make a checkerboard.
            var fill = wall ? new Microsoft.Xna.Framework.Color(68, 75, 86) : ((tile.X + tile.Y) % 2 == 0 ? new Microsoft.Xna.Framework.Color(43, 54, 52) : new Microsoft.Xna.Framework.Color(47, 58, 55));
            // Explored tiles out of sight are drawn at 32 % of their colour.
            float a = visible ? 1f : .32f; Fill(new(p.X, p.Y, TileSize - 1, TileSize - 1), fill * a);
            if (wall)
            {
                Fill(new(p.X + 3, p.Y + 3, 73, 6), new Microsoft.Xna.Framework.Color(97, 101, 110) * a); Fill(new(p.X + 3, p.Y + 38, 73, 3), new Microsoft.Xna.Framework.Color(29, 36, 43) * a); Fill(new(p.X + 37, p.Y + 9, 3, 29), new Microsoft.Xna.Framework.Color(29, 36, 43) * a);
                // The crack on the secret door shows only while its wall tile is in sight.
                if (tile == WatchpostWorld.SecretDoor && visible) { DrawLine(new(p.X + 9, p.Y + 15), new(p.X + 37, p.Y + 43), new Microsoft.Xna.Framework.Color(86, 35, 37), 3); DrawLine(new(p.X + 37, p.Y + 43), new(p.X + 46, p.Y + 65), new Microsoft.Xna.Framework.Color(86, 35, 37), 3); }
            }
            else
            {
                // h gives each tile its own grass streak position, the same every frame. For tile
                // (1,2), h = 179, so the streak sits at offset (9+18, 17+24).
                int h = Math.Abs(tile.X * 37 + tile.Y * 71); Fill(new(p.X + 9 + h % 23, p.Y + 17 + h % 31, 16, 2), new Microsoft.Xna.Framework.Color(67, 78, 68) * a); Fill(new(p.X + 52, p.Y + 60, 20, 3), new Microsoft.Xna.Framework.Color(37, 45, 43) * a);
            }
            // Corner ticks mark tiles the player can reach. The world must be ready and FindPath
            // must succeed, and FindPath runs once for each such visible tile every frame.
            if (visible && world.Ready && tile != movement.Position && movement.FindPath(tile) is not null) { Fill(new(p.X + 5, p.Y + 5, 9, 1), new(82, 108, 99)); Fill(new(p.X + 5, p.Y + 5, 1, 9), new(82, 108, 99)); Fill(new(p.X + 65, p.Y + 73, 9, 1), new(82, 108, 99)); Fill(new(p.X + 73, p.Y + 65, 1, 9), new(82, 108, 99)); }
        }
        DrawObject(WatchpostWorld.Camp, "camp");
        DrawObject(WatchpostWorld.Gate, "gate");
        // Both caches are drawn until their opened flags are set.
        if (!world.VaultOpened) DrawObject(WatchpostWorld.Cache, "vault");
        if (!world.HiddenCacheOpened) DrawObject(WatchpostWorld.HiddenCache, "vault");
        foreach (var loot in world.Loot) DrawObject(loot.Position, "pack");
        var path = world.SelectedPath; var color = world.Ready ? Microsoft.Xna.Framework.Color.Gold : Microsoft.Xna.Framework.Color.DeepSkyBlue;
        // Each step of the selected path gets an arrow when its starting tile is on camera. Gold
        // means the world is ready, and blue means it is not.
        foreach (var pair in path.Zip(path.Skip(1))) if (Camera.Contains(pair.First)) DrawArrow(pair.First, pair.Second, color);
        // A path longer than one tile gets bars above and below its last tile.
        if (path.Count > 1 && Camera.Contains(path[^1])) { var p = Screen(path[^1]); Fill(new(p.X + 6, p.Y + 6, 66, 3), color); Fill(new(p.X + 6, p.Y + 70, 66, 3), color); }
        // The sentinel is drawn before the wizard and missiles, so those cover it where they
        // overlap.
        if (world.Visible.Contains(world.EnemyPosition)) DrawSentinel();
        DrawWizard(); DrawMissiles();
        // During the wind-up, a red cross on AttackTile shows where the blow will land, but only
        // while the enemy is visible.
        if (world.EnemyState == EnemyState.WindingUp && world.Visible.Contains(world.EnemyPosition))
        {
            if (Camera.Contains(world.AttackTile)) { var p = Screen(world.AttackTile); Fill(new(p.X + 4, p.Y + 4, 70, 70), Microsoft.Xna.Framework.Color.OrangeRed * .23f); DrawLine(new(p.X + 9, p.Y + 9), new(p.X + 67, p.Y + 67), Microsoft.Xna.Framework.Color.OrangeRed, 4); DrawLine(new(p.X + 67, p.Y + 9), new(p.X + 9, p.Y + 67), Microsoft.Xna.Framework.Color.OrangeRed, 4); }
        }
        // The arc bolt flash runs from the wizard's hand to the enemy's centre.
        if (world.SpellFlash > 0 && world.EffectSpell == Spell.ArcBolt && world.Visible.Contains(world.EnemyPosition)) { var from = Screen(movement.Position); var to = Screen(world.EnemyPosition); DrawLine(new(from.X + 62, from.Y + 25), new(to.X + 40, to.Y + 40), Microsoft.Xna.Framework.Color.DeepSkyBlue, 6); }
        if (world.MeleeFlash > 0 && world.Visible.Contains(world.EnemyPosition)) { var from = Screen(movement.Position); var to = Screen(world.EnemyPosition); DrawLine(new(from.X + 61, from.Y + 31), new(to.X + 40, to.Y + 40), gold, 6); }
    }

    private void DrawObject(Tile tile, string kind)
    {
        // Objects on explored tiles that are out of sight are hidden, not dimmed like the terrain.
        if (!Camera.Contains(tile) || !world.Visible.Contains(tile)) return;
        var p = Screen(tile);
        if (kind == "camp") { Fill(new(p.X + 23, p.Y + 46, 55, 15), new Microsoft.Xna.Framework.Color(87, 67, 50)); Fill(new(p.X + 28, p.Y + 29, 24, 28), Microsoft.Xna.Framework.Color.DarkOrange); Fill(new(p.X + 35, p.Y + 20, 10, 31), Microsoft.Xna.Framework.Color.Gold); }
        // The gate posts are always drawn. The four bars appear only while the gate is closed.
        if (kind == "gate") { Fill(new(p.X + 6, p.Y + 8, 6, 64), gold); Fill(new(p.X + 67, p.Y + 8, 6, 64), gold); if (!world.GateOpen) for (int i = 0; i < 4; i++) Fill(new(p.X + 17 + i * 13, p.Y + 10, 4, 60), new Microsoft.Xna.Framework.Color(153, 151, 131)); }
        if (kind == "vault" || kind == "pack") { Fill(new(p.X + 18, p.Y + 28, 43, 32), kind == "pack" ? new Microsoft.Xna.Framework.Color(132, 93, 58) : new Microsoft.Xna.Framework.Color(112, 77, 47)); Fill(new(p.X + 19, p.Y + 33, 41, 5), gold); Fill(new(p.X + 36, p.Y + 29, 7, 25), gold); }
    }

    private void DrawWizard()
    {
        var p = Screen(movement.Position); Fill(new(p.X + 16, p.Y + 65, 47, 9), new Microsoft.Xna.Framework.Color(19, 27, 31));
        // At zero health the robe turns grey.
        var robe = world.PlayerHealth == 0 ? new Microsoft.Xna.Framework.Color(53, 62, 78) : new Microsoft.Xna.Framework.Color(35, 71, 154);
        // The hat is 17 one-pixel rows. Each row is one pixel wider than the last and moves left
        // every second row, which forms a cone.
        Fill(new(p.X + 24, p.Y + 34, 31, 34), robe); for (int i = 0; i < 17; i++) Fill(new(p.X + 37 - i / 2, p.Y + 10 + i, 8 + i, 1), robe);
        Fill(new(p.X + 29, p.Y + 25, 22, 19), new Microsoft.Xna.Framework.Color(187, 165, 145)); Fill(new(p.X + 29, p.Y + 38, 22, 4), new Microsoft.Xna.Framework.Color(169, 180, 192)); Fill(new(p.X + 33, p.Y + 27, 14, 9), new Microsoft.Xna.Framework.Color(199, 204, 213));
        // The main-hand item is drawn without a null check. The off-hand item is drawn only when
        // present.
        Fill(new(p.X + 22, p.Y + 63, 35, 5), gold); DrawItem(world.Gear["Main hand"], new(p.X + 53, p.Y + 14, 24, 53)); var off = world.Gear["Off hand"]; if (off is not null) DrawItem(off, new(p.X + 5, p.Y + 36, 24, 30));
        // Two markers sway ±7 px in opposite directions, following sin(Elapsed × 6).
        if (world.Action == PlayerAction.Stunned) { Text("STUNNED", p.X + 4, p.Y - 13, Microsoft.Xna.Framework.Color.Gold, .85f); int sway = (int)(Math.Sin(world.Elapsed * 6) * 7); Fill(new(p.X + 9 + sway, p.Y + 2, 5, 5), Microsoft.Xna.Framework.Color.Gold); Fill(new(p.X + 52 - sway, p.Y + 4, 5, 5), Microsoft.Xna.Framework.Color.Gold); }
        // A blue underline shows a prepared or warming spell. A sea-green one shows an active
        // ward.
        if (world.PreparedSpell is not null || world.Action == PlayerAction.Warming || world.WardRemaining > 0)
        {
            var c = world.WardRemaining > 0 ? Microsoft.Xna.Framework.Color.LightSeaGreen : Microsoft.Xna.Framework.Color.DeepSkyBlue; Fill(new(p.X + 15, p.Y + 71, 52, 3), c); Fill(new(p.X + 15, p.Y + 59, 3, 14), c); Fill(new(p.X + 67, p.Y + 59, 3, 14), c);
        }
    }

    private void DrawSentinel()
    {
        // The body colour shows the enemy state: dark while recovering, orange while winding up,
        // and a neutral tone otherwise.
        var p = Screen(world.EnemyPosition); var body = world.EnemyState == EnemyState.Recovering ? new Microsoft.Xna.Framework.Color(49, 47, 45) : world.EnemyState == EnemyState.WindingUp ? new Microsoft.Xna.Framework.Color(174, 118, 63) : new Microsoft.Xna.Framework.Color(126, 101, 91);
        Fill(new(p.X + 16, p.Y + 67, 49, 8), new Microsoft.Xna.Framework.Color(20, 25, 30)); Fill(new(p.X + 23, p.Y + 27, 35, 33), body); Fill(new(p.X + 15, p.Y + 28, 13, 18), body); Fill(new(p.X + 54, p.Y + 28, 13, 18), body); Fill(new(p.X + 28, p.Y + 10, 25, 23), body); Fill(new(p.X + 30, p.Y + 14, 12, 5), Microsoft.Xna.Framework.Color.OrangeRed); Fill(new(p.X + 26, p.Y + 57, 10, 15), body); Fill(new(p.X + 45, p.Y + 57, 10, 15), body);
        // The health bar is 40 px wide and filled in proportion to EnemyHealth out of 100, so 55
        // fills 22 px.
        Fill(new(p.X + 20, p.Y + 4, 40, 3), new Microsoft.Xna.Framework.Color(34, 25, 25)); Fill(new(p.X + 20, p.Y + 4, (int)(40 * world.EnemyHealth / 100f), 3), Microsoft.Xna.Framework.Color.IndianRed);
    }

    private void DrawArrow(Tile from, Tile to, Microsoft.Xna.Framework.Color color)
    {
        // The arrow centres on the tile's middle (+40, +40). d is the unit step direction and n is
        // perpendicular to it.
        var a = Screen(from); var p = new Vector2(a.X + 40, a.Y + 40); var d = Vector2.Normalize(new(to.X - from.X, to.Y - from.Y)); var n = new Vector2(-d.Y, d.X);
        // The shaft runs from 20 px behind the centre to a tip 23 px ahead. The two barbs go 13 px
        // back and 11 px to each side.
        var tip = p + d * 23; DrawLine(p - d * 20, tip, color, 4); DrawLine(tip, tip - d * 13 + n * 11, color, 4); DrawLine(tip, tip - d * 13 - n * 11, color, 4);
    }

    private void DrawLine(Vector2 a, Vector2 b, Microsoft.Xna.Framework.Color color, float width = 3)
    { var d = b - a; sprites.Draw(pixel, a, null, color, MathF.Atan2(d.Y, d.X), new Vector2(0, .5f), new Vector2(d.Length(), width), Gfx.None, 0f); }

    private void ApplyWorldNotices(WorldFrame frame, bool entering = false)
    {
        // Entering a world clears notice tracking, so the new frame's notices all count as new.
        if (entering) { lastNotice = 0; worldBanner = ""; heldConversationName = ""; conversationHeartbeat = 0; }
        // The shutdown time is copied from every frame, so a null value clears the countdown.
        scheduledShutdown = frame.ShutdownAt;
        // Only notices with Ids above lastNotice are shown. When several are new, the last one in
        // the list becomes the banner, for 12 seconds of uiTime.
        foreach (var notice in frame.Notices ?? Array.Empty<WorldNotice>()) if (notice.Id > lastNotice)
            { lastNotice = notice.Id; worldBanner = notice.Text; worldBannerUntil = uiTime + 12; }
        // On entry, a pending shutdown replaces any notice text with a fixed warning.
        if (entering && scheduledShutdown is not null)
        {
            worldBanner = "The realm will close shortly. Find a safe resting place and leave before the countdown ends.";
            worldBannerUntil = uiTime + 12;
        }
    }

    private bool ClickWorldNotice(Microsoft.Xna.Framework.Point p)
    {
        // Returns true only when a live banner's close button was hit, which tells the caller the
        // click was used.
        if (worldBanner.Length == 0 || uiTime >= worldBannerUntil || !WorldNoticeClose.Contains(p)) return false;
        worldBanner = ""; worldBannerUntil = 0;
        return true;
    }

    private void DrawWorldNotices()
    {
        if (scheduledShutdown is { } closeAt)
        {
            // The countdown uses the wall clock in UTC, not uiTime.
            var remaining = closeAt - DateTimeOffset.UtcNow;
            Panel(new(430, 60, 350, 24), gold);
            // The countdown shows whole minutes and seconds, so 125 s reads 02:05. Once the time
            // has passed, it switches to the saving message.
            Text(remaining.TotalSeconds > 0 ? $"SERVER SHUTDOWN · {(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}" : "SERVER SAVING · SHUTTING DOWN", 440, 65, gold, .85f);
        }
        if (worldBanner.Length == 0 || uiTime >= worldBannerUntil) return;
        Panel(new(44, 112, 732, 166), gold); Text("✦  WORLD ANNOUNCEMENT", 64, 126, gold); Button(WorldNoticeClose, "×", false, .9f);
        DrawLine(new(64, 152), new(756, 152), gold * .5f, 1); WrappedText(worldBanner, new(64, 164, 692, 96), ink);
    }

    private void DrawGmServerControls()
    {
        Text("WORLD MESSAGES & SHUTDOWN", 382, 196, gold);
        Text("Messages reach every player, in every region.", 382, 231, muted, .9f);
        if (AllowsTool("announce"))
        {
            // The focused input box is outlined in gold.
            Panel(GmMessageBox, textFocus == "gmAnnouncement" ? gold : null);
            WrappedText(gmAnnouncement.Length > 0 ? gmAnnouncement : "Type a world announcement…", new(394, 292, 694, 92), ink, .95f);
            Button(GmSend, "SEND WORLD MESSAGE", false, .85f);
            Text($"{gmAnnouncement.Length} / 240", 950, 418, muted, .85f);
        }
        if (AllowsTool("shutdown"))
        {
            Text("SHUTDOWN TIMER · MINUTES", 382, 482, gold, .9f);
            Panel(GmMinutesBox, textFocus == "gmMinutes" ? gold : null);
            Text(gmShutdownMinutes, 395, 532, ink, .95f);
            Button(GmSchedule, gmShutdownConfirm ? "CONFIRM SHUTDOWN · " + gmShutdownMinutes + " MIN" : "SCHEDULE SHUTDOWN", gmShutdownConfirm, .85f);
            Button(GmCancel, "CANCEL SCHEDULED SHUTDOWN", false, .82f);
            WrappedText("Warns immediately, every five minutes, then every minute for the final five. The server saves before stopping. Closing this window does not cancel it.", new(382, 650, 718, 90), muted, .9f);
        }
        WrappedText(WindowFeedback, new(170, 748, 920, 45), gold, .85f);
    }

    private void ClickGmServerControls(Microsoft.Xna.Framework.Point p)
    {
        // Every click resets focus, so a click outside both boxes leaves no box focused.
        textFocus = AllowsTool("announce") && GmMessageBox.Contains(p)
            ? "gmAnnouncement"
            : AllowsTool("shutdown") && GmMinutesBox.Contains(p) ? "gmMinutes" : "";
        if (AllowsTool("announce") && GmSend.Contains(p)) { campaign.Announce(gmAnnouncement); return; }
        if (!AllowsTool("shutdown")) return;
        if (GmSchedule.Contains(p))
        {
            // Only whole minutes from 1 to 1440 are accepted. Anything else sends a message and
            // leaves the confirm state unchanged.
            if (!int.TryParse(gmShutdownMinutes, out int minutes) || minutes is < 1 or > 1440)
            { campaign.ReceiveWorldMessage("Choose 1–1440 minutes."); return; }
            // The first valid click only arms the confirm. The second click schedules the shutdown
            // and disarms it.
            if (!gmShutdownConfirm) { gmShutdownConfirm = true; return; }
            campaign.ScheduleShutdown(minutes); gmShutdownConfirm = false;
        }
        // Cancelling also disarms any pending confirm.
        if (GmCancel.Contains(p)) { campaign.CancelShutdown(); gmShutdownConfirm = false; }
    }

    /// <summary>
    /// The illustration sheet is a 3×3 grid of 418 px cells, filled row by row, so index 4 is the
    /// cell at (418, 418).
    /// </summary>
    private IllustrationCut WorldTravelCut(int index) =>
        new("world-travel-v5", index % 3 * 418, index / 3 * 418, 418, 418, 1254, 1254);

    private Microsoft.Xna.Framework.Rectangle WorldTravelBounds(Region map, Tile at)
    {
        var p = CampaignPoint(at);
        // On the glacier, any exit not leading to region 8 gets its own box. A box for an exit to
        // the same or a shallower region is tall and narrow above the tile, and one for a deeper
        // region is wide and low below it.
        if (map.PaleGlacier && map.Exits[at].Region != 8)
            return map.Exits[at].Region <= map.Depth
                ? new(p.X + 8, p.Y - 76, 64, 152)
                : new(p.X - 30, p.Y + 4, 140, 68);
        if (IsIgnarethExit(map, at)) return new(p.X - TileSize, p.Y - 120, 240, 200);
        // Cliff-face exits get a taller box raised further above the tile.
        return WorldTravel.Describe(map, at).CliffFace
            ? new(p.X - TileSize, p.Y - 150, 240, 180)
            : new(p.X - 55, p.Y - 100, 190, 150);
    }

    private void DrawWorldTravelPortrait(Region map, Tile at, Microsoft.Xna.Framework.Rectangle box)
    {
        var look = WorldTravel.Describe(map, at);
        // Art codes are checked in order: a non-negative Art picks a grid cell, then standalone
        // art is tried, then −2 picks the landmark atlas. If none match, the art falls back to a
        // cave or rope picture.
        if (look.Art >= 0) { Illustration(WorldTravelCut(look.Art), box, null, true); return; }
        if (look.Standalone is not null) { StandaloneArt(look.Standalone, box); return; }
        if (look.Art == -2) { AtlasArt("landmarks-v9", 3, 4, 2, box); return; }
        // A mountain cave is a rope-flagged link from this region and tile, and it chooses the
        // snowy cave picture.
        bool mountainCave = Region.MountainCaves.Any(c => c.fromRegion == map.Depth && c.from == at && c.rope);
        var rope = map.RopeAt(at);
        StandaloneArt(rope is null ? mountainCave ? "ignareth-cave-snow" : "ignareth-cave-mouth"
            : rope.Ascending ? "ignareth-rope-wall" : "ignareth-rope-descent", box);
    }

    private void DrawWorldTravel(Tile at)
    {
        // When the exit drawer reports true, it has drawn this exit and the portrait is skipped.
        if (DrawIgnarethExit(at)) return;
        if (campaign.Map.PaleGlacier)
        {
            var rope = campaign.Map.RopeAt(at);
            // Above an ascending glacier rope, the snow tiles in the row above are redrawn before
            // the portrait is placed.
            if (rope is { Ascending: true })
                for (int dx = -1; dx <= 1; dx++)
                {
                    var ledge = new Tile(at.X + dx, at.Y - 1);
                    if (campaign.Map.At(ledge) == Ground.Snow) { var q = CampaignPoint(ledge); DrawGlacierGround(campaign.Map, ledge, new(q.X, q.Y, TileSize, TileSize), Ground.Snow); }
                }
        }
        DrawWorldTravelPortrait(campaign.Map, at, WorldTravelBounds(campaign.Map, at));
    }
}
