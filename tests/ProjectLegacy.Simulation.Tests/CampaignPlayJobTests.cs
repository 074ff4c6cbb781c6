/*
 * Each test issues the CampaignWorld command that a screen click or key issues and checks what
 * that command returns, the messages it adds and the state it changes. Worlds are fresh per test,
 * but the 40 regions come from the shared "world" fixture, so a test that spawns a creature or
 * drops loot removes it in a finally block and leaves the regions as the other tests expect.
 * WaitReady and SetLevel move a world forward in time or level without going through play.
 */
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Tests;

/// <summary>The rules behind character creation, the lobby and the play loop: each test
/// calls the CampaignWorld command that the screen's click or key calls.</summary>
[Collection("world")]
public class CampaignPlayJobTests(SharedRegions shared)
{
    /// <summary>
    /// Up to 80 steps of 0.25 s, 20 simulated seconds; it does not assert, so a world still busy
    /// afterwards makes the next command fail.
    /// </summary>
    static void WaitReady(CampaignWorld world) { for (int i = 0; i < 80 && !world.Ready; i++) world.Advance(.25); }

    /// <summary>
    /// Writes Level through reflection, raising the hero to a level without earning it.
    /// </summary>
    static void SetLevel(CampaignWorld world, int level) => typeof(Adventurer).GetProperty(nameof(Adventurer.Level))!.SetValue(world.Hero, level);

    /// <summary>An open dungeon square with a fresh orc beside it; the caller removes the orc.</summary>
    (CampaignWorld World, Creature Orc, Region Map) BesideAnOrc(Profession profession)
    {
        // Skip(1) leaves out region 0, which the other tests use as the town; the chosen region is
        // the first with an open 3x3 square.
        var world = shared.World(profession);
        var map = shared.Regions.Skip(1).First(r => SharedRegions.OpenSquare(r, 1) is not null);
        var at = SharedRegions.OpenSquare(map, 1)!.Value;
        SharedRegions.Place(world, map.Depth, at);
        // The orc goes one square east, inside the cleared square, and OpenSquare has already kept
        // any other live creature at least 7 squares from every tile in it.
        return (world, map.Spawn("orc", at.X + 1, at.Y, 1), map);
    }

    [Fact] // job 9: the creation screen's checks (CreationClick → CharacterChoice.Validate → new CampaignWorld)
    public void CreationWantsAOneWordNameALetterSurnameAndAllTwentyFourPointsWithNoScoreOverEighteen()
    {
        // Every profession's preset passes with portrait 4 and a surname that holds an apostrophe
        // and a hyphen.
        foreach (var profession in Enum.GetValues<Profession>())
            Assert.Null(new CharacterChoice("Tess", profession, 4, CharacterChoice.Preset(profession), 1, 7, 1, "O'Brien-Vale").Validate());
        var scores = CharacterChoice.Preset(Profession.Cleric);
        Assert.StartsWith("Choose a one-word first name", new CharacterChoice("Second traveller", Profession.Cleric, 0, scores).Validate());
        Assert.StartsWith("A surname is optional", new CharacterChoice("Tess", Profession.Cleric, 0, scores, Surname: "B4d").Validate());
        // Six scores of 8 spend nothing; the next row sums to 72, that is 24 more than 48, so its
        // rejection comes from the 19 being over eighteen, not from unspent points.
        Assert.StartsWith("Distribute all 24 points", new CharacterChoice("Tess", Profession.Cleric, 0, [8, 8, 8, 8, 8, 8]).Validate());
        Assert.StartsWith("Distribute all 24 points", new CharacterChoice("Tess", Profession.Cleric, 0, [19, 8, 12, 11, 12, 10]).Validate());
        // Portrait 5 is refused while 0 and 4 are accepted.
        Assert.StartsWith("Select a class and portrait", new CharacterChoice("Tess", Profession.Cleric, 5, scores).Validate());
        // The world constructor enforces the same validation and throws rather than building a
        // hero from a bad choice.
        Assert.Throws<ArgumentException>(() => new CampaignWorld(new CharacterChoice("Tess", Profession.Cleric, 0, [8, 8, 8, 8, 8, 8]), regions: shared.Regions));
        // The spaces around the first name are trimmed before it is joined with the surname.
        Assert.Equal("Tess O'Brien", new CampaignWorld(new CharacterChoice(" Tess ", Profession.Cleric, 0, scores, Surname: "O'Brien"), regions: shared.Regions).Hero.FullName);
    }

