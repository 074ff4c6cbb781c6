using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Seconds an impact keeps burning after its wind-up lands.
    /// </summary>
    private const double IgnarethFireSeconds = 1.2;

    /// <summary>
    /// Outdoor Ignareth regions (27 to 30) paint their cliffs and lava as backdrop; the cave of
    /// depth 26 does not. House walls (inside an interior's outline) and pillars inside a room keep
    /// their own drawing, and walkable ground is never backdrop. Off-map tiles read as wall.
    /// </summary>
    private static bool IsIgnarethBackdrop(Region map, Tile tile) =>
        map.Depth is >= Region.IgnarethBase and <= Region.IgnarethThroat
        && map.At(tile) is Ground.Wall or Ground.Lava
        && map.RoomAt(tile) is null
        && !map.Interiors.Any(h => tile.X >= h.X && tile.X < h.X + h.Width && tile.Y >= h.Y && tile.Y < h.Y + h.Height);

    /// <summary>
    /// Paints an unseen or off-map backdrop tile with the Ignareth ground sheet: lava uses the
    /// glowing glass frame, cliffs the rock frame, both dimmed as unexplored. False when the tile is
    /// not backdrop or the sheet is missing, so the caller fills it dark.
    /// </summary>
    private bool DrawIgnarethBackdrop(Region map, Tile tile, Rectangle dest)
    {
        if (!IsIgnarethBackdrop(map, tile) || !campaignArt.TryGetValue("ignareth-ground", out var sheet)) return false;
        var lava = map.At(tile) == Ground.Lava;
        SeamlessTerrain(sheet, IgnarethTerrainSource(sheet, lava ? 2 : 1), tile, dest, Color.White);
        if (lava) Fill(dest, new Color(255, 72, 10) * (.06f + .035f * MathF.Sin((float)uiTime * 1.1f + tile.X * .3f + tile.Y * .2f)));
        Fill(dest, Color.Black * .45f);
        return true;
    }

    /// <summary>
    /// Follows every creature's Ignareth markers from frame to frame. Marked tiles are remembered as
    /// a wind-up; death, fleeing, stunning or returning home drops it without fire. When the
    /// markers clear while the creature recovers from (or winds up after) a fire attack, the wind-up
    /// becomes exactly one impact, and a repeated frame finds nothing left to resolve.
    /// </summary>
    private void ObserveIgnarethImpacts()
    {
        var world = campaign;
        // A different world, region or hero starts with no remembered wind-ups or fire.
        if (world != ignarethEffectsWorld || world.Depth != ignarethEffectsRegion || world.Hero.Name != ignarethEffectsHero)
        {
            ignarethWindups.Clear();
            ignarethImpacts.Clear();
            ignarethEffectsWorld = world;
            ignarethEffectsRegion = world.Depth;
            ignarethEffectsHero = world.Hero.Name;
        }
        foreach (var mob in world.Map.Mobs)
        {
            if (!mob.Alive || mob.State is Behavior.Fleeing or Behavior.Stunned or Behavior.Returning)
            {
                ignarethWindups.Remove(mob.Id);
                continue;
            }
            if (mob.IgnarethMarkers is { Count: > 0 } markers)
            {
                var origin = new Tile(mob.Position.X + mob.Size / 2, mob.Position.Y + mob.Size / 2);
                ignarethWindups[mob.Id] = new IgnarethWindup(markers.ToArray(), origin, mob.IgnarethFacing, mob.IgnarethAttack);
                continue;
            }
            if (ignarethWindups.Remove(mob.Id, out var windup) && mob.State is Behavior.Recovering or Behavior.WindingUp
                && windup.Attack is "breath" or "spit" or "glob" or "bolt")
                ignarethImpacts.Add(new IgnarethImpact(windup, uiTime));
        }
        // Wind-ups of creatures no longer on the map end without fire.
        foreach (var id in ignarethWindups.Keys.Where(id => !world.Map.Mobs.Any(m => m.Id == id)).ToArray()) ignarethWindups.Remove(id);
    }

    /// <summary>
    /// Draws the marked tiles of every wind-up, the vents and globs of the region's hazards (the
    /// fissure while they warn, the flame while active) and the fire of recent impacts, whose
    /// flames rise over a quarter second and then fade.
    /// </summary>
    private void DrawIgnarethWarnings()
    {
        ObserveIgnarethImpacts();
        var world = campaign;
        // The same pulse as the boss telegraph: alpha swings between .10 and .26.
        var pulse = .18f + .08f * MathF.Sin((float)uiTime * 8);
        foreach (var windup in ignarethWindups.Values)
            foreach (var tile in windup.Tiles.Where(world.Visible.Contains))
            {
                var p = CampaignPoint(tile);
                Fill(new Rectangle(p.X + 2, p.Y + 2, TileSize - 4, TileSize - 4), Color.OrangeRed * pulse);
            }
        foreach (var hazard in world.Map.IgnarethHazards.Where(h => h.Remaining > 0))
            foreach (var tile in hazard.Tiles.Where(world.Visible.Contains))
            {
                var p = CampaignPoint(tile);
                var box = new Rectangle(p.X, p.Y, TileSize, TileSize);
                if (hazard.WarningSeconds > 0)
                {
                    StandaloneArt("ignareth-ground-fissure", box);
                    Fill(new Rectangle(p.X + 2, p.Y + 2, TileSize - 4, TileSize - 4), Color.Orange * pulse);
                }
                else StandaloneArt("ignareth-ground-flame", box);
            }
        ignarethImpacts.RemoveAll(impact => uiTime - impact.Started > IgnarethFireSeconds);
        foreach (var impact in ignarethImpacts)
        {
            var age = (float)(uiTime - impact.Started);
            var rise = Math.Clamp(age / .25f, 0, 1);
            var fade = Math.Clamp((float)(IgnarethFireSeconds - age) / .6f, 0, 1);
            var tiles = impact.Windup.Tiles;
            foreach (var tile in tiles.Where(world.Visible.Contains))
            {
                // A burning neighbour on a side keeps that edge solid, so a row of fire joins up;
                // the open sides use the combed masks baked by BakeIgnarethFire.
                bool left = tiles.Contains(new Tile(tile.X - 1, tile.Y)), right = tiles.Contains(new Tile(tile.X + 1, tile.Y));
                var key = "ignareth-fire-" + (left && right ? "whole" : left ? "far" : right ? "near" : "both");
                var p = CampaignPoint(tile);
                var height = (int)(TileSize * rise);
                Halo(new Vector2(p.X + 40, p.Y + 52), 44, Color.OrangeRed * (.3f * fade));
                if (campaignArt.TryGetValue(key, out var fire)) sprites.Draw(fire, new Rectangle(p.X, p.Y + TileSize - height, TileSize, height), Color.White * fade);
                else Fill(new Rectangle(p.X + 4, p.Y + TileSize - height, TileSize - 8, height), Color.OrangeRed * (.45f * fade));
            }
        }
    }

    /// <summary>
    /// Shrinks every Ignareth creature, item, armour and prop cut to the sprite it frames: the
    /// largest patch of opaque pixels in the cell plus any patch that does not touch the cell's
    /// border, so parts of neighbouring sprites that reach into an uneven cell are left out.
    /// </summary>
    private void PrepareIgnarethAtlasIsolation()
    {
        var cuts = IgnarethIllustrations.CreatureKeys.Select(IgnarethIllustrations.Creature)
            .Concat(IgnarethIllustrations.ItemKeys.Concat(IgnarethIllustrations.ArmorKeys).Select(IgnarethIllustrations.Item))
            .Concat(new[] { 1000, 1002, 1003, 1004, 1005, 1006, 1007, 1010, 1011, 1012, 1013, 1014 }.Select(IgnarethIllustrations.Prop));
        foreach (var cut in cuts)
        {
            if (cut is null || ignarethIsolatedCuts.ContainsKey(cut) || !campaignArt.TryGetValue(cut.Atlas, out var texture)
                || !artworkAlpha.TryGetValue(texture, out var alpha)) continue;
            var cell = new Rectangle(cut.X * texture.Width / cut.AtlasWidth, cut.Y * texture.Height / cut.AtlasHeight,
                cut.Width * texture.Width / cut.AtlasWidth, cut.Height * texture.Height / cut.AtlasHeight);
            var seen = new bool[cell.Width * cell.Height];
            Rectangle? largest = null, kept = null;
            int largestSize = 0;
            for (var y = 0; y < cell.Height; y++)
                for (var x = 0; x < cell.Width; x++)
                {
                    if (seen[y * cell.Width + x] || alpha[(cell.Y + y) * texture.Width + cell.X + x] <= 36) continue;
                    // Four-way flood fill over pixels with alpha above 36, the threshold Illustration trims by.
                    int left = x, top = y, right = x, bottom = y, size = 0;
                    var pending = new Stack<Point>();
                    pending.Push(new Point(x, y));
                    seen[y * cell.Width + x] = true;
                    while (pending.TryPop(out var at))
                    {
                        size++;
                        left = Math.Min(left, at.X); right = Math.Max(right, at.X); top = Math.Min(top, at.Y); bottom = Math.Max(bottom, at.Y);
                        for (var side = 0; side < 4; side++)
                        {
                            var next = side switch { 0 => new Point(at.X + 1, at.Y), 1 => new Point(at.X - 1, at.Y), 2 => new Point(at.X, at.Y + 1), _ => new Point(at.X, at.Y - 1) };
                            if (next.X < 0 || next.Y < 0 || next.X >= cell.Width || next.Y >= cell.Height || seen[next.Y * cell.Width + next.X]
                                || alpha[(cell.Y + next.Y) * texture.Width + cell.X + next.X] <= 36) continue;
                            seen[next.Y * cell.Width + next.X] = true;
                            pending.Push(next);
                        }
                    }
                    var patch = new Rectangle(left, top, right - left + 1, bottom - top + 1);
                    if (size > largestSize) { largestSize = size; largest = patch; }
                    if (left > 0 && top > 0 && right < cell.Width - 1 && bottom < cell.Height - 1) kept = kept is { } k ? Rectangle.Union(k, patch) : patch;
                }
            if (largest is not { } main) continue;
            var bounds = kept is { } inner ? Rectangle.Union(main, inner) : main;
            // Back from texture pixels to the atlas units the cut is written in.
            ignarethIsolatedCuts[cut] = cut with
            {
                X = (cell.X + bounds.X) * cut.AtlasWidth / texture.Width,
                Y = (cell.Y + bounds.Y) * cut.AtlasHeight / texture.Height,
                Width = Math.Max(1, bounds.Width * cut.AtlasWidth / texture.Width),
                Height = Math.Max(1, bounds.Height * cut.AtlasHeight / texture.Height),
            };
        }
    }

    private IllustrationCut IgnarethCleanCut(IllustrationCut cut) => ignarethIsolatedCuts.GetValueOrDefault(cut, cut);

    /// <summary>
    /// Bakes the fire-jet art into four tile-sized strips. Each mask in FireWhole, FireNear,
    /// FireFar and FireBoth is a list of column pairs [from, to) that keep the art: the whole
    /// width, the left edge combed in 2-pixel stripes, the right edge combed, or both edges combed.
    /// </summary>
    private void BakeIgnarethFire()
    {
        if (!campaignArt.TryGetValue("ignareth-fire-jet", out var jet)) return;
        foreach (var (name, columns) in new[] { ("whole", FireWhole), ("near", FireNear), ("far", FireFar), ("both", FireBoth) })
        {
            var baked = new RenderTarget2D(GraphicsDevice, TileSize, TileSize);
            GraphicsDevice.SetRenderTarget(baked);
            GraphicsDevice.Clear(Color.Transparent);
            sprites.Begin(samplerState: SamplerState.LinearClamp);
            for (var i = 0; i + 1 < columns.Length; i += 2)
            {
                int from = columns[i], to = columns[i + 1];
                sprites.Draw(jet, new Rectangle(from, 0, to - from, TileSize),
                    new Rectangle(from * jet.Width / TileSize, 0, Math.Max(1, (to - from) * jet.Width / TileSize), jet.Height), Color.White);
            }
            sprites.End();
            campaignArt["ignareth-fire-" + name] = baked;
        }
        GraphicsDevice.SetRenderTarget(null);
    }
}
