/*
 * Checks game commands: Validate tests a command's name against a fixed list, and tests its JSON
 * arguments against the parameters of the same-named public method on CampaignWorld (or on
 * Adventurer, for two names). RequiredCapabilities reports which staff capability strings the
 * command needs. Capability holds the per-name mapping, while Test and GmHeal are decided from
 * their first argument. Every string returned is a key of StaffPolicy.Minimum.
 */
using System.Reflection;
using System.Text.Json;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Online;

public static class GameCommands
{
    /// <summary>
    /// Allow-list for Validate; each entry must also be a public CampaignWorld method name, since
    /// Validate looks it up by this exact text.
    /// </summary>
    public static readonly string[] Names = "GmNpc SetItemSaleLock ToggleGuideMode GmResurrect GmGrantXp GmGrantCoins GmVisitPrison GmRelease GmKillCreature GmRespawnArea UseResurrectionOrb BuyTrainingProjectiles WarmOrb UseOrb RangedAttack StartRopeClimb BindSoul RecoverBelongings RecoverIgnarethCorpse CollectIgnarethRecovery ForgeIgnareth Move CancelMove CancelWarmed DestroyInventoryItem PracticeDummy PracticeLockbox BuyGuildLockpicks AttackPlayer Warm UseAbility Attack Drink Equip Unequip Travel Respawn CommandPet TransferBelt LightLantern RefillLantern MoveCoins BeginTrade BeginCoinTrade AddTradeCoins OfferTradeItem OfferTradeCoins AcceptTrade CancelTrade PartyAction Chat PartyChat PartyRoll UseOnPlayer GmGoto GmPrison GmKill GmKick UnbindRecall PickLock GmHeal GmSummon GmSanctuary GmReturn SetGmSkin ToggleDoor SelectTarget ClearTarget CycleTarget EquipRing RemoveRing AcceptQuest AbandonQuest TurnInQuest Tan Buy Sell BankMoney BankItem Train ReadScroll HealAtTown Loot BuyLesson UpgradeVault BindEquippedBag DropItem PlaceInventoryItem InteractStorySite ReadConversationTopic Talk KeepConversation Announce ScheduleShutdown CancelShutdown SetPace ToggleGameMaster ToggleSurvey ToggleHidden Test TestTravel TestGrantItem TestSpawnCreature".Split(' ');

    /// <summary>
    /// Maps the first argument of a Test command to a capability; RequiredCapabilities turns null
    /// into worldTools. Matching is case-sensitive and exact words are tried before prefixes: "pace
    /// 2" gives alterPace, "floor3" gives teleport and "Town" gives null.
    /// </summary>
    public static string TestCapability(string command) => command switch
    {
        "gm" => "invulnerable",
        "heal" => "healPlayer",
        "level" or "skills" or "mastery" or "die" => "progression",
        "fog" => "survey",
        "rares" or "hides" or "coins" or "armory" or "lantern" or "scrolls" or "backpack" or "supplies" => "grantItems",
        "lair" or "town" or "caves" or "abbey" or "shore" or "summit" or "eclipse" or "maw" or "nocturne" or "mireveil" or "mountain" or "lanternwake" or "willowcross" or "observatory"
            or "frostmere" or "rimehalls" or "glasscrypt" or "hollowroot" or "thornwatch" => "teleport",
        var c when c.StartsWith("pace ") => "alterPace",
        var c when c.StartsWith("floor") => "teleport",
        _ => null,
    };

    /// <summary>
    /// An empty result means no check. For Test and GmHeal, Args[0] must be present and be a JSON
    /// string; an empty GmHeal target needs healCreature and any other target needs healPlayer.
    /// </summary>
    public static string[] RequiredCapabilities(GameCommand command)
    {
        if (command.Name == nameof(CampaignWorld.Test))
            return [TestCapability(command.Args[0].GetString()) ?? "worldTools"];
        if (command.Name == nameof(CampaignWorld.GmHeal))
            return [command.Args[0].GetString().Length == 0 ? "healCreature" : "healPlayer"];
        var result = new List<string>();
        if (Capability(command.Name) is { } value) result.Add(value);
        return result.ToArray();
    }

