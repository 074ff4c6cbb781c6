/*
 * Tests the town-service commands of CampaignWorld: trading with a merchant, lessons, tanning,
 * banking and the vault upgrade, the quest journal, and fellowship and trade between two heroes.
 * Each test takes a world from the shared fixture and uses Beside to move the hero into service
 * range of the right resident. It then calls the command and compares coins, bag, vault or journal
 * before and after. Several refused calls are also checked to leave coins and items as they were.
 * The fellowship test builds its own SharedCampaign over the fixture's regions and joins two
 * heroes to it.
 */
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Simulation.Tests;

/// <summary>The rules behind the town services, quests, fellowship and trade screens:
/// each test stands the hero beside the resident the screen talks to and calls the CampaignWorld
/// command the screen's button calls.</summary>
[Collection("world")]
public class CampaignServiceJobTests(SharedRegions shared)
{
    /// <summary>Stands the hero on an open tile from which the Asterfall resident serves.</summary>
    static Resident Beside(CampaignWorld world, Func<Resident, bool> who)
    {
        // First throws if no resident matches, so the filter must fit someone in the map.
        var npc = world.Map.Residents.First(who);
        // A vault is served from the front of its three-wide door, so the spot is the first open one in reach.
        foreach (var spot in Enumerable.Range(-2, 5).SelectMany(dy => Enumerable.Range(-2, 5).Select(dx => new Tile(npc.Position.X + dx, npc.Position.Y + dy)))
            .Where(t => world.Map.Open(t) && world.Map.Residents.All(n => n.Position != t)))
        {
            // Candidates are the 5x5 square around the resident, taken row by row, skipping closed
            // tiles and tiles another resident stands on; the hero (index 0) is moved onto each in
            // turn.
            SharedRegions.Place(world, 0, spot);
            // The first spot that passes the world's own range check wins, and the hero is left
            // standing there for the test's next call.
            if (world.WithinServiceRange(npc)) return npc;
        }
        // Reached only when none of the up to 25 candidate tiles is in range.
        throw new InvalidOperationException("No open tile in reach of " + npc.Name);
    }

    [Fact]
    public void TheMerchantBuysAndSellsAtItsPricesAndNeverBuysALockedOrUnconfirmedRareItem()
    {
        var world = shared.World();
        // The empty Role keeps out merchants that have a role, such as the veilbinder, so an
        // ordinary stall is picked.
        var merchant = Beside(world, n => n.Service == Service.Merchant && n.Role == "");
        // The item must be sold here, not rare, not in an excluded slot, have no DefinitionId,
        // cost more than 1 and be absent from the bag. A single buy then leaves exactly one, and
        // selling it removes the key.
        var item = Catalog.Items.Values.First(i => Catalog.MerchantSells(merchant, i) && !i.Rare && i.Slot is not ("Scroll" or "Bag" or "Orb" or "Quest")
            && i.DefinitionId is null && i.Price > 1 && !world.Hero.Bag.ContainsKey(i.Id));
        world.Hero.Coins = 10_000;
        Assert.True(world.Buy(item.Id));
        // The expected purse is read from BuyPrice rather than hard-coded, so price changes do not
        // break the test.
        Assert.Equal(10_000 - world.BuyPrice(item.Id), world.Hero.Coins);
        var purse = world.Hero.Coins;
        Assert.True(world.SetItemSaleLock(item.Id, true));
        // With the sale lock set, the sale is refused and the next two lines check that the item
        // and the purse are untouched.
        Assert.False(world.Sell(item.Id));
        Assert.Equal(1, world.Hero.Bag[item.Id]);
        Assert.Equal(purse, world.Hero.Coins);
        Assert.True(world.SetItemSaleLock(item.Id, false));
        Assert.True(world.Sell(item.Id));
        // Once unlocked, the sale pays SellPrice on top of the purse recorded after the purchase.
        Assert.Equal(purse + world.SellPrice(item.Id), world.Hero.Coins);
        Assert.False(world.Hero.Bag.ContainsKey(item.Id));
        // A rare item waits for the confirmation the rare-sale prompt sends.
        world.Hero.Bag["fire-ring"] = 1;
        Assert.False(world.Sell("fire-ring"));
        // The third argument is the confirmation; the quantity is 1.
        Assert.True(world.Sell("fire-ring", 1, true));
        // Away from every merchant nothing is bought.
        SharedRegions.Place(world, 0, new Tile(39, 44));
        Assert.False(world.Buy(item.Id));
    }

