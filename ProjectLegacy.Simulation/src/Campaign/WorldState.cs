namespace ProjectLegacy.Simulation.Campaign;

/// <summary>A town's interior footprint on a floor; <see cref="Contains"/> counts only the tiles inside its outer edge.</summary>
public sealed record TownInterior(string Name, int X, int Y, int Width, int Height, int Floor)
{
    /// <summary>
    /// Excludes the outer ring of tiles, so a town at X=10, Width=5 counts only X from 11 to 13; a
    /// width or height of 2 or less contains nothing.
    /// </summary>
    public bool Contains(Tile t) => t.X > X && t.X < X + Width - 1 && t.Y > Y && t.Y < Y + Height - 1;
}

/// <summary>A town prop — a single or multi-tile piece of scenery anchored at its top-left tile.</summary>
public sealed record TownProp(Tile Position, int Art, string Name, Ground Surface, int Width = 1, int Height = 1)
{
    /// <summary>
    /// Half-open on both axes: a 2×1 prop at (4,7) covers (4,7) and (5,7) only.
    /// </summary>
    public bool Contains(Tile t) => t.X >= Position.X && t.X < Position.X + Width && t.Y >= Position.Y && t.Y < Position.Y + Height;
}


/// <summary>A lock: how hard it is, whether it is open, what the messages call it, and whether it can be picked.</summary>
public sealed class WorldLock
{
    /// <summary>The difficulty the pick rolls compare against.</summary>
    public int Difficulty { get; set; }

    /// <summary>Whether the lock has been opened.</summary>
    public bool Unlocked { get; set; }

    /// <summary>The noun the messages use.</summary>
    public string Name { get; set; } = "Lock";

    /// <summary>Whether the lock can be picked at all.</summary>
    public bool Pickable { get; set; } = true;
}

/// <summary>The pick curves: success = clamp(0.65 + (skill − difficulty) × 0.015); breakage = clamp(0.04 + max(0, difficulty − skill) × 0.009).</summary>
public static class LockPolicy
{
    /// <summary>
    /// Each point of skill over difficulty adds 1.5%; equal skill and difficulty gives 65%, and the
    /// clamp keeps every attempt between 2% and 98%.
    /// </summary>
    public static double Success(int skill, int difficulty) =>
        Math.Clamp(0.65 + ((skill - difficulty) * 0.015), 0.02, 0.98);

    /// <summary>
    /// Only a shortfall in skill raises the risk, by 0.9% per point; at or above the difficulty it
    /// stays at the 4% floor, and it never exceeds 85%.
    /// </summary>
    public static double Breakage(int skill, int difficulty) =>
        Math.Clamp(0.04 + (Math.Max(0, difficulty - skill) * 0.009), 0.04, 0.85);
}

/// <summary>Loot messages that carry the item id, <c>"[Loot] {name} {action} [item:{id}]."</c>, so the client can show the real item name in its place.</summary>
public static class LootJournal
{
    /// <summary>
    /// The count suffix appears only above one, so a count of 1, 0 or less prints no multiplier.
    /// </summary>
    public static string Format(string name, string item, int count, string action = "loots") =>
        $"[Loot] {name} {action} [item:{item}]{(count > 1 ? $" ×{count}" : "")}.";

    /// <summary>
    /// Returns an id only for a journal loot line whose id the catalog still knows; anything else
    /// yields null, so the caller shows the raw text.
    /// </summary>
    public static string? ItemId(string message)
    {
        const string open = "[item:";
        if (!message.StartsWith("[Loot] ", StringComparison.Ordinal)) return null;
        var start = message.IndexOf(open, StringComparison.Ordinal);
        if (start < 0) return null;
        // Searches for the bracket after the marker, so the closing bracket of "[Loot]" is never
        // taken as the end.
        var end = message.IndexOf(']', start);
        if (end < 0) return null;
        var id = message[(start + open.Length)..end];
        return Catalog.Items.ContainsKey(id) ? id : null;
    }

    public static string Display(string message)
    {
        var id = ItemId(message);
        // Relies on ItemId having confirmed the catalog entry, so the indexer here cannot miss.
        return id is null ? message : message.Replace($"[item:{id}]", $"[{Catalog.Items[id].Name}]", StringComparison.Ordinal);
    }
}

/// <summary>One place for the personal-loot timing rules — kills expire after ten
/// minutes, deaths after a day, dropped belongings after an hour.</summary>
public static class LootLifetime
{
    public static TimeSpan Duration(LootOrigin origin) => origin switch
    {
        LootOrigin.Monster => TimeSpan.FromMinutes(10),
        LootOrigin.Dropped => TimeSpan.FromHours(1),
        LootOrigin.PlayerDeath => TimeSpan.FromDays(1),
        _ => TimeSpan.Zero,
    };

    /// <summary>Creates a current deadline for a newly discarded or killed bundle.</summary>
    public static GroundLoot Timed(int id, Tile at, string label, LootOrigin origin,
        string corpse = "", long coins = 0) => new()
        {
            Id = id,
            Position = at,
            Label = label,
            Origin = origin,
            CorpseKind = corpse,
            Coins = coins,
            ExpiresUtc = DateTimeOffset.UtcNow + Duration(origin),
        };

    /// <summary>The migration and removal pass. Bundles without an origin or deadline get their
    /// origin from their label; expired bundles are removed together with the bags inside them.</summary>
    public static void Sweep(IEnumerable<Region> regions, DateTimeOffset now,
        Dictionary<string, Dictionary<string, int>> containers)
    {
        foreach (var region in regions)
        {
            foreach (var bundle in region.Loot.ToArray())
            {
                // Only bundles with neither an origin nor a deadline are reclassified; a label
                // that matches none of the patterns stays Legacy.
                if (bundle.Origin == LootOrigin.Authored && bundle.ExpiresUtc == default)
                    bundle.Origin = bundle.Label.EndsWith("'s fallen pack", StringComparison.Ordinal)
                        ? LootOrigin.PlayerDeath
                    : bundle.Label == "Dropped belongings"
                        ? LootOrigin.Dropped
                    : !string.IsNullOrEmpty(bundle.CorpseKind) || bundle.Label.EndsWith(" remains", StringComparison.Ordinal)
                        ? LootOrigin.Monster
                    : LootOrigin.Authored;
                // Legacy bundles never get a deadline and are never swept.
                if (bundle.Origin == LootOrigin.Authored) continue;
                // A bundle first seen without a deadline gets its full lifetime from this sweep,
                // not from when it was made.
                if (bundle.ExpiresUtc == default)
                    bundle.ExpiresUtc = now + Duration(bundle.Origin);
                if (bundle.ExpiresUtc > now) continue;
                // A fresh set per bundle stops a bag that contains itself, or a cycle of bags,
                // from recursing forever.
                var visited = new HashSet<string>();
                void RemoveBag(string id)
                {
                    // Ids not registered as containers are skipped, so plain items in a bundle
                    // remove nothing from the container map.
                    if (!visited.Add(id) || !containers.Remove(id, out var inner)) return;
                    foreach (var child in inner.Keys) RemoveBag(child);
                    // Only catalog entries that have a definition id are removed along with their
                    // bag.
                    if (Catalog.Items.GetValueOrDefault(id)?.DefinitionId is not null)
                        Catalog.Items.Remove(id);
                }
                // Runs before the bundle is removed; iterating a snapshot of region.Loot lets the
                // removal happen inside the loop.
                foreach (var bagId in bundle.Items.Keys) RemoveBag(bagId);
                region.Loot.Remove(bundle);
            }
        }
    }
}
