/*
 * Answers conversation topics and runs several world rules: creature recovery and placement
 * checks, dragon breath, lantern fuel, coin moves, doors, terrain hazards, readiness, GM mode, ice
 * walls and glacier falls. Most public actions first call Send; when it returns true the call
 * counts as handled and the local rules are skipped. Lantern state lives in three places:
 * Hero.LanternFuel, the StoredLanternFuel of the equipped lamp's own catalog entry, and
 * LanternRemaining, which is non-zero only while lit. FrontierTick drives TickLanternFuel, and
 * readiness properties such as InteractionReady gate most actions.
 */
using System;
using ProjectLegacy.Simulation.Quests;
using System.Linq;
namespace ProjectLegacy.Simulation.Campaign;
public sealed partial class CampaignWorld
{
    /// <summary>
    /// Checks run in a fixed order: range, topic validity, then role-specific replies, recovery and
    /// Ignareth dialogue, quest text, fixed topics, royal topics and finally general resident lore.
    /// The first match wins, so an earlier handler hides every later one for the same resident.
    /// </summary>
    public string ReadConversationTopic(Resident npc, string id)
    {
        Send("ReadConversationTopic", npc, id);
        if (!CanSpeak(npc)) return "Come closer so we can speak.";
        // The topic must still be offered by ConversationTopics; an unlisted id stops here before
        // any role handler sees it.
        var topic = ConversationTopics(npc).FirstOrDefault(t => t.Id == id);
        if (topic == null) return "That topic is no longer available.";
        // The herald sets its heard flag for every topic, including the unknown ids that fall to
        // the default reply.
        if (npc.Role == "herald-storyteller")
        {
            StoryFlags.Add(HeardFlag(npc));
            return id switch
            {
                "herald-telepathy" => "Distance need not end our conversation. Wherever your travels take you, send a thought with /tell Herald followed by your message. For example: /tell Herald Tell me a tale of Asterfall. If no answer comes, my thoughts are elsewhere for a time; try again later.",
                "herald-memory" => "Once, at a winter crossroads, I found a traveller waiting beside an unlit lamp. He had forgotten the name of the village he sought, but remembered the song his mother sang there. We followed that song from hearth to hearth until someone finished its final verse. Since then I have gathered the things a map cannot hold: names, warnings, small kindnesses. A road is not truly lost while someone remembers its story.",
                "herald-counsel" => "I listen to those who return, and I remember those who do not. Ask about distant lands, the troubles stirring there, or how to prepare for a journey. A rumour is still a rumour, even in a wizard's mouth. I will not promise that an old tale is the whole truth. Walk the road yourself, and bring me what you learn.",
                _ => "I am the Herald, keeper of travelers' tales and listener at the crossroads. The roads of Zennevo carry more than footsteps: old griefs, whispered wonders, and stories still waiting for their ending. Ask me of the lands beyond your sight. I can offer a tale or a little counsel, but the discovery shall be yours."
            };
        }
        // Unlike the other branches, the jettison replies add no heard flag.
        if (npc.Role == "jettison") return id switch
        {
            "stewardship" => "A realm keeper leaves room for others to become heroes. Mend what is broken, listen before judging, and never let your power become the story they came to tell.",
            "return" => "The silver thread remembers where you stood. Use Return to Previous Location in your GM tools when your watch resumes.",
            _ => "Welcome to the Astral Seat. Beyond these windows lie the paths that never became worlds. I am Malistre. I keep a light here for those who tend Zennevo, and a throne for whoever needs a moment to think."
        };
        if (RecoveryDialogue(npc, id) is { } fallout)
        {
            StoryFlags.Add(HeardFlag(npc));
            return fallout;
        }
        if (IgnarethDialogue(npc, id) is { } lore)
        {
            StoryFlags.Add(HeardFlag(npc));
            return lore;
        }
        // Single throws unless exactly one catalog quest has this id. The objective and progress
        // text are appended only once the quest is accepted.
        if (topic.QuestId is { } questId)
            return QuestCatalog.All.Single(q => q.Id == questId).Description
                + (AcceptedQuests.Contains(questId) ? $" Current objective: {QuestObjective(questId)}. {QuestProgressText(questId)}" : "");
        // Uses a fixed flag instead of HeardFlag, so it is recorded per topic rather than per
        // resident.
        if (id == "veilbinding")
        {
            StoryFlags.Add("heard:veilbinding");
            return "Before leaving Asterfall, find Edrin the Veilbinder at The Threadbound Lantern, northeast of the fountain and just north of Mira's Outfitters. A gold piece buys a traveller's pack and his binding. Should the Veil return your spirit, that pack and what you keep inside it will come home with you. Worn gear, rings, belt potions remain where you fall. Your carried coin returns with you. Edrin can improve the same pack as your travels take you farther afield. He has work for a willing adventurer; help him, and he will make room for the next journey. Find him before taking work beyond the gates.";
        }
        if (id == "guidance") return ProgressionAdvice;
        if (RoyalTopic(npc, id) is { } royalReply) return royalReply;
        // Only reached when no earlier handler matched; the resident is marked as heard before the
        // lore is returned.
        StoryFlags.Add(HeardFlag(npc)); return ResidentLore(npc);
    }
    /// <summary>
    /// Falls through in order: PaleLore, then StillwaterLore, then a match on the resident's name,
    /// then on role, then a default based on the current map. Depth 20 is tested before MireLand,
    /// so it wins if both hold.
    /// </summary>
    private string ResidentLore(Resident npc) => PaleLore(npc) ?? StillwaterLore(npc) ?? npc.Name switch
    {
        "Sage Elowen" => "Asterfall is your refuge. Learn its halls, speak with your teacher and prepare before leaving. I keep separate work for new explorers and those who have already earned the grove's trust. We can discuss each task when you are ready.",
        "Keeper Isolde" => "Nocturne was not born evil. A king chained the sunrise here because he feared the day after his death. Without a lantern, the next step vanishes. The old causeways bend past drowned instruments and fallen heralds; beyond them, the Hollow Crown still keeps its watch. Do not mistake an empty hall for an unguarded one.",
        "Astronomer Cael" => "Thornwatch watches the Greywind frontier now. Across the passage, on Asterfall, every telescope in the Ashen Observatory points inward. They were watching a stolen sunrise. Its night gate waits in the eastern archive.",
        _ => npc.Role switch
        {
            "veilbinder" => VeilbinderDialogue,
            "king" => "Welcome to the Hall of the Crown. You need no title to stand before me. " + RoyalProgress,
            "queen" => "A king may promise safe roads; someone must count the bread that travels them. I keep Willowcross supplied and read every refugee's account. Aurelian's commissions begin with listening because an empty village tells us more than a captured banner. Bring the prisoners' names home. Their families are waiting.",
            "jester" => "Four guards, two crowns and one fool. Only the fool gets paid to disagree! Aurelian asks for reports before heroics. Sensible man. The last knight who skipped the reports challenged a bee nest in ceremonial armor. We are still finding bees in the gauntlets.",
            "winterwarning" => "Frostmere is no place for a novice. Reach level five, take light and supplies, then follow the marked snow trail. Emberwatch burns to the southeast. Avoid the eastern ridges until you can face Skeld and the dragon above.",
            "mirewarning" => "Reach level eight before following Mireveil's lanterns. The boardwalk bends southeast to Lanternwake. Bring light for Bellwater Abbey; the eastern roots belong to Oruun.",
            "greywindwarning" => "Beyond this passage lies Greywind March. The western road begins around level five; danger rises toward Thornwatch and the eastern camps. Willowcross is your last small outpost on Asterfall.",
            _ => Map.Depth == 20 ? "The winds carry Thornwatch's bells across Greywind March. Stay on the western road while learning this land. The eastern camps require stronger companions and equipment."
                : Map.MireLand ? "Lanternwake keeps the last safe lights in the fen. Bellwater's drowned guards still answer the bells; beyond the eastern parish, the roots begin to move."
                : "The roads connect our teachers, traders and distant neighbours. A lantern and a recall ring can turn a foolish expedition into a story you live to tell."
        }
    };

