/*
 * Saves and restores a CampaignWorld as a map of JSON elements keyed by field name. A resolver
 * modifier makes each object type in the Campaign namespace serialize its stored fields, public or
 * private, instead of its properties. Apply writes the decoded fields back onto an existing world,
 * then runs repair and migration steps. Clone round-trips any value through the same options, and
 * two converters pack terrain grids and tiles compactly.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Online;

public static class StateCodec
{
    public const int Version = 1;

    /// <summary>
    /// Fields left out of snapshots: statics, Random, delegates, SharedCampaign links and
    /// CampaignWorld's Region[] fields. Objects built by the reader keep these at defaults, while
    /// Apply leaves the world's own values in place.
    /// </summary>
    private static bool Stored(FieldInfo f) => !f.IsStatic && f.FieldType != typeof(Random) && !typeof(Delegate).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(SharedCampaign)
        && (f.DeclaringType != typeof(CampaignWorld) || f.FieldType != typeof(Region[]));

    /// <summary>
    /// Auto-property backing fields, named like &lt;Hero&gt;k__BackingField, are keyed by the
    /// property name, here Hero.
    /// </summary>
    private static string Name(FieldInfo f) => f.Name.StartsWith('<') ? f.Name[1..f.Name.IndexOf('>')] : f.Name;

    private static IEnumerable<FieldInfo> Fields(Type type) => type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(Stored);

    public static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(info =>
        {
            // Types outside the Campaign namespace, and non-object kinds such as collections, keep
            // the default contract.
            if (info.Kind != JsonTypeInfoKind.Object || info.Type.Namespace != typeof(CampaignWorld).Namespace) return;
            info.Properties.Clear();
            // Instances are made without running constructors or field initializers, so anything
            // absent from the JSON stays at its type default.
            info.CreateObject = () => RuntimeHelpers.GetUninitializedObject(info.Type);
            if (info.Type == typeof(Creature))
                info.OnDeserialized = value => ((Creature)value).RestoreIgnarethDefaults();
            foreach (var f in Fields(info.Type))
            {
                // Each stored field becomes a property read and written by reflection, which
                // reaches private fields too.
                var p = info.CreateJsonPropertyInfo(f.FieldType, Name(f));
                p.Get = f.GetValue;
                p.Set = f.SetValue;
                info.Properties.Add(p);
            }
        });
        return new JsonSerializerOptions { TypeInfoResolver = resolver, IncludeFields = true, MaxDepth = 64, Converters = { new TerrainConverter(), new TileConverter() } };
    }

    public static Dictionary<string, JsonElement> Capture(CampaignWorld world) => Fields(typeof(CampaignWorld)).ToDictionary(Name, f => JsonSerializer.SerializeToElement(f.GetValue(world), f.FieldType, Options));

    public static void Apply(CampaignWorld world, Dictionary<string, JsonElement> fields, bool refreshVision = true)
    {
        // Only fields present in the dictionary are overwritten; missing keys keep the world's
        // current values and unknown keys are ignored.
        foreach (var f in Fields(typeof(CampaignWorld))) if (fields.TryGetValue(Name(f), out var value)) f.SetValue(world, JsonSerializer.Deserialize(value, f.FieldType, Options));
        world.Hero.RestoreProgression(); world.Hero.Friends ??= [];
        world.RestoreConfinement();
        world.RestoreSingleRecallRing(); world.RefreshClassKit(); world.Hero.Gear.TryAdd("Lantern", null);
        // Fuel migration runs in order. A revision-0 save gets 1800, then the next step divides by
        // 3 and clamps to 0..600, ending at 600 with revision 2. A revision-1 save holding 900
        // becomes 300.
        if (world.Hero.FuelRevision < 1) { world.Hero.LanternFuel = 1800; world.Hero.FuelRevision = 1; }
        if (world.Hero.FuelRevision < 2) { world.Hero.LanternFuel = Math.Clamp(world.Hero.LanternFuel / 3, 0, 600); world.Hero.FuelRevision = 2; }
        world.RestoreLantern(true); world.FindOnlineLanding(); if (refreshVision) world.RefreshOnlineVision();
    }

    /// <summary>
    /// Deep copy through the codec contract, so for Campaign types the fields that Stored excludes
    /// are not carried into the copy.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;

    private sealed class TerrainConverter : JsonConverter<Ground[,]>
    {
        // Terrain maps are stored as compact base64 bytes instead of nested arrays.
        public override Ground[,] Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            using var doc = JsonDocument.ParseValue(ref r);
            var root = doc.RootElement;
            int width = root.GetProperty("w").GetInt32(), height = root.GetProperty("h").GetInt32();
            if (width is < 1 or > 512 || height is < 1 or > 512) throw new JsonException("Invalid terrain size.");
            // Cells are row-major with one byte per cell: in a 3-wide map, (2,1) is at index 1*3+2
            // = 5.
            var cells = root.GetProperty("cells").GetBytesFromBase64();
            if (cells.Length != width * height) throw new JsonException("Invalid terrain length.");
            var map = new Ground[width, height];
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++) map[x, y] = (Ground)cells[y * width + x];
            return map;
        }
        public override void Write(Utf8JsonWriter w, Ground[,] map, JsonSerializerOptions o)
        {
            int width = map.GetLength(0), height = map.GetLength(1);
            var cells = new byte[width * height];
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++) cells[y * width + x] = (byte)map[x, y];
            w.WriteStartObject(); w.WriteNumber("w", width); w.WriteNumber("h", height); w.WriteBase64String("cells", cells); w.WriteEndObject();
        }
    }
    private sealed class TileConverter : JsonConverter<Tile>
    {
        public override Tile Read(ref Utf8JsonReader r,Type t,JsonSerializerOptions o){using var d=JsonDocument.ParseValue(ref r);return new(d.RootElement.GetProperty("X").GetInt32(),d.RootElement.GetProperty("Y").GetInt32());}
        public override void Write(Utf8JsonWriter w,Tile t,JsonSerializerOptions o){w.WriteStartObject();w.WriteNumber("X",t.X);w.WriteNumber("Y",t.Y);w.WriteEndObject();}
        /// <summary>
        /// As a dictionary key a tile is the text "X,Y", e.g. "4,7"; "-3,5" also parses because the
        /// split is on the comma.
        /// </summary>
        public override Tile ReadAsPropertyName(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) { var p = r.GetString()!.Split(','); return new(int.Parse(p[0]), int.Parse(p[1])); }
        public override void WriteAsPropertyName(Utf8JsonWriter w, Tile t, JsonSerializerOptions o) { w.WritePropertyName($"{t.X},{t.Y}"); }
    }
}
