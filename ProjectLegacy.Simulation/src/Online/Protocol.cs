/*
 * Records for a sequenced named command with raw JSON arguments, and for account sign-in with an
 * optional invitation.
 */
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProjectLegacy.Simulation.Online;

public sealed record GameCommand(long Sequence, string Name, JsonElement[] Args);
public sealed record AuthRequest(string Account, string Password, string Invitation = "");