    /// <summary>
    /// Recovery is blocked while the creature has an active affliction, any guard in the region is
    /// alerted, or any player is engaged with it.
    /// </summary>
    private bool CreatureRecoveryBlocked(Region region, Creature creature)
    {
        // A player counts as engaged when in combat or holding an unwithdrawn vow whose resolved
        // target kind equals this creature's kind. Region depth is passed only for region vows;
        // other kinds get -1.
        Func<CampaignWorld, bool> engaged = p => p.InCombat
            || p.Hero.Vows.Any(v => !v.Withdrawn && v.TargetKind is "monster" or "boss" or "class" or "region"
                && QuestRuntime.ResolveTarget(v.TargetKind, v.TargetDetail, v.TargetKind == "region" ? region.Depth : -1, v.Objective) == creature.Kind);
        // Without a shared session, only this world's own player is checked.
        return CreatureRecovery.HasActiveAffliction(creature)
            || region.Guards.Any(g => g.Alerted)
            || (Shared?.Players.Any(engaged) ?? engaged(this));
    }

    public int DragonRoarSerial { get; private set; }
    public int DragonBreathSerial { get; private set; }

    /// <summary>
    /// Every tile of the footprint at the anchor must be open, dry, free of the player, other
    /// shared players, residents and living guards. Living mobs block it too, except members of the
    /// same squad, and a mob with an empty squad is blocked by all of them.
    /// </summary>
    internal static bool FitsCreature(Region region, Creature mob, Tile anchor, Tile player)
        => mob.Footprint(anchor).All(t => region.Open(t) && region.At(t) != Ground.Water && t != player && !(region.Shared?.PlayerAt(region.Depth, t) ?? false)
        && !region.Residents.Any(n => n.Position == t)
        && !region.Guards.Any(g => g.Health > 0 && g.Position == t)
        && !region.Mobs.Any(m => !ReferenceEquals(m, mob) && m.Alive && m.Occupies(t) && (mob.Squad == "" || m.Squad != mob.Squad)));
    /// <summary>
    /// DragonBreathSerial goes up on every breath, whatever the creature, so observers can spot a
    /// new breath by a changed serial.
    /// </summary>
    private void DragonBreath(Creature dragon)
    {
        DragonBreathSerial++;
        // Each breath by these creatures advances CinderBreaths, and every third one (3, 6, 9…)
        // also hits anyone standing on the telegraphed tile with a wingbeat.
        if (dragon.Kind == "dragon" || dragon.SpawnRegion == 39)
        {
            int sweep = ++dragon.CinderBreaths;
            if (sweep % 3 == 0)
            {
                foreach (var breather in IgnarethOccupants.Where(p => p.Position == dragon.Telegraph).ToArray())
                {
                    breather.TakeIgnarethDamage(EncounterPressure.Damage(dragon.SpawnRegion == 39 ? 26 : 45,0,dragon.Level,breather.Hero.Level),"physical",$"{dragon.Name}'s crushing wingbeat", true);
                }
                Log($"{dragon.Name} beats great wings, driving a crushing gust through the lair.");
            }
        }
        // Only the kind "dragon" breathes fire; every other caller, including a non-dragon from
        // spawn region 39, breathes ice.
        string aspect = dragon.Kind == "dragon" ? "fire" : "ice";
        // Spawn region 39 takes priority over kind, so an icedragon spawned there gets 78, not
        // 105.
        int power = dragon.SpawnRegion == 39 ? 78 : dragon.Kind == "icedragon" ? 105 : dragon.Kind == "rimedrake" ? 78 : 68;
        var field = new SpellField { Region = Depth, Center = dragon.Telegraph, Element = aspect, Power = power, Pulses = 0, Clock = Turn, SourceId = dragon.Id };
        // The field is added to Fields and pulsed at once, so the first hit lands on this call
        // rather than the next field tick.
        Fields.Add(field); PulseField(field, false);
        Log($"{dragon.Name}'s {aspect} breath engulfs nine squares. {aspect} resistance reduces the damage!");
        // The dragon is left Recovering after every breath, including one that came with a
        // wingbeat.
        dragon.State = Behavior.Recovering;
    }

