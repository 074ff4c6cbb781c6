// STAND-IN: replaces the release service at https://zennevo.example/downloads/update/ for the launcher.
// Builds a release from a folder (--release DIR: every file with its SHA-256 and size, Format 1, --version, --notes,
// --preserve PATH for files removal must keep), signs the manifest with a key of its own (RSA-SHA256, PKCS#1 v1.5,
// --key FILE, made on first use) and writes the public key (RSAKeyValue XML) to --public-key FILE, the file the
// launcher's ZENNEVO_RELEASE_KEY setting names. Serves release.json and the files by hash.
// --tamper alters the payload after signing; --throttle N sends file bodies at about N bytes a second.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zennevo.Realm
{
    sealed class ReleaseRoutes : IRealmRoutes
    {
        readonly Dictionary<string, string> byHash = new();
        string envelope;
        int throttle;

        public void Register(RealmServer server)
        {
            string folder = server.Option("release");
            if (folder == null) return;
            folder = Path.GetFullPath(folder);
            throttle = int.Parse(server.Option("throttle", "0"));
            var preserve = new HashSet<string>(server.Many("preserve").Select(p => p.Replace('\\', '/')));
            var files = new List<object>();
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string rel = Path.GetRelativePath(folder, file).Replace('\\', '/');
                string hash;
                using (FileStream stream = File.OpenRead(file)) hash = Convert.ToHexStringLower(SHA256.HashData(stream));
                byHash[hash] = file;
                files.Add(new { Path = rel, Hash = hash, Size = new FileInfo(file).Length, Preserve = preserve.Contains(rel) });
            }
            string payload = JsonSerializer.Serialize(new { Format = 1, Version = server.Option("version", "1.0.0"), Notes = server.Option("notes", "Release notes."), Files = files }, RealmServer.JsonOptions);

            string keyFile = Path.GetFullPath(server.Option("key", "realm-key.xml"));
            using RSA rsa = RSA.Create(2048);
            if (File.Exists(keyFile)) rsa.FromXmlString(File.ReadAllText(keyFile));
            else { Directory.CreateDirectory(Path.GetDirectoryName(keyFile)); File.WriteAllText(keyFile, rsa.ToXmlString(true)); }
            string publicKey = Path.GetFullPath(server.Option("public-key", "release-key.xml"));
            Directory.CreateDirectory(Path.GetDirectoryName(publicKey));
            File.WriteAllText(publicKey, rsa.ToXmlString(false));
            string signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            if (server.Option("tamper") != null) payload = payload.Replace("\"Notes\":\"", "\"Notes\":\"(altered) ");
            envelope = JsonSerializer.Serialize(new { Payload = payload, Signature = signature }, RealmServer.JsonOptions);
            Console.WriteLine($"Release {server.Option("version", "1.0.0")}: {files.Count} files from {folder}; public key written to {publicKey}");

            server.Map("GET", "/downloads/update/release.json", c => RealmServer.Bytes(c, Encoding.UTF8.GetBytes(envelope), "application/json; charset=utf-8"));
            server.MapPrefix("GET", "/downloads/update/files/", Serve);
        }

        async Task Serve(HttpListenerContext context)
        {
            string hash = context.Request.Url.AbsolutePath["/downloads/update/files/".Length..];
            if (!byHash.TryGetValue(hash, out string file)) { await RealmServer.Json(context, new Dictionary<string, object> { ["error"] = "no such file" }, 404); return; }
            byte[] body = await File.ReadAllBytesAsync(file);
            context.Response.ContentType = "application/octet-stream"; context.Response.ContentLength64 = body.Length;
            int chunk = throttle > 0 ? Math.Max(1024, throttle / 10) : body.Length;
            try
            {
                for (int at = 0; at < body.Length; at += chunk)
                {
                    await context.Response.OutputStream.WriteAsync(body.AsMemory(at, Math.Min(chunk, body.Length - at)));
                    if (throttle > 0) await Task.Delay(100);
                }
                context.Response.Close();
            }
            catch (Exception) { context.Response.Abort(); }
        }
    }
}
