
/*
 * Runs GM teleport and heal commands, player-versus-player sparring, and the Ignareth mountain's
 * environmental hazards and creature attack patterns. Each public command first offers itself to
 * `Send`, and if that reports the call as handled it returns true without acting locally. Sparring
 * attacks and abilities both end in `DealSparringDamage`, which repeats the sparring-room check.
 * Ignareth creatures work in a cycle: `TickIgnarethCreature` picks an attack, `MarkIgnarethAttack`
 * marks the tiles it will hit and winds the creature up, and on a later tick those tiles are
 * resolved against whoever is standing on them, through `TakeIgnarethDamage`.
 */
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
public bool GmReturn()
{
    if (Send(nameof(GmReturn)))
        return true;
    // Needs a saved sanctuary return point and staff rank 25 or higher. The flag is cleared at the
    // end, so each saved point can be returned to only once.
    if (Imprisoned || !TesterEnabled || StaffRank < 25 || !sanctuaryReturnSaved)
        return Fail("No authorized return location is available.");
    Depth = sanctuaryReturnDepth;
    Position = sanctuaryReturnPosition;
    FindOnlineLanding();
    CancelMove();
    // Clears any held spell and warming state, so nothing carries over across the jump.
    Held = Warming = null;
    UpdateVision(true);
    sanctuaryReturnSaved = false;
    Log("[GM] Returned to your previous location.");
    return true;
}

public bool GmSummon(string name)
{
    if (Send(nameof(GmSummon), name))
        return true;
    if (!TesterEnabled || Imprisoned)
        return Fail("GM access required outside confinement.");
    CampaignWorld? target = Shared?.Player(name);
    if (target is null || target == this)
        return Fail("Choose an online character by name.");
    if (!ForceAllowed(target))
        return Fail("You cannot summon a staff member of equal or higher rank.");
    // Depth 21 admits only targets with sanctuary access. At depth 22 the target is imprisoned on
    // arrival; at any other depth the summon frees them.
    if (Depth == 21 && !target.SanctuaryAccess)
        return Fail("Only authorized GMs can enter the sanctuary.");
    if (Depth == 22)
        target.Imprison();
    else
        target.Imprisoned = false;
    target.Depth = Depth;
    target.Position = Position;
    target.FindOnlineLanding();
    target.CancelMove();
    target.Held = target.Warming = null;
    target.UpdateVision(true);
    target.Log($"[GM] {Hero.Name} summoned you.");
    Log($"[GM] Summoned {target.Hero.Name}.");
    return true;
}

public bool GmHeal(string name, int creatureId)
{
    if (Send(nameof(GmHeal), name, creatureId))
        return true;
    if (!TesterEnabled || Imprisoned)
        return Fail("GM access required outside confinement.");
    if (name.Length>0)
    {
        // If no shared world exists, or the name is not found there, the GM can still heal
        // themself by their own hero name.
        CampaignWorld? target = Shared?.Player(name) ?? (name==Hero.Name ? this : null);
        if (target is null || target.Depth != Depth || !Visible.Contains(target.Position) || target.Hero.Health <= 0)
            return Fail("Choose a living, visible target.");
        target.Hero.Health = target.Hero.MaxHealth;
        Log($"[GM] Healed {target.Hero.Name}.");
        return true;
    }
    // An empty name switches to creature healing by id. A creature counts as visible when any tile
    // of its footprint is visible, so large creatures qualify when only partly in view.
    Creature? mob = Map.Mobs.FirstOrDefault(m => m.Id == creatureId && m.Alive && m.Footprint().Any(Visible.Contains));
    if (mob is null)
        return Fail("Select a living player or creature first.");
    mob.Health = mob.MaxHealth;
    Log($"[GM] Healed {mob.Name}.");
    return true;
}

    void RollHumanoidSupplies(Creature mob, GroundLoot pile)
    {
        if (!mob.Humanoid) return;
        // Maps each humanoid kind to a starter weapon id; kinds not listed get no weapon but can
        // still roll the extra drops below.
        string? weapon = mob.Kind is "archer" or "bonearcher" ? "worn-bow" :
            mob.Kind == "hobgoblin" ? "worn-spear" :
            mob.Kind is "snowgoblin" or "orc" ? "chipped-axe" :
            mob.Kind is "bandit" or "ironwarden" or "frostking" or "skeleton" or "rotguard" or "hollowknight" or "eclipseguard" or "drownedcaptain" ? "rusty-sword" :
            mob.Kind is "mirewitch" or "frostcultist" or "cultist" ? "spent-staff" : null;
        // The weapon is added only if the pile holds no main-hand item yet, so a pile never gets a
        // second main-hand weapon from this roll.
        if (weapon is not null && !pile.Items.Keys.Any(id => Catalog.Items[id].Slot == "Main hand")) Adventurer.Add(pile.Items, weapon);
        // The balm (6%) and lantern-oil (4%) rolls are independent, so one pile can get both.
        if (random.NextDouble() < 0.06) Adventurer.Add(pile.Items, "balm");
        if (random.NextDouble() < 0.04) Adventurer.Add(pile.Items, "lantern-oil");
    }
    
    /// <summary>
    /// Both sides must be distinct online players at the same depth, each inside the sparring room,
    /// alive, not hidden and not imprisoned. Any one failed condition makes every sparring action
    /// refuse.
    /// </summary>
    public bool CanSparWith(CampaignWorld other) => other != this && Shared?.Players.Contains(other)==true &&
        Depth == other.Depth && Map.InSparringRoom(Position) && other.Map.InSparringRoom(other.Position) &&
        Hero.Health > 0 && other.Hero.Health > 0 && !HiddenFromPlayers && !other.HiddenFromPlayers &&
        !Imprisoned && !other.Imprisoned;