    /// <summary>
    /// Null when no lantern is equipped; the lantern members below treat that as having no light.
    /// </summary>
    public string? EquippedLantern
        => Hero.Gear.GetValueOrDefault("Lantern");

    // A complete fuel can is consumed by filling an empty lantern.
    public double LanternEfficiency => EquippedLantern is { } lamp
        ? Catalog.Items[lamp].FuelEfficiency
        : 1;
    /// <summary>
    /// Example: 600 fuel at efficiency 1.5 gives 900 units, shown as 15 minutes.
    /// </summary>
    public double FuelMinutes => Hero.LanternFuel * LanternEfficiency / 60.0;

    /// <summary>
    /// Gives the equipped lamp its own catalog entry on first use and loads that lamp's fuel into
    /// the hero. With no lantern the light is put out.
    /// </summary>
    public void RestoreLantern(bool legacy = false)
    {
        if (EquippedLantern is not { } id) { LanternRemaining = 0; return; }
        var lamp = Catalog.Items[id];
        // A lamp without stored fuel is still a shared definition; it is cloned under a new id
        // with a GUID suffix so fuel can be tracked per lamp.
        if (lamp.StoredLanternFuel == null)
        {
            // The legacy path carries over the hero's current fuel, clamped to 0–600. Otherwise a
            // new lamp starts full at 600.
            var unique = lamp.Id + "#" + Guid.NewGuid().ToString("N");
            lamp = lamp with { Id = unique, DefinitionId = lamp.DefinitionId ?? lamp.Id, StoredLanternFuel = legacy ? Math.Clamp(Hero.LanternFuel, 0, 600) : 600.0 };
            Catalog.Items[unique] = lamp;
            Hero.Gear["Lantern"] = unique;
        }
        // Stored fuel is non-null here, either from the catalog or from the clone just made.
        Hero.LanternFuel = lamp.StoredLanternFuel!.Value;
        // Remaining light is rescaled only when already lit, so restoring never lights the
        // lantern.
        if (LanternRemaining > 0) LanternRemaining = Hero.LanternFuel * LanternEfficiency;
    }
    /// <summary>
    /// Writes hero fuel back into the lamp's own catalog entry; shared definitions without stored
    /// fuel are left unchanged.
    /// </summary>
    private void StoreLanternFuel()
    {
        if (EquippedLantern is { } id && Catalog.Items[id] is { } lamp && lamp.StoredLanternFuel != null) Catalog.Items[id] = lamp with { StoredLanternFuel = Hero.LanternFuel };
    }
    /// <summary>
    /// Depths 11, 12, 21 and 22 never need one. Other non-world maps always do, and world maps only
    /// when DarkLand is set.
    /// </summary>
    public static bool NeedsLantern(Region map)
        => map.Depth is not (11 or 12 or 21 or 22)
           && (!map.IsWorldMap || map.DarkLand);

