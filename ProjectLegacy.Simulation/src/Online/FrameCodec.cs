/*
 * Turns a stream of WorldFrame values into numbered full or delta updates, and rebuilds frames
 * from those updates on the receiving side. FrameEncoder keeps the last serialized frame and
 * per-item snapshots. It emits either the whole JSON tree or path-based changes against the
 * revision the receiver reports. FrameDecoder keeps the matching JSON tree and item dictionary and
 * applies updates in strictly increasing revision order. Items travel under the Items key, but the
 * encoder compares them by reference and array contents rather than by JSON diffing.
 */
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProjectLegacy.Simulation.Online;

/// <summary>
/// Remembers an item instance together with copies of its Classes and LootRegions arrays, so an
/// in-place edit to either array is noticed even though the reference is unchanged.
/// </summary>
internal sealed class FrameItemSnapshot
{
    private readonly Item source;
    private readonly Profession[]? classes;
    private readonly int[]? regions;

    public FrameItemSnapshot(Item source)
    {
        this.source = source;
        classes = source.Classes?.ToArray();
        regions = source.LootRegions?.ToArray();
    }

    /// <summary>
    /// True only for the very same instance whose two arrays still hold the same elements; a new
    /// Item with equal values counts as changed and is resent.
    /// </summary>
    public bool Matches(Item candidate) => ReferenceEquals(source, candidate) &&
        Same(classes, candidate.Classes) && Same(regions, candidate.LootRegions);

    private static bool Same<T>(T[]? left, T[]? right) =>
        left is null ? right is null : right is not null && left.AsSpan().SequenceEqual(right);

    /// <summary>
    /// Shallow record copy with fresh arrays, so callers editing a returned frame's arrays do not
    /// alter the decoder's cached items.
    /// </summary>
    public static Item Copy(Item item) => item with
    {
        Classes = item.Classes?.ToArray(),
        LootRegions = item.LootRegions?.ToArray()
    };
}

public sealed class FrameEncoder
{
    private Dictionary<string, FrameItemSnapshot> items = new();
    private JsonObject? previous;
    private long revision;

    /// <summary>
    /// A delta requires baseline to equal the revision this encoder last returned. Otherwise, on
    /// the first call, a stale baseline or a change of Region.Depth, the whole frame is sent with
    /// baseline 0. Every call advances the revision and replaces stored state.
    /// </summary>
    public FrameUpdate Encode(WorldFrame frame, long baseline)
    {
        // Serializes without items so the JSON diff never walks the item catalogue; items are
        // compared separately below.
        var node = JsonSerializer.SerializeToNode(frame with { Items = new() }, StateCodec.Options)!.AsObject();
        node.Remove("Items");
        var cached = revision;
        bool full = previous is null || baseline != cached ||
            !JsonNode.DeepEquals(previous["Region"]?["Depth"], node["Region"]?["Depth"]);
        var changes = new List<FrameChange>();
        if (!full) Difference(previous!, node, [], changes);
        var nextItems = new Dictionary<string, FrameItemSnapshot>(items);
        foreach (var key in items.Keys.Except(frame.Items.Keys).ToArray())
        {
            nextItems.Remove(key);
            // Item changes use the path Items/key, and a null value with the remove flag deletes
            // that key on the decoder.
            if (!full) changes.Add(new(["Items", key], null, true, -1, 0));
        }
        foreach (var pair in frame.Items)
            if (full || !items.TryGetValue(pair.Key, out var old) || !old.Matches(pair.Value))
            {
                nextItems[pair.Key] = new(pair.Value);
                if (!full) changes.Add(new(["Items", pair.Key],
                    JsonSerializer.SerializeToNode(pair.Value, StateCodec.Options), false, -1, 0));
            }
        // Despite its name, this holds the complete frame including items, and it stays null for
        // deltas.
        JsonObject? itemless = null;
        if (full)
        {
            itemless = node.DeepClone().AsObject();
            itemless["Items"] = JsonSerializer.SerializeToNode(frame.Items, StateCodec.Options);
        }
        previous = node;
        items = nextItems;
        revision++;
        // Example: after revisions 1 and 2, baseline 2 yields revision 3 with baseline 2, while
        // baseline 1 yields a full revision 3 with baseline 0.
        return new(revision, full ? 0 : cached, itemless, changes.ToArray());
    }

    /// <summary>
    /// Appends path edits turning before into after. Objects recurse per key, arrays are trimmed to
    /// their differing middle, and anything else is replaced whole with Start -1.
    /// </summary>
    private static void Difference(JsonNode before, JsonNode after, string[] path, List<FrameChange> changes)
    {
        if (JsonNode.DeepEquals(before, after)) return;
        if (before is JsonObject oldObject && after is JsonObject newObject)
        {
            foreach (var key in oldObject.Select(p => p.Key).Except(newObject.Select(p => p.Key)))
                changes.Add(new([.. path, key], null, true, -1, 0));
            foreach (var pair in newObject)
            {
                if (!oldObject.ContainsKey(pair.Key)) changes.Add(new([.. path, pair.Key], pair.Value?.DeepClone(), false, -1, 0));
                else Difference(oldObject[pair.Key]!, pair.Value!, [.. path, pair.Key], changes);
            }
            return;
        }
        if (before is JsonArray oldArray && after is JsonArray newArray)
        {
            // Example: [1,2,3,4] to [1,5,4] gives prefix 1 and suffix 1, so one splice at index 1
            // deletes 2 old elements and inserts [5].
            int prefix = 0, suffix = 0;
            while (prefix < Math.Min(oldArray.Count, newArray.Count) && JsonNode.DeepEquals(oldArray[prefix], newArray[prefix])) prefix++;
            // The suffix is capped so that it never overlaps the prefix.
            while (suffix < Math.Min(oldArray.Count, newArray.Count) - prefix &&
                JsonNode.DeepEquals(oldArray[oldArray.Count - 1 - suffix], newArray[newArray.Count - 1 - suffix])) suffix++;
            // Equal-length arrays whose differing middle holds only objects or arrays are diffed
            // element by element; otherwise that middle is sent as one splice.
            if (oldArray.Count == newArray.Count && oldArray.Skip(prefix).Take(oldArray.Count - prefix - suffix).All(n => n is JsonObject or JsonArray))
            {
                for (int i = prefix; i < oldArray.Count - suffix; i++)
                    Difference(oldArray[i]!, newArray[i]!, [.. path, i.ToString()], changes);
            }
            else changes.Add(new(path, new JsonArray(newArray.Skip(prefix).Take(newArray.Count - prefix - suffix)
                .Select(n => n?.DeepClone()).ToArray()), false, prefix, oldArray.Count - prefix - suffix));
            return;
        }
        changes.Add(new(path, after?.DeepClone(), false, -1, 0));
    }
}

