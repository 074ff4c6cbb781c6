using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Zennevo.Launcher;

namespace Zennevo.LauncherTests
{
    /// <summary>The launcher's jobs through its own code, against the realm stand-in on loopback.</summary>
    public class JobTests : Scratch
    {
        /// <summary>
        /// The installation folder that every engine, form and helper in these tests works on.
        /// </summary>
        string Root { get { return PathOf("Programs/Zennevo"); } }

        /// <summary>Release 1.0.0: the launcher, two files sharing a hash, one more, and a Preserve file.</summary>
        string Release1()
        {
            // b.txt and c.txt hold the same text, so five files carry only four distinct hashes;
            // the plan and request counts below depend on that.
            Write("release1/Content/a.txt", "alpha v1"); Write("release1/Content/b.txt", "shared"); Write("release1/Content/c.txt", "shared");
            Write("release1/settings.ini", "volume=5"); File.Copy(LauncherExe, PathOf("release1/Zennevo.exe"));
            return PathOf("release1");
        }
        Realm Serve(string release, string version, params string[] options)
        {
            Realm realm = new Realm(Dir, release, version, new[] { "--preserve", "settings.ini" }.Concat(options).ToArray());
            Environment.SetEnvironmentVariable(UpdateEngine.RealmSetting, realm.Url);
            return realm;
        }
        static UpdatePlan Latest(UpdateEngine engine, HttpClient http)
        {
            return engine.Plan(UpdateEngine.ReadSmall(http, "https://zennevo.example/downloads/update/release.json?check=1", CancellationToken.None).Result, null);
        }
        static void InstallFrom(UpdateEngine engine)
        {
            using (HttpClient http = UpdateEngine.Client()) using (engine.Lock())
            {
                // Recover runs under the lock and before planning, the same order the other
                // installs here keep.
                engine.Recover();
                UpdatePlan plan = Latest(engine, http);
                engine.Stage(plan, http, null, CancellationToken.None).Wait();
                engine.Apply(plan, null, null);
            }
        }

        [Test]
        public void InstallFetchesEachHashOnceAndWritesTheReceipt()
        {
            string release = Release1();
            using (Realm realm = Serve(release, "1.0.0"))
            {
                UpdateEngine engine = new UpdateEngine(Root, File.ReadAllText(realm.PublicKeyFile));
                using (HttpClient http = UpdateEngine.Client()) using (engine.Lock())
                {
                    UpdatePlan plan = Latest(engine, http);
                    // Five entries because nothing is installed yet and Root starts empty, so
                    // nothing can be removed.
                    Check.That(plan.Changed.Count == 5 && plan.Removed.Count == 0, "every file to install");
                    // Worked example: b.txt and c.txt share one hash, so one copy of "shared" (6
                    // bytes) is left out of the download total.
                    Check.That(plan.DownloadBytes == plan.Changed.Sum(f => f.Size) - "shared".Length, "a shared hash counted once");
                    engine.Stage(plan, http, null, CancellationToken.None).Wait();
                    engine.Apply(plan, null, null);
                }
                // Four requests, one per distinct hash, even though five files were installed.
                Check.That(realm.Requests("/downloads/update/files/", 4) == 4, "four distinct hashes downloaded");
                foreach (string rel in new[] { "Content/a.txt", "Content/b.txt", "Content/c.txt", "settings.ini", "Zennevo.exe" })
                    Check.That(UpdateEngine.Matches(Path.Combine(Root, rel), Entry(release, rel)), rel + " installed");
                Check.That(engine.ReadInstalled().Version == "1.0.0", "the receipt verifies");
                // A finished Apply leaves neither the staged folder nor the journal behind.
                Check.That(!Directory.Exists(Path.Combine(engine.Work, "staged")) && !File.Exists(Path.Combine(engine.Work, "journal.json")), "staging and journal cleaned up");
            }
        }

