using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    // Private messages ("tells"): one conversation per person for the session, laid out and
    // scrolled like the group chat in WatchpostGame.GroupSidebar.cs.
    private static Rectangle TellHistoryButton => new(384, 86, 30, 18);
    private static Rectangle TellWindow => new(70, 140, 680, 610);
    private static Rectangle TellClose => new(690, 156, 38, 34);
    private static Rectangle TellPrevious => new(90, 204, 90, 30);
    private static Rectangle TellNext => new(610, 204, 100, 30);
    private static Rectangle TellReplyBox => new(90, 684, 522, 32);
    private static Rectangle TellSend => new(622, 684, 88, 32);
    private static Rectangle TellListClose => new(660, 90, 34, 28);
    private static Rectangle TellListRow(int i) => new(TellListBox.X + 12, TellListTrack.Y + i * 48, 394, 44);
    private int TellFont => Math.Max(10, (int)Math.Round(13.12f * UiScale));
    /// <summary>
    /// The notice shows the newest conversation that has not been dismissed; null when every
    /// conversation is dismissed.
    /// </summary>
    private string? VisibleTell => TellNames.FirstOrDefault(n => !tellConversations[n].Dismissed);
    /// <summary>
    /// The badge sits right of the history button and is as wide as its label plus the 15 px X;
    /// as on the trade badge, names longer than 11 characters are cut to 10 and an ellipsis.
    /// </summary>
    private Rectangle TellBadge => VisibleTell is { } name
        ? new(TellHistoryButton.Right + 8, TellHistoryButton.Y, TextWidth(TellBadgeLabel(name), Math.Max(10, (int)Math.Round(16 * Math.Max(expanded ? .82f : .65f, .68f) * UiScale))) + 32, 18)
        : Rectangle.Empty;
    private static string TellBadgeLabel(string name) => "TELL · " + (name.Length > 11 ? name[..10] + "…" : name);
    private Vector2 MeasureString(string text) => new(TextWidth(text, TellFont), TellLineHeight);

    private void ReceiveTell(ChatSignal signal)
    {
        // Names match without regard to case; the newest spelling becomes the key, so "herald"
        // and "Herald" share one conversation.
        var key = tellConversations.Keys.FirstOrDefault(k => k.Equals(signal.Sender, StringComparison.OrdinalIgnoreCase));
        var c = key is null ? new TellConversation() : tellConversations[key];
        // A signal repeated by a later frame is added only once.
        if (c.Messages.Any(m => m.Id == signal.Id)) return;
        if (key is not null) tellConversations.Remove(key);
        tellConversations[signal.Sender] = c;
        if (key is not null && activeTell == key) activeTell = signal.Sender;
        // The first message fills an inbox that is open and empty.
        if (modal == "tells" && activeTell == "") activeTell = signal.Sender;
        c.Messages.Add(signal); c.Dismissed = false; c.PulseUntil = uiTime + 2;
        // Only incoming tells change the reply target; they count as unread unless their
        // conversation is open and following the newest rows.
        if (signal.Kind != "tell") return;
        lastTellSender = signal.Sender;
        if (modal != "tells" || activeTell != signal.Sender || !c.Follow) c.Unread++;
    }
    private void LayoutTell(TellConversation c)
    {
        if (c.LayoutScale != UiScale) { c.Rows.Clear(); c.RowsBuilt = 0; c.LayoutScale = UiScale; }
        foreach (var message in c.Messages.Skip(c.RowsBuilt))
        {
            bool own = message.Kind == "tell-sent";
            var head = (own ? "You" : message.Sender) + ": ";
            var body = message.Body;
            // As in the group chat, the name heads the first row and the body wraps at word
            // boundaries; Tick is the body's left offset.
            while (head.Length > 0 || body.Length > 0)
            {
                var headWidth = TextWidth(head, TellFont);
                var width = TellChatArea.Width - headWidth - 6;
                var split = body.Length;
                while (split > 0 && TextWidth(body[..split], TellFont) > width) split--;
                split = Math.Max(1, split);
                if (split < body.Length)
                {
                    var wordStart = body.LastIndexOf(' ', split - 1, split);
                    if (wordStart > 0) split = wordStart;
                }
                c.Rows.Add((head, body[..Math.Min(split, body.Length)], headWidth, own));
                body = body[Math.Min(split, body.Length)..].TrimStart();
                head = "";
            }
        }
        c.RowsBuilt = c.Messages.Count;
        c.Scroll = c.Follow ? TellMaxScroll(c) : Math.Clamp(c.Scroll, 0, TellMaxScroll(c));
    }
    private void ScrollTell(TellConversation c, int rows)
    {
        LayoutTell(c);
        c.Scroll = Math.Clamp(c.Scroll + rows, 0, TellMaxScroll(c));
        c.Follow = c.Scroll == TellMaxScroll(c);
    }
    private Rectangle TellScrollThumb(TellConversation c)
    {
        var height = Math.Max(24, TellScrollTrack.Height * TellVisibleRows / Math.Max(TellVisibleRows, c.Rows.Count));
        var y = TellScrollTrack.Y + (TellMaxScroll(c) == 0 ? 0 : (TellScrollTrack.Height - height) * c.Scroll / TellMaxScroll(c));
        return new(TellScrollTrack.X, y, TellScrollTrack.Width, height);
    }
    private void UpdateTellScroll(MouseState mouse)
    {
        if (front != FrontScreen.Playing || modal is not ("tells" or "tell-list") || !IsActive) { tellDragging = tellListDragging = false; return; }
        if (mouse.LeftButton != ButtonState.Pressed) tellDragging = tellListDragging = false;
        int wheel = Math.Sign(mouse.ScrollWheelValue - previousMouse.ScrollWheelValue);
        if (modal == "tell-list")
        {
            var max = Math.Max(0, TellNames.Length - TellListRows);
            if (wheel != 0 && TellListBox.Contains(pointerPosition)) tellListScroll -= wheel;
            if (tellListDragging) tellListScroll = (int)Math.Round(Math.Clamp((double)(pointerPosition.Y - TellListTrack.Y) / TellListTrack.Height, 0, 1) * max);
            tellListScroll = Math.Clamp(tellListScroll, 0, max);
            return;
        }
        if (!tellConversations.TryGetValue(activeTell, out var c)) return;
        LayoutTell(c);
        if (wheel != 0 && TellChatArea.Contains(pointerPosition)) ScrollTell(c, -3 * wheel);
        if (!tellDragging) return;
        var limit = TellScrollTrack.Height - TellScrollThumb(c).Height;
        c.Scroll = limit <= 0 ? 0 : (int)Math.Round(Math.Clamp((double)(pointerPosition.Y - tellDragOffset - TellScrollTrack.Y) / limit, 0, 1) * TellMaxScroll(c));
        c.Follow = c.Scroll == TellMaxScroll(c);
    }
    private void OpenTell(string name)
    {
        if (!tellConversations.TryGetValue(name, out var c)) return;
        activeTell = name; modal = "tells"; textFocus = ""; tellDragging = false;
        LayoutTell(c);
        // Opening reads the conversation only when it shows its newest rows; a conversation
        // left scrolled up keeps its unread count.
        if (c.Follow) c.Unread = 0;
    }
    /// <summary>
    /// One conversation opens directly, several open the compact list, none opens the empty inbox.
    /// </summary>
    private void OpenTellHistory()
    {
        var names = TellNames;
        if (names.Length == 1) { OpenTell(names[0]); return; }
        modal = names.Length > 1 ? "tell-list" : "tells"; textFocus = "";
        if (names.Length == 0) activeTell = "";
    }
    private void CloseTells()
    {
        modal = ""; tellDragging = tellListDragging = false;
        if (textFocus == "tellReply") textFocus = "";
    }
    private void DismissTell(string name)
    {
        if (tellConversations.TryGetValue(name, out var c)) c.Dismissed = true;
    }
    private void SubmitTellReply()
    {
        // The input length is capped at 233 minus the name (6.cs), so "/tell Name text" stays
        // within the 240 characters a chat command may carry.
        if (tellReply.Trim().Length > 0 && activeTell.Length > 0) campaign?.Chat("/tell " + activeTell + " " + tellReply.Trim());
        tellReply = "";
        if (tellConversations.TryGetValue(activeTell, out var c)) c.Follow = true;
        textFocus = "tellReply";
    }
    /// <summary>
    /// The end of the draft that fits width at the tell input's font size.
    /// </summary>
    private string TellInputViewport(string text, int width)
    {
        int font = Math.Max(10, (int)Math.Round(16f * Math.Max(expanded ? 0.82f : 0.65f, 0.8f) * UiScale));
        int start = 0;
        while (start < text.Length && nativeText.MeasureWidth(text[start..], font) / UiScale > width)
        {
            start++;
            // A surrogate pair is never cut in half.
            if (start < text.Length && char.IsLowSurrogate(text[start])) start++;
        }
        return text[start..];
    }
    private void DrawTellBadge()
    {
        // The compact list covers the badge row, so, like the trade badge under its own window,
        // the badges are hidden while it is open.
        if (modal == "tell-list") return;
        Panel(TellHistoryButton, TellHistoryButton.Contains(pointerPosition) ? gold : null);
        Text("✉", TellHistoryButton.X + 8, TellHistoryButton.Y + 1, gold, .68f);
        if (VisibleTell is not { } name) return;
        var badge = TellBadge; var c = tellConversations[name];
        // Pulses for two seconds after a message, like the group tab.
        Fill(badge, uiTime < c.PulseUntil ? Color.Lerp(new Color(43, 33, 58), Color.MediumPurple, 0.3f + 0.2f * MathF.Sin((float)uiTime * 7)) : new Color(43, 33, 58));
        Fill(new Rectangle(badge.X, badge.Bottom - 1, badge.Width, 1), c.Unread > 0 ? Color.LightSkyBlue : Color.MediumPurple);
        Text(TellBadgeLabel(name), badge.X + 6, badge.Y + 1, c.Unread > 0 ? Color.White : ink, .68f);
        Text("×", badge.Right - 12, badge.Y - 1, ink, .9f);
    }
    private bool ClickTellBadge(Point p)
    {
        if (modal == "tell-list") return false;
        if (TellHistoryButton.Contains(p)) { OpenTellHistory(); return true; }
        if (VisibleTell is not { } name || !TellBadge.Contains(p)) return false;
        // The right 15 px are the notice's X: it dismisses the notice only, keeping the history
        // and any open window.
        if (p.X >= TellBadge.Right - 15) foreach (var c in tellConversations.Values) c.Dismissed = true;
        else OpenTell(name);
        return true;
    }
    private bool DrawTells()
    {
        if (modal == "tell-list")
        {
            Panel(TellListBox, gold); Text("PRIVATE MESSAGES", 292, 96, gold, .9f); Button(TellListClose, "×", false, .9f);
            var names = TellNames;
            tellListScroll = Math.Clamp(tellListScroll, 0, Math.Max(0, names.Length - TellListRows));
            for (int i = 0; i < TellListRows && tellListScroll + i < names.Length; i++)
            {
                var name = names[tellListScroll + i]; var conversation = tellConversations[name]; var r = TellListRow(i);
                Panel(r, r.Contains(pointerPosition) ? gold : null);
                Text(name, r.X + 10, r.Y + 4, gold, .8f);
                if (conversation.Unread > 0) Text($"{conversation.Unread} new", r.Right - 70, r.Y + 4, Color.LightSkyBlue, .65f);
                var last = conversation.Messages.LastOrDefault()?.Body ?? "";
                Text(last.Length > 45 ? last[..44] + "…" : last, r.X + 10, r.Y + 24, muted, .65f);
            }
            Fill(TellListTrack, new(20, 18, 15));
            var max = Math.Max(0, names.Length - TellListRows);
            var height = Math.Max(24, TellListTrack.Height * TellListRows / Math.Max(TellListRows, names.Length));
            Panel(new(TellListTrack.X, TellListTrack.Y + (max == 0 ? 0 : (TellListTrack.Height - height) * tellListScroll / max), TellListTrack.Width, height), tellListDragging ? gold : null);
            return true;
        }
        if (modal != "tells") return false;
        Panel(TellWindow, gold); Text("PRIVATE MESSAGES", 96, 158, gold, 1.1f); Button(TellClose, "×", false, 1);
        if (!tellConversations.TryGetValue(activeTell, out var c))
        {
            WrappedText("No private messages yet this session. Use /tell Name message in chat, or TELL beside an online companion.", new(90, 253, 610, 90), muted, .85f);
            return true;
        }
        var all = TellNames;
        Button(TellPrevious, "‹ PREV", false, .75f); Button(TellNext, "NEXT ›", false, .75f);
        Text(activeTell, 200, 209, gold, .95f); Text($"{Array.IndexOf(all, activeTell) + 1} / {all.Length}", 520, 211, muted, .75f);
        LayoutTell(c);
        // As in the group chat, unread rows count as read once the newest row is on screen.
        if (IsActive && c.Scroll == TellMaxScroll(c)) c.Unread = 0;
        for (int i = 0; i < TellVisibleRows && c.Scroll + i < c.Rows.Count; i++)
        {
            var row = c.Rows[c.Scroll + i];
            var y = TellChatArea.Y + i * TellLineHeight;
            Text(row.Head, TellChatArea.X, y, row.Own ? Color.LightSkyBlue : Color.MediumAquamarine, .82f);
            Text(row.Body, TellChatArea.X + row.Tick, y, ink, .82f);
        }
        Fill(TellScrollTrack, new(20, 18, 15));
        Panel(TellScrollThumb(c), tellDragging ? gold : null);
        Text("▴", 712, 251, TellMaxScroll(c) > 0 ? gold : muted, .75f);
        Text("▾", 712, 655, TellMaxScroll(c) > 0 ? gold : muted, .75f);
        var status = tellError.Length > 0 ? tellError : c.Unread > 0 ? $"{c.Unread} new · scroll down to read" : "";
        Text(status.Length > 80 ? status[..79] + "…" : status, 92, 722, tellError.Length > 0 ? Color.Salmon : muted, .72f);
        Button(TellReplyBox, tellReply.Length == 0 ? $"Reply to {activeTell}…" : TellInputViewport(tellReply, 502), textFocus == "tellReply", .8f);
        Button(TellSend, "SEND", false, .75f);
        return true;
    }
    private bool ClickTells(Point p)
    {
        if (modal == "tell-list")
        {
            if (TellListClose.Contains(p)) { CloseTells(); return true; }
            var names = TellNames;
            for (int i = 0; i < TellListRows && tellListScroll + i < names.Length; i++)
                if (TellListRow(i).Contains(p)) { OpenTell(names[tellListScroll + i]); return true; }
            if (TellListTrack.Contains(p)) tellListDragging = true;
            return true;
        }
        if (modal != "tells") return false;
        if (TellClose.Contains(p)) { CloseTells(); return true; }
        if (!tellConversations.TryGetValue(activeTell, out var c)) return true;
        // Person navigation walks every conversation of the session, dismissed ones included,
        // and wraps at both ends.
        var all = TellNames;
        if (TellPrevious.Contains(p) || TellNext.Contains(p))
        {
            var i = Array.IndexOf(all, activeTell);
            OpenTell(all[(i + (TellNext.Contains(p) ? 1 : -1) + all.Length) % all.Length]);
            return true;
        }
        if (new Rectangle(708, 251, 20, 20).Contains(p)) ScrollTell(c, -1);
        if (new Rectangle(708, 655, 20, 20).Contains(p)) ScrollTell(c, 1);
        if (TellScrollTrack.Contains(p))
        {
            var thumb = TellScrollThumb(c);
            if (thumb.Contains(p)) { tellDragging = true; tellDragOffset = p.Y - thumb.Y; }
            else ScrollTell(c, p.Y < thumb.Y ? -TellVisibleRows : TellVisibleRows);
        }
        if (TellReplyBox.Contains(p)) textFocus = "tellReply";
        if (TellSend.Contains(p)) SubmitTellReply();
        return true;
    }
}
