using System.Net;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace RealmTests;

[Collection("realm")]
public sealed class GameApiTests(RealmProcess realm)
{
    RealmClient Client(string version = ClientRelease.Version) => new(realm.Url, version);

    [Fact]
    public async Task Register_needs_the_invitation_and_login_the_password()
    {
        var client = Client();
        var (status, body) = await client.Post("/api/register", new AuthRequest("ines", "a long enough password", ""));
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Contains("invitation", RealmClient.Error(body));
        (status, body) = await client.Post("/api/register", new AuthRequest("ines", "short", RealmProcess.Invitation));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("12 characters", RealmClient.Error(body));

        var registered = await client.SignIn("ines", register: true);
        Assert.Equal(0, registered.Rank);
        Assert.Empty(registered.Characters);

        (status, body) = await client.Post("/api/login", new AuthRequest("ines", "not the password at all"));
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("Wrong account name or password.", RealmClient.Error(body));
        Assert.NotEqual(registered.Token, (await client.SignIn("INES")).Token);
    }

    [Fact]
    public async Task Create_and_enter_answer_full_frames_and_fill_the_roster()
    {
        var client = Client();
        await client.SignIn("cora", register: true);
        var created = await client.Enter("Corwyn", create: true);
        Assert.Equal(3, created.Version);
        Assert.Equal("Corwyn", created.Choice.Name);
        Assert.Equal("Corwyn", client.Replica.Hero.Name);
        Assert.Empty(created.Capabilities);

        var (status, body) = await client.Post("/api/create", new CharacterChoice("corwyn", Profession.Cleric, 0, [10, 10, 10, 10, 10, 10]));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("24 points", RealmClient.Error(body));

        var login = await client.SignIn("cora");
        Assert.Equal("Corwyn", Assert.Single(login.Characters).Name);
        Assert.Equal(1, login.Overview["Corwyn"].Level);
        Assert.Equal(client.Replica.Map.Name, login.Overview["Corwyn"].Region);
        Assert.Equal(created.Self["Position"].GetRawText(), (await client.Enter("corwyn")).Self["Position"].GetRawText());
    }

    [Fact]
    public async Task Play_runs_a_move_and_answers_deltas_with_ack_and_feedback()
    {
        var client = Client();
        await client.SignIn("mova", register: true);
        var entered = await client.Enter("Mova", create: true);
        Tile origin = client.Replica.Position, next = Step(client, entered);
        Assert.True(client.Replica.Move(next));

        var frame = await client.Play();
        Assert.Equal(0, client.LastUpdate.Baseline);
        Assert.Equal(1, frame.Ack);
        Assert.Equal(1, Assert.Single(frame.Feedback).Sequence);
        for (int i = 0; i < 50 && client.Replica.Position == origin; i++) { await Task.Delay(100); await client.Play(); }
        Assert.Equal(next, client.Replica.Position);

        frame = await client.Play();
        Assert.NotEqual(0, client.LastUpdate.Baseline);
        Assert.Null(client.LastUpdate.Full);
        Assert.Equal(1, frame.Ack);
        Assert.Empty(frame.Feedback);
    }

    [Fact]
    public async Task Leave_saves_and_entering_again_keeps_the_progress()
    {
        var client = Client();
        await client.SignIn("lena", register: true);
        Tile next = Step(client, await client.Enter("Lena", create: true));
        client.Replica.Move(next);
        for (int i = 0; i < 50 && client.Replica.Position != next; i++) await client.Play();
        Assert.Equal(HttpStatusCode.OK, (await client.Post("/api/leave", new { })).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await client.Post("/api/play", new PlayRequest([], 0))).Status);