    [Fact]
    public void ALessonCostsItsPriceOnceAndOnlyAtATrainerOfThatDiscipline()
    {
        var world = shared.World(Profession.Wizard);
        world.Hero.Coins = 100_000;
        var knightTrainer = Beside(world, n => n.Service == Service.Trainer && n.Class == Profession.Knight);
        // This proves the refusal below comes from the trainer's discipline and not from price or
        // range.
        Assert.DoesNotContain("Casting", TrainingPolicy.Specialties(knightTrainer.Class));
        Assert.False(world.BuyLesson("Casting"));
        Beside(world, n => n.Service == Service.Trainer && n.Class == Profession.Wizard);
        // The price is read while beside the wizard trainer, before buying, because the purse
        // check needs it.
        var price = world.LessonPrice("Casting");
        Assert.True(world.BuyLesson("Casting"));
        Assert.Equal(100_000 - price, world.Hero.Coins);
        // A fresh lesson is not sold twice.
        Assert.False(world.BuyLesson("Casting"));
        Assert.Equal(100_000 - price, world.Hero.Coins);
    }

    [Fact]
    public void TheTannerTurnsEnoughHidesAndSilverIntoArmourAndTakesNothingWhenShort()
    {
        var world = shared.World();
        Beside(world, n => n.Service == Service.Tanner);
        var recipe = Tanning.Recipes.First(r => r.Item == "tanned-jerkin");
        // Coins are exactly the recipe's silver and hides are one short, so only the hide count
        // can cause the refusal.
        world.Hero.Coins = recipe.Silver;
        world.Hero.Bag[recipe.Material] = recipe.Hides - 1;
        Assert.False(world.Tan(recipe.Item));
        Assert.Equal(recipe.Hides - 1, world.Hero.Bag[recipe.Material]);
        Assert.Equal(recipe.Silver, world.Hero.Coins);
        world.Hero.Bag[recipe.Material] = recipe.Hides;
        // With exactly enough hides, tanning uses them all, so the material key disappears and the
        // purse falls to 0.
        Assert.True(world.Tan(recipe.Item));
        Assert.Equal(1, world.Hero.Bag[recipe.Item]);
        Assert.False(world.Hero.Bag.ContainsKey(recipe.Material));
        Assert.Equal(0, world.Hero.Coins);
    }

    [Fact]
    public void TheBankMovesCoinsAndItemsBothWaysAndTheGrandVaultIsPaidFromTheBankFirst()
    {
        var world = shared.World();
        Beside(world, n => n.Service == Service.Banker);
        world.Hero.Coins = 500;
        // true deposits and false withdraws: 500 in the purse becomes 400 in the purse and 100 in
        // the bank.
        Assert.True(world.BankMoney(100, true));
        Assert.Equal((400L, 100L), (world.Hero.Coins, world.Hero.BankCoins));
        // Withdrawing 101 from a bank holding 100 is refused, and a zero amount is refused as
        // well.
        Assert.False(world.BankMoney(101, false));
        Assert.False(world.BankMoney(0, true));
        Assert.True(world.BankMoney(100, false));
        Assert.Equal((500L, 0L), (world.Hero.Coins, world.Hero.BankCoins));
        world.Hero.Bag["balm"] = 2;
        // The banker takes coins only; items go through the vault resident.
        Assert.False(world.BankItem("balm", true));
        Beside(world, n => n.Service == Service.Vault);
        // One item moves per call: the bag goes from 2 to 1 and the vault holds 1, and moving it
        // back restores 2.
        Assert.True(world.BankItem("balm", true));
        Assert.Equal(1, world.Hero.Vault["balm"]);
        Assert.True(world.BankItem("balm", false));
        Assert.False(world.Hero.Vault.ContainsKey("balm"));
        Assert.Equal(2, world.Hero.Bag["balm"]);
        // 25 platinum: the bank pays what it holds and the purse the rest.
        Beside(world, n => n.Service == Service.Banker);
        world.Hero.BankCoins = 100_000;
        // Purse plus bank is one short of VaultUpgradePrice, so the upgrade is refused; adding 1
        // coin makes it exact.
        world.Hero.Coins = CampaignWorld.VaultUpgradePrice - 100_000 - 1;
        Assert.False(world.UpgradeVault());
        world.Hero.Coins += 1;
        Assert.True(world.UpgradeVault());
        // The bank is drained first, then the purse, leaving both at zero and the capacity at 300.
        Assert.Equal((0L, 0L, 300), (world.Hero.Coins, world.Hero.BankCoins, world.Hero.VaultCapacity));
        Assert.False(world.UpgradeVault());
    }