public sealed class FrameDecoder
{
    private Dictionary<string, Item> items = new();
    private JsonObject? state;
    public long Revision { get; private set; }
    /// <summary>
    /// With state cleared, the next accepted update must be a full one.
    /// </summary>
    public void Reset() { state = null; items.Clear(); Revision = 0; }

    public WorldFrame Decode(FrameUpdate update)
    {
        // Revisions must strictly increase, and a delta also needs existing state and a baseline
        // equal to the current Revision; full updates ignore the baseline.
        if (update.Revision <= Revision || (update.Full is null && (state is null || update.Baseline != Revision)))
            throw new JsonException("World update baseline mismatch.");
        // Works on a clone, so a failed update leaves state, items and Revision untouched.
        var root = update.Full?.DeepClone().AsObject() ?? state!.DeepClone().AsObject();
        foreach (var change in update.Changes)
        {
            if (change.Path.Length == 0 || change.Path.Length > 64) throw new JsonException("Invalid update path.");
            JsonNode owner = root;
            foreach (var key in change.Path.SkipLast(1)) owner = Child(owner, key) ?? throw new JsonException("Missing update path.");
            var last = change.Path[^1];
            if (change.Start >= 0)
            {
                if (Child(owner, last) is not JsonArray array) throw new JsonException("Invalid update array.");
                if (change.Value is not JsonArray inserted) throw new JsonException("Invalid update values.");
                // Start may equal Count to append, and Delete cannot run past the end.
                if (change.Start > array.Count || change.Delete < 0 || change.Delete > array.Count - change.Start)
                    throw new JsonException("Invalid update range.");
                // Deletes first, then inserts at the same start, mirroring the encoder's splice.
                for (int n = 0; n < change.Delete; n++) array.RemoveAt(change.Start);
                for (int n = 0; n < inserted.Count; n++) array.Insert(change.Start + n, inserted[n]?.DeepClone());
            }
            else if (owner is JsonObject parent)
            {
                if (change.Remove) parent.Remove(last);
                else parent[last] = change.Value?.DeepClone();
            }
            else if (owner is JsonArray parentArray && int.TryParse(last, out int slot) && slot >= 0 &&
                slot < parentArray.Count && !change.Remove)
                parentArray[slot] = change.Value?.DeepClone();
            else throw new JsonException("Invalid update target.");
        }
        if (root["Items"] is not JsonObject index) throw new JsonException("Missing item catalogue.");
        var nextItems = new Dictionary<string, Item>(items);
        // A full update or a change replacing the whole Items object rebuilds the dictionary from
        // the tree; otherwise only keys touched by Items/key changes are re-deserialized or
        // dropped.
        bool replace = update.Full is not null || update.Changes.Any(c => c.Path.Length == 1 && c.Path[0] == "Items");
        if (replace) nextItems.Clear();
        foreach (var key in replace ? index.Select(p => p.Key) :
            update.Changes.Where(c => c.Path.Length > 1 && c.Path[0] == "Items").Select(c => c.Path[1]).Distinct())
            if (!index.TryGetPropertyValue(key, out var value)) nextItems.Remove(key);
            else nextItems[key] = value?.Deserialize<Item>(StateCodec.Options) ?? throw new JsonException("Invalid item definition.");
        // Items are blanked while the frame deserializes, then restored in finally, so the stored
        // tree keeps the catalogue for later deltas.
        root["Items"] = new JsonObject();
        WorldFrame frame;
        try { frame = JsonSerializer.Deserialize<WorldFrame>(root, StateCodec.Options) ?? throw new JsonException("Empty world update."); }
        finally { root["Items"] = index; }
        frame = frame with { Items = nextItems.ToDictionary(p => p.Key, p => FrameItemSnapshot.Copy(p.Value)) };
        // The version check runs before any decoder state is committed.
        if (frame.Version != 3) throw new JsonException("Incompatible world update.");
        state = root; items = nextItems; Revision = update.Revision;
        return frame;
    }

    /// <summary>
    /// Missing object keys yield null, while non-container nodes and out-of-range array indices
    /// throw.
    /// </summary>
    private static JsonNode? Child(JsonNode node, string key) => node is JsonObject o ? o[key] : node is JsonArray a &&
        int.TryParse(key, out int i) && i >= 0 && i < a.Count ? a[i] : throw new JsonException("Invalid update path.");
}
