using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace RealmTests;

/// <summary>One realm stand-in on a free loopback port for the whole test run, with its own data folder.</summary>
public sealed class RealmProcess : IDisposable
{
    public const string Invitation = "TEST2345";
    public string Url { get; }
    readonly Process process;
    readonly string data = Directory.CreateTempSubdirectory("realm-tests-").FullName;

    public RealmProcess()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        string program = typeof(Zennevo.Realm.RealmServer).Assembly.Location;
        process = Process.Start(new ProcessStartInfo("dotnet", [program, "--port", port.ToString(), "--data", data, "--invitation", Invitation, "--gm", "warden:100"])
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        while (process.StandardOutput.ReadLine() is string line && !line.StartsWith("Realm stand-in listening")) { }
        _ = process.StandardOutput.ReadToEndAsync();
    }

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
        Directory.Delete(data, true);
    }
}

[CollectionDefinition("realm")]
public sealed class RealmCollection : ICollectionFixture<RealmProcess> { }

/// <summary>Talks to the stand-in as the game's OnlinePost does; a replica world makes the commands as the game's does.</summary>
public sealed class RealmClient(string url, string version = ClientRelease.Version)
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    /// <summary>Built once: a replica takes its own view of each region, and building forty takes seconds.</summary>
    static readonly Lazy<Region[]> Regions = new(() => Enumerable.Range(0, 40).Select(i => new Region(i)).ToArray());
    public string Token = "";
    public FrameDecoder Decoder = new();
    public CampaignWorld Replica;
    public FrameUpdate LastUpdate;
    readonly List<GameCommand> queued = new();
    long sequence;

    public async Task<(HttpStatusCode Status, string Body)> Post(string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url + path);
        request.Headers.Add("X-Zennevo-Protocol", 3.ToString());
        request.Headers.Add("X-Zennevo-Client", version);
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (Token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        using var response = await Http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public static string Error(string body) => JsonDocument.Parse(body).RootElement.GetProperty("error").GetString();

    public async Task<LoginReply> SignIn(string account, string password = "a long enough password", bool register = false)
    {
        var (status, body) = await Post(register ? "/api/register" : "/api/login", new AuthRequest(account, password, register ? RealmProcess.Invitation : ""));
        Assert.True(status == HttpStatusCode.OK, body);
        var reply = JsonSerializer.Deserialize<LoginReply>(body, WebJson);
        Token = reply.Token;
        return reply;
    }

    public async Task<WorldFrame> Enter(string name, bool create = false)
    {
        var (status, body) = await Post(create ? "/api/create" : "/api/enter",
            create ? new CharacterChoice(name, Profession.Wizard, 0, CharacterChoice.Preset(Profession.Wizard)) : new { Name = name });
        Assert.True(status == HttpStatusCode.OK, body);
        var frame = JsonSerializer.Deserialize<WorldFrame>(body, StateCodec.Options);
        Replica = new CampaignWorld(frame.Choice, 731, false, Regions.Value);
        Replica.ApplyFrame(frame);
        sequence = frame.Ack;
        Replica.AttachReplica(c => queued.Add(c with { Sequence = ++sequence }));
        Decoder = new FrameDecoder();
        return frame;
    }

    /// <summary>Sends the commands the replica queued (or none, a poll) and applies the answer as the game's pump does.</summary>
    public async Task<WorldFrame> Play()
    {
        var (status, body) = await Post("/api/play", new PlayRequest(queued.ToArray(), Decoder.Revision));
        Assert.True(status == HttpStatusCode.OK, body);
        queued.Clear();
        LastUpdate = JsonSerializer.Deserialize<FrameUpdate>(body, StateCodec.Options);
        var frame = Decoder.Decode(LastUpdate);
        Replica.ApplyFrame(frame);
        Replica.AttachReplica(c => queued.Add(c with { Sequence = ++sequence }));
        return frame;
    }

}
