/*
 * Prices creature loot and migrates older saved creatures to the current coin and gem rules, then
 * lists named bosses and decides their tier, respawn time and drops. EconomyPolicy works on a
 * single Creature: Coins and GemChance read its level and boss flags, Gem turns a level and a roll
 * into a gem id, and Refresh rewrites a stored mob's loot once, stamped by Revision. BossChronicle
 * resolves a Creature to a BossEntry by encounter id, then by region and name, then by a Forgotten
 * Warden fallback. Tier, Respawn and Reward all go through that lookup, and Reward fills a
 * GroundLoot pile from signature items and a pool of common items chosen by level and region.
 */
namespace ProjectLegacy.Simulation.Campaign;

/// <summary>
/// Loot economy: coins scale with Humanoid/Level and boss kind, gems roll on kind-scaled
/// chances, and mobs saved under an older Revision are migrated once as they refresh.
/// </summary>
public static class EconomyPolicy
{
    /// <summary>
    /// Refresh compares each mob's EconomyRevision with this value, so raising it makes every mob
    /// stored under a lower number migrate again on its next refresh.
    /// </summary>
    public const int Revision = 1;

    /// <summary>
    /// Base coins are 2 + Level for humanoids and 1 + Level / 3 (integer division) otherwise, times
    /// 10 for a boss, 4 for a named or mid-tier named mob, else 1; a level 7 non-humanoid named
    /// boss gets (1 + 2) * 4 = 12.
    /// </summary>
    public static long Coins(Creature mob) =>
        (long)(mob.Humanoid ? 2 + mob.Level : 1 + mob.Level / 3) * (mob.Boss ? 10L : mob.MidTierNamed || mob.NamedBoss ? 4L : 1L);

    /// <summary>
    /// The boss flag is checked first, so a mob that is both a boss and named uses 0.15.
    /// </summary>
    public static double GemChance(Creature mob) => mob.Boss ? 0.15 : mob.NamedBoss || mob.MidTierNamed ? 0.08 : 0.025;

    /// <summary>
    /// Maps a level and a roll to a gem id; higher levels unlock rarer gems.
    /// </summary>
    public static string Gem(int level, double roll) => level >= 20 && roll < .002 ? "blue-diamond"
        : level >= 18 && roll < .005 ? "veilstone" : level >= 15 && roll < .015 ? "verdant-emerald"
        : level >= 12 && roll < .025 ? "diamond" : level >= 9 && roll < .055 ? "star-sapphire"
        : level >= 6 && roll < .1 ? "sapphire" : level >= 4 && roll < .22 ? "royal-amethyst"
        : level >= 3 && roll < .35 ? "garnet" : level >= 2 && roll < .6 ? "smoky-quartz" : "agate";

    /// <summary>
    /// Mobs already at Revision are left alone; otherwise gem entries are removed and coins
    /// rebased, and the stamp set at the end turns a second call into a no-op.
    /// </summary>
    public static void Refresh(Creature mob)
    {
        if (mob.EconomyRevision >= Revision) { return; }
        // Drop rolled gems from the spawn loot and take back any of them already carried.
        foreach (var old in mob.SpawnLoot.Where(p => Catalog.Items[p.Key].Gem).ToArray())
        {
            // The entries were copied with ToArray above, so removing them from SpawnLoot here
            // does not disturb the enumeration.
            mob.SpawnLoot.Remove(old.Key);
            // Only as many as the spawn loot listed are taken back, capped by what is carried; a
            // mob listing 3 gems but carrying 1 loses 1, and one carrying none loses nothing.
            int owned = Math.Min(old.Value, mob.Carried.GetValueOrDefault(old.Key));
            if (owned > 0) { Adventurer.Remove(mob.Carried, old.Key, owned); }
        }
        // Dead mobs keep their stored coins unchanged; only the gem removal applies to them.
        if (mob.Alive)
        {
            // Coins above this baseline are kept on top of the new base: a level 4 non-boss has a
            // baseline of 12 + 4 * 15 = 72, so 100 stored coins keep 28 and an unnamed
            // non-humanoid ends with (1 + 4 / 3) + 28 = 30, while Math.Max stops a smaller store
            // from going below the base.
            long modern = mob.Boss ? 12_000L : 12L + mob.Level * 15;
            mob.Coins = Coins(mob) + Math.Max(0L, mob.Coins - modern);
        }
        mob.EconomyRevision = Revision;
    }
}

