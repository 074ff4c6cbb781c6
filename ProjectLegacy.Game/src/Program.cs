/*
 * Top-level entry point: checks arguments, then hands off to the launcher, prints the version,
 * exports catalogue files or runs the game. Any exception is reported, logged and exits with 1.
 */
using Microsoft.Xna.Framework;
using ProjectLegacy.Game;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

try
{
    ClientLaunch.Validate(args);
    // A true result means the launcher took this run, so the game is not started.
    if (ClientLaunch.OpenLauncher(args)) return 0;
    if (args.Contains("--version"))
    {
        Console.WriteLine("2026.11.02.1");
        return 0;
    }
    if (args.Contains("--export-catalog"))
    {
        ItemCatalogue.Export("docs/Zennevo-Item-Codex.html");
        WorldWiki.Export("docs/Zennevo-World-Wiki.html");
        PublicClassGuide.Export("website/data/classes.json");
        return 0;
    }
    DesktopLayout.EnableNativeDpi();
    using WatchpostGame game = new();
    game.Run();
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("Zennevo could not continue: " + ex.Message);
    try
    {
        Directory.CreateDirectory("artifacts");
        // Each crash overwrites this log with a round-trip timestamp and the exception's full
        // text.
        File.WriteAllText("artifacts/latest-crash.log", DateTimeOffset.Now.ToString("O") + Environment.NewLine + ex);
        Console.Error.WriteLine("Details saved to artifacts/latest-crash.log.");
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
    // Failed log writes are swallowed above, so a crash still exits with 1.
    return 1;
}
