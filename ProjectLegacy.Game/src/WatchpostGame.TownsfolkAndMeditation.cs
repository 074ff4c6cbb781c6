/*
 * Draws the campaign view's residents, creatures, returning-weapon throws, ambient effects and
 * meditation and mining artwork, and stages fixed meditation scenes. A resident passes through a
 * priority chain: origin-site markers are skipped, then herald and meditation art, then royal
 * court cuts, and otherwise a townsfolk sheet cell chosen from profession, service, name and role.
 * Most draw helpers return a bool so the caller can fall back to other art when they decline.
 * Drawing methods only read the campaign and animate from uiTime or Environment.TickCount64.
 * SetupMeditationScene instead changes the campaign, hero and UI state, setting some properties
 * through reflection.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// With no portraitBounds, each art box is placed by fixed pixel offsets from p. Otherwise the
    /// art fills the given portrait rectangle. The order of checks sets priority: herald and
    /// meditation art win over royal art, which wins over the townsfolk sheet.
    /// </summary>
    void DrawTownsperson(Resident n, Point p, Rectangle? portraitBounds = null)
    {
        // Living origin map markers belong in the wilderness, while authored peer
        // guards may still stand wherever the region design places them.
        if (n.Service == Service.OriginSite)
        {
            return;
        }
        if (DrawHerald(n, p, portraitBounds)) return;
        if (DrawMeditationResident(n, p, portraitBounds)) return;
        if (n.Role is "king" or "queen" or "jester")
        {
            // King, queen and jester map to royal cuts 0, 1 and 2. The king gets a larger 96x112
            // box shifted 8 left and 38 up; the other two get 64x96, shifted 8 right and 20 up.
            int index = n.Role == "king" ? 0 : n.Role == "queen" ? 1 : 2;
            Illustration(RoyalArt(index), portraitBounds ?? new Rectangle(p.X + (index == 0 ? -8 : 8), p.Y - (index == 0 ? 38 : 20), index == 0 ? 96 : 64, index == 0 ? 112 : 96));
            return;
        }
        // A profession's enum value is used directly as the sheet cell. Only residents without one
        // fall through to the role and service mapping.
        int artIndex = n.Class is { } profession ? (int)profession : n.Role == "king" ? 11 : n.Service switch
        {
            Service.Trainer => 6, Service.Merchant => 7, Service.Healer => 8,
            Service.Mining => 2, Service.Transport => 10, _ => 9
        };
        // These two professions are forced to cells 5 and 4 whatever their enum number is.
        if (n.Class == Profession.Rogue) artIndex = 5;
        if (n.Class == Profession.MartialArtist) artIndex = 4;
        // Name overrides are applied after the profession cell, so a listed name always replaces
        // it.
        artIndex = n.Name switch
        {
            // Identified roster faces override their generic profession art.
            "Torvin Halbrand" or "Dagny" => 10,
            "Sable" => 5,
            "Maela" => 8,
            "Sage Elowen" or "Sister Meriel" => 1,
            "Edrin / Veilbinder" or "Tomas the courier" or "Torren / Swordsmith" => 10,
            "Root-listener Edda" or "Mae the gardener" => 8,
            "Salt-reader Neri" => 7,
            "Pumpkeeper Sella" => 6,
            "Keeper Isolde" => 3,
            "Waykeeper Aven" => 9,
            "Astronomer Cael" => 2,
            _ => artIndex,
        };
        // Role overrides run last and beat the name table. A soulbinder always gets cell 8; the
        // other two roles pick a cell from Art, and keep the current cell for unknown Art values.
        if (n.Role is "corpse-recovery" or "recovery-companion" or "soulbinder")
            artIndex = n.Role == "soulbinder"
                ? 8 : n.Art switch { "knight" => 0, "rogue" => 5, "healer" => 1, _ => artIndex };
        DrawTownFigure(artIndex, portraitBounds ?? new Rectangle(p.X + 11, p.Y - 16, 58, 90));
    }

    /// <summary>
    /// Source rectangles on one 1536x1024 court sheet: cuts 0-3 on the top row and 4-7 on the
    /// bottom row. Any index above 6 yields the last cut.
    /// </summary>
    static IllustrationCut RoyalArt(int index) =>
        index switch
        {
            0 => new("royal-court-v18", 0, 0, 405, 525, 1536, 1024),
            1 => new("royal-court-v18", 410, 0, 380, 525, 1536, 1024),
            2 => new("royal-court-v18", 800, 0, 310, 525, 1536, 1024),
            3 => new("royal-court-v18", 1140, 0, 396, 525, 1536, 1024),
            4 => new("royal-court-v18", 0, 526, 400, 498, 1536, 1024),
            5 => new("royal-court-v18", 410, 526, 350, 498, 1536, 1024),
            6 => new("royal-court-v18", 780, 526, 320, 498, 1536, 1024),
            _ => new("royal-court-v18", 1120, 526, 416, 498, 1536, 1024)
        };

    void DrawTownFigure(int index, Rectangle box)
    {
        // The townsfolk sheet has four 384-pixel columns and three rows spanning pixels 0-344,
        // 344-688 and 688-1024. For example, index 10 gives column 2 (x 768), row top 688 and
        // height 336. Every index of 8 or more lands on the third row.
        int row = index < 4 ? 0 : index < 8 ? 344 : 688;
        int next = index < 4 ? 344 : index < 8 ? 688 : 1024;
        var cut = new IllustrationCut("townsfolk-v12", index % 4 * 384, row, 384, next - row, 1536, 1024);
        Illustration(cut, box);
    }

    /// <summary>
    /// Boss and Ignareth sprites take priority. A false return means no creature art exists for
    /// this kind, so the caller must draw something else.
    /// </summary>
    bool DrawLivingCreature(Creature m, Point p)
    {
        if (DrawBossSprite(m, p))
        {
            return true;
        }
        if (DrawIgnarethCreature(m, p))
        {
            return true;
        }
        var cut = ContentIllustrations.Creature(m.Kind);
        if (cut == null) return false;
        bool natural = m.Kind is "bear" or "boar" or "bogtoad" or "fenstalker" or "rootboar" or "brinewidow";
        // The art is sized by footprint: Size 3 gives 240x270, and Size 2 gives a fixed 170x194.
        // Smaller creatures use sizes that depend on MidTierNamed and on whether the kind is
        // natural; natural kinds get wider, shorter boxes.
        int width = m.Size >= 3 ? m.Size * 80 : m.Size == 2 ? 170 : m.MidTierNamed ? natural ? 108 : 92 : natural ? 90 : 72;
        int height = m.Size >= 3 ? m.Size * 80 + 30 : m.Size == 2 ? 194 : m.MidTierNamed ? natural ? 94 : 116 : natural ? 76 : 96;
        // The art stands on the bottom of the Size*80 footprint, 6 pixels up, and is centred
        // horizontally on it. For example, a plain Size 1 creature is 72 wide, starts 4 pixels in,
        // and its top is 96 above the feet.
        int feet = p.Y + m.Size * 80 - 6;
        Illustration(cut, new(p.X + (m.Size * 80 - width) / 2, feet - height, width, height));
        return true;
    }

    bool DrawReturningWeapon()
    {
        var w = campaign;
        // Only the four returning weapon effects are drawn here; any other effect key returns
        // false.
        if (w.EffectKey is not ("returning-axe" or "returning-hammer" or "returning-dagger" or "returning-star")) return false;
        var cut = InventoryArtwork.Cut(w.EffectKey);
        if (cut != null) cut = IgnarethCleanCut(cut);
        if (cut == null || !campaignArt.TryGetValue(cut.Atlas, out var art)) return false;
        var from = CampaignPoint(w.EffectFrom); var to = CampaignPoint(w.EffectTo);
        var source = new Vector2(from.X + 40, from.Y + 36); var target = new Vector2(to.X + 40, to.Y + 36);
        // The lerp parameter climbs from 0 to 1 over the first half of u and falls back to 0 over
        // the second, so the weapon goes out and returns. The sine term lifts the path 22 pixels
        // at u=.25 and drops it 22 at u=.75.
        Vector2 Flight(float u) => Vector2.Lerp(source, target, u < .5f ? u * 2 : 2 - u * 2) + new Vector2(0, -MathF.Sin(u * MathF.Tau) * 22);
        // Draw the path as a tapered comet: each segment is still a throw, but
        // the sweep has a weight, reach, and after-image rather than a flat arc.
        float progress = Math.Clamp(1 - (float)w.EffectRemaining / .7f, 0, 1);
        var color = w.EffectKey is "returning-dagger" or "returning-star" ? Color.Silver : Color.DarkOrange;
        // There are eight trail segments, each .015 of the flight long, behind the weapon. Opacity
        // is 1 - trail/10, so the oldest segment is .2 and the newest .9.
        for (int trail = 8; trail > 0; trail--)
        {
            float start = Math.Max(0, progress - trail * .015f);
            DrawLine(Flight(start), Flight(Math.Min(progress, start + .015f)), color * (1 - trail / 10f), 3);
        }
        var box = IllustrationSource(cut, art);
        var weaponCenter = Flight(progress);
        Halo(weaponCenter, 35, color * .35f);
        // The weapon spins three full turns over the flight and is scaled to 48 pixels tall,
        // whatever the atlas cut's size.
        sprites.Draw(art, weaponCenter, box, Color.White, progress * MathF.Tau * 3,
            new Vector2(box.Width / 2f, box.Height / 2f), 48f / box.Height, SpriteEffects.None, 0);
        return true;
    }

    void DrawLivingAtmosphere()
    {
        var w = campaign;
        // Ripples, mire motes, frost, and ward glows are view-local atmosphere:
        // they never decide outcomes or consume deterministic tick randomness.
        for (int y = 0; y < 7; y++) for (int x = 0; x < 9; x++)
        {
            var wTile = CampaignCamera.ToWorld(x * TileSize, y * TileSize);
            if (!w.Visible.Contains(wTile)) continue;
            var g = w.Map.At(wTile); var p = CampaignPoint(wTile);
            // The seed comes from the world tile, not the screen cell, so each effect stays
            // attached to its tile as the camera scrolls.
            int seed = Math.Abs(wTile.X * 73 + wTile.Y * 193);
            if (g is Ground.Water or Ground.DeepWater or Ground.MineFloor)
            {
                // u cycles from 0 to 1 about every 3.1 seconds, phase-shifted per tile. On one
                // tile in three, a ripple grows from radius 3 to 18 while fading out.
                float u = ((float)uiTime * .32f + seed * .017f) % 1;
                if (seed % 3 == 0) Ring(new(p.X + 18 + seed % 43, p.Y + 20 + seed % 39), 3 + u * 15,
                    (g == Ground.MineFloor ? Color.YellowGreen : Color.LightSeaGreen) * (1 - u) * .34f, 1, 1);
            }
            if (w.Map.MireLand || g == Ground.MireSantuary)
            {
                // On one tile in seven, a mote orbits the tile centre, with a pulsing halo and a
                // bright core pixel.
                if (seed % 7 == 0)
                {
                    float u = (float)uiTime * .7f + seed;
                    var mote = new Vector2(p.X + 40 + MathF.Sin(u) * 24, p.Y + 30 + MathF.Cos(u * .6f) * 20);
                    Halo(mote, 9, Color.PaleGreen * (.13f + .12f * MathF.Sin(u * 2)));
                    Fill(new((int)mote.X, (int)mote.Y, 2, 2), Color.LightGoldenrodYellow * .6f);
                }
            }
            // Half of the frost tiles get a short streak that drifts and wraps within a 76-pixel
            // square. Crevasse and drift ground get none.
            if (w.Map.FrostLand && g is not (Ground.DeepCrevasse or Ground.CrevasseCrossing or Ground.Drift) && seed % 2 == 0)
            {
                float u = (float)uiTime;
                var flake = new Vector2(p.X + (seed + u * 13) % 76, p.Y + (seed * 3 + u * 20) % 76);
                DrawLine(flake, flake + new Vector2(-3, 4), Color.AliceBlue * .34f);
            }
        }
        // Props with Art 300, 502 and 702 get a slowly pulsing ward halo. Art 300 uses a larger
        // radius of 115; the others use 85.
        foreach (var prop in w.Map.Props.Where(p => p.Art is 300 or 502 or 702 && w.Visible.Contains(p.Position)))
        {
            var center = CampaignPoint(prop.Position);
            var ward = prop.Art == 300 ? Color.LightSkyBlue : prop.Art == 702 ? Color.MediumAquamarine : Color.Goldenrod;
            Halo(new(center.X + prop.Width * TileSize / 2, center.Y + 15), prop.Art == 300 ? 115 : 85, ward * (.12f + .025f * MathF.Sin((float)uiTime * 3)));
        }
        // While an item is held or warming, a purple glow pulses at the facing's grip point. Three
        // sparks circle it 120 degrees apart on a 13x8 ellipse.
        if (w.Held != null || w.Warming != null)
        {
            var hand = CampaignPoint(w.Position); var grip = MainGrip[w.Facing];
            var center = new Vector2(hand.X + 10 + grip.X * 60, hand.Y + grip.Y * 76);
            Halo(center, 28, Color.MediumPurple * (.3f + .1f * MathF.Sin((float)uiTime * 5)));
            for (int spark = 0; spark < 3; spark++)
            {
                float phase = (float)uiTime * 2 + spark * MathF.Tau / 3;
                var point = center + new Vector2(MathF.Cos(phase) * 13, MathF.Sin(phase) * 8);
                Fill(new((int)point.X, (int)point.Y, 2, 2), Color.LightCyan);
            }
        }
    }

    bool DrawMeditationItem(string key, Rectangle box)
    {
        if (key == "adamantium")
        {
            StandaloneArt("meditation-adamantium-v1", box);
            return true;
        }
        if (key is "adamantium-yttril-necklace" or "adamantium-yttril-necklace-unenchanted")
        {
            StandaloneArt("meditation-necklace-v1", box);
            // A faint twinkle marks only the finished enchanted stone.
            if (key == "adamantium-yttril-necklace")
            {
                double phase = Environment.TickCount64 / 1000.0;
                // Raising the clipped sine to the fifth power gives brief flashes instead of a
                // steady glow. One cycle takes about 2.86 seconds.
                float shimmer = MathF.Pow(Math.Max(0, (float)Math.Sin(phase * 2.2)), 5);
                int x = box.Center.X, y = box.Y + box.Height * 3 / 4;
                // The twinkle is a cross three quarters of the way down the box. Each arm is 1/20
                // of the box width, with a minimum of 2 pixels.
                int arm = Math.Max(2, box.Width / 20);
                Fill(new(x - arm, y, arm * 2 + 1, 1), new Color(150, 225, 255) * shimmer);
                Fill(new(x, y - arm, 1, arm * 2 + 1), Color.White * shimmer);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// These resident art keys are checked before the royal and name mapping in DrawTownsperson, so
    /// they win over both.
    /// </summary>
    bool DrawMeditationResident(Resident npc, Point feet, Rectangle? portrait)
    {
        if (npc.Art == "blue-enchanter")
        {
            StandaloneArt("meditation-enchanter-v1", portrait ?? new(feet.X + 10, feet.Y - 18, 60, 92));
            return true;
        }
        if (npc.Art is "aether-scholar" or "silversmith")
        {
            int index = npc.Art == "silversmith" ? 10 : 7;
            DrawTownFigure(index, portrait ?? new(feet.X + 11, feet.Y - 16, 58, 90));
            return true;
        }
        return false;
    }

    bool DrawMeditationProp(TownProp prop, Point p)
    {
        // Art 1200 is drawn as bones and 1201 as an anvil, each inset 4 pixels per side. The anvil
        // box starts 18 pixels above the tile and ends 4 short of the footprint bottom; the bones
        // end 6 short.
        if (prop.Art is 1200 or 1201)
        {
            bool bones = prop.Art == 1200;
            StandaloneArt(bones ? "meditation-bones-v1" : "meditation-anvil-v1",
                new(p.X + 4, p.Y - (bones ? 0 : 18), prop.Width * TileSize - 8, prop.Height * TileSize + (bones ? -6 : 14)));
            return true;
        }
        return false;
    }

    bool SetupMeditationScene(string scene)
    {
        // Scene names not in MeditationScenes return false and change nothing.
        if (!MeditationScenes.Contains(scene)) return false;
        var w = campaign;
        sidebarTab = 0;
        w.Hero.Gear["Lantern"] = "lantern";
        // LanternFuel has no public setter here, so reflection sets it to 600 before the lantern
        // is lit.
        typeof(Adventurer).GetProperty(nameof(Adventurer.LanternFuel))!.SetValue(w.Hero, 600.0);
        w.LightLantern();
        int depth = 0;
        var desired = new Tile(Left, 55);
        string? resident = null;
        if (scene == "meditation-smith") { depth = 20; desired = new(152, 82); resident = "Dain / Silversmith"; }
        if (scene == "meditation-enchanter") { depth = 15; desired = new(66, 82); resident = "Selene / Enchanter"; }
        if (scene == "meditation-giver") resident = "Miren / Aether Scholar";
        if (scene is "meditation-cave" or "meditation-dark") { depth = 32; desired = new(27, 17); }
        if (scene == "meditation-mouth") { depth = 20; desired = new(30, 35); }
        if (scene == "meditation-exit") { depth = 32; desired = new(6, 30); }
        if (scene == "meditation-bones") { depth = 32; desired = new(30, 13); }
        if (scene == "meditation-warden") { depth = 32; desired = new(42, 9); }
        if (scene == "meditation-atlas") { depth = 32; desired = new(26, 17); }
        var map = w.Regions[depth];
        // For scenes with a named resident, the target becomes the tile just below that resident.
        // Single throws if the name is missing or duplicated on the map.
        if (resident != null)
        {
            var gathering = map.Residents.Single(n => n.Name == resident);
            int standX = gathering.Position.X;
            int standY = gathering.Position.Y + 1;
            desired = new(standX, standY);
        }
        // The search covers every interior tile that is open, not water, chasm or mine floor, and
        // not occupied by a resident or a living mob. Ties on campaign distance are broken by
        // Manhattan distance. First throws if no tile qualifies.
        var position = Enumerable.Range(1, map.Width - 2).SelectMany(x => Enumerable.Range(1, map.Height - 2).Select(y => new Tile(x, y)))
            .Where(t => map.Open(t) && map.At(t) is not (Ground.Water or Ground.Chasm or Ground.DeepWater or Ground.MineFloor) && !map.Residents.Any(n => n.Position == t) && !map.Mobs.Any(m => m.Alive && m.Occupies(t)))
            .OrderBy(t => CampaignWorld.Distance(t, desired)).ThenBy(t => Math.Abs(t.X - desired.X) + Math.Abs(t.Y - desired.Y)).First();
        // Depth and Position are written by reflection. Vision is refreshed below only after both
        // are set, so Visible matches the new spot.
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth))!.SetValue(w, depth);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position))!.SetValue(w, position);
        if (w.RevealMap) w.ToggleSurvey();
        if (scene == "meditation-dark")
        {
            if (w.GameMasterMode) w.ToggleGameMaster();
            w.LightLantern();
        }
        w.RefreshOnlineVision();
        if (scene == "meditation-skills")
        {
            w.Hero.Practice["Meditation"] = SkillProgression.Threshold(19);
            w.Hero.Gear["Necklace"] = "adamantium-yttril-necklace";
            // Mana is set 100 below maximum, floored at 0, so the sheet shows recovery in
            // progress.
            typeof(Adventurer).GetProperty(nameof(Adventurer.Mana))!.SetValue(w.Hero, Math.Max(0, w.Hero.MaxMana - 100));
            // The scene fails loudly if the skill and necklace setup no longer gives a recovery of
            // six per tick.
            if (w.Hero.ManaRecoveryPerTick != 6) throw new InvalidOperationException("Meditation UI fixture must show six mana per tick.");
            modal = "character"; cursorSkills = true; cursorAttributes = false;
        }
        if (scene == "meditation-items")
        {
            // The bag is cleared and refilled with exactly one of each of the four meditation
            // items.
            w.Hero.Bag.Clear();
            foreach (var item in new[] { "adamantium", "yttril", "adamantium-yttril-necklace-unenchanted", "adamantium-yttril-necklace" })
                w.Hero.Bag[item] = 1;
            // Fixed review fixtures must show every equipment artwork's authored
            // predesigned fit, not ask a reviewer to equip invented adventurers.
            w.Hero.Gear["Necklace"] = "adamantium-yttril-necklace";
            modal = "character"; cursorSkills = false; cursorAttributes = false;
        }
        if (resident != null)
        {
            selectedResident = map.Residents.Single(n => n.Name == resident);
            selectedResidentIndex = map.Residents.IndexOf(selectedResident);
            RememberSelection(SelectedKind.Resident, selectedResident.Position);
            sidebarTab = 1;
        }
        if (scene is "meditation-mouth" or "meditation-exit")
        {
            RememberSelection(SelectedKind.Object, scene == "meditation-mouth" ? Region.MourningEntrance : Region.MourningExit);
            sidebarTab = 1;
        }
        if (scene == "meditation-atlas")
        {
            // Every tile on the map is marked explored, so the atlas tab shows the whole map.
            for (int x = 0; x < map.Width; x++) for (int y = 0; y < map.Height; y++) map.Explored.Add(new(x, y));
            sidebarTab = 3;
        }
        Console.WriteLine($"Meditation native view {scene}: {map.Name}, player {position}; recovery {w.Hero.ManaRecoveryPerTick}; visible {w.Visible.Count}.");
        return true;
    }

    bool DrawMiningArtwork(string key, Rectangle rectangle)
    {
        // Only these three keys are handled. Each one draws its "-v9" art, and only yttril adds
        // the animated glints.
        if (key is not ("black-ore" or "yttril" or "nighttide-longsword")) return false;
        CArt($"{key}-v9", rectangle);
        if (key != "yttril") return true;
        double seconds = Environment.TickCount64 / 1000.0;
        var glintPoints = new[] { (.35f, .23f), (.67f, .31f), (.53f, .56f), (.22f, .68f), (.7f, .72f) };
        for (int i = 0; i < glintPoints.Length; i++)
        {
            // Each of the five glints is phase-shifted by 1.67 radians so they flash at different
            // moments. Glints fainter than .02 are skipped.
            float phase = MathF.Pow(Math.Max(0, (float)Math.Sin(seconds * 2.4 + i * 1.67)), 5);
            if (phase < .02f) continue;
            var point = new Point(rectangle.X + (int)(rectangle.Width * glintPoints[i].Item1),
                                  rectangle.Y + (int)(rectangle.Height * glintPoints[i].Item2));
            // Each glint's arm is 1/22 of the rectangle width, with a minimum of 2 pixels. A blue
            // ring sits just outside the cross.
            int arm = Math.Max(2, rectangle.Width / 22);
            Ring(new(point.X, point.Y), arm + 1, new Color(40, 120, 255) * (.4f * phase), 1, 2);
            Fill(new(point.X - arm, point.Y, arm * 2 + 1, 1), new Color(160, 225, 255) * phase);
            Fill(new(point.X, point.Y - arm, 1, arm * 2 + 1), Color.White * phase);
        }
        return true;
    }
}
