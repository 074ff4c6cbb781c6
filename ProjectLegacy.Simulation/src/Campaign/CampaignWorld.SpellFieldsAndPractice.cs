/*
 * Handles ring removal and recall teleports, lists active buffs and item bonuses for display, runs
 * area spell fields and the companion on each tick, rolls rare loot, and carries out guild
 * practice, lockpick purchase and item destruction. Area spells share the Fields list: CreateField
 * fires the first pulse at once, TickChapter fires the later pulses every Turn, and each pulse
 * passes through ReceiveField for this player and, for creature-cast fields, for every other
 * shared player. Recall anchors are kept per ring slot in recallAnchors, and RemoveRing consumes
 * them. The companion in Pet acts only from TickChapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    public bool RemoveRing(int slot)
    {
        // When Send reports true the request is handled there and none of the local checks below
        // run.
        if (Send("RemoveRing", slot)) return true;
        // An equipped recall ring is refused with a message while imprisoned, before any other
        // check.
        if (Imprisoned && slot >= 0 && slot < Hero.Rings.Length && Hero.Rings[slot] == "recall-ring") return Fail("Recall cannot cross the prison wards.");
        // Silent false with no message for a dead hero, rope climbing, an out-of-range slot or an
        // empty slot.
        if (Hero.Health <= 0 || ClimbingRope || slot < 0 || slot >= Hero.Rings.Length || Hero.Rings[slot] is not { } ringId) return false;
        // Only ordinary rings need a ready hero, bag rearranging and bag room, because they go
        // back to the bag; a recall ring is destroyed instead.
        if (ringId != "recall-ring" && !InteractionReady) return false;
        if (ringId != "recall-ring" && !CanRearrangeBags()) return false;
        if (ringId != "recall-ring" && !Adventurer.Fits(Hero.Bag, ringId, 1, Hero.BagCapacity)) return Fail("Make space in your bag first.");
        // A recall ring without an anchor stays on the finger.
        if (ringId == "recall-ring" && !recallAnchors.ContainsKey(slot)) return Fail("This ring has no recall destination; it remains equipped.");
        if (recallAnchors.TryGetValue(slot, out var anchor))
        {
            // The destination must be open and free of living creatures, residents, other shared
            // players and living guards. The check comes before any state changes, so a failure
            // leaves the ring equipped.
            if (!Regions[anchor.Region].Open(anchor.Position) || Regions[anchor.Region].Mobs.Any(m => m.Alive && m.Occupies(anchor.Position)) || Regions[anchor.Region].Residents.Any(n => n.Position == anchor.Position) || Shared?.Occupied(this, anchor.Region, anchor.Position) == true || Regions[anchor.Region].Guards.Any(g => g.Health > 0 && g.Position == anchor.Position)) return Fail("Recall destination is obstructed; ring remains equipped.");
        }
        if (ringId != "recall-ring") Adventurer.Add(Hero.Bag, ringId);
        Hero.Rings[slot] = null;
        // Remove returns the anchor and consumes it. The teleport cancels movement, held and
        // warming spells and the target, refreshes vision, and plays a 0.7-long storm effect at
        // the arrival tile.
        if (recallAnchors.Remove(slot, out anchor)) { Depth = anchor.Region; Position = anchor.Position; RecallSerial++; CancelMove(); Held = Warming = null; TargetId = null; UpdateVision(false); EffectKey = "recall"; EffectIcon = "storm"; EffectIsMagic = true; EffectFrom = EffectTo = Position; EffectRemaining = .7; Log("Thunder cracks: the recall ring returns you to its anchor and shatters."); }
        Spend(ringId == "recall-ring" ? "Recalling" : "Removing ring");
        return true;
    }

    /// <summary>
    /// Remaining of -1 marks a permanent entry that comes from worn items rather than a timer.
    /// </summary>
    public IEnumerable<(string Name, string Token, double Remaining)> Buffs()
    {
        foreach (var protection in Hero.Protections.Where(p => p.Remaining > 0))
        {
            // Falls back to the name "Protection" when no catalog ability matches the protection's
            // id.
            Ability a = Catalog.Abilities.FirstOrDefault(candidate => candidate.Id == protection.Ability);
            yield return ((a?.Name ?? "Protection") + " · " + protection.Element, BuffTypeArt.Resistance(protection.Element), protection.Remaining);
        }
        if (VitalityRemaining > 0) yield return ($"Vitality blessing · +{Hero.VitalityBonus} maximum health", "effect-vitality", VitalityRemaining);
        if (EnvenomRemaining > 0) yield return ("Dagger coated", "effect-envenom", EnvenomRemaining);
        if (AfflictionRemaining > 0) yield return (AfflictionElement + " affliction", "effect-affliction", AfflictionRemaining);
        if (BalmRemaining > 0) yield return ("Balm", "effect-regeneration", BalmRemaining);
        if (WardRemaining > 0) yield return ("Ward", "effect-ward", WardRemaining);
        if (FocusRemaining > 0) yield return ("Focus", "effect-focus", FocusRemaining);
        if (EvasionRemaining > 0) yield return ("Evasion", "effect-evasion", EvasionRemaining);
        if (FireWardRemaining > 0) yield return ("Fire ward · 40% fire resistance", "effect-fire", FireWardRemaining);
        var companion = Pet;
        // The companion's remaining lifetime is shown as the buff duration.
        if (companion is { Health: > 0 }) yield return ($"{companion.Name} HP {companion.Health}", "effect-companion", companion.Remaining);
        // Rings are always included, but other gear only when it has fire resistance, resistance,
        // an attribute bonus or a spell bonus. Distinct makes an item id worn twice appear once.
        foreach (string ring in Hero.Rings.Concat(Hero.Gear.Values.Where(id => id != null && (Catalog.Items[id].FireResistance > 0 || Catalog.Items[id].Resistance > 0 || Catalog.Items[id].AttributeBonus > 0 || Catalog.Items[id].SpellBonus > 0))).Where(r => r != null).Distinct())
        {
            Item item = Catalog.Items[ring];
            if (item.Breath) yield return ("Enduring breath · protects from drowning · " + item.Name, "effect-breath", -1);
            if (item.AttributeBonus > 0) yield return ($"{item.BonusAttribute} +{item.AttributeBonus} · {item.Name}", BuffTypeArt.Attribute(item.BonusAttribute), -1);
            if (item.SpellBonus > 0) yield return ($"Spell power +{item.SpellBonus} · {item.Name}", "effect-spell-power", -1);
            if (item.FireResistance > 0) yield return ($"Fire resistance +{item.FireResistance}% · {item.Name}", "effect-fire", -1);
            if (item.Resistance > 0) yield return ($"{item.ResistElement} resistance +{item.Resistance}% · {item.Name}", BuffTypeArt.Resistance(item.ResistElement), -1);
            // Power counts as armor on any slot except the main hand.
            if (item.Power > 0 && item.Slot != "Main hand") yield return ($"Armor +{item.Power} · {item.Name}", "effect-armor", -1);
            if (ring == "recall-ring") yield return ("Recall anchor set · removing the ring recalls and destroys it", "effect-recall", -1);
        }
        // An attack recovery below 1 shows as haste, for example 0.8 gives "Weapon haste 20%".
        if (Hero.Gear["Main hand"] is { } weaponId && Catalog.Items[weaponId] is { AttackRecovery: < 1 } weapon) yield return ($"Weapon haste {1 - weapon.AttackRecovery:P0}", "effect-haste", -1);
    }

    /// <summary>
    /// Marks the effects that CreateField turns into a lingering field rather than a single hit.
    /// </summary>
    private static bool AreaSpell(Ability a) => a.Effect is Effect.FireField or Effect.IceStorm or Effect.PoisonCloud or Effect.LightningStorm or Effect.Whirlwind or Effect.Comet or Effect.WitheringField;
    private void CreateField(Ability a, Tile target, int power)
    {
        // Base power is a third of the cast power with a floor of 4 (power 9 gives 3, raised to
        // 4). Comet lands in one pulse and the others in three, with the first due one Turn after
        // casting.
        var field = new SpellField
        {
            Region = Depth,
            AbilityId = a.Id,
            Center = target,
            Power = Math.Max(4, power / 3),
            Element = a.Effect == Effect.LightningStorm ? "lightning" : a.Effect is Effect.IceStorm or Effect.Comet ? "ice" : a.Effect == Effect.WitheringField ? "death" : "fire",
            Pulses = a.Effect == Effect.Comet ? 1 : 3,
            Clock = Turn
        };
        // Comet replaces the base entirely, so power 30 gives 60.
        if (a.Effect == Effect.Comet) field.Power = power * 2;
        // Lightning takes the base and multiplies it by 1.5, rounding up: power 30 gives 10 and
        // then 15.
        if (a.Effect == Effect.LightningStorm) field.Power = (int)Math.Ceiling(field.Power * 1.5);
        // Withering takes 55% of the base with a floor of 1; power 30 gives 10, then 5.5, which
        // rounds to 6.
        if (a.Effect == Effect.WitheringField) field.Power = Math.Max(1, (int)Math.Round(field.Power * 0.55));
        // The first pulse happens immediately, so two pulses are left for TickChapter, or none for
        // a comet.
        Fields.Add(field); PulseField(field, true); field.Pulses--;
    }

    private void PulseField(SpellField field, bool initial = false)
    {
        Region map = Regions[field.Region];
        // Struck and Flash are reset each pulse, and TickChapter fades Flash back to zero.
        field.Struck.Clear(); field.Flash = .5;
        List<Tile> strike = [];
        // The strike area is the 3×3 block around the center, minus closed and combat-protected
        // tiles.
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                Tile t = new(field.Center.X + dx, field.Center.Y + dy);
                if (map.Open(t) && !map.CombatProtected(t)) strike.Add(t);
            }
        // Lightning hits a random subset of the open tiles instead: four for the wizard storm,
        // three otherwise, or fewer if fewer tiles qualify.
        if (field.Element == "lightning")
            strike = strike.OrderBy(_ => random.Next()).Take(field.AbilityId == "wizard-lightning-storm" ? 4 : 3).ToList();
        field.Struck.AddRange(strike);
        // A creature is hit if any tile of its footprint is struck, except the creature that cast
        // the field.
        foreach (var creature in map.Mobs.Where(m => m.Alive && m.Id != field.SourceId && m.Footprint().Any(strike.Contains)).ToArray())
        {
            int before = creature.Health;
            Hurt(creature, field.Power, map, field.SourceId == null, field.Element);
            // Follow-up effects apply only to survivors that actually lost health. The ice storm's
            // 2-second freeze applies only on the first pulse, while the tempest renews an
            // 8-second curse on every pulse.
            if (creature.Alive && creature.Health < before)
            {
                if (initial && field.AbilityId == "wizard-ice-storm") creature.FrozenSeconds = Math.Max(creature.FrozenSeconds, 2);
                if (field.AbilityId == "thaumaturge-tempest") creature.CurseRemaining = Math.Max(creature.CurseRemaining, 8);
            }
        }
        // Guards are damaged only by creature-cast fields.
        foreach (var guard in map.Guards.Where(g => field.SourceId.HasValue && g.Health > 0 && strike.Contains(g.Position))) guard.Health = Math.Max(0, guard.Health - field.Power);
        ReceiveField(field, strike);
        // A creature's field is also applied to every other shared player. The hero's own field
        // instead deals sparring damage to rivals standing on struck tiles, and only while the
        // field's region is the hero's current one.
        if (field.SourceId.HasValue && Shared != null) foreach (var ally in Shared.Players.Where(p => !ReferenceEquals(p, this))) ally.ReceiveField(field, strike);
        else if (field.SourceId == null && Shared != null && field.Region == Depth) foreach (var rival in Shared.Players.Where(p => !ReferenceEquals(p, this) && p.Depth == field.Region && strike.Contains(p.Position))) DealSparringDamage(rival, field.Power, field.Element);
    }

    private void ReceiveField(SpellField field, List<Tile> strike)
    {
        // The companion takes the raw field power with no mitigation.
        if (Pet is { } petTarget && petTarget.Region == field.Region && !Regions[field.Region].CombatProtected(petTarget.Position) && strike.Contains(petTarget.Position)) petTarget.Health -= field.Power;
        // The hero is spared when staff-protected, in a safe city, in another region, already
        // dead, or outside the struck tiles.
        if (!StaffProtected && !SafeCity && field.Region == Depth && Hero.Health > 0 && strike.Contains(Position))
        {
            // An active fire ward adds 40 to the resistance passed in, but only for fire fields;
            // relic mitigation is applied afterwards.
            int damage = Hero.ProtectedDamage(field.Power, field.Element, true, field.Element == "fire" && FireWardRemaining > 0 ? 40 : 0);
            damage = RelicMitigation(damage);
            int before = Hero.Health;
            // The if covers only the hostile-combat report; the health loss always happens.
            if (field.SourceId != null) Shared?.ReportHostileCombat(this); Hero.Health = Math.Max(0, Hero.Health - damage);
            // Concentration is tested against the level of the casting creature, falling back to
            // the hero's level for the hero's own fields or a vanished caster.
            CheckConcentration(damage, before, field.SourceId is { } source ? Regions[field.Region].Mobs.FirstOrDefault(m => m.Id == source)?.Level ?? Hero.Level : Hero.Level);
            HitSerial++; Engage(); Log($"{field.Element} area hits you for {damage}.");
            if (Hero.Health == 0) Die();
        }
    }

    private void TickChapter()
    {
        // Each call advances every timer by 0.05.
        FireWardRemaining = Math.Max(0, FireWardRemaining - .05);
        // The loop runs over a copy, so removing fields inside it is allowed.
        foreach (var field in Fields.ToArray())
        {
            // The hero's own fields vanish in a safe city or when centered on a combat-protected
            // tile.
            if (field.SourceId == null && (SafeCity || Regions[field.Region].CombatProtected(field.Center))) { Fields.Remove(field); continue; }
            // Rimeglass and thunderhead fields also expire by wall-clock time when an expiry is
            // set.
            if ((field.Pattern is "rimeglass" or "thunderhead") && field.ExpiresUtc != default && DateTimeOffset.UtcNow >= field.ExpiresUtc) { Fields.Remove(field); continue; }
            field.Clock -= .05; field.Flash = Math.Max(0, field.Flash - .05);
            // The small tolerance absorbs floating-point drift from repeated 0.05 subtractions.
            if (field.Clock <= .00001)
            {
                // A plain field made with three pulses fires at cast, at Turn and at 2×Turn, and
                // is removed at 3×Turn.
                if (field.Pattern is "rimeglass" or "thunderhead") Fields.Remove(field);
                else if (field.Pattern != null) TickMovingField(field);
                else if (field.Pulses <= 0) Fields.Remove(field);
                else { PulseField(field); field.Pulses--; field.Clock = Turn; }
            }
        }
        var pet = Pet;
        if (pet == null) return;
        pet.Remaining -= .05; pet.Clock -= .05; pet.TauntCooldown = Math.Max(0, pet.TauntCooldown - .05);
        // The companion is dismissed when it dies, when its time runs out, or when the hero dies.
        if (pet.Health <= 0 || pet.Remaining <= 0 || Hero.Health <= 0) { Pet = null; return; }
        // The companion acts once per Turn.
        if (pet.Clock > 0) return;
        pet.Clock = Turn;
        // After a region change the companion reappears on the hero's tile.
        if (pet.Region != Depth) { pet.Region = Depth; pet.Position = Position; }
        if (pet.Order == CompanionOrder.Stay)
        {
            // A staying companion that stands on loot within 2 tiles of the hero hands it over
            // through YieldCompanion.
            if (Distance(pet.Position, Position) <= 2 && Map.Loot.Any(p => p.Position == pet.Position)) YieldCompanion(pet.Position);
            return;
        }
        var ordered = Map.Mobs.FirstOrDefault(m => m.Id == pet.OrderedTarget && m.Alive && CanCompanionFight(pet, m) && m.Footprint().Any(Visible.Contains));
        // Under an attack order only the ordered, visible target counts. Otherwise the companion
        // picks the closest visible living creature that is within 3 tiles of the hero and
        // pursuing, winding up, casting or recovering.
        var enemy = pet.Order == CompanionOrder.Attack ? ordered : Map.Mobs.Where(m => m.Alive && CanCompanionFight(pet, m) && m.DistanceTo(Position) <= 3 && m.State is Behavior.Pursuing or Behavior.WindingUp or Behavior.Casting or Behavior.Recovering && m.Footprint().Any(Visible.Contains)).OrderBy(m => m.DistanceTo(pet.Position)).FirstOrDefault();
        // An attack order lapses to Follow once its target is gone or no longer visible.
        if (pet.Order == CompanionOrder.Attack && enemy is null)
        {
            pet.Order = CompanionOrder.Follow;
            pet.OrderedTarget = null;
        }
        // When adjacent with line of sight, the companion strikes. A surviving enemy hits back for
        // half its damage, at least 1, unless a taunt is active on it.
        if (enemy is not null && enemy.Footprint().Any(t => Distance(pet.Position, t) <= 1 && Sight(pet.Position, t)))
        {
            Hurt(enemy, pet.Power, null, true, "physical");
            if (!enemy.Alive) return;
            TryPetTaunt(enemy, pet);
            if (enemy.PetTauntRemaining <= 0) pet.Health -= Math.Max(1, enemy.Damage / 2);
            return;
        }
        // The companion routes toward a tile next to the enemy, or otherwise next to the hero but
        // off loot piles. It avoids water, lava, chasms, acid and tiles with living creatures,
        // with a search limit of 100.
        var step = RegionRoute(Map, pet.Position, t => enemy is not null ? enemy.Footprint().Any(edge => Distance(t, edge) <= 1 && Sight(t, edge)) : Distance(t, Position) <= 1 && !Map.Loot.Any(p => p.Position == t), t => Map.Open(t) && Map.At(t) is not (Ground.Water or Ground.Lava or Ground.Chasm or Ground.Acid) && !Map.Mobs.Any(m => m.Alive && m.Occupies(t)), 100);
        // The companion moves up to index 2 of the route, or to its last tile on shorter routes.
        if (step != null && step.Count > 1) pet.Position = step[Math.Min(2, step.Count - 1)];
    }

    private void RollRareLoot(Creature mob, GroundLoot pile)
    {
        // Each roll is independent, so one kill can add several items. Bosses, named bosses and
        // mid-tier named creatures of level 5 or more have a 3% lantern chance; at level 12 or
        // more, one in three of those is the everwatch lantern.
        if ((mob.Boss || mob.NamedBoss || mob.MidTierNamed) && mob.Level >= 5 && random.Next(100) < 3)
            Adventurer.Add(pile.Items, mob.Level >= 12 && random.Next(3) == 0 ? "everwatch-lantern" : "warden-lantern");
        // Per-mille chances: 100 for a boss and 8 otherwise.
        if (mob.Level >= 6 && random.Next(1000) < (mob.Boss ? 100 : 8))
            Adventurer.Add(pile.Items, new[] { "black-bastard", "starfall-staff", "gale-edge" }[random.Next(3)]);
        if (mob.Level >= 3 && random.Next(1000) < 12) Adventurer.Add(pile.Items, "recall-ring");
        if (mob.Level >= 3 && random.Next(1000) < 20) Adventurer.Add(pile.Items, "fire-ring");
        if (mob.Level >= 8 && random.Next(1000) < (mob.Boss ? 30 : 2)) Adventurer.Add(pile.Items, "scroll-wizard-comet");
        if (mob.Level >= 6 && random.Next(1000) < 3) Adventurer.Add(pile.Items, "scroll-thaumaturge-tempest");
        if (mob.Level >= 6 && random.Next(1000) < 3) Adventurer.Add(pile.Items, "scroll-wizard-lightning-storm");
        // Only non-boss creatures from a valid non-world-map spawn region roll for discovery
        // scrolls.
        if (!mob.Boss && !mob.NamedBoss && mob.SpawnRegion >= 0 && mob.SpawnRegion < Regions.Length && !Regions[mob.SpawnRegion].IsWorldMap)
        {
            // A 5% chance picks one scroll uniformly from the discoveries available at the
            // creature's level.
            var passed = Learning.DungeonDiscoveries(mob.Level);
            if (passed.Length > 0 && random.Next(100) < 5)
                Adventurer.Add(pile.Items, Learning.ScrollId(passed[random.Next(passed.Length)]));
        }
    }

    public bool CancelWarmed()
    {
        if (Send("CancelWarmed")) return true;
        // Fails only when there is no held spell, no warming spell and no warmed orb.
        if (Held == null && Warming == null && WarmedOrb == null) return Fail("You have no prepared magic to dismiss.");
        Held = Warming = null; BreakOrbConcentration(); Log("You let the gathered magic fade."); return true;
    }

    public bool DestroyInventoryItem(string item, int count, string source)
    {
        if (Send("DestroyInventoryItem", item, count, source)) return true;
        if (!InteractionReady || InCombat) return Fail("Finish your action and combat before destroying items.");
        // Non-stackable items can only be destroyed one at a time.
        if (!Catalog.Items.TryGetValue(item, out Item definition) || count < 1 || !definition.Stackable && count != 1) return Fail("Choose a valid quantity to destroy.");
        // Allowed sources are the pack and the belt, gear and ring prefixes. Bag and quest items
        // are refused, as is an equipped recall ring.
        if (!(source == "pack" || source.StartsWith("belt:") || source.StartsWith("gear:") || source.StartsWith("ring:")) || definition.Slot is "Bag" or "Quest" || source.StartsWith("ring:") && item == "recall-ring") return Fail("That item cannot be destroyed from here.");
        // A belt source names its potion after the "belt:" prefix, and that name must match the
        // item.
        if (source.StartsWith("belt:") && source[5..] != item) return Fail("That potion is not in this belt pocket.");
        if (!TryInventoryLocation(source, out var stacks, out var equipped, out string error)) return Fail(error);
        // The available count is the stack amount, or 1 when the equipped slot holds this item.
        if ((stacks != null ? stacks.GetValueOrDefault(item) : equipped == item ? 1 : 0) < count) return Fail("That item or quantity is no longer there.");
        // "gear:" and "ring:" are both five characters, so source[5..] is the gear key or the ring
        // index.
        if (stacks != null) Adventurer.Remove(stacks, item, count);
        else if (source.StartsWith("gear:")) Hero.Gear[source[5..]] = null;
        else Hero.Rings[int.Parse(source[5..])] = null;
        InventoryPlacementSerial++;
        Spend("Destroying");
        Log("Destroyed " + definition.Name + (count > 1 ? $" ×{count}." : "."));
        return true;
    }

    private bool NearPractice(string role) => Map.Residents.Any(n => n.Role == role && Distance(Position, n.Position) <= 1);

    public bool PracticeDummy()
    {
        if (Send("PracticeDummy")) return true;
        if (!Ready || !Map.InDummyRoom(Position) || !NearPractice("knight-practice-dummy")) return Fail("Stand beside a guild dummy inside the practice room when ready.");
        // The practiced skill comes from the main-hand weapon and falls back to Unarmed when the
        // weapon is missing, has no skill, or names an unknown skill.
        string weapon = Hero.Gear.GetValueOrDefault("Main hand") is { } id ? Catalog.Items[id].Skill : "Unarmed"; if (string.IsNullOrEmpty(weapon) || !Adventurer.SkillNames.Contains(weapon)) weapon = "Unarmed";
        if (Hero.SkillRating(weapon) >= GuildPracticeCap) return Fail("The dummy can teach you no more. Test your skill on real adventures.");
        if (!GameMasterMode && Hero.Endurance < 6) return Fail("Recover endurance before practicing.");
        // The if covers only the endurance cost; Spend always runs.
        if (!GameMasterMode) Hero.Endurance -= 6; Spend("Practicing");
        // The gain chance is (cap − rating) / cap. With a cap of 50 and a rating of 20, the chance
        // is 30/50, or 60%.
        if (random.Next(GuildPracticeCap) >= Hero.SkillRating(weapon)) Hero.PracticeSkill(weapon);
        Log("You practice " + weapon.ToLowerInvariant() + " on the guild dummy.");
        return true;
    }

    public bool PracticeLockbox()
    {
        if (Send("PracticeLockbox")) return true;
        if (!Ready || InCombat || !NearPractice("rogue-practice-lockbox")) return Fail("Approach the guild practice lockbox when ready.");
        int skill = Hero.SkillRating("Lockpicking"); if (skill >= GuildPracticeCap) return Fail("You have mastered this practice lock. Seek real locks to improve further.");
        if (Hero.Bag.GetValueOrDefault("lockpick") < 1) return Fail("Carry a lockpick in your pack.");
        // A broken pick is consumed, but the practice roll still happens.
        bool broke = random.NextDouble() < LockPolicy.Breakage(skill, GuildPracticeCap); if (broke) Adventurer.Remove(Hero.Bag, "lockpick", 1);
        // The gain chance works as on the dummy; the if covers only PracticeSkill, so Spend always
        // runs.
        if (random.Next(GuildPracticeCap) >= skill) Hero.PracticeSkill("Lockpicking"); Spend("Practicing lockpicking");
        Log("You work the practice lock and reset its tumblers." + (broke ? " Your lockpick breaks." : ""));
        return true;
    }

    public bool BuyGuildLockpicks(int count = 1)
    {
        if (Send("BuyGuildLockpicks", count)) return true;
        if (!InteractionReady || Hero.Class != Profession.Rogue || !Map.Residents.Any(n => n.Service == Service.Trainer && n.Class == Profession.Rogue && Distance(Position, n.Position) <= 1)) return Fail("The Rogues' Guild reserves these supplies for its own members.");
        // The quantity must be between 1 and 100, affordable, and fit in the pack.
        if (count is < 1 or > 100 || Hero.Coins < count * GuildLockpickPrice || !Adventurer.Fits(Hero.Bag, "lockpick", count, Hero.BagCapacity)) return Fail("Choose an affordable quantity and make room in your pack.");
        Hero.Coins -= count * GuildLockpickPrice; Adventurer.Add(Hero.Bag, "lockpick", count); Log($"Purchased {count} guild lockpick{(count == 1 ? "" : "s")} for {Money.Format(count * GuildLockpickPrice)}."); return true;
    }

    public bool HasMeaningfulDialogue(Resident npc)
    {
        // Dialogue counts as meaningful for any non-citizen service, for the listed story roles or
        // ignareth- roles, or for any resident who gives a quest.
        bool meaningful = npc.Service != Service.Citizen || npc.Role == "herald-storyteller" || npc.Role.StartsWith("ignareth-") ||
            npc.Role is "story" or "queen" or "winterwarning" or "mirewarning" or "greywindwarning" or "veilbinder" or "king" or "jester" or "jettison"; return meaningful || QuestCatalog.All.Any(q => q.GivenBy(npc));
    }
}
