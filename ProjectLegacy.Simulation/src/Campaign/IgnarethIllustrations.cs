namespace ProjectLegacy.Simulation.Campaign;

/// <summary>Maps Ignareth creature, item, armour and prop keys to sprite sheet cuts.</summary>
public static class IgnarethIllustrations
{
    /// <summary>Ordered Ignareth creature keys (16 total) for blueprint art and sprite lookup.</summary>
    public static readonly string[] CreatureKeys =
    [
        "ignareth-salamander", "ignareth-slagling", "ignareth-crawler", "ignareth-magma-salamander", "ignareth-brute", "ignareth-wraith",
        "ignareth-bat", "ignareth-elemental", "ignareth-stalker", "ignareth-drakeling", "ignareth-elder", "ignareth-sentinel",
        "kharzun", "vharaxis",
        "ignareth-frostspider", "ignareth-ashwolf",
    ];

    /// <summary>Source cuts for the 16 Ignareth creature sprites.</summary>
    static readonly (int X, int Y, int W, int H)[] Creatures =
    [
        (0, 0, 334, 280), (334, 0, 268, 280), (602, 0, 328, 280), (930, 0, 324, 280),
        (0, 280, 353, 310), (353, 280, 250, 310), (603, 280, 345, 310), (948, 280, 306, 310),
        (0, 590, 331, 280), (331, 590, 283, 280), (614, 580, 345, 295), (959, 590, 295, 306),
        (0, 868, 328, 386), (328, 875, 405, 379), (733, 925, 272, 329), (1005, 925, 249, 329),
    ];

    /// <summary>Ordered Ignareth item keys (16 total) matching prop blueprints.</summary>
    public static readonly string[] ItemKeys =
    [
        "flameforged-blade", "flameforged-greatsword", "emberfall-mace", "everburning-staff",
        "cinderbrand-scepter", "emberfang", "magmafist-wraps", "ever-molten-core",
        "vharaxis-hide", "wyrm-ember-fang", "salamander-scales", "obsidian-shards",
        "dagny-locket", "ashwalker-band", "cinderstep-boots", "forgegrip-gloves",
    ];

    /// <summary>Ordered Ignareth armour keys (8 total) matching prop blueprints.</summary>
    public static readonly string[] ArmorKeys =
    [
        "wyrmforged-cuirass", "emberlit-vestments", "everburning-robe", "cinderwake-robe",
        "wyrmscale-leathers", "ashen-dragonweave", "glassheart-signet", "drakeling-scales",
    ];

    /// <summary>Source rect for one creature key, or null when the key is unknown.</summary>
    public static IllustrationCut? Creature(string key)
    {
        // Creatures is indexed in parallel with CreatureKeys, so both arrays must keep the same
        // order and length.
        var index = Array.IndexOf(CreatureKeys, key);
        if (index < 0) return null;
        var (x, y, width, height) = Creatures[index];
        // The creature sheet is 1254 by 1254, and each cut lies within it.
        return new IllustrationCut("ignareth-creatures", x, y, width, height, 1254, 1254);
    }

    /// <summary>Source rect for one Ignareth item or armour key, or null when the key is unknown.</summary>
    public static IllustrationCut? Item(string key)
    {
        var itemIndex = Array.IndexOf(ItemKeys, key);
        if (itemIndex >= 0)
        {
            // These are column and row edges of a 4x4 grid; each cell's size is the difference
            // between neighbouring edges. For example, index 5 is column 1, row 1, giving x 335, y
            // 342 and a 311 by 307 cell.
            int[] x = [0, 335, 646, 978, 1254], y = [0, 342, 649, 920, 1254];
            int column = itemIndex % 4, row = itemIndex / 4;
            // The last edge of each array is 1254, the sheet size, which is why the arrays have
            // five entries.
            return new("ignareth-items", x[column], y[row], x[column + 1] - x[column], y[row + 1] - y[row], 1254, 1254);
        }

        // Item keys are checked first, so a key present in both lists would resolve to the item
        // sheet.
        var armourIndex = Array.IndexOf(ArmorKeys, key);
        if (armourIndex < 0) return null;
        // Armour is a 4x2 grid: the top row is 495 high and the bottom row is 392, totalling the
        // sheet height of 887. For example, index 5 gives x 452, y 495 and a 439 by 392 cell.
        int[] armourX = [0, 452, 891, 1333, 1774];
        int top = armourIndex < 4 ? 0 : 495;
        return new("ignareth-armor",
            armourX[armourIndex % 4], top, armourX[armourIndex % 4 + 1] - armourX[armourIndex % 4],
            armourIndex < 4 ? 495 : 392, 1774, 887);
    }

    /// <summary>Source rect for an Ignareth or Inn support prop art id.</summary>
    public static IllustrationCut Prop(int art)
    {
        // Art ids 1011 to 1014 form a 2x2 grid of unequal cells: widths are 742 and 512, heights
        // are 640 and 614, each pair summing to 1254.
        if (art is >= 1011 and <= 1014)
        {
            int i = art - 1011;
            return new("ignareth-inn-props", i % 2 == 0 ? 0 : 742, i < 2 ? 0 : 640, i % 2 == 0 ? 742 : 512, i < 2 ? 640 : 614, 1254, 1254);
        }
        // Art ids 1000 and 1001 share cell 0, and any unlisted id uses cell 3.
        var index = art switch { 1000 or 1001 => 0, 1002 => 1, 1003 => 2, 1004 => 3, 1005 => 4, 1006 => 5, 1007 => 6, 1010 => 7, _ => 3 };
        // This is a 4x2 grid of 443-pixel squares on a 1774 by 887 sheet. For example, index 7 is
        // at x 1329, y 443.
        return new("ignareth-props", index % 4 * 443, index / 4 * 443, 443, 443, 1774, 887);
    }
}
