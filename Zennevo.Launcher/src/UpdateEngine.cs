/*
 * Keeps one installation folder in step with a signed release manifest. Plan checks the envelope's
 * RSA signature, hashes the files on disk against it, and lists the files to fetch and the files
 * to delete. Stage downloads each distinct hash into the work folder, and Apply copies the staged
 * files into place under a journal that is saved before each change, so Recover can either roll
 * back an interrupted apply or finish a committed one. The receipt at the root holds the last
 * applied envelope, and ReadInstalled reads it back as the installed record. Callers take Lock
 * first and hold it across these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;
using System.Web.Script.Serialization;

namespace Zennevo.Launcher
{
    /// <summary>
    /// Done and Total default to 0 for messages that carry no count; Stage reports bytes in them,
    /// Apply reports steps.
    /// </summary>
    public sealed class UpdateProgress { public string Message; public long Done, Total; public UpdateProgress(string message, long done = 0, long total = 0) { Message = message; Done = done; Total = total; } }
    /// <summary>
    /// Changed holds release entries whose target does not match on disk, and Removed holds
    /// installed entries absent from the release; Envelope is carried along so Stage can save it
    /// and Apply can write it as the new receipt.
    /// </summary>
    public sealed class UpdatePlan
    {
        public string Envelope;
        public ReleaseManifest Release;
        public List<ReleaseFile> Changed, Removed;
        /// <summary>
        /// Files sharing a hash are counted once. For example, two 10-byte files with the same hash
        /// plus one 5-byte file total 15 bytes.
        /// </summary>
        public long DownloadBytes { get { return Changed.Select(f => f.Hash).Distinct().Sum(h => Changed.First(f => f.Hash == h).Size); } }
    }

    /// <summary>
    /// Installs, updates and checks one installation folder. Callers hold <see cref="Lock"/> around
    /// Recover, Plan, Stage, Apply and ApplyStaged; none of those lock again.
    /// </summary>
    public sealed class UpdateEngine
    {
        /// <summary>
        /// Target refuses the Receipt and Marker names as release paths; Downloads gets a file's
        /// hash appended to form its download URL.
        /// </summary>
        const string Receipt = ".zennevo-installed.json", Marker = ".zennevo-shortcuts", Downloads = "https://zennevo.example/downloads/update/files/";
        /// <summary>The one setting that points every *.zennevo.example request at a loopback base URL.</summary>
        public const string RealmSetting = "ZENNEVO_REALM_URL";
        /// <summary>Names the file holding the release public key (RSAKeyValue XML) the launcher trusts.</summary>
        public const string KeySetting = "ZENNEVO_RELEASE_KEY";
        /// <summary>
        /// 2097152 is 2 × 1024 × 1024, the byte cap ReadSmall enforces.
        /// </summary>
        const long SmallLimit = 2097152;
        /// <summary>
        /// Null here makes Verify fall back to BuiltInKey on every call, so the key file is read
        /// again each time.
        /// </summary>
        readonly string releaseKey;
        public string Root { get; private set; }
        /// <summary>
        /// Holds the lock file, journal, staged downloads and backups; Target rejects any release
        /// path at or under it.
        /// </summary>
        public string Work { get { return Path.Combine(Root, ".zennevo-work"); } }
        string Journal { get { return Path.Combine(Work, "journal.json"); } }
        string Staged { get { return Path.Combine(Work, "staged"); } }
        string Backup { get { return Path.Combine(Work, "backup"); } }
        /// <summary>releaseKey is the trusted public key as RSAKeyValue XML; null uses the launcher's own.</summary>
        public UpdateEngine(string root, string releaseKey)
        {
            // Resolved once, so later joins and case-insensitive prefix checks compare absolute
            // paths.
            string full = Path.GetFullPath(root);
            // A trailing separator is trimmed so "C:\Z\" and "C:\Z" give the same Root; a drive
            // root such as "C:\" keeps its separator because trimming it would leave the
            // drive-relative "C:".
            Root = full.Length > Path.GetPathRoot(full).Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
            this.releaseKey = releaseKey;
        }
        /// <summary>The launcher's own key: the public key file the release setting names.</summary>
        static string BuiltInKey { get { string file = Environment.GetEnvironmentVariable(KeySetting); return string.IsNullOrEmpty(file) || !File.Exists(file) ? null : File.ReadAllText(file); } }

        public static void CheckAncestors(string path)
        {
            // Walks from the path up to its file-system root, ending when GetDirectoryName returns
            // null; elements that do not exist yet are skipped, so a path still to be created
            // passes as long as none of its existing ancestors is a reparse point.
            for (string p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
                if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The installation path goes through a link or junction: " + p);
        }

        public bool GameRunning()
        {
            // Only the count is used, so each Process handle is disposed at once.
            Process[] found = Process.GetProcessesByName("ProjectLegacy.Game");
            foreach (Process p in found) p.Dispose();
            return found.Length > 0;
        }

        /// <summary>
        /// FileShare.None keeps other processes out on Windows; Lock(0,1) does the same where sharing
        /// modes are not enforced (Mono).
        /// </summary>
        public FileStream Lock()
        {
            // The ancestor check comes before CreateDirectory so the work folder is never created
            // through a link.
            CheckAncestors(Work); Directory.CreateDirectory(Work);
            FileStream stream = null;
            // The caller owns the returned stream and releases the lock by disposing it; any
            // IOException, including one thrown by the byte-range lock, is reported as another
            // launcher holding the folder.
            try { stream = new FileStream(Path.Combine(Work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); stream.Lock(0, 1); return stream; }
            catch (IOException) { if (stream != null) stream.Dispose(); throw new IOException("Another Zennevo launcher is working on this installation. Close it and try again."); }
        }

        /// <summary>
        /// The length cap is raised so large manifests and journals are not rejected by the
        /// serializer's default limit.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        void Save(UpdateJournal journal)
        {
            // Writing to a temporary file and then swapping it in leaves journal.json holding
            // either the old content or the new, never a partial write; File.Replace needs an
            // existing destination, so the first save uses Move.
            string temp = Journal + ".tmp";
            File.WriteAllText(temp, Json().Serialize(journal));
            if (File.Exists(Journal)) File.Replace(temp, Journal, null); else File.Move(temp, Journal);
        }
        /// <summary>
        /// The backup for step i is named by its index in journal.Files, which lets Recover pair
        /// entries with backups.
        /// </summary>
        string Saved(int index) { return Path.Combine(Backup, index.ToString()); }

        /// <summary>
        /// An apply that did not commit is rolled back: every prepared file gets its backup again
        /// (or is deleted when it did not exist), and the previous receipt returns. A committed one
        /// only has its clean-up finished.
        /// </summary>
        public void Recover()
        {
            if (File.Exists(Journal))
            {
                // Reading the journal first means a crash during a rollback simply repeats it on
                // the next call, because restoring copies and deletes again gives the same result.
                UpdateJournal journal = Json().Deserialize<UpdateJournal>(File.ReadAllText(Journal));
                if (!journal.Committed)
                {
                    // Entries are undone in reverse order of application. An entry is Prepared
                    // only after its backup exists, so every entry restored here has one;
                    // unprepared entries were never touched.
                    for (int i = journal.Files.Count - 1; i >= 0; i--)
                    {
                        UndoFile undo = journal.Files[i];
                        if (!undo.Prepared) continue;
                        if (undo.Existed) { Directory.CreateDirectory(Path.GetDirectoryName(undo.Path)); File.Copy(Saved(i), undo.Path, true); }
                        else if (File.Exists(undo.Path)) File.Delete(undo.Path);
                    }
                    string receipt = Path.Combine(Root, Receipt);
                    // Restores the receipt text as it was before the apply, or removes the receipt
                    // when there was none.
                    if (journal.PreviousReceipt != null) File.WriteAllText(receipt, journal.PreviousReceipt); else if (File.Exists(receipt)) File.Delete(receipt);
                }
                // The journal is deleted before the backups, so a crash between the two leaves
                // only stale backups, which the next line clears on a later call.
                File.Delete(Journal);
            }
            if (Directory.Exists(Backup)) Directory.Delete(Backup, true);
        }

        /// <summary>Checks the signature over the UTF-8 payload, then the format and every path.</summary>
        ReleaseManifest Verify(string envelope)
        {
            // The signature covers the exact UTF-8 bytes of the Payload string, so the payload is
            // deserialized only after it has been verified.
            SignedRelease signed = Json().Deserialize<SignedRelease>(envelope);
            string key = releaseKey ?? BuiltInKey;
            if (key == null) throw new InvalidDataException("No release key is configured, so the release cannot be verified.");
            bool valid = false;
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(key);
                // A Signature that is not valid base64 throws FormatException and simply leaves
                // valid false.
                try { valid = signed != null && signed.Payload != null && signed.Signature != null && rsa.VerifyData(Encoding.UTF8.GetBytes(signed.Payload), Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch (FormatException) { }
            }
            if (!valid) throw new InvalidDataException("The release information is not signed by Zennevo and was refused.");
            ReleaseManifest release = Json().Deserialize<ReleaseManifest>(signed.Payload);
            // Only format 1 is accepted, and a null file list is treated the same way.
            if (release.Format != 1 || release.Files == null) throw new InvalidDataException("This release needs a newer launcher. Download it from zennevo.example.");
            // Paths are compared after Target resolves them, so "Data/a.pak" and "data\A.PAK"
            // count as duplicates and the release is refused; Target also throws for any path it
            // rejects.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReleaseFile f in release.Files)
                if (f.Hash == null || f.Hash.Length != 64 || f.Hash.Any(c => !(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) || f.Size < 0 || !seen.Add(Target(f.Path)))
                    throw new InvalidDataException("The release lists an invalid file: " + f.Path);
            return release;
        }

        public ReleaseManifest ReadInstalled()
        {
            // Any failure, whether a missing file, a bad signature or a bad path, gives null,
            // which Plan treats as nothing installed.
            try { return Verify(File.ReadAllText(Path.Combine(Root, Receipt))); }
            catch (Exception) { return null; }
        }

        public string Target(string relPath)
        {
            // A colon rules out drive letters and alternate data streams, and a leading separator
            // rules out rooted paths.
            if (string.IsNullOrWhiteSpace(relPath) || relPath.IndexOf(':') >= 0 || relPath[0] == '/' || relPath[0] == '\\')
                throw new InvalidDataException("The release lists a file outside the installation folder: " + relPath);
            string[] parts = relPath.Split('/', '\\');
            // Empty segments (from "a//b" or a trailing slash), "." and ".." are refused before
            // any path is resolved.
            if (parts.Any(p => p.Length == 0 || p == "." || p == ".."))
                throw new InvalidDataException("The release lists a file outside the installation folder: " + relPath);
            // For example, with Root C:\Z, "bin/a.dll" becomes C:\Z\bin\a.dll.
            string full = Path.GetFullPath(Path.Combine(Root, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));
            // Root ends with a separator only when it is a drive root, as kept by the constructor.
            string inside = Root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? Root : Root + Path.DirectorySeparatorChar;
            // A path must lie strictly inside Root, outside the work folder, and not be the
            // receipt or the marker, so a release can never overwrite the launcher's own
            // bookkeeping.
            if (!full.StartsWith(inside, StringComparison.OrdinalIgnoreCase) || full.StartsWith(Work + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || new[] { Work, Path.Combine(Root, Receipt), Path.Combine(Root, Marker) }.Any(p => string.Equals(full, p, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("The release lists a file outside the installation folder: " + relPath);
            CheckAncestors(full);
            return full;
        }

        public static bool Matches(string path, ReleaseFile f)
        {
            FileInfo info = new FileInfo(path);
            // Checking the length first skips hashing a file whose size already differs; a missing
            // file is simply a mismatch.
            if (!info.Exists || info.Length != f.Size) return false;
            using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create())
                return string.Equals(string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2"))), f.Hash, StringComparison.Ordinal);
        }

        public static HttpClient Client()
        {
            string realm = Environment.GetEnvironmentVariable(RealmSetting);
            Uri local;
            // Redirection applies only when the setting parses as an absolute loopback URI;
            // anything else falls back to a plain client.
            HttpClient client = !string.IsNullOrEmpty(realm) && Uri.TryCreate(realm, UriKind.Absolute, out local) && local.IsLoopback ? new HttpClient(new RealmHandler(local)) : new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(60);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ZennevoLauncher/" + typeof(UpdateEngine).Assembly.GetName().Version);
            return client;
        }
        /// <summary>Sends every *.zennevo.example request to the loopback base URL instead.</summary>
        sealed class RealmHandler : DelegatingHandler
        {
            readonly Uri local;
            public RealmHandler(Uri local) : base(new HttpClientHandler()) { this.local = local; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                string host = request.RequestUri.Host;
                if (host == "zennevo.example" || host.EndsWith(".zennevo.example", StringComparison.OrdinalIgnoreCase))
                    request.RequestUri = new Uri(local, local.AbsolutePath.TrimEnd('/') + request.RequestUri.PathAndQuery);
                return base.SendAsync(request, token);
            }
        }

        public static async Task<string> ReadSmall(HttpClient http, string url, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                // Rejects early when the server declares a length; the running count below still
                // applies when the header is absent or understates the size.
                if (response.Content.Headers.ContentLength > SmallLimit) throw new IOException("The server response is too large.");
                using (Stream stream = await response.Content.ReadAsStreamAsync())
                using (MemoryStream copy = new MemoryStream())
                {
                    byte[] buffer = new byte[16384]; int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        copy.Write(buffer, 0, read);
                        if (copy.Length > SmallLimit) throw new IOException("The server response is too large.");
                    }
                    return Encoding.UTF8.GetString(copy.ToArray());
                }
            }
        }

        public UpdatePlan Plan(string envelope, IProgress<UpdateProgress> progress)
        {
            ReleaseManifest release = Verify(envelope);
            if (progress != null) progress.Report(new UpdateProgress("Checking installed files…"));
            // ToList runs the Where at once, so every release file is hashed and every path
            // checked here.
            List<ReleaseFile> changed = release.Files.Where(f => !Matches(Target(f.Path), f)).ToList();
            HashSet<string> kept = new HashSet<string>(release.Files.Select(f => Target(f.Path)), StringComparer.OrdinalIgnoreCase);
            ReleaseManifest installed = ReadInstalled();
            // Only unpreserved installed files that are dropped from the release and still match
            // their recorded hash are removed, so locally edited files are left in place.
            List<ReleaseFile> removed = installed == null ? new List<ReleaseFile>() : installed.Files.Where(f => !f.Preserve && !kept.Contains(Target(f.Path)) && Matches(Target(f.Path), f)).ToList();
            return new UpdatePlan { Envelope = envelope, Release = release, Changed = changed, Removed = removed };
        }

        /// <summary>
        /// Downloads each distinct hash once into Work/staged. A file is kept only after its size and
        /// hash check, so a cancelled download resumes with the verified files.
        /// </summary>
        public async Task Stage(UpdatePlan plan, HttpClient http, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            CheckAncestors(Staged); Directory.CreateDirectory(Staged);
            long total = plan.DownloadBytes, done = 0;
            string message = "Downloading Zennevo " + plan.Release.Version + "…";
            // Grouping by hash downloads identical content once; every file sharing that hash is
            // later copied from the same staged file.
            foreach (ReleaseFile f in plan.Changed.GroupBy(f => f.Hash).Select(g => g.First()))
            {
                token.ThrowIfCancellationRequested();
                string file = Path.Combine(Staged, f.Hash);
                // A staged file that already matches is reused, which is how an interrupted Stage
                // resumes.
                if (!Matches(file, f))
                {
                    string part = file + ".part";
                    using (HttpResponseMessage response = await http.GetAsync(Downloads + f.Hash, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        response.EnsureSuccessStatusCode();
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (FileStream output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[81920]; int read; long got = 0;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                            {
                                got += read;
                                // Reading stops once more than Size bytes have arrived, and the
                                // check after the loop then rejects the short file.
                                if (got > f.Size) break;
                                await output.WriteAsync(buffer, 0, read, token);
                                if (progress != null) progress.Report(new UpdateProgress(message, done + got, total));
                            }
                        }
                    }
                    if (!Matches(part, f)) { File.Delete(part); throw new InvalidDataException("A downloaded file failed verification: " + f.Path + ". Try again."); }
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(part, file);
                }
                // Skipped files are counted too, so done reaches DownloadBytes when the loop ends.
                done += f.Size;
                if (progress != null) progress.Report(new UpdateProgress(message, done, total));
            }
            // release.json is written last, so ApplyStaged finds it only after every file has been
            // staged and verified.
            File.WriteAllText(Path.Combine(Staged, "release.json"), plan.Envelope);
        }

        /// <summary>
        /// Puts the staged files in place under a journal: each target is backed up and marked
        /// Prepared before it is touched, the receipt is written last, then Committed. source is the
        /// folder holding the files by hash; null is Work/staged.
        /// </summary>
        public void Apply(UpdatePlan plan, IProgress<UpdateProgress> progress, string source)
        {
            source = source ?? Staged;
            foreach (ReleaseFile f in plan.Changed)
                if (!Matches(Path.Combine(source, f.Hash), f)) throw new IOException("The downloaded files are incomplete. Choose Check again.");
            // Changed entries come first as copies, followed by removals, which carry a null
            // value.
            List<KeyValuePair<string, ReleaseFile>> steps = plan.Changed.Select(f => new KeyValuePair<string, ReleaseFile>(Target(f.Path), f))
                .Concat(plan.Removed.Select(f => new KeyValuePair<string, ReleaseFile>(Target(f.Path), null))).ToList();
            string receipt = Path.Combine(Root, Receipt);
            // The journal records the previous receipt and whether each target existed, and it is
            // saved before the loop so Recover can undo a crash at any step.
            UpdateJournal journal = new UpdateJournal { PreviousReceipt = File.Exists(receipt) ? File.ReadAllText(receipt) : null };
            foreach (KeyValuePair<string, ReleaseFile> step in steps) journal.Files.Add(new UndoFile { Path = step.Key, Existed = File.Exists(step.Key) });
            if (Directory.Exists(Backup)) Directory.Delete(Backup, true);
            Directory.CreateDirectory(Backup);
            Save(journal);
            for (int i = 0; i < steps.Count; i++)
            {
                if (progress != null) progress.Report(new UpdateProgress("Installing files…", i, steps.Count));
                UndoFile undo = journal.Files[i];
                if (undo.Existed) File.Copy(undo.Path, Saved(i), true);
                // Marked and saved before the target changes; a crash right after this only makes
                // Recover restore an unchanged file from its backup.
                undo.Prepared = true; Save(journal);
                if (steps[i].Value == null) { if (undo.Existed) File.Delete(undo.Path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(undo.Path));
                File.Copy(Path.Combine(source, steps[i].Value.Hash), undo.Path, true);
            }
            // The receipt is written before Committed is set, so a crash between the two rolls the
            // receipt back along with the files.
            File.WriteAllText(receipt, plan.Envelope);
            journal.Committed = true; Save(journal);
            // With Committed set, Recover only deletes the journal and the backups.
            Recover();
            // A caller-supplied source folder is left alone; only the default staging folder,
            // including release.json, is cleared so the same update is not applied twice.
            if (source == Staged && Directory.Exists(Staged)) Directory.Delete(Staged, true);
            if (progress != null) progress.Report(new UpdateProgress("Installed Zennevo " + plan.Release.Version + ".", steps.Count, steps.Count));
        }

        /// <summary>The --apply helper: finishes or rolls back an earlier apply, then applies what Stage saved.</summary>
        public void ApplyStaged(IProgress<UpdateProgress> progress)
        {
            // Runs first because Apply would otherwise overwrite the journal of an earlier
            // interrupted apply.
            Recover();
            string staged = Path.Combine(Staged, "release.json");
            if (!File.Exists(staged)) throw new IOException("No downloaded update was found. Open Zennevo to check again.");
            // Plan checks the staged envelope's signature again and compares it against the files
            // now on disk before Apply takes them from Work/staged.
            Apply(Plan(File.ReadAllText(staged), progress), progress, null);
        }
    }
}
