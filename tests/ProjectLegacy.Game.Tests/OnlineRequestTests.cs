using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace ProjectLegacy.Game.Tests;

/// <summary>
/// A refused online request (WatchpostGame.Online.cs): the message the player is shown comes from the server's "error"
/// field, else from the status code. A loopback listener answers; the game is constructed but never run, and OnlinePost
/// is reached by reflection. Needs a display for SDL (tests/run.sh).
/// </summary>
[Collection(nameof(WatchpostGame))]
public sealed class OnlineRequestTests : IDisposable
{
    readonly WatchpostGame game = new();
    readonly HttpListener server = new();

    public OnlineRequestTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        server.Prefixes.Add(url);
        server.Start();
        typeof(WatchpostGame).GetField("serverAddress", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(game, url);
    }

    public void Dispose() { server.Close(); game.Dispose(); }

    async Task<string> Refused(int status, string body)
    {
        var post = (Task<string>)typeof(WatchpostGame).GetMethod("OnlinePost", BindingFlags.NonPublic | BindingFlags.Instance)!
            .MakeGenericMethod(typeof(string)).Invoke(game, ["/api/login", new { }, false, CancellationToken.None])!;
        var context = await server.GetContextAsync();
        context.Response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
        return (await Assert.ThrowsAsync<InvalidOperationException>(() => post)).Message;
    }

    [Fact]
    public async Task ARefusalShowsTheServersErrorAndWithoutOneItsStatus()
    {
        Assert.Equal("That name is taken.", await Refused(409, """{"error":"That name is taken."}"""));
        Assert.Equal("Server request failed (503).", await Refused(503, """{"message":"busy"}"""));
        Assert.Equal("Server request failed (502).", await Refused(502, "Bad gateway"));
    }
}
