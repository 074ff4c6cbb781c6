/*
 * Exercises UpdateEngine's rules against a scratch installation folder. Each test builds releases
 * with Release, which stores file contents in a source folder under their SHA-256 names, and signs
 * the manifest with the fixture's own RSA key through Sign. The result goes to Plan and then
 * Apply. Engines are always built with that key's public half, so only this fixture's envelopes
 * verify. The tests call Apply only inside Lock. LockIsHeldAcrossProcesses starts this same test
 * assembly under mono with --hold-lock to hold the lock from a second process. Scratch owns the
 * temporary folder and deletes it when Program disposes the fixture.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Zennevo.Launcher;

namespace Zennevo.LauncherTests
{
    /// <summary>The rules the jobs rest on, with releases signed by a key of the test's own.</summary>
    public class RuleTests : Scratch
    {
        /// <summary>
        /// A 2048-bit key per fixture instance; Program creates a new instance for each test, so no
        /// two tests sign with the same key.
        /// </summary>
        readonly RSA key = NewKey();
        string Root { get { return PathOf("root"); } }
        /// <summary>
        /// Each call builds a fresh engine over the same root and public key (ToXmlString(false)
        /// exports only the public parameters), so two engines can contend for one installation's
        /// lock.
        /// </summary>
        UpdateEngine Engine() { return new UpdateEngine(Root, key.ToXmlString(false)); }

        /// <summary>Files named by hash in a source folder, as Stage leaves them, and the manifest listing them.</summary>
        ReleaseManifest Release(string version, params string[] pathsAndTexts)
        {
            // Arguments alternate path and text, so ("a.txt", "one", "b.txt", "bee") gives two
            // entries; the integer division drops an odd trailing argument.
            var files = new ReleaseFile[pathsAndTexts.Length / 2];
            for (int i = 0; i < files.Length; i++)
            {
                // Every text is written to the same scratch file "tmp" and hashed and sized before
                // the next entry overwrites it.
                string temp = Write("tmp", pathsAndTexts[2 * i + 1]);
                files[i] = new ReleaseFile { Path = pathsAndTexts[2 * i], Hash = Hash(temp), Size = new FileInfo(temp).Length };
                // The copy is named by its hash, so entries with equal text share one source file;
                // overwrite is true so that case does not throw.
                Directory.CreateDirectory(PathOf("source")); File.Copy(temp, Path.Combine(PathOf("source"), files[i].Hash), true);
            }
            // Notes is the lowercase word "notes" so tests can alter the signed payload by
            // replacing it.
            return new ReleaseManifest { Format = 1, Version = version, Notes = "notes", Files = files };
        }
        UpdatePlan Apply(UpdateEngine engine, ReleaseManifest release)
        {
            // Plan verifies the envelope and Apply fetches contents from the source folder by
            // hash; the plan is returned so tests can inspect Changed, Removed and Envelope.
            UpdatePlan plan = engine.Plan(Sign(key, release), null);
            engine.Apply(plan, null, PathOf("source"));
            return plan;
        }

        [Test]
        public void SignatureFromAnotherKeyOrAlteredPayloadIsRefused()
        {
            ReleaseManifest release = Release("1", "a.txt", "a");
            string envelope = Sign(key, release);
            // Nothing is installed yet, so the single file counts as changed.
            Check.That(Engine().Plan(envelope, null).Changed.Count == 1, "the right key's release is accepted");
            Check.Throws<InvalidDataException>(() => new UpdateEngine(Root, NewKey().ToXmlString(false)).Plan(envelope, null), "another key's signature");
            // Replace is case-sensitive, so only the value "notes" changes. The JSON stays well
            // formed but the signed bytes differ, and only the signature check can catch it.
            Check.Throws<InvalidDataException>(() => Engine().Plan(envelope.Replace("notes", "Notes"), null), "an altered payload");
            // Putting "!" at the start of the signature value makes it invalid base64, which must
            // surface as InvalidDataException too.
            Check.Throws<InvalidDataException>(() => Engine().Plan(envelope.Replace("\"Signature\":\"", "\"Signature\":\"!"), null), "a signature that is not base64");
        }

        [Test]
        public void TargetRefusesPathsThatLeaveTheRootOrHitTheLaunchersOwnFiles()
        {
            UpdateEngine engine = Engine();
            // The list covers an empty path, parent and dot segments, rooted and drive forms under
            // both separator styles, an empty segment, and the installation's own work folder,
            // receipt and shortcuts names.
            foreach (string bad in new[] { "", "../x", "a/../../x", "a/./b", "/etc/passwd", "\\x", "C:\\x", "c:x", "a//b", ".zennevo-work/staged/x", ".zennevo-work", ".zennevo-installed.json", ".zennevo-shortcuts" })
                Check.Throws<InvalidDataException>(() => engine.Target(bad), "refused: " + bad);
            // Forward and back slashes are both treated as separators and map to the same
            // Path.Combine result.
            Check.That(engine.Target("Content/x.txt") == Path.Combine(Root, "Content", "x.txt") && engine.Target("Content\\y.txt") == Path.Combine(Root, "Content", "y.txt"), "both separators map under the root");
            // The same path check runs inside Plan, so a correctly signed release still cannot
            // name a file outside the root.
            Check.Throws<InvalidDataException>(() => engine.Plan(Sign(key, Release("1", "../outside.txt", "x")), null), "a signed release naming a path outside the root");
        }

        [Test]
        public void TargetRefusesALinkOnTheWay()
        {
            Directory.CreateDirectory(PathOf("elsewhere")); Directory.CreateDirectory(Root);
            // The link is made with the ln command, so this test needs a Unix-like host;
            // WaitForExit makes sure the link exists before Target runs.
            using (var ln = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ln", "-s \"" + PathOf("elsewhere") + "\" \"" + Path.Combine(Root, "Content") + "\"") { UseShellExecute = false })) ln.WaitForExit();
            // A link is reported as IOException, not InvalidDataException, so Target must inspect
            // the folders on the way to the file.
            Check.Throws<IOException>(() => Engine().Target("Content/x.txt"), "a symbolic link inside the root");
        }

        [Test]
        public void MatchesBySizeAndHash()
        {
            string file = Write("f.txt", "hello");
            // Records the size and hash of "hello".
            ReleaseFile entry = Entry(Dir, "f.txt");
            Check.That(UpdateEngine.Matches(file, entry), "the same file");
            // "jello" has the same five bytes of length, so only the hash tells it apart; "hello!"
            // is six bytes and fails on size.
            File.WriteAllText(file, "jello"); Check.That(!UpdateEngine.Matches(file, entry), "same size, other bytes");
            File.WriteAllText(file, "hello!"); Check.That(!UpdateEngine.Matches(file, entry), "other size");
            // A missing file is a non-match rather than an error.
            Check.That(!UpdateEngine.Matches(PathOf("missing"), entry), "a missing file");
        }

        [Test]
        public void RecoverRollsBackAnInterruptedApply()
        {
            UpdateEngine engine = Engine();
            ReleaseManifest v1 = Release("1", "a.txt", "one", "b.txt", "bee");
            UpdatePlan first;
            using (engine.Lock()) first = Apply(engine, v1);
            // The second release's new file goes into a folder where a file stands, so the apply stops after replacing a.txt.
            File.WriteAllText(Path.Combine(Root, "z"), "a file, not a folder");
            using (engine.Lock())
            {
                // Throws<Exception> accepts any exception type, because the failure comes from the
                // file system rather than from the engine's own checks.
                Check.Throws<Exception>(() => Apply(engine, Release("2", "a.txt", "two", "b.txt", "bee", "z/z.txt", "zed")), "the apply is interrupted");
                Check.That(File.ReadAllText(Path.Combine(Root, "a.txt")) == "two", "a.txt was already replaced");
                // Recover runs while this engine still holds the lock. A second Lock in the same
                // process throws (see LockIsHeldAcrossProcesses), so this only passes if Recover
                // does not take the lock itself.
                Engine().Recover();
            }
            Check.That(File.ReadAllText(Path.Combine(Root, "a.txt")) == "one" && File.ReadAllText(Path.Combine(Root, "b.txt")) == "bee", "the files are back");
            // The receipt must equal the first plan's envelope exactly, and ReadInstalled must
            // verify and parse it back to version 1.
            Check.That(File.ReadAllText(Path.Combine(Root, ".zennevo-installed.json")) == first.Envelope && engine.ReadInstalled().Version == "1", "the receipt is the first release's");
            // Both the journal and the backup folder live under Work and must be gone after
            // recovery.
            Check.That(!File.Exists(Path.Combine(engine.Work, "journal.json")) && !Directory.Exists(Path.Combine(engine.Work, "backup")), "journal and backups cleared");
        }

        [Test]
        public void UpdateRemovesOnlyUnmodifiedDroppedFilesAndNeverPreserveOnes()
        {
            UpdateEngine engine = Engine();
            ReleaseManifest v1 = Release("1", "keep.txt", "k", "dropped.txt", "d", "edited.txt", "e", "settings.ini", "s");
            // Index 3 is settings.ini.
            v1.Files[3].Preserve = true;
            using (engine.Lock()) Apply(engine, v1);
            // After this edit, edited.txt no longer matches its recorded hash.
            File.WriteAllText(Path.Combine(Root, "edited.txt"), "mine");
            using (engine.Lock())
            {
                // Release 2 lists only keep.txt, so three files drop out, yet only dropped.txt is
                // both unmodified and not Preserve.
                UpdatePlan plan = Apply(engine, Release("2", "keep.txt", "k"));
                Check.That(plan.Removed.Select(f => f.Path).SequenceEqual(new[] { "dropped.txt" }), "only the unmodified, non-Preserve file to remove");
            }
            Check.That(!File.Exists(Path.Combine(Root, "dropped.txt")) && File.Exists(Path.Combine(Root, "edited.txt")) && File.Exists(Path.Combine(Root, "settings.ini")), "modified and Preserve files stay");
        }

        [Test]
        public void ReadInstalledIsNullForAnAlteredReceipt()
        {
            UpdateEngine engine = Engine();
            using (engine.Lock()) Apply(engine, Release("1", "a.txt", "a"));
            string receipt = Path.Combine(Root, ".zennevo-installed.json");
            // Alters the signed payload inside the receipt while leaving its signature as it was.
            File.WriteAllText(receipt, File.ReadAllText(receipt).Replace("notes", "Notes"));
            // An unverifiable receipt yields null rather than an exception.
            Check.That(engine.ReadInstalled() == null, "an unverified receipt is not an installation record");
        }

        [Test]
        public void ReadSmallRefusesAnOversizedBody()
        {
            // Binding port 0 makes the OS pick a free loopback port, which is released again for
            // HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            using (HttpListener listener = new HttpListener())
            using (HttpClient http = new HttpClient())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
                // Serves exactly two requests, in the order the test sends them. The first gets
                // 3,000,000 zero bytes sent chunked, so no Content-Length reveals the size; the
                // second gets 10 bytes. Write errors are swallowed because the client may stop
                // reading the large body early.
                Task.Run(() => { for (int i = 0; i < 2; i++) { HttpListenerContext c = listener.GetContext(); byte[] body = new byte[i == 0 ? 3000000 : 10]; if (i == 0) c.Response.SendChunked = true; try { c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); } catch (Exception) { } } });
                // Wait wraps the failure in AggregateException, which Check.Throws unwraps to
                // IOException; 2 MiB is 2,097,152 bytes, below the 3,000,000 sent.
                Check.Throws<IOException>(() => UpdateEngine.ReadSmall(http, "http://127.0.0.1:" + port + "/big", CancellationToken.None).Wait(), "a body past 2 MiB");
                Check.That(UpdateEngine.ReadSmall(http, "http://127.0.0.1:" + port + "/small", CancellationToken.None).Result.Length == 10, "a small body is read");
            }
        }

        [Test]
        public void LockIsHeldAcrossProcesses()
        {
            UpdateEngine engine = Engine();
            // A second engine's Lock throws while the first is held, even within one process.
            using (engine.Lock()) Check.Throws<IOException>(() => Engine().Lock(), "a second lock in this process");
            // Runs this assembly's Main under mono with --hold-lock and the root; it takes the
            // lock, prints "locked" and waits for its input to close.
            var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(RuleTests).Assembly.Location + "\" --hold-lock \"" + Root + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var other = System.Diagnostics.Process.Start(start))
            {
                // Reading the line blocks until the other process really holds the lock.
                Check.That(other.StandardOutput.ReadLine() == "locked", "the other process holds the lock");
                Check.Throws<IOException>(() => engine.Lock(), "the lock while another process holds it");
                // Closing its input lets ReadToEnd return, so the other process releases the lock
                // and exits.
                other.StandardInput.Close(); other.WaitForExit();
            }
            // Once the other process has exited, the lock can be taken again.
            using (engine.Lock()) { }
        }
    }
}
