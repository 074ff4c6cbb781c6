using System.Collections.Generic;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Online;

/// <summary>
/// The server's answer to a login: the session token, the account's empire rank, the
/// characters on it (empty if it has none yet), and their at-a-glance overview by name.
/// </summary>
public sealed record LoginReply(
    string Token,
    int Rank,
    CharacterChoice[] Characters,
    Dictionary<string, CharacterOverview> Overview);