public bool AttackPlayer(string name)
{
    if (Send(nameof(AttackPlayer), name)) return true;
    CampaignWorld? other = Shared?.Player(name);
    if (other is null || !CanSparWith(other))
        return Fail("Both adventurers must be inside the sparring room to fight.");
    if (!CombatReady || Distance(Position, other.Position) > Hero.WeaponRange || !Visible.Contains(other.Position) || !Sight(Position, other.Position))
        return Fail("Approach your opponent and wait for your action.");
    // Game master mode skips both the endurance check and the cost of 6.
    if (!GameMasterMode && Hero.Endurance < 6)
        return Fail("Not enough endurance.");
    Item? weapon = Hero.Gear.GetValueOrDefault("Main hand") is { } weaponId ? Catalog.Items[weaponId] : null;
    if (!GameMasterMode) Hero.Endurance -= 6;
    BreakOrbConcentration();
    SpendCombat("Sparring", weapon?.AttackRecovery ?? 1);
    Engage();
    other.Engage();
    Face(other.Position);
    Hero.PracticeSkill("Weapons");
    EffectKey = "weapon-strike"; EffectIcon = "swordskill"; EffectIsMagic = false;
    EffectFrom = Position; EffectTo = other.Position; EffectRemaining = .25; ReleaseSerial++;
    int roll = random.Next(1, 21);
    // Martial artists and rogues hit with Dexterity; every other class uses Strength.
    int attribute = Hero.Modifier(Hero.Class is Profession.MartialArtist or Profession.Rogue ? Attribute.Dexterity : Attribute.Strength);
    // A natural 1 always misses and a natural 20 always hits. Otherwise the total must reach the
    // target's armor, e.g. roll 11 + mod 3 + 2 + level 6/3 = 2 + proficiency 1 + stance 0 = 19,
    // which hits armor 19.
    if (roll != 1 && (roll == 20 || roll + attribute + 2 + Hero.Level / 3 + Hero.Proficiency("Weapons") + Hero.StanceAccuracy >= other.Hero.Armor))
    {
        // A negative attribute modifier lowers accuracy above but never lowers damage; Focus adds
        // a flat 8.
        int power = Hero.WeaponPower + Math.Max(0, attribute) + Hero.Level + random.Next(1, 7) + (FocusRemaining > 0 ? 8 : 0);
        // The stance percent is applied with integer division before the critical doubling. For
        // example, power 23 with stance 10 gives 23*110/100 = 25, and a natural 20 makes it 50.
        DealSparringDamage(other, (power * (100 + Hero.StanceDamagePercent)/100) * (roll == 20 ? 2 : 1), "physical");
    }
    else { Log($"Your attack misses {other.Hero.Name}."); other.Log($"{Hero.Name} misses you."); }
    return true;
}

