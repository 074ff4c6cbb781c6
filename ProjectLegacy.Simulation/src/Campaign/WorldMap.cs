/*
 * Describes the lands of the world map and finds the land that owns a region number. Each land
 * lists its region numbers, a level band and whether it can be played. The two planned lands have
 * no regions, so no region resolves to them. ForRegion answers region 21 with a land built on the
 * spot and otherwise takes the first land in All whose list contains the region.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Regions holds the region numbers this land owns. An empty array means the land owns none, as
/// with the two unplayable entries.
/// </summary>
public sealed record LandDefinition(string Id, string Name, string Theme, int MinLevel, int MaxLevel, bool Playable, int[] Regions, string Intent);

public static class WorldLands
{
    /// <summary>
    /// Order matters only if region lists overlap, since ForRegion takes the first match. In this
    /// table no region appears in two lands, and 21 and 22 appear in none.
    /// </summary>
    public static readonly LandDefinition[] All =
    [
        new("asterfall", "Asterfall Isle", "Temperate forests, coast and buried ruins", 1, 14, true,
            [0, 1, 2, 3, 4, 5, 6, 7, 13, 14, 23, 24, 31],
            "Learning, towns, recovery, forest exploration and the first dragon."),

        new("frostmere", "Frostmere Reach", "Frozen wilderness and a fallen crystal kingdom", 5, 21, true,
            [8, 9, 10, 11, 12, 25, 35, 36, 37, 38, 39],
            "Frozen wasteland: foothold, distant refuge, ancient dungeons and a mountain drake below an ice dragon."),

        new("mireveil", "Mireveil Fen", "Luminous marshes, drowned abbeys and living roots", 8, 19, true,
            [15, 16, 17],
            "Follow the lantern boardwalks to Lanternwake, then explore the drowned bells of Bellwater Abbey and Oruun's corrosive root kingdom."),

        new("nocturne", "Nocturne Expanse", "A stolen sunrise, drowned processions and a palace beneath the night", 16, 21, true,
            [18, 33, 34, 19],
            "Four descents into a stolen kingdom. Beyond the Expanse lie the Sunken Processional, the Hollow Crown and the Palace of the Last Eclipse. Even lantern light struggles against the gloom."),


        new("greywind", "Greywind March", "Rain-washed highlands, ancient watchroads and a distant frontier city", 5, 14, true,
            [20, 32],
            "Cross from eastern Asterfall beyond Willowcross. The western heath and the Mourning Vein support seasoned level-five and level-six travellers; inland war camps rise to level fourteen. Thornwatch houses the advanced class masters."),

        new("ignareth", "Mount Ignareth", "An everlasting volcano, abandoned furnace villages and an ancient red wyrm", 13, 20, true,
            [26, 27, 28, 29, 30],
            "Reach the far ridge through Greywind, follow the Thawing Vein and climb ancient ropes from Emberhollow to the crater rim."),

        new("sunsunder", "Sunsunder Expanse", "Red dunes, oasis citadels and buried observatories", 14, 21, false, [],
            "Planned: heat, tomb expeditions and ancient solar magic."),

        new("stormcrown", "Stormcrown Heights", "Stormbound highlands and shattered sky temples", 18, 21, false, [],
            "Planned: elite group encounters, lightning and late-game relics.")
    ];

    public static LandDefinition ForRegion(int region)
    {
        // The Astral Seat belongs to no land of its own.
        if (region == 21)
            return new("sanctuary", "The Astral Seat", "GM sanctuary", 1, 21, false, [21], "Private stewardship chamber.");
        // First throws InvalidOperationException when no land lists the region, for example 22 or
        // any number above 39.
        return All.First(l => l.Regions.Contains(region));
    }
}