        [Test]
        public void UpdateStagesTheChangeAndTheHelperAppliesIt()
        {
            string release = Release1();
            // Release 1.0.0 is installed first, so the 1.0.1 plan is worked out against a real
            // receipt.
            using (Realm realm = Serve(release, "1.0.0")) InstallFrom(new UpdateEngine(Root, File.ReadAllText(PathOf("release-key.xml"))));
            // a.txt gets new content and c.txt is dropped, while b.txt keeps its hash, so exactly
            // one download and one removal are expected.
            File.WriteAllText(Path.Combine(release, "Content/a.txt"), "alpha v2, longer"); File.Delete(Path.Combine(release, "Content/c.txt"));
            using (Realm realm = Serve(release, "1.0.1"))
            {
                string key = File.ReadAllText(realm.PublicKeyFile);
                UpdateEngine engine = new UpdateEngine(Root, key);
                using (HttpClient http = UpdateEngine.Client()) using (engine.Lock())
                {
                    UpdatePlan plan = Latest(engine, http);
                    Check.That(plan.Changed.Select(f => f.Path).SequenceEqual(new[] { "Content/a.txt" }), "only the changed file to download");
                    Check.That(plan.Removed.Select(f => f.Path).SequenceEqual(new[] { "Content/c.txt" }), "the dropped file to remove");
                    engine.Stage(plan, http, null, CancellationToken.None).Wait();
                }
                // Stage alone must leave the installed files untouched; only the helper applies
                // them.
                Check.That(File.ReadAllText(Path.Combine(Root, "Content/a.txt")) == "alpha v1", "nothing applied before the helper runs");
                // A separate engine stands in for the helper, so the staged state has to survive
                // on disk between the two instances.
                UpdateEngine helper = new UpdateEngine(Root, key);
                using (helper.Lock()) helper.ApplyStaged(null);
                Check.That(File.ReadAllText(Path.Combine(Root, "Content/a.txt")) == "alpha v2, longer" && !File.Exists(Path.Combine(Root, "Content/c.txt")) && File.Exists(Path.Combine(Root, "Content/b.txt")), "the update applied");
                Check.That(helper.ReadInstalled().Version == "1.0.1", "the new receipt");
                // A second ApplyStaged finds nothing staged and throws IOException.
                Check.Throws<IOException>(() => helper.ApplyStaged(null), "nothing staged any more");
            }
        }

        [Test]
        public void CancelledDownloadKeepsVerifiedFilesForTheNextStage()
        {
            string release = Release1();
            using (Realm realm = Serve(release, "1.0.0"))
            {
                UpdateEngine engine = new UpdateEngine(Root, File.ReadAllText(realm.PublicKeyFile));
                using (HttpClient http = UpdateEngine.Client()) using (engine.Lock())
                {
                    UpdatePlan plan = Latest(engine, http);
                    // Staged files are named by their hash under the work folder's staged
                    // directory; the test watches this path.
                    string first = Path.Combine(engine.Work, "staged", plan.Changed[0].Hash);
                    CancellationTokenSource cancel = new CancellationTokenSource();
                    // Cancelled as soon as the first file is verified and kept, as the window's close does.
                    Check.Throws<OperationCanceledException>(() => engine.Stage(plan, http, new Reporter(p => { if (File.Exists(first)) cancel.Cancel(); }), cancel.Token).Wait(), "the stage stops");
                    // The write time of the kept file shows later whether the second Stage rewrote
                    // it.
                    DateTime kept = File.GetLastWriteTimeUtc(first);
                    // Partial downloads end in .part; only the one completed and verified file may
                    // remain.
                    Check.That(Directory.GetFiles(Path.Combine(engine.Work, "staged")).Count(f => !f.EndsWith(".part")) == 1, "only the verified file kept");
                    engine.Stage(plan, http, null, CancellationToken.None).Wait();
                    // The kept file's hash must have been requested only once over both stages.
                    Check.That(File.GetLastWriteTimeUtc(first) == kept && realm.Requests(plan.Changed[0].Hash, 1) == 1, "the verified file is not fetched again");
                    Check.That(realm.Requests("/downloads/update/files/", 4) == 4, "the rest fetched once");
                }
            }
        }