bool ReleaseSparringAbility(Ability ability, CampaignWorld other)
{
    if (!CanSparWith(other))
        return Fail("Both adventurers must be inside the sparring room to fight; your spell remains held.");
    // A magic ability must be the spell currently held. Magic releases cost no endurance here;
    // techniques pay their cost unless game master mode is on.
    if (!CombatReady || !Hero.Learned.Contains(ability.Id) || ability.Level > Hero.Level ||
        (ability.Magic && Held?.Id != ability.Id) || Distance(Position, other.Position) > ability.Range ||
        !Visible.Contains(other.Position) || !Sight(Position, other.Position))
        return Fail("Your ability or opponent is not ready or in range.");
    if (ability.Effect == Effect.TurnUndead)
        return Fail("Turn Undead cannot harm a living adventurer.");
    if (!GameMasterMode && !ability.Magic && Hero.Endurance < ability.Cost)
        return Fail("Not enough endurance.");
    // The held spell is consumed only after every check has passed, so a refused release keeps it
    // held.
    if (ability.Magic) Held = null; else if (!GameMasterMode) Hero.Endurance -= ability.Cost;
    SpendCombat(ability.Magic ? "Releasing" : "Technique");
    Hero.PracticeSkill(ability.Magic ? "Magic" : "Weapons");
    EffectKey = ability.Id; EffectIcon = ability.Icon; EffectIsMagic = ability.Magic;
    EffectFrom = Position; EffectTo = other.Position; EffectRemaining = .7; ReleaseSerial++;
    Face(other.Position); Engage(); other.Engage();
    int raw = Catalog.AbilityPower(Hero, ability, FocusRemaining > 0);
    // Comet doubles the raw power before wards are subtracted.
    int damage = ability.Effect == Effect.Comet ? raw * 2 : raw;
    int dealt = DealSparringDamage(other, damage, Catalog.DamageElement(ability));
    // Drain heals a fifth of the health actually removed, rounded down and capped at maximum
    // health. Dealing 23 heals 4; a staff-protected target yields 0 and heals nothing.
    if (ability.Effect == Effect.Drain)
        Hero.Health = Math.Min(Hero.MaxHealth, Hero.Health + dealt / 5);
    Log($"{ability.Name} released against {other.Hero.Name}.");
    return true;
}

int DealSparringDamage(CampaignWorld other, int power, string element)
{
    // The check is repeated here because both callers have already spent endurance or effects by
    // this point; a failed check simply deals 0.
    if (!CanSparWith(other) || other.StaffProtected) return 0;
    // Physical hits are also reduced by half of any armor above 12. For example, power 30 against
    // armor 18 with no ward gives ward 3 and 27 damage.
    int ward = (other.WardRemaining > 0 ? other.WardPower : 0) + (element == "physical" ? Math.Max(0, other.Hero.Armor - 12) / 2 : 0);
    // At least 1 point survives the flat wards, before the percentage-style protections run.
    int dealt = Math.Max(1, power - ward);
    // Non-physical elements pass true as the third argument; an active fire ward adds 40 for fire
    // damage only.
    dealt = other.RelicMitigation(other.Hero.ProtectedDamage(dealt, element, element != "physical", element == "fire" && other.FireWardRemaining > 0 ? 40 : 0));
    int prior = other.Hero.Health;
    other.Hero.Health = Math.Max(0, prior - dealt);
    other.CheckConcentration(dealt, prior, Hero.Level);
    other.HitSerial++;
    other.Hero.PracticeSkill("Defense");
    other.Log($"{Hero.Name} hits you for {dealt} in the sparring room.");
    Log($"You hit {other.Hero.Name} for {dealt}.");
    if (other.Hero.Health == 0) other.Die();
    // Returns the health actually lost, which can be smaller than `dealt` once health bottoms out
    // at 0.
    return prior - other.Hero.Health;
}

/// <summary>
/// Without a shared world, only this player counts, and only while alive.
/// </summary>
IEnumerable<CampaignWorld> IgnarethOccupants => Shared?.Players
    .Where(p => p.Depth == Depth && p.Hero.Health > 0) ?? new[] { this }.Where(p => p.Hero.Health > 0);

