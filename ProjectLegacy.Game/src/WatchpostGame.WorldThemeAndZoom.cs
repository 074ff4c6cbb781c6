/*
 * Paints region-specific ground art, stages fixed camera scenes for auditing world art, and maps
 * between screen points and zoomed map coordinates. DrawWorldThemeGround tries its cases in order
 * and returns true once one has painted the tile, or false if none applies. The three scene-list
 * properties build names such as "theme-exit-{depth}-{index}", which SetupWorldThemeScene splits
 * back into a region and a source tile. It then moves the hero there by setting Depth and Position
 * through reflection. The zoom members scale the map about the point (408, 384), and
 * CampaignMapPoint and CampaignScreenTile undo that scaling.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    private bool DrawWorldThemeGround(Region map, Tile tile, Rectangle r, Ground ground)
    {
        if (DrawGlacierGround(map, tile, r, ground)) return true;
        // Crystal ground fills a wobbly ellipse centred on (32,22) with radii 9 and 6. For tile
        // (41,22) the left side is exactly 1, and sin(41*0.71+22*0.51) is about 0.49, so the bound
        // is about 1.07 and the tile is painted.
        if (map.Depth == 4 && ground == Ground.CobbleRoad && Math.Pow((tile.X - 32) / 9.0, 2) + Math.Pow((tile.Y - 22) / 6.0, 2) < 1 + 0.14 * Math.Sin(tile.X * 0.71 + tile.Y * 0.51) && campaignArt.TryGetValue("ignareth-ground", out var crystal)) { SeamlessTerrain(crystal, IgnarethTerrainSource(crystal, 1), tile, r, Color.White); return true; }
        // A forest tile counts as a cliff edge when it sits one row above a non-Ignareth exit
        // described as a cliff face, within one column of it, or when it lies in the fixed strip
        // on depth 0.
        bool cliffEdge = ground == Ground.ForestGround && (map.Depth == 0 && tile.X is >= 82 and <= 88 && tile.Y is >= 8 and <= 11 || map.Exits.Keys.Any(e => !IsIgnarethExit(map, e) && WorldTravel.Describe(map, e).CliffFace && Math.Abs(e.X - tile.X) <= 1 && e.Y - tile.Y == 1));
        bool mourningApproach = map.Depth == 20 && CampaignWorld.Distance(tile, Region.MourningEntrance) <= 6;
        bool naturalCave = ground == Ground.ForestGround && (map.NaturalCave || cliffEdge || mourningApproach);
        if (naturalCave) { if (map.Depth is 8 or >= 10 and <= 12) { FrontierTerrain(2, tile, r); return true; } if (map.Depth == 4 && campaignArt.TryGetValue("ignareth-ground", out var cave)) { SeamlessTerrain(cave, IgnarethTerrainSource(cave, 3), tile, r, Color.White); return true; } if (campaignArt.TryGetValue("world-cave-walls-v5", out var walls)) {
                // The kind picks a 724-pixel column of the wall sheet. Depths 5 and 13 take column
                // 1, while depths 23, 24 and 32 take column 2 (`and` binds tighter than `or`).
                // Everything else takes column 0.
                var kind = map.Depth is 5 or 13 ? 1 : map.Depth is >= 23 and <= 24 or 32 ? 2 : 0; if (map.Depth == 20 && ProjectLegacy.Simulation.Campaign.CampaignWorld.Distance(tile, Region.MourningEntrance) <= 6) kind = 2;
                // Depth 0 tiles just above an exit borrow the wall style of the region it leads
                // to. The region 23 test runs second, so it wins when both match.
                if (map.Depth == 0 && map.Exits.Keys.Any(e => e.Y == tile.Y + 1 && Math.Abs(e.X - tile.X) <= 1 && map.Exits[e].Region == 5)) kind = 1; if (map.Depth == 0 && map.Exits.Keys.Any(e => e.Y == tile.Y + 1 && Math.Abs(e.X - tile.X) <= 1 && map.Exits[e].Region == 23)) kind = 2;
                SeamlessTerrain(walls, new Rectangle(kind * 724, 0, 724, 724), tile, r, Color.White);
                // A 12-pixel darkening strip along the bottom edge marks a wall face standing
                // above walkable ground.
                if (map.Open(new(tile.X, tile.Y + 1))) Fill(new Rectangle(r.X, r.Bottom - 12, r.Width, 12), Color.Black * .22f);
                return true;
            } }
        // Paved depth 10 tiles within distance 2 of the four listed tiles get frontier art, and
        // the rest get tinted quiet ground.
        if (map.Depth == 10 && (ground == Ground.CobbleRoad || ground == Ground.Pavement || ground == Ground.Ice)) { if (new[] { new Tile(13, 7), new Tile(48, 8), new Tile(49, 39), new Tile(13, 40) }.Any(t => CampaignWorld.Distance(t, tile) <= 2)) FrontierTerrain(3, tile, r); else QuietGround(3, tile, r, new(161, 190, 208)); return true; }
        if (map.Depth == 32 && (ground == Ground.CobbleRoad || ground == Ground.Pavement || ground == Ground.Ice)) { QuietGround(1, tile, r); return true; }
        if (map.Depth == 15 && ground == Ground.CobbleRoad && map.Interiors.Any(h => h.Name == "The Blue Lantern" && h.Contains(tile))) { AtlasArt("terrain-v7", 6, 4, 2, r); return true; }
        if (mourningApproach && ground is Ground.Pavement or Ground.Ice) { LivingTerrain(0, tile, r); return true; }
        if (map.Depth == 31 && (ground == Ground.CobbleRoad || ground == Ground.Pavement || ground == Ground.Ice)) { QuietGround(2, tile, r); return true; }
        if (map.Depth == 0 && map.Exits.TryGetValue(tile, out var en) && en.Region == 31) { LivingTerrain(0, tile, r); return true; }
        return false;
    }
    /// <summary>
    /// Each exit index is its position in Exits.Keys, which SetupWorldThemeScene reads back with
    /// ElementAt.
    /// </summary>
    private static string[] WorldThemeScenes => new SharedCampaign().Regions.SelectMany(m => m.Exits.Keys.Select((_, i) => $"theme-exit-{m.Depth}-{i}")).Concat(new[] { "theme-bridge-0", "theme-bridge-20", "theme-room-10", "theme-room-13", "theme-room-5", "theme-room-6", "theme-room-17", "theme-room-0-0", "theme-room-0-1", "theme-room-0-2", "theme-room-0-3", "theme-room-31" }).ToArray();
    /// <summary>
    /// Props are grouped by art and by whether they stand inside an interior. Each group yields one
    /// scene, named with the index of its first prop.
    /// </summary>
    private static string[] RoostScenes => new SharedCampaign().Regions.SelectMany(m => m.Props.Select((p, i) => new { p, i }).GroupBy(v => (v.p.Art, m.Interiors.Any(h => h.Contains(v.p.Position)))).Select(g => $"theme-prop-{m.Depth}-{g.First().i}")).Concat(new[] { "theme-room-4", "theme-room-31", "theme-room-0-0", "theme-room-0-1" }).ToArray();
    private static string[] RoostFinalScenes => new SharedCampaign().Regions.SelectMany(m => m.Props.Select((p, i) => (i, p.Art, p.Name)).Where(v => (v.Art is >= 1100 and <= 1103) || v.Name is "Account ledgers and sealed records" or "Hides stretched for curing" or "Guild arms and spare shields" or "Guild lesson archive" or "Practice equipment" or "The Solitary Forge" or "Torren's charcoal furnace" || (m.Depth is 23 or 24 && v.Art is 914 or 915)).GroupBy(v => (v.Art, v.Name)).Select(g => $"theme-prop-{m.Depth}-{g.First().i}")).Concat(new[] { "theme-room-4", "theme-room-4-1", "theme-room-4-2", "theme-room-31", "theme-room-0-0", "theme-room-0-1" }).ToArray();
    private bool SetupWorldThemeScene(string scene)
    {
        if (!scene.StartsWith("theme-")) return false;
        // The name parts are p[1] for the kind, p[2] for the depth used to index Regions, and p[3]
        // for the exit, prop or room index. Room and bridge scenes start at the map centre until
        // overridden below.
        var p = scene.Split('-'); int depth = int.Parse(p[2]); var c = campaign; var m = c.Regions[depth]; bool exit = p[1] == "exit"; var source = exit ? m.Exits.Keys.ElementAt(int.Parse(p[3])) : p[1] == "prop" ? m.Props[int.Parse(p[3])].Position : new(m.Width / 2, m.Height / 2);
        if (p[1] == "bridge" && depth == 0) source = new(80, 47); if (p[1] == "bridge" && depth == 20) source = new(71, 32);
        // Any room index other than 0 to 2 falls through to (129,32).
        if (p[1] == "room" && depth == 0) source = int.Parse(p[3]) switch { 0 => new(63, 24), 1 => new(97, 23), 2 => new(115, 18), _ => new(129, 32) };
        // "theme-room-4" has no index and keeps the map centre. "-1" picks (20,20), and any other
        // index picks (35,26).
        if (p[1] == "room" && depth == 4 && p.Length > 3) source = p[3] == "1" ? new(20, 20) : new(35, 26);
        var desired = p[1] == "bridge" ? (depth == 0 ? new Tile(80, 49) : new Tile(72, 32)) : new Tile(source.X + 1, source.Y + 1);
        // The hero is placed on the inner tile nearest the desired spot that is open and not
        // water, bridge, closed door or stair. Ties are broken by Manhattan distance. First throws
        // if no tile qualifies.
        var destination = Enumerable.Range(1, m.Width - 2).SelectMany(x => Enumerable.Range(1, m.Height - 2).Select(y => new Tile(x, y))).Where(t => m.Open(t) && m.At(t) is not (Ground.Water or Ground.Bridge or Ground.DoorClosed or Ground.Stair or Ground.Up or Ground.Down)).OrderBy(t => CampaignWorld.Distance(t, desired)).ThenBy(t => Math.Abs(t.X - desired.X) + Math.Abs(t.Y - desired.Y)).First();
        typeof(CampaignWorld).GetProperty("Depth").SetValue(c, depth); typeof(CampaignWorld).GetProperty("Position").SetValue(c, destination);
        // Gear, fuel and the lighting call come before RefreshOnlineVision, so the staged view is
        // lit.
        c.Hero.Gear["Lantern"] = "lantern";
        typeof(ProjectLegacy.Simulation.Campaign.Adventurer).GetProperty("LanternFuel").SetValue(c.Hero, 600.0);
        c.LightLantern();
        if (c.RevealMap) c.ToggleSurvey(); // the audit camera should frame the authored scene, not the technical survey grid
        c.RefreshOnlineVision();
        // Only exit scenes preselect their source tile.
        if (exit) RememberSelection(SelectedKind.Object, source);
        Console.WriteLine($"Audit view {scene}: {m.Name}, {source}, approach {destination}.");
        return true;
    }
    private bool SetupWorldV15Scene(string scene)
    {
        // Unknown names clear worldV15Scene, so DrawWorldV15Scene draws nothing for them.
        worldV15Scene = WorldV15Scenes.Contains(scene) ? scene : null;
        if (worldV15Scene is null) return false;
        // The atlas and Thornwatch scenes use depth 20 at Thornwatch, and every other scene uses
        // depth 0 at Willowcross.
        var c = campaign; var depth = scene == "v15-greywind-atlas" || scene == "v15-thornwatch" ? 20 : 0;
        var loc = depth == 20 ? Region.Thornwatch : Region.Willowcross;
        typeof(CampaignWorld).GetProperty("Depth").SetValue(c, depth);
        typeof(CampaignWorld).GetProperty("Position").SetValue(c, loc);
        // The non-public UpdateVision is called with true after the move. Unlike the theme scenes,
        // the survey view is then switched on.
        typeof(CampaignWorld).GetMethod("UpdateVision", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(c, new object[] { true });
        if (!c.RevealMap) c.ToggleSurvey();
        if (scene.EndsWith("atlas")) modal = "atlas";
        Console.WriteLine("World revision presentation fixture: " + scene);
        return true;
    }
    private bool DrawWorldV15Scene()
    {
        // Only the lair-art scene draws anything here, and a false return leaves drawing to the
        // caller.
        if (worldV15Scene != "v15-lair-art") return false;
        Text("MID-TIER LAIR GUARDIANS / ACTUAL SPAWN TERRAIN", 25, 18, gold, 1.1f);
        var bosses = campaign.Regions.SelectMany(r => r.Mobs.Where(m => m.MidTierNamed).Select(m => (r, m))).ToArray();
        for (int i = 0; i < bosses.Length; i++)
        {
            var (map, mob) = bosses[i]; int x = 20 + i * 312, y = 70;
            // Each guardian gets a 3×3 block of 96-pixel tiles extending right and down from its
            // position. Every tile uses the ground type of the mob's own tile, and the columns sit
            // 312 pixels apart.
            for (int dy = 0; dy < 3; dy++) for (int dx = 0; dx < 3; dx++)
            {
                Tile p = new(mob.Position.X + dx, mob.Position.Y + dy);
                Rectangle r = new(x + dx * 96, y + dy * 96, 96, 96);
                DrawModernGround(map, p, r, map.At(mob.Position));
                // Depths 2, 5 and 6 skip the dungeon floor overlay.
                if (map.Depth is not (2 or 5 or 6)) DrawDungeonFloor(map, p, r);
            }
            // readableActor is set only for this creature draw and reset straight after.
            readableActor = true; DrawTargetCreature(mob, new(x + 35, y + 45, 220, 190)); readableActor = false;
            Text(mob.Name, x, y + 302, ink, .68f); Text($"{map.Name} / level {mob.Level}", x, y + 330, muted, .7f);
        }
        Text("LOCAL RARE REWARDS / ALL CLASSES AND THREE ARCHETYPES", 25, 455, gold, 1f);
        for (int i = 0; i < Catalog.MidTierRareIds.Length; i++)
        {
            var item = Catalog.Items[Catalog.MidTierRareIds[i]]; int x = 30 + i * 247;
            Panel(new(x, 500, 230, 280)); SkillArt(item.Icon, new(x + 35, 515, 160, 170)); Text(item.Name, x + 8, 702, ink, .68f);
            // A null Classes list means the item is open to all classes.
            Text(item.Classes == null ? "ALL CLASSES" : $"ARCHETYPE / LEVEL {item.MinimumLevel}", x + 8, 733, gold, .66f);
        }
        return true;
    }
    /// <summary>
    /// The zoom is 9 divided by the visible column count, so 9 columns give 1.0 and 18 give 0.5.
    /// </summary>
    private float WorldZoom => 9f / WorldColumns[worldZoomIndex];
    /// <summary>
    /// Translating by (-408,-384), scaling, then translating back makes (408,384) the fixed point
    /// of the zoom.
    /// </summary>
    private Matrix MapTransform => Matrix.CreateTranslation(-408, -384, 0) * Matrix.CreateScale(WorldZoom) * Matrix.CreateTranslation(408, 384, 0) * UiTransform;
    /// <summary>
    /// This inverts the zoom: at 0.5, screen x 508 maps to 408 + 100/0.5 = 608.
    /// </summary>
    private Point CampaignMapPoint(Point p) => new((int)(408 + (p.X - 408) / WorldZoom), (int)(384 + (p.Y - 384) / WorldZoom));
    /// <summary>
    /// After un-zooming, the tile grid starts at (48,104) with the hero four columns and three rows
    /// in. An un-zoomed x of 48 therefore maps to hero X minus 4, and floor keeps points left of 48
    /// on lower tiles.
    /// </summary>
    private Tile CampaignScreenTile(Point p)
    { float x = 408 + (p.X - 408) / WorldZoom, y = 384 + (p.Y - 384) / WorldZoom; return new(campaign.Position.X - 4 + (int)MathF.Floor((x - 48) / TileSize), campaign.Position.Y - 3 + (int)MathF.Floor((y - 104) / TileSize)); }
    private void DrawZoomControls()
    {
        // The label between the two buttons shows the current column count.
        Button(new(596, 82, 28, 20), "−", false, .65f); Text($"{WorldColumns[worldZoomIndex]} WIDE", 635, 84, muted, .65f); Button(new(735, 82, 28, 20), "+", false, .65f);
    }
}
