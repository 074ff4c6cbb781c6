using System;

namespace ProjectLegacy.Simulation.Online;

/// <summary>An operator broadcast the server buffers until a character polls it.</summary>
public sealed record WorldNotice(long Id, string Text, DateTimeOffset SentAt);