void TickIgnarethEnvironment()
{
    // The outpost flag is set on any tick spent on a safe tile at depth 27, whatever the depth
    // range check below.
    if (Depth == 27 && Map.Safe(Position)) StoryFlags.Add("ignareth:outpost-reached");
    // Only depths 25–30 have hazards. In a shared world, only the first living player at this
    // depth runs the tick, so hazards advance once per tick and not once per player.
    if (Depth is < 25 or > 30 || (Shared is not null && Shared.Players.FirstOrDefault(p => p.Depth == Depth && p.Hero.Health > 0) != this)) return;
    var hazards = Map.IgnarethHazards;
    // Iterates over a copy because expired hazards are removed from the live list inside the loop.
    foreach (var hazard in hazards.ToArray())
    {
        // While the warning is counting down, the hazard neither pulses nor uses up its lifetime.
        if (hazard.WarningSeconds > 0) hazard.WarningSeconds = Math.Max(0, hazard.WarningSeconds - .05);
        else
        {
            hazard.PulseClock -= .05;
            hazard.Remaining -= .05;
            if (hazard.PulseClock <= 0)
            {
                // After the first pulse, damage repeats every 2 time units to every living
                // occupant standing on one of the hazard's tiles.
                hazard.PulseClock = 2;
                foreach (var p in IgnarethOccupants.Where(p => hazard.Tiles.Contains(p.Position)).ToArray())
                    p.TakeIgnarethDamage(hazard.Power, hazard.Element, hazard.Kind == "rock" ? "Falling rock" : "Volcanic heat");
            }
            if (hazard.Remaining <= 0) hazards.Remove(hazard);
        }
    }
    Map.IgnarethHazardClock -= .05;
    // New vents only appear from depth 27 down. Deeper levels spawn faster: every 12 units at
    // depth 30, 16 at depth 29 and 24 otherwise.
    if (Map.IgnarethHazardClock > 0 || Depth < 27) return;
    Map.IgnarethHazardClock = Depth == 30 ? 12 : Depth == 29 ? 16 : 24;
    // Candidates are props with art 1008 or 1009 within 7 tiles of the ticking player and off safe
    // tiles, so the spawns follow that one player.
    var vents = Map.Props.Where(p => p.Art is 1008 or 1009 && Distance(Position, p.Position) <= 7 && !Map.Safe(p.Position)).ToArray();
    if (vents.Length > 0)
    {
        var vent = vents[random.Next(vents.Length)];
        // Art 1009 gives a single-tile physical rock of 48. Any other vent gives a fire footprint
        // of 60, or 125 at depth 29 or deeper.
        hazards.Add(new IgnarethHazard
        {
            Tiles = vent.Art == 1009 ? new List<Tile> { vent.Position } : IgnarethGroundFootprint(vent.Position),
            Power = vent.Art == 1009 ? 48 : Depth >= 29 ? 125 : 60,
            Element = vent.Art == 1009 ? "physical" : "fire",
            Kind = vent.Art == 1009 ? "rock" : "vent"
        });
    }
}

void TakeIgnarethDamage(int raw, string element, string source, bool hostileCombat = false)
{
    // Safe tiles, staff protection and being already dead all block the damage completely.
    if (StaffProtected || Hero.Health <= 0 || Map.Safe(Position)) return;
    Engage();
    int ward = (element == "physical" ? Math.Max(0, Hero.Armor - 12) / 2 : 0) + (WardRemaining > 0 ? WardPower : 0);
    // Unlike sparring, wards can cut the damage to no less than a quarter of raw, rounded up. Raw
    // 60 against ward 50 still deals max(15, 10) = 15.
    int dealt = Math.Max((int)Math.Ceiling(raw * .25), raw - ward);
    dealt = RelicMitigation(Hero.ProtectedDamage(dealt, element, hostileCombat, element == "fire" && FireWardRemaining > 0 ? 40 : 0));
    int prior = Hero.Health;
    // Hostile combat is reported before any health is removed.
    if (hostileCombat) Shared?.ReportHostileCombat(this);
    Hero.Health = Math.Max(0, Hero.Health - dealt);
    HitSerial++;
    Log($"{source} hits for {dealt} {element} damage.");
    CheckConcentration(dealt, prior, Hero.Level);
    if (Hero.Health == 0) Die();
}

/// <summary>
/// Snaps an offset to one of eight directions: an axis wins when it is more than twice the other.
/// (5,1) gives (1,0), (3,2) gives (1,1), and a zero offset defaults to (1,0).
/// </summary>
static Tile IgnarethDirection(Tile from, Tile target)
{
    int x = target.X - from.X, y = target.Y - from.Y;
    if (Math.Abs(x) > Math.Abs(y) * 2) return new(Math.Sign(x), 0);
    if (Math.Abs(y) > Math.Abs(x) * 2) return new(0, Math.Sign(y));
    return x != 0 || y != 0 ? new(Math.Sign(x), Math.Sign(y)) : new Tile(1, 0);
}

