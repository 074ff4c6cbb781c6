using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

/// <summary>
/// Character rig measurement: body sheets are 1536x1024, eight 384x512 frames (column facing % 4,
/// row facing / 4), and every rig coordinate below is in that 384x512 frame space.
/// </summary>
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Neck and waist of one identity frame, read from its alpha (40 and up is body). The neck is
    /// the narrowest run through ReferenceNeck in the 60 rows above the shoulders, the waist the
    /// narrowest run through ReferenceWaist 90 to 160 rows below the neck; the legs are the body
    /// below the waist within one waist width either side. A missing or undersized sheet, or a frame
    /// where either run is missing (a blank placeholder), keeps the reference body the arm, grip and
    /// vest tables were drawn for.
    /// </summary>
    private RigBodyProfile BodyProfile(string identityAtlas, int facing)
    {
        if (bodyProfiles.TryGetValue((identityAtlas, facing), out var profile)) return profile;
        var measurable = campaignArt.TryGetValue(identityAtlas, out var sheet) && sheet.Width >= 1536 && sheet.Height >= 1024;
        profile = MeasureBody(measurable ? ArtworkAlpha(sheet) : null, measurable ? sheet.Width : 0, facing);
        bodyProfiles[(identityAtlas, facing)] = profile;
        return profile;
    }

    private static RigBodyProfile MeasureBody(byte[]? alpha, int sheetWidth, int facing)
    {
        var vest = VestBounds[facing];
        // The reference rows: the vest collar is the neck, and the 46% line DrawDressedCharacter cuts
        // the body at under legs is the waist; the legs reach the robe floor at 478.
        var profile = new RigBodyProfile(ReferenceNeck[facing], ReferenceWaist[facing], vest.Width, vest.Top, 235, new(vest.X, 235, vest.Width, 478 - 235));
        if (alpha is null) return profile;
        int ox = facing % 4 * 384, oy = facing / 4 * 512;
        bool Solid(int x, int y) => alpha[(oy + y) * sheetWidth + ox + x] >= 40;
        // The opaque run of row y through column x, empty when x itself is clear.
        (int Left, int Right) Run(int y, int x)
        {
            if (x < 0 || x >= 384 || !Solid(x, y)) return (0, 0);
            int left = x, right = x + 1;
            while (left > 0 && Solid(left - 1, y)) left--;
            while (right < 384 && Solid(right, y)) right++;
            return (left, right);
        }
        (int Row, int Left, int Right) Narrowest(int from, int to, float x)
        {
            (int Row, int Left, int Right) best = (-1, 0, 0);
            for (var y = Math.Max(0, from); y < Math.Min(512, to); y++)
                if (Run(y, (int)x) is var run && run.Right > run.Left && (best.Row < 0 || run.Right - run.Left < best.Right - best.Left))
                    best = (y, run.Left, run.Right);
            return best;
        }
        var shoulderY = (int)Math.Min(MainArm[facing].Shoulder.Y, OtherArm[facing].Shoulder.Y);
        var neck = Narrowest(shoulderY - 60, shoulderY, ReferenceNeck[facing]);
        var waist = neck.Row < 0 ? neck : Narrowest(neck.Row + 90, neck.Row + 160, ReferenceWaist[facing]);
        if (waist.Row < 0) return profile;
        int width = waist.Right - waist.Left, centre = (waist.Left + waist.Right) / 2;
        int legLeft = 384, legRight = 0, legBottom = waist.Row + 1;
        for (var y = waist.Row; y < 512; y++)
            for (var x = Math.Max(0, centre - width); x < Math.Min(384, centre + width); x++)
                if (Solid(x, y)) { legLeft = Math.Min(legLeft, x); legRight = Math.Max(legRight, x + 1); legBottom = y + 1; }
        return new((neck.Left + neck.Right) / 2f, (waist.Left + waist.Right) / 2f, width, neck.Row, waist.Row,
            new(legLeft, waist.Row, Math.Max(1, legRight - legLeft), legBottom - waist.Row));
    }

    /// <summary>
    /// The reference arm of the facing moved onto the measured body: the shoulder follows the neck,
    /// elbow and wrist follow the waist.
    /// </summary>
    private ArmPose FittedArm(string identityAtlas, int facing, bool main)
    {
        var pose = (main ? MainArm : OtherArm)[facing];
        var profile = BodyProfile(identityAtlas, facing);
        var neck = new Vector2(profile.Neck - ReferenceNeck[facing], 0);
        var waist = new Vector2(profile.Waist - ReferenceWaist[facing], 0);
        return new(pose.Shoulder + neck, pose.Elbow + waist, pose.Wrist + waist);
    }

    private ArmPose FittedArm(Adventurer hero, int facing, bool main) => FittedArm(IdentityAtlas(hero.Class, hero.Body), facing, main);

    /// <summary>
    /// The grip tables sit on the reference wrists (as fractions of the frame), so a fitted wrist
    /// carries the grip with it.
    /// </summary>
    private Vector2 FittedGrip(Adventurer h, int facing, bool main)
    {
        var identity = IdentityAtlas(h.Class, h.Body);
        if (measuredGrips.TryGetValue((identity, facing, main), out var grip)) return grip;
        var wrist = FittedArm(identity, facing, main).Wrist - (main ? MainArm : OtherArm)[facing].Wrist;
        grip = (main ? MainGrip : OffGrip)[facing] + wrist / new Vector2(384, 512);
        measuredGrips[(identity, facing, main)] = grip;
        return grip;
    }

    /// <summary>
    /// The pixels of a loaded sheet, read once and shared; callers that edit them clone first.
    /// </summary>
    private Color[] RigPixels(string artKey)
    {
        if (rigStagingPixels.TryGetValue(artKey, out var pixels)) return pixels;
        var texture = campaignArt[artKey];
        pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        rigStagingPixels[artKey] = pixels;
        return pixels;
    }

    /// <summary>
    /// A frame-space point (384x512) placed in the drawn body rectangle.
    /// </summary>
    private static Vector2 RigPoint(Rectangle body, Vector2 point) =>
        new(body.X + point.X * body.Width / 384f, body.Y + point.Y * body.Height / 512f);

    /// <summary>
    /// A frame-space rectangle (384x512) placed in the drawn body rectangle.
    /// </summary>
    private static Rectangle InBody(Rectangle body, Rectangle frame)
    {
        int left = body.X + frame.Left * body.Width / 384, right = body.X + frame.Right * body.Width / 384;
        int top = body.Y + frame.Top * body.Height / 512, bottom = body.Y + frame.Bottom * body.Height / 512;
        return new(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// The vest bounds of the reference body moved across by the measured body's offset (the mean
    /// of its neck and waist shifts).
    /// </summary>
    private Rectangle FitBounds(Rectangle vestBounds, string identityAtlas, int facing)
    {
        var profile = BodyProfile(identityAtlas, facing);
        var shift = (int)MathF.Round((profile.Neck - ReferenceNeck[facing] + profile.Waist - ReferenceWaist[facing]) / 2);
        return new(vestBounds.X + shift, vestBounds.Y, vestBounds.Width, vestBounds.Height);
    }

    /// <summary>
    /// The arm opening PrepareArmholeInteriors cut into a garment frame, found again from the same
    /// probe point (left sleeve .17 for facings 1 and 5, right .83 for 3 and 7, centre for the side
    /// views) inside the same box: the clear pixels reached from the probe, if they stay inside the
    /// box and number at least 60. Null when the frame has no such opening.
    /// </summary>
    private Rectangle? GarmentArmhole(string key, int facing, Texture2D texture, Rectangle source, int belt)
    {
        if (garmentArmholes.TryGetValue((key, facing), out var hole)) return hole;
        var alpha = ArtworkAlpha(texture);
        var opening = UpperGarmentSource(texture, source, belt);
        bool side = facing is 2 or 6, sleeve = facing is 1 or 5;
        var across = side ? .5f : sleeve ? .17f : .83f;
        var ceiling = Rectangle.Intersect(new(side || sleeve ? opening.Left : opening.Left + opening.Width * 55 / 100, opening.Top + opening.Height / 7,
            opening.Width * (side ? 100 : 45) / 100, opening.Height * 3 / 4), new(0, 0, texture.Width, texture.Height));
        int probeX = opening.X + (int)(opening.Width * across), probeY = opening.Y + (int)(opening.Height * (key == "rig-thornstalker-v11" ? .35f : .43f));
        var seed = -1;
        for (var y = probeY - 8; y <= probeY + 8 && seed < 0; y++)
            for (var x = probeX - 8; x <= probeX + 8 && seed < 0; x++)
                if (ceiling.Contains(x, y) && alpha[y * texture.Width + x] < 40) seed = y * texture.Width + x;
        hole = null;
        if (seed >= 0)
        {
            var region = new System.Collections.Generic.HashSet<int> { seed };
            var frontier = new System.Collections.Generic.Queue<int>(region);
            var leaks = false;
            while (!leaks && frontier.TryDequeue(out var pixel))
                foreach (var next in new[] { pixel - 1, pixel + 1, pixel - texture.Width, pixel + texture.Width })
                {
                    if (next < 0 || !ceiling.Contains(next % texture.Width, next / texture.Width)) { leaks = true; break; }
                    if (alpha[next] < 40 && region.Add(next)) frontier.Enqueue(next);
                }
            if (!leaks && region.Count >= 60)
            {
                int left = region.Min(i => i % texture.Width), right = region.Max(i => i % texture.Width);
                int top = region.Min(i => i / texture.Width), bottom = region.Max(i => i / texture.Width);
                hole = new Rectangle(left, top, right - left + 1, bottom - top + 1);
            }
        }
        garmentArmholes[(key, facing)] = hole;
        return hole;
    }

    /// <summary>
    /// The opaque bounds of a leg garment's frame, which FittedGarment stretches onto the wearer's
    /// measured legs.
    /// </summary>
    private Rectangle LegGarmentSource(string key, Texture2D texture, int facing)
    {
        if (legGarmentSources.TryGetValue((key, facing), out var source)) return source;
        source = IllustrationSource(new IllustrationCut(key, facing % 4 * 384, facing / 4 * 512, 384, 512, 1536, 1024), texture);
        legGarmentSources[(key, facing)] = source;
        return source;
    }

    private void PrepareLegGarments()
    {
        foreach (var key in campaignArt.Keys.Where(k => k is "rig-legs-v7" or "rig-mail-legs-v7" || k.StartsWith("rig-", StringComparison.Ordinal) && k.EndsWith("-legs-v11", StringComparison.Ordinal)).ToArray())
            for (var facing = 0; facing < 8; facing++) LegGarmentSource(key, campaignArt[key], facing);
    }

    /// <summary>
    /// The arm nearer the viewer (main arm for facings 1-3, the other for 5-7; the front and back
    /// views hang both beside the body), from halfway down the upper arm to the hand, copied out of
    /// the identity sheet so it can be drawn again over the clothing. Baked once per identity when
    /// bake is set; otherwise only the baked layer is returned.
    /// </summary>
    private Texture2D? ForegroundArms(string identityAtlas, bool bake)
    {
        if (foregroundArmLayers.TryGetValue(identityAtlas, out var layer) || !bake || !campaignArt.TryGetValue(identityAtlas, out var sheet)) return layer;
        var pixels = RigPixels(identityAtlas);
        var arms = new Color[pixels.Length];
        int frameWidth = sheet.Width / 4, frameHeight = sheet.Height / 2;
        var scale = new Vector2(frameWidth / 384f, frameHeight / 512f);
        // Half an arm's width (21-27 px across in the bracer and wrap fits).
        var reach = 12 * scale.X;
        static float Distance(Vector2 p, Vector2 a, Vector2 b)
        {
            var along = b - a;
            return Vector2.Distance(p, a + along * Math.Clamp(Vector2.Dot(p - a, along) / Math.Max(1, along.LengthSquared()), 0, 1));
        }
        foreach (var facing in new[] { 1, 2, 3, 5, 6, 7 })
        {
            var arm = FittedArm(identityAtlas, facing, facing < 4);
            Vector2 upper = Vector2.Lerp(arm.Shoulder, arm.Elbow, .5f) * scale, elbow = arm.Elbow * scale, wrist = arm.Wrist * scale;
            int ox = facing % 4 * frameWidth, oy = facing / 4 * frameHeight;
            var bounds = Rectangle.Intersect(new Rectangle((int)(Math.Min(upper.X, Math.Min(elbow.X, wrist.X)) - reach * 2), (int)(Math.Min(upper.Y, Math.Min(elbow.Y, wrist.Y)) - reach * 2),
                (int)(Math.Abs(Math.Max(upper.X, Math.Max(elbow.X, wrist.X)) - Math.Min(upper.X, Math.Min(elbow.X, wrist.X))) + reach * 4),
                (int)(Math.Abs(Math.Max(upper.Y, Math.Max(elbow.Y, wrist.Y)) - Math.Min(upper.Y, Math.Min(elbow.Y, wrist.Y))) + reach * 4)),
                new Rectangle(0, 0, frameWidth, frameHeight));
            for (var y = bounds.Top; y < bounds.Bottom; y++)
                for (var x = bounds.Left; x < bounds.Right; x++)
                {
                    var p = new Vector2(x + .5f, y + .5f);
                    // The hand reaches a little further round the wrist than the limb does.
                    if (Math.Min(Distance(p, upper, elbow), Distance(p, elbow, wrist)) <= reach || Vector2.Distance(p, wrist) <= reach * 1.5f)
                        arms[(oy + y) * sheet.Width + ox + x] = pixels[(oy + y) * sheet.Width + ox + x];
                }
        }
        layer = new Texture2D(GraphicsDevice, sheet.Width, sheet.Height);
        layer.SetData(arms);
        foregroundArmLayers[identityAtlas] = layer;
        return layer;
    }
}
