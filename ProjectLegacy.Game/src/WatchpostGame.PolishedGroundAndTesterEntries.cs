/*
 * Draws custom terrain for campaign map tiles and builds the game-master tester menu lists.
 * PolishedGround checks map and ground rules in priority order and hands each tile to shared
 * helpers (QuietGround, LiquidTexture, marsh water), which crop a region of a campaignArt sheet
 * and pass it to SeamlessTerrain. Doors and lair landmarks are placed as cuts from illustration
 * sheets, chosen by neighbouring tiles and visibility. The tester half turns testerCategory,
 * testerGroup and testerSearch into an entry array, gating each entry through EntryCapability and
 * AllowsTool, and maps indexes to fixed screen boxes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns true when the tile was handled here and false when no rule matched. The first
    /// matching rule wins, so a timber crossing beats dark land, and dark land beats toxic pools,
    /// water and every depth-specific floor.
    /// </summary>
    bool PolishedGround(Region map, Tile t, Rectangle r, Ground g)
    {
        if (map.TimberCrossing(t, out bool narrow)) { DrawTimberCrossing(map, t, r, narrow); return true; }
        if (map.DarkLand && g is not (Ground.Wall or Ground.Tree or Ground.Rock or Ground.Pillar)) {
            if (campaignArt.TryGetValue("dark-ground-v14", out var darkGround)) {
                int cell = darkGround.Width / 2;
                // Picks a cell of the 2x2 sheet: grass or water gives 2, depth 19 or 34 gives 1, a
                // path gives 3, and anything else gives 0. Column is variant % 2 and row is
                // variant / 2, so variant 3 crops at (cell, cell).
                int variant = g == Ground.Grass || g is Ground.Water or Ground.DeepWater ? 2
                    : map.Depth is 19 or 34 ? 1 : g == Ground.Path ? 3 : 0;
                SeamlessTerrain(darkGround, new(variant % 2 * cell, variant / 2 * cell, cell, cell), t, r, Color.White);
                // The darkening wash is lighter on variant 2 (0.18 alpha) than on the others
                // (0.48).
                Fill(r, new Color(19, 16, 29) * (variant == 2 ? 0.18f : 0.48f));
            }
            // Returns true even when the art is missing, so the tile is left undrawn and no later
            // rule runs.
            return true;
        }
        if (g == Ground.ToxicPool) { LiquidTexture(0, t, r, Color.White); Fill(r, new Color(36, 16, 13) * 0.25f); return true; }
        // On mire land, plain grass is also drawn as marsh water.
        if (g is Ground.Water or Ground.DeepWater || (map.MireLand && g == Ground.Grass)) {
            DrawMarshWater(map, t, r, g); return true;
        }
        // Depths 11 and 12 use quiet variant 3 for every ground except walls, trees, rocks and
        // pillars.
        if (map.Depth is 11 or 12 && g is not (Ground.Wall or Ground.Tree or Ground.Rock or Ground.Pillar)) {
            QuietGround(3, t, r); return true;
        }
        if (g == Ground.ShopFloor) { QuietGround(3, t, r); return true; }
        if (map.Depth == 16 && (g == Ground.Plaza || g == Ground.Floor || g == Ground.Carpet || g == Ground.DoorClosed || g == Ground.DoorOpen))
        { QuietGround(0, t, r); return true; }
        if (map.Depth == 15 && (g == Ground.Plaza || g == Ground.Road || g == Ground.Path)) {
            QuietGround(2, t, r); return true;
        }
        if (map.Depth == 17 && (g == Ground.Plaza || g == Ground.Floor || g == Ground.Carpet))
        { QuietGround(2, t, r, new Color(154, 164, 149)); return true; }
        if (map.Depth is 2 or 4 && (g == Ground.Plaza || g == Ground.Floor || g == Ground.Carpet || g == Ground.DoorOpen || g == Ground.DoorClosed))
        { QuietGround(1, t, r); return true; }
        return false;
    }
    void DrawMarshWater(Region map, Tile t, Rectangle r, Ground ground)
    {
        // Grass counts as water here too, so marsh next to grass gets no shore edge.
        bool Water(Tile p) { var g = map.At(p); return g == Ground.Grass || g is Ground.Water or Ground.DeepWater; }
        QuietGround(map.Depth == 16 ? 0 : 2, t, r);
        // The flags test X-1, X+1, Y-1 and Y+1 in that order and become mask bits 1, 2, 4 and 8.
        bool n = Water(new(t.X - 1, t.Y)), e = Water(new(t.X + 1, t.Y)), s = Water(new(t.X, t.Y - 1)), w = Water(new(t.X, t.Y + 1));
        // Example: water only at X-1 and Y+1 gives 1 | 8 = 9.
        int mask = (n ? 1 : 0) | (e ? 2 : 0) | (s ? 4 : 0) | (w ? 8 : 0);
        // With live profiling the fade is computed per subcell every frame. Otherwise a prebaked
        // shore is looked up by tile position mod 3, mask and deep flag, and nothing is drawn if
        // the key is absent. The double modulo keeps negatives in 0..2, so -1 maps to 2.
        if (profileLiveTerrain)
            DrawMarshOverlay(t, r, ground == Ground.DeepWater, mask);
        else if (shoreCache.TryGetValue(((t.X % 3 + 3) % 3, (t.Y % 3 + 3) % 3, mask, ground == Ground.DeepWater), out var shore))
            sprites!.Draw(shore, r, Color.White);
        // Only fully surrounded tiles get the faint ripple, which drifts up to 4 px with uiTime
        // and is phase-shifted by X.
        if (n && e && s && w) {
            var wave = (int)(Math.Sin(uiTime * 0.28 + t.X) * 4);
            DrawLine(new(r.X + 18 + wave, r.Y + 34), new(r.X + 42 + wave, r.Y + 34), new Color(139, 163, 135) * 0.12f);
        }
    }
    void DrawMarshOverlay(Tile t, Rectangle r, bool acid, int mask)
    {
        bool north = (mask & 1) != 0, east = (mask & 2) != 0, south = (mask & 4) != 0, west = (mask & 8) != 0;
        var shallow = acid ? new Color(45, 75, 29) : new Color(26, 52, 49);
        // Splits the tile into 16x16 subcells. Each clear mask bit fades strength to 0 over the
        // three subcells nearest that side. Example: x = 0 with bit 1 clear gives 0.5 / 3 ≈ 0.167,
        // which the smoothstep turns into about 0.074.
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++) {
                float strength = 1;
                if (!north) strength = Math.Min(strength, (x + .5f) / 3);
                if (!east) strength = Math.Min(strength, (15.5f - x) / 3);
                if (!south) strength = Math.Min(strength, (y + .5f) / 3);
                if (!west) strength = Math.Min(strength, (15.5f - y) / 3);
                strength = Math.Clamp(strength, 0, 1);
                strength = strength * strength * (3 - 2 * strength);
                // Both edges come from integer division, so the subcells tile the rectangle with
                // no gaps. With width 60, x = 0 spans 0..3 and x = 1 spans 3..7.
                var cell = new Rectangle(r.X + x * r.Width / 16, r.Y + y * r.Height / 16,
                    (x + 1) * r.Width / 16 - x * r.Width / 16, (y + 1) * r.Height / 16 - y * r.Height / 16);
                // The subcell indices are forwarded through LiquidTexture to SeamlessTerrain along
                // with the tile.
                LiquidTexture(1, t, cell, (acid ? new Color(151, 196, 99) : Color.White) * strength, x, y);
                Fill(cell, shallow * (.22f * strength));
            }
    }
    /// <summary>
    /// Calm floor from the 2x2 quiet-ground sheet: variants 0 and 1 are the top row, 2 and 3 the
    /// bottom, each baked as a seamless tile by BakeTerrain.
    /// </summary>
    void QuietGround(int variant, Tile tile, Rectangle r, Color? tint = null)
    {
        // With the sheet missing, nothing is drawn, though callers still report the tile as
        // handled.
        if (!campaignArt.TryGetValue("quiet-ground-v13", out var art)) return;
        int width = art.Width / 2, height = art.Height / 2;
        SeamlessTerrain(art, new(variant % 2 * width, variant / 2 * height, width, height), tile, r, tint ?? Color.White);
    }
    void LiquidTexture(int index, Tile tile, Rectangle r, Color tint, int subX = -1, int subY = -1)
    {
        if (!campaignArt.TryGetValue("water-lava-v13", out var art)) return;
        int cell = art.Width / 2;
        // Index selects the left or right half of the sheet, each at full height.
        SeamlessTerrain(art, new(index * cell, 0, cell, art.Height), tile, r, tint, subX, subY);
    }
    void DrawFittedDoor(Tile t, Rectangle r)
    {
        Region map = campaign.Map;
        // A door counts as vertical only when walls lie at both Y-1 and Y+1. Bit 1 of doorOption
        // picks the open column and bit 2 the vertical row of the 1254-pixel 2x2 door sheet.
        bool vertical = map.At(new(t.X, t.Y - 1)) == Ground.Wall && map.At(new(t.X, t.Y + 1)) == Ground.Wall;
        int doorOption = (vertical ? 2 : 0) + (map.At(t) == Ground.DoorOpen ? 1 : 0);
        IllustrationCut door = new("doors-v13", doorOption % 2 * 627, doorOption / 2 * 627, 627, 627, 1254, 1254);
        // Vertical doors are drawn 48 px wide at offset 18, horizontal ones 74 px wide at offset
        // 3, and both rise 8 px above the tile.
        Illustration(door, new(r.X + (vertical ? 18 : 3), r.Y - 8, vertical ? 48 : 74, 88));
    }
    void DrawLairDetails()
    {
        CampaignWorld c = campaign;
        // Runs only at depth 4, and not at all if any prop uses art 1103.
        if (c.Depth != 4 || c.Map.Props.Any(p => p.Art == 1103)) return;
        foreach (var room in c.Map.Rooms.Where(r => r.FloorStyle is 6 or 7)) {
            var centre = new Tile(room.X + room.Width / 2, room.Y + room.Height / 2);
            // Only rooms whose centre tile is currently visible get a landmark.
            if (!c.Visible.Contains(centre)) continue;
            var p = CampaignPoint(centre);
            Illustration(new("landmarks-v13", 512, 512, 512, 512, 1536, 1024), new(p.X - 50, p.Y - 20, 170, 110));
        }
    }
    /// <summary>
    /// Any depth not listed falls into "GM sanctuaries".
    /// </summary>
    static string GmRegionGroup(int depth) => depth switch {
        0 or 1 or 2 or 3 or 4 or 5 or 6 or 7 or 13 or 14 or 23 or 24 or 31 => "Asterfall",
        20 or 32 => "Greywind March",
        8 or 9 or 10 or 11 or 12 or 25 or 26 => "Frostmere",
        15 or 16 or 17 => "Mireveil",
        18 or 19 or 33 or 34 => "Nocturne",
        27 or 28 or 29 or 30 => "Ignareth",
        _ => "GM sanctuaries"
    };
    /// <summary>
    /// The grouping key depends on the category: region for areas and mobs, item slot for items,
    /// fixed buckets for category 3, and another fixed bucket set for the remaining tools.
    /// </summary>
    string GmEntryGroup(TesterEntry e) => testerCategory switch {
        0 or 1 => GmRegionGroup(e.Region),
        2 => Catalog.Items[e.Id].Slot,
        3 => e.Id is "heal" or "die" or "new hero" ? "Character state"
            : e.Id is "level" or "mastery" or "skills" ? "Progression" : "Equipment & supplies",
        _ => e.Id is "gm" or "hide" or "fog" ? "Presence & visibility" : e.Id.StartsWith("pace") ? "World timing"
            : e.Id == "heal-target" ? "Selected target" : "Travel shortcuts",
    };
    /// <summary>
    /// Category buttons stack vertically, 51 px apart.
    /// </summary>
    static Rectangle TesterCategoryBox(int i) => new(170, 204 + i * 51, 188, 42);
    /// <summary>
    /// Category 6 opens when onlineRank is at least 100 or the game is offline. The fallback arm
    /// covers category 4 and any other index.
    /// </summary>
    bool TesterCategoryAllowed(int i) => i switch {
        7 => AllowsTool("supportTravel") || AllowsTool("healPlayer"),
        6 => onlineRank >= 100 || !Online,
        5 => AllowsTool("announce") || AllowsTool("shutdown"),
        0 => AllowsTool("teleport"),
        1 or 3 => AllowsTool("worldTools"),
        2 => AllowsTool("grantItems"),
        _ => new[] { "guideMode", "hideSelf", "invulnerable", "survey", "alterPace", "worldTools" }.Any(AllowsTool),
    };
    /// <summary>
    /// Category 1 keeps one entry per depth, mob kind and boss name (empty for non-bosses),
    /// choosing the lowest-level mob of each.
    /// </summary>
    TesterEntry[] TesterEntries()
    {
        CampaignWorld c = campaign;
        IEnumerable<TesterEntry> entries = testerCategory switch {
            0 => c.Regions.Select(r => new TesterEntry(r.Name, "area", r.Depth, -1)),
            1 => c.Regions.SelectMany(r => r.Mobs.Select(m => (r.Depth, m)))
                .GroupBy(p => (p.Depth, p.m.Kind, p.m.NamedBoss ? p.m.Name : ""))
                .Select(g => g.OrderBy(p => p.m.Level).First())
                .Select(p => new TesterEntry($"{p.m.Name} · L{p.m.Level}", "mob", p.Depth, p.m.Id))
                .OrderBy(e => e.Label),
            2 => Catalog.Items.Values.Where(i => !i.Id.Contains('#')).OrderBy(i => i.Name).Select(i => new TesterEntry(i.Name, i.Id, -1, -1)),
            3 => new[] { "heal", "level", "mastery", "coins", "supplies", "skills", "scrolls", "backpack", "armory", "rares", "hides", "lantern", "die", "new hero" }
                .Select(id => new TesterEntry(id.ToUpperInvariant(), id, -1, -1)),
            _ => new[] {
                new TesterEntry((c.GuideMode ? "Guide mode: ON" : "Guide mode: OFF"), "guide", -1, -1),
                new TesterEntry((c.GameMasterMode ? "GM: ON" : "GM: OFF"), "gm", -1, -1),
                new TesterEntry((c.RevealMap ? "Map survey: ON" : "Map survey: OFF"), "fog", -1, -1),
                new TesterEntry("Fast turns · 0.5 seconds" + (c.Turn == .5 ? " · ACTIVE" : ""), "pace .5", -1, -1),
                new TesterEntry("Quick turns · 1 second" + (c.Turn == 1 ? " · ACTIVE" : ""), "pace 1", -1, -1),
                new TesterEntry("Standard turns · 2 seconds" + (c.Turn == 2 ? " · ACTIVE" : ""), "pace 2", -1, -1),
                new TesterEntry("Asterfall town", "town", -1, -1), new TesterEntry("Thornwatch · Greywind", "thornwatch", -1, -1), new TesterEntry("Willowcross outpost", "willowcross", -1, -1), new TesterEntry("Lanternwake", "lanternwake", -1, -1),
                new TesterEntry("Dragon's lair", "lair", -1, -1), new TesterEntry("Shore / swimming", "shore", -1, -1)
            },
        };
        if (testerCategory == 4) entries = entries.Concat(new[] { new TesterEntry("Heal selected target", "heal-target", -1, -1),
                new TesterEntry("The Astral Seat", "sanctuary", -1, -1), new TesterEntry("Return to previous location", "return-location", -1, -1) });
        if (testerCategory == 4) entries = entries.Prepend(new TesterEntry((c.HiddenFromPlayers ? "SHOW SELF · currently hidden" : "HIDE SELF · currently visible"), "hide", -1, -1));
        if (testerCategory == 4)
        {
            string[] common = { "hide", "gm", "fog", "heal-target", "sanctuary", "return-location" };
            // Ids in common sort first in array order, and all others get 99. OrderBy is stable,
            // so those keep their relative order.
            entries = entries.OrderBy(e => { int i = Array.IndexOf(common, e.Id); return i < 0 ? 99 : i; });
        }
        entries = entries.Where(e => AllowsTool(EntryCapability(e))).ToArray();
        // With no search in categories 0–2, the list is browsed by group instead of flattened.
        if (testerSearch.Length == 0 && testerCategory <= 2)
        {
            // Before a group is chosen, groups with more than two members collapse into one
            // "group:" drill-in entry, smaller groups are listed inline, and all are sorted by
            // key.
            if (testerGroup.Length == 0)
                return entries.GroupBy(GmEntryGroup).OrderBy(g => g.Key)
                    .SelectMany(g => g.Count() > 2
                        ? new[] { new TesterEntry(g.Key + "  >", "group:" + g.Key, -1, -1) }
                        : g.AsEnumerable()).ToArray();
            // Once a group is chosen, only its members remain.
            entries = entries.Where(e => GmEntryGroup(e) == testerGroup);
        }
        // In categories 3 and up, entries gated by worldTools must also pass the command's own
        // test capability when GameCommands reports one. "new hero" is hidden online. The search
        // matches label or id, ignoring case, and an empty search keeps everything.
        return entries.Where(e => AllowsTool(EntryCapability(e))).Where(e => testerCategory < 3 || EntryCapability(e) != "worldTools" || ProjectLegacy.Simulation.Online.GameCommands.TestCapability(e.Id) is not { } cap || AllowsTool(cap))
            .Where(e => !Online || e.Id != "new hero")
            .Where(e => e.Label.Contains(testerSearch, StringComparison.OrdinalIgnoreCase) ||
                        e.Id.Contains(testerSearch, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }
    /// <summary>
    /// Categories 0–2 map to one tool each. For the rest, heal-target depends on what kind of thing
    /// is selected, and unmatched ids fall back to the command's capability or else worldTools.
    /// </summary>
    string EntryCapability(TesterEntry e) => testerCategory switch {
        0 => "teleport",
        1 => "worldTools",
        2 => "grantItems",
        _ => e.Id switch {
            "sanctuary" => "teleport",
            "return-location" => "supportTravel",
            "guide" => "guideMode",
            "heal-target" => selectedKind == SelectedKind.Player ? "healPlayer" : "healCreature",
            "hide" => "hideSelf",
            "gm" => "invulnerable",
            "fog" => "survey",
            _ when e.Id.StartsWith("pace ") => "alterPace",
            _ => ProjectLegacy.Simulation.Online.GameCommands.TestCapability(e.Id) ?? "worldTools"
        }
    };
    /// <summary>
    /// Two-column grid: even indexes at x 382, odd at 747, with rows 60 px apart. Example: i = 3
    /// gives (747, 370).
    /// </summary>
    static Rectangle TesterEntryBox(int i) => new(382 + i % 2 * 365, 310 + i / 2 * 60, 353, 50);
}