        await client.SignIn("lena");
        await client.Enter("Lena");
        Assert.Equal(next, client.Replica.Position);
    }

    [Fact]
    public async Task Sign_out_ends_the_session()
    {
        var client = Client();
        await client.SignIn("sola", register: true);
        await client.Enter("Sola", create: true);
        Assert.Equal(HttpStatusCode.OK, (await client.Post("/api/lobby/" + client.Token, new { })).Status);
        var (status, body) = await client.Post("/api/play", new PlayRequest([], 0));
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Contains("Sign in again", RealmClient.Error(body));
    }

    [Fact]
    public async Task Delete_needs_the_name_and_removes_the_character()
    {
        var client = Client();
        await client.SignIn("dara", register: true);
        await client.Enter("Dara", create: true);
        var (status, _) = await client.Post("/api/lobby/delete", new Dictionary<string, string> { ["name"] = "Dara", ["confirmation"] = "Dora" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        (status, _) = await client.Post("/api/lobby/delete", new Dictionary<string, string> { ["name"] = "Dara", ["confirmation"] = "Dara" });
        Assert.Equal(HttpStatusCode.OK, status);

        Assert.Empty((await client.SignIn("dara")).Characters);
        Assert.Equal(HttpStatusCode.NotFound, (await client.Post("/api/enter", new { Name = "Dara" })).Status);
        await client.Enter("Dara", create: true);
    }

    [Fact]
    public async Task Another_client_version_gets_426()
    {
        var (status, body) = await Client("2026.10.01.1").Post("/api/login", new AuthRequest("anyone", "a long enough password"));
        Assert.Equal(HttpStatusCode.UpgradeRequired, status);
        Assert.Equal(ClientRelease.UpdateMessage(ClientRelease.Version), RealmClient.Error(body));
    }

    [Fact]
    public async Task Staff_tools_follow_the_rank()
    {
        var player = Client();
        await player.SignIn("pell", register: true);
        await player.Enter("Pell", create: true);
        player.Replica.Announce("Free gold!");
        var refused = await player.Play();
        Assert.Contains("(announce)", Assert.Single(refused.Feedback).Text);
        Assert.Empty(refused.Notices);

        var gm = Client();
        Assert.Equal(100, (await gm.SignIn("warden", register: true)).Rank);
        var entered = await gm.Enter("Warden", create: true);
        Assert.Contains("announce", entered.Capabilities);
        Assert.DoesNotContain("grantCoins", entered.Capabilities);
        Assert.Equal(0, entered.Players.Single(p => p.Name == "Pell").NameRank);
        gm.Replica.Announce("The bridge is open.");
        Assert.Equal("Announcement sent.", Assert.Single((await gm.Play()).Feedback).Text);
        var heard = await player.Play();
        Assert.Equal("The bridge is open.", Assert.Single(heard.Notices).Text);
        // Peers travel with the rank their session holds, so the game draws the warden's name in its colour.
        Assert.Equal(100, heard.Players.Single(p => p.Name == "Warden").NameRank);
    }

    [Fact]
    public async Task Players_see_each_other_tell_and_group_in_the_shared_world()
    {
        var tara = Client();
        await tara.SignIn("tara", register: true);
        await tara.Enter("Tara", create: true);
        var bram = Client();
        await bram.SignIn("bram", register: true);
        Assert.Contains((await bram.Enter("Bram", create: true)).Players, p => p.Name == "Tara");

        tara.Replica.Chat("/tell Bram meet me at the fountain");
        tara.Replica.PartyAction("invite", "Bram");
        await tara.Play();
        var heard = await bram.Play();
        Assert.Contains(heard.ChatSignals, c => c.Kind == "tell" && c.Sender == "Tara" && c.Body == "meet me at the fountain");
        Assert.Equal("Tara", heard.Party.Invitation);

        bram.Replica.PartyAction("accept", "Tara");
        var grouped = await bram.Play();
        Assert.Equal(["Bram", "Tara"], grouped.Party.Members.Select(m => m.Name).Order());
        Assert.Equal("Tara", grouped.Party.Leader);
    }

    /// <summary>The first open neighbour with a route, as the game's online check picks it, that no other player stands on.</summary>
    static Tile Step(RealmClient client, WorldFrame frame)
    {
        Tile origin = client.Replica.Position;
        return new[] { new Tile(origin.X + 1, origin.Y), new Tile(origin.X, origin.Y + 1), new Tile(origin.X - 1, origin.Y) }
            .First(t => client.Replica.Map.Open(t) && client.Replica.Route(t).Count > 1 && frame.Players.All(p => p.Position != t));
    }
}