    /// <summary>
    /// Puts out a lit lantern when the player arrives from a region that needs one into one that
    /// does not. lanternRegion starts negative, so the first call only records the depth.
    /// </summary>
    private void CheckLanternArrival()
    {
        if (lanternRegion >= 0 && lanternRegion != Depth
            && NeedsLantern(Regions[lanternRegion]) && !NeedsLantern(Map) && LanternRemaining > 0)
        {
            LanternRemaining = 0;
            Log("You step into the light and extinguish your lantern.");
            RefreshOnlineVision();
        }
        // Updated on every call so the next call compares against this tick's region.
        lanternRegion = Depth;
    }
    // Fuel is packaged separately and poured into the equipped lantern.
    public bool RefillLantern()
    {
        // When Send returns true the refill is treated as done elsewhere, and no oil is taken
        // here.
        if (Send("RefillLantern")) return true;
        if (!InteractionReady || EquippedLantern is null) return Fail("Equip your lantern before refilling it.");
        // A tolerance just under 600 counts a lamp as full even with floating-point drift, so no
        // bottle is spent.
        if (Hero.LanternFuel >= 599.999) return Fail("Your lantern is full. The oil is retained.");
        if (!Adventurer.Remove(Hero.Bag, "lantern-oil", 1)) return Fail("Carry a bottle of lantern oil.");
        // One bottle always refills to 600, however low the lamp was. The new level is copied to
        // the lamp's catalog entry.
        Hero.LanternFuel = 600; StoreLanternFuel();
        if (LanternRemaining > 0) LanternRemaining = Hero.LanternFuel * LanternEfficiency;
        Log("You fill your lantern with fresh oil."); return true;
    }
    /// <summary>
    /// Runs on every frontier tick. The fuel drop is divided by efficiency, so LanternRemaining
    /// (fuel × efficiency) falls by 0.05 per tick while lit. Example: 600 fuel at efficiency 2
    /// lasts 24,000 ticks instead of 12,000.
    /// </summary>
    private void TickLanternFuel()
    {
        CheckLanternArrival();
        if (EquippedLantern is null) { LanternRemaining = 0; return; }
        if (LanternRemaining <= 0) return;
        double before = Hero.LanternFuel;
        // Clamped at zero so the dry check below can compare for exact equality.
        Hero.LanternFuel = Math.Max(0, before - 0.05 / LanternEfficiency);
        StoreLanternFuel();
        LanternRemaining = Hero.LanternFuel * LanternEfficiency;
        // Exactly one low-oil warning per burner at each threshold.
        foreach (int threshold in new[] { 120, 30 })
            if (before > threshold && Hero.LanternFuel <= threshold)
                Log(threshold == 120
                    ? "Your lantern oil is running low. Prepare a refill."
                    : "Your lantern flame gutters; very little oil remains!");
        // After this, LanternRemaining is 0, so later ticks return early and the message is not
        // repeated.
        if (Hero.LanternFuel == 0) { Log("Your lantern runs dry. Darkness closes in."); UpdateVision(true); }
    }

