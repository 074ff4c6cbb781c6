/*
 * Draws the fellowship sidebar and handles its clicks: party chat with wrapped, scrollable rows,
 * voting on shared treasure, and the leader's loot and coin rules. It also draws a herald figure,
 * sets up herald scenes that check tell handling, and draws an animated lotus icon. Chat messages
 * are wrapped lazily into groupRows by LayoutGroupChat, which the draw, scroll and click paths
 * call before reading row counts. ClickGroupSidebar routes clicks to the loot, rules or chat
 * handlers by groupPanelTab. A loot vote is sent only when the roll drawn last frame is the
 * selected one and a short delay has passed since switching items.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// A vote is allowed only while the roll is eligible and unexpired, no vote is recorded on it,
    /// and no vote for this id is still pending. Need also requires CanNeed; Greed and Pass do not.
    /// </summary>
    private bool CanVoteLoot(PartyLootRoll roll, string vote) =>
        roll.Eligible && roll.Until > DateTimeOffset.UtcNow && roll.Vote.Length == 0 && !pendingLootVotes.ContainsKey(roll.Id)
        && (vote != "need" || roll.CanNeed);
    private void SubmitLootVote(PartyLootRoll roll, string vote)
    {
        if (!CanVoteLoot(roll, vote)) return;
        // PartyRoll returning true, together with a rise in the online sequence, is how a sent
        // request is detected. The new sequence is stored under the roll id so CanVoteLoot blocks
        // a second vote while this one is pending.
        var before = onlineSequence;
        if (campaign!.PartyRoll(roll.Id, vote) && onlineSequence > before) pendingLootVotes[roll.Id] = onlineSequence;
    }
    private bool DrawGroupLoot() { return false; }
    private bool ClickGroupLoot(Point p) { return false; }
    /// <summary>
    /// The three vote buttons sit 136 px apart and are 128 px wide: Need at Left+784, Greed at
    /// Left+920, Pass at Left+1056.
    /// </summary>
    private static Rectangle SidebarVote(int i) => new(Left + 784 + i * 136, 765, 128, 34);
    private static Rectangle SidebarLootPrev => new(Left + 784, 824, 94, 30);
    private static Rectangle SidebarLootNext => new(Left + 1090, 824, 94, 30);
    private void DrawSidebarLoot()
    {
        var roll = SelectedLoot();
        if (roll is null) { WrappedText("No treasure awaits a choice. Rare finds appear here when your fellowship uses Need Before Greed.", new(Left + 794, 640, 380, 94), ink, 0.84f); WrappedText("Need wins over Greed. Pass leaves the item for your companions. Awards appear in the Journey Log.", new(Left + 794, 752, 380, 94), muted, 0.79f); return; }
        // Records which roll was actually drawn; ClickSidebarLoot compares against it so a vote
        // lands only on the item on screen.
        displayedLootRoll = roll.Id;
        var item = Catalog.Items[roll.Item];
        var icon = new Rectangle(Left + 788, 625, 62, 62);
        Panel(icon, gold);
        SkillArt(item.Icon, new Rectangle(Left + 794, 631, 50, 50));
        Inspectable(icon, roll.Item);
        WrappedText(item.Name, new Rectangle(Left + 862, 625, 314, 50), gold, 0.87f);
        Inspectable(new Rectangle(Left + 862, 625, 314, 50), roll.Item);
        // Remaining time is rounded up and floored at zero, so 2.1 s left shows "3s" and an
        // expired roll shows "0s".
        Text($"Choose within {Math.Max(0, (int)Math.Ceiling((roll.Until - DateTimeOffset.UtcNow).TotalSeconds))}s", Left + 862, 678, muted, 0.76f);
        // The status is picked in priority order: ineligible, already voted, vote pending, can
        // Need, else Greed or Pass only.
        var state = !roll.Eligible ? "You were too far away to share this find. You may still inspect it."
            : roll.Vote.Length > 0 ? $"You chose {roll.Vote.ToUpperInvariant()}. Waiting for companions."
            : pendingLootVotes.ContainsKey(roll.Id) ? "Your choice is on its way…"
            : roll.CanNeed ? "Need: to equip. Greed: for other use. Pass: leave it."
            : "Your class or level cannot use this. Choose Greed or Pass.";
        WrappedText(state, new(Left + 788, 712, 390, 48), ink, 0.78f);
        string[] votes = ["need", "greed", "pass"];
        // The current vote is highlighted, and any button CanVoteLoot rejects is darkened over the
        // top.
        for (int i = 0; i < 3; i++) { Button(SidebarVote(i), votes[i].ToUpperInvariant(), roll.Vote == votes[i], 0.79f); if (!CanVoteLoot(roll, votes[i])) Fill(SidebarVote(i), Color.Black * 0.55f); }
        Button(SidebarLootPrev, "PREVIOUS", false, 0.68f); Button(SidebarLootNext, "NEXT", false, 0.68f);
        var rolls = LiveLootRolls;
        Text($"Item {Array.FindIndex(rolls, r => r.Id == roll.Id) + 1} / {rolls.Length}", Left + 934, 832, muted, 0.76f);
    }
    private void ClickSidebarLoot(Point p)
    {
        var roll = SelectedLoot();
        if (roll is null) return;
        if (SidebarLootPrev.Contains(p) || SidebarLootNext.Contains(p))
        {
            var rolls = LiveLootRolls;
            var i = Array.FindIndex(rolls, r => r.Id == roll.Id);
            var d = SidebarLootPrev.Contains(p) ? -1 : 1;
            // Navigation wraps in both directions; with three rolls, Previous from index 0 gives
            // (0 - 1 + 3) % 3 = 2.
            selectedLootRoll = rolls[(i + d + rolls.Length) % rolls.Length].Id;
            // Clearing the displayed id and pushing lootReviewAfter 0.35 s ahead makes vote clicks
            // wait until the new item has been drawn and visible briefly.
            displayedLootRoll = "";
            lootReviewAfter = uiTime + 0.35;
        }
        else if (displayedLootRoll == roll.Id && uiTime >= lootReviewAfter)
            for (int i = 0; i < 3; i++) if (SidebarVote(i).Contains(p)) SubmitLootVote(roll, (new[] { "need", "greed", "pass" })[i]);
    }
    /// <summary>
    /// Loot rule buttons stack downward 35 px apart; coin rule buttons sit side by side 204 px
    /// apart.
    /// </summary>
    private static Rectangle LootRuleButton(int i) => new(Left + 784, 647 + i * 35, 400, 30);
    private static Rectangle CoinRuleButton(int i) => new(Left + 784 + i * 204, 787, 196, 30);

    private void DrawGroupRules()
    {
        // The leader is found by comparing names with the hero. Non-leaders see the rule buttons
        // dimmed, and ClickGroupRules ignores their clicks.
        bool leader = partyView.Leader == campaign!.Hero.Name;
        Text(leader ? "Your rules for future finds" : $"Chosen by {partyView.Leader}", Left + 788, 624, gold, 0.80f);
        for (int i = 0; i < LootRules.Length; i++) { Button(LootRuleButton(i), LootRuleLabels[i], partyView.LootMode == LootRules[i], 0.74f); if (!leader) Fill(LootRuleButton(i), Color.Black * 0.18f); }
        Text("COINS", Left + 788, 765, gold, 0.76f);
        Button(CoinRuleButton(0), "SHARE EQUALLY", partyView.CoinMode == "shared", 0.71f);
        Button(CoinRuleButton(1), "FINDER KEEPS", partyView.CoinMode == "collector", 0.71f);
        WrappedText(partyView.LootMode == "need-greed" ? "Rare gear uses NBG. Other items take turns."
            : partyView.LootMode == "round-robin" ? "Items take turns; reserved for two minutes." : "First come, first served.", new(Left + 788, 827, 392, 42), muted, 0.73f);
    }
    private void ClickGroupRules(Point p)
    {
        if (partyView.Leader != campaign!.Hero.Name) return;
        // The highlighted rule comes from partyView, not from this click, so the button changes
        // only once the party view reports the new mode.
        for (int i = 0; i < LootRules.Length; i++) if (LootRuleButton(i).Contains(p)) campaign.PartyAction("loot-mode", LootRules[i]);
        for (int i = 0; i < 2; i++) if (CoinRuleButton(i).Contains(p)) campaign.PartyAction("coin-mode", i == 0 ? "shared" : "collector");
    }
    private static Rectangle GroupSection(int i) => new(Left + 784 + i * 136, 588, 128, 26);
    private static Rectangle GroupChatArea => new(Left + 784, 616, 378, 190);
    private static Rectangle GroupScrollTrack => new(Left + 1168, 636, 16, 150);
    private static Rectangle GroupAccept => new(Left + 798, 766, 178, 36);
    private static Rectangle GroupDecline => new(Left + 988, 766, 178, 36);
    /// <summary>
    /// Nine rows are visible at a time, so with 14 rows the maximum scroll is 5, and it is 0 for
    /// nine rows or fewer.
    /// </summary>
    private int GroupMaxScroll => Math.Max(0, groupRows.Count - 9);
    private void ResetGroupHistory()
    {
        groupMessages.Clear(); groupRows.Clear(); groupRowsBuilt = groupScroll = unreadGroup = 0;
        groupFollow = true; groupDragging = false; groupChatInput = groupError = "";
    }
    private void LayoutGroupChat()
    {
        // Rows were measured at the old text height, so a UI scale change drops them all and
        // rewraps from the first message.
        if (groupLayoutScale != UiScale) { groupRows.Clear(); groupRowsBuilt = 0; groupLayoutScale = UiScale; }
        // The Max makes the factor 0.82 when expanded and 0.78 otherwise. At UiScale 1 and not
        // expanded, h = round(16 × 0.78) = 12.
        var scale = Math.Max(expanded ? 0.82f : 0.65f, 0.78f) * UiScale;
        var h = Math.Max(10, (int)MathF.Round(16 * scale));
        // Only messages not yet wrapped are processed; groupRowsBuilt counts the messages already
        // turned into rows.
        foreach (var item in groupMessages.Skip(groupRowsBuilt))
        {
            var prefix = $"{item.Sender}: ";
            var body = item.Body;
            // Each pass emits one row. The sender prefix goes on the first row only, and later
            // rows get an empty prefix.
            while (prefix.Length > 0 || body.Length > 0)
            {
                var prefixWidth = TextWidth(prefix, h);
                var width = GroupChatArea.Width - prefixWidth - 6;
                // If the prefix leaves under 20 px for text, the prefix takes a row of its own and
                // the body wraps on the following rows at full width.
                if (width < 20) { groupRows.Add((prefix, "", prefixWidth)); prefix = ""; continue; }
                // The body is shortened one character at a time until it fits. At least one
                // character is kept, so each pass consumes text and the loop ends even when one
                // glyph is too wide.
                var split = body.Length;
                while (split > 0 && TextWidth(body[..split], h) > width) split--;
                split = Math.Max(1, split);
                if (split < body.Length)
                {
                    // Searches backward from split - 1 for a space so the break falls between
                    // words. With no space, or one only at index 0, the line breaks mid-word.
                    var wordStart = body.LastIndexOf(' ', split - 1, split);
                    if (wordStart > 0) split = wordStart;
                }
                var part = body[..Math.Min(split, body.Length)];
                groupRows.Add((prefix, part, prefixWidth));
                // Leading spaces are trimmed so continuation rows do not start with the space the
                // break fell on.
                body = body[Math.Min(split, body.Length)..].TrimStart();
                prefix = "";
            }
        }
        groupRowsBuilt = groupMessages.Count;
        // In follow mode the view stays pinned to the newest row as messages arrive; otherwise the
        // old position is kept within the new range.
        groupScroll = groupFollow ? GroupMaxScroll : Math.Clamp(groupScroll, 0, GroupMaxScroll);
    }
    private Rectangle GroupScrollThumb()
    {
        // Thumb height is the visible share of the rows, at least 24 px. On the 150 px track, 30
        // rows give 150 × 9 / 30 = 45 px, and nine or fewer rows fill the track.
        var height = Math.Max(24, GroupScrollTrack.Height * 9 / Math.Max(9, groupRows.Count));
        // The scroll value maps linearly onto the free track. With a 45 px thumb and scroll 10 of
        // 21, y = track top + 105 × 10 / 21 = track top + 50.
        var y = GroupScrollTrack.Y + (GroupMaxScroll == 0 ? 0 : (GroupScrollTrack.Height - height) * groupScroll / GroupMaxScroll);
        return new(GroupScrollTrack.X, y, GroupScrollTrack.Width, height);
    }
    private void ScrollGroup(int lines)
    {
        LayoutGroupChat();
        groupScroll = Math.Clamp(groupScroll + lines, 0, GroupMaxScroll);
        // Following resumes only when a scroll reaches the bottom row.
        groupFollow = groupScroll == GroupMaxScroll;
    }
    private void UpdateGroupScroll(MouseState mouse)
    {
        // Wheel and drag work only on the playing screen with no modal, the window active, and the
        // chat section of sidebar tab 4 showing. Otherwise any drag is dropped.
        if (front != FrontScreen.Playing || modal != "" || sidebarTab != 4 || groupPanelTab != 0 || !IsActive) { groupDragging = false; return; }
        LayoutGroupChat();
        // Each wheel step moves three rows, and rolling up (a positive delta) moves toward earlier
        // messages.
        if (mouse.ScrollWheelValue != previousMouse.ScrollWheelValue && new Rectangle(Left + 778, 610, 412, 216).Contains(pointerPosition))
            ScrollGroup(-3 * Math.Sign(mouse.ScrollWheelValue - previousMouse.ScrollWheelValue));
        if (mouse.LeftButton != ButtonState.Pressed) groupDragging = false;
        if (!groupDragging) return;
        var limit = GroupScrollTrack.Height - GroupScrollThumb().Height;
        // The thumb's top (pointer minus grab offset) is taken as a 0–1 fraction of the free
        // track, then scaled to the maximum scroll and rounded.
        groupScroll = limit <= 0 ? 0 : (int)Math.Round(Math.Clamp((double)(pointerPosition.Y - groupDragOffset - GroupScrollTrack.Y) / limit, 0, 1) * GroupMaxScroll);
        groupFollow = groupScroll == GroupMaxScroll;
    }
    private static Rectangle GroupManage => new(Left + 996, 552, 188, 30);
    private void DrawGroupUnread()
    {
        if (unreadGroup == 0) { return; }
        var tab = CampaignTab(0);
        // While the pulse lasts, alpha swings between 0.08 and 0.32; after that it holds at 0.18.
        var wave = uiTime < groupPulseUntil ? 0.20f + 0.12f * MathF.Sin((float)uiTime * 7) : 0.18f;
        Fill(tab, Color.DeepSkyBlue * wave);
        Fill(new(tab.X, tab.Bottom - 2, tab.Width, 2), Color.LightSkyBlue);
    }
    private void DrawGroupSidebar()
    {
        Text("FELLOWSHIP", Left + 784, 559, gold, 0.87f);
        Button(GroupManage, "GROUP MANAGEMENT", false, 0.68f);
        // With no members, only the invitation or a hint is shown, and the chat, loot and rules
        // sections are skipped.
        if (partyView.Members.Length == 0)
        {
            Ring(new Vector2(Left + 984, 663), 34, gold * 0.55f);
            Ring(new Vector2(Left + 947, 663), 24, gold * 0.75f);
            Ring(new Vector2(Left + 1021, 663), 24, gold * 0.75f);
            if (partyView.Invitation.Length == 0) Text("A journey shared", Left + 908, 724, gold);
            if (partyView.Invitation.Length > 0)
            {
                Text($"Invited by {partyView.Invitation}", Left + 798, 728, gold, 0.85f); Button(GroupAccept, "ACCEPT", true, 0.80f); Button(GroupDecline, "DECLINE", false, 0.80f);
                return;
            }
            WrappedText("Target an adventurer to invite them, or open Group Management and enter their name. Up to four may travel together.", new(Left + 792, 763, 382, 90), muted, 0.82f);
            return;
        }
        for (int i = 0; i < 3; i++)
        {
            var r = GroupSection(i); var selected = groupPanelTab == i;
            // The loot label adds the count of rolls awaiting this player's vote, such as "LOOT ·
            // 2".
            Button(r, i == 0 ? "CHAT" : i == 1 ? $"LOOT{(LootNeedingVote.Length > 0 ? $" · {LootNeedingVote.Length}" : "")}" : "LOOT RULES", selected, 0.70f);
        }
        if (groupPanelTab == 1) { DrawSidebarLoot(); return; }
        if (groupPanelTab == 2) { DrawGroupRules(); return; }
        LayoutGroupChat();
        // Unread clears only when the chat is scrolled to the bottom, no modal is open and the
        // window is active.
        if (modal == "" && IsActive && groupScroll == GroupMaxScroll) unreadGroup = 0;
        if (groupMessages.Count == 0) WrappedText("Your fellowship's conversation stays here while you explore. Type below, or use /group in chat.", new(Left + 794, 661, 376, 85), muted, 0.85f);
        for (int i = 0; i < 9 && groupScroll + i < groupRows.Count; i++)
        {
            var row = groupRows[groupScroll + i];
            var y = GroupChatArea.Y + i * 20;
            Text(row.Prefix, GroupChatArea.X, y, Color.MediumAquamarine, 0.78f);
            Text(row.Body, GroupChatArea.X + row.Width, y, ink, 0.78f);
        }
        Fill(GroupScrollTrack, new(20, 18, 15));
        var thumb = GroupScrollThumb();
        Panel(thumb, groupDragging ? gold : null);
        Text("▴", Left + 1180, 616, GroupMaxScroll > 0 ? gold : muted, 0.75f);
        Text("▾", Left + 1180, 788, GroupMaxScroll > 0 ? gold : muted, 0.75f);
        var status = groupError.Length > 0 ? groupError : unreadGroup > 0 ? $"{unreadGroup} new · scroll down to read" : "";
        // A status longer than 58 characters is cut to 57 plus an ellipsis.
        Text(status.Length > 58 ? status[..57] + "…" : status, Left + 786, 813, groupError.Length > 0 ? Color.Salmon : muted, 0.72f);
        var input = new Rectangle(Left + 784, 836, 326, 29);
        // Only the last 39 characters are shown, so the end being typed stays visible.
        Button(input, groupChatInput.Length == 0 ? "Message your group…" : groupChatInput[^Math.Min(groupChatInput.Length, 39)..], textFocus == "groupChat", 0.74f);
        Button(new(Left + 1118, 836, 66, 29), "SEND", false, 0.70f);
    }
    private bool ClickGroupSidebar(Point p)
    {
        // Clicks are claimed only inside the sidebar on tab 4 with no modal. Inside that area
        // every click is consumed, even one that hits no button.
        if (modal != "" || sidebarTab != 4 || !new Rectangle(Left + 768, 538, 432, 334).Contains(p)) return false;
        if (GroupManage.Contains(p)) { modal = "group"; textFocus = ""; return true; }
        if (partyView.Invitation.Length > 0)
        {
            if (GroupAccept.Contains(p)) { campaign!.PartyAction("accept", partyView.Invitation); return true; }
            if (GroupDecline.Contains(p)) { campaign!.PartyAction("decline", partyView.Invitation); return true; }
        }
        if (partyView.Members.Length == 0) return true;
        for (int i = 0; i < 3; i++)
            if (GroupSection(i).Contains(p)) { groupPanelTab = i; textFocus = ""; if (i == 1) { displayedLootRoll = ""; lootReviewAfter = uiTime + 0.35; } return true; }
        if (groupPanelTab == 1) { ClickSidebarLoot(p); return true; }
        if (groupPanelTab == 2) { ClickGroupRules(p); return true; }
        if (new Rectangle(Left + 1166, 614, 20, 20).Contains(p)) ScrollGroup(-1);
        if (new Rectangle(Left + 1166, 786, 20, 20).Contains(p)) ScrollGroup(1);
        if (GroupScrollTrack.Contains(p))
        {
            var thumb = GroupScrollThumb();
            // Grabbing the thumb stores where it was gripped so it does not jump. A click above or
            // below the thumb pages by nine rows.
            if (thumb.Contains(p)) { groupDragging = true; groupDragOffset = p.Y - thumb.Y; }
            else ScrollGroup(p.Y < thumb.Y ? -9 : 9);
        }
        if (new Rectangle(Left + 784, 836, 326, 29).Contains(p)) textFocus = "groupChat";
        if (new Rectangle(Left + 1118, 836, 66, 29).Contains(p)) SubmitGroupChat();
        return true;
    }
    private void SubmitGroupChat()
    {
        // Input that is only whitespace is not sent, but the box is cleared either way. Follow is
        // turned on so the player's own message scrolls into view.
        if (groupChatInput.Trim().Length > 0) campaign?.PartyChat(groupChatInput.Trim());
        groupChatInput = "";
        groupFollow = true;
        textFocus = "groupChat";
    }
    private bool DrawHerald(Resident npc, Point point, Rectangle? portrait)
    {
        // Returns false for any other role so the caller draws that resident normally.
        if (npc.Role != "herald-storyteller") return false;
        // In a portrait slot the art is a square of the shorter side, centred.
        if (portrait is { } r) { var size = Math.Min(r.Width, r.Height); StandaloneArt("herald-portrait-v1", new(r.Center.X - size / 2, r.Center.Y - size / 2, size, size)); return true; }
        var a = new Rectangle(point.X - 3, point.Y - 47, 86, 129);
        StandaloneArt("herald-v1", a);
        // The halo sits at 16% across and 13% down the art. Its radius pulses between 15 and 21 on
        // system tick time rather than uiTime.
        var c = new Vector2(a.X + a.Width * 0.16f, a.Y + a.Height * 0.13f);
        var t = (float)(Environment.TickCount64 / 1000.0);
        Halo(c, 18 + 3 * MathF.Sin(t * 2), new Color(75, 195, 255) * (0.45f + 0.12f * MathF.Sin(t * 2)));
        // Two motes orbit opposite each other (π apart) on a 9 by 5 px ellipse.
        for (int i = 0; i < 2; i++) { var a2 = t * 1.8f + i * MathF.PI; Fill(new((int)(c.X + MathF.Cos(a2) * 9) - 1, (int)(c.Y + MathF.Sin(a2) * 5) - 1, 3, 3), new(195, 242, 255)); }
        return true;
    }
    /// <summary>
    /// Builds a named herald scene and checks tell behaviour on the way, throwing when a check
    /// fails. Names without the "herald-" prefix return false.
    /// </summary>
    private bool SetupHeraldScene(string scene)
    {
        if (!scene.StartsWith("herald-", StringComparison.Ordinal)) return false;
        var type = typeof(CampaignWorld);
        var world = campaign!;
        // Depth, Position and UpdateVision are set and invoked through reflection, the last one
        // non-public, to place the hero at tile (40, 50) on the surface.
        type.GetProperty("Depth")!.SetValue(world, 0);
        type.GetProperty("Position")!.SetValue(world, new Tile(40, 50));
        type.GetMethod("UpdateVision", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(world, [true]);
        // Single throws unless the map holds exactly one herald.
        var herald = world.Map.Residents.Single(n => n.Role == "herald-storyteller");
        if (!world.HasMeaningfulDialogue(herald) || !world.ConversationTopics(herald).Any(t => t.Id == "herald-telepathy")) throw new Exception("Herald offline dialogue unavailable");
        if (scene == "herald-dialogue") { BeginConversation(herald); SelectConversationTopic(new("herald-telepathy", "Distant whispers")); }
        else { modal = ""; sidebarTab = 0; selectedResident = herald; selectedResidentIndex = world.Map.Residents.IndexOf(herald); RememberSelection(SelectedKind.Resident, herald.Position); }
        // Two tells whose sender differs only in letter case must end up in one conversation keyed
        // "Herald", holding two messages and listed first.
        ReceiveTell(new(910000, "tell", "herald", "Earlier conversation.", DateTimeOffset.UtcNow));
        ReceiveTell(new(910001, "tell", "Herald", "New conversation.", DateTimeOffset.UtcNow));
        if (tellConversations.Count != 1 || tellConversations["Herald"].Messages.Count != 2 || TellNames[0] != "Herald") throw new Exception("Herald casing split tell history");
        if (lastTellSender != "Herald") throw new Exception("Incoming tell reply tracking");
        // A sent tell must leave lastTellSender unchanged, so a reply still goes to the last
        // person who wrote in.
        ReceiveTell(new(910002, "tell-sent", "Other", "Outgoing must not steal reply target", DateTimeOffset.UtcNow));
        if (lastTellSender != "Herald") throw new Exception("Outgoing tell changed reply target");
        PreparePrivateTell(lastTellSender);
        if (chatInput != "/tell Herald " || textFocus != "chat") throw new Exception("Reply does not prepare correct input");
        textFocus = ""; chatInput = "";
        // A click at a fixed point in the friends modal must leave the chat input prepared as a
        // tell to Herald; the modal is then reopened with focus and input cleared.
        if (scene == "herald-friends") { modal = "friends"; friendViews = [new("Aster", true), new("Birch", false), new("Cairn the Wanderer", true), new("Dawn", false), new("Elowen", true), new("Fox", false), new("Grove", false)]; ClickFriends(new(Left + 772, 677)); if (chatInput != "/tell Herald ") throw new Exception("Friends Herald button"); modal = "friends"; textFocus = ""; chatInput = ""; }
        else if (scene == "herald-spell-info") { world.Hero.Learned.Add(Catalog.Skills(world.Hero.Class).First().Id); modal = "spellbook"; bookPage = 0; InspectBookSpell(AbilityCard(0).Center); if (inspectedBookAbility is null || assignmentCursor != null) throw new Exception("Book right-click inspection"); }
        else if (scene == "herald-potion") { Adventurer.Add(world.Hero.Bag, "drake-potion", 1); sidebarTab = 0; modal = ""; }
        else if (scene == "herald-dialogue") { BeginConversation(herald); SelectConversationTopic(new("herald-memory", "A remembered journey")); }
        return true;
    }
    private void DrawBlackLotusIcon(Rectangle bounds)
    {
        StandaloneArt("aether-black-lotus", bounds);
        var size = Math.Min(bounds.Width, bounds.Height);
        var center = bounds.Center.ToVector2();
        // The glow alpha stays faint, between 0.02 and 0.07.
        var glow = 0.045f + 0.025f * MathF.Sin((float)uiTime * 1.8f);
        Halo(center, size * 0.28f, Color.MediumPurple * glow);
        for (int i = 0; i < 7; i++)
        {
            // The step of 2.39996 rad is the golden angle, which spreads the seven motes evenly.
            // Each later mote orbits a little faster, at 9% to 30% of the icon size from the
            // centre.
            var angle = (float)uiTime * (0.18f + i * 0.02f) + i * 2.39996f;
            var distance = size * (0.09f + i * 0.035f);
            var position = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * distance;
            var pulse = 0.35f + 0.35f * MathF.Sin((float)uiTime * 2 + i);
            // Mote size is one pixel per 60 px of icon, at least 1, so a 120 px icon gets 2 px
            // motes. Above 60 px, even-numbered motes also get a thin horizontal streak three
            // motes wide.
            var mote = Math.Max(1, (int)(size / 60));
            Fill(new((int)position.X, (int)position.Y, mote, mote), Color.LightSkyBlue * pulse);
            if (size > 60 && i % 2 == 0) Fill(new((int)position.X - mote, (int)position.Y, mote * 3, 1), Color.Lavender * pulse);
        }
    }
}
