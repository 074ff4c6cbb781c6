using System;
using System.Collections.Generic;
using System.Text.Json;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Online;

/// <summary>The trade in flight between the local player and one nearby player.</summary>
public sealed record TradeView(string Id, int Revision, string Partner,
    Dictionary<string, int> Yours, Dictionary<string, int> Theirs,
    long YourCoins, long TheirCoins, bool YouAccepted, bool TheyAccepted, DateTimeOffset Until);

/// <summary>A named friend and whether they are online.</summary>
public sealed record FriendView(string Name, bool Online);

/// <summary>
/// One authoritative server frame.
/// </summary>
public sealed record WorldFrame(int Version, long Ack, int Rank, CharacterChoice Choice, Dictionary<string, JsonElement> Self,
    Region? Region, Tile[][]? Explored, PlayerAppearance[] Players, Dictionary<string, Item>? Items,
    string? Message, string[]? Capabilities, WorldNotice[]? Notices = null,
    DateTimeOffset? ShutdownAt = null, PartyView? Party = null, TradeView? Trade = null, ChatSignal[]? ChatSignals = null,
    CommandFeedback[]? Feedback = null, FriendView[]? Friends = null);
