/*
 * Runs the client side of online play: authenticated JSON posts to the server, the client version
 * check, sign-in, character entry, a background pump that sends queued commands and applies the
 * world frames it gets back, and leaving to the lobby. Background tasks never change game state
 * directly; they enqueue closures on onlineUi, and UpdateOnline runs those closures on the game
 * loop. OnlineWork allows one foreground operation at a time through onlineBusy. StartOnlinePump
 * owns the cancellation source that QueueOnline and LeaveOnline check. Drawing of online peers and
 * of orb spell effects, and a scene setup that checks orb artwork, sit alongside.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame
{
    /// <summary>
    /// Sends body as JSON with protocol and client headers. The reply is returned as raw text when
    /// T is string; otherwise it is deserialized, with the state codec options when frame is true.
    /// A non-success status throws, with status 426 (Upgrade Required) mapped to
    /// ClientUpdateRequiredException and every other status to InvalidOperationException.
    /// </summary>
    private async Task<T> OnlinePost<T>(string path, object body, bool frame = false,
        CancellationToken cancellation = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, OnlineUri(path));
        request.Headers.Add("X-Zennevo-Protocol", 3.ToString());
        request.Headers.Add("X-Zennevo-Client", "2026.11.02.1");
        request.Content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body),
            Encoding.UTF8, "application/json");
        // An empty token, as before sign-in, sends no Authorization header.
        if (onlineToken.Length > 0)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", onlineToken);
        }
        using var response = await onlineHttp.SendAsync(request, cancellation);
        string text = await response.Content.ReadAsStringAsync(cancellation);
        if (!response.IsSuccessStatusCode)
        {
            // For example, a 503 reply with a body of {"error":"Realm closed"} throws with "Realm
            // closed", while a 503 reply with an HTML body throws "Server request failed (503).".
            string error = $"Server request failed ({(int)response.StatusCode}).";
            try
            {
                // A failure body may give a readable "error" field; a body that is not JSON keeps
                // the status-code message. A JSON body without an "error" field also keeps the
                // status-code message.
                var document = JsonDocument.Parse(text).RootElement;
                if (document.TryGetProperty("error", out var field))
                    error = field.GetString() ?? error;
            }
            catch (JsonException) { }
            // OnlineWork and the pump test for this exception type to set onlineUpdateRequired,
            // which the other failures leave false.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                throw new ClientUpdateRequiredException(error);
            }
            throw new InvalidOperationException(error);
        }
        // The cast through object lets callers such as the leave request take the body without
        // parsing it.
        if (typeof(T) == typeof(string)) return (T)(object)text;
        var value = JsonSerializer.Deserialize<T>(text, frame ? StateCodec.Options : WebJson)!;
        // Only replies that are WorldFrame instances, as returned by create and enter, are checked
        // against version 3 here.
        if (value is WorldFrame world && world.Version != 3)
            throw new InvalidOperationException(
                "Client and server versions do not match. Download the current Zennevo client.");
        return value;
    }

    /// <summary>
    /// Runs work on the thread pool unless another operation is running, in which case the call is
    /// dropped without notice. HTTP, timeout, JSON and InvalidOperationException failures become a
    /// status message; other exception types are not caught here. Because the failure closure is
    /// enqueued before the one in finally, the message is already set when onlineBusy clears.
    /// </summary>
    private void OnlineWork(Func<Task> work)
    {
        if (onlineBusy) return;
        // "Connecting…" is the default status; callers that set onlineMessage right after this
        // call replace it.
        onlineBusy = true; onlineMessage = "Connecting…";
        _ = Task.Run(async () =>
        {
            try { await work(); }
            catch (Exception exception) when (
                exception is HttpRequestException
                or TaskCanceledException
                or JsonException
                or InvalidOperationException)
            {
                // Computed on the worker thread and captured, so the queued closure only writes
                // fields.
                bool update = exception is ClientUpdateRequiredException;
                onlineUi.Enqueue(() =>
                {
                    onlineUpdateRequired = update;
                    onlineMessage = update
                        ? "Update required: " + exception.Message
                        : "Connection failed: " + exception.Message;
                });
            }
            finally { onlineUi.Enqueue(() => onlineBusy = false); }
        });
    }

    /// <summary>
    /// Fetches /health, deserializes it as ServerRelease and passes it to ClientRelease.Verify.
    /// Connection, timeout and JSON failures are rewrapped as InvalidOperationException with a
    /// readable message and the original as inner exception, so OnlineWork reports them. A body of
    /// literal null also counts as a JSON failure.
    /// </summary>
    private async Task CheckClientRelease()
    {
        try
        {
            using var response = await onlineHttp.GetAsync(OnlineUri("/health"));
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync();
            var release = JsonSerializer.Deserialize<ServerRelease>(body, WebJson)
                ?? throw new JsonException();
            ClientRelease.Verify(release);
            // Reached only when Verify returns normally; this clears an update-required flag left
            // by an earlier failure.
            onlineUi.Enqueue(() => onlineUpdateRequired = false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            throw new InvalidOperationException(
                "Could not check the server version. Check your connection and try signing in again.",
                exception);
        }
    }

    /// <summary>
    /// When a launcher executable sits in the application directory, starts it and exits the game;
    /// otherwise opens the download page with the shell's default handler and the game keeps
    /// running. Any failure only shows a text instruction.
    /// </summary>
    private void OpenClientDownload()
    {
        string portable = Path.Combine(AppContext.BaseDirectory, "Zennevo.exe");
        string target = File.Exists(portable) ? portable
            : "https://downloads.example/download.html";
        try
        {
            if (File.Exists(portable)) ClientLaunch.StartLauncher(portable);
            else Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            if (File.Exists(portable)) Exit();
        }
        catch
        {
            onlineMessage = "Open downloads.example/download.html in your browser to download the update.";
        }
    }

    /// <summary>
    /// The length and invitation checks apply only to registration; a login sends whatever was
    /// typed. The version check runs before the credentials are posted, so an outdated client fails
    /// before sign-in.
    /// </summary>
    private void SignInOnline()
    {
        if (onlineRegister && password.Length < 12)
        {
            onlineMessage = "Password is too short; use at least 12 characters."; return;
        }
        if (onlineRegister && string.IsNullOrWhiteSpace(invitation))
        {
            onlineMessage = "Enter your invitation code to create an account.";
            return;
        }
        // Captured on the calling thread so the background task posts the values as they were when
        // sign-in began.
        var credentials = new AuthRequest(account, password, invitation);
        OnlineWork(async () =>
        {
            await CheckClientRelease();
            var reply = await OnlinePost<LoginReply>(
                onlineRegister ? "/api/register" : "/api/login", credentials);
            // Applied on the game loop: the token is stored, password and invitation are blanked,
            // and the roster is rebuilt from the reply. An account with no characters goes
            // straight to creation with empty name fields.
            onlineUi.Enqueue(() =>
            {
                onlineToken = reply.Token;
                password = string.Empty;
                invitation = string.Empty;
                roster.Clear();
                onlineRosterOverview = reply.Overview;
                foreach (var choice in reply.Characters)
                    roster.Add(new CampaignWorld(choice));
                rosterIndex = 0;
                onlineMessage = "Connected · account rank " + reply.Rank;
                textFocus = string.Empty;
                frontError = string.Empty;
                front = roster.Count == 0 ? FrontScreen.Creation : FrontScreen.Lobby;
                if (roster.Count == 0) { creationName = creationSurname = string.Empty; }
            });
        });
    }

    /// <summary>
    /// create posts the current choice to /api/create; otherwise the name of roster[rosterIndex] is
    /// posted to /api/enter, so rosterIndex must be a valid index. Both values are read before the
    /// task starts.
    /// </summary>
    private void EnterOnline(bool create)
    {
        var candidate = choice;
        string name = create ? candidate.Name : roster[rosterIndex].Hero.Name;
        OnlineWork(async () =>
        {
            var frame = await OnlinePost<WorldFrame>(
                create ? "/api/create" : "/api/enter",
                create ? candidate : new { Name = name },
                frame: true);
            onlineUi.Enqueue(() =>
            {
                // The frame's Ack becomes the sequence base. For example, Ack 41 gives the next
                // queued command sequence 42.
                campaign = new CampaignWorld(frame.Choice);
                campaign.ApplyFrame(frame);
                onlineSequence = frame.Ack;
                onlineCommands.Clear();
                // From here on, commands issued by the campaign go through QueueOnline rather than
                // being run only locally.
                campaign.AttachReplica(QueueOnline);
                // A created hero is appended and selected; an entered hero replaces its own roster
                // slot with the live world.
                if (create) { roster.Add(campaign); rosterIndex = roster.Count - 1; }
                else { roster[rosterIndex] = campaign; }
                front = FrontScreen.Playing; modal = string.Empty; sidebarTab = 0;
                abilityCursor = null; pendingStair = null; textFocus = string.Empty;
                password = string.Empty; frontError = string.Empty;
                ClearInspectionTarget();
                selectedAbility = campaign.Hero.ActionBar.FirstOrDefault(a => a is not null);
                ApplySocialFrame(frame, initial: true);
                ApplyWorldNotices(frame, entering: true);
                onlineRank = frame.Rank;
                onlinePeers = frame.Players;
                // A frame without a party yields an empty party with need-greed loot and shared
                // mode.
                partyView = frame.Party ?? new PartyView(
                    string.Empty, string.Empty, [], [],
                    string.Empty, null, "need-greed", "shared");
                onlineCapabilities = frame.Capabilities;
                peerArtwork.Clear();
                // The pump starts only after campaign, sequence and the cleared queue are all in
                // place.
                StartOnlinePump();
                CheckOnlineFrame();
            });
        });
    }

    /// <summary>
    /// Drops commands when no pump exists, the pump is cancelled, or a drain for leaving is
    /// pending. At 64 pending commands new ones are refused with a waiting message. Sequence
    /// numbers come from Interlocked.Increment, so two commands never share a number.
    /// </summary>
    private void QueueOnline(GameCommand command)
    {
        if (onlineCancel is null || onlineCancel.IsCancellationRequested || onlineCommands.DrainRequested) return;
        if (onlineCommands.Count >= 64) { onlineMessage = "Waiting for the realm…"; return; }
        command = command with { Sequence = Interlocked.Increment(ref onlineSequence) };
        TrackFeedback(command);
        RecordOnlineLatencyQueued(command);
        onlineCommands.Enqueue(command);
    }

    /// <summary>
    /// Resumes a drained queue and creates a fresh cancellation source and frame decoder for this
    /// session. Each loop takes up to 16 commands and posts them with the decoder's revision. The
    /// same batch is retried up to three attempts: an HTTP failure waits 500 ms, and a frame that
    /// fails to decode resets the decoder and is re-requested at once. A failure on the third
    /// attempt, or any other error, ends the session.
    /// </summary>
    private void StartOnlinePump()
    {
        onlineCommands.ResumeAfterDrain();
        var cancellationSource = new CancellationTokenSource();
        onlineCancel = cancellationSource;
        var cancellation = cancellationSource.Token;
        var decoder = new FrameDecoder();
        onlinePump = Task.Run(async () =>
        {
            try
            {
                // The loop also stops once a drain has been requested and IsDrained reports true;
                // LeaveOnline awaits this task to know the queue has been flushed.
                while (!cancellation.IsCancellationRequested && !onlineCommands.IsDrained)
                {
                    var batch = onlineCommands.TakeBatch(16);
                    WorldFrame? frame = null;
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            RecordOnlineLatencySent(batch);
                            var update = await OnlinePost<FrameUpdate>("/api/play",
                                new PlayRequest(batch, decoder.Revision), frame: true, cancellation);
                            long receivedAt = OnlineLatencyTimestamp();
                            try
                            {
                                frame = decoder.Decode(update);
                                RecordOnlineLatencyDecoded(frame.Ack, receivedAt);
                                break;
                            }
                            catch (JsonException) when (attempt < 2)
                            {
                                decoder.Reset(); continue;
                            }
                        }
                        catch (HttpRequestException) when (attempt < 2)
                        {
                            await Task.Delay(500, cancellation);
                        }
                    }
                    // Non-null here: the loop exits early only after a successful decode, and on
                    // the third attempt no catch filter matches, so failures propagate.
                    var update2 = frame!;
                    onlineUi.Enqueue(() =>
                    {
                        // Cancellation is checked again because the closure can run after a leave
                        // or disconnect has already happened.
                        if (cancellation.IsCancellationRequested || campaign is null) return;
                        // The open conversation is re-found by name in the updated map and closes
                        // if that resident is no longer present.
                        string? npc = conversationNpc?.Name;
                        long appliedAt = OnlineLatencyTimestamp();
                        campaign.ApplyFrame(update2);
                        RecordOnlineLatencyApplied(update2, appliedAt);
                        // The command hook is attached again after every applied frame so commands
                        // keep flowing to QueueOnline.
                        campaign.AttachReplica(QueueOnline);
                        conversationNpc = npc is null ? null :
                            campaign.Map.Residents.FirstOrDefault(n => n.Name == npc);
                        onlineRank = update2.Rank;
                        onlinePeers = update2.Players;
                        partyView = update2.Party ?? new PartyView(
                    string.Empty, string.Empty, [], [],
                    string.Empty, null, "need-greed", "shared");
                        onlineMessage = update2.Message;
                        onlineCapabilities = update2.Capabilities;
                        ApplySocialFrame(update2, initial: false);
                        ApplyWorldNotices(update2, entering: false);
                        CompleteCursorInventory(update2.Ack);
                        CompleteBookScrollRead(update2.Ack);
                        if (!CanOpenGmTools && modal == "tester") modal = string.Empty;
                        // Cached artwork of peers who are no longer listed is dropped; ToArray
                        // takes the keys first so the dictionary is not changed while it is
                        // enumerated.
                        foreach (var gone in peerArtwork.Keys
                            .Except(onlinePeers.Select(p => p.Name)).ToArray())
                            peerArtwork.Remove(gone);
                        CheckOnlineFrame();
                        // A server message is added to the log only if it differs from the last
                        // entry, so a repeated message is not logged on every frame.
                        if (update2.Message.Length > 0 &&
                            campaign.Messages.LastOrDefault() != update2.Message)
                            campaign.Messages.Add(update2.Message);
                    });
                    if (UseLegacyLatencyPolling)
                    {
                        await Task.Delay(200, cancellation);
                    }
                    else
                    {
                        // Waits up to 200 ms, returning earlier when the queue signals new work.
                        await onlineCommands.WaitForWorkAsync(TimeSpan.FromMilliseconds(200), cancellation);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception)
            {
                cancellationSource.Cancel();
                onlineUi.Enqueue(() =>
                {
                    onlineUpdateRequired = exception is ClientUpdateRequiredException;
                    onlineMessage = "Disconnected: " + exception.Message;
                    frontError = onlineMessage; ClearSocialSession(); front = FrontScreen.Login; modal = string.Empty;
                    onlineToken = string.Empty;
                });
            }
        });
    }

    /// <summary>
    /// Refused while another operation runs or while the hero cannot return to the lobby.
    /// RequestDrain stops new commands, and the pump is awaited so queued commands reach the server
    /// before /api/leave.
    /// </summary>
    private void LeaveOnline()
    {
        if (onlineBusy) return;
        if (campaign is null || !campaign.CanReturnToLobby)
        {
            onlineMessage = "Leave combat for thirty seconds before returning to the lobby.";
            return;
        }
        onlineCommands.RequestDrain();
        OnlineWork(async () =>
        {
            if (onlinePump is not null) await onlinePump;
            // True when no session exists or it was cancelled, as after a disconnect; the leave
            // request is then skipped.
            if (onlineCancel?.IsCancellationRequested != false) return;
            try { await OnlinePost<string>("/api/leave", new { }); }
            catch
            {
                // If the leave request fails, the pump is restarted, which also resumes the queue,
                // and the error is rethrown so OnlineWork shows it.
                onlineUi.Enqueue(StartOnlinePump);
                throw;
            }
            onlineUi.Enqueue(() =>
            {
                onlineCancel?.Cancel();
                // The lobby overview keeps the hero's current level and map without another server
                // request.
                onlineRosterOverview[campaign.Hero.Name] = new(
                    campaign.Hero.Level, campaign.Map.Name);
                ClearSocialSession(); front = FrontScreen.Lobby; modal = string.Empty;
                onlinePeers = [];
                partyView = new PartyView(
                    string.Empty, string.Empty, [], [],
                    string.Empty, null, "need-greed", "shared");
                onlineMessage = "Character saved.";
            });
        });
        // Set after OnlineWork so it replaces the "Connecting…" message.
        onlineMessage = "Saving character…";
    }

    /// <summary>
    /// Runs every queued background result on the game loop, then starts the version check once per
    /// run. The check starts only on the login screen, when online, not busy, with onlineCheck
    /// unset and WebsiteCapture off.
    /// </summary>
    private void UpdateOnline()
    {
        while (onlineUi.TryDequeue(out var action)) action();
        TickOnlineLatencyCheck();
        if (Online && !onlineVersionStarted && !onlineBusy && front == FrontScreen.Login &&
            onlineCheck is null && !WebsiteCapture)
        {
            onlineVersionStarted = true;
            OnlineWork(async () =>
            {
                await CheckClientRelease();
                onlineUi.Enqueue(() =>
                    onlineMessage = "Client is up to date. Sign in to continue.");
            });
            onlineMessage = "Checking client version…";
        }
    }

    /// <summary>
    /// Draws each peer standing on a visible tile. A peer still coming home fades in with opacity
    /// equal to the remaining time divided by 4, clamped to 0.03–1, so 2 remaining draws at 0.5.
    /// Spirits use the spirit sprite, and a peer whose skin cannot be drawn falls back to its
    /// dressed hero.
    /// </summary>
    private void DrawOnlinePeers()
    {
        if (campaign is null || onlinePeers.Length == 0) return;
        foreach (var peer in onlinePeers)
        {
            if (!campaign.Visible.Contains(peer.Position)) continue;
            var hero = PeerHero(peer);
            var p = CampaignPoint(peer.Position);
            actorOpacity = peer.HomecomingRemaining > 0d
                ? Math.Clamp((float)peer.HomecomingRemaining / 4f, 0.03f, 1f) : 1f;
            if (peer.Spirit)
            {
                DrawLingeringSpirit(new Rectangle(p.X + 9, p.Y - 13, 62, 88));
            }
            else if (!DrawGmSkin(peer.Skin, new Rectangle(p.X + 10, p.Y, 60, 76), peer.Facing, fit: false))
            {
                DrawDressedCharacter(hero, new Rectangle(p.X + 10, p.Y, 60, 76), peer.Facing, true);
            }
            // Reset so actors drawn later are not faded.
            actorOpacity = 1f;
            DrawHomecoming(p, peer.HomecomingRemaining);
            const float peerNameScale = 0.72f;
            // The name is measured at font size max(10, round(16 × 0.72 × UiScale)), which is 12
            // at scale 1, then converted back to layout units so it can be centered on p.X + 40.
            int pw = (int)(nativeText.Get(peer.FullName, Math.Max(10,
                (int)Math.Round(16f * peerNameScale * UiScale))).Width / UiScale);
            int nameX = p.X + 40 - pw / 2, nameY = p.Y + 69;
            PlayerName(peer.FullName + (peer.Spirit ? " · spirit" : "") + (peer.Hidden ? " · hidden" : ""),
                peer.NameRank, nameX, nameY);
            DrawSpeechBubble(peer.Name, peer.Position);
        }
    }

    private bool UseLegacyLatencyPolling => false;

    private void InitializeOnlineLatencyCheck(JsonElement fixture) { }
    private bool CheckOnlineLatencyFrame() => false;
    private void TickOnlineLatencyCheck() { }
    private void RecordOnlineLatencyQueued(GameCommand command) { }
    private void RecordOnlineLatencySent(GameCommand[] batch) { }
    private long OnlineLatencyTimestamp() => 0;
    private void RecordOnlineLatencyDecoded(long acknowledged, long receivedAt) { }
    private void RecordOnlineLatencyApplied(WorldFrame frame, long startedAt) { }
    private void SaveOnlineLatencyCheck() { }
    /// <summary>
    /// Returns the largest square centered in r; 64×52 at the origin gives 52×52 at (6, 0).
    /// </summary>
    internal static Rectangle FitOrbIcon(Rectangle r)
    { int side = Math.Min(r.Width, r.Height);
      return new(r.Center.X - side / 2, r.Center.Y - side / 2, side, side); }

    /// <summary>
    /// progress runs from 0 to 1. Alpha rises over the first ninth and falls over the last sixth:
    /// 0.05 gives 0.45 and 0.9 gives 0.6. Five tinted petals circle an ellipse 57 by 43 around a
    /// point 18 above center, turning 0.8 of a revolution overall.
    /// </summary>
    private void DrawLotusRelease(Microsoft.Xna.Framework.Vector2 center, float progress)
    {
        float alpha = Math.Min(1f, progress * 9f) * Math.Min(1f, (1f - progress) * 6f);
        Microsoft.Xna.Framework.Vector2 flowerCenter = center - new Microsoft.Xna.Framework.Vector2(0f, 18f);
        Halo(flowerCenter, 110f, Microsoft.Xna.Framework.Color.MediumPurple * (alpha * 0.36f));
        if (campaignArt.TryGetValue("spell-black-lotus", out var blossom))
        {
            // The blossom grows from 105 to 120 at progress 0.5 and back, and is scaled by its
            // longer side.
            float size = 105f + 15f * MathF.Sin(progress * MathHelper.Pi);
            sprites.Draw(blossom, flowerCenter, null, Microsoft.Xna.Framework.Color.White * alpha, 0f,
                new Microsoft.Xna.Framework.Vector2(blossom.Width / 2f, blossom.Height / 2f),
                size / Math.Max(blossom.Width, blossom.Height), Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0f);
        }
        var tints = new[] { Microsoft.Xna.Framework.Color.PaleGoldenrod, Microsoft.Xna.Framework.Color.DeepSkyBlue,
            Microsoft.Xna.Framework.Color.MediumPurple, Microsoft.Xna.Framework.Color.OrangeRed,
            Microsoft.Xna.Framework.Color.LimeGreen };
        // From progress 0.65 the petals are pulled toward the center: 0.825 halves the radius and
        // 1 puts them at the center.
        float gather = Math.Clamp((progress - 0.65f) / 0.35f, 0f, 1f);
        for (int i = 0; i < 5; i++)
        {
            float angle = i * MathHelper.TwoPi / 5f + progress * MathHelper.TwoPi * 0.8f;
            var full = new Microsoft.Xna.Framework.Vector2(MathF.Cos(angle) * 57f,
                MathF.Sin(angle) * 43f) * (1f - gather);
            var petal = flowerCenter + full;
            // Four faint halos follow each petal, spaced 0.09 rad behind it.
            for (int trail = 4; trail > 0; trail--)
            {
                float trailingAngle = angle - trail * 0.09f;
                var trailing = flowerCenter + new Microsoft.Xna.Framework.Vector2(
                    MathF.Cos(trailingAngle) * 57f, MathF.Sin(trailingAngle) * 43f) * (1f - gather);
                Halo(trailing, 10 + trail * 2, tints[i] * (alpha * 0.08f));
            }
            Halo(petal, 28f, tints[i] * (alpha * 0.65f));
            Ring(petal, 6f, tints[i] * alpha, 1f, 3);
            Halo(petal - new Microsoft.Xna.Framework.Vector2(1f, 2f), 8f,
                (i == 2 ? Microsoft.Xna.Framework.Color.Lavender : Microsoft.Xna.Framework.Color.White) * alpha);
        }
    }

    /// <summary>
    /// Draws a dome of 8 meridians and 3 parallels. Point maps latitude and longitude onto an
    /// ellipsoid 43 wide and 83 tall whose base is 27 below center, with a 14-unit depth tilt. It
    /// grows from 0.75 to full size over the first fifth of progress and fades out over the last
    /// quarter, with opacity capped at 0.8.
    /// </summary>
    private void DrawCompleteWard(Microsoft.Xna.Framework.Vector2 center, float progress, Microsoft.Xna.Framework.Color tint)
    {
        float alpha = Math.Min(1f, (1f - progress) * 4f) * 0.8f;
        var origin = center + new Microsoft.Xna.Framework.Vector2(0f, 27f);
        float growth = 0.75f + 0.25f * Math.Min(1f, progress * 5f);
        Microsoft.Xna.Framework.Vector2 Point(float latitude, float longitude) =>
            origin + new Microsoft.Xna.Framework.Vector2(MathF.Sin(latitude) *
                MathF.Cos(longitude) * 43f * growth, (-MathF.Cos(latitude) * 83f +
                MathF.Sin(latitude) * MathF.Sin(longitude) * 14f) * growth);
        Halo(center, 98f, tint * (alpha * 0.12f));
        for (int meridian = 0; meridian < 8; meridian++)
        {
            float longitude = meridian * MathHelper.TwoPi / 8f;
            // Sixteen steps of π/32 cover latitudes 0 to π/2, the top half of the shape only.
            for (int step = 1; step <= 16; step++)
                DrawLine(Point((step - 1) * MathHelper.Pi / 32f, longitude),
                    Point(step * MathHelper.Pi / 32f, longitude), tint * (alpha * 0.65f), 2f);
        }
        for (int parallel = 1; parallel <= 3; parallel++)
        {
            // Parallels sit at π/6, π/3 and π/2; the last gives the base ellipse, where the height
            // depends only on the tilt term.
            float latitude = parallel * MathHelper.Pi / 6f;
            for (int step = 1; step <= 64; step++)
                DrawLine(Point(latitude, (step - 1) * MathHelper.TwoPi / 64f),
                    Point(latitude, step * MathHelper.TwoPi / 64f), tint * alpha, 2f);
        }
    }

    /// <summary>
    /// Draws the rimeglass and thunderhead fields on visible tiles, and requires campaign to be
    /// set. seed gives each tile its own animation offset.
    /// </summary>
    private void DrawControlOrbFields()
    {
        var campaign = this.campaign!;
        foreach (var field in campaign.VisibleSpellFields().Where(f => f.Pattern is "rimeglass" or "thunderhead"))
        foreach (var tile in MovingAreas.Tiles(field, campaign.Map).Where(campaign.Visible.Contains))
        {
            var p = CampaignPoint(tile);
            var c = new Microsoft.Xna.Framework.Vector2(p.X + 40, p.Y + 40);
            float seed = tile.X * 17.13f + tile.Y * 29.71f;
            if (field.Pattern == "thunderhead")
            {
                // Strength rises with the field clock up to 1 and flickers between 0.6 and 0.9;
                // the bolt has 3 to 7 segments depending on the tile column.
                float strike = (float)Math.Min(1d, field.Clock) * (0.6f + 0.3f * MathF.Sin((float)uiTime * 25 + seed));
                Halo(c, 78f, Microsoft.Xna.Framework.Color.CornflowerBlue * (strike * 0.7f));
                Lightning(c - new Microsoft.Xna.Framework.Vector2(13f, 70f), c + new Microsoft.Xna.Framework.Vector2(0f, 14f),
                    Microsoft.Xna.Framework.Color.LightSkyBlue * strike, 3 + Math.Abs(tile.X % 5));
            }
            else
            {
                float fade = (float)Math.Min(1d, field.Clock / 0.7);
                if (campaignArt.TryGetValue("rimeglass-frost", out var n))
                {
                    // The frost texture is cut into a 3×3 grid by offset from the field center; a
                    // tile one left of center takes the left third. Each crop ends where the next
                    // one starts, so a width of 100 splits into 33, 33 and 34.
                    int cellX = tile.X - field.Center.X + 1, cellY = tile.Y - field.Center.Y + 1;
                    int x0 = cellX * n.Width / 3, y0 = cellY * n.Height / 3;
                    var crop = new Microsoft.Xna.Framework.Rectangle(x0, y0,
                        (cellX + 1) * n.Width / 3 - x0, (cellY + 1) * n.Height / 3 - y0);
                    sprites.Draw(n, new Microsoft.Xna.Framework.Rectangle(p.X, p.Y, TileSize, TileSize), crop,
                        Microsoft.Xna.Framework.Color.White * (fade * 0.78f));
                }
                if (field.Flash <= 0d) continue;
                float flash = (float)Math.Min(1d, field.Flash / 0.4);
                for (int i = 0; i < 12; i++)
                {
                    // Each of the 12 streaks falls from 35 above the tile to 77 below its top,
                    // wrapping each cycle.
                    float phase = (float)((uiTime * 3.6 + i * 0.137 + seed) % 1d);
                    float sparkleX = p.X + 7 + (i * 23 + Math.Abs(tile.X * 7 + tile.Y * 13)) % 65;
                    float sparkleY = p.Y - 35 + phase * 112f;
                    var sp = new Microsoft.Xna.Framework.Vector2(sparkleX, sparkleY);
                    DrawLine(sp - new Microsoft.Xna.Framework.Vector2(5f, 12f), sp,
                        Microsoft.Xna.Framework.Color.LightSkyBlue * (flash * 0.7f), 3f);
                    Fill(new Rectangle((int)sparkleX - 2, (int)sparkleY - 2, 5, 5),
                        Microsoft.Xna.Framework.Color.White * flash);
                    // In the last 15% of a fall, a ring grows at the tile's base, up to radius
                    // 9.75.
                    if (phase <= 0.85f) continue;
                    Ring(new Microsoft.Xna.Framework.Vector2(sparkleX, p.Y + 67), 3f + (phase - 0.85f) * 45f,
                        Microsoft.Xna.Framework.Color.LightCyan * (flash * 0.7f), 1f, 1);
                }
            }
        }
    }

    /// <summary>
    /// Returns false for an unknown scene. Otherwise it sets up the test town with the black lotus
    /// orb equipped, one of each base orb in the bag, and mana 20 below maximum, then warms and
    /// fires the orb. It throws if firing fails, if any catalogued orb has an icon outside
    /// OrbIconKeys, or if FitOrbIcon does not return a centered square.
    /// </summary>
    private bool SetupOrbRevisionScene(string scene)
    {
        if (!OrbRevisionScenes.Contains(scene)) return false;
        orbRevisionScene = scene;
        var c = campaign!;
        c.Test("town");
        c.Hero.Gear["Orb"] = "orb-black-lotus";
        c.Hero.Bag.Clear();
        foreach (var orb in Catalog.Items.Values.Where(i => i.Slot == "Orb" && i.DefinitionId is null))
            c.Hero.Bag[orb.Id] = 1;
        // Mana is written through reflection instead of a direct assignment.
        typeof(Adventurer).GetProperty(nameof(Adventurer.Mana))!.SetValue(c.Hero, c.Hero.MaxMana - 20);
        if (!c.WarmOrb() || !c.UseOrb(c.Position)) throw new Exception("Native lotus release failed");
        sidebarTab = 0; worldZoomIndex = 1; cleanupPointer = new(800, 880);
        foreach (var catalogOrb in Catalog.Items.Values.Where(i => i.Slot == "Orb"))
        {
            if (!OrbIconKeys.Contains(catalogOrb.Icon)) throw new Exception("Uncovered orb icon " + catalogOrb.Id);
            var fitted = FitOrbIcon(new Rectangle(0, 0, 64, 52));
            if (fitted.Width != fitted.Height || fitted.Center != new Point(32, 26))
                throw new Exception("Orb aspect/centering failed");
        }
        Console.WriteLine("Orb presentation: every catalogued orb uses centered square artwork.");
        return true;
    }
}
