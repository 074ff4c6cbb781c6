/*
 * Runs the eclipse king's boss fight, moves and taunts with the hero's summoned pet, handles the
 * robe quest turn-in, and serves chat, party and player-targeted spells. Public actions first call
 * Send: when a Forward delegate is attached (set by AttachReplica), the command is serialized and
 * forwarded and the local logic is skipped; otherwise Send returns false and the world resolves
 * the action itself through Shared. TickNocturneCreature is a state machine kept in creature
 * fields: an attack turn stores marker tiles and sets WindingUp, a later call in WindingUp damages
 * players on those markers and sets Recovering, and the next call returns to Pursuing. Pet taunt
 * state is also stored on the creature: TryPetTaunt sets it, TickPetTauntClock counts it down and
 * ClearPetTaunt resets it.
 */
using System.Numerics;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ProjectLegacy.Simulation.Online;
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    /// <summary>
    /// Moves a living pet off the tile the hero is about to enter, into one of the eight neighbours
    /// of that tile. Candidates must be open, unoccupied, not the hero's tile, not water, lava or
    /// ice ground, and reachable from the destination through CanWalk. Tiles without loot sort
    /// first (false orders before true), then the tile nearest the hero. If no tile qualifies, the
    /// pet stays where it is.
    /// </summary>
    private void YieldCompanion(Tile destination)
    {
        SummonedPet? pet = Pet;
        if (pet is null || pet.Health <= 0 || pet.Region != Depth || pet.Position != destination) return;
        Tile[] steps = Enumerable.Range(destination.Y - 1, 3).SelectMany(y =>
            Enumerable.Range(destination.X - 1, 3), (y, x) => new { y, x }).Select(a => new { a, tile = new Tile(a.x, a.y) }).Where(a =>
            a.tile != destination && a.tile != Position && Map.Open(a.tile) && !Occupied(a.tile) && Map.At(a.tile) is not (Ground.Water or Ground.Lava or Ground.Ice or Ground.IceCave) && CanWalk(destination, a.tile, Map.Open, t => Map.Inside(t) && Map.At(t) == Ground.Tree)).OrderBy(a => Map.Loot.Any(loot => loot.Position == a.tile)).ThenBy(a => Distance(a.tile, Position)).Select(a => a.tile).Take(1).ToArray();
        if (steps.Length != 0) pet.Position = steps[0];
    }
    /// <summary>
    /// Preserves each oathkeeper's belongings and marks it dead before removing them all. The
    /// removal happens after the loop because removing from the list while enumerating it would
    /// throw.
    /// </summary>
    void ClearNocturneOathkeepers(Region region)
    {
        foreach (Creature oath in region.Mobs.Where(m => m.NocturneSummoned))
        {
            PreserveCreatureBelongings(region, oath);
            oath.Health = 0;
            oath.State = Behavior.Dead;
        }
        region.Mobs.RemoveAll(m => m.NocturneSummoned);
    }
    /// <summary>
    /// Returns false for any other kind so the caller can use its normal AI, and true when this
    /// method has handled the creature's turn.
    /// </summary>
    bool TickNocturneCreature(Creature mob)
    {
        if (mob.Kind != "eclipseking") return false;
        mob.NocturneMarkers ??= [];
        // When evading or without a threat, the pending attack is dropped and the boss heads home.
        // Summoned oathkeepers are cleared only when it is evading.
        if (mob.Evading || !CreatureHasThreat(mob))
        {
            mob.NocturneMarkers.Clear();
            mob.NocturneAttack = null;
            if (mob.Evading) ClearNocturneOathkeepers(Map);
            if (!ContinueCreatureReturn(mob) && mob.Position != mob.Home) StepMob(mob, mob.Home);
            return true;
        }
        // A recovering or stunned boss loses only this turn, then pursues again on the next call.
        if (mob.State is Behavior.Recovering or Behavior.Stunned)
        {
            mob.NocturneMarkers.Clear();
            mob.State = Behavior.Pursuing;
            return true;
        }
        if (mob.State == Behavior.WindingUp)
        {
            // Resolves the telegraphed attack. The crescent deals physical damage and the others
            // deal arcane damage. The value passed is 128 for eclipse, 112 for stars and 94 for
            // crescent.
            string damage = mob.NocturneAttack == "crescent" ? "physical" : "arcane";
            int limit = mob.NocturneAttack == "eclipse" ? 128 : mob.NocturneAttack == "stars" ? 112 : 94;
            // Only players standing on a marker tile with line of sight to the boss are hit. The
            // list is copied first, so any changes made by the damage calls cannot affect the
            // loop.
            foreach (CampaignWorld player in IgnarethOccupants.Where(p => mob.NocturneMarkers.Contains(p.Position) && p.Sight(mob.Position, p.Position)).ToArray())
            {
                player.TakeIgnarethDamage(limit, damage, "Avaroth's " + (mob.NocturneAttack == "stars" ? "fallen stars" : mob.NocturneAttack == "crescent" ? "crescent blade" : "last eclipse"), true);
                player.Hero.PracticeSkill("Defense");
            }
            mob.State = Behavior.Recovering;
            mob.Clock = 2;
            return true;
        }
        // Attacks are chosen only within 4 tiles and in sight of the hero. Otherwise the boss
        // steps toward the hero.
        if (mob.DistanceTo(Position) > 4 || !Sight(mob.Position, Position))
        {
            mob.State = Behavior.Pursuing;
            StepMob(mob, Position);
            return true;
        }
        // Each threshold fires once, tracked by a bit in NocturnePhase. Integer math avoids
        // rounding: with MaxHealth 10000 and Health 6900, 690000 <= 700000 sets bit 1. A single
        // large hit that drops health below 35% checks both entries in the same call, so up to
        // four oathkeepers can appear at once.
        foreach ((int percent, int mask) in new[] { (70, 1), (35, 2) })
            if (mob.Health * 100 <= mob.MaxHealth * percent && (mob.NocturnePhase & mask) == 0)
            {
                mob.NocturnePhase |= mask;
                for (int summon = 0; summon < 2; summon++)
                {
                    // Searches an 11x11 square around the boss for empty, unsafe floor tiles in
                    // its sight and at least 2 tiles from every player. The nearest tile to the
                    // hero wins, with ties broken by row and then column. Cast<Tile?> makes
                    // FirstOrDefault return null instead of a default tile.
                    Tile? tile = Enumerable.Range(-5, 11).SelectMany(x => Enumerable.Range(-5, 11).Select(y => new Tile(mob.Position.X + x, mob.Position.Y + y))).Where(t => Map.Open(t) && Map.At(t) == Ground.Floor && !Map.Safe(t) && !Occupied(t) && !Map.Props.Any(p => p.Contains(t)) && IgnarethOccupants.All(p => Distance(p.Position, t) >= 2) && Sight(mob.Position, t)).OrderBy(t => Distance(t, Position)).ThenBy(t => t.Y).ThenBy(t => t.X).Cast<Tile?>().FirstOrDefault();
                    // If no tile is left, fewer than two oathkeepers are summoned.
                    if (tile is not Tile landing) break;
                    // Summons get fixed stats and drop no items, coins or experience.
                    Creature oath = Map.Spawn("hollowknight", landing.X, landing.Y, 21, "Oathkeeper of the Hollow Crown");
                    oath.NocturneSummoned = true;
                    oath.MaxHealth = oath.Health = 650;
                    oath.Damage = 55;
                    oath.Carried.Clear();
                    oath.SpawnLoot.Clear();
                    oath.Coins = 0;
                    oath.Xp = 0;
                    oath.State = Behavior.Pursuing;
                    oath.AggressionRemaining = 24;
                    oath.Clock = 2;
                }
                foreach (CampaignWorld player in IgnarethOccupants) player.Log("Avaroth calls his oathkeepers from the long night.");
            }
        // Uses the middle of the boss's footprint: a size-3 boss at (10,10) centres on (11,11).
        Tile center = new(mob.Position.X + mob.Size / 2, mob.Position.Y + mob.Size / 2);
        Tile dominant = IgnarethDirection(center, Position);
        // The post-increment cycles the attacks: sequence 0 is stars, 1 is crescent, 2 is eclipse,
        // and 3 is stars again.
        int sequence = mob.NocturneSequence++;
        string attack = sequence % 3 is 0 ? "stars" : sequence % 3 is 1 ? "crescent" : "eclipse";
        HashSet<Tile> blast = [];
        // Stars form a plus sign on the hero's tile. A hero at (20,20) gets markers at (20,20),
        // (22,20), (18,20), (20,22) and (20,18).
        if (attack == "stars") foreach (Tile star in new[] { new Tile(0, 0), new Tile(2, 0), new Tile(-2, 0), new Tile(0, 2), new Tile(0, -2) }) blast.Add(new Tile(Position.X + star.X, Position.Y + star.Y));
        else for (int y = -5; y <= 5; y++) for (int x = -5; x <= 5; x++)
        {
            // Ring is the Chebyshev distance from the centre. The crescent covers rings 2 to 4 on
            // the hero's side, where the dot product with the dominant direction is positive; for
            // direction (1,0) only x > 0 qualifies. The eclipse covers rings 3 and 4 but leaves
            // out both axes, so (3,0) is skipped.
            int Ring = Math.Max(Math.Abs(x), Math.Abs(y));
            bool In = attack == "crescent" ? Ring is >= 2 and <= 4 && x * dominant.X + y * dominant.Y > 0 : Ring is 3 or 4 && (x is not 0 && y is not 0);
            if (In) blast.Add(new Tile(center.X + x, center.Y + y));
        }
        // Markers must be open, not safe, and visible from the centre. They are sorted row by row
        // so their order is stable.
        mob.NocturneMarkers = blast.Where(t => Map.Open(t) && !Map.Safe(t) && Sight(center, t)).OrderBy(t => t.Y).ThenBy(t => t.X).ToList();
        mob.NocturneAttack = attack;
        mob.Telegraph = Position;
        mob.State = Behavior.WindingUp;
        mob.Clock = 3;
        // Only players within 8 tiles see the warning.
        foreach (CampaignWorld player in IgnarethOccupants.Where(p => mob.DistanceTo(p.Position) <= 8)) player.Log(attack == "stars" ? "Avaroth calls the fallen stars." : attack == "crescent" ? "Avaroth raises his crescent blade." : "The crown of the last eclipse darkens.");
        return true;
    }
    /// <summary>
    /// A fallen hero is refused and true is returned, so callers stop there. Each argument is
    /// serialized with its runtime type, and a null argument is serialized as object.
    /// </summary>
    bool Send(string name, params object[] args) { if (!CanActWhileFallen(name)) { Fail("Your soul must return to life before you can act."); return true; } if (Forward is null) return false; Forward(new GameCommand(0, name, args.Select(a => JsonSerializer.SerializeToElement(a, a?.GetType() ?? typeof(object))).ToArray())); return true; }
    public void AttachReplica(Action<GameCommand> send) { Forward = send; Hero.Forward = send; }
    /// <summary>
    /// A frame with another version throws before any state changes. The region at the frame's
    /// depth is replaced, and incoming items overwrite catalog entries with the same key.
    /// </summary>
    public void ApplyFrame(WorldFrame frame)
    {
        if (frame.Version != 3) throw new InvalidOperationException("Client and server versions do not match. Download the current Zennevo client.");
        // StateCodec.Apply can overwrite Selection, so it is saved first.
        Tile? selected = Selection;
        Regions[frame.Region.Depth] = frame.Region;
        foreach (KeyValuePair<string, Item> item in frame.Items) Catalog.Items[item.Key] = item.Value;
        StateCodec.Apply(this, frame.Self);
        // Keep the local selection while connected.
        if (Forward is not null) Selection = selected;
        RestoreExploration(frame.Explored);
        // Set again after the state is applied, so the hero forwards through the same delegate as
        // the world.
        Hero.Forward = Forward;
    }
    /// <summary>
    /// Returns lore text for two named residents and null for anyone else.
    /// </summary>
    static string? PaleLore(Resident npc) => npc.Name switch
    {
        "Mara / Ice Surveyor" => "My brother went below the western glacier with a crew of icecutters. They were looking for a sheltered road through Frostmere. Their ropes still hang, but no one has climbed back out. I have heard picks ringing beneath that ice at night. I would rather find his handwriting than guess whose hands are making the noise. If you mean to go down, take light, oil and friends you trust.",
        "Wizard Eiris" => "Ice remembers pressure, warmth, every winter laid upon it. The cutters broke into something older than their maps. Ilyra sent me a survey before she vanished: five depths, each colder than the last, and a sleeping shape beneath them. I can weave a little of that cold into cloth. First I need to know what became of the woman who drew those lines.",
        _ => null
    };
    /// <summary>
    /// Works on a copy of the bag, so the hero's pack is unchanged if the robe will not fit after
    /// the two scales are removed. The copy is written back only on success. Ineligibility also
    /// returns the scale message.
    /// </summary>
    string CompletePaleRobe(QuestDefinition quest)
    {
        if (!QuestEligible(quest) || Hero.Bag.GetValueOrDefault("pale-dragon-scale") < 2)
            return "Eiris needs two Ice Dragon Scales before she can begin.";
        Dictionary<string, int> bag = new(Hero.Bag);
        Adventurer.Remove(bag, "pale-dragon-scale", 2);
        if (!Adventurer.Fits(bag, "pale-robe", 1, Hero.BagCapacity)) return "Make room in your pack for the finished robe.";
        Adventurer.Add(bag, "pale-robe", 1);
        Hero.Bag.Clear();
        foreach (KeyValuePair<string, int> entry in bag) Hero.Bag.Add(entry.Key, entry.Value);
        Hero.GainExperience(quest.Experience);
        AcceptedQuests.Remove(quest.Id); CompletedQuests.Add(quest.Id);
        // The first completion counts from 0 to 1.
        QuestCompletions[quest.Id] = QuestCompletions.GetValueOrDefault(quest.Id) + 1;
        Log(quest.Name + " completed.");
        return "Eiris draws fine blue threads from the scales. Frost gathers at her wrists, then settles into the robe. 'Winter can shelter as well as kill. Remember that when you wear it.'";
    }
    public bool Chat(string message)
    {
        if (Send("Chat", message)) return true;
        if (Shared is null) return Fail("Player chat requires the online world.");
        // Control characters are stripped and the text is capped at 240 characters before
        // trimming. An empty result fails silently.
        message = new string(message.Where(c => !char.IsControl(c)).Take(240).ToArray()).Trim();
        if (message.Length == 0) return false;
        // The 750 ms cooldown is measured from the last accepted message. Rejected messages do not
        // restart it.
        if (DateTimeOffset.UtcNow < lastChat.AddMilliseconds(750)) return Fail("Please wait a moment before sending another message.");
        lastChat = DateTimeOffset.UtcNow;
        // Players at depth 21 are left out of /who and /tell.
        CampaignWorld[] players = [.. Shared.Players.Where(p => p.VisibleTo(this) && p.Depth != 21)];
        if (message.Equals("/who", StringComparison.OrdinalIgnoreCase) || message.Equals("/who all", StringComparison.OrdinalIgnoreCase))
        {
            // Only "/who" and "/who all" reach here, so a length over 4 means "all".
            bool all = message.Length > 4;
            CampaignWorld[] directory = [.. players.Where(p => all || p.Depth == Depth).OrderBy(p => p.Hero.Name)];
            Log("[Who] " + directory.Length + " adventurer(s) " + (all ? "online" : "on this map") + ".");
            foreach (CampaignWorld player in directory)
                Log((player.PublicGmRank == 255 ? "[Who GM255] " : player.PublicGmRank >= 100 ? "[Who GM] " : "[Who] ") + player.Hero.Name + " · " + player.Hero.Class + " · " + player.Map.Name);
            return true;
        }
        // The text after a group prefix goes to PartyChat, which applies its own rate limit and
        // length cap.
        foreach (string prefix in new[] { "/group ", "/party ", "/g " })
            if (message.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return PartyChat(message[prefix.Length..]);
        if (message.StartsWith("/tell ", StringComparison.OrdinalIgnoreCase))
        {
            if (Imprisoned) return Fail("You cannot send private tells while confined in prison.");
            string rest = message[6..];
            // Longer names are tried first, so with players Ann and Anna, "Anna hi" goes to Anna.
            // The name must be followed by a space.
            CampaignWorld? recipient = players.OrderByDescending(p => p.Hero.Name.Length).FirstOrDefault(p => rest.StartsWith(p.Hero.Name + " ", StringComparison.OrdinalIgnoreCase));
            if (recipient is null) return Fail("That adventurer is unavailable. Use /tell Name message.");
            string private_text = rest[(recipient.Hero.Name.Length + 1)..].Trim(); if (private_text.Length == 0) return false;
            recipient.Log("[From " + Hero.Name + "] " + private_text); Shared.SignalChat(recipient, this, "tell", private_text, ""); Shared.SignalChat(this, recipient, "tell-sent", private_text, ""); Log("[To " + recipient.Hero.Name + "] " + private_text); return true;
        }
        // Tells, /who and party chat are handled above, so a dead hero can still use them. Emotes
        // and speech are blocked.
        if (Hero.Health <= 0) return Fail("Your voice cannot reach the living. You may still send tells or speak to your fellowship.");
        if (message.StartsWith("/emote ", StringComparison.OrdinalIgnoreCase))
        {
            string emote = message[7..].Trim(); if (emote.Length == 0) return false;
            // Emotes and speech reach every shared player on the same depth within 12 tiles.
            foreach (CampaignWorld listener in Shared.Players.Where(p => p.Depth == Depth && Distance(p.Position, Position) <= 12)) listener.Log("[Emote] " + Hero.Name + " " + emote);
            return true;
        }
        if (message.StartsWith("/say ", StringComparison.OrdinalIgnoreCase)) message = message[5..].Trim();
        else if (message.StartsWith('/')) return Fail("Commands: /say, /emote text, /tell Name message, /group, /who, /who all, /bug message.");
        if (message.Length == 0) return false;
        foreach (CampaignWorld listener in Shared.Players.Where(p => p.Depth == Depth && Distance(p.Position, Position) <= 12))
        {
            listener.Log("[Say] " + Hero.Name + ": " + message);
            Shared.SignalChat(listener, this, "say", message, "");
        }
        return true;
    }
    /// <summary>
    /// With no online world, Shared is null and the action fails with a message.
    /// </summary>
    public bool PartyAction(string action, string name) => Send("PartyAction", action, name) || (Shared?.PartyCommand(this, action, name) ?? Fail("Grouping requires the online world."));
    /// <summary>
    /// Offline, or when the vote is not accepted, this returns false without a message.
    /// </summary>
    public bool PartyRoll(string id, string vote) => Send("PartyRoll", id, vote) || Shared?.Vote(this, id, vote) is true;
    public bool PartyChat(string message)
    {
        if (Send("PartyChat", message)) return true;
        Fellowship? party = Shared?.Party(this);
        if (party is null) return Fail("Join a party to use group chat.");
        // The one-second limit is checked before the text is cleaned, and the timestamp changes
        // only when the cleaned text is not empty. Messages are capped at 100 characters.
        if (DateTimeOffset.UtcNow < lastPartyChat.AddSeconds(1)) return Fail("Wait a moment before speaking again.");
        message = new string(message.Where(c => !char.IsControl(c)).Take(100).ToArray()).Trim();
        if (message.Length == 0) return false;
        lastPartyChat = DateTimeOffset.UtcNow;
        // Shared is non-null here, because the party was found through it.
        Shared!.GroupMessage(party, "[Party] " + Hero.Name + ": " + message);
        foreach (string member in party.Members)
        {
            // Members who are not online are skipped.
            CampaignWorld? companion = Shared.Player(member);
            if (companion is not null) Shared.SignalChat(companion, this, "group", message, party.Id);
        }
        return true;
    }
    /// <summary>
    /// Besides the chronicle and quest updates, this increments the depth-7 victory counter and the
    /// orc counter.
    /// </summary>
    internal void RecordPartyKill(Creature mob, int depth)
    {
        RecordChronicleVictory(mob);
        RecordQuestKill(mob, depth);
        if (depth == 7) ObservatoryVictories++;
        if (mob.Kind == "orc") OrcVictories++;
    }
    /// <summary>
    /// Dispatch order matters. Resurrection comes first. Moving-area spells on a visible target at
    /// the same depth are cast at the target's tile. Ranged harmful spells start sparring.
    /// Targeting yourself casts at your own tile. Everything else goes through the support checks
    /// below.
    /// </summary>
    public bool UseOnPlayer(string ability, string name)
    {
        if (Send("UseOnPlayer", ability, name)) return true;
        if (ability == "cleric-resurrect") return ResurrectPlayer(name);
        CampaignWorld? target = Shared?.Player(name);
        Ability? spell = Catalog.Abilities.FirstOrDefault(a => a.Id == ability);
        if (target is not null && target.Depth == Depth && target.VisibleTo(this) && spell is not null && MovingAreas.IsMoving(spell.Effect))
            return UseAbility(ability, target.Position);
        if (target is not null && spell is not null && spell.Range > 0 && !Catalog.HelpfulAbility(spell))
            return ReleaseSparringAbility(spell, target);
        if (target == this) return UseAbility(ability, Position);
        Fellowship? ownParty = target is null ? null : Shared?.Party(this);
        bool fellowship = target is not null && ownParty?.Members.Contains(target.Hero.Name) is true;
        // The target must be a party member, unless the spell is an open blessing. It must also be
        // alive, visible, at the same depth, within 6 tiles and in line of sight.
        if (target is null || !(fellowship || spell is not null && Catalog.OpenBlessing(spell)) || !target.VisibleTo(this) || target.Depth != Depth || target.Hero.Health <= 0 || Distance(Position, target.Position) > 6 || !Visible.Contains(target.Position) || !Sight(Position, target.Position)) return Fail(spell is not null && Catalog.OpenBlessing(spell) ? "Choose a living adventurer nearby, within sight." : "Choose a living companion nearby, within sight.");
        // The spell must be helpful and learned, within the hero's level, and held if it is magic.
        // The hero must also be combat ready.
        if (spell is null || !Catalog.HelpfulAbility(spell) || !CombatReady || !Hero.Learned.Contains(ability) || spell.Level > Hero.Level || (spell.Magic && Held?.Id != ability)) return Fail("Prepare a healing or protective spell first.");
        if (spell.Effect == Effect.Heal && target.Hero.Health >= target.Hero.MaxHealth) return Fail("Their health is full; your spell remains held.");
        if (spell.Effect == Effect.Protection && target.Hero.BlocksLesserProtection(spell)) return Fail("A Cleric's greater blessing already shelters them; your spell remains held.");
        if (!spell.Magic) return Fail("That technique cannot target another adventurer.");
        // From here the spell is spent: the held spell clears, the release animation runs for 0.7
        // and Magic is practised.
        Held = null; SpendCombat("Releasing", 1); EffectKey = spell.Id; EffectIcon = spell.Icon; EffectIsMagic = true; EffectFrom = Position; EffectTo = target.Position; EffectRemaining = .7; ReleaseSerial++; Hero.PracticeSkill("Magic");
        int power = Catalog.AbilityPower(Hero, spell, FocusRemaining > 0);
        switch (spell.Effect)
        {
            case Effect.Heal: target.Hero.Health = Math.Min(target.Hero.MaxHealth, target.Hero.Health + power); break;
            case Effect.Ward: target.WardRemaining = Catalog.WardDuration(spell, Turn); target.WardPower = spell.Power; break;
            case Effect.FireWard: target.FireWardRemaining = Turn * 12; break;
            case Effect.Protection: target.ApplyProtection(spell); break;
            case Effect.Focus: target.FocusRemaining = Turn * 6; break;
            // Health rises only by the increase in the bonus. Going from 10 to 20 heals 10, while
            // a lower new bonus heals nothing.
            case Effect.Vitality: int previousVitality = target.Hero.VitalityBonus; target.Hero.VitalityBonus = spell.Power + Hero.Level * 2; target.VitalityRemaining = Catalog.VitalityDuration(spell, Turn); target.Hero.Health = Math.Min(target.Hero.MaxHealth, target.Hero.Health + Math.Max(0, target.Hero.VitalityBonus - previousVitality)); break;
        }
        // Helping someone who is in combat pulls the caster into combat too.
        if (target.InCombat) Engage();
        Shared?.Support(this, target);
        Log(spell.Name + " aids " + target.Hero.Name + ".");
        target.Log(Hero.Name + " casts " + spell.Name + " on you.");
        return true;
    }
    void TryPetTaunt(Creature mob, SummonedPet pet)
    {
        // Succeeds 25% of the time. It is skipped during cooldowns, for bosses and named
        // creatures, and while the creature is mid-action or stunned.
        if (StaffProtected || pet.TauntCooldown > 0 || mob.PetTauntCooldown > 0 || mob.Boss || mob.NamedBoss || mob.MidTierNamed || mob.ReedwatchKeeper || mob.Kind is "kharzun" or "vharaxis" || mob.State is Behavior.WindingUp or Behavior.Casting or Behavior.Stunned || random.Next(100) >= 25) return;
        // The taunt lasts 4 and puts both the creature and the pet on a 12 cooldown.
        mob.PetTauntOwner = Hero.Name; mob.PetTauntRemaining = 4; mob.PetTauntCooldown = pet.TauntCooldown = 12; mob.PetAttackPending = true;
        // Turns the creature's pending attack toward the pet's tile, using the casting state for
        // casters.
        mob.Telegraph = pet.Position; mob.State = mob.Caster ? Behavior.Casting : Behavior.WindingUp;
        Log(pet.Name + " draws " + mob.Name + "'s attention.");
    }
    static void ClearPetTaunt(Creature mob)
    {
        // An attack pending from the taunt is cancelled into Recovering, but only for a living
        // creature.
        if (mob.Alive && mob.PetAttackPending) mob.State = Behavior.Recovering;
        mob.PetAttackPending = false; mob.PetTauntOwner = null; mob.PetTauntRemaining = 0;
    }
    void TickPetTauntClock(Creature mob)
    {
        // Each call subtracts 0.05, clamped at zero. A 4-second taunt takes about 80 calls, and
        // the small epsilon covers floating-point leftovers from the repeated subtraction.
        mob.PetTauntCooldown = Math.Max(0, mob.PetTauntCooldown - .05); mob.PetTauntRemaining = Math.Max(0, mob.PetTauntRemaining - .05);
        if (mob.PetTauntRemaining <= .00001 && mob.PetTauntOwner is not null) ClearPetTaunt(mob);
    }
}
