/*
 * Draws the campaign world's props and ground tiles from atlas textures in `campaignArt` through
 * the shared `sprites` batch. `DrawTownWorld` picks which props to draw and in what order, then
 * dispatches each one by its `Art` code. `DrawModernGround` runs a chain of terrain rules where
 * the first match draws and returns. Both rely on the terrain helpers `FrontierTerrain`,
 * `LivingTerrain` and `TintSnowTrail`, and on `Illustration`, which trims each cut to its opaque
 * pixels once and caches the result in `illustrationBounds`.
 */
namespace ProjectLegacy.Game;

using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

using System;
using System.Linq;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Microsoft.Xna.Framework.Input;



public sealed partial class WatchpostGame
{

    /// <summary>
    /// Draws only props with at least one tile in `Visible`. Art 808, 809 and 911 draw first, then
    /// 500, then the rest, and within each group props whose bottom row (Y plus Height) is lower on
    /// screen draw later and so overlap the ones above. The six themed handlers are tried first,
    /// and any one returning true skips the generic `Art` chain. Every `else` in that chain belongs
    /// to the inner `if (d.Art == 1310)`.
    /// </summary>
    private void DrawTownWorld()
    {
                var m = campaign;
                // The filter uses the same row-bottom sort key as below, so a 2x3 prop at Y=10
                // sorts as 13 among its group.
                foreach (var d in m.Map.Props
                    .Where(p => Enumerable.Range(0, p.Width).Any(x =>
                        Enumerable.Range(0, p.Height).Any(y => m.Visible.Contains(new(p.Position.X + x, p.Position.Y + y)))))
                    .OrderBy(p => p.Art is 808 or 809 or 911 ? -1 : p.Art is 500 ? 0 : 1)
                    .ThenBy(p => p.Position.Y + p.Height))
                {   if (CampaignPoint(d.Position) is var p && !DrawGlacierProp(d, p) && !DrawMeditationProp(d, p) && !DrawRoostProp(d, p) && !DrawNocturneProp(d, p) && !DrawIgnarethProp(d, p) && !DrawNinthWorldProp(d, p)) if (d.Art == 1310) StandaloneArt("sluice-platform-v1", new(p.X, p.Y - 92, 240, 172)); else if (m.StorySiteAt(d.Position) is { } site && d.Name == site.Name) Illustration(ContentIllustrations.StoryLandmark(site.Id), new(p.X + 6, p.Y - 4, 68, 78), null, true);
                    else if (d.Art is 808 or 809) { var fr = new Rectangle(p.X + 4, p.Y + 4, d.Width * TileSize - 8, d.Height * TileSize - 8); Fill(fr, d.Art == 808 ? new(91, 20, 32) : new Color(112, 105, 95) * .45f); RoyalBorder(fr, new(194, 154, 70), 3); if (d.Art == 808) RoyalBorder(new(fr.X + 12, fr.Y + 8, fr.Width - 24, fr.Height - 16), new(153, 112, 55), 2); else for (var a = 0; a < 3; a++) Fill(new(fr.X, fr.Bottom - 7 - a * 8, fr.Width, 2), new(66, 62, 58)); }
                    else if (d.Art is >= 804 and <= 807) Illustration(RoyalArt(d.Art - 800), new(p.X + 4, p.Y - 40, d.Width * TileSize - 8, 114), null, true);
                    else if (d.Art == 602) { }
                    else if (d.Art == 603) { if (CanSeeVaultFace(d.Position)) StandaloneArt("ignareth-bank-vault", new(p.X, p.Y, d.Width * TileSize, TileSize)); }
                    else if (d.Art is >= 704 and <= 709) { var s = d.Art - 704; Illustration(new("landmarks-v13", s % 3 * 512, s / 3 * 512, 512, 512, 1536, 1024), new Rectangle(p.X - 10, p.Y - 30, d.Width * TileSize + 20, d.Height * TileSize + 30), null, true); }
                    else if (d.Art is >= 700 and <= 703) Illustration(MireProp(d.Art - 700), new Rectangle(p.X - 8, p.Y - (d.Art == 701 ? 90 : 25), d.Width * TileSize + 16, d.Height * TileSize + (d.Art == 701 ? 90 : 25)), null, true);
                    else if (d.Art == 500) { if (campaignArt.TryGetValue("interior-details-v10", out var f)) for (var a = 0; a < d.Width; a++) for (var b = 0; b < d.Height; b++) if (m.Visible.Contains(new(d.Position.X + a, d.Position.Y + b))) sprites.Draw(f, new Rectangle(p.X + a * TileSize, p.Y + b * TileSize, TileSize, TileSize), new Rectangle(a * 810 / d.Width, TileSize + b * 365 / d.Height, 810 / d.Width, 365 / d.Height), Color.White); }
                    else if (d.Art == 502) AtlasArt("interior-details-v10", 2, 2, 2, new(p.X + 22, p.Y + 5, 36, 65));
                    else
                {
                    // Adds a glow under Art 0, 2 and 9, purple for 2 and gold for the others.
                    if (d.Art is 0 or 2 or 9) Halo(new(p.X + 40, p.Y + 25), 100, (d.Art == 2 ? Color.MediumPurple : Color.Goldenrod) * 0.24f);
                        // The atlas is chosen by hundreds: 0-99 town, 100s world, 200s winter,
                        // 300s landmarks, 400s furnishings, 500 and up interior, and the cell is
                        // `Art % 100`. For example, 305 draws landmarks-v9 cell 5. Art 400 and up
                        // is stretched 35 px above the tile instead of 20.
                        var large = d.Art >= 400; AtlasArt(d.Art >= 500 ? "interior-details-v10" : large ? "furnishings-v10" : d.Art >= 300 ? "landmarks-v9" : d.Art >= 200 ? "winter-props-v8" : d.Art >= 100 ? "world-props-v8" : "town-props-v7", d.Art % 100, 4, d.Art >= 100 ? 2 : 3,
                            new(p.X, p.Y - (large ? 35 : 20), d.Width * TileSize, d.Height * TileSize + (large ? 35 : 20)));
                        // Art 100 and 300 get animated water over the drawn art.
                        if (d.Art is 100 or 300) DrawFountainWater(new(p.X, p.Y - 20, d.Width * TileSize, d.Height * TileSize + 20));
                    }
                }
    }
    /// <summary>
    /// Normalises `ground` first, then tries the renderers in priority order, where the first one
    /// that draws returns. Reordering these checks changes which look wins, for example a mire
    /// trail versus a frost trail.
    /// </summary>
    private void DrawModernGround(Region map, Tile tile, Rectangle r, Ground ground)
    {
            if (ground is Ground.Hedge or Ground.ModernHedge) ground = Ground.Yard;
            // A roof plot shows the surface of the first prop covering the tile, or yard when none
            // does.
            if (ground == Ground.RoofPlot) ground = map.Props.FirstOrDefault(p => p.Contains(tile))?.Surface ?? Ground.Yard;
            // A tile that is a mountain cave's destination on this depth is redrawn as packed snow
            // or trail.
            foreach (var (depth, _, to, snow) in Region.MountainCaves)
                if (map.Depth == depth && to == tile) ground = snow ? Ground.PackedSnow : Ground.Trail;
            // Walls in the northeast corner of depth 20 (X at least 150, Y at most 22) use
            // seamless ignareth ground art.
            if (map.Depth == 20 && tile.X >= 150 && tile.Y <= 22 && ground == Ground.Wall && campaignArt.TryGetValue("ignareth-ground", out var royalImage))
            { SeamlessTerrain(royalImage, IgnarethTerrainSource(royalImage, 3), tile, r, Color.White, -1, -1); return; }
            if (DrawIgnarethGround(map, tile, r, ground)) return;
            if (DrawWorldThemeGround(map, tile, r, ground)) return;
            // Maps packed snow, path and beach to frontier cells 1, 5 and 4.
            if (PolishedGround(map, tile, r, ground)) return; if (ground is Ground.PackedSnow or Ground.Path or Ground.Beach) { FrontierTerrain(ground == Ground.PackedSnow ? 1 : ground == Ground.Beach ? 5 : 4, tile, r); return; }
            if (ground == Ground.PlowedField && !map.FrostLand && !map.MireLand) { LivingTerrain(0, tile, r); return; }
            // Mire ground applies only outside walls, fences and interiors. Trail and dirt use
            // cell 3, farmland on depth 16 uses cell 2, and other soft or stone ground uses cell 0
            // on depth 17 and cell 1 elsewhere.
            if (map.MireLand && ground is not (Ground.Wall or Ground.Fence or Ground.ModernFence) && !map.Interiors.Any(b => b.Contains(tile))) { if (ground is Ground.Trail or Ground.Dirt) { LivingTerrain(3, tile, r); return; } if (map.Depth == 16 && ground is Ground.Yard or Ground.FarmPatch or Ground.Stubble) { LivingTerrain(2, tile, r); return; } if (ground is Ground.Stone or Ground.Yard or Ground.FarmPatch or Ground.Stubble or Ground.PlowedField or Ground.TempleStone) { LivingTerrain(map.Depth == 17 ? 0 : 1, tile, r); return; } }
            // Frost ground covers everything outside town but only stone, trail and field inside
            // town. Index 0 draws the snow texture and gets a pale wash, while walls (2), depth
            // 9/10 (3) and grass (1) get a dark navy wash.
            if (map.FrostLand && (!map.InTown(tile) || ground is Ground.Stone or Ground.Trail or Ground.PlowedField))
            { int index = ground == Ground.Wall ? 2 : map.Depth is 9 or 10 ? 3 : ground == Ground.Grass ? 1 : 0; FrontierTerrain(index, tile, r); if (ground is Ground.Trail or Ground.PlowedField) TintSnowTrail(map, tile, r); Fill(r, (index == 0 ? new Color(172, 196, 208) : new Color(13, 25, 40)) * (index == 0 ? 0.15f : 0.22f)); return; }
            if (map.Depth is 5 or 6 or 14 && ground is Ground.Yard or Ground.FarmPatch or Ground.Stubble) { AtlasArt("terrain-v9", 6, 4, 2, r); return; }
            if (map.Depth == 2 && ground is Ground.Yard or Ground.FarmPatch or Ground.Stubble) { AtlasArt("terrain-v9", 7, 4, 2, r); return; }
            // A building's own `Floor` overrides the ground type, so any tile inside an interior
            // uses the building's floor cell as its base.
            var building = map.Interiors.FirstOrDefault(b => b.Contains(tile));
            int floor = building?.Floor ?? ground switch { Ground.Floor => 1, Ground.Grass => 2, Ground.Dirt => 3, Ground.Trail or Ground.PlowedField => 4, Ground.Yard or Ground.FarmPatch or Ground.Stubble => 5, _ => 0 };
            var index2 = floor; AtlasArt("terrain-v7", index2, 4, 2, r);
            // The red tint pulses between alpha 0.07 and 0.19, and adding `tile.X` to the phase
            // makes it ripple along the bridge.
            if (ground == Ground.Bridge) { AtlasArt("terrain", 7, 4, 2, r); Fill(r, new Color(70, 14, 7) * (0.13f + 0.06f * MathF.Sin((float)uiTime * 2 + tile.X))); }
            if (ground is Ground.Wall or Ground.Fence or Ground.ModernFence)
            {
                // Walls and fences draw over the base floor, then get darkened.
                if (ground == Ground.ModernFence) AtlasArt("terrain-v7", 6, 4, 2, r); else AtlasArt("terrain", 5, 4, 2, r); Fill(r, new Color(20, 30, 38) * .24f);
                // A 4 px highlight marks the top edge where the tile above is open, and an 18 px
                // shadow with a ledge line marks the bottom where the tile below is open.
                if (map.Open(new(tile.X, tile.Y - 1))) Fill(new(r.X, r.Y, TileSize, 4), new Color(150, 154, 145) * 0.8f);
                if (map.Open(new(tile.X, tile.Y + 1))) { Fill(new(r.X, r.Bottom - 18, TileSize, 18), new Color(20, 25, 31) * .65f); Fill(new(r.X, r.Bottom - 20, TileSize, 2), new(111, 113, 107)); }
            }
            // Every tile that reaches this point gets a faint 1 px grid line on its top and left
            // edges.
            Fill(new(r.X, r.Y, TileSize, 1), Color.Black * .14f); Fill(new(r.X, r.Y, 1, TileSize), Color.Black * .14f);
    }
    /// <summary>
    /// Splits the tile into 8x8 cells and fades the blue tint toward any side whose neighbour is
    /// not a trail or field. The fade spans 3 cells and is smoothed with `h*h*(3-2h)`. At fx=0 with
    /// no trail to the west, h=0.167, which smooths to 0.074. At fx=2, h=0.833, which smooths to
    /// 0.926, and from fx=3 on the tint is full.
    /// </summary>
    private void TintSnowTrail(Region map, Tile tile, Rectangle r)
    {
        static bool Trail(Region m, int x, int y) { var g = m.At(new(x, y)); return g is Ground.Trail or Ground.PlowedField; }
        var west = Trail(map, tile.X - 1, tile.Y); var east = Trail(map, tile.X + 1, tile.Y); var north = Trail(map, tile.X, tile.Y - 1); var south = Trail(map, tile.X, tile.Y + 1);
        for (var fy = 0; fy < 8; fy++) for (var fx = 0; fx < 8; fx++)
                {
                    var h = 1f; if (!west) h = Math.Min(h, (fx + .5f) / 3); if (!east) h = Math.Min(h, (7.5f - fx) / 3); if (!north) h = Math.Min(h, (fy + .5f) / 3); if (!south) h = Math.Min(h, (7.5f - fy) / 3);
                    h = h * h * (3 - 2 * h); Fill(new(r.X + fx * r.Width / 8, r.Y + fy * r.Height / 8, r.Width / 8, r.Height / 8), new Color(115, 159, 180) * (.18f * h));
                }
    }
    /// <summary>
    /// Index 0 prefers the dedicated snow texture. Otherwise, a missing terrain-v9 means nothing is
    /// drawn.
    /// </summary>
    private void FrontierTerrain(int index, Tile tile, Rectangle r)
    {
        if (index == 0 && campaignArt.TryGetValue("frost-snow-v9", out var snow))
        {
            // Every other 8-tile block is mirrored so that edges match across block borders. For
            // example, tile.X=9 falls in block 1, so it uses column 6 and is flipped horizontally.
            var columnMirrored = tile.X / 8 % 2 != 0; var rowMirrored = tile.Y / 8 % 2 != 0;
            var column = columnMirrored ? 7 - tile.X % 8 : tile.X % 8; var row = rowMirrored ? 7 - tile.Y % 8 : tile.Y % 8;
            var left = column * snow.Width / 8; var top = row * snow.Height / 8;
            // Width and height come from the next edge minus this edge, so rounding leaves no gaps
            // between columns.
            var source = new Rectangle(left, top, (column + 1) * snow.Width / 8 - left, (row + 1) * snow.Height / 8 - top);
            sprites.Draw(snow, r, source, Color.White, 0f, Vector2.Zero, (columnMirrored ? SpriteEffects.FlipHorizontally : SpriteEffects.None) | (rowMirrored ? SpriteEffects.FlipVertically : SpriteEffects.None), 0f);
            return;
        }
        if (!campaignArt.TryGetValue("terrain-v9", out var art)) return;
        var tileW = art.Width / 4; var tileH = art.Height / 2; var scale = 4;
        // terrain-v9 is a 4x2 grid, and each cell is cut into 4x4 parts so that a 4x4 block of
        // tiles spans one cell without mirroring.
        var s = new Rectangle(index % 4 * tileW + tile.X % scale * tileW / scale, index / 4 * tileH + tile.Y % scale * tileH / scale, tileW / scale, tileH / scale);
        sprites.Draw(art, r, s, Color.White);
        if (index == 0) Fill(r, new Color(218, 232, 239) * .42f);
        if (index == 1) Fill(r, new Color(126, 177, 197) * .22f);
    }
/// <summary>
/// Scales the cut from its nominal atlas size to the loaded texture, then shrinks it to the box
/// around pixels with alpha above 36, and caches the result per cut. For example, x=770 in a
/// 1536-wide atlas becomes 385 in a 768 px texture. If no pixel passes, the scaled rectangle is
/// kept.
/// </summary>
private Rectangle IllustrationSource(IllustrationCut cut, Texture2D texture)
    {
        if (illustrationBounds.TryGetValue(cut, out var bounds)) return bounds;
        bounds = new(cut.X * texture.Width / cut.AtlasWidth, cut.Y * texture.Height / cut.AtlasHeight, cut.Width * texture.Width / cut.AtlasWidth, cut.Height * texture.Height / cut.AtlasHeight);
        var alpha = ArtworkAlpha(texture);
        // The bounds start inverted so that `right >= left` holds only once some pixel has been
        // found.
        var left = bounds.Right;
        var top = bounds.Bottom;
        var right = bounds.Left - 1;
        var bottom = bounds.Top - 1;
        for (var y = bounds.Top; y < bounds.Bottom; y++)
            for (var x = bounds.Left; x < bounds.Right; x++)
                if (alpha[y * texture.Width + x] > 36)
                {
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
        if (right >= left) bounds = new(left, top, right - left + 1, bottom - top + 1);
        illustrationBounds[cut] = bounds;
        return bounds;
    }

    /// <summary>
    /// Returns false when the cleaned cut is null or its atlas is not loaded. Otherwise the art is
    /// scaled uniformly to fit `box`, centred horizontally, and either bottom-aligned or centred
    /// vertically. For example, a 100x200 source in a 68x78 box gets scale 0.39 and draws at 39x78.
    /// </summary>
    private bool Illustration(IllustrationCut? cut, Rectangle box, Color? tint = null, bool bottom = false)
    {
        if (cut is not null) cut = IgnarethCleanCut(cut);
        if (cut is null || !campaignArt.TryGetValue(cut.Atlas, out var texture)) return false;
        var source = IllustrationSource(cut, texture);
        var scale = Math.Min((float)box.Width / source.Width, (float)box.Height / source.Height);
        var width = (int)(source.Width * scale); var height = (int)(source.Height * scale);
        ReadableTexture(texture, new(box.X + (box.Width - width) / 2, bottom ? box.Bottom - height : box.Y + (box.Height - height) / 2, width, height), source, tint ?? Color.White);
        return true;
    }
    /// <summary>
    /// Any index other than 0-2, including a negative one, gets the last cut.
    /// </summary>
    private static IllustrationCut Woodland(int index) => index switch
    {
        0 => new("woodland-v11", 0, 0, 770, 510, 1536, 1024),
        1 => new("woodland-v11", 770, 0, 766, 510, 1536, 1024),
        2 => new("woodland-v11", 0, 510, 905, 514, 1536, 1024),
        _ => new("woodland-v11", 910, 525, 585, 460, 1536, 1024)
    };
    /// <summary>
    /// Any index other than 0-2 gets the last mire cut.
    /// </summary>
    private static IllustrationCut MireProp(int index) => index switch
    {
        0 => new("mire-props-v11", 0, 0, 620, 620, 1254, 1254),
        1 => new("mire-props-v11", 620, 0, 634, 680, 1254, 1254),
        2 => new("mire-props-v11", 0, 620, 620, 634, 1254, 1254),
        _ => new("mire-props-v11", 620, 680, 634, 574, 1254, 1254)
    };
    private void DrawWalkableWoodland(Tile tile, Rectangle r)
    {
        // `mix` is a fixed hash of the tile, so each tile picks the same decoration every frame.
        var mix = Math.Abs(tile.X * 317 + tile.Y * 199);
        // On depth 0, two rectangular areas get sparse decoration: a mire prop where mix%7 is 0, a
        // small woodland where mix%4 is 0, and otherwise nothing.
        if (campaign.Depth == 0 && ((tile.X is >= 55 and <= 108 && tile.Y <= 34) || (tile.X is >= 119 and <= 140 && tile.Y is >= 25 and <= 45)))
        {
            if (mix % 7 == 0) Illustration(MireProp(0), new(r.X + 14, r.Y + 30, 50, 48), bottom: true);
            else if (mix % 4 == 0) Illustration(Woodland(1), new(r.X + 8, r.Y + 48, 55, 30), bottom: true);
            return;
        }
        // Elsewhere every third hash draws a large tree reaching 86 px above the tile. The rest
        // draw a tinted small woodland shifted by parity. For example, tile (1,0) gives mix=317,
        // so it draws the small woodland at x+27.
        if (mix % 3 == 0) Illustration(Woodland(0), new(r.X - 23, r.Y - 86, 133, 157), bottom: true);
        else Illustration(Woodland(1), new(r.X + (mix % 2 == 0 ? -10 : 27), r.Y + 37, 68, 42), new(204, 216, 184), true);
    }
    /// <summary>
    /// terrain-v12 is split into 2x2 quadrants chosen by index, and each quadrant into 4x4 parts.
    /// Every other 4-tile block is mirrored, and a missing texture draws nothing.
    /// </summary>
    private void LivingTerrain(int index, Tile tile, Rectangle r)
    {
        if (!campaignArt.TryGetValue("terrain-v12", out var terrain)) return;
        var mirroredX = tile.X / 4 % 2 != 0; var mirroredY = tile.Y / 4 % 2 != 0;
        var source = new Rectangle(index % 2 * (terrain.Width / 2) + (mirroredX ? 3 - tile.X % 4 : tile.X % 4) * (terrain.Width / 2) / 4, index / 2 * (terrain.Height / 2) + (mirroredY ? 3 - tile.Y % 4 : tile.Y % 4) * (terrain.Height / 2) / 4, terrain.Width / 2 / 4, terrain.Height / 2 / 4);
        sprites.Draw(terrain, r, source, Color.White, 0, Vector2.Zero, (mirroredX ? SpriteEffects.FlipHorizontally : SpriteEffects.None) | (mirroredY ? SpriteEffects.FlipVertically : SpriteEffects.None), 0);
    }
}