/// <summary>
/// Breath reach in tiles beyond the body: drakelings 3, elders 4, every other kind 6.
/// </summary>
static int IgnarethBreathReach(Creature mob) => mob.Kind switch
{
    "ignareth-drakeling" => 3,
    "ignareth-elder" => 4,
    _ => 6
};

void MarkIgnarethAttack(Creature mob, string attack, Tile target)
{
    mob.IgnarethAttack = attack;
    // Uses the centre of the creature's body, rounded down for even sizes, so large creatures aim
    // from their middle.
    mob.IgnarethFacing = IgnarethDirection(new Tile(mob.Position.X + mob.Size / 2, mob.Position.Y + mob.Size / 2), target);
    mob.IgnarethMarkers ??= new();
    mob.IgnarethMarkers.Clear();
    if (mob.IgnarethAttack is "breath" or "tail" or "buffet")
    {
        Tile direction = mob.IgnarethFacing;
        Tile source = new(mob.Position.X + mob.Size / 2, mob.Position.Y + mob.Size / 2);
        // A tail sweep covers the area behind the creature, opposite its facing.
        if (mob.IgnarethAttack == "tail") direction = new(-direction.X, -direction.Y);
        int reach = mob.IgnarethAttack == "breath" ? IgnarethBreathReach(mob) : 3;
        int lengthSquared = direction.X * direction.X + direction.Y * direction.Y;
        for (int oy = -8; oy <= 8; oy++)
            for (int ox = -8; ox <= 8; ox++)
            {
                // `along` and `across` are the dot and cross products divided by the squared
                // direction length. With diagonal (1,1), the cell (2,2) has along 4/2 = 2 and
                // across 0.
                double along = (double)(ox * direction.X + oy * direction.Y) / lengthSquared;
                double across = (double)Math.Abs(ox * direction.Y - oy * direction.X) / lengthSquared;
                var cell = new Tile(source.X + ox, source.Y + oy);
                // Cells start just past the body and reach `reach` beyond it, limited by the ±8
                // scan box. Breath widens as a cone: a size-3 drakeling covers along 1.5 to 4, and
                // at along 2 allows across up to 1.6. Tail and buffet form a strip of half-width
                // 2. Every cell must be open and in sight of the centre.
                if (along >= mob.Size / 2 + .5 && along <= reach + mob.Size / 2 &&
                    across <= (mob.IgnarethAttack == "breath" ? along * .55 + .5 : 2) &&
                    Map.Open(cell) && Sight(source, cell))
                    mob.IgnarethMarkers.Add(cell);
            }
    }
    else if (mob.IgnarethAttack == "slam")
    {
        // A slam marks the open cells of the 3×3 square centred on the target tile.
        for (int y = -1; y <= 1; y++)
            for (int x = -1; x <= 1; x++)
            {
                var cell = new Tile(target.X + x, target.Y + y);
                if (Map.Open(cell)) mob.IgnarethMarkers.Add(cell);
            }
    }
    else
    {
        // Strikes, bites, spits, globs and bolts mark only the target tile.
        mob.IgnarethMarkers.Add(target);
    }
    mob.Telegraph = target;
    // Damage is not dealt now; it resolves on a later tick against whoever is still on the marked
    // tiles.
    mob.State = Behavior.WindingUp;
    mob.Clock = 2;
    foreach (var watcher in IgnarethOccupants.Where(p => mob.DistanceTo(p.Position) <= 9))
        watcher.Log($"{mob.Name} prepares {attack}.");
}

