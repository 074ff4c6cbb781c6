/*
 * Maps content keys (weapons, armor, creatures, story landmarks) to a rectangle inside a named
 * atlas image, returned as an IllustrationCut, or null when a key matches nothing. Each public
 * lookup tries its sources in a fixed order and returns the first that hits, so a key present in
 * several tables always resolves to the earliest one. Some keys are answered by
 * IgnarethIllustrations or InventoryArtwork instead of local tables. The rest are parallel arrays,
 * where a key's position in a key array selects the rectangle at the same position in its cut
 * array.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Pixel rectangle within an atlas, together with the full atlas size, so callers can turn it into
/// normalized texture coordinates.
/// </summary>
public sealed record IllustrationCut(
    string Atlas,
    int X,
    int Y,
    int Width,
    int Height,
    int AtlasWidth,
    int AtlasHeight);

public static class ContentIllustrations
{
    public static readonly string[] WeaponKeys =
    [ "returning-axe","returning-hammer","arming-sword","falchion","estoc","silver-rapier","moon-dagger","oak-buckler","dawn-shield","bulwark-shield" ];
    public static readonly string[] CreatureKeys =
    [ "bear","boar","bogtoad","fenstalker","mirewitch","rotguard","bellwraith","ancienttreant" ];
    /// <summary>
    /// Parallel to WeaponKeys by index: entry i is the rectangle for WeaponKeys[i] in a 1536x1024
    /// atlas.
    /// </summary>
    private static readonly (int X, int Y, int W, int H)[] weapons =
    [
        (0,0,320,510),(325,0,285,510),(610,0,310,510),(920,0,310,510),(1230,0,306,510),
        (0,512,310,512),(310,512,300,512),(610,512,310,512),(920,512,315,512),(1235,512,301,512)
    ];
    private static readonly (int X, int Y, int W, int H)[] creatures =
    [
        (0,0,390,425),(390,0,365,425),(755,0,382,418),(1137,0,399,415),
        (0,425,355,599),(355,410,375,614),(730,412,390,612),(1120,410,416,614)
    ];
    public static readonly string[] ClassRelicKeys =
    [ "oathkeeper-aegis","dawns-morrow","star-memory","veil-covenant","nightglass-fang","stillstorm-wraps" ];
    public static readonly string[] DarkCreatureKeys =
    [ "shadehound","hollowknight","gloomweaver","duskmaw","eclipseking","veilwisp" ];
    public static readonly string[] MidTierCreatureKeys =
    [ "brinewidow", "rootboar", "ironwarden", "drownedcaptain" ];
    private static readonly (int X, int Y, int W, int H)[] midTierItems =
    [
        (35,25,430,440), (540,45,485,425), (1070,0,455,490), (35,480,455,530), (510,515,515,495)
    ];
    public static readonly string[] WinterCreatureKeys =
    [ "frostwolf", "icewraith", "icesentinel", "frostcultist", "rimegiant", "crystalspider", "snowgoblin", "frostking" ];
    private static readonly (int X, int Y, int W, int H)[] winterCreatures =
    [
        (0,0,446,430), (460,0,470,475), (934,0,405,449), (1360,0,414,447),
        (0,430,438,457), (445,490,482,397), (949,459,355,420), (1306,447,468,440)
    ];
    /// <summary>
    /// Treats the atlas as a 3x2 grid of 512-pixel cells filled row by row, so index 4 gives x =
    /// 1*512 and y = 1*512. Returns null for an unknown key, which lets callers chain lookups with
    /// ??.
    /// </summary>
    private static IllustrationCut SixCell(string atlas, string[] keys, string key)
    {
        int index = Array.IndexOf(keys, key);
        return index >= 0
            ? new(atlas, (index % 3) * 512, (index / 3) * 512, 512, 512, 1536, 1024)
            : null;
    }

    public static IllustrationCut Weapon(string key)
    {
        // Only the first seven Ignareth item keys are treated as weapons, and they take priority
        // over every table below.
        if (IgnarethIllustrations.ItemKeys.Take(7).Contains(key)) return IgnarethIllustrations.Item(key);
        if (key == "nighttide-longsword") return new("nighttide-longsword-v9", 0, 0, 1, 1, 1, 1);

        // The order decides which atlas wins if a key appears in more than one table.
        return WornWeapon(key)
            ?? At("midtier-relics-v15", Catalog.MidTierRareIds, midTierItems, key)
            ?? SixCell("class-relics-v14", ClassRelicKeys, key)
            ?? At("weapons-v11", WeaponKeys, weapons, key);
    }

    private static IllustrationCut WornWeapon(string key)
    {
        // Each of the six worn weapons maps to a sanctuary artwork id offset by 10, so
        // "rusty-sword" becomes "sanctuary-10" and "worn-bow" becomes "sanctuary-15".
        string[] pool = ["rusty-sword", "worn-spear", "battered-club", "chipped-axe", "rusty-dagger", "worn-bow"];
        int ordinal = Array.IndexOf(pool, key);
        return ordinal < 0 ? null : InventoryArtwork.Cut("sanctuary-" + (ordinal + 10));
    }

    public static IllustrationCut StoryLandmark(string id)
    {
        if (id.StartsWith("sluice-", StringComparison.Ordinal))
            return new("sluice-platform-v1", 0, 0, 1536, 1024, 1536, 1024);
        // Named ids pick one of six quest-context cells. An id not listed here gets -1 and goes on
        // to the prefix and substring rules below.
        int landmark = id switch {
            "buried-harp" or "heartroot-echo" => 0,
            "chain-seal" => 1,
            "salt-wreck" => 2,
            "winter-letters" or "mourning-tally" or "prison-register" or "glass-record"
                or "cantor-ledger" or "ignareth-commission" or "ignareth-forge-record"
                or "ignareth-thawing-marks" => 3,
            "iron-oathstone" or "summit-witness" or "mine-warning-23" or "mine-warning-24"
                or "mercy-tablet" or "prison-rules" or "reedwatch-scratched-warning" => 4,
            "abbey-font" or "tide-altar" or "stillwater-basin" => 5,
            _ => -1
        };
        if (landmark >= 0) return new("quest-context-v1",
            landmark % 3 * 512, landmark / 3 * 512, 512, 512, 1536, 1024);
        if (id.StartsWith("nocturne-", StringComparison.Ordinal))
            return new("nocturne-ruins-v1", 647, 640, 607, 614, 1254, 1254);

        // Substring and prefix tests run top to bottom, so the first match decides the cell. For
        // example, an id containing "wick" gets cell 2 before the "record" test is reached.
        // Anything unmatched falls back to cell 0.
        int cell =
            id.StartsWith("sluice-", StringComparison.Ordinal) ? 1 :
            id.Contains("wick", StringComparison.Ordinal) || id.StartsWith("winter-beacon-", StringComparison.Ordinal) ? 2 :
            new[] { "letters", "roll", "register", "record", "ledger", "dead-drop", "hidden-seal" }.Any(id.Contains) ? 3 :
            id is "night-anchor" or "covenant-altar" or "silent-storm" || id.StartsWith("eclipse-", StringComparison.Ordinal) ? 4 :
            id is "broken-star-lens" or "unwritten-stars" or "brine-mirror" or "tide-altar" or "stillwater-basin" ? 5 : 0;
        return new("quest-landmarks-v14", cell % 3 * 512, cell / 3 * 512, 512, 512, 1536, 1024);
    }

    public static IllustrationCut Creature(string key)
    {
        // Fixed overrides and the Ignareth table are checked before any local table.
        if (key == "eclipseking") return new("nocturne-avaroth-v1", 0, 0, 1024, 1536, 1024, 1536);
        IllustrationCut ignareth = IgnarethIllustrations.Creature(key);
        if (ignareth is not null) return ignareth;
        int mid = Array.IndexOf(MidTierCreatureKeys, key);
        // Mid-tier guardians use a 2x2 grid of 768x512 cells. For example, index 3 gives x = 768
        // and y = 512.
        if (mid >= 0) return new("midtier-guardians-v15", (mid % 2) * 768, (mid / 2) * 512, 768, 512, 1536, 1024);
        int winter = Array.IndexOf(WinterCreatureKeys, key);
        if (winter >= 0)
        {
            var c = winterCreatures[winter];
            // The frost atlas has its own size rather than the 1536x1024 assumed by At.
            return new("frost-enemies-v8", c.X, c.Y, c.W, c.H, 1774, 887);
        }
        return SixCell("dark-creatures-v14", DarkCreatureKeys, key)
            ?? At("creatures-v11", CreatureKeys, creatures, key);
    }

    /// <summary>
    /// Precondition: cuts must have at least as many entries as keys, since index is taken from
    /// keys and then used on cuts.
    /// </summary>
    private static IllustrationCut At(string atlas, string[] keys, (int X, int Y, int W, int H)[] cuts, string key)
    {
        int index = Array.IndexOf(keys, key);
        if (index < 0) return null;
        var c = cuts[index];
        return new(atlas, c.X, c.Y, c.W, c.H, 1536, 1024);
    }
    public static IllustrationCut Armor(string key)
    {
        IllustrationCut ignareth = IgnarethIllustrations.Item(key);
        if (ignareth is not null) return ignareth;
        // Novice pieces each get their own rig atlas, named after the full key.
        if (key.StartsWith("novice-", StringComparison.Ordinal)) return new("rig-" + key + "-v14", 0, 0, 384, 512, 1536, 1024);
        foreach (var profession in Enum.GetValues<Profession>())
        {
            string family = Catalog.ArmorFamily(profession);
            // Chest and relic share the family's rig atlas, so this check has to come before the
            // bracers and legs branch.
            if (key == family + "-chest" || key == family + "-relic") return new("rig-" + family + "-v11", 0, 0, 384, 512, 1536, 1024);
            // Bracers take even slots and legs take odd slots, two per profession, packed four per
            // row. For example, a profession value of 3 with legs gives pair 7, which is column 3
            // (x = 1152) of row 1 (y = 336, height 330).
            int pair = (int)profession * 2 + (key == family + "-legs" ? 1 : 0);
            if (key == family + "-bracers" || key == family + "-legs")
            {
                // Row boundaries are uneven, so a row's height is the difference between two
                // neighbouring entries. The pair must be below 12 to keep row + 1 in range.
                int[] rows = [0, 336, 666, 1024];
                int row = pair / 4;
                return new("armor-parts-v11", pair % 4 * 384, rows[row], 384, rows[row + 1] - rows[row], 1536, 1024);
            }
        }
        // Reached when no profession's armor family produces a matching key.
        return null;
    }
}
