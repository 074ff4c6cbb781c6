/*
 * Immutable records carrying party state, loot rolls, chat notifications and command replies, with
 * no behavior of their own.
 */
using System;

namespace ProjectLegacy.Simulation.Online
{
    /// <summary>
    /// Loot roll state for one item, open until Until; Eligible is true when the argument is
    /// omitted.
    /// </summary>
    public sealed record PartyLootRoll(
        string Id,
        string Item,
        DateTimeOffset Until,
        string Vote,
        bool CanNeed,
        bool Eligible = true);

    /// <summary>
    /// Record equality compares Members, Rolls and OutgoingInvites by array reference, not by their
    /// contents.
    /// </summary>
    public sealed record PartyView(
        string Leader,
        string Invitation,
        PartyMember[] Members,
        PartyLootRoll[] Rolls,
        string Id = "",
        string[]? OutgoingInvites = null,
        string LootMode = "need-greed",
        string CoinMode = "shared");

    /// <summary>Chat notification with its kind, sender, body, send time and channel.</summary>
    public sealed record ChatSignal(
        long Id,
        string Kind,
        string Sender,
        string Body,
        DateTimeOffset SentAt,
        string Channel = "");

    /// <summary>Command reply text, numbered by sequence.</summary>
    public sealed record CommandFeedback(long Sequence, string Text);
}
