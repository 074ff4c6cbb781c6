using System.Collections.Generic;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Online;

/// <summary>
/// Everything another mortal may know about a peer: name, place, facing, class, level, the
/// look (body + portrait), what they wear and wield, the look they chose, and the empire
/// name-rank chip (0 none, 1 Squire, 2 Warden, 3 Conqueror). Plain data so it crosses the
/// wire, which is what makes a peer online rather than merely present at our table.
/// </summary>
public sealed record PlayerAppearance(
    string Name,
    Tile Position,
    int Facing,
    Profession Class,
    int Level,
    int Body,
    int Portrait,
    Dictionary<string, string> Gear,
    string MainHand,
    string OffHand,
    string Skin = "",
    int NameRank = 0,
    // The homecoming countdown in game-days -- entered lands for the first week and a
    // Landless who types HOMECOME gets the same chance (see GameCommand.Homecome).
    double HomecomingRemaining = 0,
    // A player body withered to nothing: gone from the playing party, walking the
    // White Steps wearing their chosen Visage (Verity/Proscribed when not chosen).
    bool Spirit = false,
    // The character is hidden from view (GameCommands.Vanish) -- neighbours do not see
    // them; they reappear on the next move or said words (online a Play turn counts).
    bool Hidden = false,
    // The marks that are NOT in the name: a lineage second name ("Aldric Stonehand"). Empty
    // when no mark is worn.
    string Surname = "")
{
    /// <summary>The name as shown when mortals are spoken of: "Aldric Stonehand".</summary>
    public string FullName => string.IsNullOrWhiteSpace(Surname) ? Name : Name + " " + Surname;
}
