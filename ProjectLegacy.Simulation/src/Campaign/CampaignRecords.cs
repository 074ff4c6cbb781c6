/*
 * Holds the campaign's plain data shapes, such as placed residents, rectangular rooms, dropped
 * loot piles, quest steps and story sites, beside static rule tables. SkillProgression turns a
 * credit total into a rank, a fraction of the next rank and a 0 to 210 rating, and converts old
 * ratings back into credits. TrainingEconomy prices abilities and coaching on curves that steepen
 * past a knee.
 */
namespace ProjectLegacy.Simulation.Campaign;

public sealed record Resident(string Name, Service Service, Tile Position, string Art, bool Advanced = false)
{
    public Profession? Class { get; init; }
    public string Role { get; init; } = "";
}

public sealed record DungeonRoom(string Name, int X, int Y, int Width, int Height, int FloorStyle)
{
    /// <summary>
    /// Bounds are half-open: a room at X=2 with Width=3 covers columns 2, 3 and 4 but not 5, and Y
    /// with Height works the same way.
    /// </summary>
    public bool Contains(Tile t) => t.X >= X && t.X < X + Width && t.Y >= Y && t.Y < Y + Height;
}

public sealed class GroundLoot
{
    public int Id { get; init; }
    public Tile Position { get; set; }
    public long Coins { get; internal set; }
    public Dictionary<string, int> Items { get; } = new();
    public Dictionary<string, string> ItemClaims { get; set; } = new();
    public string Label { get; init; } = "Loot";
    public string CorpseKind { get; init; } = "";
    public string RecoveryOwner { get; internal set; } = "";
    /// <summary>
    /// The list is created on first read, so loot that is never traced carries none.
    /// </summary>
    public List<RecoveryTrace> RecoveryTraces => recoveryTraces ??= new();
    List<RecoveryTrace>? recoveryTraces;
    public bool RecoveryTracked { get; internal set; }
    public bool RecoveryFeeCaptured { get; internal set; }
    public decimal? RecoveryWealth { get; internal set; }
    public long RecoveryBaseFee { get; internal set; }
    public long RecoveryTrackingTotal { get; internal set; }
    public int RecoveryLevel { get; internal set; }
    public long PartyCoinsShared { get; internal set; }
    public DateTimeOffset ClaimsUntil { get; internal set; }
    public LootOrigin Origin { get; internal set; }
    public DateTimeOffset ExpiresUtc { get; internal set; }
    /// <summary>
    /// Item claims and recovery fields are ignored here; only coins and item entries decide
    /// emptiness.
    /// </summary>
    public bool Empty => Coins == 0 && Items.Count == 0;
}

public sealed record QuestStep(string Kind, string Key, int Region, string Description, int Count = 1);


public sealed record StorySite(string Id, string Name, int Region, Tile Position, string Text, int Art = 707);

