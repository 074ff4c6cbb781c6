/*
 * Gives ring items icons cut from one shared sprite sheet, using each ring's position in a fixed
 * id list as its cell number. Refresh stores that as a "staff-ring-N" key, which Cut turns back
 * into a rectangle.
 */
namespace ProjectLegacy.Simulation.Campaign;

public static class RingArtwork
{
    public static readonly string[] Ids = "ashwalker-band brineheart-ring bellkeepers-chain ward-ring-disease crownward-signet ward-ring-fire fire-ring emberwatch-signet glassheart-signet ward-ring-death eclipse-heart ward-ring-curse aegis-band unbroken-medallion recall-ring ward-ring-ice frost-ring minor-ring-charisma minor-ring-constitution minor-ring-dexterity breath-ring minor-ring-intelligence minor-ring-strength cinder-oath dexterity-ring strength-ring dawn-returned minor-ring-wisdom rootward-signet aegis-signet ward-ring-poison storm-ring stormwitness-ring tidewatch-ring ring".Split(' ');
    const string sheet = "staff-rings-v1";
    public static IllustrationCut? Cut(string key)
    {
        // Only suffixes 0 to 34 name a cell, one for each id; other keys yield null.
        if (!key.StartsWith("staff-ring-", StringComparison.Ordinal) || !int.TryParse(key[11..], out int index) || index < 0 || index >= 35) return null;
        // Rows differ in height: index 9 is row 1, column 2, so x = 424, y = 224 and height 203.
        int[] tops = [0, 224, 427, 620, 817, 1060]; int row = index / 7;
        return new(sheet, index % 7 * 212, tops[row], 212, tops[row + 1] - tops[row], 1484, 1060);
    }
    /// <summary>
    /// Uses DefinitionId, else Id; unlisted items return unchanged.
    /// </summary>
    public static Item Refresh(Item item) { int i = Array.IndexOf(Ids, item.DefinitionId ?? item.Id); return i < 0 ? item : item with { Icon = "staff-ring-" + i }; }
    public static void Apply() { foreach (var pair in Catalog.Items.Where(p => p.Value.Slot == "Ring").ToArray()) Catalog.Items[pair.Key] = Refresh(pair.Value); }
}
