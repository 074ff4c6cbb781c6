/*
 * Shared fixtures for the launcher tests. Scratch gives each test instance its own random
 * temporary folder and helpers to write and hash files. Its Sign method serializes a manifest,
 * signs the UTF-8 bytes with RSA SHA-256 PKCS#1 and wraps payload and signature in a SignedRelease
 * envelope. Realm starts the realm server under dotnet on a free loopback port, collects its
 * output into Log and waits for a listening line before returning; Requests polls that log. The
 * realm dll is located once per test process, built with dotnet build if absent, and cached in a
 * static field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Zennevo.Launcher;

namespace Zennevo.LauncherTests
{
    /// <summary>A temporary folder per test, the repository's paths, and releases signed by a key of the test's own.</summary>
    public class Scratch : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new GUID keep concurrent or leftover folders apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "zennevo-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public Scratch() { Directory.CreateDirectory(Dir); }
        /// <summary>
        /// An IOException while deleting, such as a file still open, is ignored so cleanup does not
        /// fail the test.
        /// </summary>
        public virtual void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
        public string PathOf(string rel) { return Path.Combine(Dir, rel); }
        /// <summary>
        /// Creates any missing parent folders and returns the full path.
        /// </summary>
        public string Write(string rel, string text) { string p = PathOf(rel); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); return p; }

        /// <summary>
        /// Walks up from the test binary's folder until one contains the solution file. If none
        /// does, GetDirectoryName eventually returns null and Path.Combine throws.
        /// </summary>
        public static string Repo { get { string d = AppDomain.CurrentDomain.BaseDirectory; while (!File.Exists(Path.Combine(d, "Zennevo.sln"))) d = Path.GetDirectoryName(d); return d; } }
        public static string LauncherExe { get { return typeof(UpdateEngine).Assembly.Location; } }

        /// <summary>
        /// Lowercase hex of the SHA-256, 64 characters, the same form Release uses for source file
        /// names.
        /// </summary>
        public static string Hash(string file) { using (SHA256 sha = SHA256.Create()) using (FileStream s = File.OpenRead(file)) return string.Concat(sha.ComputeHash(s).Select(b => b.ToString("x2"))); }
        public static ReleaseFile Entry(string root, string rel, bool preserve = false) { string f = Path.Combine(root, rel); return new ReleaseFile { Path = rel, Hash = Hash(f), Size = new FileInfo(f).Length, Preserve = preserve }; }

        /// <summary>A signed envelope over a manifest, as the release service sends it.</summary>
        public static string Sign(RSA key, ReleaseManifest manifest)
        {
            // The signature covers exactly these UTF-8 bytes, so any later edit to the payload
            // string breaks verification.
            string payload = new JavaScriptSerializer().Serialize(manifest);
            string signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // The envelope is serialized again, so the payload appears inside it as an escaped
            // JSON string.
            return new JavaScriptSerializer().Serialize(new SignedRelease { Payload = payload, Signature = signature });
        }
        public static RSA NewKey() { RSA rsa = RSA.Create(); rsa.KeySize = 2048; return rsa; }
    }

    /// <summary>The realm stand-in (stubs/Realm) on a free loopback port, serving one release folder.</summary>
    sealed class Realm : IDisposable
    {
        readonly Process process;
        public readonly string Url, PublicKeyFile;
        public readonly List<string> Log = new List<string>();

        public Realm(string keyDir, string release, string version, params string[] options)
        {
            // Port 0 lets the OS pick a free loopback port, which is released for the realm
            // process to bind.
            int port; TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            PublicKeyFile = Path.Combine(keyDir, "release-key.xml");
            // Key files and data go under keyDir. --release is omitted when release is null, and
            // extra options are joined with spaces without quoting.
            string args = Dll + " --port " + port + " --key \"" + Path.Combine(keyDir, "realm-key.xml") + "\" --public-key \"" + PublicKeyFile + "\" --data \"" + Path.Combine(keyDir, "realm-data") + "\" --version " + version
                + (release != null ? " --release \"" + release + "\"" : "") + " " + string.Join(" ", options);
            process = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var ready = new ManualResetEventSlim();
            // The callback runs on another thread, so lines are added under a lock on Log; the
            // first line containing "listening" releases the constructor.
            process.OutputDataReceived += (s, e) => { if (e.Data == null) return; lock (Log) Log.Add(e.Data); if (e.Data.Contains("listening")) ready.Set(); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // Waits up to 60 seconds and puts the collected output into the exception on timeout.
            if (!ready.Wait(60000)) throw new Exception("The realm stand-in did not start: " + string.Join("\n", Log));
        }
        /// <summary>Requests logged for a path; the stand-in logs after answering, so this waits a moment for the expected count.</summary>
        public int Requests(string path, int expected)
        {
            Func<int> count = () => { lock (Log) return Log.Count(l => l.Contains(path)); };
            // Polls every 100 ms for at most 30 tries, about three seconds, until the count
            // reaches expected.
            for (int i = 0; i < 30 && count() < expected; i++) Thread.Sleep(100);
            // The extra 200 ms lets further matching lines arrive, so a caller can see more
            // requests than it expected.
            Thread.Sleep(200);
            return count();
        }
        /// <summary>
        /// InvalidOperationException, as when the process has already exited, is ignored so Dispose
        /// still releases the Process object.
        /// </summary>
        public void Dispose() { try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { } process.Dispose(); }

        /// <summary>
        /// Quoted path of the realm dll, cached for the whole test process.
        /// </summary>
        static string dll;
        /// <summary>The stand-in's newest build; built once when there is none.</summary>
        static string Dll
        {
            get
            {
                if (dll != null) return dll;
                string bin = Path.Combine(Scratch.Repo, "stubs", "Realm", "bin");
                // Picks the most recently written ZennevoRealm.dll anywhere under bin, or null
                // when bin is missing.
                Func<string> find = () => Directory.Exists(bin) ? Directory.GetFiles(bin, "ZennevoRealm.dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
                // Builds only when no dll exists; an existing older build is used as it is.
                if (find() == null)
                    using (Process build = Process.Start(new ProcessStartInfo("dotnet", "build \"" + Path.Combine(Scratch.Repo, "stubs", "Realm", "Realm.csproj") + "\" -v q") { UseShellExecute = false }))
                        build.WaitForExit();
                // Quoted so the path survives spaces in the dotnet argument string.
                return dll = "\"" + find() + "\"";
            }
        }
    }
}