bool TickIgnarethCreature(Creature mob)
{
    // Returns false for creatures that are not Ignareth mountain creatures, so the caller can
    // handle them elsewhere.
    if (!IgnarethEncounters.IsMountain(mob)) return false;
    mob.IgnarethMarkers ??= new();
    if (mob.Evading)
    {
        mob.IgnarethGmTouched = false;
        mob.IgnarethSequence = mob.IgnarethPhase = 0;
        mob.IgnarethAttack = "";
        mob.IgnarethMarkers.Clear(); mob.IgnarethBurnSeconds = 0;
        // When a major creature evades, every summoned add on the map is removed after its
        // belongings are preserved, not only the adds this creature called.
        if (IgnarethEncounters.Major(mob.Kind)) foreach (var summon in Map.Mobs.Where(m => m.IgnarethSummoned).ToArray())
        {
            PreserveCreatureBelongings(Map, summon);
            summon.Health = 0;
            Map.Mobs.Remove(summon);
        }
        ContinueCreatureReturn(mob);
        return true;
    }
    // A stun discards any wound-up attack by clearing its markers.
    if (mob.State == Behavior.Stunned) { mob.State = Behavior.Pursuing; mob.IgnarethMarkers.Clear(); return true; }
    if (mob.State == Behavior.Recovering) { mob.State = Behavior.Pursuing; return true; }
    if (!CreatureHasThreat(mob))
    {
        mob.IgnarethMarkers.Clear();
        if (mob.Position != mob.Home) StepMob(mob, mob.Home);
        return true;
    }

    if (mob.State == Behavior.WindingUp)
    {
        string attack = mob.IgnarethAttack;
        // Breath, spit, glob and bolt burn with fire; other attacks from a wraith are ice, and the
        // rest are physical.
        bool fire = attack is "breath" or "spit" or "glob" or "bolt";
        string element = fire ? "fire" : mob.Kind == "ignareth-wraith" ? "ice" : "physical";
        // Only Vharaxis's breath uses the fixed 325; breath from other creatures falls to the
        // default and uses the creature's own damage.
        int amount = attack switch { "breath" when mob.Kind == "vharaxis" => 325, "slam" => 85, "tail" => 70, "buffet" => 35, "bite" => 20, _ => mob.Damage };
        foreach (var target in IgnarethOccupants.Where(p => mob.IgnarethMarkers.Contains(p.Position)).ToArray())
        {
            bool missed = false;
            // Only strikes and bites can be evaded or blocked; area attacks always land on anyone
            // still on a marked tile.
            if (attack is "strike" or "bite")
            {
                int roll = target.random.Next(1, 21);
                missed = target.EvasionRemaining > 0 || roll == 1 || (roll != 20 && roll + EncounterPressure.Accuracy(mob) <
                    EncounterPressure.Avoidance(target.Hero, false));
                // The combined unarmed and shield-ring block chance is capped at 20%, rolled on
                // the target's own random source.
                missed |= target.random.Next(100) < Math.Min(20, target.Hero.UnarmedBlockChance + target.Hero.ShieldRingBlockChance);
            }
            if (missed)
            {
                target.BlockSerial++;
                target.Log($"You block or evade {mob.Name}.");
            }
            else
            {
                target.TakeIgnarethDamage(amount, element, $"{mob.Name}'s {attack}", true);
                target.Hero.PracticeSkill("Defense"); if (target.Hero.HasShield) target.Hero.PracticeSkill("Shields");
            }
            if (attack == "buffet" && target.Hero.Health > 0)
            {
                // A buffet pushes a survivor up to 2 tiles along the creature's facing, even after
                // a block, stopping at any closed, liquid, occupied, exit or hazard tile.
                for (int step = 0; step < 2; step++)
                {
                    var pushed = new Tile(target.Position.X + mob.IgnarethFacing.X, target.Position.Y + mob.IgnarethFacing.Y);
                    if (!Map.Open(pushed) || Map.At(pushed) is Ground.Water or Ground.Lava or Ground.Acid || target.Occupied(pushed) || Map.Exits.ContainsKey(pushed) || Map.IgnarethHazards.Any(h => h.Tiles.Contains(pushed))) break;
                    target.Position = pushed; target.CancelMove(); target.RefreshOnlineVision();
                }
            }
        }
        // A glob leaves a burning patch on its marked tiles: 2 units of warning, then 6 units of
        // pulses at power 35.
        if (attack == "glob") Map.IgnarethHazards.Add(new IgnarethHazard { Tiles = mob.IgnarethMarkers.ToList(), Power = 35, Remaining = 6, WarningSeconds = 2, Kind = "glob" });
        mob.IgnarethMarkers.Clear();
        // Recovering lasts only until the next tick, which turns it back to pursuing.
        mob.State = Behavior.Recovering; mob.Clock = 2;
        return true;
    }

    if (mob.Kind == "kharzun")
    {
        // The phase bits make each threshold fire once; each triggers when health drops to 7 or 3
        // parts of maximum health per 10 parts.
        if (mob.Health * 10 <= mob.MaxHealth * 7 && (mob.IgnarethPhase & 1) == 0)
        { mob.IgnarethPhase |= 1; SummonIgnarethAdds(mob, "ignareth-slagling", IgnarethOccupants.Count() >= 3 ? 2 : 1); }
        if (mob.Health * 10 <= mob.MaxHealth * 3 && (mob.IgnarethPhase & 2) == 0)
        { mob.IgnarethPhase |= 2; SummonIgnarethAdds(mob, "ignareth-slagling", IgnarethOccupants.Count() >= 3 ? 2 : 1); }
    }
    // Vharaxis's single phase fires at 30% health. Besides the two drakelings, it tries five
    // eruption footprints at x offsets −6, −3, 0, 3 and 6, five rows below its home, skipping
    // closed centres.
    if (mob.Kind == "vharaxis" && mob.Health * 10 <= mob.MaxHealth * 3 && (mob.IgnarethPhase & 1) == 0)
    {
        mob.IgnarethPhase |= 1;
        SummonIgnarethAdds(mob, "ignareth-drakeling", 2);
        for (int x = -6; x <= 6; x += 3) { var c = new Tile(mob.Home.X + x, mob.Home.Y + 5); if (Map.Open(c)) Map.IgnarethHazards.Add(new IgnarethHazard { Tiles = IgnarethGroundFootprint(c), Power = 160, Kind = "eruption", WarningSeconds = 2, Remaining = 2 }); }
        foreach (var watcher in IgnarethOccupants) watcher.Log("Vharaxis calls the mountain. The crater answers—watch the vents!");
    }
    // Vharaxis reaches 5 tiles (its breath reach of 6, capped), drakelings 3 and elders 4.
    // Salamanders, elementals and wraiths reach 3; everything else must be adjacent.
    int reach = mob.Kind is "vharaxis" or "ignareth-drakeling" or "ignareth-elder" ? Math.Min(5, IgnarethBreathReach(mob)) :
        mob.Kind.Contains("salamander") || mob.Kind is "ignareth-elemental" or "ignareth-wraith" ? 3 : 1;
    // The creature chases and aims at this world's player position, not at the nearest occupant.
    if (mob.DistanceTo(Position) > reach || !Sight(mob.Position, Position)) { mob.State = Behavior.Pursuing; StepMob(mob, Position); return true; }
    string attackChoice = mob.Kind switch
    {
        "vharaxis" => (mob.IgnarethSequence++ % 4) switch { 0 => "breath", 1 => "tail", 2 => "buffet", _ => "breath" },
        "kharzun" => mob.IgnarethSequence++ % 3 == 0 ? "slam" : "strike",
        "ignareth-drakeling" or "ignareth-elder" => "breath",
        "ignareth-magma-salamander" => "glob",
        "ignareth-salamander" => mob.DistanceTo(Position) <= 1 ? "bite" : "spit",
        "ignareth-elemental" => "bolt",
        _ => "strike"
    };
    MarkIgnarethAttack(mob, attackChoice, Position);
    return true;
}