/// <summary>
/// A named boss: its id, display name, region, level, kind and encounter tier. A Mini
/// drops exactly one item; the two upper tiers drop guaranteed signature items plus commons.
/// </summary>
public sealed record BossEntry(
    string Id,
    string Name,
    int Region,
    int Level,
    string Kind,
    EncounterTier Tier = EncounterTier.Mini,
    bool Added = false,
    int X = 0,
    int Y = 0);

public static class BossChronicle
{
    /// <summary>
    /// Ids must be unique, and so must each (Region, Name) pair, since both lookups below are built
    /// with ToDictionary, which throws on a duplicate key while the type initializes.
    /// </summary>
    public static readonly BossEntry[] Entries =
    [
        new("nhal", "Captain Nhal, the Unreturned", 1, 4, "drownedcaptain"),
        new("morrow", "Morrow, the Sluice Watcher", 1, 4, "rat"),
        new("kharzug", "Gaoler Kharzug", 2, 6, "ironwarden"),
        new("grask", "Grask, the Chainbearer", 2, 5, "cultist"),
        new("veyl", "Veyl, the Dust Reader", 3, 7, "cultist"),
        new("sereva", "Sereva, the Brine Widow", 5, 7, "brinewidow"),
        new("nacre", "Nacre, the Cave Stalker", 5, 7, "cultist"),
        new("old-bracken", "Old Bracken, Root-Tusk Patriarch", 6, 10, "rootboar"),
        new("thornback", "Thornback, the Burrow Elder", 6, 10, "orc"),
        new("orris", "Orris, the Failed Observer", 7, 14, "cultist"),
        new("gutterjaw", "Gutterjaw, the Deep Lurker", 13, 7, "icewraith"),
        new("briarheart", "Briarheart, the Root Keeper", 14, 14, "icewraith"),
        new("blackvein-foreman", "Durgan Blackpick", 23, 8, "orc"),
        new("yttril-warden", "Zerrek Bluevein", 24, 10, "orc"),
        new("hailfang", "Hailfang, the Winter Hunter", 9, 10, "icewraith"),
        new("sable", "Sable, the Glass Mourner", 10, 15, "icewraith"),
        new("sister-mourn", "Sister Mourn, the Fevered", 16, 14, "rotguard"),
        new("thistlemaw", "Thistlemaw, the Rootbound", 17, 18, "fenstalker"),
        new("vesper", "Vesper, the King's Shadow", 19, 21, "hollowknight"),
        new("ossuary-warden", "Ossuary Warden", 32, 7, "skeleton"),
        new("kharzun", "Kharzun, the Molten Colossus", 29, 18, "kharzun"),
        new("brakka", "Brakka Reedknife", 31, 6, "hobgoblin", EncounterTier.Major),
        new("caldris", "Ser Caldris, the Tidebound", 0, 10, "drownedcaptain", EncounterTier.Major),
        new("cinderheart", "Varkesh, the Cinderheart", 4, 12, "dragon", EncounterTier.Major),
        new("saltglass-warden", "Saltglass Warden", 5, 8, "golem", EncounterTier.Major),
        new("rootbound", "Rootbound Chieftain", 6, 11, "hobgoblin", EncounterTier.Major),
        new("curator", "Ashen Curator", 7, 15, "golem", EncounterTier.Major),
        new("mirejaw", "Mirejaw, the Sluice Eater", 13, 8, "golem", EncounterTier.Major),
        new("mother-thorns", "Mother of Thorns", 14, 15, "hobgoblin", EncounterTier.Major),
        new("hroth", "Hroth, the Bell Keeper", 9, 11, "rimegiant", EncounterTier.Major),
        new("aevren", "Aevren, the Unthawed", 10, 16, "frostking", EncounterTier.Major),
        new("skeld", "Skeld, the Rimewing", 11, 18, "rimedrake", EncounterTier.Major),
        new("vaelrith", "Vaelrith, the White Silence", 12, 21, "icedragon", EncounterTier.Endgame),
        new("veyra", "Mother Veyra, the Drowned Cantor", 16, 16, "bellwraith", EncounterTier.Major),
        new("oruun", "Oruun, Root of Ruin", 17, 19, "ancienttreant", EncounterTier.Major),
        new("avaroth", "Avaroth, King of the Last Eclipse", 19, 21, "eclipseking", EncounterTier.Endgame),
        new("vharaxis", "Vharaxis, the Everburning Wyrm", 30, 20, "vharaxis", EncounterTier.Endgame),
        new("sereth", "Sereth, the Last Pallbearer", 3, 7, "skeleton", EncounterTier.Mini, Added: true, X: 10, Y: 30),
        new("ashmaw", "Ashmaw, the Furnace Keeper", 4, 10, "golem", EncounterTier.Mini, Added: true, X: 16, Y: 30),
        new("marek", "Marek Redbanner", 20, 7, "archer", EncounterTier.Mini, Added: true, X: 53, Y: 22),
        new("vorga", "Vorga Stormbrand", 20, 12, "orc", EncounterTier.Mini, Added: true, X: 171, Y: 54),
        new("iskra", "Iskra Iceclaw", 8, 12, "frostwolf", EncounterTier.Mini, Added: true, X: 100, Y: 74),
        new("thane", "Thane Coldiron", 11, 16, "icesentinel", EncounterTier.Mini, Added: true, X: 22, Y: 22),
        new("lethra", "Lethra, the Lanternless", 18, 16, "gloomweaver", EncounterTier.Mini, Added: true, X: 38, Y: 40),
        new("bellless", "The Bellless Cantor", 33, 18, "gloomweaver", EncounterTier.Mini, Added: true, X: 44, Y: 35),
        new("odran", "Sir Odran, the Unsworn", 34, 20, "hollowknight", EncounterTier.Mini, Added: true, X: 57, Y: 12),
        new("veska", "Veska, the Cindercoil", 28, 16, "ignareth-magma-salamander", EncounterTier.Mini, Added: true, X: 28, Y: 38),
        new("siltjaw", "Old Siltjaw", 15, 11, "bogtoad", EncounterTier.Mini, Added: true, X: 45, Y: 32),
        new("rusk", "Rusk, the Icebound Foreman", 36, 11, "icesentinel"),
        new("ilyra", "Ilyra, the Lost Surveyor", 38, 14, "icewraith"),
        new("aevriss", "Aevriss, the Buried Winter", 39, 15, "icedragon", EncounterTier.Major)
    ];

