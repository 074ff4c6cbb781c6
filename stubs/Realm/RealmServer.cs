// STAND-IN: replaces the Zennevo realm servers (https://play.zennevo.example and https://zennevo.example) on this
// machine. An HttpListener on 127.0.0.1 that the launcher and the game reach through the ZENNEVO_REALM_URL setting.
// Routes are registered by every IRealmRoutes class in this assembly (ReleaseRoutes.cs here; the game's /api/…
// routes go in their own files the same way), so new routes need no edit of this file.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Zennevo.Realm
{
    /// <summary>A set of routes; each implementation is created once at start-up and registers itself.</summary>
    public interface IRealmRoutes { void Register(RealmServer server); }

    public sealed class RealmServer
    {
        readonly List<(string Method, string Path, bool Prefix, Func<HttpListenerContext, Task> Handler)> routes = new();
        /// <summary>Command-line options: --name value (the last one wins); Many("name") gives every value.</summary>
        public Dictionary<string, List<string>> Options { get; } = new();
        public string Option(string name, string fallback = null) => Options.TryGetValue(name, out var v) && v.Count > 0 ? v[^1] : fallback;
        public IReadOnlyList<string> Many(string name) => Options.TryGetValue(name, out var v) ? v : new List<string>();
        /// <summary>The player count /health reports; the game's routes may replace it with their session count.</summary>
        public Func<int> Online { get; set; }
        public DateTimeOffset? ShutdownAt { get; set; }

        public void Map(string method, string path, Func<HttpListenerContext, Task> handler) => routes.Add((method, path, false, handler));
        /// <summary>Every path that starts with prefix (e.g. "/api/").</summary>
        public void MapPrefix(string method, string prefix, Func<HttpListenerContext, Task> handler) => routes.Add((method, prefix, true, handler));

        public static readonly JsonSerializerOptions JsonOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public static Task Json(HttpListenerContext context, object value, int status = 200) =>
            Bytes(context, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, JsonOptions)), "application/json; charset=utf-8", status);
        public static async Task Bytes(HttpListenerContext context, byte[] body, string type, int status = 200)
        {
            context.Response.StatusCode = status; context.Response.ContentType = type; context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }

        static async Task<int> Main(string[] args)
        {
            var server = new RealmServer();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) { Console.Error.WriteLine("Unexpected argument: " + args[i]); return 2; }
                string name = args[i][2..];
                string value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
                if (!server.Options.TryGetValue(name, out var list)) server.Options[name] = list = new List<string>();
                list.Add(value);
            }
            int online = int.Parse(server.Option("online", "0"));
            server.Online = () => online;
            if (server.Option("shutdown-in") is string minutes) server.ShutdownAt = DateTimeOffset.UtcNow.AddMinutes(double.Parse(minutes, System.Globalization.CultureInfo.InvariantCulture));
            server.Map("GET", "/health", c => Json(c, server.ShutdownAt is DateTimeOffset at
                ? new Dictionary<string, object> { ["game"] = "Zennevo", ["online"] = server.Online(), ["shutdownAt"] = at.ToString("o"), ["protocol"] = ProjectLegacy.Simulation.Online.OnlineProtocol.Version, ["clientVersion"] = server.Option("client-version", ProjectLegacy.Simulation.Online.ClientRelease.Version) }
                : new Dictionary<string, object> { ["game"] = "Zennevo", ["online"] = server.Online(), ["protocol"] = ProjectLegacy.Simulation.Online.OnlineProtocol.Version, ["clientVersion"] = server.Option("client-version", ProjectLegacy.Simulation.Online.ClientRelease.Version) }));
            // News: the text of --news-file, read again on every request (so it can change while running), else --news.
            server.Map("GET", "/launcher-news", c => Json(c, new Dictionary<string, object> {
                ["news"] = server.Option("news-file") is string file && File.Exists(file) ? File.ReadAllText(file) : server.Option("news", "") }));
            foreach (Type type in typeof(RealmServer).Assembly.GetTypes().Where(t => typeof(IRealmRoutes).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract))
                ((IRealmRoutes)Activator.CreateInstance(type)).Register(server);

            int port = int.Parse(server.Option("port", "5080"));
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Realm stand-in listening on http://127.0.0.1:{port}/  (set ZENNEVO_REALM_URL=http://127.0.0.1:{port}/)");
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => server.Handle(context));
            }
        }

        async Task Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath, method = context.Request.HttpMethod;
            try
            {
                var route = routes.FirstOrDefault(r => r.Method == method && (r.Prefix ? path.StartsWith(r.Path, StringComparison.Ordinal) : path == r.Path));
                if (route.Handler == null) await Json(context, new Dictionary<string, object> { ["error"] = "not found" }, 404);
                else await route.Handler(context);
                Console.WriteLine($"{method} {context.Request.Url.PathAndQuery} -> {context.Response.StatusCode}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{method} {path} failed: {e.Message}");
                try { await Json(context, new Dictionary<string, object> { ["error"] = e.Message }, 500); } catch { context.Response.Abort(); }
            }
        }
    }
}