    /// <summary>
    /// Coins leave the purse only after every check passes; an unknown destination fails with
    /// nothing moved.
    /// </summary>
    public bool MoveCoins(long amount, string destination)
    {
        if (Send("MoveCoins", amount, destination)) return true;
        if (Hero.Health <= 0 || amount <= 0 || amount > Hero.Coins) return Fail("Choose an amount you carry.");
        if (destination == "bank")
        {
            // A fixed counter, not portable finance with no vault to approach.
            if (!InteractionReady || Nearby(Service.Banker) == null)
                return Fail("Approach a banker to deposit coins.");
            // Written as a subtraction so the check itself cannot overflow when the balance nears
            // long.MaxValue.
            if (Hero.BankCoins > long.MaxValue - amount) return Fail("The bank cannot hold that amount.");
            Hero.Coins -= amount; Hero.BankCoins += amount;
            Log($"Deposited {Money.Format(amount)}.");
        }
        else if (destination == "ground")
        {
            // Dropping needs no banker or ready state, only a living hero and a valid amount. The
            // coins become timed loot on the player's tile.
            Hero.Coins -= amount; Map.Loot.Add(LootLifetime.Timed(NextLootId(), Position, "Dropped coins", LootOrigin.Dropped, "", amount)); Log($"Dropped {Money.Format(amount)}.");
        }
        else return Fail("Coins belong in your purse, at the bank, or on the ground.");
        return true;
    }

