/*
 * Holds a fixed table of six chronicle books and derives from it the set of progress flag strings,
 * which ValidFlag checks a candidate against. The flags are rebuilt from Books on every read, so
 * they follow whatever the array entries hold at that moment.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// The six lasting tales of the world, each with a witness, history and
/// completion flag.
/// </summary>
public static class WorldChronicles
{
    public static readonly Book[] Books =
    [
        new("asterfall", "Asterfall: Beneath the Hearth", "cinderheart", "prison-register", "iron-prisoner"),
        new("greywind", "Greywind: The Road Remembers", "vorga", "courier-thorn", "courier-letters"),
        new("frostmere", "Frostmere: The Last Warm Road", "vaelrith", "winter-letters", "emberwatch-supplies"),
        new("mireveil", "Mireveil: A Bell for Every Name", "oruun", "abbey-memorial", "bellwater-names"),
        new("ignareth", "Ignareth: The Mountain That Would Not Sleep", "vharaxis", "ignareth-commission", "ignareth-lost-locket"),
        new("nocturne", "Nocturne: The Dawn We Owe", "avaroth", "night-anchor", "dark-threshold")
    ];

    /// <summary>
    /// Gives three flags per book, book by book, so six books give eighteen, starting
    /// "asterfall:witness", "asterfall:history" and "asterfall:complete".
    /// </summary>
    public static IEnumerable<string> Flags =>
        Books.SelectMany(b => new[] { b.Id + ":witness", b.Id + ":history", b.Id + ":complete" });

    /// <summary>
    /// Ordinal comparison makes the match case-sensitive, so "Asterfall:complete" is rejected. Each
    /// call scans the generated sequence from the start.
    /// </summary>
    public static bool ValidFlag(string flag) => Flags.Contains(flag, StringComparer.Ordinal);

    public sealed record Book(string Id, string Title, string Boss, string Site, string Quest);
}