    static readonly Dictionary<string, BossEntry> ById = Entries.ToDictionary(e => e.Id);

    // Region + name disambiguates mob names shared across regions.
    static readonly Dictionary<(int Region, string Name), BossEntry> ByName =
        Entries.ToDictionary(e => (e.Region, e.Name));

    /// <summary>
    /// An encounter id counts only when its entry is in the mob's spawn region; a mismatch falls
    /// through to the name lookup, and null means the mob is not a listed boss.
    /// </summary>
    public static BossEntry Find(Creature m)
    {
        if (m.EncounterId is { } id && ById.TryGetValue(id, out var byIdEntry) && byIdEntry.Region == m.SpawnRegion)
        {
            return byIdEntry;
        }

        if (ByName.TryGetValue((m.SpawnRegion, m.Name), out var byNameEntry))
        {
            return byNameEntry;
        }

        // A "Forgotten Warden" in Region 23 or 24 resolves to that region's own entry.
        if (m.Name == "Forgotten Warden" && m.SpawnRegion is 23 or 24)
        {
            // The entries for these two regions carry personal names, so the name lookup above
            // cannot match a mob called Forgotten Warden.
            return ById[m.SpawnRegion == 23 ? "blackvein-foreman" : "yttril-warden"];
        }

        return null;
    }

    /// <summary>
    /// Mobs not found report Ordinary, which Respawn maps to 0; the listed tiers get 2 hours for
    /// Mini, 24 for Major and 72 for Endgame.
    /// </summary>
    public static EncounterTier Tier(Creature m) => Find(m)?.Tier ?? EncounterTier.Ordinary;

    // Fixed respawn window per tier, in seconds; ordinary mobs get none.
    public static double Respawn(Creature m) => Tier(m) switch
    {
        EncounterTier.Mini => 7200,
        EncounterTier.Major => 86400,
        EncounterTier.Endgame => 259200,
        _ => 0,
    };