    /// <summary>
    /// Steps a wandering resident off a tile, unless it is in a conversation. Neighbours are
    /// scanned row by row from the upper left. The first open one that is free of the player,
    /// doors, occupants and residents wins; if none qualifies, the resident stays.
    /// </summary>
    private void YieldTownsperson(Tile tile)
    {
        int resident = Map.Residents.FindIndex(n => n.Position == tile && n.Role == "wanderer");
        if (resident < 0 || ConversationHeld(Depth, Map.Residents[resident])) return;
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                var name = new Tile(tile.X + dx, tile.Y + dy);
                if (name == tile || name == Position || !Map.Open(name) || Map.DoorApproach(name) || Occupied(name) || Map.Residents.Any(n => n.Position == name)) continue;
                Map.Residents[resident] = Map.Residents[resident] with { Position = name };
                return;
            }
    }

    public bool RevealMap { get; private set; } // temporary GM tool: the whole map, not visibility
    public bool Charted(Tile t) => (GameMasterMode && RevealMap) || Map.Explored.Contains(t);

    public int DoorSerial { get; private set; }
    public double LanternRemaining { get; private set; }
    /// <summary>
    /// A lantern carried in the bag also counts, even when it is not equipped.
    /// </summary>
    public bool HasLantern => Hero.Gear.GetValueOrDefault("Lantern") is { } id && Catalog.Items[id].Slot == "Lantern" || Hero.Bag.Keys.Any(id => Catalog.Items[id].Slot == "Lantern");
    /// <summary>
    /// Depths 21 and 22 always see 9. Orb light adds one to the base radius: 2 in dark lands, 7 on
    /// world maps and depths 11–12, 5 elsewhere. Without an orb, a lit lantern gives 2 in dark
    /// lands (else 0) and 5 elsewhere (else 2). Open maps stay at 7.
    /// </summary>
    public int SightRadius
    {
        get
        {
            if (Depth is 21 or 22) return 9;
            return OrbLightRemaining > 0
                ? (Map.DarkLand ? 2 : (Map.IsWorldMap || Map.Depth is 11 or 12) ? 7 : 5) + 1
                : Map.DarkLand ? LanternRemaining > 0 && HasLantern ? 2 : 0
                : (Map.IsWorldMap || Map.Depth is 11 or 12) ? 7
                : LanternRemaining > 0 && HasLantern ? 5 : 2;
        }
    }
    public bool ToggleSurvey()
    {
        if (Send("ToggleSurvey")) return true;
        // Needs both tester permission and GM mode to be active.
        if (!TesterEnabled || !GameMasterMode) return Fail("Enable GM mode to toggle map reveal.");
        RevealMap = !RevealMap; return true;
    }
    /// <summary>
    /// Moves one potion of a belt-eligible kind between bag and belt. The source must hold at least
    /// one, and the destination must have room.
    /// </summary>
    public bool TransferBelt(string id, bool toBelt)
    {
        if (Send("TransferBelt", id, toBelt)) return true;
        if (!CanRearrangeBags()) return false;
        if (!InteractionReady || !Adventurer.BeltKinds.Contains(id)) return Fail("Choose a potion when ready.");
        // The same two dictionaries swap roles, so both directions share the checks below.
        var source = toBelt ? Hero.Bag : Hero.Belt; var target = toBelt ? Hero.Belt : Hero.Bag;
        if (source.GetValueOrDefault(id) < 1) return Fail("No potion available to transfer.");
        // Belt slots are capped per potion at Adventurer.BeltStackLimit. The bag instead checks overall
        // capacity.
        if (toBelt ? target.GetValueOrDefault(id) >= Adventurer.BeltStackLimit : !Adventurer.Fits(target, id, 1, Hero.BagCapacity)) return Fail("That destination is full.");
        Adventurer.Remove(source, id, 1); Adventurer.Add(target, id, 1); return true;
    }
    /// <summary>
    /// Toggles the light: a lit lantern is put out, and an unlit one is lit with its full
    /// efficiency-scaled fuel.
    /// </summary>
    public bool LightLantern()
    {
        if (Send("LightLantern")) return true;
        if (!InteractionReady || EquippedLantern == null) return Fail("Equip a lantern to light it.");
        if (Hero.LanternFuel <= 0) return Fail("Your lantern is dry. Refill it with lantern oil.");
        LanternRemaining = LanternRemaining > 0 ? 0 : Hero.LanternFuel * LanternEfficiency; Log(LanternRemaining > 0 ? $"Lantern lit: about {FuelMinutes:0} minutes of oil remain." : "Lantern extinguished."); UpdateVision(false); return true;
    }
    /// <summary>
    /// Locked doors are handed straight to PickLock before the readiness and range checks here.
    /// </summary>
    public bool ToggleDoor(Tile tile)
    {
        if (Send("ToggleDoor", tile)) return true;
        if (Map.Locked(tile)) return PickLock(tile);
        // Inside a safe city out of combat, doors work without waiting for Ready. The door must be
        // adjacent, at most one square away.
        if ((!Ready && (!SafeCity || InCombat)) || Distance(tile, Position) > 1 || Map.At(tile) is not (Ground.DoorClosed or Ground.DoorOpen)) return Fail("Approach the door when ready.");
        // A door cannot be toggled while the player or another occupant stands in the doorway.
        if (Position == tile || Occupied(tile)) return Fail("The doorway is occupied.");
        Map.Tiles[tile.X, tile.Y] = Map.At(tile) == Ground.DoorClosed ? Ground.DoorOpen : Ground.DoorClosed;
        // The serial and the shared notification tell other views that door state changed on this
        // depth.
        DoorSerial++; Shared?.DoorChanged(Depth);
        Spend("Door", 1); UpdateVision(false); return true;
    }
    /// <summary>
    /// Lantern fuel burns every tick, but hazards act only once per Turn of accumulated time.
    /// Subtracting Turn keeps the leftover fraction for the next cycle.
    /// </summary>
    private void FrontierTick()
    {
        TickLanternFuel(); hazardClock += 0.05; if (hazardClock < Turn) return;
        // Staff protection and a dead hero skip the damage, though the clock still advances.
        hazardClock -= Turn; if (StaffProtected || Hero.Health <= 0) return;
        // Corrosive pools burn standing characters, matching creature terrain hazards.
        int burn = Map.At(Position) == Ground.Acid ? 12 : Map.At(Position) == Ground.FoulWater ? 4 : 0;
        if (burn == 0) return;
        Hero.Health = Math.Max(0, Hero.Health - burn); HitSerial++; Log($"Corrosive water burns for {burn} damage. Leave the pool!");
        if (Hero.Health == 0) Die();
    }

    public bool GameMasterMode { get; private set; }
    public bool SafeCity => Map.CombatProtected(Position);
    public bool UntimedGmActions => GuideMode || GameMasterMode;
    /// <summary>
    /// Being Ready always allows interaction; inside a safe city it is also allowed out of combat
    /// without waiting.
    /// </summary>
    public bool InteractionReady => Hero.Health > 0 && (Ready || SafeCity && !InCombat);
    /// <summary>
    /// GM mode always allows movement. In a safe city, movement also waits until nothing is warming
    /// up.
    /// </summary>
    public bool MovementReady => Hero.Health > 0 && (GameMasterMode || Ready
        || SafeCity && !InCombat && Warming == null);

    /// <summary>
    /// Clearing announcedCity forces the city message again if standing in one; outside a city
    /// nothing is logged.
    /// </summary>
    public void AnnounceCityArrival() { announcedCity = null; AnnounceCity(); }
    /// <summary>
    /// announcedCity holds the last state reported, and null means none yet. So only changes are
    /// logged, and the first check outside a city stays silent.
    /// </summary>
    private void AnnounceCity()
    {
        var city = SafeCity;
        if (announcedCity == city) return;
        if (city) Log("Within these guarded walls, you may move freely, unbound by the rhythm of turns.");
        else if (announcedCity != null) Log("You leave the city's protection. Your journey once more follows the rhythm of turns.");
        announcedCity = city;
    }
    // Existing Wayfarer's Favor widens normal steps to four squares; GM mode remains four.
    public int MovementLimit => GameMasterMode || WayfarerRemaining > 0 ? 4 : 3;
    // Continuous PC combat and the 30-second lobby rule; GM mode is exempt.
    public double LobbyWait => UntimedGmActions || SafeCity ? 0 : Math.Max(0, 30 - PeacefulSeconds);
    /// <summary>
    /// The small tolerance lets floating-point accumulation near zero still count as done waiting.
    /// Example: 12.5 peaceful seconds leave a 17.5-second wait.
    /// </summary>
    public bool CanReturnToLobby => UntimedGmActions || SafeCity || (!InCombat && LobbyWait <= 0.00001);
    /// <summary>
    /// Requires tester permission and a living hero; any pending move is cancelled whichever way
    /// the mode flips.
    /// </summary>
    public bool ToggleGameMaster()
    {
        if (Send("ToggleGameMaster")) return true;
        if (!TesterEnabled) return Fail("GM capability is not authorized for this session.");
        if (Hero.Health <= 0) return Fail("Respawn before enabling GM mode.");
        GameMasterMode = !GameMasterMode; CancelMove();
        if (GameMasterMode)
        {
            // In a shared session the session clears GM threat; otherwise every creature in every
            // region is cleared locally.
            if (Shared != null) Shared.ForgetGm(this);
            else foreach (var foe in Regions.SelectMany(r => r.Mobs)) ClearGmThreat(foe);
            combatRemaining = 0; Hero.Restore();
            // A spell that was warming up is kept as held instead of being lost.
            if (Warming != null) { Held = Warming; Warming = null; }
            Cooldown = 0; Action = "Ready";
        }
        Log(GameMasterMode ? "GM MODE ON: invulnerable, four-square instant movement, untimed attacks and spells. Creatures ignore you; terrain remains solid." : "GM MODE OFF: normal movement, stamina, damage and turn rules restored.");
        return true;
    }
    /// <summary>
    /// Each tick adds 0.05, capped at 30, and any combat resets it to zero.
    /// </summary>
    private void TickLobbySafety()
        => PeacefulSeconds = InCombat ? 0 : Math.Min(30, PeacefulSeconds + 0.05);

    // Three squares across the line of the cast, centred on the target.
    public Tile[] IceWallFootprint(Tile target)
    {
        // Only the direction matters: the offsets are -1, 0 or 1, so the wall runs across the line
        // from caster to target. Example: caster (0,0), target (3,0) gives (3,1), (3,0), (3,-1).
        // For target (2,2) it gives (1,3), (2,2), (3,1).
        int dx = Math.Sign(target.X - Position.X), dy = Math.Sign(target.Y - Position.Y);
        return dx == 0 && dy == 0 ? Array.Empty<Tile>()
            : new[] { new Tile(target.X - dy, target.Y + dx), target, new Tile(target.X + dy, target.Y - dx) };
    }
    /// <summary>
    /// Three tiles are required, which rules out targeting your own square. The target must be
    /// within 4, visible and in sight, and every tile must be open, free of liquid hazards, not the
    /// caster and unoccupied.
    /// </summary>
    private bool ValidIceWall(Tile target)
    {
        var tiles = IceWallFootprint(target);
        return tiles.Length == 3 && Distance(Position, target) <= 4 && Visible.Contains(target)
            && Sight(Position, target, false) && tiles.All(t => Map.Open(t) && Map.At(t) is not (Ground.Water or Ground.Lava or Ground.Acid or Ground.FoulWater) && t != Position && !Occupied(t));
    }
    /// <summary>
    /// Expiry uses wall-clock UTC time, not game turns, so walls last 12 real seconds.
    /// </summary>
    private void RaiseIceWall(Tile target)
    {
        // Expired walls are pruned only when a new wall is raised.
        Map.IceWalls.RemoveAll(w => w.Expires <= DateTimeOffset.UtcNow);
        var until = DateTimeOffset.UtcNow.AddSeconds(12);
        foreach (var t in IceWallFootprint(target)) Map.IceWalls.Add(new TemporaryIceWall(t, until));
        RefreshOnlineVision();
    }
    /// <summary>
    /// Stepping onto fragile ice drops the player one depth, unless staff-protected or dead. The
    /// fall cancels moves, orb concentration and held or warming spells before finding a landing.
    /// </summary>
    private bool FallThroughGlacier()
    {
        if (StaffProtected || !Map.FragileIce(Position) || Hero.Health <= 0) return false;
        Depth++; CancelMove(); BreakOrbConcentration(); Held = Warming = null; FindOnlineLanding();
        // Costs a fifth of max health, at least 1. Example: max 43 loses 8, and max 4 loses 1.
        int hurt = Math.Max(1, Hero.MaxHealth / 5);
        Hero.Health = Math.Max(0, Hero.Health - hurt); HitSerial++; Spend("Fallen through the ice", 1);
        UpdateVision(false);
        Log($"The thin ice breaks beneath you. You fall into the chamber below, taking {hurt} damage.");
        // Returns true even when the fall kills, since the move was still replaced by the fall.
        if (Hero.Health == 0) Die(); return true;
    }

    /// <summary>
    /// Ranks below 25 are reported publicly as 0.
    /// </summary>
    public int PublicGmRank => gmSkinRank >= 25 ? gmSkinRank : 0;
    /// <summary>
    /// Drops a current skin the new rank no longer allows: jettison needs exactly 255, and warden
    /// or sentinel need at least 100.
    /// </summary>
    public void SetSkinRank(int rank)
    {
        gmSkinRank = rank;
        if (GmSkin == "jettison" && rank != 255 || GmSkin is "warden" or "sentinel" && rank < 100) GmSkin = "";
    }
    public bool SetGmSkin(string skin)
    {
        if (Send("SetGmSkin", skin)) return true;
        // Besides clearing with an empty string, only jettison (rank 255) and warden or sentinel
        // (rank 100 or more) are accepted; any other name fails.
        if (skin != "" && (skin == "jettison" ? gmSkinRank != 255
            : skin is "warden" or "sentinel" ? gmSkinRank < 100 : true))
            return Fail("That GM appearance is not available at your rank.");
        GmSkin = skin;
        Log(skin == "" ? "Your ordinary appearance returns." : $"GM appearance: {skin}. Fixed outfit; equipment bonuses remain unchanged.");
        return true;
    }
    public bool SanctuaryAccess { get; private set; }
    /// <summary>
    /// Revoking access while at depth 21 sends the player to depth 0 at Spawn.
    /// </summary>
    public void SetSanctuaryAccess(bool allowed)
    {
        SanctuaryAccess = allowed;
        if (!allowed && Depth == 21) { Depth = 0; Position = Spawn; CancelMove(); UpdateVision(true); }
    }
    public bool GmSanctuary()
    {
        if (Send("GmSanctuary")) return true;
        // In a shared session tester permission alone is not enough; SanctuaryAccess must also be
        // granted.
        if (!TesterEnabled || Shared != null && !SanctuaryAccess) return Fail("GM sanctuary access is required.");
        // Already there, so the saved return point is left as it was instead of being overwritten
        // with the sanctuary itself.
        if (Depth == 21) return true;
        sanctuaryReturnDepth = Depth; sanctuaryReturnPosition = Position; sanctuaryReturnSaved = true;
        return TestTravel(21);
    }
}
