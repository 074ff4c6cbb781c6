/*
 * Builds a scripted social-feature scenario by driving the game's own click, frame and chat
 * handlers in order, checking each result, and leaving the UI in the state that the scene string
 * names. Outgoing commands are not sent anywhere. A replica callback appends them to a local list,
 * so each check reads the newest command or compares the list's count before and after a click.
 * Server replies arrive as FixtureFrame snapshots passed through ApplySocialFrame, and a raised
 * Revision acts as the acknowledgement. A failed expectation throws with its message, so later
 * steps can rely on every earlier check having held.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// The scene picks the path. "social-trade" runs the trade steps, and any other value runs the
    /// tells steps, whose inner blocks cover tells, group, invitation and empty-inbox scenes. The
    /// loot scenes first pass through the tells steps and then run the loot block, because that
    /// block sits outside the if/else.
    /// </summary>
    void SetupSocialV2Fixture(string scene)
    {
        // Local assertion: a false condition aborts setup with an exception whose text states the
        // expectation that failed.
        static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
        // Starts from no open modal and a cleared social session, so leftover state cannot satisfy
        // or break the checks below.
        modal = ""; ClearSocialSession();
        // sent[^1] is the most recent command, and sent.Count snapshots show whether a click sent
        // anything at all.
        var sent = new List<GameCommand>(); campaign.AttachReplica(c => sent.Add(c));
        // The peer stands one tile east of the hero, so drops aimed at the peer's screen point
        // land on a neighbouring player.
        var peerPos = new Tile(campaign.Position.X + 1, campaign.Position.Y);
        onlinePeers = [new("Elara", peerPos, 0, Profession.Wizard, 5, 1, 0, new(), "Empty hand", "Empty hand", "", 0, 0, false, false, "")];
        // Revision 4 of a trade with Elara. The first dictionary is Yours and 150 is YourCoins, as
        // the later with-expressions that edit them show. It expires five minutes from now.
        var trade = new TradeView("fixture", 4, "Elara",
            new() { ["balm"] = 3, ["fire-ring"] = 1 }, new() { ["tonic"] = 2, ["brineheart-ring"] = 1 },
            150, 500, false, true, DateTimeOffset.UtcNow.AddMinutes(5));
        if (scene == "social-trade")
        {
            // Puts 3 balm from the pack on the cursor, so the next drop carries an item.
            PickCursorItem("balm", "pack", 3);
            var playerDrop = CampaignPoint(peerPos);
            // Maps the peer's campaign point to screen space by shifting it 40 and scaling its
            // offset from (408, 384) by WorldZoom. For example, point (500, 400) at zoom 2 gives X
            // = 408 + (500+40-408)*2 = 672 and Y = 384 + (400+40-384)*2 = 496.
            var drop = new Point(
                (int)(408 + (playerDrop.X + 40 - 408) * WorldZoom),
                (int)(384 + (playerDrop.Y + 40 - 384) * WorldZoom));
            // The item drop on the peer must send BeginTrade and leave the cursor empty.
            CampaignClick(drop, 1);
            Check(sent[^1].Name == "BeginTrade" && cursorItem is null, "Item drop starts trade");
            heldCoins = 150;
            // The same drop with 150 coins held must send BeginCoinTrade with 150 as its second
            // argument and zero the held coins.
            CampaignClick(drop, 2);
            Check(sent[^1].Name == "BeginCoinTrade" && sent[^1].Args[1].GetInt64() == 150 && heldCoins == 0,
                "Coin drop starts funded trade");
            // Feeds revision 4 back as the server's view, so the trade window has rows to click.
            ApplySocialFrame(FixtureFrame(trade), false);
            // Dropping coins over the application is accepted anywhere on
            // the game surface, not only over my transaction panel.
            foreach (var point in new[] { PlayerOfferRow(false, 0).Center, new Point(40, 150), new Point(740, 175), new Point(500, 570) })
            {
                // Each pass re-arms 25 coins and re-applies the unchanged frame afterwards, so
                // every point starts from the same state. One of the points, (500, 570), is later
                // the accept point.
                heldCoins = 25; ClickPlayerTrade(point);
                Check(sent[^1].Name == "AddTradeCoins" && heldCoins == 0, "Coin drop anywhere offers to self");
                ApplySocialFrame(FixtureFrame(trade), false);
            }
            // Picking up an offered duplicate takes precisely the remainder.
            ClickPlayerTrade(CampaignSlot(2).Center); ClickPlayerTrade(PlayerOfferRow(true, 3).Center);
            // Slot 2 followed by offer row 3 must send OfferTradeItem with 8 as its fourth
            // argument.
            Check(sent[^1].Name == "OfferTradeItem" && sent[^1].Args[3].GetInt32() == 8,
                "Only unoffered stack remainder selected");
            ApplySocialFrame(FixtureFrame(trade), false);
            // Clicking an offered row only records tradePickup; the item must not move to the
            // cursor yet.
            ClickPlayerTrade(PlayerOfferRow(true, 0).Center);
            Check(cursorItem is null && tradePickup.HasValue, "Pickup waits for server confirmation");
            // The pickup waits for a revision-5 frame whose Yours no longer holds balm. On that
            // frame the 3 balm should reach the cursor.
            var confirmedRemoval = trade with { Yours = new() { ["fire-ring"] = 1 }, Revision = 5 };
            ApplySocialFrame(FixtureFrame(confirmedRemoval), false);
            Check(cursorItem?.Id == "balm" && cursorItem.Count == 3, "Acknowledged removal puts item on cursor");
            // An unchanged frame must not put it a second time.
            cursorItem = null; ApplySocialFrame(FixtureFrame(trade), false);
            // Removing my offered dragon coins uses the same two-step path.
            ClickPlayerTrade(TradeCoins(true).Center); Check(heldCoins == 0, "Coin pickup waits for acknowledgement");
            // Zeroing YourCoins at revision 5 is the acknowledgement that returns all 150 coins to
            // the cursor.
            ApplySocialFrame(FixtureFrame(trade with { YourCoins = 0, Revision = 5 }), false);
            Check(heldCoins == 150, "Removed coins return to cursor");
            // Clears held coins and returns to revision 4 before the acceptance checks.
            heldCoins = 0; ApplySocialFrame(FixtureFrame(trade), false);
            // A transaction first observed as a hidden badge is not accepted
            // until its complete displayed revision has been reviewed.
            int before = sent.Count; ClickPlayerTrade(new(500, 570));
            Check(sent.Count == before, "Undisplayed trade must not accept");
            // Marks revision 4 of this trade as displayed, and sets tradeReviewAfter just before
            // uiTime so the review wait has already passed.
            displayedTradeId = trade.Id; displayedTradeRevision = trade.Revision;
            tradeReviewAfter = uiTime - 1; ClickPlayerTrade(new(500, 570));
            Check(sent[^1].Name == "AcceptTrade", "Viewed trade accepts revision");
            ApplySocialFrame(FixtureFrame(trade), false);
            // My purse remains inspectable and cancelling the count returns
            // to the still-open transaction instead of closing it.
            CampaignClick(CoinSlot(1).Center, 3); Check(modal == "coins" && coinReturnModal == "player-trade", "Purse remains accessible during trade");
            // Cancel sits at (240, 512) in the coin modal.
            ClickCoinModal(new(240, 512)); Check(modal == "player-trade", "Cancel coin chooser returns to trade");
            // Closing at (740, 175) empties modal but keeps playerTrade alive.
            ClickPlayerTrade(new(740, 175)); Check(modal == "" && playerTrade is not null, "Close hides trade without cancelling");
            // The trade badge sits near (760, 64) and works while the banker is open. It must send
            // CancelTrade without changing the banker modal.
            modal = "banker"; CampaignClick(new(760, 64), 4);
            Check(sent[^1].Name == "CancelTrade" && modal == "banker", "Badge cancels through another modal");
            // Restores the trade frame and window, so the scene shows an open trade.
            ApplySocialFrame(FixtureFrame(trade), false); modal = "player-trade";
            // Clears the pending sequence and feedback, so no leftover status text shows.
            tradePendingSequence = 0; tradeFeedback = "";
        }
        else
        {
            // The history button with no conversations opens an empty tells modal with no active
            // person.
            ClickSocialBadge(TellHistoryButton.Center);
            Check(modal == "tells" && activeTell == "", "Permanent tells button opens an empty inbox");
            // (704, 173) is the tells window's close point, used again below.
            ClickTells(new(704, 173)); Check(modal == "", "Empty inbox closes normally");
            var incoming = new ChatSignal(1, "tell", "Elara", "I found a ring you might like. Meet me by the fountain?", DateTimeOffset.UtcNow, "");
            var outgoing = new ChatSignal(2, "tell-sent", "Elara", "On my way. I'll bring the mana tonic you wanted.", DateTimeOffset.UtcNow, "");
            // The same signal arrives twice; the conversation must keep one copy.
            ApplySocialFrame(FixtureFrame(null, [incoming]), false);
            ApplySocialFrame(FixtureFrame(null, [incoming]), false);
            Check(tellConversations["Elara"].Messages.Count == 1, "Repeated frames do not duplicate tells");
            ClickSocialBadge(TellBadge.Center);
            Check(modal == "tells" && tellConversations["Elara"].Unread == 0, "Tell badge opens conversation");
            // Closing the window keeps Elara as the visible notice; only the badge's own X
            // dismisses it.
            ClickTells(new(704, 173)); Check(modal == "" && VisibleTell == "Elara", "Window X closes only the window and keeps its notice");
            ClickSocialBadge(TellBadge.Center); CloseTells(); Check(modal == "" && VisibleTell == "Elara", "Escape close keeps its notice");
            // A point 15 px inside the badge's right edge hits its dismiss X. The re-applied frame
            // re-delivers the same tell, to show that dismissal and history survive a refresh.
            ClickSocialBadge(new(TellBadge.Right - 15, TellBadge.Center.Y));
            ApplySocialFrame(FixtureFrame(null, [incoming]), false);
            Check(VisibleTell is null && tellConversations["Elara"].Messages.Count == 1,
                "Only notification X dismisses notice, retaining history across frame refresh");
            int sentBefore = sent.Count;
            // The count snapshot proves that reopening through history sends nothing.
            ClickSocialBadge(TellHistoryButton.Center);
            Check(modal == "tells" && activeTell == "Elara" && VisibleTell is null && sent.Count == sentBefore,
                "Permanent tells button reopens dismissed conversation without sending a message or recreating notice");
            // Adding the outgoing signal, id 2, must bring Elara's notice back and grow the
            // transcript to two.
            ApplySocialFrame(FixtureFrame(null, [incoming, outgoing]), false);
            Check(VisibleTell == "Elara" && tellConversations["Elara"].Messages.Count == 2, "Outgoing tell resurfaces conversation");
            // A second conversation from Rook, dismissed at once, must leave Elara's notice in
            // place.
            ReceiveTell(new(3, "tell", "Rook", "Room for one more?", DateTimeOffset.UtcNow));
            DismissTell("Rook");
            Check(VisibleTell == "Elara", "Dismissal affects only one conversation");
            // (650, 219) and (130, 219) step forward and back through people, dismissed ones
            // included.
            ClickTells(new(650, 219)); Check(activeTell == "Rook", "Person navigation includes dismissed conversations");
            ClickTells(new(130, 219)); Check(activeTell == "Elara", "Person navigation returns to previous conversation");
            // Dismissing the notice while the modal is open must leave the conversation open.
            ClickSocialBadge(new(TellBadge.Right - 15, TellBadge.Center.Y));
            Check(modal == "tells" && VisibleTell is null, "Notification dismissal does not close the open conversation");
            CloseTells();
            ClickSocialBadge(TellHistoryButton.Center);
            // With two people in the session, the history button opens tell-list instead of a
            // conversation.
            Check(modal == "tell-list", "Multiple conversations open the compact list");
            // Opens Elara, then switches to banker, to check that an arriving trade frame does not
            // take focus.
            OpenTell("Elara"); modal = "banker";
            ApplySocialFrame(FixtureFrame(trade), false);
            Check(modal == "banker", "Incoming trade does not steal window focus");
            // Tracks command 999 as a CancelTrade, then applies a frame that acknowledges 999 with
            // a message. The banker's feedback line must stay empty.
            TrackFeedback(new(999, "CancelTrade", []));
            ApplyScopedFeedback(FixtureFrame(trade) with { Ack = 999, Feedback = [new(999, "Trade cancelled.")] });
            Check(WindowFeedback == "", "Badge cancellation must not put trade feedback into banker");
            // "social-pending" keeps the trade but clears its text; every other scene drops the
            // trade and closes windows before its own block.
            if (scene == "social-pending") tradeFeedback = "";
            else { playerTrade = null; modal = ""; }
            if (scene == "social-tells")
            {
                OpenTell("Elara");
                var conversation = tellConversations["Elara"];
                // Compares layout rows with messages: before any long text each message fills
                // exactly one row.
                Check(conversation.Rows.Count == conversation.Messages.Count, "Short tells occupy one compact line each");
                // Thirty tells alternate between received and sent by parity. Every fourth one (i
                // = 0, 4, ..., 28, eight in all) is long enough to wrap.
                for (int i = 0; i < 30; i++)
                    ReceiveTell(new(100 + i, i % 2 == 0 ? "tell" : "tell-sent", "Elara",
                        i % 4 == 0 ? "I brought extra lantern oil. Let's take the eastern path before we head into the ruins. I'll meet you by the fountain when you're ready." : "Ready when you are.",
                        DateTimeOffset.UtcNow));
                LayoutTell(conversation);
                // Wrapping makes rows outnumber messages, and the scroll must sit at its maximum.
                Check(conversation.Rows.Count > conversation.Messages.Count && conversation.Scroll == TellMaxScroll(conversation),
                    "Long tells wrap and newest messages follow at bottom");
                int fontHeight = Math.Max(10, (int)Math.Round(13.12f * UiScale));
                // Every wrapped row, head and body together, must measure at most 650 px wide.
                Check(conversation.Rows.All(row => MeasureString(row.Head + row.Body).X <= 650), "All wrapped tell rows fit the transcript");
                // Scrolls up 5 and records the position. Clearing Unread lets the next check count
                // exactly one new arrival.
                ScrollTell(conversation, -5); int read = conversation.Scroll;
                conversation.Unread = 0;
                ReceiveTell(new(200, "tell", "Elara", "Take your time. I'm checking our supplies.", DateTimeOffset.UtcNow));
                LayoutTell(conversation);
                Check(conversation.Scroll == read && conversation.Unread == 1,
                    "Incoming tells retain reading position and unread state");
                // A round trip through Rook must not disturb Elara's scroll or unread count.
                OpenTell("Rook"); OpenTell("Elara");
                Check(conversation.Scroll == read && conversation.Unread == 1,
                    "Switching people preserves independent scroll and unread state");
                CloseTells();
                // Records the transcript length, so reopening can be compared against it.
                int countBeforeClose = conversation.Messages.Count;
                ClickSocialBadge(TellHistoryButton.Center);
                Check(modal == "tell-list", "History opens the conversation list");
                OpenTell("Elara");
                Check(conversation.Messages.Count == countBeforeClose && conversation.Scroll == read,
                    "Closing and reopening retains session transcript and position");
                // Clicking the thumb's centre must set tellDragging. It is cleared by hand because
                // no release follows.
                ClickTells(TellScrollThumb(conversation).Center); Check(tellDragging, "Tell scrollbar thumb starts drag");
                tellDragging = false;
                // Scrolling past the end clamps to the maximum and turns following back on.
                ScrollTell(conversation, 999); Check(conversation.Follow && conversation.Scroll == TellMaxScroll(conversation), "Bottom restores tell following");
                // (712, 254) is the up arrow; one click must stop following.
                ClickTells(new(712, 254)); Check(!conversation.Follow, "Tell up arrow scrolls off bottom");
                ScrollTell(conversation, -999); Check(conversation.Scroll == 0, "Tell scrolling clamps at oldest message");
                // Ending the session must empty every conversation, and the next inbox must open
                // empty.
                ClearSocialSession(); Check(tellConversations.Count == 0, "Tell history disappears at session end");
                ClickSocialBadge(TellHistoryButton.Center); Check(activeTell == "" && modal == "tells",
                    "No previous session conversation leaks into empty inbox");
                // Tells arriving while the empty inbox is open must make Elara the active
                // conversation.
                ReceiveTell(incoming); ReceiveTell(outgoing);
                Check(activeTell == "Elara", "First message populates an already open empty inbox");
                // Twenty-four more tells: i divisible by 4 is long, otherwise i divisible by 3 is
                // "Ready when you are.", and the rest are "Sounds good." So i = 12 is long, and i
                // = 3 and 9 are "Ready".
                for (int i = 0; i < 24; i++)
                    ReceiveTell(new(300 + i, i % 2 == 0 ? "tell" : "tell-sent", "Elara",
                        i % 4 == 0 ? "I brought some extra lantern oil. Let's follow the eastern path, then stop at the fountain before heading into the ruins." :
                        i % 3 == 0 ? "Ready when you are." : "Sounds good.", DateTimeOffset.UtcNow));
                OpenTell("Elara");
            }
            if (scene is "social-group" or "social-empty" or "social-scroll" or "social-invitation")
            {
                // Dismisses Elara's notice and shows sidebar tab 4 with no modal open.
                DismissTell("Elara"); sidebarTab = 4; modal = "";
                if (scene is "social-group" or "social-scroll")
                {
                    // A two-member party whose id, "group-fixture", matches the last argument of
                    // the group signals below.
                    partyView = new(campaign.Hero.Name, "", [
                        new(campaign.Hero.Name, campaign.Hero.Class, 3, 100, 120, 50, TileSize, 60, TileSize, 0, campaign.Position),
                        new("Elara", Profession.Wizard, 5, 75, 90, 40, 65, 50, 70, 0, peerPos)],
                        [], "group-fixture", null, "need-greed", "shared");
                    ApplySocialFrame(FixtureFrame(null, new ChatSignal[]
                    {
                        new(4, "group", "Elara", "Let's follow the eastern path. I'll keep you healed while you hold their attention; save your strongest spell for the guardian by the old gate.", DateTimeOffset.UtcNow, "group-fixture"),
                        new(5, "group", campaign.Hero.Name, "Ready when you are. I brought extra lantern oil.", DateTimeOffset.UtcNow, "group-fixture")
                    }), false);
                    // Both group signals are stored and counted as unread.
                    Check(groupMessages.Count == 2 && unreadGroup == 2, "Group events retain independent chat history");
                    // Opens the group window and rescopes feedback. A world message beginning
                    // "[From Elara]" must then not reach its footer.
                    modal = "group"; RefreshFeedbackScope();
                    campaign.ReceiveWorldMessage("[From Elara] Private text must not appear in this window.");
                    Check(WindowFeedback == "", "Management footer excludes private log");
                    modal = "";
                    if (scene == "social-scroll")
                    {
                        // Starts group history empty, so row counts below depend only on the
                        // messages added here.
                        ResetGroupHistory();
                        groupMessages.Add(new(6, "group", "Malistre", "yo", DateTimeOffset.UtcNow, "group-fixture"));
                        groupMessages.Add(new(7, "group", "Jettison", "yo", DateTimeOffset.UtcNow, "group-fixture"));
                        LayoutGroupChat();
                        Check(groupRows.Count == 2, "Short messages occupy one compact line each");
                        // Adds 24 short messages, ids 8 to 31, enough to make GroupMaxScroll
                        // positive.
                        for (int i = 0; i < 24; i++)
                            groupMessages.Add(new(8 + i, "group", i % 2 == 0 ? "Elara" : "Jettison", $"Message {i + 1}: ready for the next adventure.", DateTimeOffset.UtcNow, "group-fixture"));
                        LayoutGroupChat();
                        Check(groupScroll == GroupMaxScroll && GroupMaxScroll > 0, "New messages follow at bottom");
                        // Scrolls up 5 and remembers the position. Message 80 must then keep that
                        // position and leave exactly one unread.
                        ScrollGroup(-5); int read = groupScroll;
                        ApplySocialFrame(FixtureFrame(null, new ChatSignal[] { new(80, "group", "Elara", "Take your time. I'm checking the supplies before we leave.", DateTimeOffset.UtcNow, "group-fixture") }), false);
                        LayoutGroupChat();
                        Check(groupScroll == read && unreadGroup == 1, "Incoming message preserves reading position and unread state");
                        ScrollGroup(999);
                        Check(groupFollow && groupScroll == GroupMaxScroll, "Scrolling to bottom restores following");
                        // The thumb click must start a drag, which is cleared by hand; (1218, 615)
                        // is the up arrow.
                        ClickGroupSidebar(GroupScrollThumb().Center);
                        Check(groupDragging, "Scrollbar thumb begins drag");
                        groupDragging = false;
                        ClickGroupSidebar(new(1218, 615));
                        Check(!groupFollow, "Scrollbar up arrow moves off bottom");
                        // A party line goes to the journey log before the party view is emptied.
                        // The group panel must clear while the log keeps the line.
                        campaign.ReceiveWorldMessage("[Party] Elara: Remember this journey.");
                        partyView = new("", "", [], [], "", null, "need-greed", "shared");
                        ApplySocialFrame(FixtureFrame(null), false);
                        Check(groupMessages.Count == 0 && campaign.Messages.Any(m => m.Contains("Remember this journey")),
                            "Leaving group clears panel, retaining journey log");
                        // A different party id, "new-group", must start with no carried-over chat.
                        partyView = new(campaign.Hero.Name, "", [
                            new(campaign.Hero.Name, campaign.Hero.Class, 3, 100, 120, 50, TileSize, 60, TileSize, 0, campaign.Position), new("Elara", Profession.Wizard, 5, 75, 90, 40, 65, 50, 70, 0, peerPos)], [], "new-group", null, "need-greed", "shared");
                        ApplySocialFrame(FixtureFrame(null), false);
                        Check(groupMessages.Count == 0, "New group never inherits old chat");
                        // Sixteen messages, ids 90 to 105, using the same long/"Ready"/"Sounds
                        // good" pattern, tagged with the new party id.
                        for (int i = 0; i < 16; i++)
                            groupMessages.Add(new(90 + i, "group", i % 2 == 0 ? "Malistre" : "Jettison", i % 4 == 0 ? "I brought some extra lantern oil. Let's take the eastern path before we head into the ruins." : i % 3 == 0 ? "Ready when you are." : "Sounds good.", DateTimeOffset.UtcNow, "new-group"));
                        LayoutGroupChat();
                    }
                }
                else
                {
                    // With no party, selecting Elara and remembering her tile must make the target
                    // invite button visible and usable.
                    partyView = new("", "", [], [], "", null, "need-greed", "shared"); selectedPlayer = "Elara"; RememberSelection(SelectedKind.Player, peerPos);
                    Check(ShowTargetInvite && CanTargetInvite, "Other player exposes group invitation");
                    ClickInspectionPanel(TargetInvite.Center);
                    // The invite goes out as PartyAction with "invite" as its first argument.
                    Check(sent[^1].Name == "PartyAction" && sent[^1].Args[0].GetString() == "invite", "Target invite uses server party command");
                    selectedPlayer = campaign.Hero.Name; Check(!ShowTargetInvite, "Self has no invitation button");
                    // Recipient invitation UI in sidebar and large management window.
                    sidebarTab = 4;
                    if (scene == "social-invitation")
                    {
                        // An invitation from Elara. The sidebar, world mini-panel and group window
                        // must each send accept and decline; only the first argument is checked.
                        partyView = new("", "Elara", [], [], "", null, "need-greed", "shared");
                        ClickGroupSidebar(GroupAccept.Center);
                        Check(sent[^1].Args[0].GetString() == "accept", "Sidebar accepts invitation");
                        ClickGroupSidebar(GroupDecline.Center);
                        Check(sent[^1].Args[0].GetString() == "decline", "Sidebar declines invitation");
                        ClickPartyHud(PartyInviteAccept.Center);
                        Check(sent[^1].Args[0].GetString() == "accept", "World mini-panel accepts invitation");
                        ClickPartyHud(PartyInviteDecline.Center);
                        Check(sent[^1].Args[0].GetString() == "decline", "World mini-panel declines invitation");
                        modal = "group"; ClickPartyModal(new(200, 326));
                        Check(sent[^1].Args[0].GetString() == "accept", "Large management window accepts same invitation");
                        ClickPartyModal(new(400, 326));
                        Check(sent[^1].Args[0].GetString() == "decline", "Large management window declines same invitation");
                        modal = "";
                    }
                }
            }
            // The empty-inbox scene ends with a cleared session and history opened.
            if (scene == "social-tells-empty") { ClearSocialSession(); OpenTellHistory(); }
        }
        if (scene is "social-loot" or "social-loot-hud" or "social-loot-log")
        {
            modal = ""; ClearSocialSession();
            // Two rolls 45 seconds from expiry. The second differs in its first flag, and it is
            // the one where Need sends nothing below.
            var rolls = new[] { new PartyLootRoll("first", "fire-ring", DateTimeOffset.UtcNow.AddSeconds(45), "", true, true),
                                new PartyLootRoll("second", "brineheart-ring", DateTimeOffset.UtcNow.AddSeconds(45), "", false, true) };
            partyView = new(campaign.Hero.Name, "", [
                new(campaign.Hero.Name, campaign.Hero.Class, 5, 100, 120, 50, TileSize, 60, TileSize, 0, campaign.Position),
                new("Elara", Profession.Wizard, 5, 75, 90, 40, 65, 50, 70, 0, peerPos)], rolls, "loot-fixture", null, "need-greed", "shared");
            // Pending rolls alone must not open a modal, and the loot tab must show the choices on
            // sidebar tab 4, panel tab 1.
            Check(LootNeedingVote.Length == 2 && modal == "", "Pending rolls do not automatically open a modal");
            Check(ClickGroupLootTab(GroupLootTab.Center) && modal == "" && sidebarTab == 4 && groupPanelTab == 1,
                "Top-left red loot tab opens the right-side choices");
            int sentBeforeLootFrame = sent.Count;
            // The first vote click after opening sends nothing, because no roll is displayed yet.
            ClickSidebarLoot(SidebarVote(0).Center);
            Check(sent.Count == sentBeforeLootFrame, "A newly opened loot window cannot submit an unseen item");
            // Marks the selected roll as displayed and backdates the review wait, so Need can send
            // PartyRoll for "first".
            var selected = SelectedLoot(); displayedLootRoll = selected.Id;
            lootReviewAfter = uiTime - 1; ClickSidebarLoot(SidebarVote(0).Center);
            Check(sent[^1].Name == "PartyRoll" && sent[^1].Args[0].GetString() == "first" && sent[^1].Args[1].GetString() == "need", "Need submits the displayed roll identity");
            // A second click before any acknowledgement must not resend.
            int sentAfterVote = sent.Count; ClickSidebarLoot(SidebarVote(0).Center);
            Check(sent.Count == sentAfterVote, "Pending vote cannot be submitted twice");
            // Acknowledges by giving the first roll a "need" vote; selection must then move to
            // "second".
            partyView = partyView with { Rolls = [rolls[0] with { Vote = "need" }, rolls[1]] };
            ApplySocialFrame(FixtureFrame(null), false);
            var nextLoot = SelectedLoot();
            Check(nextLoot.Id == "second" && LootNeedingVote.Length == 1, "Next unanswered item selected after acknowledgement");
            displayedLootRoll = nextLoot.Id;
            lootReviewAfter = uiTime - 1;
            // Vote 0 (Need) is refused for the second roll, while vote 1 sends "greed".
            ClickSidebarLoot(SidebarVote(0).Center);
            Check(sent.Count == sentAfterVote, "Ineligible Need cannot be sent");
            ClickSidebarLoot(SidebarVote(1).Center);
            Check(sent[^1].Args[1].GetString() == "greed", "Ineligible character may choose Greed");
            Check(LootNeedingVote.Length == 0, "All submitted votes hide attention button");
            // With both votes recorded, clicking section 0 must leave the loot tab unclickable.
            partyView = partyView with { Rolls = [rolls[0] with { Vote = "need" }, rolls[1] with { Vote = "greed" }] };
            ApplySocialFrame(FixtureFrame(null), false);
            ClickGroupSidebar(GroupSection(0).Center);
            Check(modal == "" && !ClickGroupLootTab(GroupLootTab.Center), "No actionable loot means no tab or hidden hit target");
            // A single roll whose Until is one second past must not need a vote.
            partyView = partyView with { Rolls = [rolls[0] with { Until = DateTimeOffset.UtcNow.AddSeconds(-1) }] };
            Check(LootNeedingVote.Length == 0, "Expired rolls never show attention");
            // Clears pending votes and restores the first roll, so vote 2 can send "pass".
            pendingLootVotes.Clear(); partyView = partyView with { Rolls = [rolls[0]] };
            OpenGroupLoot(); displayedLootRoll = "first"; lootReviewAfter = uiTime - 1;
            ClickSidebarLoot(SidebarVote(2).Center);
            Check(sent[^1].Args[1].GetString() == "pass", "Pass submits independently");
            // Restores both rolls and clears selection before the tab checks.
            pendingLootVotes.Clear(); partyView = partyView with { Rolls = rolls };
            selectedLootRoll = displayedLootRoll = ""; modal = "";
            // Small campaign-pouch tabs keep their independent meanings.
            CampaignClick(CampaignTab(3).Center, 40);
            Check(sidebarTab == 3 && modal == "", "Fourth tab opens Map");
            CampaignClick(CampaignTab(2).Center, 41);
            Check(modal == "journal", "Third tab opens Journal");
            modal = ""; sidebarTab = 0;
            // A formatted loot line must yield its exact item id and show the catalogue name in
            // brackets, also after journal wrapping.
            var itemMessage = LootJournal.Format("Elara", "fire-ring", 1, "loots");
            Check(LootJournal.ItemId(itemMessage) == "fire-ring" && ChatDisplay(itemMessage).Contains($"[{Catalog.Items["fire-ring"].Name}]"),
                "Journey link retains exact item identity and readable label");
            Check(JourneyLines(LootJournal.Format("An Adventurer", "brineheart-ring", 3, "loots")).ToArray().Any(r => r.Text.Contains($"[{Catalog.Items["brineheart-ring"].Name}]")),
                "Wrapped journal keeps item link together");
            // Refills the journey log with three loot lines for the loot scenes to display.
            campaign.Messages.Clear();
            campaign.ReceiveWorldMessage(itemMessage);
            campaign.ReceiveWorldMessage(LootJournal.Format(campaign.Hero.Name, "brineheart-ring", 1, "wins and loots"));
            campaign.ReceiveWorldMessage(LootJournal.Format("Elara", "balm", 3, "loots"));
            // "social-loot" ends with loot open, "social-loot-log" with history, and
            // "social-loot-hud" with neither.
            if (scene == "social-loot") OpenGroupLoot();
            if (scene == "social-loot-log") modal = "history";
        }
        // Clears both Forward values and the trade sequence, and keeps the hero's speech visible
        // until uiTime + 120.
        campaign.Forward = null; campaign.Hero.Forward = null;
        tradePendingSequence = 0; speechUntil[campaign.Hero.Name] = uiTime + 120;
    }
}