    /// <summary>
    /// Every boss but brakka gets two ids built from its own id, so nhal yields signature-nhal-ring
    /// and signature-nhal-gear.
    /// </summary>
    public static string[] Signature(BossEntry e) => e.Id == "brakka" ? ["marshwarden-buckler", "reedwoven-mantle"] : ["signature-" + e.Id + "-ring", "signature-" + e.Id + "-gear"];

    // Signature item ids of the Mini bosses.
    static readonly HashSet<string> MiniSignatureArt = Entries.Where(e => e.Tier == EncounterTier.Mini).SelectMany(Signature).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Uses DefinitionId when present, else Id, and returns that id only for a Mini signature, so
    /// Major and Endgame signatures give null; MiniSignatureArt reads Entries and must stay
    /// declared after it, because static initializers run in text order.
    /// </summary>
    public static string SignatureArt(Item item) => MiniSignatureArt.Contains(item.DefinitionId ?? item.Id) ? item.DefinitionId ?? item.Id : null;

    /// <summary>
    /// Level picks the outfit suffix: below 10 uses -1, 10 to 15 uses -2 and 16 or more uses -3,
    /// while minor rings qualify at any tier once MinimumLevel allows. Regional lanterns join only
    /// as guardian-only loot whose level range covers level and whose LootRegions lists region, so
    /// the default -1 adds them only where -1 is listed.
    /// </summary>
    public static string[] CommonPool(int level, int region = -1)
    {
        int tier = level >= 16 ? 3 : level >= 10 ? 2 : 1;
        IEnumerable<string> commonGear = Catalog.Items.Values
            .Where(i => i.DefinitionId is null && ((i.Id.StartsWith("outfit-") && i.Id.EndsWith("-" + tier) || i.Id.StartsWith("minor-ring-")) && i.MinimumLevel <= level))
            .Select(i => i.Id);
        IEnumerable<string> regional = Catalog.Items.Values
            .Where(i => i.DefinitionId is null
                && i.Slot == "Lantern"
                && i.GuardianLootOnly
                && i.LootMinimumLevel > 0
                && level >= i.LootMinimumLevel && level <= i.LootMaximumLevel
                && Array.Exists(i.LootRegions, r => r == region))
            .Select(i => i.Id);
        return commonGear.Concat(regional).ToArray();
    }

    /// <summary>
    /// With roll in [0, 1), 75% of rolls give a common item, 10% a drake potion and 15% a signature
    /// item.
    /// </summary>
    public static string RollMini(BossEntry e, double roll, Random random) =>
        roll < .75 ? Pick(CommonPool(e.Level, e.Region), random)
        : roll < .85 ? "drake-potion" : Pick(Signature(e), random);

    /// <summary>
    /// Needs a non-empty array, since random.Next(values.Length) gives an index from 0 to Length -
    /// 1.
    /// </summary>
    static string Pick(string[] values, Random random) => values[random.Next(values.Length)];

    public static void Reward(Creature mob, GroundLoot pile, Random random)
    {
        // Only listed bosses drop anything here.
        if (Find(mob) is not { } e) { return; }
        if (e.Tier == EncounterTier.Mini)
        {
            // A Mini drops exactly one item.
            Adventurer.Add(pile.Items, RollMini(e, random.NextDouble(), random), 1);
            return;
        }
        // The second roll runs only when the first misses, so 3 signatures come 10% of the time, 2
        // come 0.9 * 0.3 = 27% and 1 comes 63%.
        int guaranteed = random.NextDouble() < .10 ? 3 : random.NextDouble() < .30 ? 2 : 1;
        for (int i = 0; i < guaranteed; i++) { Adventurer.Add(pile.Items, Pick(Signature(e), random), 1); }
        // The bound 2 + random.Next(2) is redrawn at every check, so the first two passes always
        // run, a third runs half the time, and each check still uses up a draw from random.
        for (int i = 0; i < 2 + random.Next(2); i++) { Adventurer.Add(pile.Items, Pick(CommonPool(e.Level, e.Region), random), 1); }
        // The potion is a separate 8% roll on top of the signature and common items.
        if (random.NextDouble() < .08) { Adventurer.Add(pile.Items, "drake-potion", 1); }
    }
}
