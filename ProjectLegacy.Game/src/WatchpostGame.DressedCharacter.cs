/*
 * Renders the world-view settings panel and its clicks, and paints a fitted character as stacked
 * sprite layers. DrawDressedCharacter fits a 3:4 box inside the given rectangle. It then draws
 * body slices, boots, clothing, arms, weapons, gloves, headgear and ring in a fixed back-to-front
 * order, so later calls cover earlier ones. Grips and sockets are fractions of that box, scaled by
 * its width and height. Facing 0 to 7 selects a cell in atlases laid four across and two down, and
 * weapons and accessories mirror for facings 5 and up.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    private void DrawZoomSettings()
    {
        Text("WORLD VIEW", 185, 265, gold, 1.15f);
        Text("Choose a view size, or scroll the mouse wheel over the world.", 185, 304, ink, .9f);
        // Button i is highlighted when worldZoomIndex equals i, so index 0 is the widest view and
        // 2 the closest; these rectangles must match the hit tests in ClickZoomSettings.
        for (int i = 0; i < 3; i++)
            Button(new(185 + i * 290, 340, 265, 70), new[] { "EXPLORE · 11 WIDE", "STANDARD · 9 WIDE", "CLOSE · 7 WIDE" }[i], worldZoomIndex == i, .85f);
        Text("Terrain, scenery and characters scale together. Interface text stays the same size.", 185, 455, muted, .85f);
        Text("The rectangular viewport determines how many rows fit. Combat and sight ranges do not change.", 185, 495, muted, .85f);
        // The label and highlight read the live graphics setting each frame, so the toggle needs
        // no separate state.
        Button(new(185, 565, 350, 44), "V-SYNC: " + (graphics.SynchronizeWithVerticalRetrace ? "ON" : "OFF"), graphics.SynchronizeWithVerticalRetrace, .9f);
        Text("60 FPS limit is always active. Enable V-sync if you notice tearing.", 185, 630, ink, .85f);
        Text("If V-sync makes movement sluggish on your display, leave it off.", 185, 670, muted, .85f);
    }
    private void ClickZoomSettings(Point p)
    {
        // The three view buttons do not overlap, so at most one index can match a click.
        for (int i = 0; i < 3; i++) if (new Rectangle(185 + i * 290, 340, 265, 70).Contains(p)) worldZoomIndex = i;
        if (new Rectangle(185, 565, 350, 44).Contains(p))
        {
            graphics.SynchronizeWithVerticalRetrace = !graphics.SynchronizeWithVerticalRetrace;
            // ApplyChanges is what pushes the changed sync flag to the graphics device.
            graphics.ApplyChanges();
        }
    }
    private bool ClickZoom(Point p)
    {
        // The left arrow widens the view and the right arrow closes in, clamped to 0..2; true
        // means the click landed on either arrow.
        if (new Rectangle(596, 82, 28, 20).Contains(p)) { worldZoomIndex = Math.Max(0, worldZoomIndex - 1); return true; }
        if (new Rectangle(735, 82, 28, 20).Contains(p)) { worldZoomIndex = Math.Min(2, worldZoomIndex + 1); return true; }
        return false;
    }
    private void DrawRigValidation()
    {
        for (int f = 0; f < 8; f++)
        {
            // Eight facings in a four-by-two grid of 320 by 440 cells; facing 5 lands at x 320, y
            // 440.
            int x = (f % 4) * 320, y = (f / 4) * 440;
            Text($"FACING {f} / FITTED LAYERS", x + 20, y + 20, gold, .8f);
            DrawDressedHero(new(x + 40, y + 65, 230, 306), f);
        }
    }
    private void DrawDressedHero(Rectangle r, int facing)
    {
        // A GM skin wins when DrawGmSkin reports it drew; otherwise the hero is drawn with live
        // effects on.
        if (!DrawGmSkin(campaign.GmSkin, r, facing, false)) DrawDressedCharacter(campaign.Hero, r, facing, true);
    }
    private void DrawDressedCharacter(Adventurer h, Rectangle r, int facing, bool liveEffects = false)
    {
        // The width is the smaller of the given width and three quarters of the height, anchored
        // bottom-centre: for 230 by 306 that gives 229 by 305, left edge at centre minus 114.
        int heroSize = Math.Min(r.Width, r.Height * 3 / 4); int heroHeight = heroSize * 4 / 3;
        r = new Rectangle(r.Center.X - heroSize / 2, r.Bottom - heroHeight, heroSize, heroHeight);
        string body = IdentityAtlas(h.Class, h.Body);
        // Clamping keeps every facing-indexed atlas cell in range.
        facing = Math.Clamp(facing, 0, 7);
        Vector2 mainGrip = FittedGrip(h, facing, true);
        Vector2 offGrip = FittedGrip(h, facing, false);
        // DrawArmEquipment always runs three times with the same arguments; these flags only
        // decide whether the forward and left passes sit under the body layers or over them.
        bool forward = facing is >= 3 and <= 6, left = facing is >= 2 and <= 5;

        if (forward) DrawArmEquipment(r, facing, h);
        if (left) DrawArmEquipment(r, facing, h);

        string chest = h.Gear["Chest"];
        bool longGarment = chest != null && IsLongGarment(chest);
        // With legwear or a long garment only the top 46% is drawn, plus bare feet from 0.8 or 0.9
        // down when unshod, leaving the middle to the clothing; boots alone cut the body at 0.9.
        if (h.Gear["Legs"] != null || longGarment)
        {
            DrawFittedSegment(body, facing, 0, .46f, r);
            if (h.Gear["Feet"] == null) DrawFittedSegment(body, facing, longGarment ? 0.8f : 0.9f, 1, r);
        }
        else if (h.Gear["Feet"] != null)
            DrawFittedSegment(body, facing, 0, 0.9f, r);
        else
            DrawFittedSegment(body, facing, 0, 1, r);
        // Item1 is the atlas key and Item2 the tint; boots are drawn only when feet gear is
        // equipped and that texture is loaded.
        var bootMaterial = ItemizationMaterial(h, "Feet", "rig-boots-v5", "boots");
        if (h.Gear["Feet"] != null && campaignArt.TryGetValue(bootMaterial.Item1, out var boots))
            DrawFittedBoots(h, r, facing, boots, bootMaterial.Item2);
        DrawModularClothing(r, facing, h);
        // Redrawing the top 19% after the clothing puts the head back over the collar.
        DrawFittedSegment(body, facing, 0, .19f, r);
        DrawForegroundArms(h, r, facing);
        // The near arm was drawn again over the clothing, so its sleeve and bracer go on top of it.
        DrawArmEquipment(r, facing, h);
        string mainHand = h.Gear["Main hand"];
        // The first seven registered item keys pulse: opacity 0.1 plus or minus 0.04 at three
        // radians per second, radius 13% of the box height, centred on the main grip.
        if (mainHand != null && IgnarethIllustrations.ItemKeys.Take(7).Contains(mainHand))
        {
            float glow = .1f + .04f * MathF.Sin((float)uiTime * 3);
            Halo(new(r.X + mainGrip.X * r.Width, r.Y + mainGrip.Y * r.Height), r.Height * .13f, Color.OrangeRed * glow);
        }
        if (!forward) DrawArmEquipment(r, facing, h);
        if (!left) DrawArmEquipment(r, facing, h);
        if (h.Gear["Main hand"] is "stillstorm-wraps" or "magmafist-wraps") DrawTrainingWraps(r, facing, true, h);
        else if (h.Gear["Main hand"] == "wraps") DrawTrainingWraps(r, facing, false, h);
        // Wrapped fists hide the gloved hands unless hand gear is worn; the off hand is never
        // drawn while a shield is carried.
        if (h.Gear["Main hand"] is not ("wraps" or "stillstorm-wraps" or "magmafist-wraps") || h.Gear["Hands"] != null)
        {
            if (!forward || h.Gear["Hands"] != null) DrawGlovedHand(h, r, facing, mainGrip, true);
            if (!h.HasShield && (!left || h.Gear["Hands"] != null)) DrawGlovedHand(h, r, facing, offGrip, false);
        }
        if (h.Gear["Head"] != null) DrawItemizationHead(h, r, facing);
        // Ring index 11 sits at the off-hand grip, 2.5% of the box height tall.
        if (h.Gear["Ring"] != null) RigAccessory(11, r, offGrip, new(.5f, .5f), .025f, facing);

        // The slice from..to (0..1) of the body frame, hooded head included (DrawTorsoTexture).
        void DrawFittedSegment(string atlas, int side, float from, float to, Rectangle bounds)
        {
            var rig = new RigSprite { body = atlas, h = h, r = bounds, facing = side };
            DrawTorsoTexture(from, to, ref rig);
        }
        // Drawn over the clothing: the near arm baked by ForegroundArms, the held weapons, then the
        // hands that grip them.
        void DrawForegroundArms(Adventurer hero, Rectangle bounds, int side)
        {
            var rig = new RigSprite { body = body, h = hero, r = bounds, facing = side, mainGrip = mainGrip, offGrip = offGrip, liveEffects = liveEffects };
            if (ForegroundArms(body, false) is { } arms)
                sprites.Draw(arms, bounds, new Rectangle(side % 4 * arms.Width / 4, side / 4 * arms.Height / 2, arms.Width / 4, arms.Height / 2), Color.White * actorOpacity);
            DrawSelectedWeapon(ref rig);
            DrawSelectedOffWeapon(ref rig);
            if (hero.Gear["Main hand"] != null) DrawArmTexture(mainGrip, ref rig);
            if (hero.Gear["Off hand"] != null && !hero.HasShield) DrawArmTexture(offGrip, ref rig);
        }
    }

    /// <summary>
    /// Height is the weapon's size as a fraction of body height, default 0.57. Pivot is the point
    /// of the sprite placed on the socket, bottom-centre by default. Later checks override earlier
    /// ones. For a 305-pixel body, a 0.57 height and a 400-pixel source, scale comes to about
    /// 0.435.
    /// </summary>
    private void DrawRegisteredWeapon(IllustrationCut cut, Rectangle body, Vector2 socket, string id, bool shield, int facing)
    {
        cut = IgnarethCleanCut(cut);
        if (!campaignArt.TryGetValue(cut.Atlas, out var tex)) return;
        var source = IllustrationSource(cut, tex);
        bool crossedShortWeapon = id is "silver-rapier" or "moon-dagger";
        float height = id == "rusty-dagger" ? .29f : id == "worn-spear" ? .8f : id == "battered-club" ? .43f : id == "worn-bow" ? .58f : id == "chipped-axe" ? .5f : id == "oak-buckler" ? .3f : id == "bulwark-shield" ? .5f : id == "dawn-shield" ? .43f : id == "oathkeeper-aegis" ? .46f : id == "star-memory" ? .57f : id == "dawns-morrow" ? .38f : id == "veil-covenant" ? .34f : id == "nightglass-fang" ? .32f : id == "moon-dagger" ? .29f : id == "returning-axe" ? .48f : id == "returning-hammer" ? .47f : .57f;
        // Crossed short blades hang from a pivot near their top and are turned half a circle.
        Vector2 pivot = shield ? new(.5f, .3f) : new(id == "returning-axe" ? .39f : .5f, crossedShortWeapon ? .22f : .81f);
        float angle = crossedShortWeapon ? MathF.PI : 0;
        if (id is "dawns-morrow" or "star-memory" or "veil-covenant") { pivot = id == "star-memory" ? new(.51f, .49f) : new(.27f, .76f); angle = -MathF.PI / 4; }
        else if (id == "nightglass-fang") { pivot = new(.8f,.16f); angle = -MathF.PI / 5; }
        if (id == "nighttide-longsword") { pivot = new(.23f, .81f); angle = -MathF.PI / 4; height = .34f; }
        if (id == "worn-spear") pivot = new(.5f, .62f);
        if (id == "worn-bow") pivot = new(.5f, .5f);
        // The first six registered item keys share one diagonal pose, with staffs and scepters
        // pivoting near their middle.
        if (IgnarethIllustrations.ItemKeys.Take(6).Contains(id))
        {
            pivot = new(.23f, .79f); angle = -MathF.PI / 4;
            height = id == "emberfang" ? .31f : id == "flameforged-greatsword" ? .59f : id is "everburning-staff" or "cinderbrand-scepter" ? .58f : .43f;
            if (id is "everburning-staff" or "cinderbrand-scepter") pivot = new(.48f, .54f);
        }
        // Mirroring flips the pivot's X and negates the angle, so the grip stays on the socket.
        bool flip = facing >= 5; if (flip) { pivot.X = 1 - pivot.X; angle = -angle; }
        Vector2 origin = new(body.X + socket.X * body.Width, body.Y + socket.Y * body.Height);
        float scale = body.Height * height / source.Height;
        sprites!.Draw(tex, origin, source, Color.White * actorOpacity, angle, new(source.Width * pivot.X, source.Height * pivot.Y), scale, flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0);
    }

    private void DrawGlovedHand(Adventurer hero, Rectangle body, int facing, Vector2 socket, bool mainHand)
    {
        var lookup = ItemizationMaterial(hero, "Hands", "rig-hands-v14", "hands");
        var atlas = lookup.Item1;
        if (!campaignArt.TryGetValue(atlas, out var tex)) return;
        // Each 384 by 512 facing cell holds two 192-wide hands, and facings 4 and 5 swap which
        // half is the main hand: facing 5 main hand reads x 576, y 512.
        int variant = facing is >= 4 and <= 5 ? 1 : 0, sourceIndex = mainHand ? variant : 1 - variant;
        var cut = new IllustrationCut(atlas, facing % 4 * 384 + sourceIndex * 192, facing / 4 * 512, 192, 512, 1536, 1024);
        var source = IllustrationSource(cut, tex);
        // The main hand is 8.2% of body height and the off hand 7.2%, width keeps the source
        // aspect, and the result is centred on the socket; Math.Max keeps at least one pixel.
        float height = body.Height * (mainHand ? .082f : .072f), width = height * source.Width / source.Height;
        var target = new Rectangle((int)(body.X + socket.X * body.Width - width / 2), (int)(body.Y + socket.Y * body.Height - height / 2), Math.Max(1, (int)width), Math.Max(1, (int)height));
        sprites!.Draw(tex, target, source, lookup.Item2 * actorOpacity);
    }
    private void DrawRigHood(Rectangle body, int facing)
    {
        if (!campaignArt.TryGetValue("rig-hood-v14", out var texture)) return;
        var cut = new IllustrationCut("rig-hood-v14", facing % 4 * 384, facing / 4 * 512, 384, 512, 1536, 1024);
        var source = IllustrationSource(cut, texture);
        sprites!.Draw(texture, HoodPlacement(body, source, facing), source, Color.White * actorOpacity);
    }

    /// <summary>
    /// Centre is a per-facing horizontal fraction of the body. The hood is 24.5% of body height and
    /// starts slightly above the top edge: for a 305-pixel body it is about 74 pixels tall and 1
    /// pixel higher.
    /// </summary>
    private static Rectangle HoodPlacement(Rectangle body, Rectangle source, int facing)
    {
        float centre = facing switch { 0 or 4 => .545f,
            1 => .515f, 2 => .5f, 3 => .505f, 5 => .53f, 6 => .48f, _ => .49f };
        float height = body.Height * .245f, width = height * source.Width / source.Height;
        return new(
            (int)(body.X + centre * body.Width - width / 2),
            body.Y - (int)(body.Height * .006f),
            Math.Max(1, (int)width), Math.Max(1, (int)height));
    }

    /// <summary>
    /// The accessory atlas is a four-by-three grid; index 11 is column 3, row 2. On first use the
    /// cell is trimmed to pixels with alpha above 24, and the rectangle is cached per index in
    /// accessoryBounds.
    /// </summary>
    private void RigAccessory(int index, Rectangle body, Vector2 socket, Vector2 pivot, float height, int facing)
    {
        if (!campaignArt.TryGetValue("worn-accessories-v4", out var tex)) return;
        if (!accessoryBounds.TryGetValue(index, out var source))
        {
            int w=tex.Width/4,h=tex.Height/3,ox=index%4*w,oy=index/4*h;
            byte[] alpha = ArtworkAlpha(tex);
            int minX=w,minY=h,maxX=0,maxY=0;
            for (int y=0;y<h;y++) for (int x=0;x<w;x++) if (alpha[(oy+y)*tex.Width+ox+x]>24){minX=Math.Min(minX,x);minY=Math.Min(minY,y);maxX=Math.Max(maxX,x);maxY=Math.Max(maxY,y);}
            source = new(ox+minX,oy+minY,maxX-minX+1,maxY-minY+1);
            accessoryBounds[index]=source;
        }
        float drawHeight=body.Height*height;
        Vector2 origin=new(body.X+socket.X*body.Width,body.Y+socket.Y*body.Height);
        // The trimmed sprite scales so its height equals the requested fraction of body height,
        // with the pivot taken as a fraction of the trimmed bounds.
        sprites!.Draw(tex,origin,source,Color.White*actorOpacity,0,new(source.Width*pivot.X,source.Height*pivot.Y),drawHeight/source.Height,facing>=5?SpriteEffects.FlipHorizontally:SpriteEffects.None,0);
    }
}
