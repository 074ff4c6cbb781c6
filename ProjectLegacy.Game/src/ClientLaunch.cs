using System.Diagnostics;

namespace ProjectLegacy.Game;

/// <summary>
/// Start-up checks that run before anything else (Program.cs): the command line is checked, and a
/// directly started installed copy hands over to its launcher.
/// </summary>
public static class ClientLaunch
{
    /// <summary>The flags the game reads (gaps/game-E-flags.md) and the launch options of its own.</summary>
    private static readonly HashSet<string> Flags =
    [
        "--version", "--export-catalog", "--launcher-started", "--bypass-audio", "--bypass-ambience", "--profile-live-terrain",
        "--profile-vsync", "--campaign-wide", "--website-capture", "--party-hud-details",
        "--tab-character", "--tab-spellbook", "--tab-map",
        "--smoke-warm", "--smoke-target", "--smoke-route-blue", "--smoke-route-yellow", "--smoke-missile",
        "--export-website-characters", "--export-armor-fit", "--armor-fit-layers",
        "--campaign-login", "--campaign-creation", "--campaign-lobby", "--campaign-roster-check", "--campaign-female",
        "--campaign-knight", "--campaign-cleric-rig", "--campaign-lessons", "--campaign-vault", "--campaign-history",
        "--campaign-chapel", "--campaign-rings", "--campaign-audio", "--campaign-tester", "--campaign-feedback",
        "--campaign-loot", "--campaign-targets", "--campaign-effects", "--campaign-atlas", "--campaign-caves",
        "--campaign-bag", "--campaign-book", "--campaign-book-starter", "--campaign-skills", "--campaign-thornwatch",
        "--campaign-unequipped", "--campaign-trees", "--campaign-room", "--campaign-route", "--campaign-melee",
        "--campaign-water", "--campaign-lair", "--campaign-character", "--campaign-bank", "--campaign-merchant",
        "--campaign-trainer", "--campaign-dungeon", "--campaign-rig",
        "--campaign-v8-main", "--campaign-v8-frost", "--campaign-v8-temple", "--campaign-v8-journal", "--campaign-v8-tanner",
        "--campaign-v8-settings", "--campaign-v8-stairs", "--campaign-v8-atlas", "--campaign-v8-corpse", "--campaign-v8-wintergear",
        "--campaign-v9-gallery", "--campaign-v9-winter", "--campaign-v10-gallery", "--campaign-v11-gallery", "--campaign-v11-world",
        "--campaign-v11-armor", "--campaign-v13-gallery", "--campaign-v14-gallery", "--campaign-v15-ui", "--campaign-v15-world",
        "--campaign-v16-ui", "--campaign-v17-ui", "--campaign-identities", "--campaign-identity-equipment",
        "--campaign-identity-fit", "--campaign-identity-legs", "--campaign-identity-creation", "--campaign-staff-update",
        "--campaign-fellowship", "--campaign-nocturne-update", "--campaign-frostmere-population", "--campaign-pale",
        "--campaign-world-theme", "--campaign-aether", "--campaign-itemization", "--campaign-moving-areas",
        "--campaign-site-gallery", "--campaign-meditation", "--campaign-roost-audit", "--campaign-roost-final",
        "--campaign-beta-polish", "--campaign-interior-polish", "--campaign-ignareth-visual-repair"
    ];

    /// <summary>Options written as --name=value; each needs a value.</summary>
    private static readonly string[] ValueOptions =
        ["--armor-fit-filter=", "--armor-fit-item=", "--armor-fit-outfit=", "--campaign-v11-scene=", "--performance=", "--performance-label="];

    /// <summary>The scenes a performance run can stage (SetupPerformanceRun).</summary>
    public static readonly string[] PerformanceScenes = ["town", "dungeon", "combat", "winter", "dark", "wilderness", "travel"];

    /// <summary>
    /// Throws on an argument the game does not know or a malformed option; Program turns the
    /// exception into exit code 1 and artifacts/latest-crash.log.
    /// </summary>
    public static void Validate(string[] args)
    {
        foreach (string arg in args)
        {
            if (Flags.Contains(arg)) continue;
            string? option = ValueOptions.FirstOrDefault(arg.StartsWith);
            if (option is null) throw new ArgumentException($"Unknown option '{arg}'.");
            string value = arg[option.Length..];
            if (value.Length == 0) throw new ArgumentException($"Option '{option}' needs a value.");
            if (option == "--performance=" && !PerformanceScenes.Contains(value))
                throw new ArgumentException($"Unknown performance scene '{value}'; use one of {string.Join(", ", PerformanceScenes)}.");
        }
    }

    /// <summary>Returns the value of a --name=value option, or null when it is not given.</summary>
    public static string? Option(string[] args, string option) =>
        args.FirstOrDefault(a => a.StartsWith(option + "=", StringComparison.Ordinal))?[(option.Length + 1)..];

    /// <summary>
    /// An installed copy started on its own (no options, not a smoke run) with the launcher
    /// Zennevo.exe beside it starts the launcher, which checks for updates and starts the game
    /// again with --launcher-started; true means the game should exit now. Started by the
    /// launcher, with any option (including --version and the exports) or with no launcher
    /// beside it, the game runs.
    /// </summary>
    public static bool OpenLauncher(string[] args)
    {
        string launcher = Path.Combine(AppContext.BaseDirectory, "Zennevo.exe");
        if (args.Length > 0 || Environment.GetEnvironmentVariable("WATCHPOST_SMOKE_TEST") == "1" || !File.Exists(launcher)) return false;
        StartLauncher(launcher);
        return true;
    }

    /// <summary>Starts the launcher Zennevo.exe at the given path from its own folder.</summary>
    public static void StartLauncher(string launcher)
    {
        // The launcher is a .NET Framework program: Windows runs it directly, elsewhere Mono does.
        var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(launcher) : new ProcessStartInfo("mono", [launcher]);
        start.WorkingDirectory = AppContext.BaseDirectory;
        start.UseShellExecute = false;
        Process.Start(start)?.Dispose();
    }
}