        /// <summary>Opens the setup window as the launcher does; its Shown handler reads the news and the health, and the texts it then shows are returned.</summary>
        string[] WindowTexts(Func<string[], bool> settled)
        {
            // The first window puts a Windows Forms synchronization context on this thread; the other tests wait on tasks here, so it is put back after.
            SynchronizationContext context = SynchronizationContext.Current;
            // Opens the window in its setup mode, the first flag being true here where the Play
            // test passes false.
            LauncherForm form = new LauncherForm(Root, true, false);
            Func<string[]> texts = () => new[] { "news", "newsMeta", "serverState", "serverDetail" }
                .Select(name => ((System.Windows.Forms.Control)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text).ToArray();
            // Closing a shown window disposes it.
            try
            {
                form.Show();
                // Pumps window messages so the Shown handler and its continuations can run on this
                // thread; gives up after 1200 rounds of 50 ms, about a minute.
                for (int i = 0; i < 1200 && !settled(texts()); i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(50); }
                return texts();
            }
            finally { form.Close(); SynchronizationContext.SetSynchronizationContext(context); }
        }

        [Test]
        public void NewsAndServerStatusAndUnreachable()
        {
            // The window tests need an X display, which xvfb-run provides.
            Check.That(HasDisplay, "a display (run under xvfb-run)");
            string[] shown;
            using (Realm realm = new Realm(Dir, null, "1", "--news", "\"Gates open Friday.\"", "--online", "5", "--shutdown-in", "10"))
            {
                Environment.SetEnvironmentVariable(UpdateEngine.RealmSetting, realm.Url);
                // Waits until both the news heading and the server label have moved off their
                // initial texts.
                shown = WindowTexts(t => t[1] != "NEWS FROM ZENNEVO" && t[2] != "●  CHECKING SERVER");
            }
            Check.That(shown[0] == "Gates open Friday." && shown[1].StartsWith("LIVE NEWS · UPDATED "), "the live news: " + string.Join(" | ", shown));
            Check.That(shown[2] == "●  SHUTDOWN SCHEDULED" && Regex.IsMatch(shown[3], "^Server closes in (9|10) minutes · 5 online$"), "the scheduled shutdown with the player count: " + string.Join(" | ", shown));
            shown = WindowTexts(t => t[1] != "NEWS FROM ZENNEVO" && t[2] != "●  CHECKING SERVER");
            Check.That(shown[1] == "LIVE NEWS UNAVAILABLE · YOU CAN STILL UPDATE" && shown[2] == "●  SERVER UNREACHABLE", "unreachable once the stand-in stops: " + string.Join(" | ", shown));
        }

        /// <summary>
        /// PLAY in the installed launcher, as its button's click runs it once the check is done (Ready): the game beside it,
        /// here a script under the game's name that records its arguments, starts with --launcher-started and the window
        /// minimises; while a ProjectLegacy.Game runs, PLAY refuses.
        /// </summary>
        [Test]
        public void PlayStartsTheInstalledGameAndRefusesWhileOneRuns()
        {
            Check.That(HasDisplay, "a display (run under xvfb-run)");
            string arguments = PathOf("arguments.txt");
            // The script writes to a .part file and then renames it, so the arguments file appears
            // only once it is complete.
            Write("Programs/Zennevo/ProjectLegacy.Game.exe", "#!/bin/sh\necho \"$@\" > \"" + arguments + ".part\" && mv \"" + arguments + ".part\" \"" + arguments + "\"\n");
            // Waits up to 240 × 0.5 s for any other game process to end, since PLAY refuses while
            // one runs.
            for (int i = 0; i < 240 && new UpdateEngine(Root, null).GameRunning(); i++) Thread.Sleep(500);
            SynchronizationContext context = SynchronizationContext.Current;
            LauncherForm form = new LauncherForm(Root, false, false);
            Func<string, object[], object> call = (name, values) => typeof(LauncherForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, values);
            Func<string> status = () => ((System.Windows.Forms.Control)typeof(LauncherForm).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
            try
            {
                // Calls the private Ready with a version, putting the form in the state that
                // follows a finished check.
                call("Ready", new object[] { "1.0.0" });
                ((System.Threading.Tasks.Task)call("MainAction", null)).Wait();
                // Waits up to 10 s for the script to record its arguments.
                for (int i = 0; i < 100 && !File.Exists(arguments); i++) Thread.Sleep(100);
                Check.That(File.Exists(arguments) && File.ReadAllText(arguments).Trim() == "--launcher-started", "the game started with --launcher-started");
                Check.That(form.WindowState == System.Windows.Forms.FormWindowState.Minimized, "the launcher minimised");

                // A game running on this machine: any process named ProjectLegacy.Game.
                string running = PathOf("ProjectLegacy.Game");
                // A copy of /bin/sleep gives a process named ProjectLegacy.Game, standing for a
                // running game.
                File.Copy("/bin/sleep", running);
                using (Process game = Process.Start(new ProcessStartInfo(running, "60") { UseShellExecute = false }))
                    try
                    {
                        // The returned task is not waited on; the status is read straight after
                        // the call.
                        call("MainAction", null);
                        Check.That(status() == "Zennevo is already running.", "PLAY refused while the game runs: " + status());
                    }
                    finally { game.Kill(); game.WaitForExit(); }
            }
            finally { form.Dispose(); SynchronizationContext.SetSynchronizationContext(context); }
        }

        [Test]
        public void ShortcutIsWrittenThroughTheShellStandIn()
        {
            string link = PathOf("Desktop/Zennevo.lnk");
            Install.Shortcut(link, Root);
            Check.That(File.ReadAllLines(link).Contains("X-TargetPath=" + Path.Combine(Root, "Zennevo.exe")), "the shortcut names the installed launcher");
        }

        /// <summary>
        /// Runs the installed launcher's --remove helper as the uninstaller starts it, under a home of the test's own,
        /// answering its message boxes with Enter (xdotool on the test's display).
        /// </summary>
        int RunRemoveHelper(string keyFile)
        {
            // The helper is a copy of the installed launcher placed under the work folder's helper
            // directory.
            string helper = Path.Combine(Root, ".zennevo-work", "helper", "Zennevo.Update.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(helper)); File.Copy(Path.Combine(Root, "Zennevo.exe"), helper, true);
            // The helper refuses while any ProjectLegacy.Game runs on this machine (the game's own tests may start one).
            for (int i = 0; i < 240 && new UpdateEngine(Root, null).GameRunning(); i++) Thread.Sleep(500);
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + helper + "\" --remove \"" + Root + "\" 999999") { UseShellExecute = false };
            // HOME and the XDG folders point inside the scratch folder, so the shortcuts and the
            // Mono registry the helper looks in are the test's own.
            start.EnvironmentVariables["HOME"] = PathOf("home"); start.EnvironmentVariables["XDG_DATA_HOME"] = PathOf("home/.local/share"); start.EnvironmentVariables["XDG_CONFIG_HOME"] = PathOf("home/.config");
            start.EnvironmentVariables[UpdateEngine.KeySetting] = keyFile;
            using (Process p = Process.Start(start))
            {
                // Waits up to 60 s, pressing Return once a second to close any message box the
                // helper shows.
                for (int i = 0; i < 60 && !p.WaitForExit(1000); i++)
                    using (Process key = Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false })) key.WaitForExit();
                // A helper still running after a minute is killed and the test fails.
                if (!p.HasExited) { p.Kill(); throw new Exception("The --remove helper did not finish."); }
                return p.ExitCode;
            }
        }
        /// <summary>
        /// True when DISPLAY names an X display.
        /// </summary>
        static bool HasDisplay { get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")); } }

        [Test]
        public void UninstallHelperRemovesOnlyUnmodifiedReleaseFiles()
        {
            Check.That(HasDisplay, "a display (run under xvfb-run)");
            string release = Release1(), keyFile = PathOf("release-key.xml");
            using (Realm realm = Serve(release, "1.0.0")) InstallFrom(new UpdateEngine(Root, File.ReadAllText(keyFile)));
            // Appending to a.txt makes it differ from its release hash, so the helper has to keep
            // it.
            File.AppendAllText(Path.Combine(Root, "Content/a.txt"), " edited");
            // notes.txt is not part of the release, so it counts as the player's own file.
            File.WriteAllText(Path.Combine(Root, "notes.txt"), "mine");
            // One shortcut targets this installation and one targets another, so the helper must
            // compare targets rather than names.
            string desktop = Write("home/Desktop/Zennevo.lnk", "[Desktop Entry]\nX-TargetPath=" + Path.Combine(Root, "Zennevo.exe") + "\n");
            string other = Write("home/.local/share/applications/Zennevo/Zennevo.lnk", "[Desktop Entry]\nX-TargetPath=/elsewhere/Zennevo.exe\n");
            // An uninstall entry in Mono's registry file layout, whose InstallLocation names this
            // installation.
            string entry = Write("home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/zennevo/values.xml",
                "<values>\n<value name=\"InstallLocation\"\ntype=\"string\">" + Root + "</value>\n</values>\n");

            Check.That(RunRemoveHelper(keyFile) == 0, "the helper succeeds");
            // Unmodified release files and the receipt go; b.txt and c.txt both go, even though
            // they share a hash.
            foreach (string gone in new[] { "Content/b.txt", "Content/c.txt", "Zennevo.exe", ".zennevo-installed.json" })
                Check.That(!File.Exists(Path.Combine(Root, gone)), gone + " removed");
            foreach (string kept in new[] { "Content/a.txt", "settings.ini", "notes.txt" })
                Check.That(File.Exists(Path.Combine(Root, kept)), kept + " kept (modified, Preserve or personal)");
            Check.That(!File.Exists(desktop) && File.Exists(other), "only the shortcut to this installation removed");
            Check.That(!Directory.Exists(Path.GetDirectoryName(entry)), "the uninstall entry removed");
        }
    }

    /// <summary>
    /// Calls the action directly on the reporting thread, with no posting to a synchronization
    /// context, so the cancel in the test takes effect during that report.
    /// </summary>
    sealed class Reporter : IProgress<UpdateProgress>
    {
        readonly Action<UpdateProgress> action;
        public Reporter(Action<UpdateProgress> action) { this.action = action; }
        public void Report(UpdateProgress value) { action(value); }
    }
}