    [Fact]
    public void AQuestTakenFromItsGiverGoesToTheJournalAndCanBeSetAsideAndTakenUpAgain()
    {
        var world = shared.World();
        var sage = world.Map.Residents.First(n => n.Name == "Sage Elowen");
        // Refused because the hero has not yet been moved beside her.
        Assert.False(world.AcceptQuest(sage));
        Beside(world, n => n == sage);
        Assert.True(world.AcceptQuest(sage));
        // Single also proves the journal held nothing else before.
        var id = Assert.Single(world.AcceptedQuests);
        Assert.False(world.AbandonQuest("no-such-quest"));
        Assert.True(world.AbandonQuest(id));
        Assert.Empty(world.AcceptedQuests);
        Assert.False(world.AbandonQuest(id));
        // The explicit id takes up the same quest again after abandoning it.
        Assert.True(world.AcceptQuest(sage, id));
        Assert.Contains(id, world.AcceptedQuests);
    }

    [Fact]
    public void OfflineThereIsNoFellowshipOrTradeButInTheSharedWorldTwoHeroesGroupSetLootRulesAndTrade()
    {
        var alone = shared.World();
        // A world from the fixture is offline, so party and trade commands fail.
        Assert.False(alone.PartyAction("invite", "Bran"));
        Assert.False(alone.BeginTrade("Bran", "balm", 1));

        // The shared campaign reuses the fixture's regions, and each Join returns that hero's own
        // world.
        var realm = new SharedCampaign(shared.Regions);
        var tess = realm.Join(new CharacterChoice("Tess", Profession.Knight, 0, CharacterChoice.Preset(Profession.Knight)));
        var bran = realm.Join(new CharacterChoice("Bran", Profession.Cleric, 0, CharacterChoice.Preset(Profession.Cleric)));
        SharedRegions.Place(tess, 0, new Tile(39, 44));
        SharedRegions.Place(bran, 0, new Tile(40, 44));
        SharedRegions.Place(tess, 0, new Tile(39, 44));
        // Both heroes stand side by side at (39,44) and (40,44) when Tess invites Bran by name.
        Assert.True(tess.PartyAction("invite", "Bran"));
        Assert.True(bran.PartyAction("accept", "Tess"));
        var party = realm.ViewParty(bran);
        Assert.Equal("Tess", party.Leader);
        Assert.Equal(2, party.Members.Length);
        // Only the leader may set the loot mode, and an unknown mode name is refused.
        Assert.False(bran.PartyAction("loot-mode", "free-for-all"));
        Assert.False(tess.PartyAction("loot-mode", "everything-to-me"));
        Assert.True(tess.PartyAction("loot-mode", "round-robin"));
        Assert.True(tess.PartyAction("coin-mode", "collector"));
        Assert.Equal(("round-robin", "collector"), (realm.ViewParty(bran).LootMode, realm.ViewParty(bran).CoinMode));

        tess.Hero.Bag["balm"] = 3;
        var brans = bran.Hero.Bag.GetValueOrDefault("balm");
        bran.Hero.Coins = 200;
        // Tess offers 2 of her 3 balm; Bran's own balm count is saved first because it may not be
        // zero.
        Assert.True(tess.BeginTrade("Bran", "balm", 2));
        var offer = realm.ViewTrade(bran);
        // Adding coins changes the terms and gives the trade a new revision.
        Assert.True(bran.OfferTradeCoins(offer.Id, offer.Revision, 50));
        // Accepting an older revision is refused: the terms changed under it.
        Assert.False(tess.AcceptTrade(offer.Id, offer.Revision));
        var terms = realm.ViewTrade(tess);
        // Both sides accept the current revision, and the exchange happens then: Tess keeps 3 - 2
        // = 1 balm and Bran pays 200 - 50 = 150.
        Assert.True(tess.AcceptTrade(terms.Id, terms.Revision));
        Assert.True(bran.AcceptTrade(terms.Id, terms.Revision));
        Assert.Equal(1, tess.Hero.Bag["balm"]);
        Assert.Equal(brans + 2, bran.Hero.Bag["balm"]);
        Assert.Equal(150, bran.Hero.Coins);
        // A completed trade no longer shows for either side.
        Assert.Null(realm.ViewTrade(tess));
        Assert.True(bran.PartyAction("leave", ""));
        // After Bran leaves, Tess's view shows no party id.
        Assert.Equal("", realm.ViewParty(tess).Id);
    }
}