void SummonIgnarethAdds(Creature boss, string kind, int count)
{
    for (int i = 0; i < count; i++)
    {
        // Searches the 11×11 square around the boss for open, dry, unoccupied, unsafe tiles at
        // least 2 away from this player, and takes the one nearest the boss. The cast to a
        // nullable tile makes an empty search yield null.
        var lair = Enumerable.Range(-5, 11).SelectMany(x => Enumerable.Range(-5, 11).Select(y => new Tile(boss.Position.X + x, boss.Position.Y + y)))
            .Where(t => Map.Open(t) && Map.At(t) != Ground.Water && !Occupied(t) && !Map.Safe(t) && Distance(t, Position) >= 2)
            .OrderBy(t => Distance(t, boss.Position)).Cast<Tile?>().FirstOrDefault();
        // When no tile is left, the loop stops early, so fewer adds than requested may appear.
        if (lair is null) break;
        // Without a shared world, the new id is one more than the largest creature id across all
        // regions.
        var add = IgnarethEncounters.Create(kind, Shared?.NextCreatureId() ?? Regions.SelectMany(r => r.Mobs).Max(m => m.Id) + 1, Depth, lair.Value);
        // Adds start pursuing with an aggression timer of 24 and are marked as summoned, so a
        // major boss's evade clears them.
        add.IgnarethSummoned = true; add.State = Behavior.Pursuing; add.AggressionRemaining = 24;
        Map.Mobs.Add(add);
    }
}
}
