/*
 * Feeds ChatSignal values straight into the private ReceiveTell and inspects what it leaves in the
 * private fields tellConversations, lastTellSender, modal and activeTell and in each
 * conversation's public fields Unread, Messages and Follow. Every test gets a fresh game from
 * xUnit's per-test instance, and Dispose releases it. The shared collection keeps these tests from
 * running in parallel with other tests that construct the game.
 */
using System.Collections;
using System.Reflection;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game.Tests;

/// <summary>
/// Private messages (WatchpostGame.Tells.cs): how ReceiveTell routes a tell into its conversation and
/// counts it unread. The game is constructed but never run (no graphics device, no window shown);
/// its private members are reached by reflection. Needs a display for SDL (tests/run.sh).
/// </summary>
[Collection(nameof(WatchpostGame))]
public sealed class TellTests : IDisposable
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    readonly WatchpostGame game = new();

    public void Dispose() => game.Dispose();

    /// <summary>
    /// Only the id, kind and sender vary between calls; the text is fixed and the timestamp is the
    /// current time.
    /// </summary>
    void Receive(long id, string kind, string sender) =>
        typeof(WatchpostGame).GetMethod("ReceiveTell", Private)!.Invoke(game, [new ChatSignal(id, kind, sender, "Ready for the next adventure?", DateTimeOffset.UtcNow)]);
    object? Field(string name) => typeof(WatchpostGame).GetField(name, Private)!.GetValue(game);
    void Set(string name, object value) => typeof(WatchpostGame).GetField(name, Private)!.SetValue(game, value);
    /// <summary>
    /// Conversations are keyed by sender name; the key is read back as a string.
    /// </summary>
    IDictionary Conversations => (IDictionary)Field("tellConversations")!;
    object Conversation(string name) => Conversations[name]!;
    static T Of<T>(object conversation, string name) => (T)conversation.GetType().GetField(name)!.GetValue(conversation)!;

    [Fact]
    public void TellsFromOneNameInAnyCaseShareAConversationAndARepeatCountsOnce()
    {
        // The first tell says "herald" and the next two say "Herald"; one key, "Herald", is left,
        // and the repeated id 2 adds neither a message nor an unread count, giving 2 of each.
        Receive(1, "tell", "herald");
        Receive(2, "tell", "Herald");
        Receive(2, "tell", "Herald");
        Assert.Equal(["Herald"], Conversations.Keys.Cast<string>());
        Assert.Equal(2, Of<int>(Conversation("Herald"), "Unread"));
        Assert.Equal(2, Of<IList>(Conversation("Herald"), "Messages").Count);
        Assert.Equal("Herald", Field("lastTellSender"));
    }

    [Fact]
    public void AnOutgoingTellIsNotUnreadAndDoesNotTakeTheReplyTarget()
    {
        Receive(1, "tell", "Rook");
        // A "tell-sent" signal still opens a conversation under the other party's name, but with
        // Unread 0 and without replacing lastTellSender.
        Receive(2, "tell-sent", "Elara");
        Assert.Equal(0, Of<int>(Conversation("Elara"), "Unread"));
        Assert.Equal("Rook", Field("lastTellSender"));
    }

    [Fact]
    public void OnlyTheOpenConversationFollowingItsNewestRowsReadsANewTell()
    {
        Receive(1, "tell", "Rook");
        // Opens the tells modal on Rook and zeroes Rook's count, so the later asserts see only
        // what the next tells add.
        Set("modal", "tells");
        Set("activeTell", "Rook");
        Conversation("Rook").GetType().GetField("Unread")!.SetValue(Conversation("Rook"), 0);
        Receive(2, "tell", "Rook");
        Receive(3, "tell", "Elara");
        Assert.Equal(0, Of<int>(Conversation("Rook"), "Unread"));
        Assert.Equal(1, Of<int>(Conversation("Elara"), "Unread"));
        // Follow is left as ReceiveTell set it up to here, and the assert above shows that state
        // reads the tell; turning it off makes the next tell from the open conversation count as
        // unread.
        Conversation("Rook").GetType().GetField("Follow")!.SetValue(Conversation("Rook"), false);
        Receive(4, "tell", "Rook");
        Assert.Equal(1, Of<int>(Conversation("Rook"), "Unread"));
    }
}