    [Fact] // jobs 10 and 30: EXIT in play asks TryReturnToLobby before OpenLobby
    public void TheLobbyIsOpenFromTownButNotFromAFightInTheWilds()
    {
        // A fresh world starts where leaving for the lobby is allowed.
        Assert.True(shared.World().TryReturnToLobby());
        var (world, orc, map) = BesideAnOrc(Profession.Knight);
        try
        {
            WaitReady(world);
            Assert.True(world.Attack(orc.Position));
            Assert.True(world.InCombat);
            Assert.False(world.TryReturnToLobby());
            // The refusal leaves a message telling the player how long to stay out of combat.
            Assert.StartsWith("Leave combat for 30 seconds", world.Messages[^1]);
        }
        finally { map.Mobs.Remove(orc); }
    }

    [Fact] // job 12: a map click selects a route (SelectMove), a second click confirms it; a stair click travels
    public void AClickSelectsARouteWithinTheMovementLimitTheConfirmWalksItAndAStairTravels()
    {
        var world = shared.World();
        var start = world.Position;
        // A far click is cut to the first squares of the route, within the movement limit.
        Assert.True(world.SelectMove(new Tile(start.X, start.Y + world.MovementLimit + 5)));
        Assert.InRange(CampaignWorld.Distance(start, world.Selection!.Value), 1, world.MovementLimit);
        world.CancelMove();
        // SelectMove runs inside the predicate; First stops at the first distance-2 tile that is
        // selected unchanged, so that tile is the selection still standing when the loop ends.
        var near = Enumerable.Range(-2, 5).SelectMany(dx => Enumerable.Range(-2, 5).Select(dy => new Tile(start.X + dx, start.Y + dy)))
            .First(t => CampaignWorld.Distance(t, start) == 2 && world.SelectMove(t) && world.Selection == t);
        // Selecting only plans the route; the hero moves on ConfirmMove, which also clears the
        // selection.
        Assert.Equal(start, world.Position);
        Assert.True(world.ConfirmMove());
        Assert.Equal(near, world.Position);
        Assert.Null(world.Selection);

        // Picks an exit of the current map that leads to another region and stands on it at depth
        // 0 before travelling.
        var stair = world.Map.Exits.First(e => e.Value.Region != 0);
        SharedRegions.Place(world, 0, stair.Key);
        WaitReady(world);
        Assert.True(world.Travel());
        Assert.Equal(stair.Value.Region, world.Depth);
    }

    [Fact] // jobs 13 and 14: clicking a creature targets it, Tab cycles, the attack and a warmed spell's hold and release
    public void ATargetedCreatureCanBeAttackedAndAWarmedSpellIsHeldUntilReleasedOrDismissed()
    {
        var (world, orc, map) = BesideAnOrc(Profession.Wizard);
        try
        {
            Assert.True(world.SelectTarget(orc.Id));
            Assert.Equal(orc.Id, world.Target?.Id);
            // An id no creature has is refused; with only the orc in reach, cycling lands on the
            // orc again.
            Assert.False(world.SelectTarget(-1));
            world.CycleTarget();
            Assert.Equal(orc.Id, world.Target?.Id);

            // The first level-1 magic ability the new wizard already knows.
            var spell = Catalog.Abilities.First(a => a.Class == Profession.Wizard && a.Magic && a.Level == 1 && world.Hero.Learned.Contains(a.Id));
            // A spell has to be warmed first, and this is refused before any waiting.
            Assert.False(world.UseAbility(spell.Id, orc.Position));
            Assert.StartsWith("Warm this spell first", world.Messages[^1]);
            WaitReady(world);
            var mana = world.Hero.Mana;
            // Mana is spent when warming starts, and the spell shows as warming until the world is
            // ready, then as held.
            Assert.True(world.Warm(spell.Id));
            Assert.True(world.Hero.Mana < mana);
            Assert.Equal(spell.Id, world.Warming?.Id);
            WaitReady(world);
            Assert.Equal(spell.Id, world.Held?.Id);
            Assert.True(world.CancelWarmed());
            Assert.Null(world.Held);
            // With nothing held, a second cancel is refused.
            Assert.False(world.CancelWarmed());

            WaitReady(world);
            Assert.True(world.Attack(orc.Position));
            Assert.True(world.InCombat);
        }
        finally { map.Mobs.Remove(orc); }
    }

