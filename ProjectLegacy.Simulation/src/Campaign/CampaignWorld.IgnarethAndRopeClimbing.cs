/*
 * Holds the volcanic-region part of the campaign world: recovering belongings after a fall, relic
 * effects on spell cost, spell power and weapon hits, a delayed fire brand that burns over time,
 * loot rolls, side effects of creature deaths with first-kill records, and quest, topic and
 * dialogue rules for the region's residents. Rope climbing is also here; StartRopeClimb checks
 * that the climb may start, records the starting state and sets the remaining climb time, and
 * RopeLanding with its helpers finds a free tile at the far end for the hero and any living pet.
 * The cooldowns and burn timers drop by 0.05 on each tick call.
 */
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    public bool CollectIgnarethRecovery(string item, int count = 1)
    {
        // When Send reports true, the method returns success at once and none of the checks below
        // run.
        if (Send(nameof(CollectIgnarethRecovery), item, count)) return true;
        if (!AtIgnarethRecovery()) return Fail("Speak beside a recovery captain to collect your belongings.");
        if (item == "coins")
        {
            if (ignarethRecoveredCoins <= 0) return Fail("There is no recovered coin waiting.");
            // Written as a subtraction so the check itself cannot overflow; a purse already near
            // long.MaxValue is refused and the stored coin stays put.
            if (Hero.Coins > long.MaxValue - ignarethRecoveredCoins) return Fail("Make room in your purse before collecting coin.");
            Hero.Coins += ignarethRecoveredCoins;
            // The whole stored sum is paid out at once, so the count argument plays no part for
            // coins.
            ignarethRecoveredCoins = 0;
            Log("The company returns your recovered coin.");
            return true;
        }
        // Creates the stored collection the first time it is used, so later calls and the removal
        // below always see a dictionary.
        Dictionary<string, int> recovered = ignarethRecoveredItems ??= [];
        // Rejects a zero or negative count, an unknown item id and a request for more than is
        // stored; for example, asking for 3 when 2 are stored fails.
        if (count < 1 || !Catalog.Items.ContainsKey(item) || recovered.GetValueOrDefault(item) < count)
            return Fail("Choose belongings waiting in your private collection.");
        // Room is checked before anything moves, so a full pack leaves the stored items untouched.
        if (!Adventurer.Fits(Hero.Bag, item, count, Hero.BagCapacity))
            return Fail("Make room in your pack; your recovered belongings will wait safely here.");
        // Taken from storage before being added to the bag, and only after both checks above have
        // passed.
        Adventurer.Remove(recovered, item, count);
        Adventurer.Add(Hero.Bag, item, count);
        Log($"Collected {Catalog.Items[item].Name} from the recovery company.");
        return true;
    }
    /// <summary>
    /// Each call removes 0.05 and stops at zero, so the cooldown of 8 set by IgnarethAbilityProc
    /// clears after 160 calls.
    /// </summary>
    private void TickIgnarethEquipment() => ignarethBrandCooldown = Math.Max(0, ignarethBrandCooldown - 0.05);

    /// <summary>
    /// Only the fireball with the staff relic worn gets cheaper, rounded up: a cost of 13 gives
    /// 11.05, which becomes 12.
    /// </summary>
    private int IgnarethManaCost(Ability ability) => ability.Id == "wizard-fireball" && Hero.WearsRelic("everburning-staff")
        ? (int)Math.Ceiling(ability.Cost * .85)
        : ability.Cost;

    /// <summary>
    /// The fireball and staff case is checked first; the heal bonus from the mace applies only
    /// outside that case. Integer division rounds down, so 47 becomes 51 with the staff and 49 for
    /// a heal with the mace.
    /// </summary>
    private int IgnarethSpellPower(Ability ability, int power) =>
        ability.Id == "wizard-fireball" && Hero.WearsRelic("everburning-staff")
            ? power * 110 / 100
            : ability.Effect == Effect.Heal && Hero.WearsRelic("emberfall-mace") ? power * 105 / 100 : power;

    /// <summary>
    /// A missing weapon gives a null skill, which falls to "physical", as does any skill not
    /// listed.
    /// </summary>
    private static string IgnarethWeaponElement(Item? weapon) => weapon?.Skill switch
    {
        "One-hand slash" or "Two-hand slash" => "slash",
        "Blunt" or "Unarmed" => "blunt",
        "Piercing" => "piercing",
        _ => "physical"
    };

    /// <summary>
    /// Adds relic fire damage after a weapon hit, then applies heat back to the hero from a damaged
    /// construct standing close by.
    /// </summary>
    private void IgnarethWeaponProc(Creature? mob)
    {
        // Only one relic counts, taken in this order, so wearing both the greatsword and the mace
        // deals 9 rather than 15.
        int fire = Hero.WearsRelic("flameforged-greatsword") ? 9
            : Hero.WearsRelic("flameforged-blade") ? 7
            : Hero.WearsRelic("emberfall-mace") ? 6
            : Hero.WearsRelic("emberfang") || Hero.WearsRelic("magmafist-wraps") ? 5
            : 0;
        // The target is checked again here because the fire damage above may already have killed
        // it.
        if (fire > 0 && mob!.Alive)
            Hurt(mob, fire, null, true, "fire");
        // The construct must be at half health or less, since Health*2 <= MaxHealth means 50 of
        // 100 qualifies but 51 does not, and within a distance of 1. The creature kind checked
        // here deals 24 and every other construct deals 12.
        if (mob!.Alive && IgnarethEncounters.Construct(mob.Kind) && mob.Health * 2 <= mob.MaxHealth && mob.DistanceTo(Position) <= 1)
            TakeIgnarethDamage(mob.Kind == "kharzun" ? 24 : 12, "fire", "Cracked molten stone", false);
    }

    /// <summary>
    /// Places a burn on a living target after certain abilities, at most once per brand cooldown.
    /// </summary>
    private void IgnarethAbilityProc(Ability ability, Creature? mob)
    {
        if (mob is not { Alive: true } || ignarethBrandCooldown > 0)
            return;
        // The scepter's focus needs a single-target magic ability with range and a death or poison
        // damage element.
        bool focus = Hero.WearsRelic("cinderbrand-scepter") && ability.Magic && ability.Range > 0 && !AreaSpell(ability) &&
                     Catalog.DamageElement(ability) is "death" or "poison";
        // The wraps give the only other way in, through the ability named "Open Palm".
        if (!focus && !(Hero.WearsRelic("magmafist-wraps") && ability.Name == "Open Palm"))
            return;
        // The cooldown is set before the burn, so a second qualifying ability right away does
        // nothing.
        ignarethBrandCooldown = 8;
        // The burn time is three times Turn, and a new brand replaces any burn already on the
        // target.
        mob.IgnarethBurnSeconds = Turn * 3;
        mob.IgnarethBurnPower = 4;
        // The hero's name is stored so that TickIgnarethBurn can find the right player in a shared
        // world.
        mob.IgnarethBurnOwner = Hero.Name;
        Log($"An ember brand clings to {mob.Name}.");
    }

    /// <summary>
    /// Counts down a creature's burn on every call and deals damage only when pulse is true.
    /// </summary>
    private void TickIgnarethBurn(Creature mob, Region region, bool pulse)
    {
        // Burns that have run out, and dead creatures, are skipped without touching the timer.
        if (mob.IgnarethBurnSeconds <= 0 || !mob.Alive) return;
        mob.IgnarethBurnSeconds = Math.Max(0, mob.IgnarethBurnSeconds - 0.05);
        if (!pulse) return;
        // The owner is found by hero name, so the search returns null when there is no shared
        // world or the branding player is absent.
        CampaignWorld? owner = Shared?.Players.FirstOrDefault(p => p.Hero.Name == mob.IgnarethBurnOwner);
        // With no shared world the damage is this world's own. When the owner is found, the owner
        // deals it through their own region at the same depth. Otherwise this world deals it with
        // the fourth argument set to false.
        if (Shared is null)
            Hurt(mob, mob.IgnarethBurnPower, region, true, "fire");
        else if (owner is not null)
            owner.Hurt(mob, mob.IgnarethBurnPower, owner.Regions[region.Depth], true, "fire");
        else
            Hurt(mob, mob.IgnarethBurnPower, region, false, "fire");
    }

    private void RollIgnarethLoot(Creature mob, GroundLoot pile)
    {
        // The relic pool grows with level: below 16 it has one relic, at 16 it has two, and at 17
        // or above it has three.
        string[] relics = mob.Level >= 17
            ? ["cinderstep-boots", "forgegrip-gloves", "glassheart-signet"]
            : mob.Level >= 16 ? ["cinderstep-boots", "forgegrip-gloves"] : ["cinderstep-boots"];
        // Local helper that puts items on the ground pile being filled.
        void Add(string item, int count) => Campaign.Adventurer.Add(pile.Items, item, count);
        if (mob.Kind == "kharzun")
        {
            // Gives a one-in-three chance of the core.
            if (random.Next(3) == 0) Add("ever-molten-core", 1);
            // The upper bound of Next is exclusive, so this gives 3 to 5 shards.
            Add("obsidian-shards", random.Next(3, 6));
            // Replaces 450 of the pile's coin with a roll of 300 to 600, never going below zero
            // first; a pile of 500 ends at 50 plus the roll.
            pile.Coins = Math.Max(0, pile.Coins - 450) + random.Next(300, 601);
            if (random.NextDouble() < .25) Add(relics[random.Next(relics.Length)], 1);
        }
        else if (mob.Kind == "vharaxis")
        {
            Add("vharaxis-hide", 1);
            if (random.NextDouble() < .25) Add("wyrm-ember-fang", 1);
            // This kind always drops one relic, unlike the chance-based drops elsewhere.
            Add(relics[random.Next(relics.Length)], 1);
            // Same replacement as above at a larger scale: 2400 is removed and 1800 to 3000 is
            // added.
            pile.Coins = Math.Max(0, pile.Coins - 2400) + random.Next(1800, 3001);
        }
        else
        {
            // The checks below are independent, so a creature can match several of them and drop
            // more than one material.
            if (mob.Kind.Contains("salamander") && random.NextDouble() < .45) Add("salamander-scales", 1);
            if (IgnarethEncounters.Construct(mob.Kind) && random.NextDouble() < .4) Add("obsidian-shards", 1);
            if (mob.Kind is "ignareth-drakeling" or "ignareth-elder" && random.NextDouble() < .5) Add("drakeling-scales", 1);
            if (random.NextDouble() < .03) Add(relics[random.Next(relics.Length)], 1);
        }
    }

    private void IgnarethDeath(Creature mob, Region region, bool credited)
    {
        // An elemental's death leaves a burst hazard over its own tile and the eight around it.
        // Tiles that are not open are filtered out, so near walls the hazard covers fewer than
        // nine tiles.
        if (mob.Kind == "ignareth-elemental")
            region.IgnarethHazards.Add(new IgnarethHazard
            {
                Tiles = [.. Enumerable.Range(-1, 3).SelectMany(x => Enumerable.Range(-1, 3).Select(y => new Tile(mob.Position.X + x, mob.Position.Y + y))).Where(region.Open)],
                Power = 90,
                Kind = "burst",
                WarningSeconds = 2
            });
        // Only major creature kinds go on to clear minions and record first kills.
        if (!IgnarethEncounters.Major(mob.Kind)) return;
        // ToArray takes a snapshot so minions can be removed from region.Mobs while looping.
        foreach (Creature minion in region.Mobs.Where(m => m.IgnarethSummoned).ToArray())
        {
            // Belongings are kept before the minion is zeroed and removed.
            PreserveCreatureBelongings(region, minion);
            minion.Health = 0;
            region.Mobs.Remove(minion);
        }
        // A first kill is recorded only once per creature kind per region, and not when the kill
        // was uncredited, staff-protected or touched by a GM.
        if (!credited || StaffProtected || mob.IgnarethGmTouched || region.IgnarethFirstKills.ContainsKey(mob.Kind)) return;
        // Without a shared world the hero alone gets the credit; an empty participant list records
        // nothing.
        string[] participants = Shared?.IgnarethKillParticipants(mob, region.Depth) ?? [Hero.Name];
        if (participants.Length == 0) return;
        IgnarethFirstKill credit = new(mob.Name, DateTimeOffset.UtcNow, participants);
        region.IgnarethFirstKills[mob.Kind] = credit;
        // The same record is stored on the region and queued for notice in the shared world.
        Shared?.IgnarethFirstKillNotices.Enqueue(credit);
        Log($"First recorded victory: {string.Join(", ", participants)} — {mob.Name}.");
    }

    /// <summary>
    /// Each quest reports progress of 0 or 1 from a bag item or a story flag; any unknown id
    /// reports 0.
    /// </summary>
    private int IgnarethQuestProgress(string id) => id switch
    {
        "ignareth-lost-locket" => Hero.Bag.GetValueOrDefault("dagny-locket") > 0 ? 1 : 0,
        "ignareth-road" => StoryFlags.Contains("ignareth:visited") ? 1 : 0,
        "ignareth-forge" => StoryFlags.Contains("ignareth:forged-weapon") ? 1 : 0,
        "ignareth-wyrm" => StoryFlags.Contains("ignareth:vharaxis-killed") ? 1 : 0,
        _ => 0
    };

    /// <summary>
    /// Builds the conversation options for a resident from its role, the hero's bag, story flags
    /// and level. Several roles can add options in turn.
    /// </summary>
    private IEnumerable<ConversationTopic> IgnarethTopics(Resident npc)
    {
        if (npc.Role is "ignareth-smith")
        {
            // The forge option appears only while some recipe is available.
            if (IgnarethAvailableRecipes.Any()) yield return new("ignareth-open-forge", "Commission work at the forge");
            yield return new("ignareth-mountain", "Emberhollow and the mountain");
            yield return new("ignareth-ropes", "The ropes above the village");
            yield return new("ignareth-guardian", "The guardian in the forge");
            yield return new("ignareth-dragon", "The breathing in the crater");
            // Holding the item, or having shown it once and set the flag, keeps this topic open
            // after the item is used up.
            if (Hero.Bag.GetValueOrDefault("ever-molten-core") > 0 || StoryFlags.Contains("ignareth:core")) yield return new("ignareth-core", "Show the Ever-Molten Core");
            if (StoryFlags.Contains("ignareth:forged-weapon")) yield return new("ignareth-forged", "The fire within my weapon");
            if (Hero.Bag.GetValueOrDefault("vharaxis-hide") > 0 || StoryFlags.Contains("ignareth:hide")) yield return new("ignareth-hide", "Show the wyrm's hide");
            if (StoryFlags.Contains("ignareth:forged-hide")) yield return new("ignareth-armor", "Your finest work");
        }
        if (npc.Role is "ignareth-bard" or "ignareth-survivor") yield return new("ignareth-directions", "Rumors of the mountain road");
        if (npc.Role is "ignareth-bard" && StoryFlags.Contains("ignareth:vharaxis-killed")) yield return new("ignareth-ballad", "Tell Maela of the returning expedition");
        // Below level 13 the topic still appears; the reply text depends on whether the quest is
        // already done.
        if (npc.Role is "ignareth-survivor" && Hero.Level >= 13) yield return new("ignareth-locket", CompletedQuests.Contains("ignareth-lost-locket") ? "A quiet drink" : "What did you leave behind?");
        if (npc.Role is "ignareth-recovery")
        {
            yield return new("ignareth-open-recovery", "Retrieve or collect my belongings");
            yield return new("ignareth-recovery-rules", "Your fee and the belongings you can recover");
        }
    }

    /// <summary>
    /// The forge quest needs the core, whether held, shown or already forged. The wyrm quest needs
    /// the forged weapon, the kill or the hide. Every other quest is always eligible.
    /// </summary>
    private bool IgnarethQuestEligible(QuestDefinition q) => q.Id switch
    {
        "ignareth-forge" => Hero.Bag.GetValueOrDefault("ever-molten-core") > 0 || StoryFlags.Contains("ignareth:core") || StoryFlags.Contains("ignareth:forged-weapon"),
        "ignareth-wyrm" => StoryFlags.Contains("ignareth:forged-weapon") || StoryFlags.Contains("ignareth:vharaxis-killed") || Hero.Bag.GetValueOrDefault("vharaxis-hide") > 0,
        _ => true
    };

    /// <summary>
    /// The flag is set only when the kill happens in the stated region; the same creature kind
    /// killed elsewhere sets nothing.
    /// </summary>
    private void RecordIgnarethKill(Creature mob, int region)
    {
        if (region == 30 && mob.Kind == "vharaxis") StoryFlags.Add("ignareth:vharaxis-killed");
        if (region == 29 && mob.Kind == "kharzun") StoryFlags.Add("ignareth:kharzun-killed");
    }
    private bool InspectIgnarethKeepsake(StorySite site)
    {
        // Returns true without doing anything for any other site, or when the quest is not
        // accepted, already complete or the locket is already held. This keeps the pickup from
        // repeating.
        if (site.Id != "ignareth-locket" || !AcceptedQuests.Contains("ignareth-lost-locket") ||
            CompletedQuests.Contains("ignareth-lost-locket") || Hero.Bag.GetValueOrDefault("dagny-locket") > 0) return true;
        // With a full pack the locket stays, and inspecting again later can still pick it up.
        if (!Adventurer.Fits(Hero.Bag, "dagny-locket", 1, Hero.BagCapacity)) return Fail("Dagny's locket is here. Make room in your pack before taking it.");
        Adventurer.Add(Hero.Bag, "dagny-locket", 1);
        Log("A small silver locket lies beneath the blue cup. You recognize the dent Dagny described.");
        return true;
    }

    private string? IgnarethDialogue(Resident npc, string id)
    {
        if (npc.Role is "ignareth-smith")
        {
            // Any dialogue with the smith marks the region as visited, which satisfies the road
            // quest.
            StoryFlags.Add("ignareth:visited");
            // Flags are set only when the item is in the bag at the time the topic is asked.
            if (id is "ignareth-core" && Hero.Bag.GetValueOrDefault("ever-molten-core") > 0) StoryFlags.Add("ignareth:core");
            if (id is "ignareth-hide" && Hero.Bag.GetValueOrDefault("vharaxis-hide") > 0) StoryFlags.Add("ignareth:hide");
            return id switch
            {
                "story" => StoryFlags.Contains("ignareth:forged-hide") ? "There you are. How's my finest work holding up? The armor, I mean. You still look dreadful."
                    : "Close the door behind you. The mountain's been trying to come inside for forty years. Balms on the shelf. Oil below. Rings in the iron box. Count your supplies before you leave; bravery weighs nothing and buys less. You've come through the ice, then. Most sensible folk take that first breath of hot air and turn around.",
                "ignareth-mountain" => "Ignareth was burning before Emberhollow had a name. The smiths settled here because they found a fire no winter could steal. They warmed their houses with it. Fed their forges with it. In time, they began speaking as though the mountain belonged to them. Walk through the village. You'll see how that argument ended.",
                "ignareth-ropes" => "Salamander silk, wound around iron thread. The old smiths made it for tending furnaces. Fire tightens the weave. The houses fell. The bridges burned. Those ropes stayed. Check the anchor before you climb. The rope may outlive the mountain; the beam holding it might not outlive you. Leave fighting behind before you climb, and don't overload yourself.",
                "ignareth-guardian" => "There's something walking in the great forge above the terraces. Kharzun, they called it. Built to keep the furnaces and protect the workers. When the mountain broke into the hall, the guardian shut the doors. The doors are gone now. It's still keeping watch. No one I've spoken to has seen it fall.",
                "ignareth-dragon" => StoryFlags.Contains("ignareth:forged-weapon") ? "I've spent half my life warning people away from that forge. You've made a difficult habit of mine look foolish. There's another drawing in the book. Armor worked from the old wyrm's hide. My family never made it. They never had the chance. If you go higher, take companions. I would rather remain an unremarkable smith than forge something in your memory."
                    : "Above the forge is the throat. Above good sense, too. Vharaxis lies there. Older than the village. Older, perhaps, than the mountain's name. Listen between the eruptions. Sometimes the rumble takes a breath. That's when I come indoors.",
                "ignareth-core" => "Whoa—hold still. No. Not on the wood. Here. On the anvil. That light… it hasn't dimmed? My grandfather drew something like this in a book I thought was mostly lies. Halbrand wasn't always a shopkeeper's name. My people kept Emberhollow's furnaces. I may be the last person alive who knows what you're holding. Bring me twelve salamander scales, ten sound obsidian shards and forty-five gold for the work. Choose carefully. One heart will make one weapon.",
                "ignareth-forged" => "The core isn't fuel. Fuel is used up. This is a piece of the mountain remembering how to burn. The smiths put that memory inside their guardian, and it kept its promise long after they died. Now it has another. Take it. Mind where you set it down.",
                "ignareth-hide" => "…Let me shut the door. I thought I would laugh if someone ever brought this here. There's a page missing from the village records. My family kept it. The smiths didn't only borrow the dragon's fire—they tried to bind him beneath their furnaces. When he broke their chains, Emberhollow burned. His fire still lives in this hide. I can work it into something that shelters a life instead of feeding a furnace. One hundred and seventy-five gold. Tell me how you fight. I'll make it to fit.",
                "ignareth-armor" => "My ancestors made a prison for a living fire. We've made protection from it. A small improvement. A few thousand years late. Go home once in a while. Let someone be glad to see you.",
                _ => null
            };
        }
        // The switch arms are tried in order, so the level-gated reply must come before the
        // general one for the same id.
        if (npc.Role is "ignareth-bard") return id switch
        {
            "story" => "Do you know why the northern songs put a drum beneath the verse? They say it is the sound of Ignareth. A mountain that has burned so long that kingdoms have risen, vanished, and been forgotten while the same fire watched. There was a village on its flank. Emberhollow. Smiths who could teach iron to remember a flame. Their guardian still walks an empty forge. Their ropes still hang above the ashes. And in the mountain's throat, a red wyrm dreams with his eyes open. A fine story. Which is why I worry about how many details agree.",
            "ignareth-directions" when Hero.Level < 13 => "There may be a great adventure in that song, when you are more seasoned. For now, let it be a story by a warm hearth. They say the ice beyond Greywind sometimes melts without sunlight.",
            "ignareth-directions" => "A traveller out of Greywind swore the far ice was melting where no sunlight fell. He spoke of warm breath beneath the stone, and a lone hearth on the other side. Perhaps it was drink. Yet the older verses speak of the same thing.",
            "ignareth-ballad" => "Torvin sent a letter. Three lines. I've never seen so many ink blots. Sit down. Please. Start before the roar. Tell me what the mountain sounded like when he fell. I've sung about people who never came home for years. Let me get a returning one right.\n\nThey climbed where winter lost its name,\nThrough empty hearth and living flame.\nThe mountain roared; they answered still—\nAnd carried dawn beneath the hill.",
            _ => null
        };
        // Checked before the switch so that low-level heroes get this reply for the locket topic
        // whatever state the quest is in.
        if (npc.Role is "ignareth-survivor" && id is "ignareth-locket" && Hero.Level < 13) return "There is something I may ask of you when you are more seasoned. For now, sit and hear a story. The mountain can wait.";
        if (npc.Role is "ignareth-survivor") return id switch
        {
            "story" when !CompletedQuests.Contains("ignareth-lost-locket") => "See this eyebrow? No, you don't. Exactly. There were lizards up there that spat like angry kettles. Houses full of things chewing the furniture. Ground that breathed under your boots. I fought a dragon the size of the inn. …Saw one. From a distance. Ran before it saw me.",
            "story" => "Still got both eyebrows? Good. Sit. Tell me something true.",
            "ignareth-locket" when CompletedQuests.Contains("ignareth-lost-locket") => "That's hers. I'd forgotten how small it was. …Thank you for bringing her home. Take the ring. I'm finished proving anything to that mountain.",
            "ignareth-locket" => "Lost something in a house below the first climb. Split chimney. Blue cup painted beside the door, if the ash hasn't taken it. Silver locket. Little dent near the hinge. My wife said I'd lose my head if it wasn't tied on. Turned out I could keep the head and lose the important bit. Bring it back. I've a band that kept some of the heat off me. It should go to someone with a better reason to be there.",
            "ignareth-directions" when Hero.Level < 13 => "No. Not yet. Get a few more roads under your boots before chasing that mountain. I can tell you stories; I will not send you after them.",
            "ignareth-directions" => "Somewhere past Greywind, I remember cold stone sweating warm water. Could not tell you the turns now. I followed that breath and found a little hearth beyond the dark. Wish I had stayed by it.",
            _ => null
        };
        if (npc.Role is "ignareth-recovery") return id switch
        {
            "story" => "Sable. I know where the ash lies deep enough to swallow footsteps. If you leave something of yourself on this mountain, I can bring back the things the creatures haven't taken. Torvin asks me how I do it. I ask him how he still has eyebrows. We leave each other's business alone.",
            "ignareth-recovery-rules" => "I travel the far ridge, the Thawing Vein and Ignareth. Nowhere else. Once you've reached this outpost, a fall anywhere on that journey brings you back to our clearing. Before your first arrival, the road still leads home to Asterfall. My quote is for one fallen pack and only what's still there; another traveller or beast may have taken something already. Belongings decay after a day, so don't leave it too late. I accept banked coin first, then your purse. After collection, your things wait safely with me until you have room. Nothing comes back twice, and no fee is taken for an empty recovery.",
            _ => null
        };
        // Any role or id not handled above returns null.
        return npc.Role is "ignareth-innkeeper" && id is "story" ? "Welcome to The Copper Kettle. Leave your wet cloak by the stove and your tallest stories with Maela. Dagny has the next table; be gentle if you ask about the mountain. There are clean blankets in the alcove and a door that shuts against the wind. Asterfall keeps its hearths for the people who come home." : null;
    }
    /// <summary>
    /// Time left on the current climb; StartRopeClimb sets it to 2, and any positive value counts
    /// as climbing.
    /// </summary>
    public double RopeClimbRemaining { get; private set; }
    public bool ClimbingRope => RopeClimbRemaining > 0;

    public bool StartRopeClimb()
    {
        // As in the recovery method, success from Send ends the call before any local checks.
        if (Send(nameof(StartRopeClimb))) return true;
        RopeLink? rope = Map.RopeAt(Position); if (rope is null) return Fail("Stand at the hanging rope to begin the climb.");
        if (ClimbingRope) return Fail("You are already climbing.");
        if (Hero.Health <= 0 || !Ready || Warming is not null) return Fail("Finish your action before taking the rope.");
        if (InCombat || RopePursued()) return Fail("Break pursuit and leave combat before climbing.");
        if (Encumbered) return Fail("Lighten your load before trusting your weight to the rope.");
        // The climb is refused up front if no tile near the far end is free for the hero and, if
        // alive, the pet.
        if (RopeLanding(rope) is null) return Fail("The other end of the rope is crowded. Wait for room to land.");
        // The starting tile, region and health are recorded before the climb begins.
        ropeClimbAnchor = Position; ropeClimbRegion = Depth; ropeClimbHealth = Hero.Health; RopeClimbRemaining = 2;
        // The cooldown is raised to at least the 2 of climb time, and movement, any held state and
        // warming are cleared.
        Cooldown = Math.Max(Cooldown, 2); Action = "Climbing"; CancelMove(); Held = null; Warming = null;
        Log($"{rope.Name}{(Map.PaleGlacier ? ". Frost falls from the rope as you test its timber anchor." : ". The salamander-silk rope strains against its iron anchor.")}");
        return true;
    }
    /// <summary>
    /// Counts as pursued only for a living mob that is chasing, returning, recovering or still has
    /// pursuit time, within range and with line of sight. The range is at least 10, so a mob with
    /// awareness 6 still counts at 10.
    /// </summary>
    private bool RopePursued() => Map.Mobs.Any(m => m.Alive &&
        (m.State is Behavior.Pursuing or Behavior.Returning or Behavior.Recovering || m.PursuitRemaining > 0) &&
        Distance(m.Position, Position) <= Math.Max(10, m.AwarenessRadius) && Sight(m.Position, Position));
    /// <summary>
    /// Breadth-first search outward from the rope's destination, so the nearest acceptable tile by
    /// steps is returned first.
    /// </summary>
    private Tile? RopeLanding(RopeLink rope)
    {
        Region region = Regions[rope.DestinationRegion];
        Queue<Tile> frontier = new(); HashSet<Tile> seen = [rope.Destination];
        frontier.Enqueue(rope.Destination);
        while (frontier.TryDequeue(out Tile at))
        {
            // Only open, non-hazard tiles within distance 3 are accepted or expanded. The search
            // never crosses water, lava or vents, so a free tile behind them is not found.
            if (region.Open(at) && region.At(at) is not (Ground.Water or Ground.Lava or Ground.AshBuried or Ground.AshburstVent) &&
                Distance(at, rope.Destination) <= 3)
            {
                // A tile that is occupied still expands the search. With a living pet, a tile is
                // used only if an adjacent tile is also free for the pet.
                if (RopeTileFree(region, at) && (Pet is not { Health: > 0 } || RopePetLanding(region, at) is not null))
                    return at;
                foreach (Tile neighbour in new Tile[] { new(at.X-1,at.Y),new(at.X+1,at.Y),new(at.X,at.Y-1),new(at.X,at.Y+1) })
                    if (seen.Add(neighbour)) frontier.Enqueue(neighbour);
            }
        }
        // Null when every reachable tile is taken, which StartRopeClimb reports as a crowded
        // landing.
        return null;
    }
    /// <summary>
    /// A tile is free when it is open, not a hazard ground type, and not taken by a shared-world
    /// player, a living mob, a resident, a living guard or another player's living pet at the same
    /// depth.
    /// </summary>
    private bool RopeTileFree(Region region, Tile at) => region.Open(at) && region.At(at) is not (Ground.Water or Ground.Lava or Ground.AshBuried or Ground.AshburstVent) &&
        (Shared?.Occupied(this, region.Depth, at) != true) &&
        region.Mobs.All(m => !m.Alive || !m.Occupies(at)) && region.Residents.All(n => n.Position != at) &&
        region.Guards.All(g => g.Health <= 0 || g.Position != at) && Shared?.Players.Any(p => p != this && p.Pet is { Health: > 0 } e && e.Region == region.Depth && e.Position == at) != true;
    /// <summary>
    /// Picks one of the four neighbours for the pet, preferring tiles without loot. OrderBy keeps
    /// the original order among ties, so west is chosen before east when both are bare. Converting
    /// to Tile? makes an empty result come back as null.
    /// </summary>
    private Tile? RopePetLanding(Region region, Tile owner) => new Tile[]
    {
        new(owner.X - 1, owner.Y), new(owner.X + 1, owner.Y), new(owner.X, owner.Y - 1), new(owner.X, owner.Y + 1)
    }.Where(t => RopeTileFree(region, t)).OrderBy(t => region.Loot.Any(l => l.Position == t) ? 1 : 0).Select<Tile, Tile?>(t => t).FirstOrDefault();
}