public static class SkillProgression
{
    public const int Maximum = 19;
    /// <summary>
    /// Each rank costs 45% more than the last, rounded up: 50, 73, 106 and so on.
    /// </summary>
    static readonly int[] costs = Enumerable.Range(0, Maximum).Select(r => (int)Math.Ceiling(50 * Math.Pow(1.45, r))).ToArray();
    /// <summary>
    /// Running sums of earlier costs: rank 1 starts at 50 credits, rank 2 at 123, rank 3 at 229.
    /// </summary>
    static readonly int[] thresholds = Enumerable.Range(0, Maximum + 1).Select(r => costs.Take(r).Sum()).ToArray();
    public static int Cost(int rank) => costs[Math.Clamp(rank, 0, Maximum - 1)];
    public static int Threshold(int rank) => thresholds[Math.Clamp(rank, 0, Maximum)];
    /// <summary>
    /// Climbs while the next threshold is met, so 100 credits gives rank 1 and negative credits
    /// give rank 0.
    /// </summary>
    public static int Rank(int credits) { int r = 0; while (r < Maximum && credits >= Threshold(r + 1)) r++; return r; }
    /// <summary>
    /// For 100 credits this is (100 - 50) / 73, about 0.685; the top rank reports 1.
    /// </summary>
    public static double Fraction(int credits) { int r = Rank(credits); return r == Maximum ? 1 : Math.Clamp((credits - Threshold(r)) / (double)Cost(r), 0, 1); }
    /// <summary>
    /// Spreads rank plus fraction over 0 to 210 in steps of 210/19, so 100 credits gives
    /// floor(1.685 × 11.05) = 18; the small epsilon keeps exact multiples from flooring one short.
    /// </summary>
    public static int Rating(int credits) => Math.Min(210, (int)Math.Floor((Rank(credits) + (Rank(credits) == Maximum ? 0 : Fraction(credits))) * 210d / Maximum + 1e-8));
    /// <summary>
    /// Rating 18 scales to 1.628, giving 50 + ceil(0.628 × 73) = 96 credits, which rates back to
    /// 18.
    /// </summary>
    public static int FromLegacy(double rating) { double scaled = Math.Clamp(rating, 0, 210) * Maximum / 210; int rank = (int)scaled; return rank == Maximum ? Threshold(Maximum) : Threshold(rank) + (int)Math.Ceiling((scaled - rank) * Cost(rank)); }
    /// <summary>
    /// Each title table has 20 entries, one per rank from 0 to Maximum.
    /// </summary>
    public static readonly string[] General = ["Untrained", "Tentative", "Initiate", "Apprentice", "Practiced", "Steady", "Capable", "Seasoned", "Proficient", "Adept", "Accomplished", "Expert", "Veteran", "Distinguished", "Master", "High Master", "Grandmaster", "Exalted", "Legendary", "Paragon"];
    public static readonly string[] Martial = ["Untrained", "White Belt", "Yellow Belt", "Green Belt", "Blue Belt", "Red Belt", "Black Belt", "First Dan", "Second Dan", "Third Dan", "Fourth Dan", "Fifth Dan", "Sixth Dan", "Seventh Dan", "Eighth Dan", "Ninth Dan", "Silver Sash", "Crimson Sash", "Golden Sash", "Veil Master"];
    public static readonly string[] Magic = ["Untrained", "Spark Seeker", "Initiate", "Apprentice", "Spellweaver", "Channeler", "Invoker", "Adept", "Arcanist", "Spellbinder", "High Arcanist", "Weave Scholar", "Weave Keeper", "Master Invoker", "Archmage", "Veil Sage", "Veil Shaper", "Spell Sovereign", "Living Conduit", "Paragon of the Veil"];
    public static readonly string[] Meditation = ["Untrained", "Restless", "Attentive", "Quiet Listener", "Steady Breath", "Centered", "Composed", "Still Mind", "Focused", "Deep Listener", "Inner Harmony", "Clear Mind", "Tranquil", "Serene", "Stillwater Adept", "Stillwater Master", "Veil Listener", "Unbroken Calm", "Perfect Stillness", "One with the Veil"];
    public static readonly string[] Locks = ["Untrained", "Fumbling Fingers", "Tumbler Listener", "Apprentice Picker", "Sure Fingers", "Latch Opener", "Lock Reader", "Deft Picker", "Silent Hand", "Lock Adept", "Warded Hand", "Lock Expert", "Vault Seeker", "Vault Opener", "Master Locksmith", "Silent Master", "Vault Whisperer", "Unerring Hand", "Keyless Legend", "Paragon of Locks"];
}

public static class StillwaterCommission
{
    public static bool IsQuest(string id) => id is "stillwater-metals" or "stillwater-forging" or "stillwater-resonance" or "stillwater-enchantment";
    public const string Giver = "Miren / Aether Scholar";
    public const string Smith = "Dain / Silversmith";
    public const string Enchanter = "Selene / Enchanter";
    public const long EnchantmentSilver = 500;
}

public static class TrainingEconomy
{
    /// <summary>
    /// Level 3 costs 60; level 10 costs 200 + 5 × 5 × 35 = 1075.
    /// </summary>
    public static long AbilityPrice(int requiredLevel) { long level = Math.Clamp(requiredLevel, 1, Adventurer.MaxLevel), steep = Math.Max(0, level - 5); return level * 20 + steep * steep * 35; }
    /// <summary>
    /// Integer division truncates each term: rating 50 costs 50 + 400 + 250 + 289 × 5 / 4 (361) =
    /// 1061.
    /// </summary>
    public static long CoachingPrice(int skillRating) { long rating = Math.Clamp(skillRating, 0, 210), steep = Math.Max(0, rating - 33); return 50 + rating * 8 + rating * rating / 10 + steep * steep * 5 / 4; }
}
