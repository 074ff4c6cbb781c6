namespace ProjectLegacy.Simulation.Online;

/// <summary>
/// Delete a character for good -- every trace of it. Requires the server's
/// <see cref="AccountServer.DeletePassphrase"/> (unset servers never offer deletion).
/// Confirmation must be the character name spelled as stored (case-insensitive).
/// </summary>
public sealed record DeleteCharacterRequest(string Name, string Confirmation);
