/*
 * Loads spell art, generates ground and glow textures in code, and draws the backdrop, resource
 * bars, spellbook, missile effects and moving area effects. It also fits armour, bracer and wrap
 * sprites onto a hero's arm joints. Arm pieces start from FittedArm joint positions.
 * PrepareLimbPiece cuts, clips and caches a texture for each facing and side, and DrawLimbPiece
 * rotates and stretches a source segment onto the joint segment. Halo draws the glow texture that
 * LoadVisualAssets creates, and the limbPieces and campaignArt caches are shared between
 * preparation and drawing.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using Campaign = ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game
{
    public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
    {
        void LoadVisualAssets()
        {
            // Each name needs a matching PNG under Content beside the executable; File.OpenRead
            // throws on a missing file, which stops loading at that name.
            foreach (string name in new[]
                { "bolt", "mend", "aegis", "missile", "portrait" })
            {
                string path = Path.Combine(AppContext.BaseDirectory,
                    "Content", name + ".png");
                using Stream stream = File.OpenRead(path);
                // The stream is disposed at the end of each iteration, after FromStream has read
                // it.
                visualAssets[name] = Texture2D.FromStream(GraphicsDevice, stream);
            }
            // The ground texture is a vertical gradient plus a small noise term for each texel.
            var ground = new Texture2D(GraphicsDevice, 128, 128);
            var texels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Mixes x and y, keeps the low three bits (0..7) and divides by 3, so noise is
                    // 0, 1 or 2.
                    int noise = ((x * 73856093 ^ y * 19349663) & 7) / 3;
                    // Top rows are lightest: y=0 gives 3 and y=127 gives 0, so shade spans 0..5
                    // with noise; y=0 with noise 2 yields Color(36, 30, 26).
                    int shade = (127 - y) / 32 + noise;
                    texels[y * 128 + x] = new Color(31 + shade, 25 + shade, 21 + shade);
                }
            ground.SetData(texels);
            visualAssets["ui-leather"] = ground;
            // A radial falloff with squared alpha: near the centre a is about 1, at distance 16
            // a=.5 so the texel is White at .25, and at 32 or beyond it is transparent.
            glow = new Texture2D(GraphicsDevice, 64, 64);
            var halo = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // 31.5 is the exact centre between the middle texels of a 64-wide grid.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f));
                    float a = Math.Clamp(1f - d / 32f, 0, 1);
                    halo[y * 64 + x] = Color.White * (a * a);
                }
            glow.SetData(halo);
        }

        /// <summary>
        /// Only Mend, Aegis and MagicMissile have their own art; every other spell falls through to
        /// the bolt image.
        /// </summary>
        static string SpellAsset(Spell spell) => spell switch
        {
            Spell.Mend => "mend",
            Spell.Aegis => "aegis",
            Spell.MagicMissile => "missile",
            _ => "bolt"
        };

        void Art(string name, Rectangle rect, float opacity = 1) =>
            sprites.Draw(visualAssets[name], rect, Color.White * opacity);

        /// <summary>
        /// Centres a size-by-size square of glow on p; the int casts truncate fractional corners.
        /// </summary>
        void Halo(Vector2 p, float size, Color color) =>
            sprites.Draw(glow, new Rectangle((int)(p.X - size / 2), (int)(p.Y - size / 2),
                (int)size, (int)size), color);

        /// <summary>
        /// Approximates a circle with 64 segments starting at the top (-π/2), running clockwise on
        /// a y-down screen. The loop runs while i &lt; 64*fraction, so 0.5 draws 32 segments and
        /// 0.3 draws 20 (i = 0..19, since 19 &lt; 19.2).
        /// </summary>
        void Ring(Vector2 center, float radius, Color color, float fraction = 1, int width = 2)
        {
            int segments = 64;
            for (int i = 0; i < segments * fraction; i++)
            {
                float a = i * MathF.Tau / segments - MathF.PI / 2;
                float b = (i + 1) * MathF.Tau / segments - MathF.PI / 2;
                DrawLine(center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius,
                    center + new Vector2(MathF.Cos(b), MathF.Sin(b)) * radius,
                    color, width);
            }
        }

        void DrawBackdrop()
        {
            // Two faint warm glows and two concentric gold rings at fixed screen coordinates.
            Halo(new Vector2(1020, 220), 1000, new Color(87, 57, 27) * 0.40f);
            Halo(new Vector2(280, 800), 850, new Color(66, 35, 19) * 0.30f);
            Ring(new Vector2(1030, 450), 430, gold * 0.12f, width: 2);
            Ring(new Vector2(1030, 450), 440, gold * 0.08f, width: 2);
        }

        /// <summary>
        /// Draws a labelled bar for a value on a 0..100 scale; the printed number is truncated, not
        /// rounded.
        /// </summary>
        void Resource(string label, double value, int y, Color color)
        {
            Text(label, 990, y, muted, .70f);
            Text($"{(int)value}", 1185, y, ink, .80f);
            var track = new Rectangle(990, y + 22, 230, 14);
            Fill(track, new Color(5, 12, 20));
            // 228 px at 100 or above, 0 at 0 or below; 50 gives 114.
            int width = (int)(228 * Math.Clamp(value / 100, 0, 1));
            // Three layers: a dimmed body, a full-colour 5 px top band and a 1 px highlight
            // halfway to white.
            Fill(new Rectangle(991, y + 23, width, 12), color * .65f);
            Fill(new Rectangle(991, y + 23, width, 5), color);
            Fill(new Rectangle(991, y + 23, width, 1), Color.Lerp(color, Color.White, .5f));
        }

        void DrawSpellbook()
        {
            // The slot index is cast straight to Spell, so slot i shows the spell whose enum value
            // is i, and the description array must stay in that order.
            for (int i = 0; i < 4; i++)
            {
                var rect = SpellSlot(i);
                var spell = (Spell)i;
                Panel(rect, selectedSpell == spell ? gold : null);
                Art(SpellAsset(spell), new Rectangle(rect.X + 7, rect.Y + 7, 64, 64));
                // Breaking after "Magic" puts that name on two lines beside the 64 px icon.
                Text(WatchpostWorld.SpellName(spell).Replace("Magic ", "Magic\n"),
                    rect.X + 80, rect.Y + 10, gold, .80f);
                Text($"{WatchpostWorld.ManaCost(spell)} mana",
                    rect.X + 80, rect.Y + 51, muted, .70f);
                Text(new[] {
                    "Lightning / 24+ damage", "Healing / 30 vitality",
                    "Ward / absorb 8 per hit", "3 missiles / 20 damage" }[i],
                    rect.X + 8, rect.Y + 78, ink, .65f);
                Text("Double-click to warm", rect.X + 8, rect.Y + 103, muted, .65f);
            }
            Text("Warm for one turn. Release instantly when ready.",
                832, 833, gold, .70f);
        }

        void UpdateGameCursor()
        {
            // The wait cursor wins while the world isn't ready and the player is alive; otherwise
            // a pending target spell shows a crosshair.
            MouseCursor cursor = !world.Ready && world.PlayerHealth > 0
                ? MouseCursor.WaitArrow
                : targetingSpell != null ? MouseCursor.Crosshair : MouseCursor.Arrow;
            // Mouse.SetCursor is called only when the choice differs from activeCursor.
            if (activeCursor == cursor)
                return;
            Mouse.SetCursor(cursor);
            activeCursor = cursor;
        }

        void DrawMissiles()
        {
            if (world.EffectSpell != Spell.MagicMissile || world.SpellFlash <= 0)
                return;
            var origin = Screen(world.EffectOrigin);
            var target = Screen(world.EffectTarget);
            var from = new Vector2(origin.X + 40, origin.Y + 30);
            var to = new Vector2(target.X + 40, target.Y + 35);
            // age grows as SpellFlash falls; at SpellFlash .70 it is 0.
            float age = .70f - (float)world.SpellFlash;
            for (int i = 0; i < 3; i++)
            {
                // Each of three missiles starts .06 after the previous one and needs .46 of age to
                // arrive; at age .30, missile 2 is at (.30-.12)/.46 ≈ .39.
                float progress = Math.Clamp((age - i * .060f) / .46f, 0, 1);
                // Missile 1 flies straight; missiles 0 and 2 bow opposite ways by up to 45 px,
                // peaking mid-flight where sin(πp) is 1.
                Vector2 Position(float p) =>
                    Vector2.Lerp(from, to, p) +
                    new Vector2(0, MathF.Sin(p * MathF.PI) * (i - 1) * 45);
                Vector2 pos = Position(progress);
                // Eight trail halos sample earlier points .025 apart: j=8 is 16 px at .2 opacity,
                // j=1 is 23 px at .9.
                for (int j = 8; j > 0; j--)
                {
                    float tail = MathF.Max(0, progress - j * .025f);
                    Halo(Position(tail), 24 - j, new Color(150, 81, 255) * (1 - j / 10f));
                }
                // The head grows from 38 to 66 px once it reaches the target; the white core is
                // drawn on top.
                Halo(pos, progress < 1 ? 38 : 66, new Color(178, 126, 255));
                Halo(pos, 13, Color.White);
            }
        }

        void DrawModularClothing(Rectangle body, int facing, Campaign.Adventurer h)
        {
            // Legs are drawn before the chest garment, and a missing chest item ends the method
            // after the legs.
            string? legs = h.Gear["Legs"];
            if (legs != null)
            {
                string? family = Campaign.Catalog.Items[legs].Appearance;
                // A family atlas is used only if that texture is loaded; otherwise mail legs and
                // all other legs use the generic atlases.
                string atlas = family != null && campaignArt.ContainsKey($"rig-{family}-legs-v11")
                    ? $"rig-{family}-legs-v11"
                    : legs == "mail-legs" ? "rig-mail-legs-v7" : "rig-legs-v7";
                FittedGarment(atlas, body, facing, true, false, Color.White, h);
            }
            string? chest = h.Gear["Chest"];
            if (chest is null) return;
            var kind = ChestTemplate(chest);
            FittedGarment(kind.Atlas, body, facing, false, kind.Long, kind.Tint, h);
        }

        void DrawArmEquipment(Rectangle body, int facing, Campaign.Adventurer hero)
        {
           // Arms and bracers are separate slots, each drawn only when equipped, arms first.
           if (hero.Gear["Arms"] is { } arms)
           {
                var fallback = ItemizationMaterial(hero, "Arms",
                    "rig-arms-v7", "arms");
                // Arm coverage is drawn as upper-arm pieces, and mail arms override the material
                // tint.
                DrawArmParts(fallback.Art, body, facing, false,
                    arms == "mail-arms" ? new Color(151, 174, 193) : fallback.Tint,
                    hero);
           }
           if (hero.Gear["Bracers"] is { } bracers)
           {
               string? bracerFamily = Campaign.Catalog.Items[bracers].Appearance;
               // Bracers with an appearance family use their illustration; the others use the
               // generic bracer rig as forearm pieces.
               if (bracerFamily != null)
               {
                    DrawFamilyBracers(bracerFamily, body, facing, hero);
               }
               else
               {
                    DrawArmParts("rig-bracers-v7", body, facing, true,
                        bracers == "steel-bracers" ? new Color(160, 185, 206) : Color.White,
                        hero);
               }
           }
        }

        void DrawFamilyBracers(string family, Rectangle body, int facing,
            Campaign.Adventurer hero)
        {
            // Returns without drawing when the cut or its atlas is missing.
            var cut = Campaign.ContentIllustrations.Armor(family + "-bracers");
            if (cut is null || !campaignArt.TryGetValue(cut.Atlas, out Texture2D? source))
                return;
            Rectangle crop = IllustrationSource(cut, source);
            for (int side = 0; side < 2; side++)
            {
                var arm = FittedArm(hero, facing, side == 0);
                // The left half of the crop goes to the arm FittedArm returns for true, the right
                // half to the other.
                var sideCrop = new Rectangle(crop.X + side * crop.Width / 2, crop.Y,
                    crop.Width / 2, crop.Height);
                sideCrop = IllustrationSource(new Campaign.IllustrationCut(cut.Atlas, sideCrop.X,
                    sideCrop.Y, sideCrop.Width, sideCrop.Height, source.Width,
                    source.Height), source);
                // The 5%–95% uv span below matches 90% of the crop height to the elbow-wrist
                // distance; widthScale then sets the drawn width to armWidth (21 for Body 1, else
                // 25) in the units of the arm points.
                float lengthScale = Vector2.Distance(arm.Elbow, arm.Wrist)
                    / (sideCrop.Height * 0.90f);
                float armWidth = hero.Body == 1 ? 21 : 25;
                // Math.Max keeps a zero-width crop from dividing by zero.
                float widthScale = armWidth / Math.Max(1, sideCrop.Width * lengthScale);
                DrawLimbPiece(source, sideCrop, body, arm.Elbow, arm.Wrist,
                    new Vector2(0.50f, 0.05f), new Vector2(0.50f, 0.95f),
                    Color.White, widthScale);
            }
        }

        void DrawArmParts(string key, Rectangle body, int facing, bool forearm,
            Color tint, Campaign.Adventurer hero)
        {
            // Returns silently when the atlas isn't loaded.
            if (!campaignArt.TryGetValue(key, out Texture2D? texture))
                return;
            var pair = new[] { FittedArm(hero, facing, true), FittedArm(hero, facing, false) };
            // Side 0 is the arm with the smaller wrist X, and that index picks the atlas half in
            // PrepareLimbPiece.
            var ordered = pair[0].Wrist.X < pair[1].Wrist.X
                ? new[] { pair[0], pair[1] } : new[] { pair[1], pair[0] };
            for (int side = 0; side < 2;side++)
            {
                // At facings 2 and 6 only one upper arm is drawn; forearms are always drawn on
                // both sides.
                if (!forearm && (facing == 2 || facing == 6) && side == 1)
                    continue;
                var prepared = PrepareLimbPiece(key, texture, facing, side, forearm);
                var arm = ordered[side];
                // Upper arms span from 10 units above the shoulder to the elbow; forearms span
                // from elbow to wrist.
                DrawLimbPiece(prepared.Texture, prepared.Source, body,
                    forearm ? arm.Elbow : arm.Shoulder - new Vector2(0, 10),
                    forearm ? arm.Wrist : arm.Elbow,
                    prepared.UvA, prepared.UvB, tint, 1);
            }
        }

        (Texture2D Texture, Rectangle Source, Vector2 UvA, Vector2 UvB)
            PrepareLimbPiece(string key, Texture2D texture, int facing, int side, bool forearm)
        {
            // The cache key omits forearm, so a given atlas key must always be prepared with the
            // same forearm flag.
            var cacheKey = (key, facing, side);
            if (limbPieces.TryGetValue(cacheKey, out var cached))
                return cached;
            int vertical = side;
            // The sheet has four 384-wide cells in two 512-high rows, one cell per facing, halved
            // by side; facing 5, side 1 starts at x = 384 + 192 = 576, y = 512. Upper arms at
            // facing 6 reuse facing 2's cell, mirrored.
            int row = !forearm && facing == 6 ? 2 : facing;
            bool mirror = !forearm && facing == 6;
            var cut = new Campaign.IllustrationCut(key, row % 4 * 384 + vertical * 192, row / 4 * 512,
                192, 512, 1536, 1024);
            Rectangle source = IllustrationSource(cut, texture);
            // The table rectangles are in texture pixels, indexed by row and side; row 6 is never
            // read because facing 6 maps to row 2.
            if (!forearm)
            {
                // Isolate the shoulder/humerus limb within each 192x512 cell.
                source = (new[]
                {
                    new[] { new Rectangle(14, 164, 128, 192), new Rectangle(256, 165, 127, 196) },
                    new[] { new Rectangle(414, 160, 145, 203), new Rectangle(658, 166, 125, 200) },
                    new[] { new Rectangle(862, 162, 136, 205), new Rectangle(1004, 206, 66, 163) },
                    new[] { new Rectangle(1146, 164, 152, 204), new Rectangle(1392, 162, 144, 206) },
                    new[] { new Rectangle(0, 595, 137, 198), new Rectangle(235, 593, 145, 201) },
                    new[] { new Rectangle(408, 590, 191, 210), new Rectangle(651, 596, 133, 206) },
                    new[] { Rectangle.Empty, Rectangle.Empty },
                    new[] { new Rectangle(1130, 598, 148, 197), new Rectangle(1358, 589, 178, 208) }
                })[row][vertical];
            }
            // UvA marks where the shoulder (upper arm) or elbow (forearm) lands, and UvB the elbow
            // or wrist, as fractions of the piece.
            Vector2 aBase = forearm
                ? new Vector2(side == 0 ? .82f : .18f, .18f)
                : new Vector2((vertical == 0 ? .68f : .32f), .12f);
            Vector2 bBase = forearm
                ? new Vector2(side == 0 ? .43f : .57f, .55f)
                : new Vector2((vertical == 0 ? .3f : .7f), .96f);
            Texture2D pieceTexture = texture;
            var pieceColors = RigPixels(key);
            var output = new Color[source.Width * source.Height];
            Vector2 a = aBase * new Vector2(source.Width, source.Height);
            Vector2 axis = bBase * new Vector2(source.Width, source.Height) - a;
            for (int y = 0; y < source.Height; y++)
                for (int x = 0; x < source.Width; x++)
                    {
                        // Projects each pixel onto the a→b axis, 0 at a and 1 at b; pixels past
                        // 1.03 (forearm) or 0.96 (upper arm) stay transparent, clipping beyond the
                        // far joint.
                        float coordinate = Vector2.Dot(new Vector2(x, y) - a, axis) / axis.LengthSquared();
                        if (coordinate <= (forearm ? 1.03f : 0.96f))
                            output[y * source.Width + (mirror ? source.Width - x - 1 : x)] =
                                pieceColors[(source.Y + y) * texture.Width + source.X + x];
                    }
            // Mirroring the anchors keeps them on the same pixels of the flipped image.
            if (mirror)
            {
                aBase.X = 1 - aBase.X;
                bBase.X = 1 - bBase.X;
            }
            pieceTexture = new Texture2D(GraphicsDevice, source.Width, source.Height);
            pieceTexture.SetData(output);
            campaignArt[$"fitted-limb-{key}-{facing}-{side}"] = pieceTexture;
            // The returned source covers the whole new texture, not its old atlas position.
            source = new Rectangle(0, 0, source.Width, source.Height);
            var prepared = (pieceTexture, source, aBase, bBase);
            limbPieces[cacheKey] = prepared;
            return prepared;
        }

        /// <summary>
        /// Prebuilds 16 pieces (8 facings × 2 sides) for each loaded atlas in the list; only the
        /// bracer key is prepared as forearms.
        /// </summary>
        void PrepareLimbLayers()
        {
            foreach (var key in new[] { "rig-arms-v7", "itemization-plate-arms",
                "itemization-cloth-arms", "rig-bracers-v7" })
            {
                if (!campaignArt.TryGetValue(key, out Texture2D? texture))
                    continue;
                for (int facing = 0; facing < 8; facing++)
                    for (int side = 0; side < 2; side++)
                        PrepareLimbPiece(key, texture, facing, side,
                            key.Contains("bracers"));
            }
        }

        /// <summary>
        /// Rotates by the difference between the source and destination segment angles and scales
        /// by their length ratio; sourceA as origin pins it to destA. widthScale stretches only the
        /// sprite's own X axis. A 100 px source segment drawn onto a 50 px one scales by 0.5.
        /// </summary>
        void DrawLimbPiece(Texture2D texture, Rectangle source, Rectangle body,
            Vector2 a, Vector2 b, Vector2 uvA, Vector2 uvB, Color tint,
            float widthScale = 1)
        {
            var sourceA = uvA * new Vector2(source.Width, source.Height);
            var sourceB = uvB * new Vector2(source.Width, source.Height);
            var destA = RigPoint(body, a);
            var destB = RigPoint(body, b);
            var sourceVector = sourceB - sourceA;
            var destVector = destB - destA;
            float rotation = MathF.Atan2(destVector.Y, destVector.X) -
                             MathF.Atan2(sourceVector.Y, sourceVector.X);
            float scale = destVector.Length() / sourceVector.Length();
            sprites.Draw(texture, destA, source, tint * actorOpacity, rotation,
                sourceA, new Vector2(scale * widthScale, scale), SpriteEffects.None, 0);
        }

        /// <summary>
        /// 4x4 box average: 1536x1024 becomes 384x256, and rows or columns past a multiple of 4 are
        /// dropped. coverage gets each output texel's averaged alpha. The original is disposed, so
        /// callers must not use it afterwards.
        /// </summary>
        Texture2D PrefilterWrapTexture(Texture2D original, out byte[] coverage)
        {
            var colors = new Color[original.Width * original.Height];
            original.GetData(colors);
            int width = original.Width / 4, height = original.Height / 4;
            var result = new Color[width * height];
            coverage = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    for (int dy = 0; dy < 4; dy++)
                        for (int dx = 0; dx < 4; dx++)
                        {
                            var c = colors[(y * 4 + dy) * original.Width + x * 4 + dx];
                            r += c.R; g += c.G; b += c.B; a += c.A;
                        }
                    result[y * width + x] = new Color(r / 16, g / 16, b / 16, a / 16);
                    coverage[y * width + x] = (byte)(a / 16);
                }
            var texture = new Texture2D(GraphicsDevice, width, height);
            texture.SetData(result);
            original.Dispose();
            return texture;
        }

        void DrawTrainingWraps(Rectangle body, int facing, bool enchanted,
            Campaign.Adventurer hero)
        {
            if (!campaignArt.TryGetValue("rig-wraps-v15", out Texture2D? wraps))
                return;
            for (int side = 0; side < 2; side++)
            {
                // Each 768-wide half of the sheet is fitted to one forearm, elbow to wrist.
                var frame = new Campaign.IllustrationCut("rig-wraps-v15", side * 768, 0,
                    768, 1024, 1536, 1024);
                Rectangle source = IllustrationSource(frame, wraps);
                var arm = FittedArm(hero, facing, side == 0);
                float length = Vector2.Distance(arm.Elbow, arm.Wrist);
                // sprite is the drawn width once the .08–.90 span (82%) matches the forearm
                // length; widthScale brings it to 23 for Body 1, else 27.
                float sprite = source.Width * length / (source.Height * 0.82f);
                float armWidth = hero.Body == 1 ? 23 : 27;
                float widthScale = armWidth / Math.Max(1, sprite);
                // Magmafist wraps in the main hand take precedence over the enchanted tint.
                DrawLimbPiece(wraps, source, body, arm.Elbow, arm.Wrist,
                    new Vector2(side == 0 ? .65f : .35f, .08f),
                    new Vector2(side == 0 ? .65f : .35f, .90f),
                    hero.Gear["Main hand"] == "magmafist-wraps" ? new Color(247, 118, 76) :
                    enchanted ? new Color(181, 223, 233) : Color.White, widthScale);
            }
        }

        /// <summary>
        /// True while any aiming mode is on; CancelActionAim clears all three.
        /// </summary>
        bool AimingAction => abilityCursor != null || orbAiming || rangedAiming;

        void CancelActionAim()
        {
            abilityCursor = null;
            orbAiming = rangedAiming = false;
        }

        bool DrawMovingAreaIcon(string key, Rectangle bounds)
        {
            // Any other key returns false without drawing, leaving it to the caller.
            if (Array.IndexOf(new[] { "area-orb-lightning", "area-orb-poison",
                "area-poison-cloud", "area-whirlwind" }, key) < 0)
                return false;
            Illustration(Campaign.InventoryArtwork.Cut(key), bounds);
            return true;
        }

        void DrawMovingAreas()
        {
            // This local reads campaign and hides the world field used elsewhere in the class.
            var world = campaign;
            if (!campaignArt.TryGetValue("moving-area-effects", out Texture2D? atlas))
                return;
            // Four frames per row: row 0 is poison cloud, row 1 whirlwind.
            const int columns = 4, rows = 2;
            int cellW = atlas.Width / columns, cellH = atlas.Height / rows;
            foreach (var field in world.VisibleSpellFields().Where(
                field => field.Pattern is "poison-cloud" or "whirlwind"))
            {
                bool cloud = field.Pattern == "poison-cloud";
                foreach (var tile in Campaign.MovingAreas.Tiles(field, world.Map)
                    .Where(world.Visible.Contains))
                {
                    var p = CampaignPoint(tile);
                    // Four frames per second, offset per tile so neighbours don't animate in step.
                    float phase = (float)uiTime * 4 + tile.X * .61f + tile.Y * .37f;
                    int frame = (int)phase % columns;
                    // Crossfades into the next frame: phase 6.25 draws frame 2 at .75·.9 and frame
                    // 3 at .25·.9, and after frame 3 comes frame 0.
                    float blend = phase - MathF.Floor(phase);
                    // Clouds get a square slightly larger than the tile; whirlwinds are taller and
                    // raised 24 px.
                    var dest = cloud ? new Rectangle(p.X - 4, p.Y - 4, 88, 88)
                        : new Rectangle(p.X + 1, p.Y - 24, 78, 104);
                    // While ElapsedTicks is 7, the field fades in with its clock's progress
                    // through the tick; otherwise it is fully opaque.
                    float emergence = field.ElapsedTicks == 7
                        ? (float)Math.Clamp(field.Clock / field.TickSeconds, 0, 1) : 1f;
                    sprites.Draw(atlas, dest, new Rectangle(frame * cellW, cloud ? 0 : cellH,
                        cellW, cellH), Color.White * (1 - blend) * .9f * emergence);
                    sprites.Draw(atlas, dest, new Rectangle((frame + 1) % columns * cellW,
                        cloud ? 0 : cellH, cellW, cellH), Color.White * blend * .9f * emergence);
                }
            }
        }
    }
}