    [Fact] // job 15: reading a discovery scroll from the pack copies it into the spellbook
    public void ADiscoveryScrollIsCopiedOnlyByItsOwnClassAtItsLevelAndIsUsedUpOnlyThen()
    {
        var world = shared.World(Profession.Wizard);
        // One discovery ability for this class and one for another class, each placed in the pack
        // as a scroll.
        var mine = Catalog.Abilities.First(a => a.Class == Profession.Wizard && Learning.Source(a) == LearningSource.Discovery);
        var theirs = Catalog.Abilities.First(a => a.Class == Profession.Thaumaturge && Learning.Source(a) == LearningSource.Discovery);
        world.Hero.Bag[Learning.ScrollId(mine)] = 1;
        world.Hero.Bag[Learning.ScrollId(theirs)] = 1;
        WaitReady(world);
        // Another class's scroll is refused and stays in the pack.
        Assert.False(world.ReadScroll(Learning.ScrollId(theirs)));
        Assert.Equal(1, world.Hero.Bag[Learning.ScrollId(theirs)]);
        // A level-1 hero is refused its own scroll until SetLevel raises it to the spell's level.
        Assert.False(world.ReadScroll(Learning.ScrollId(mine)));
        Assert.Contains("requires level", world.Messages[^1]);
        SetLevel(world, mine.Level);
        Assert.True(world.ReadScroll(Learning.ScrollId(mine)));
        Assert.Contains(mine.Id, world.Hero.Learned);
        // With one copy read, the pack entry is removed rather than left at 0.
        Assert.False(world.Hero.Bag.ContainsKey(Learning.ScrollId(mine)));
        WaitReady(world);
        world.Hero.Bag[Learning.ScrollId(mine)] = 1;
        // Once the spell is known, a new copy of the scroll is refused and kept.
        Assert.False(world.ReadScroll(Learning.ScrollId(mine)));
        Assert.Equal(1, world.Hero.Bag[Learning.ScrollId(mine)]);
    }

    [Fact] // job 16: equipment, rings, drop and destroy from the character sheet and the cursor inventory
    public void GearSwapsThroughThePackRingsFillFreeSlotsAndDropAndDestroyTakeOnlyWhatIsThere()
    {
        var world = shared.World();
        // The preset knight starts with a main-hand weapon; unequipping moves it to the pack with
        // a count of 1, and equipping removes the pack entry again.
        var weapon = world.Hero.Gear["Main hand"]!;
        Assert.True(world.Unequip("Main hand"));
        Assert.Null(world.Hero.Gear["Main hand"]);
        Assert.Equal(1, world.Hero.Bag[weapon]);
        WaitReady(world);
        Assert.True(world.Equip(weapon));
        Assert.Equal(weapon, world.Hero.Gear["Main hand"]);
        Assert.False(world.Hero.Bag.ContainsKey(weapon));

        // A level-1 knight ring other than the recall ring, with no DefinitionId.
        var ring = Catalog.Items.Values.First(i => i.Slot == "Ring" && i.Allowed(Profession.Knight) && i.MinimumLevel <= 1 && i.Id != "recall-ring" && i.DefinitionId is null).Id;
        world.Hero.Bag[ring] = 1;
        WaitReady(world);
        // The ring fills the first free slot, index 0; a second equip of the same id is then
        // refused.
        Assert.True(world.EquipRing(ring));
        Assert.Equal(ring, world.Hero.Rings[0]);
        WaitReady(world);
        Assert.False(world.EquipRing(ring));

        int balm = world.Hero.Bag["balm"];
        WaitReady(world);
        // Destroying more than the pack holds is refused without change; here it holds balm, so
        // destroying one more than that fails.
        Assert.False(world.DestroyInventoryItem("balm", balm + 1, "pack"));
        Assert.True(world.DestroyInventoryItem("balm", 2, "pack"));
        Assert.Equal(balm - 2, world.Hero.Bag["balm"]);
        WaitReady(world);
        // A gear slot holds one item, so destroying 2 from it is refused; "ring:0" names the first
        // ring slot.
        Assert.False(world.DestroyInventoryItem(weapon, 2, "gear:Main hand"));
        Assert.True(world.DestroyInventoryItem(ring, 1, "ring:0"));
        Assert.Null(world.Hero.Rings[0]);

        WaitReady(world);
        // The map's loot count is noted so that the finally block can cut off what the drop adds
        // to the shared region.
        int loot = world.Map.Loot.Count;
        try
        {
            Assert.True(world.DropItem("balm"));
            // The pack now holds three fewer: two destroyed above and one dropped, and the drop
            // lies on the hero's square as a single balm.
            Assert.Equal(balm - 3, world.Hero.Bag["balm"]);
            var dropped = world.Map.Loot.Last();
            Assert.Equal(world.Position, dropped.Position);
            Assert.Equal(1, dropped.Items["balm"]);
        }
        finally { world.Map.Loot.RemoveRange(loot, world.Map.Loot.Count - loot); }
    }
}
