/*
 * Maps region numbers to dungeon naming data and builds display strings from it. Name joins family
 * and name, Family returns the family alone, and Floor returns the separate floor label. Every
 * lookup falls back when the region has no entry, either to the caller's fallback or to an empty
 * string, so callers can pass any region number. A long lore text is kept alongside as a constant.
 */
using System.Text.Json;

namespace ProjectLegacy.Simulation.Campaign;

public static class WorldIdentity
{
    /// <summary>
    /// Keys are sparse region numbers, not a 0-based index. Floor usually repeats Name but differs
    /// for some entries: region 4 has name "Cinderheart's Lair" and floor "Cinderheart Lair", and
    /// region 18 has "The Expanse" and "Nocturne Expanse".
    /// </summary>
    public static readonly IReadOnlyDictionary<int, (string Family, string Name, string Floor)> Dungeons =
        new Dictionary<int, (string Family, string Name, string Floor)>
        {
            [1] = ("Drowned Depths", "The Drowned Halls", "The Drowned Halls"),
            [2] = ("Drowned Depths", "The Iron Warrens", "The Iron Warrens"),
            [3] = ("Drowned Depths", "The Veil Sepulchre", "The Veil Sepulchre"),
            [4] = ("Drowned Depths", "Cinderheart's Lair", "Cinderheart Lair"),
            [13] = ("Drowned Depths", "The Sluice Abyss", "The Sluice Abyss"),
            [6] = ("Hollowroot", "The Den", "Hollowroot Den"),
            [14] = ("Hollowroot", "Heartroot Depths", "Heartroot Depths"),
            [23] = ("Blackvein Mine", "Upper Galleries", "Blackvein Mine"),
            [24] = ("Blackvein Mine", "The Yttril Workings", "The Yttril Workings"),
            [11] = ("Shatterspine", "The Ascent", "The Shatterspine Ascent"),
            [12] = ("Shatterspine", "Crown of Absolute Winter", "Crown of Absolute Winter"),
            [18] = ("Nocturne", "The Expanse", "Nocturne Expanse"),
            [33] = ("Nocturne", "The Sunken Processional", "The Sunken Processional"),
            [34] = ("Nocturne", "The Hollow Crown", "The Hollow Crown"),
            [19] = ("Nocturne", "Palace of the Last Eclipse", "Palace of the Last Eclipse")
        };

    public const string ColdLore = "Long before the northern roads failed, Asterfall's waterkeepers borrowed Frostmere's craft to preserve their wells. Vessels of bound winter cooled the buried sluices. When their keepers vanished, cracked vessels bled their cold into the Sluice Abyss. Glassweb stalkers and rimebound wraiths gathered in the chilled hollows; Winter Covenant adepts followed to reclaim the old enchantments. Hollowroot's roots drank from those same channels, carrying winter into isolated pockets of the Heartroot Depths. The cavern never froze throughout: bitter hollows endure among the living roots and corrosive pools.";

    /// <summary>
    /// Region 14 yields "Hollowroot: Heartroot Depths", while region 0, which has no entry, returns
    /// the fallback unchanged.
    /// </summary>
    public static string Name(int region, string fallback) => Dungeons.TryGetValue(region, out var d) ? d.Family + ": " + d.Name : fallback;

    /// <summary>
    /// Unlike Name and Floor it takes no fallback, so unknown regions give an empty string.
    /// </summary>
    public static string Family(int region) => Dungeons.TryGetValue(region, out var d) ? d.Family : "";

    /// <summary>
    /// Returns the Floor field, so region 6 gives "Hollowroot Den" rather than its name "The Den".
    /// </summary>
    public static string Floor(int region, string fallback) => Dungeons.TryGetValue(region, out var d) ? d.Floor : fallback;
}
