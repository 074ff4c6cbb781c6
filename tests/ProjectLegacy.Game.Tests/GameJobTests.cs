/*
 * Runs the built game as a separate dotnet process in a new temporary working folder and checks
 * its exit code, output and the files it writes there. Run is the common path: it sets
 * WATCHPOST_SMOKE_TEST for smoke runs and removes it otherwise, adds extra environment variables,
 * drains both output streams and kills the process tree after 15 minutes. The installed-copy test
 * places the launcher beside a copy of the game and finds launcher processes through /proc, so it
 * needs Linux. The online test starts the realm dll, registers an account and a character over
 * HTTP, and hands the game a fixture file. It then compares the realm's saved position before and
 * after the game's step.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game.Tests;

/// <summary>
/// The game's own jobs as a user runs them: the built game (copied beside the tests) started as a
/// process in a fresh folder, through Program's path. The smoke run needs a display (tests/run.sh
/// gives one with xvfb-run).
/// </summary>
public class GameJobTests
{
    /// <summary>
    /// Returns the exit code, stdout followed by stderr, and the working folder, which is left in
    /// place for the test to inspect.
    /// </summary>
    static (int Code, string Output, string Dir) Run(string arguments, bool smoke = false, Dictionary<string, string>? environment = null)
    {
        var dir = Directory.CreateTempSubdirectory("plgame-").FullName;
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ProjectLegacy.Game.dll")}\" {arguments}")
        { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // Removing the variable keeps a value inherited from the test runner from turning a normal
        // run into a smoke run.
        if (smoke) start.Environment["WATCHPOST_SMOKE_TEST"] = "1"; else start.Environment.Remove("WATCHPOST_SMOKE_TEST");
        // Applied after the smoke setting, so an extra entry can override it.
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
        // game.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // 900,000 ms is 15 minutes; Kill(true) also ends the game's child processes.
        if (!process.WaitForExit(900_000)) { process.Kill(true); throw new TimeoutException("ProjectLegacy.Game " + arguments); }
        return (process.ExitCode, output.Result + errors.Result, dir);
    }

    [Fact]
    public void VersionPrintsTheReleaseAndExitsZero()
    {
        var (code, output, _) = Run("--version");
        Assert.Equal(0, code);
        // The whole trimmed output must be the version string, with nothing else printed.
        Assert.Equal("2026.11.02.1", output.Trim());
    }

    [Fact]
    public void ExportCatalogWritesTheCodexTheWikiAndTheClassGuide()
    {
        var (code, output, dir) = Run("--export-catalog");
        Assert.True(code == 0, output);
        // The export writes under the working folder, so all paths here are relative to dir.
        Assert.Contains("<table", File.ReadAllText(Path.Combine(dir, "docs", "Zennevo-Item-Codex.html")));
        Assert.True(new FileInfo(Path.Combine(dir, "docs", "Zennevo-World-Wiki.html")).Length > 0);
        using var classes = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "website", "data", "classes.json")));
        // One entry per playable class, six in all.
        Assert.Equal(6, classes.RootElement.GetArrayLength());
        Assert.True(File.Exists(Path.Combine(dir, "website", "data", "training-prices.json")));
    }

    [Fact]
    public void AnUnknownOptionIsReportedAsACrashWithExitCodeOne()
    {
        var (code, output, dir) = Run("--no-such-option");
        Assert.Equal(1, code);
        // The crash is reported by the log's relative path in the output, and the log itself
        // records the unknown option.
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
        // These are the first four bytes of any PNG file: 0x89 followed by the letters P, N and G.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.StartsWith("Rendered 90 frames", File.ReadAllText(Path.Combine(dir, "artifacts", "map-window.txt")));
    }

    [Fact]
    public void ACampaignSceneRunPassesItsOwnChecks()
    {
        // The forge scene (WatchpostGame.IgnarethScenes.cs) clicks Torvin's forge on screen and verifies the fee and the item made.
        var (code, output, _) = Run("--campaign-v11-scene=ignareth-forge", smoke: true);
        Assert.True(code == 0, output);
        // The scene must report exactly two passed checks in this form.
        Assert.Contains("Ignareth service UI: ignareth-forge: 2 checks passed.", output);
    }

    [Fact]
    public void PerformanceRunStagesTheTownAndWritesItsMeasurements()
    {
        var (code, output, dir) = Run("--performance=town", smoke: true);
        Assert.True(code == 0, output);
        // The report must exist under this exact name; a load time above zero shows the content
        // was actually measured.
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "artifacts", "performance-2026.11.02.1-town-audio-on.json")));
        Assert.True(report.RootElement.GetProperty("ContentReadyMilliseconds").GetDouble() > 0);
        // Frame intervals from frame 31 to 599; the report is saved at frame 600 (WatchpostGame.PerformanceAndSocial.cs).
        Assert.Equal(569, report.RootElement.GetProperty("NativeFrame").GetProperty("Samples").GetInt32());
    }

    /// <summary>
    /// An installed copy started on its own: the game's files with the built launcher beside them as Zennevo.exe.
    /// The game starts the launcher (through mono here) and exits 0 without opening its window.
    /// </summary>
    [Fact]
    public void StartedBesideItsLauncherTheGameStartsTheLauncherAndExits()
    {
        var dir = Directory.CreateTempSubdirectory("plinstalled-").FullName;
        // Copies only the top-level files of the test output, not subfolders.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "Zennevo.sln"))) repo = Path.GetDirectoryName(repo)!;
        // Full launcher path, matched later against each process's command-line arguments.
        var launcher = Path.Combine(dir, "Zennevo.exe");
        // Takes the launcher's Debug net48 build from the repository found by walking up to the
        // solution file.
        File.Copy(Path.Combine(repo, "Zennevo.Launcher", "bin", "Debug", "net48", "Zennevo.exe"), launcher);
        // The launcher outlives the game, so its output is not redirected here (a redirected pipe stays open while it runs).
        var start = new ProcessStartInfo("dotnet", [Path.Combine(dir, "ProjectLegacy.Game.dll")]) { WorkingDirectory = dir, UseShellExecute = false };
        // Without the smoke variable the game follows its normal start path.
        start.Environment.Remove("WATCHPOST_SMOKE_TEST");
        // Lists the ids of processes whose /proc cmdline has an argument equal to the launcher
        // path; a process that ends while being read raises IOException and is skipped.
        int[] Launchers() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p!.All(char.IsDigit)).Select(int.Parse)
            .Where(pid => { try { return File.ReadAllText($"/proc/{pid}/cmdline").Split('\0').Contains(launcher); } catch (IOException) { return false; } }).ToArray();
        using var game = Process.Start(start)!;
        try
        {
            // Allows 60 seconds for the game to hand over and exit.
            Assert.True(game.WaitForExit(60_000), "the game exits instead of opening its window");
            Assert.Equal(0, game.ExitCode);
            // Exactly one launcher process must be running afterwards.
            Assert.Single(Launchers());
        }
        finally
        {
            // Cleanup runs whether or not the asserts passed, ending the game and every launcher
            // still found.
            if (!game.HasExited) game.Kill(true);
            foreach (var pid in Launchers()) using (var process = Process.GetProcessById(pid)) process.Kill();
        }
    }

    [Fact]
    public void ExportWebsiteCharactersWritesOnePreviewPerClassAndBody()
    {
        var (code, output, dir) = Run("--export-website-characters");
        Assert.True(code == 0, output);
        var files = Directory.GetFiles(Path.Combine(dir, "artifacts", "website-characters"));
        Assert.Equal(Enum.GetValues<Profession>().Length * 2, files.Length);
        Assert.Contains(files, f => Path.GetFileName(f) == "martial-artist-female.png");
        Assert.All(files, f => Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(f)[..4]));
    }

    [Fact]
    public void ExportArmorFitWritesTheMeasurementsAndTheFilteredSheets()
    {
        // The armour-fit export runs inside the website export's run (WatchpostGame.DrawAndExport.cs).
        var (code, output, dir) = Run("--export-website-characters --export-armor-fit --armor-fit-filter=wizard --armor-fit-outfit=starter --armor-fit-item=tunic");
        Assert.True(code == 0, output);
        var folder = Path.Combine(dir, "artifacts", "armor-fit-current");
        Assert.Equal(["measurements.json", "wizard-female-starter-tunic.png", "wizard-male-starter-tunic.png"],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        using var measurements = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "measurements.json")));
        Assert.Equal(Enum.GetValues<Profession>().Length * 2 * 8, measurements.RootElement.GetArrayLength());
    }

    /// <summary>
    /// Online play through the game's own client: the realm stand-in (stubs/Realm) hosts on loopback, an account and a
    /// character are made there for the fixture, and the game's online check (WATCHPOST_ONLINE_CHECK) enters that
    /// character and walks one tile; the stand-in saves the character when it is stopped.
    /// </summary>
    [Fact]
    public async Task OnlinePlayEntersTheRealmAndTheRealmSavesTheStep()
    {
        // Realm data folder, read later to check the saved character.
        var data = Directory.CreateTempSubdirectory("plrealm-").FullName;
        // Port 0 lets the OS pick a free loopback port for the realm process.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://127.0.0.1:{port}/";
        // The invitation code passed here is the one the registration below must present.
        using var realm = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "ZennevoRealm.dll"), "--port", port.ToString(), "--data", data, "--invitation", "TEST2345"])
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            // Reads output until the listening line so no request is sent before the realm accepts
            // connections; the loop also stops if the stream ends.
            while (realm.StandardOutput.ReadLine() is string line && !line.StartsWith("Realm stand-in listening")) { }
            // Keeps draining the rest of the output so the realm never blocks on a full pipe.
            _ = realm.StandardOutput.ReadToEndAsync();
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // Every request carries the protocol and client versions.
            http.DefaultRequestHeaders.Add("X-Zennevo-Protocol", OnlineProtocol.Version.ToString());
            http.DefaultRequestHeaders.Add("X-Zennevo-Client", ClientRelease.Version);
            // Posts body as JSON, fails the test with the response text on a non-success status,
            // and returns a cloned root element that does not depend on the parsed document.
            async Task<JsonElement> Post(string path, object body)
            {
                using var response = await http.PostAsync(url + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
                var text = await response.Content.ReadAsStringAsync();
                Assert.True(response.IsSuccessStatusCode, text);
                return JsonDocument.Parse(text).RootElement.Clone();
            }
            // Registration returns the Token used as a bearer credential for the rest of the
            // session.
            var token = (await Post("api/register", new AuthRequest("mova", "a long enough password", "TEST2345"))).GetProperty("Token").GetString()!;
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            await Post("api/create", new CharacterChoice("Mova", Profession.Wizard, 0, CharacterChoice.Preset(Profession.Wizard)));
            // The realm's save file for this character, read before the game runs and again after
            // the realm stops.
            var save = Path.Combine(data, "characters", "mova", "mova.json");
            // Reads Self.Position with StateCodec's options, so the tile is read the same way the
            // game state is encoded.
            Tile Saved() => JsonDocument.Parse(File.ReadAllText(save)).RootElement.GetProperty("Self").GetProperty("Position").Deserialize<Tile>(StateCodec.Options);
            var origin = Saved();
            var fixture = Path.Combine(data, "fixture.json");
            // The fixture tells the game's online check which token and character to use.
            File.WriteAllText(fixture, JsonSerializer.Serialize(new { Token = token, Character = "Mova" }));

            // Starts the game as if from the launcher, with the fixture path and realm URL in its
            // environment.
            var (code, output, dir) = Run("--launcher-started", smoke: true,
                new() { ["WATCHPOST_ONLINE_CHECK"] = fixture, ["ZENNEVO_REALM_URL"] = url });
            Assert.True(code == 0, output);
            using var check = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "artifacts", "online-check.json")));
            Assert.True(check.RootElement.GetProperty("Moved").GetBoolean());
            // At least two frames must have run for the step to be observed.
            Assert.True(check.RootElement.GetProperty("Frames").GetInt32() >= 2);

            // Stopping the stand-in (SIGTERM) saves the characters in its world.
            Process.Start("kill", ["-TERM", realm.Id.ToString()])!.WaitForExit();
            // The kill command sends SIGTERM; the realm is given up to two minutes to save and
            // exit.
            Assert.True(realm.WaitForExit(120_000), "the stand-in stops on SIGTERM");
            var step = Saved();
            // Exactly one tile in Manhattan distance: from (5,5) to (5,6) gives 0 + 1 = 1, while a
            // diagonal step would give 2.
            Assert.Equal(1, Math.Abs(step.X - origin.X) + Math.Abs(step.Y - origin.Y));
        }
        finally
        {
            // Ends the realm if an assert failed before it was stopped.
            if (!realm.HasExited) realm.Kill(true);
        }
    }
}
