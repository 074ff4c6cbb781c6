// STAND-IN: the game server of the Zennevo realm (https://play.zennevo.example/api/…), which is not rebuilt here.
// It does the real work with the game's own library: accounts behind an invitation code (--invitation CODE, else a
// random one printed at start), a roster of up to ten characters per account, each character's CampaignWorld in one
// SharedCampaign advanced in real time, commands checked by GameCommands and the rank's capabilities (StaffPolicy;
// --gm ACCOUNT[:RANK] gives an account a staff rank, 255 when no rank is given), frames by FrameEncoder, characters
// saved with StateCodec in --data DIR (default realm-data). Every /api/ request must carry the client version the
// server expects (--client-version, default the library's ClientRelease.Version) and protocol 3, else 426.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace Zennevo.Realm
{
    sealed class GameRoutes : IRealmRoutes
    {
        sealed class Session
        {
            public string Token;
            public Account Account;
            public int Rank;
            public CampaignWorld World;
            public CharacterChoice Choice;
            public FrameEncoder Encoder;
            public long Ack;
            public DateTime Seen;
            public string Message = "";
            public List<CommandFeedback> Feedback = new();
            public List<WorldNotice> Notices = new();
        }

        sealed class Refused(int status, string message) : Exception(message) { public int Status { get; } = status; }
        sealed record EnterRequest(string Name);

        static readonly JsonSerializerOptions Body = new() { PropertyNameCaseInsensitive = true };
        readonly object gate = new();
        readonly Dictionary<string, Session> sessions = new();
        readonly Dictionary<string, int> staff = new(StringComparer.OrdinalIgnoreCase);
        readonly List<System.Runtime.InteropServices.PosixSignalRegistration> stopping = new();
        RealmServer server;
        Accounts accounts;
        string invitation, clientVersion;
        Task<SharedCampaign> building;
        SharedCampaign shared;
        long noticeId;

        public void Register(RealmServer server)
        {
            this.server = server;
            accounts = new Accounts(Path.GetFullPath(server.Option("data", "realm-data")));
            invitation = server.Option("invitation") ?? string.Concat(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8));
            clientVersion = server.Option("client-version", ClientRelease.Version);
            foreach (string gm in server.Many("gm"))
                staff[gm.Split(':')[0]] = gm.Contains(':') ? int.Parse(gm.Split(':')[1]) : 255;
            if (server.Option("online") == null) server.Online = () => { lock (gate) return sessions.Values.Count(s => s.World != null); };
            Console.WriteLine($"Game realm: invitation code {invitation}; client version {clientVersion}; data in {Path.GetFullPath(server.Option("data", "realm-data"))}");
            // Building the forty regions takes a while, so it starts at once rather than on the first entry.
            var started = Stopwatch.StartNew();
            building = Task.Run(() => { var world = new SharedCampaign(); Console.WriteLine($"Game world ready ({started.Elapsed.TotalSeconds:0.0} s)."); return world; });
            // Stopping the stand-in (Ctrl+C, kill) saves the characters in the world first.
            foreach (var signal in new[] { System.Runtime.InteropServices.PosixSignal.SIGINT, System.Runtime.InteropServices.PosixSignal.SIGTERM })
                stopping.Add(System.Runtime.InteropServices.PosixSignalRegistration.Create(signal, _ => { lock (gate) foreach (Session s in sessions.Values.Where(s => s.World != null)) accounts.Store(s.Account, s.World); }));

            server.Map("POST", "/api/register", Api(Register, false));
            server.Map("POST", "/api/login", Api(Login, false));
            server.Map("POST", "/api/create", Api(Create));
            server.Map("POST", "/api/enter", Api(Enter));
            server.Map("POST", "/api/play", Api(Play));
            server.Map("POST", "/api/leave", Api((s, _) => { if (s.World != null && !s.World.CanReturnToLobby) throw new Refused(409, "Leave combat for thirty seconds before returning to the lobby."); Depart(s); return new { }; }));
            server.Map("POST", "/api/lobby/delete", Api(Delete));
            // Sign-out: the client posts lobby/<token>.
            server.MapPrefix("POST", "/api/lobby/", Api((_, c) => { if (sessions.Remove(((string)c)["/api/lobby/".Length..], out Session s)) Depart(s); return new { }; }, false, true));
        }

        /// <summary>The version gate, the session by bearer token, the body, and errors as {"error": …}; the work runs under one lock.</summary>
        Func<HttpListenerContext, Task> Api(Func<Session, object, object> work, bool signedIn = true, bool path = false) => async context =>
        {
            if (context.Request.Headers["X-Zennevo-Client"] != clientVersion || context.Request.Headers["X-Zennevo-Protocol"] != OnlineProtocol.Version.ToString())
            {
                await Error(context, 426, ClientRelease.UpdateMessage(clientVersion));
                return;
            }
            string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            object result;
            try
            {
                lock (gate)
                {
                    Session session = null;
                    string token = context.Request.Headers["Authorization"] is string auth && auth.StartsWith("Bearer ") ? auth[7..] : "";
                    if (signedIn && !sessions.TryGetValue(token, out session)) throw new Refused(401, "Your session has ended. Sign in again.");
                    if (session != null) session.Seen = DateTime.UtcNow;
                    result = work(session, path ? context.Request.Url.AbsolutePath : body);
                    if (session != null) session.Seen = DateTime.UtcNow; // a long first entry (the world still building) is not idleness
                }
            }
            catch (Refused refused) { await Error(context, refused.Status, refused.Message); return; }
            catch (JsonException) { await Error(context, 400, "Malformed request."); return; }
            if (result is WorldFrame or FrameUpdate)
                await RealmServer.Bytes(context, JsonSerializer.SerializeToUtf8Bytes(result, result.GetType(), StateCodec.Options), "application/json; charset=utf-8");
            else await RealmServer.Json(context, result);
        };

        static Task Error(HttpListenerContext context, int status, string text) => RealmServer.Json(context, new Dictionary<string, object> { ["error"] = text }, status);

        static T Read<T>(object body) => JsonSerializer.Deserialize<T>((string)body, Body) ?? throw new JsonException();

        object Register(Session _, object body)
        {
            var request = Read<AuthRequest>(body);
            if (!string.Equals(request.Invitation?.Trim(), invitation, StringComparison.OrdinalIgnoreCase)) throw new Refused(403, "A valid invitation code is required to create an account.");
            if (!Accounts.ValidName(request.Account)) throw new Refused(400, "Choose an account name of 3 to 24 letters, digits, hyphens or underscores.");
            if ((request.Password ?? "").Length < 12) throw new Refused(400, "Password is too short; use at least 12 characters.");
            if (accounts.Find(request.Account) != null) throw new Refused(409, "That account name is already taken.");
            return SignIn(accounts.Create(request.Account, request.Password));
        }

        object Login(Session _, object body)
        {
            var request = Read<AuthRequest>(body);
            Account account = accounts.Find(request.Account);
            if (account == null || !Accounts.Check(account, request.Password)) throw new Refused(401, "Wrong account name or password.");
            return SignIn(account);
        }

        LoginReply SignIn(Account account)
        {
            var session = new Session { Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)), Account = account, Rank = staff.GetValueOrDefault(account.Name), Seen = DateTime.UtcNow };
            sessions[session.Token] = session;
            return new LoginReply(session.Token, session.Rank, account.Characters.ToArray(), accounts.Overview(account));
        }

        object Create(Session session, object body)
        {
            var choice = Read<CharacterChoice>(body);
            if (choice.Validate() is string problem) throw new Refused(400, problem);
            choice = choice with { Name = choice.Name.Trim(), Surname = (choice.Surname ?? "").Trim() };
            if (session.Account.Characters.Count >= 10) throw new Refused(409, "An account holds at most ten characters. Delete one to make room.");
            if (accounts.NameTaken(choice.Name)) throw new Refused(409, "That name is already taken.");
            session.Account.Characters.Add(choice);
            accounts.Save();
            return Join(session, choice);
        }

        object Enter(Session session, object body)
        {
            string name = Read<EnterRequest>(body).Name;
            CharacterChoice choice = session.Account.Characters.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new Refused(404, "That character is not on this account.");
            return Join(session, choice);
        }

        /// <summary>Puts the character in the shared world (taking it over from another session of the account) and answers a full frame.</summary>
        WorldFrame Join(Session session, CharacterChoice choice)
        {
            if (shared == null) { shared = building.Result; _ = Task.Run(Tick); }
            Depart(session);
            foreach (Session other in sessions.Values.Where(s => s.World?.Hero.Name == choice.Name).ToArray()) Depart(other);
            CampaignWorld world = shared.Join(choice, Random.Shared.Next());
            if (accounts.Load(session.Account, choice.Name) is CharacterSave save) { StateCodec.Apply(world, save.Self); world.RestoreExploration(save.Explored); }
            string[] capabilities = Capabilities(session.Rank);
            world.SetSkinRank(session.Rank);
            world.ApplyOnlinePermissions(session.Rank >= 25, capabilities.Contains("invulnerable"), capabilities.Contains("survey"), capabilities.Contains("alterPace"));
            session.World = world; session.Choice = choice; session.Encoder = new FrameEncoder(); session.Ack = 0;
            // The client builds its own forty regions before its first poll, which can take minutes on a slow machine.
            session.Seen = DateTime.UtcNow.AddMinutes(3);
            accounts.Store(session.Account, world);
            return Frame(session);
        }

        /// <summary>Saves the character and takes it out of the shared world.</summary>
        void Depart(Session session)
        {
            if (session.World == null) return;
            accounts.Store(session.Account, session.World);
            shared.CancelPlayerTrade(session.World);
            shared.Players.Remove(session.World);
            shared.RefreshPartyMembership();
            session.World = null;
        }

        object Play(Session session, object body)
        {
            if (session.World == null) throw new Refused(409, "Enter a character first.");
            var request = Read<PlayRequest>(body);
            if (request.Commands?.Length > 16) throw new Refused(400, "Too many commands at once.");
            foreach (GameCommand command in request.Commands ?? [])
            {
                // A batch the client sends again (after a failed answer) carries sequences already run.
                if (command.Sequence <= session.Ack) continue;
                session.Ack = command.Sequence;
                session.Feedback.Add(new CommandFeedback(command.Sequence, Run(session, command)));
                if (session.World == null) break;
            }
            if (session.World == null) throw new Refused(401, "You were removed from the realm.");
            return session.Encoder.Encode(Frame(session), request.Baseline ?? -1);
        }

        object Delete(Session session, object body)
        {
            var request = Read<DeleteCharacterRequest>(body);
            CharacterChoice choice = session.Account.Characters.FirstOrDefault(c => c.Name.Equals(request.Name, StringComparison.OrdinalIgnoreCase)) ?? throw new Refused(404, "That character is not on this account.");
            if (!choice.Name.Equals(request.Confirmation?.Trim(), StringComparison.OrdinalIgnoreCase)) throw new Refused(400, "Type the character's name to confirm.");
            foreach (Session s in sessions.Values.Where(s => s.World?.Hero.Name == choice.Name).ToArray()) Depart(s);
            accounts.Delete(session.Account, choice);
            return new { };
        }

        /// <summary>Checks one command and runs it on the character's world; answers the text it produced.</summary>
        string Run(Session session, GameCommand command)
        {
            CampaignWorld world = session.World;
            try { GameCommands.Validate(command); }
            catch (ArgumentException e) { return session.Message = e.Message; }
            string missing = GameCommands.RequiredCapabilities(command).FirstOrDefault(c => session.Rank < StaffPolicy.Minimum[c]);
            if (missing != null) return session.Message = $"Your rank ({StaffPolicy.Title(session.Rank)}) does not allow that ({missing}).";
            switch (command.Name)
            {
                // The commands the world leaves to the server.
                case nameof(CampaignWorld.Announce):
                    string text = command.Args[0].GetString().Trim();
                    if (text.Length == 0) return "";
                    Notice(text);
                    return "Announcement sent.";
                case nameof(CampaignWorld.ScheduleShutdown):
                    int minutes = command.Args[0].GetInt32();
                    if (minutes < 1) return session.Message = "Choose at least one minute.";
                    server.ShutdownAt = DateTimeOffset.UtcNow.AddMinutes(minutes);
                    Notice($"The realm will close in {minutes} minute{(minutes == 1 ? "" : "s")}.");
                    return "Shutdown scheduled.";
                case nameof(CampaignWorld.CancelShutdown):
                    if (server.ShutdownAt == null) return "No shutdown is scheduled.";
                    server.ShutdownAt = null;
                    Notice("The scheduled shutdown was cancelled.");
                    return "Shutdown cancelled.";
                case nameof(CampaignWorld.GmKick):
                    string name = command.Args[0].GetString();
                    Session target = sessions.Values.FirstOrDefault(s => s.World != null && s.World.Hero.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (target == null || !target.World.VisibleTo(world)) return session.Message = "That adventurer is not online.";
                    if (!StaffPolicy.CanForce(session.Rank, target.Rank)) return session.Message = "Your rank cannot remove that adventurer.";
                    string kicked = target.World.Hero.Name;
                    Depart(target);
                    sessions.Remove(target.Token);
                    return kicked + " was removed from the realm.";
            }
            bool hero = command.Name is nameof(Adventurer.AllocateStat) or nameof(Adventurer.AssignAction);
            var method = (hero ? typeof(Adventurer) : typeof(CampaignWorld)).GetMethod(command.Name);
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            for (int i = 0; i < args.Length; i++)
            {
                if (parameters[i].ParameterType != typeof(Resident)) { args[i] = command.Args[i].Deserialize(parameters[i].ParameterType); continue; }
                string resident = command.Args[i].GetProperty(nameof(Resident.Name)).GetString();
                args[i] = world.Map.Residents.FirstOrDefault(r => r.Name == resident);
                if (args[i] == null) return session.Message = "They are not here.";
            }
            // The log keeps 1000 lines; room is made first so the lines this command adds can be told apart.
            if (world.Messages.Count > 900) world.Messages.RemoveRange(0, world.Messages.Count - 900);
            int before = world.Messages.Count;
            try { method.Invoke(hero ? world.Hero : world, args); }
            catch (System.Reflection.TargetInvocationException e)
            {
                Console.WriteLine($"{command.Name} failed for {world.Hero.Name}: {e.InnerException}");
                return session.Message = "That action could not be completed.";
            }
            return world.Messages.Count > before ? world.Messages[^1] : "";
        }

        void Notice(string text)
        {
            var notice = new WorldNotice(++noticeId, text, DateTimeOffset.UtcNow);
            foreach (Session s in sessions.Values.Where(s => s.World != null)) s.Notices.Add(notice);
        }

        static string[] Capabilities(int rank) => StaffPolicy.GameCapabilities.Where(c => rank >= StaffPolicy.Minimum[c]).ToArray();

        /// <summary>What the character's client may know now; feedback, notices and the message are handed out once.</summary>
        WorldFrame Frame(Session session)
        {
            CampaignWorld world = session.World;
            var frame = new WorldFrame(OnlineProtocol.Version, session.Ack, session.Rank, session.Choice, StateCodec.Capture(world), world.Map,
                world.Regions.Select(r => r.Explored.ToArray()).ToArray(),
                shared.Players.Where(p => p != world && p.Depth == world.Depth && p.VisibleTo(world)).Select(Appearance).ToArray(),
                Catalog.Items.Where(p => p.Value.DefinitionId != null).ToDictionary(), session.Message, Capabilities(session.Rank), session.Notices.ToArray(),
                server.ShutdownAt, shared.ViewParty(world), shared.ViewTrade(world), shared.ViewChatSignals(world), session.Feedback.ToArray(),
                world.Hero.Friends.Select(f => new FriendView(f, shared.Players.Any(p => p.Hero.Name.Equals(f, StringComparison.OrdinalIgnoreCase) && p.VisibleTo(world)))).ToArray());
            session.Message = "";
            session.Feedback.Clear();
            session.Notices.Clear();
            return frame;
        }

        /// <summary>A peer as others see it; its name rank is the rank its character's session holds.</summary>
        PlayerAppearance Appearance(CampaignWorld p) => new(p.Hero.Name, p.Position, p.Facing, p.Hero.Class, p.Hero.Level, p.Hero.Body, p.Hero.Portrait,
            p.Hero.Gear.Where(g => g.Value != null).ToDictionary(g => g.Key, g => g.Value), p.Hero.Gear.GetValueOrDefault("Main hand"), p.Hero.Gear.GetValueOrDefault("Off hand"),
            p.GmSkin, sessions.Values.FirstOrDefault(s => s.World == p)?.Rank ?? 0, p.HomecomingRemaining, p.Hero.Health <= 0, p.HiddenFromPlayers, p.Hero.Surname);

        /// <summary>Advances the shared world in real time; drops characters whose client went quiet, saves now and then, and closes the realm at a scheduled shutdown.</summary>
        async Task Tick()
        {
            var clock = Stopwatch.StartNew();
            double last = 0, saved = 0;
            while (true)
            {
                await Task.Delay(50);
                bool close;
                lock (gate)
                {
                    double now = clock.Elapsed.TotalSeconds;
                    try { shared.Advance(now - last); }
                    catch (Exception e) { Console.WriteLine("World tick failed: " + e); }
                    last = now;
                    foreach (Session s in sessions.Values.Where(s => s.World != null && DateTime.UtcNow - s.Seen > TimeSpan.FromSeconds(60)).ToArray()) Depart(s);
                    if (now - saved > 60) { saved = now; foreach (Session s in sessions.Values.Where(s => s.World != null)) accounts.Store(s.Account, s.World); }
                    close = server.ShutdownAt <= DateTimeOffset.UtcNow;
                    if (close) foreach (Session s in sessions.Values.ToArray()) Depart(s);
                }
                if (close) { Console.WriteLine("Scheduled shutdown reached; characters saved."); Environment.Exit(0); }
            }
        }
    }
}
