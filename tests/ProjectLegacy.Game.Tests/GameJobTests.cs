using System.Diagnostics;
using System.Text.Json;

namespace ProjectLegacy.Game.Tests;

/// <summary>
/// The game's own jobs as a user runs them: the built game (copied beside the tests) started as a
/// process in a fresh folder, through Program's path. The smoke run needs a display (tests/run.sh
/// gives one with xvfb-run).
/// </summary>
public class GameJobTests
{
    static (int Code, string Output, string Dir) Run(string arguments, bool smoke = false)
    {
        var dir = Directory.CreateTempSubdirectory("plgame-").FullName;
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ProjectLegacy.Game.dll")}\" {arguments}")
        { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        if (smoke) start.Environment["WATCHPOST_SMOKE_TEST"] = "1"; else start.Environment.Remove("WATCHPOST_SMOKE_TEST");
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(300_000)) { process.Kill(true); throw new TimeoutException("ProjectLegacy.Game " + arguments); }
        return (process.ExitCode, output.Result + errors.Result, dir);
    }

    [Fact]
    public void VersionPrintsTheReleaseAndExitsZero()
    {
        var (code, output, _) = Run("--version");
        Assert.Equal(0, code);
        Assert.Equal("2026.11.02.1", output.Trim());
    }

    [Fact]
    public void ExportCatalogWritesTheCodexTheWikiAndTheClassGuide()
    {
        var (code, output, dir) = Run("--export-catalog");
        Assert.True(code == 0, output);
        Assert.Contains("<table", File.ReadAllText(Path.Combine(dir, "docs", "Zennevo-Item-Codex.html")));
        Assert.True(new FileInfo(Path.Combine(dir, "docs", "Zennevo-World-Wiki.html")).Length > 0);
        using var classes = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "website", "data", "classes.json")));
        Assert.Equal(6, classes.RootElement.GetArrayLength());
        Assert.True(File.Exists(Path.Combine(dir, "website", "data", "training-prices.json")));
    }

    [Fact]
    public void AnUnknownOptionIsReportedAsACrashWithExitCodeOne()
    {
        var (code, output, dir) = Run("--no-such-option");
        Assert.Equal(1, code);
        Assert.Contains("artifacts/latest-crash.log", output);
        Assert.Contains("Unknown option '--no-such-option'", File.ReadAllText(Path.Combine(dir, "artifacts", "latest-crash.log")));
    }

    [Fact]
    public void TheWatchpostSmokeRunPassesItsInterfaceChecksAndCapturesTheMapTab()
    {
        // CheckInterface (26.cs) drives the HUD's clicks and throws on the first failed check.
        var (code, output, dir) = Run("--tab-map", smoke: true);
        Assert.True(code == 0, output);
        var png = File.ReadAllBytes(Path.Combine(dir, "artifacts", "map.png"));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.StartsWith("Rendered 90 frames", File.ReadAllText(Path.Combine(dir, "artifacts", "map-window.txt")));
    }
}
