/*
 * Fits garment and boot artwork, cut from 1536×1024 atlases laid out as four 384×512 facing cells
 * per row, onto a wearer's body frame. FittedGarment is the entry point. It picks the texture
 * variant and the body zone, then hands off to profile-chest slicing, upper-garment bands, a robe
 * skirt or a plain stretched draw. Each fitting method builds its list of (Dest, Source) rectangle
 * pairs in frame space once per key, identity and facing, and caches it in a dictionary field. On
 * every call it rescales the Dest rectangles into the on-screen body rectangle. Fitting reads
 * per-texture alpha bytes, where alpha ≥ 40 counts as painted, and robe skirts in profile facings
 * read the chest cache, so the chest must be built first.
 */
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Maps a garment onto the torso in profile (facings 2 and 6) one frame row at a time, so the
    /// garment's shoulder lands on the arm's shoulder and its waist matches the body's waist width.
    /// source is the garment region, top the torso band in frame coordinates, belt the source row
    /// taken as the garment's waist, and body the on-screen frame. Slices are cached per key,
    /// identity and facing, so different source, top or belt values for the same key are not picked
    /// up later.
    /// </summary>
    private void DrawProfileChest(string key, string identity, int facing,
        Texture2D texture, Rectangle source, Rectangle top, Rectangle body,
        int belt, Color tint)
    {
        var slices = profileChestPanels.TryGetValue((key, identity, facing), out var s) ? s : null;
        if (slices is null)
        {
            slices = [];
            var profile = BodyProfile(identity, facing); var arm = FittedArm(identity, facing, facing == 2);
            var wearer = campaignArt![identity];
            var wearerAlpha = ArtworkAlpha(wearer); var garmentAlpha = ArtworkAlpha(texture);
            // Top-left of this facing's cell in the atlas; facing 5 gives (384, 512).
            var ox = facing % 4 * 384; var oy = facing / 4 * 512;
            // Horizontal clip window in frame space. One end is 28 px past the shoulder and the
            // other is half the body width plus 34 past the waist. Min and Max order the two ends,
            // so for facing 2 the shoulder end is on the left.
            var clipLeft = (int)Math.Min(arm.Shoulder.X + (facing == 2 ? -28 : 28),
                profile.Waist + (facing == 2 ? 1 : -1) * (profile.Width / 2f + 34f));
            var clipRight = (int)Math.Max(arm.Shoulder.X + (facing == 2 ? -28 : 28),
                profile.Waist + (facing == 2 ? 1 : -1) * (profile.Width / 2f + 34f));
            // Shoulder height as a fraction of the torso band, held to 0.2..0.7; waistT is kept at
            // least 0.1 below it, so the shoulder-to-waist blend below never divides by zero. For
            // example, top.Y 100, height 200 and shoulder Y 152 give (160 − 100) / 200 = 0.3.
            var shoulderT = Math.Clamp((arm.Shoulder.Y + 8f - top.Y) / top.Height, .2f, .7f);
            var waistT = Math.Clamp((profile.WaistY - top.Y) / (float)top.Height, shoulderT + .1f, 1f);
            var bodyShoulderY = (int)(top.Y + shoulderT * top.Height);
            // Matching source row at the same fraction between source top and belt, unless a
            // detected armhole exists, whose centre row wins.
            var shoulderSource = (int)(source.Y + shoulderT * (belt - source.Y));
            var opening = GarmentArmhole(key, facing, texture, source, belt);
            if (opening is { } mouth) shoulderSource = mouth.Center.Y;
            var beltArt = new BeltArt { texture = texture, source = source, belt = belt };
            var fit = new RigBody { garmentAlpha = garmentAlpha, wearerAlpha = wearerAlpha, clipLeft = clipLeft, clipRight = clipRight, ox = ox, oy = oy,
                wearer = wearer, opening = opening, waistT = waistT, shoulderT = shoulderT, shoulderSourceY = shoulderSource };
            // Garment columns around a source row, wearer columns on a body row, and the source row
            // for a 0..1 position down the garment (the lifted helpers in WatchpostGame.LiftedHelpers.cs).
            (int Left, int Right) SourceRows(int row) => BeltBounds(row, ref beltArt, ref fit);
            (int Left, int Right) BodyRows(int row) => GarmentBounds(row, ref fit);
            int SourceRow(float t) => WatchpostGame.SourceRow(t, ref beltArt, ref fit);
            var sourceEdges = SourceRows(shoulderSource);
            var contour = BodyRows(bodyShoulderY);
            // Garment x that should land on the shoulder: the armhole centre, or else 45% (facing
            // 2) or 55% across the garment's shoulder row.
            var centre = opening?.Center.X ?? MathHelper.Lerp(sourceEdges.Left, sourceEdges.Right, facing == 2 ? .45f : .55f);
            var edgeTarget = facing == 2 ? sourceEdges.Right : sourceEdges.Left;
            // edgeScale and edgeOffset form x' = x·scale + offset, sending centre to the shoulder
            // X and the garment's outer edge (right for facing 2, left otherwise) to the body
            // contour on that side. Centre 200, edge 260, shoulder 180 and contour 210 give scale
            // 0.5 and offset 80.
            var edgeScale = ((facing == 2 ? contour.Right : contour.Left) - arm.Shoulder.X) / (edgeTarget - centre);
            var edgeOffset = arm.Shoulder.X - centre * edgeScale;
            // Waist map: the garment's width two rows above the waist fraction is stretched to the
            // body's width at WaistY, with the midpoints aligned.
            var lowerEdges = SourceRows((int)(source.Y + waistT * (belt - source.Y)) - 2);
            var lowerContour = BodyRows(profile.WaistY);
            var lowerScale = (float)(lowerContour.Right - lowerContour.Left) /
                (lowerEdges.Right - lowerEdges.Left);
            var lowerOffset = (lowerContour.Left + lowerContour.Right) / 2f -
                (lowerEdges.Left + lowerEdges.Right) / 2f * lowerScale;
            // Although named as a scale, this is an offset: at the top row it puts the garment's
            // shoulder-row midpoint on the neck X at the waist scale.
            var outerScale = profile.Neck - (sourceEdges.Left + sourceEdges.Right) / 2f * lowerScale;
            for (var y = 0; y < top.Height; y++)
            {
                var t = (y + .5f) / top.Height;
                // Piecewise blend: above the shoulder the map moves from the neck-centred waist
                // scale to the shoulder map. Below the shoulder it moves back to the waist map,
                // reaching it at waistT and holding it further down.
                var alongBuild = t < shoulderT
                    ? t / shoulderT
                    : Math.Clamp((t - shoulderT) / (waistT - shoulderT), 0, 1f);
                var scale = t < shoulderT
                    ? MathHelper.Lerp(lowerScale, edgeScale, alongBuild)
                    : MathHelper.Lerp(edgeScale, lowerScale, alongBuild);
                var offset = t < shoulderT
                    ? MathHelper.Lerp(outerScale, edgeOffset, alongBuild)
                    : MathHelper.Lerp(edgeOffset, lowerOffset, alongBuild);
                // These reduce to top.Y + y and top.Y + y + 1, so each slice covers one frame row.
                var y0 = top.Y + top.Height * y / top.Height;
                var y1 = top.Y + top.Height * (y + 1) / top.Height;
                // Source rows come from SourceRow at this row's top and bottom fractions, so
                // adjacent slices share their source boundaries.
                var sourceRow = SourceRow(y / (float)top.Height);
                var sourceEnd = SourceRow((y + 1) / (float)top.Height);
                var rowBody = BodyRows((y0 + y1) / 2);
                // In the 70 rows below NeckY, one side (left for facing 2, right for facing 6) is
                // pulled in to one pixel outside the wearer's painted row.
                var leftBody = facing == 2 && y0 < profile.NeckY + 70
                    ? Math.Max(clipLeft, rowBody.Left - 1) : clipLeft;
                var rightBody = facing == 6 && y0 < profile.NeckY + 70
                    ? Math.Min(clipRight, rowBody.Right + 1) : clipRight;
                // Inverts the row map to find the garment columns whose images fall inside the
                // clip. Ceiling and Floor keep both ends inside, and the source bounds cap them.
                // Rows where nothing survives are skipped.
                var left = Math.Max(source.Left, (int)MathF.Ceiling((leftBody - offset) / scale));
                var right = Math.Min(source.Right, (int)MathF.Floor((rightBody - offset) / scale));
                if (right <= left) continue;
                var bodyLeft = (int)(left * scale + offset);
                var bodyRight = (int)(right * scale + offset);
                // For identities containing "-female-", rows from 15 below the neck down to the
                // waist widen the front edge (right for facing 2, left otherwise). Max and Min
                // allow only widening, and the source columns stay the same, so the garment
                // stretches across the added width.
                if (identity.Contains("-female-", StringComparison.Ordinal) && y0 >= profile.NeckY + 15 && y0 < profile.WaistY)
                {
                    var bodyY = (y0 + y1) / 2;
                    var chestFront = profile.NeckY + 65;
                    var frontRows = BodyRows(Math.Min(bodyY, chestFront));
                    // childHem runs from 0 at NeckY+65 to 1 at WaistY, moving the target from just
                    // past the chest contour to the body's half-width at the waist. emptiness
                    // fades the effect in over 25 rows: at bodyY = NeckY+27.5, (27.5 − 15) / 25 =
                    // 0.5, and SmoothStep returns 0.5.
                    var childHem = Math.Clamp((bodyY - chestFront) / (float)Math.Max(1, profile.WaistY - chestFront), 0, 1f);
                    var emptiness = MathHelper.SmoothStep(0, 1, Math.Clamp((bodyY - profile.NeckY - 15) / 25f, 0, 1f));
                    if (facing == 2)
                    {
                        var childEnd = MathHelper.Lerp(frontRows.Right + 2, profile.Waist + profile.Width / 2f, childHem);
                        bodyRight = Math.Max(bodyRight, (int)MathHelper.Lerp(bodyRight, childEnd, emptiness));
                    }
                    else
                    {
                        var childEnd = MathHelper.Lerp(frontRows.Left - 2, profile.Waist - profile.Width / 2f, childHem);
                        bodyLeft = Math.Min(bodyLeft, (int)MathHelper.Lerp(bodyLeft, childEnd, emptiness));
                    }
                }
                slices.Add((new Rectangle(bodyLeft, y0, bodyRight - bodyLeft, y1 - y0),
                    new Rectangle(left, sourceRow, right - left, sourceEnd - sourceRow)));
            }
            profileChestPanels[(key, identity, facing)] = slices;
        }
        foreach (var panel in slices)
        {
            // Scales each edge from 384×512 frame space separately with integer division, so
            // neighbouring slices still abut; slices that collapse to zero size are not drawn.
            var art = body.X + panel.Dest.Left * body.Width / 384;
            var arb = body.X + panel.Dest.Right * body.Width / 384;
            var atop = body.Y + panel.Dest.Top * body.Height / 512;
            var abottom = body.Y + panel.Dest.Bottom * body.Height / 512;
            if (arb > art && abottom > atop)
                sprites.Draw(texture, new Rectangle(art, atop, arb - art, abottom - atop), panel.Source, tint * actorOpacity);
        }
    }

    /// <summary>
    /// Profile facings 2 and 6 draw the boots' whole cell, moved down 23 rows for facing 6. Other
    /// facings cut the boot art into two column blocks and fit each block to the wearer's foot on
    /// its side of the waist. Panels are cached per identity, facing and boots texture.
    /// </summary>
    private void DrawFittedBoots(Adventurer hero, Rectangle body, int facing,
        Texture2D boots, Color tint)
    {
        var identity = IdentityAtlas(hero.Class, hero.Body);
        if (!fittedBoots.TryGetValue((identity, facing, boots), out var panels))
        {
            panels = [];
            var ox = facing % 4 * 384; var oy = facing / 4 * 512;
            if (facing is 2 or 6)
                panels.Add((new Rectangle(0, facing >= 4 ? 23 : 0, 384, 512),
                    new Rectangle(ox, oy, 384, 512)));
            else
            {
            var wearer = campaignArt![identity];
            var wAlpha = ArtworkAlpha(wearer);
            var bAlpha = ArtworkAlpha(boots);
            var profile = BodyProfile(identity, facing);
            var waist = (int)profile.Waist;
            // Column where the two boot blocks are cut: 204 for facing 5, 176 for facing 3 and 192
            // otherwise; the blocks are [0, split) and [split, 384) of the cell.
            var split = facing == 5 ? 204 : facing == 3 ? 176 : 192;
            for (var block = 0; block < 2; block++)
            {
                var cutout = new IllustrationCut("rig-boots-v5", ox + (block == 0 ? 0 : split),
                    oy, block == 0 ? split : 384 - split, 512, 1536, 1024);
                var source = IllustrationSource(cutout, boots);
                // The wearer's columns searched for this block are split at the body's waist X,
                // not at the boot cut.
                var left = block == 0 ? 0 : waist;
                var right = block == 0 ? waist : 384;
                // Anchor boots by the wearer's actual soles, then align the
                // boot tops with the wearer's legs just above them.
                var floor = 470;
                // floor is one past the lowest wearer row, searched from 430 down, with alpha ≥ 40
                // in this half, and it is never above 470; the boot's bottom is placed there.
                for (var y = 430; y < 512; y++)
                    for (var x = left; x < right; x++)
                        if (wAlpha[(oy+y) * wearer.Width + ox+x] is >= 40) floor = Math.Max(floor, y + 1);
                var bootTop = floor - source.Height;
                float wearerSum = 0, wearerCount = 0, bootSum = 0, bootCount = 0;
                // Compares the mean x of the wearer's painted pixels in 12 rows starting 2 below
                // the boot top with the mean cell-relative x of the boot's painted top rows. The
                // rounded difference shifts the boot, and an empty sample gives no shift. Means of
                // 150.4 and 147.0 give a shift of 3.
                for (var y = bootTop + 2; y < bootTop + 14; y++)
                    for (var x = left; x < right; x++)
                        if (wAlpha[(oy+y) * wearer.Width + ox+x] is >= 40)
                        { wearerSum += x; wearerCount++; }
                for (var y = source.Top + 2; y < Math.Min(source.Bottom, source.Top + 14); y++)
                    for (var x = source.Left; x < source.Right; x++)
                        if (bAlpha[y * boots.Width + x] is >= 40)
                        { bootSum += x - ox; bootCount++; }
                var shift = wearerCount > 0 && bootCount > 0
                    ? (int)MathF.Round(wearerSum / wearerCount - bootSum / bootCount) : 0;
                // Dest is the block's source position moved into cell coordinates, plus the shift,
                // with bootTop as its top.
                panels.Add((new Rectangle(source.X - ox + shift, bootTop, source.Width, source.Height), source));
            }
            }
            fittedBoots[(identity, facing, boots)] = panels;
        }
        foreach (var panel in panels)
            sprites.Draw(boots, InBody(body, panel.Dest), panel.Source, tint * actorOpacity);
    }

    /// <summary>
    /// Fits garment art above the waist for non-profile facings as one-row bands built by ArmBand.
    /// Rows from 12 to 70 below the neck, clamped into target, are marked for trimming to the
    /// wearer. Odd (diagonal) facings also look up an armhole and compute a lean toward the arm.
    /// armY is the shoulder row plus 18, kept at least 12 below target top and 20 above its bottom.
    /// Results are cached per key, identity and facing.
    /// </summary>
    private void DrawUpperGarment(string key, string identity, int facing, Texture2D texture, Rectangle source, Rectangle target,
        Rectangle body, Color tint)
    {
        if (!shoulderPanels.TryGetValue((key, identity, facing), out var panels))
        {
            panels = [];
            var profile = BodyProfile(identity, facing);
            var wearer = campaignArt![identity];
            var shoulder = ArtworkAlpha(wearer); var ox = facing % 4 * 384; var oy = facing / 4 * 512;
            var top = Math.Clamp(profile.NeckY + 12, target.Top, target.Bottom);
            var shoulderEnd = Math.Clamp(profile.NeckY + 70, top, target.Bottom);
            var opening = facing % 2 == 1 ? GarmentArmhole(key, facing, texture, source, source.Bottom) : null;
            var arm = FittedArm(identity, facing, facing is 1 or 3);
            var armY = Math.Clamp(arm.Shoulder.Y + 18, target.Top + 12, target.Bottom - 20);
            // Armhole centre converted from source columns to target columns by the target/source
            // width ratio: source 100..300, target 50..250 and centre 160 give 50 + 60·200/200 =
            // 110.
            var mouthCenter = opening is null ? 0 : target.Left + ((opening.Value.Center.X - source.Left) * target.Width) / (float)source.Width;
            // Lean from the mapped armhole centre to a point a quarter of the way from shoulder to
            // elbow, held to ±22 px; it is zero without an armhole.
            var shift = opening is null ? 0 : Math.Clamp(arm.Shoulder.X + (arm.Elbow.X - arm.Shoulder.X) * .25f - mouthCenter, -22, 22);
            // One Panel call per target row, from top to bottom, all appending to the same list.
            for (var y = target.Top; y < target.Bottom; y++) Panel(panels, shoulder, y, y + 1, y >= top && y < shoulderEnd, source, target, facing, wearer.Width, ox, oy, ref armY, opening, ref shift);
            // One band of jacket rows (ArmBand in WatchpostGame.LiftedHelpers.cs), trimmed to the wearer when asked.
            void Panel(List<(Rectangle Dest, Rectangle Source)> pieces, byte[] alpha, int y0, int y1, bool trim, Rectangle jacket, Rectangle fitted,
                int side, int wearerWidth, int frameX, int frameY, ref float shoulderRow, Rectangle? armhole, ref float lean)
            {
                // Bundles the row's geometry and the wearer alpha into the structs that ArmBand
                // takes by ref; pieces is the same list object as panels.
                var art = new JacketArt { source = jacket, target = fitted, facing = side, pieces = pieces };
                var armature = new Armature { opening = armhole, armY = shoulderRow, shift = lean, ox = frameX, oy = frameY, alpha = alpha, wearer = wearer };
                ArmBand(y0, y1, trim, ref art, ref armature);
            }
            shoulderPanels[(key, identity, facing)] = panels;
        }
        foreach (var panel in panels)
        {
            var left = body.X + panel.Dest.Left * body.Width / 384;
            var right = body.X + panel.Dest.Right * body.Width / 384;
            var top = body.Y + panel.Dest.Top * body.Height / 512;
            var bottom = body.Y + panel.Dest.Bottom * body.Height / 512;
            if (right > left && bottom > top) sprites.Draw(texture, new Rectangle(left, top, right - left, bottom - top), panel.Source, tint * actorOpacity);
        }
    }

    /// <summary>
    /// Draws the garment named key on the hero for this facing: legs selects the leg path and robe
    /// the chest-plus-skirt path. Returns without drawing when the key has no loaded artwork.
    /// </summary>
    private void FittedGarment(string key, Rectangle body, int facing,
        bool legs, bool robe, Color tint, Adventurer hero)
    {
        if (!campaignArt!.TryGetValue(key, out var texture)) return;
        var source = new IllustrationCut(key, facing % 4 * 384, facing / 4 * 512, 384, 512,
            1536, 1024);
        // cutRect is measured on the base texture before the variant swaps below, and the
        // replacement textures are drawn with the same rectangles.
        var cutRect = legs ? LegGarmentSource(key, texture, facing) : IllustrationSource(source, texture);
        // Chest pieces prefer an opened variant, then an ignareth variant when the hero's chest
        // gear qualifies; the later swap wins when both exist.
        if (!legs && openedGarments!.TryGetValue(key, out var openChest)) texture = openChest;
        if (!legs && IsIgnarethGarment(hero.Gear["Chest"])
            && ignarethGarments!.TryGetValue(key, out var ignarethChest))
            texture = ignarethChest;
        var idAtlas = IdentityAtlas(hero.Class, hero.Body);
        var profile = BodyProfile(idAtlas, facing);
        var shoulders = FitBounds(VestBounds[facing], idAtlas, facing);
        var legZone = legs ? profile.Legs : shoulders;
        // For odd facings other than clerics, the chest zone's top moves to 5 rows above the neck
        // while its bottom stays put.
        if (!legs && facing % 2 == 1 && hero.Class != Profession.Cleric)
        {
            var limit = profile.NeckY - 5;
            legZone = new(legZone.X, limit, legZone.Width, legZone.Bottom - limit);
        }
        // These four keys move the top instead to 11 rows above the neck (martial, stormfist) or 7
        // rows above (the other two).
        if (!legs && (key == "rig-novice-martial-artist-v14" ||
                key == "rig-novice-rogue-v14" ||
                key is "rig-stormfist-v11" or "rig-thornstalker-v11"))
        {
            var limit = profile.NeckY - (key.Contains("martial") || key.Contains("stormfist") ? 11 : 7);
            legZone = new(legZone.X, limit, legZone.Width, legZone.Bottom - limit);
        }
        if (robe)
        {
            // The robe chest spans collar to waist at the vest width. The skirt is a band from the
            // waist to row 478, 151 wide in profile and 236 otherwise, centred on the vest.
            var waist = facing is 2 or 6 ? 151 : 236;
            var rightGeometry = facing is 2 or 6;
            var chestCenter = shoulders.Center.X;
            var collar = rightGeometry ? shoulders.Top - 3 : profile.NeckY - 5;
            var floorY = 478;
            var upper = new Rectangle(shoulders.X, collar, shoulders.Width,
                profile.WaistY - collar);
            var lower = new Rectangle(chestCenter - waist / 2, profile.WaistY, waist, floorY - profile.WaistY);
            // The source waist is fixed at 35% down the cut (cut at Y 0 with height 500 gives
            // 175), and upperSource narrows the part above it to its painted columns.
            var sourceWaist = cutRect.Y + (int)(cutRect.Height * .35f);
            var upperSource = UpperGarmentSource(texture,
                cutRect, sourceWaist);
            // The chest is drawn before the skirt because, in profile facings, DrawRobeSkirt reads
            // the last slice from the cache DrawProfileChest fills.
            if (rightGeometry)
                DrawProfileChest(key, idAtlas, facing, texture, upperSource, upper, body, sourceWaist, tint);
            else
                DrawUpperGarment(key, idAtlas, facing, texture, upperSource, upper, body, tint);
            DrawRobeSkirt(key, idAtlas, facing, texture, cutRect, upperSource, upper, lower, sourceWaist, body, tint);
            return;
        }
        if (!legs && (facing is 2 or 6))
        {
            DrawProfileChest(key, idAtlas, facing, texture, cutRect, legZone, body,
                cutRect.Bottom, tint);
            return;
        }
        if (!legs)
        {
            // Other chest pieces split at GarmentWaist(key)'s fraction of the cut. The waist row
            // is kept at least 30 below the zone top and 15 above its bottom. DrawUpperGarment
            // fits the top part, and the rest is one stretched draw from the waist to the zone
            // bottom.
            var waistSource = cutRect.Top + (int)(cutRect.Height * GarmentWaist(key));
            var waist = Math.Clamp(profile.WaistY, legZone.Top + 30, legZone.Bottom - 15);
            var dstLeft = body.X + legZone.Left * body.Width / 384;
            var dstRight = body.X + legZone.Right * body.Width / 384;
            var dstWaist = body.Y + waist * body.Height / 512;
            var dstBottom = body.Y + legZone.Bottom * body.Height / 512;

            DrawUpperGarment(key, idAtlas, facing, texture,
                new(cutRect.X, cutRect.Y, cutRect.Width, waistSource - cutRect.Y),
                new(legZone.X, legZone.Y, legZone.Width, waist - legZone.Y), body, tint);

            sprites.Draw(texture, new Rectangle(dstLeft, dstWaist, dstRight - dstLeft,
                dstBottom - dstWaist), new Rectangle(cutRect.X, waistSource,
                cutRect.Width, cutRect.Bottom - waistSource), tint * actorOpacity);
            return;
        }
        // Leg pieces: the whole cut is stretched over the leg zone.
        sprites.Draw(texture, InBody(body, legZone), cutRect, tint * actorOpacity);
    }

    /// <summary>
    /// Builds a robe skirt row by row. Each frame row of bottom takes a band of source rows between
    /// belt and source.Bottom. Its horizontal map starts matching the chest above and eases into
    /// one that fits the full source width to bottom's width. Rows are cached per key, identity and
    /// facing.
    /// </summary>
    private void DrawRobeSkirt(string key, string identity, int facing, Texture2D texture, Rectangle source,
        Rectangle upper, Rectangle top, Rectangle bottom, int belt, Rectangle body, Color tint)
    {
        var cacheKey = (key, identity, facing);
        if (!robeSkirtPanels.TryGetValue(cacheKey, out var skirt))
        {
            skirt = [];
            var upperScale = (float)top.Width / upper.Width;
            var upperOffset = top.X - upper.X * upperScale;
            // In profile facings the starting map is taken from the bottom chest slice, so the
            // seam lines up; this needs DrawProfileChest to have cached a non-empty slice list for
            // the same key first.
            if (facing is 2 or 6)
            {
                var last = profileChestPanels[cacheKey][^1];
                upperScale = (float)last.Dest.Width / last.Source.Width;
                upperOffset = last.Dest.X - last.Source.X * upperScale;
            }
            var lowerScale = (float)bottom.Width / source.Width;
            var lowerOffset = bottom.X - source.X * lowerScale;
            for (var y = bottom.Top; y < bottom.Bottom; y++)
            {
                var alongSkirt = (y - bottom.Top + .5f) / bottom.Height;
                // SmoothStep over the first 55% of the skirt; rows below that use the lower map
                // alone.
                var blend = MathHelper.SmoothStep(0, 1, Math.Clamp(alongSkirt / .55f, 0, 1f));
                var scale = MathHelper.Lerp(upperScale, lowerScale, blend);
                var offset = MathHelper.Lerp(upperOffset, lowerOffset, blend);
                var left = (int)MathF.Round(source.Left * scale + offset);
                var right = (int)MathF.Round(source.Right * scale + offset);
                // Source rows advance in proportion to frame rows, and sourceStop is at least one
                // row past sourceY and capped at source.Bottom. With 300 source rows over 100
                // frame rows, each slice takes 3 rows; with fewer source rows than frame rows,
                // single rows repeat.
                var sourceY = belt + (y - bottom.Top) * (source.Bottom - belt) / bottom.Height;
                var sourceStop = Math.Min(source.Bottom,
                    Math.Max(sourceY + 1, belt + (y + 1 - bottom.Top) * (source.Bottom - belt) / bottom.Height));
                skirt.Add((new Rectangle(left, y, right - left, 1),
                    new Rectangle(source.X, sourceY, source.Width, sourceStop - sourceY)));
            }
            robeSkirtPanels[cacheKey] = skirt;
        }
        foreach (var panel in skirt)
        {
            var left = body.X + panel.Dest.Left * body.Width / 384;
            var right = body.X + panel.Dest.Right * body.Width / 384;
            var top0 = body.Y + panel.Dest.Top * body.Height / 512;
            var bottom0 = body.Y + panel.Dest.Bottom * body.Height / 512;
            if (right > left && bottom0 > top0)
                sprites.Draw(texture, new Rectangle(left, top0, right - left, bottom0 - top0), panel.Source, tint * actorOpacity);
        }
    }
    
    /// <summary>
    /// Narrows source to the columns holding any pixel with alpha ≥ 40 above belt, keeping
    /// source.Top and belt as the vertical bounds. Results are cached per texture, rectangle and
    /// belt. With no painted pixel, left stays at source.Right and the width is forced to 1.
    /// </summary>
    private Rectangle UpperGarmentSource(Texture2D texture, Rectangle source, int belt)
    {
        var key = (texture, source, belt);
        if (upperGarmentSources.TryGetValue(key, out var cached)) return cached;
        var alpha = ArtworkAlpha(texture);
        var left = source.Right; var right = source.Left;
        for (var y = source.Top; y < belt; y++)
            for (var x = source.Left; x < source.Right; x++)
                if (alpha[y * texture.Width + x] is >= 40)
                { left = Math.Min(left, x); right = Math.Max(right, x + 1); }
        var bounds = new Rectangle(left, source.Top, Math.Max(1, right - left), belt - source.Top);
        upperGarmentSources[key] = bounds;
        return bounds;
    }

    /// <summary>
    /// True for the listed exact keys and key prefixes, including the "rig-" prefix.
    /// </summary>
    private static bool NeedsArtworkAlpha(string key) =>
        key.StartsWith("pale-", StringComparison.Ordinal) || key == "sluice-platform-v1"
        || key == "quest-context-v1" || key.StartsWith("signature-", StringComparison.Ordinal)
        || key.StartsWith("gem-", StringComparison.Ordinal)
        || key.StartsWith("herald-", StringComparison.Ordinal)
        || key.StartsWith("staff-rings", StringComparison.Ordinal)
        || key.StartsWith("spirit-", StringComparison.Ordinal)
        || key.StartsWith("nocturne-", StringComparison.Ordinal)
        || key == "moving-area-icons" || key.StartsWith("itemization-", StringComparison.Ordinal)
        || key.StartsWith("aether-", StringComparison.Ordinal)
        || key.StartsWith("world-", StringComparison.Ordinal)
        || key.StartsWith("meditation-", StringComparison.Ordinal) || key == "drake-potion"
        || key == "lantern-oil" || key == "spell-veil-ward-v7"
        || key.StartsWith("ignareth-", StringComparison.Ordinal) || key == "nighttide-longsword-v9"
        || key == "sanctuary-v21" || key.StartsWith("gm-skin-") || key == "malistre-v21"
        || key.StartsWith("inventory-items-") || key.StartsWith("rig-", StringComparison.Ordinal)
        || key == "quest-landmarks-v14"
        || key is "royal-court-v18" or "armor-parts-v11" or "midtier-guardians-v15"
            or "midtier-relics-v15" or "dark-creatures-v14" or "class-relics-v14"
            or "frost-enemies-v8" or "belt-pockets-v13" or "actors-v2" or "dragon-v2"
            or "doors-v13" or "foes-v4" or "dragons-v9" or "landmarks-v13"
            or "creatures-v11" or "townsfolk-v11" or "townsfolk-v12"
            or "worn-accessories-v4" or "weapons-v11" or "woodland-v11" or "mire-props-v11";

    /// <summary>
    /// Returns the alpha bytes kept for a texture, one byte per pixel indexed as y·Width + x in the
    /// scans above; throws InvalidOperationException when none were kept.
    /// </summary>
    private byte[] ArtworkAlpha(Texture2D texture) =>
        artworkAlpha.TryGetValue(texture, out var alpha) ? alpha
        : throw new InvalidOperationException("Artwork alpha was not retained during content loading.");
}
