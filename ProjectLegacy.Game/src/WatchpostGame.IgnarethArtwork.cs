/*
 * Renders the Ignareth material set inside the game class. PrepareIgnarethGarments runs once over
 * six armor textures: it recolors each into an ember palette and stores the result in
 * ignarethGarments, campaignArt and artworkAlpha. BakeIgnarethTerrain prerenders eight 240x240
 * ground blends into terrainCache and then restores the default render target. The Draw methods
 * return false when they have no art for the request and true once they have handled it. Animated
 * glows and particles are driven by uiTime, and the ground and ember passes run only at depths 26
 * through 30.
 */
using ProjectLegacy.Simulation;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ProjectLegacy.Simulation.Campaign;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Strips an 11-character "-reinforced" suffix before matching against the first six armor
    /// keys, so "x-reinforced" is treated like "x".
    /// </summary>
    private static bool IsIgnarethGarment(string? itemId)
        => itemId != null && IgnarethIllustrations.ArmorKeys.Take(6)
            .Contains(itemId.EndsWith("-reinforced", StringComparison.Ordinal) ? itemId[..^11] : itemId);

    private void PrepareIgnarethGarments()
    {
        foreach (var style in new[] { "sunwarden", "dawnwoven", "starweave", "duskcaller", "thornstalker", "stormfist" })
        {
            var key = "rig-" + style + "-v11";
            if (!campaignArt.TryGetValue(key, out var art)) continue;
            // An opened variant of the rig, when present, is recolored instead of the base
            // texture.
            if (openedGarments.TryGetValue(key, out var opened)) art = opened;
            var pixels = new Color[art.Width * art.Height];
            art.GetData(pixels);
            for (var i = 0; i < pixels.Length; i++)
            {
                var color = pixels[i];
                // Fully transparent pixels keep their value, which also avoids dividing by a zero
                // alpha below.
                if (color.A == 0) continue;
                var a = color.A / 255f;
                // Un-premultiplies the color so the palette is chosen from the true color; for
                // example, A=128 and R=64 give a≈0.502 and r≈127.5.
                var r = color.R / a;
                var g = color.G / a;
                var b = color.B / a;
                // The weights sum to 1.0, so a white pixel maps to luminance 1; the clamp holds
                // the result in 0..1.
                var luminance = Math.Clamp((0.30f * r + 0.52f * g + 0.18f * b) / 255f, 0f, 1f);
                // Red-dominant pixels take the flame ramp; for example, r=200, g=150, b=100 passes
                // because 200>116 and 200>156.
                var ignited = r > b * 1.16f && r > g * 1.04f;
                Vector3 tone;
                if (ignited)
                    tone = Vector3.Lerp(new Vector3(57, 16, 12), new Vector3(255, 151, 54), MathF.Pow(luminance, 0.8f));
                else
                {
                    // Two-segment ramp from near-black to crimson and then to orange, with the
                    // break at t=.62; t=.31 lands halfway along the first segment.
                    var t = MathF.Pow(luminance, 0.68f);
                    tone = t < .62f ? Vector3.Lerp(new Vector3(12, 7, 12), new Vector3(178, 19, 32), t / .62f) : Vector3.Lerp(new Vector3(178, 19, 32), new Vector3(241, 82, 58), (t - .62f) / .38f);
                }
                // Re-premultiplies by the original alpha and keeps the alpha byte unchanged.
                pixels[i] = new Color((byte)(tone.X * a), (byte)(tone.Y * a), (byte)(tone.Z * a), color.A);
            }
            var hueless = new Texture2D(GraphicsDevice, art.Width, art.Height);
            hueless.SetData(pixels);
            ignarethGarments[key] = hueless;
            campaignArt["ignareth-material-" + style] = hueless;
            // Keeps a per-pixel alpha copy for the new texture alongside the other two
            // registrations.
            artworkAlpha[hueless] = pixels.Select(p => p.A).ToArray();
        }
    }
    private Color IgnarethGarmentShimmer()
    {
        // pulse swings between 0 and 1, so green ranges over 238..255 and blue over 228..255,
        // giving a faint warm flicker.
        var pulse = 0.5f + 0.5f * MathF.Sin((float)uiTime * 1.7f);
        return new Color(255, (int)(238 + 17 * pulse), (int)(228 + 27 * pulse));
    }

    private bool DrawIgnarethArtwork(string key, Rectangle box)
    {
        var artwork = IgnarethIllustrations.Item(key);
        if (artwork == null) return false;
        // The halo is drawn before the illustration so it sits behind it.
        if (key == "ever-molten-core")
            Halo(new Vector2(box.Center.X, box.Center.Y), Math.Min(box.Width, box.Height) * .52f,
                new Color(255, 60, 8) * (.14f + .06f * MathF.Sin((float)uiTime * 2.5f)));
        Illustration(artwork, box);
        if (key == "ever-molten-core")
            for (var i = 0; i < 3; i++)
            {
                // Three sparks are staggered by a third of a cycle; each rises 40% of the box
                // height and fades as phase approaches 1.
                var phase = ((float)uiTime * .28f + i * .33f) % 1;
                Fill(new(box.X + (int)(box.Width * (.3f + i * .2f)), box.Center.Y - (int)(phase * box.Height * .4f), 2, 2),
                    Color.Orange * (1 - phase));
            }
        return true;
    }
    private bool DrawIgnarethCreature(Creature m, Point p)
    {
        var artwork = IgnarethIllustrations.Creature(m.Kind);
        if (artwork == null) return false;
        // tile is the creature footprint in pixels, at 80 per size unit.
        var tile = m.Size * 80;
        var grand = m.Kind is "vharaxis" or "ignareth-drakeling" or "ignareth-elder";
        var width = m.Kind == "vharaxis" ? 300 : m.Kind == "kharzun" ? 250 : grand ? 106 : 88;
        var height = m.Kind == "vharaxis" ? 300 : m.Kind == "kharzun" ? 280 : grand ? 102 : 99;
        // Centers the art horizontally and sits its bottom 5px above the footprint bottom; with
        // tile 80 and width 88 the box starts 4px left of p.X.
        var box = new Rectangle(p.X + (tile - width) / 2, p.Y + tile - height - 5, width, height);
        // Adding m.Id offsets each creature's pulse so that neighbors do not glow in unison.
        var glow = .1f + .035f * MathF.Sin((float)uiTime * 2 + m.Id);
        // Wraiths and stalkers are drawn without the orange halo.
        if (m.Kind is not ("ignareth-wraith" or "ignareth-stalker"))
            Halo(new(p.X + tile / 2, p.Y + tile * 2 / 3), width * .44f, Color.OrangeRed * glow);
        Illustration(artwork, box, null, true);
        return true;
    }
    private bool DrawIgnarethProp(TownProp prop, Point p)
    {
        // Only art codes 1000..1014 are handled here.
        if (prop.Art is < 1000 or > 1014) return false;
        var width = prop.Width * 80;
        var height = prop.Height * 80;
        // By default the box extends upward by a quarter of its height, capped at 35px; a height
        // of 80 gives 20px.
        var box = new Rectangle(p.X, p.Y - Math.Min(35, height / 4), width, height + Math.Min(35, height / 4));
        if (prop.Art == 1011) box = new(p.X, p.Y - 75, width, height + 75);
        if (prop.Art == 1012) box = new(p.X, p.Y - 45, width, height + 45);
        // 1014 uses a small fixed box inset within the first tile.
        if (prop.Art == 1014) box = new(p.X + 19, p.Y + 27, 42, 48);
        // Codes 1008 and 1009 are procedural: 1008 draws a dark ring with three rising smoke
        // puffs, and 1009 draws five rubble chips whose y offsets, computed as (i*17)%25, are 0,
        // 17, 9, 1 and 18.
        if (prop.Art is 1008 or 1009)
        {
            if (prop.Art == 1008)
            {
                Ring(new(p.X + 40, p.Y + 42), 17, new Color(31, 24, 22), .45f, 6);
                for (var i = 0; i < 3; i++)
                {
                    var phase = ((float)uiTime * .2f + i * .33f) % 1;
                    Halo(new(p.X + 38 + i * 3, p.Y + 40 - phase * 35), 8 + phase * 9, Color.LightGray * (1 - phase) * .05f);
                }
            }
            else for (var i = 0; i < 5; i++) Fill(new(p.X + 17 + i * 11, p.Y + 30 + i * 17 % 25, 7, 5), new Color(103, 88, 73));
            return true;
        }
        // 1000 and 1001 draw nothing here but still report the prop as handled.
        if (prop.Art is 1000 or 1001) return true;
        Illustration(IgnarethIllustrations.Prop(prop.Art), box, null, true);
        // 1003 and 1006 get a flickering glow centered two-thirds of the way down the box.
        if (prop.Art is 1003 or 1006)
            Halo(new(box.Center.X, box.Y + box.Height * 2 / 3), width * .36f,
                Color.OrangeRed * (.14f + .03f * MathF.Sin((float)uiTime * 3.1f)));
        return true;
    }

    private void BakeIgnarethTerrain()
    {
        // Without the ground atlas nothing is baked.
        if (!campaignArt.TryGetValue("ignareth-ground", out var t)) return;
        for (var i = 0; i < 8; i++)
        {
            var source = IgnarethTerrainSource(t, i);
            // 240px holds a 3x3 grid of 80px tiles, one render target per atlas frame.
            var baked = new RenderTarget2D(GraphicsDevice, 240, 240);
            GraphicsDevice.SetRenderTarget(baked);
            GraphicsDevice.Clear(Color.Transparent);
            sprites.Begin(samplerState: SamplerState.LinearClamp);
            for (var cy = 0; cy < 3; cy++) for (var cx = 0; cx < 3; cx++) RenderTerrainBlend(t, source, new(cx, cy), new(cx * 80, cy * 80, 80, 80), Color.White);
            sprites.End();
            // Keyed by the atlas texture and frame rectangle.
            terrainCache.Add((t, source), baked);
        }
        // Restores the back buffer after all eight targets have been drawn.
        GraphicsDevice.SetRenderTarget(null);
    }

    /// <summary>
    /// Splits the atlas into 4 columns by 2 rows, insetting each frame by 2px per side; on a
    /// 1024x512 atlas, i=5 gives (258, 258, 252, 252).
    /// </summary>
    private static Rectangle IgnarethTerrainSource(Texture2D t, int i) => new(i % 4 * t.Width / 4 + 2, i / 4 * t.Height / 2 + 2, t.Width / 4 - 4, t.Height / 2 - 4);
    private bool DrawIgnarethGround(Region map, Tile tile, Rectangle box, Ground ground)
    {
        if (map.Depth is not (>= 26 and <= 30) || !campaignArt.TryGetValue("ignareth-ground", out var t)) return false;
        var frame = ground switch
        {
            Ground.Glassworks or Ground.Lava => 2,
            Ground.AshBrush or Ground.ConsecratedAsh or Ground.Gate or Ground.DoorOpen => 3,
            Ground.BurnedOuter or Ground.Courtyard or Ground.Concrete => 4,
            Ground.Causeway or Ground.Path => 6,
            Ground.Pathway => 7,
            Ground.DoorClosed or Ground.Chapel or Ground.Floor => 0,
            _ => map.Depth == 26 ? 5 : 1,
        };
        // Tiles with a rope always use frame 0.
        if (map.RopeAt(tile) != null) frame = 0;
        // The pattern reads as frame is (<= 1 or 5), so on the left third of depth 26 frames 0, 1
        // and 5 become 4.
        if (map.Depth == 26 && tile.X < map.Width / 3 && frame is <= 1 or 5) frame = 4;
        // Ash and glassworks ground inside an interior use frame 6.
        if (map.Interiors.Any(h => h.Contains(tile)) && ground is Ground.AshBrush or Ground.ConsecratedAsh or Ground.Glassworks) frame = 6;
        SeamlessTerrain(t, IgnarethTerrainSource(t, frame), tile, box, Color.White);
        if (frame == 2)
        {
            // A lava tint whose flicker phase shifts with the tile position, so adjacent tiles do
            // not pulse together.
            Fill(box, new Color(255, 72, 10) * (.06f + .035f * MathF.Sin((float)uiTime * 1.1f + tile.X * .3f + tile.Y * .2f)));
            // Edges run top, right, bottom, left; seams are drawn only where the neighbor is not
            // glassworks.
            for (var edge = 0; edge < 4; edge++)
            {
                var outside = new Tile(
                    tile.X + (edge == 3 ? -1 : edge == 1 ? 1 : 0),
                    tile.Y + (edge == 2 ? 1 : edge == 0 ? -1 : 0));
                if (map.At(outside) == Ground.Glassworks) continue;
                for (var i = 0; i < 8; i++)
                {
                    // A position-derived thickness of 5..12px that stays stable from frame to
                    // frame.
                    var thickness = 5 + Math.Abs(tile.X * 17 + tile.Y * 31 + i * 13) % 8;
                    // Eight 10px segments span 80px along the chosen edge.
                    var seam = edge switch
                    {
                        0 => new Rectangle(box.X + i * 10, box.Y, 10, thickness),
                        1 => new Rectangle(box.Right - thickness, box.Y + i * 10, thickness, 10),
                        2 => new Rectangle(box.X + i * 10, box.Bottom - thickness, 10, thickness),
                        _ => new Rectangle(box.X, box.Y + i * 10, thickness, 10),
                    };
                    SeamlessTerrain(t, IgnarethTerrainSource(t, 1), tile, seam, new Color(137, 116, 104),
                        edge % 2 == 0 ? i * 2 : edge == 1 ? 15 : 0,
                        edge % 2 == 1 ? i * 2 : edge == 2 ? 15 : 0);
                }
            }
        }
        else if (frame is <= 1) Fill(box, new Color(34, 28, 28) * .2f);
        // Frame 3 above an open tile gets a 13px shadow band topped by a 2px lighter lip.
        if (frame == 3 && map.Open(new(tile.X, tile.Y + 1)))
        {
            Fill(new(box.X, box.Bottom - 13, box.Width, 13), Color.Black * .5f);
            Fill(new(box.X, box.Bottom - 15, box.Width, 2), new Color(127, 103, 88) * .6f);
        }
        return true;
    }
    private void DrawIgnarethEmbers()
    {
        var w = campaign;
        if (w.Depth is not (>= 26 and <= 30)) return;
        foreach (var visible in w.Visible)
        {
            var p = CampaignPoint(visible);
            // A deterministic seed per tile, so particle placement is the same every frame.
            var seed = Math.Abs(visible.X * 73 + visible.Y * 197);
            // A third of glassworks tiles emit rising embers; any other tile with a seed divisible
            // by 11 gets a drifting silver mote.
            if (w.Map.At(visible) == Ground.Glassworks && seed % 3 == 0)
            {
                // y cycles from 0 to 1, so the flake rises 70px and fades before wrapping.
                var y = ((float)uiTime * .23f + seed * .013f) % 1;
                var flake = new Vector2(p.X + seed % 67, p.Y + 55 - y * 70);
                Halo(flake, 9, new Color(255, 95, 15) * (1 - y) * .18f);
                Fill(new((int)flake.X, (int)flake.Y, 2, 3), Color.Orange * (1 - y) * .7f);
            }
            else if (seed % 11 == 0)
            {
                var x = ((float)uiTime * .09f + seed * .037f) % 1;
                Fill(new(p.X + (int)(x * 75), p.Y + seed % 60 - (int)(x * 25), 2, 1), Color.Silver * .22f);
            }
        }
    }
}
