namespace ProjectLegacy.Simulation.Online;

/// <summary>
/// A smaller play turn: only the SHIFT-queue commands the client typed since it last synced,
/// and the world version it is starting them from. <c>Commands</c> is an array (not a list) so
/// it crosses System.Text.Json exactly like every other wire shape. <c>Baseline</c> is the
/// <see cref="GameWorld.Version"/> those commands were applied on top of; null for a client that
/// predates delta-sync, which the server answers with a full snapshot instead.
/// </summary>
public sealed record PlayRequest(GameCommand[] Commands, long? Baseline = null);
