/*
 * Draws terrain tiles either from prebuilt cached textures or, when profileLiveTerrain is set, by
 * blending atlas fetches live on each call, and also draws the settings gear button. Both terrain
 * paths take the tile position modulo 3, so a 3x3 pattern repeats across the map. The cached path
 * reads terrainCache by texture and atlas, and DisposeTerrainCache empties it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using Tile = ProjectLegacy.Simulation.Tile;
namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame
{
    private void SeamlessTerrain(Texture2D texture, Rectangle atlas, Tile tile, Rectangle target,
        Color tint, int cellX = -1, int cellY = -1)
    {
        if (profileLiveTerrain)
        {
            RenderTerrainBlend(texture, atlas, tile, target, tint, cellX, cellY);
            return;
        }
        // A pair with no cached texture draws nothing, so the cache must be filled before drawing
        // and again after DisposeTerrainCache.
        if (!terrainCache.TryGetValue((texture, atlas), out var cache)) return;
        // Keeps the remainder in 0..2 for negative coordinates: a tile X of -1 gives ((-1 % 3) +
        // 3) % 3 = 2.
        int cellMod(int value) => ((value % 3) + 3) % 3;
        var cell = new Rectangle(cellMod(tile.X) * TileSize, cellMod(tile.Y) * TileSize, TileSize, TileSize);
        // A cell index picks a 5 by 5 pixel piece inside the tile's cell; cellY is read only when
        // cellX is set.
        if (cellX >= 0) cell = new Rectangle(cell.X + cellX * 5, cell.Y + cellY * 5, 5, 5);
        sprites.Draw(cache, target, cell, tint);
    }

    private void DisposeTerrainCache()
    {
        foreach (var cache in shoreCache.Values) cache.Dispose();
        shoreCache.Clear();
        foreach (var cache in terrainCache.Values) cache.Dispose();
        terrainCache.Clear();
    }

    // The 3x3 material atlases carry a one-third interior. Blending four clipped
    // interior fetches smooths the edges while leaving large regions periodic.
    private void RenderTerrainBlend(Texture2D texture, Rectangle atlas, Tile tile, Rectangle target,
        Color tint, int cellX = -1, int cellY = -1)
    {
        // With no cell, the target is split into an 8 by 8 grid of pieces. With a cell, the whole
        // target gets one piece sampled at cellX, cellY on a 16-step grid.
        int detail = cellX < 0 ? 8 : 1, outputs = cellX < 0 ? 8 : 16;
        int group = (tile.X % 3 + 3) % 3, supershape = (tile.Y % 3 + 3) % 3;
        for (int py = 0; py < detail; py++) for (int px = 0; px < detail; px++)
        {
            int pixelX = cellX < 0 ? px : cellX, pixelY = cellY < 0 ? py : cellY;
            // Example: group 2 and pixel 7 of 8 give (2 + 7.5/8) / 3 ≈ 0.979.
            float material = (group + (pixelX + 0.5f) / outputs) / 3;
            float feature = (supershape + (pixelY + 0.5f) / outputs) / 3;
            // Blending begins only past 0.75. A value of 0.979 gives u ≈ 0.92 before the
            // smoothstep.
            float u = Math.Clamp((material - 0.75f) * 4, 0, 1);
            float v = Math.Clamp((feature - 0.75f) * 4, 0, 1);
            u = u * u * (3 - 2 * u); v = v * v * (3 - 2 * v);
            var output = new Rectangle(target.X + px * target.Width / detail, target.Y + py * target.Height / detail,
                (px + 1) * target.Width / detail - px * target.Width / detail,
                (py + 1) * target.Height / detail - py * target.Height / detail);
            float alphaLeft = 0, alpha = tint.A / 255f;
            for (int yy = 0; yy < 2; yy++) for (int xx = 0; xx < 2; xx++)
            {
                float weight = (xx == 0 ? 1 - u : u) * (yy == 0 ? 1 - v : v);
                if (weight < .0001f) continue;
                alphaLeft += weight;
                // Each draw goes over the earlier ones. Dividing by the running weight total makes
                // the sum a weighted average, so at full alpha the opacity is weight / alphaLeft.
                float opacity = alpha * weight / Math.Max(.0001f, 1 - alpha * (1 - alphaLeft));
                // Half of one piece's footprint in atlas units, so each fetch covers about the
                // texels under its output piece.
                float safe = .75f / (outputs * 3) * .5f;
                // The second column fetches 0.75 earlier and wraps to the start of the atlas:
                // 0.984 becomes 0.234.
                float nx = .25f + .75f * material - (xx == 1 ? .75f : 0);
                float ny = .25f + .75f * feature - (yy == 1 ? .75f : 0);
                int sourceX = atlas.X + (int)((nx - safe) * atlas.Width);
                int sourceY = atlas.Y + (int)((ny - safe) * atlas.Height);
                // The tint is divided by its alpha to get the straight colour, then opacity scales
                // it back down.
                var color = alpha <= 0 ? Color.Transparent : new Color(tint.R / (255 * alpha), tint.G / (255 * alpha), tint.B / (255 * alpha),1)*opacity;
                sprites.Draw(texture, output, new Rectangle(sourceX, sourceY,
                    Math.Max(1, Math.Min(atlas.Right, atlas.X + (int)((nx + safe) * atlas.Width)) - sourceX),
                    Math.Max(1, Math.Min(atlas.Bottom, atlas.Y + (int)((ny + safe) * atlas.Height)) - sourceY)), color);
            }
        }
    }

    private void DrawSettingsControl()
    {
        Button(SettingsButton, "", false, 1f);
        var center = new Vector2(SettingsButton.Center.X, SettingsButton.Center.Y);
        var colour = SettingsButton.Contains(pointerPosition) ? gold : ink;
        Ring(center, 7, colour, 1, 2); Ring(center, 3, colour, 1);
        // Eight spokes 45 degrees apart, each from radius 7 to 10, make the gear's teeth.
        for (int spoke = 0; spoke < 8; spoke++)
        {
            var direction = spoke * MathF.PI * 2 / 8;
            var unit = new Vector2(MathF.Cos(direction), MathF.Sin(direction));
            DrawLine(center + unit * 7, center + unit * 10, colour, 3);
        }
    }
}
