/*
 * Lists the tanning recipes and decides where each one can be made: plain hide anywhere, other
 * materials only in certain regions. CanCraft, SpecialistDirections and SpecialtyDescription each
 * switch on the same materials or regions. A new material therefore needs its own case in each of
 * them to be craftable and described.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Material defaults to plain hide, which every region accepts.
/// </summary>
public sealed record TanningRecipe(string Item, int Hides, long Silver, string Material = "hide");

public static class Tanning
{
    public static readonly TanningRecipe[] Recipes =
    [
        new("tanned-jerkin",4,120),
        new("tanned-legs",3,90),
        new("orc-leather",3,100,"orc-hide"),
        new("frost-pelt",3,450,"frost-hide"),
        new("drake-scale",3,2_500,"drake-hide"),
        new("dragon-scale",3,5_000,"dragon-hide"),
        new("ice-dragon-scale",3,9_000,"ice-dragon-hide"),
        new("pale-scale-armor",2,3_000,"pale-dragon-scale")
    ];

    /// <summary>
    /// Besides plain hide, region 8 takes every listed material except dragon-hide, region 15 takes
    /// orc-hide and dragon-hide, and region 20 takes only orc-hide; unknown materials are never
    /// craftable.
    /// </summary>
    public static bool CanCraft(int region, TanningRecipe recipe) => recipe.Material switch
    {
        "hide" => true,
        "orc-hide" => region is 8 or 15 or 20,
        "pale-dragon-scale" or "frost-hide" or "drake-hide" or "ice-dragon-hide" => region == 8,
        "dragon-hide" => region == 15,
        _ => false
    };

    /// <summary>
    /// Groups materials the same way CanCraft does, with a fallback line for unknown materials.
    /// </summary>
    public static string SpecialistDirections(TanningRecipe recipe) => recipe.Material switch
    {
        "hide" => "Any town tanner, including Bram's Hideworks in Asterfall",
        "orc-hide" => "Thornwatch Hideworks in Greywind March, east through the Willowcross crossing; also Emberwatch and Lanternwake",
        "pale-dragon-scale" or "frost-hide" or "drake-hide" or "ice-dragon-hide" =>
            "Emberwatch Hideworks in Frostmere Reach, through the Frostmere portal and along the watchroad to Emberwatch",
        "dragon-hide" => "Lanternwake Hideworks in Mireveil Fen, through the Mireveil passage on Asterfall's southern shore",
        _ => "No specialist currently offers this recipe"
    };

    /// <summary>
    /// Regions 8, 15 and 20 each get their own text, matching what CanCraft allows there; every
    /// other region gets the generic line.
    /// </summary>
    public static string SpecialtyDescription(int region) => region is 8 ? "Emberwatch: leather, orc hides, frost pelts and winter dragon scales. Cinder hides: seek Lanternwake in Mireveil Fen." : region is 15 ? "Lanternwake: leather, orc hides and cinder dragon scales. Winter hides: seek Emberwatch in Frostmere Reach." : region is 20 ? "Thornwatch: leather and orc hides. Winter hides: Emberwatch in Frostmere. Cinder hides: Lanternwake in Mireveil." : "Local leatherwork. Orc hides: Thornwatch in Greywind. Winter hides: Emberwatch in Frostmere. Cinder hides: Lanternwake in Mireveil.";
}