    public static void Validate(GameCommand command)
    {
        // AllocateStat and AssignAction skip the allow-list and are matched against Adventurer's
        // methods.
        var adventurerCommand = command.Name is nameof(Adventurer.AllocateStat) or nameof(Adventurer.AssignAction);
        if (!adventurerCommand && !Names.Contains(command.Name)) throw new ArgumentException("Unknown command.");
        var method = (adventurerCommand ? typeof(Adventurer) : typeof(CampaignWorld)).GetMethod(command.Name)!;
        var parameters = method.GetParameters();
        // Counts must match exactly, so optional parameters still have to be sent.
        if (command.Args.Length != parameters.Length) throw new ArgumentException("Incorrect arguments.");
        for (var i = 0; i < parameters.Length; i++)
        {
            var value = command.Args[i];
            var type = parameters[i].ParameterType;
            if (value.GetRawText().Length > 2048) throw new ArgumentException("Argument too long.");
            if (value.ValueKind == JsonValueKind.Null)
            {
                // JSON null passes only for a parameter declared string?; any other type rejects
                // it.
                if (type != typeof(string) || new NullabilityInfoContext().Create(parameters[i]).ReadState != NullabilityState.Nullable) throw new ArgumentException("Missing argument.");
                continue;
            }
            if (type == typeof(Resident))
            {
                // A Resident is not deserialized here; only a string Name property is checked.
                if (!value.TryGetProperty(nameof(Resident.Name), out var name) || name.ValueKind != JsonValueKind.String) throw new ArgumentException("Invalid resident.");
                continue;
            }
            // Decodes with the default serializer options, not StateCodec.Options.
            var decoded = JsonSerializer.Deserialize(value, type);
            // Strings are capped at 240 characters for Announce and Chat and at 100 for every
            // other command.
            if (decoded is string text && (text.Length > (command.Name is nameof(CampaignWorld.Announce) or nameof(CampaignWorld.Chat) ? 240 : 100))) throw new ArgumentException("Argument too long.");
            // Both coordinates must lie in 0..511, matching the 512-cell limit that StateCodec's
            // terrain reader enforces.
            if (decoded is Tile position && (position.X is < 0 or > 511 || position.Y is < 0 or > 511)) throw new ArgumentException("Invalid map position.");
            // Rejects numbers with no named member, e.g. 99 for an enum whose members run 0 to 3.
            if (type.IsEnum && !Enum.IsDefined(type, decoded!)) throw new ArgumentException("Unknown option.");
            if (decoded is double number && !double.IsFinite(number)) throw new ArgumentException("Invalid number.");
        }
    }

    /// <summary>
    /// A null result means the command needs no capability; RequiredCapabilities decides Test and
    /// GmHeal before consulting this table.
    /// </summary>
    public static string? Capability(string name) => name switch
    {
        nameof(CampaignWorld.Test) or nameof(CampaignWorld.TestSpawnCreature) => "worldTools",
        nameof(CampaignWorld.GmNpc) => "killCreature",
        nameof(CampaignWorld.GmGoto) or nameof(CampaignWorld.GmVisitPrison) or nameof(CampaignWorld.GmReturn) => "supportTravel",
        nameof(CampaignWorld.GmPrison) => "jail",
        nameof(CampaignWorld.GmKick) => "kick",
        nameof(CampaignWorld.TestTravel) or nameof(CampaignWorld.GmSanctuary) => "teleport",
        nameof(CampaignWorld.GmSummon) => "summon",
        nameof(CampaignWorld.GmHeal) => "healPlayer",
        nameof(CampaignWorld.GmKill) => "killPlayer",
        nameof(CampaignWorld.ToggleGuideMode) => "guideMode",
        nameof(CampaignWorld.GmResurrect) => "resurrect",
        nameof(CampaignWorld.GmGrantXp) => "grantXp",
        nameof(CampaignWorld.GmGrantCoins) => "grantCoins",
        nameof(CampaignWorld.GmRelease) => "release",
        nameof(CampaignWorld.GmKillCreature) => "killCreature",
        nameof(CampaignWorld.GmRespawnArea) => "respawnArea",
        nameof(CampaignWorld.TestGrantItem) => "grantItems",
        nameof(CampaignWorld.ToggleGameMaster) => "invulnerable",
        nameof(CampaignWorld.ToggleSurvey) => "survey",
        nameof(CampaignWorld.SetPace) => "alterPace",
        nameof(CampaignWorld.ToggleHidden) => "hideSelf",
        nameof(CampaignWorld.Announce) => "announce",
        nameof(CampaignWorld.ScheduleShutdown) or nameof(CampaignWorld.CancelShutdown) => "shutdown",
        _ => null,
    };
}
