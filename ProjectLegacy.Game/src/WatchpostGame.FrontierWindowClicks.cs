/*
 * Routes mouse clicks in the frontier service windows (merchant, trainer and lessons, tanner,
 * belt, dialogue, journal) by hit-testing fixed rectangles, then either changing paging state here
 * or running a campaign action through ServiceAction. ClickFrontierModal gives the Veilbinder
 * window first chance, then branches on the modal string. It returns true whenever one of these
 * modals is open, so the click is consumed, and false otherwise. SetupFrostmereScene moves the
 * hero to a free tile near a named spot in region 8, and GarmentWaist maps rig keys to a waist
 * fraction.
 */
using Microsoft.Xna.Framework;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    private bool ClickFrontierModal(Point p)
    {
        // If the Veilbinder window handles the click, no frontier modal sees it.
        if (ClickVeilbinderWindow(p)) return true;
        var w = campaign;
        if (modal == "merchant")
        {
            var smith = w.Nearby(Service.Merchant);
            // This check and the next are complementary: the smith gets a conversation button, and
            // any other merchant gets the class toggle in the same place.
            if (smith is not null && smith.Role == "ignareth-smith")
            {
                var authored = new Rectangle(420, 195, 190, 34);
                if (authored.Contains(p)) { BeginConversation(smith); return true; }
            }
            if (w.Nearby(Service.Merchant)?.Role != "ignareth-smith")
            {
                var toggle = new Rectangle(400, 195, 210, 34);
                // Toggling changes which items are listed, so the buy page resets to 0.
                if (toggle.Contains(p)) { shopAllClasses = !shopAllClasses; buyPage = 0; return true; }
            }
            for (var side = 0; side < 2; side++)
                foreach (var forward in new[] { false, true })
                {
                    var arrow = PageArrow(side, forward);
                    if (arrow.Contains(p))
                    {
                        var count = side == 0 ? ShopItems().Length : w.Hero.Bag.Count;
                        // Ten items per page, so 25 items give (25 - 1) / 10 = 2, pages 0 to 2; an
                        // empty list still yields page 0.
                        var last = Math.Max(0, (count - 1) / 10);
                        if (side == 0) buyPage = Math.Clamp(buyPage + (forward ? 1 : -1), 0, last);
                        else sellPage = Math.Clamp(sellPage + (forward ? 1 : -1), 0, last);
                        return true;
                    }
                }
            var leftItems = ShopItems().Skip(buyPage * 10).Take(10).ToArray();
            // Buy rows page over ShopItems and sell rows over the bag keys, each with its own page
            // counter.
            var rightItems = w.Hero.Bag.Keys.Skip(sellPage * 10).Take(10).ToArray();
            for (var i = 0; i < leftItems.Length; i++)
            {
                var row = TradeRow(0, i);
                if (row.Contains(p)) ServiceAction(() => w.Buy(leftItems[i]));
            }
            for (var i = 0; i < rightItems.Length; i++)
            {
                var row = TradeRow(1, i);
                if (row.Contains(p))
                {
                    // The lock box lies inside the sell row, so it is tested first; a click there
                    // toggles the lock instead of selling.
                    var mark = SaleLockBox(TradeRow(1, i));
                    if (mark.Contains(p)) ServiceAction(() => w.SetItemSaleLock(rightItems[i], !w.Hero.SaleLocked(rightItems[i])));
                    // Rares and Orbs open the game's sale confirmation (or sell at once with FAST RARE SELL).
                    else ServiceAction(() => RequestItemSale(rightItems[i]) || rareSaleTarget != null);
                }
            }
            // Clicks that hit nothing are still consumed while the merchant window is open.
            return true;
        }
        if (modal is "trainer" or "lessons")
        {
            var learn = new Rectangle(850, 190, 255, 38);
            if (learn.Contains(p))
            {
                // One button flips between the trainer and lessons views and clears any earlier
                // feedback message.
                modal = modal == "trainer" ? "lessons" : "trainer";
                serviceFeedback = "";
                return true;
            }
            if (modal == "lessons") { ClickLessons(p); return true; }
            var lessonLeft = new Rectangle(170, 710, 120, 36);
            if (lessonLeft.Contains(p)) shopPage = Math.Max(0, shopPage - 1);
            var lessonRight = new Rectangle(980, 710, 120, 36);
            // Trainer pages are clamped to 0 to 2.
            if (lessonRight.Contains(p)) shopPage = Math.Min(2, shopPage + 1);
            var trainerOffers = TrainerOffers();
            for (var i = 0; i < trainerOffers.Length; i++)
            {
                // Rows are 42 pixels apart from y 265, so the fourth offer (i = 3) starts at y
                // 391.
                var row = new Rectangle(170, 265 + i * 42, 930, 37);
                if (row.Contains(p)) ServiceAction(() => w.Train(trainerOffers[i].Id));
            }
            return true;
        }
        if (modal == "tanner")
        {
            var left = new Rectangle(170, 710, 120, 36);
            if (left.Contains(p)) tanningPage = Math.Max(0, tanningPage - 1);
            var right = new Rectangle(980, 710, 120, 36);
            if (right.Contains(p))
                tanningPage = Math.Min(Math.Max(0, (TannerRecipes().Length - 1) / 4), tanningPage + 1);
            var visible = TannerRecipes().Skip(tanningPage * 4).Take(4).ToArray();
            for (var i = 0; i < visible.Length; i++)
            {
                var row = new Rectangle(840, 311 + i * 97, 235, 40);
                if (row.Contains(p)) ServiceAction(() => w.Tan(visible[i].Item));
            }
            return true;
        }
        if (modal == "dialogue") { ClickConversationPage(p); return true; }
        if (modal == "journal") { ClickFantasyJournal(p); return true; }
        if (modal == "belt")
        {
            // There is one row for each of the first three BeltKinds entries, each with a store
            // and a draw button.
            for (var row = 0; row < 3; row++)
            {
                var id = Adventurer.BeltKinds[row];
                var store = BeltTransfer(row, true);
                // The store button moves the potion onto the belt and the draw button back into the bag.
                if (store.Contains(p)) ServiceAction(() => w.TransferBelt(id, true));
                var draw = BeltTransfer(row, false);
                if (draw.Contains(p)) ServiceAction(() => w.TransferBelt(id, false));
            }
            return true;
        }
        // No frontier modal is open, so the caller handles the click.
        return false;
    }
    private bool SetupFrostmereScene(string scene)
    {
        // Unknown scene names return false and change nothing.
        if (!FrostmereScenes.Contains(scene)) return false;
        var world = campaign;
        // Scene names in FrostmereScenes but not listed here fall back to tile (63, 22).
        var desired = scene switch
        {
            "frostmere-west-pack" => new Tile(54, 48),
            "frostmere-glacier-pack" => new Tile(105, 90),
            "frostmere-east-pack" => new Tile(178, 65),
            "frostmere-arrival-clearance" => new Tile(10, 37),
            _ => new Tile(63, 22)
        };
        var map = world.Regions[8];
        // Searches the 9 by 9 square at offsets -4 to 4 around the desired tile for an open tile
        // free of mobs and props, nearest first; First throws if none is free.
        var spawn = Enumerable.Range(-4, 9).SelectMany(y => Enumerable.Range(-4, 9)
                .Select(x => new Tile(desired.X + x, desired.Y + y)))
            .Where(t => map.Open(t) && !map.Mobs.Any(m => m.Occupies(t))
                && !map.Props.Any(p => p.Contains(t)))
            .OrderBy(t => CampaignWorld.Distance(t, desired)).First();
        // Depth and Position are set through reflection, not direct assignment; depth 8 matches
        // the Regions[8] map searched above.
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth))!.SetValue(world, 8);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position))!.SetValue(world, spawn);
        // Vision is refreshed only after both depth and position are set, so it reflects the new
        // spot.
        world.RefreshOnlineVision();
        worldZoomIndex = 1;
        sidebarTab = 3;
        Console.WriteLine($"Frostmere native view: {scene} at {spawn}; {map.Mobs.Count} authored enemies.");
        return true;
    }
    private static float GarmentWaist(string key)
    {
        // Keys not listed use 0.70, the same value as the cleric rig.
        return key switch
        {
            "rig-novice-martial-artist-v14" => 0.61f,
            "rig-stormfist-v11" => 0.60f,
            "rig-novice-knight-v14" => 0.73f,
            "rig-novice-cleric-v14" => 0.70f,
            _ => 0.70f
        };
    }
}
