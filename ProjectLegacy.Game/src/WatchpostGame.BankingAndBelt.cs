/*
 * Runs the banking guild, wall vault and potion belt windows: each has a draw method for the frame
 * and a click method for its input. The bank uses two shared fields, bankQuantitySource and
 * bankCoinSource, each holding a side (0 for carried money, 1 for the bank balance) or a negative
 * value. A plain click on a coin stack opens the quantity popup. Confirming it makes the coins
 * held on the cursor, and a click or drag onto the other side sends the amount to
 * campaign.BankMoney. The vault pages the pack and the vault ten rows at a time.
 * SetupBankingInterfaceScene drives scripted clicks through these paths and throws when a check
 * fails.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Draws both money sides, the ledger, the vault upgrade button and the feedback line. The
    /// quantity popup is drawn last so it lies on top of everything else while a quantity is being
    /// chosen.
    /// </summary>
    private void DrawBankingWindow()
    {
        var world = campaign;
        var hero = world.Hero;
        Text("BANKING GUILD", 170, 199, gold, 1.2f);
        Text("Click for a quantity · Shift-click takes the whole stack.", 170, 237, muted, .85f);
        Fill(new(631, 270, 5, 252), gold * .7f);
        for (var side = 0; side < 2; side++)
        {
            var box = BankSide(side);
            // While coins are held, the side they did not come from gets a bright frame as the
            // drop target; every other frame stays dim.
            Panel(box, bankCoinSource >= 0 && bankCoinSource != side ? gold : gold * .4f);
            Fill(new(box.X + 2, box.Y + 2, box.Width - 4, 32), side == 0 ? new(48, 42, 31) : new(26, 42, 47));
            Text(side == 0 ? "CARRIED MONEY" : "BANK BALANCE", box.X + 18, box.Y + 11, gold, .9f);
            for (var i = 0; i < 4; i++)
            {
                var r = BankCoinStack(side, i);
                var selected = bankCoinSource == side && bankDenomination == i;
                // A selected stack keeps full gold, a hovered one is half lit, and the rest get
                // the default panel.
                Panel(r, selected ? gold : r.Contains(pointerPosition) ? gold * .65f : null);
                CoinIcon(i, r.X + 24, r.Center.Y);
                Text(CoinNames[i], r.X + 49, r.Y + 10, ink, .85f);
                Text(BankCoinCount(side, i).ToString(), r.X + 240, r.Y + 10, gold, .85f);
            }
            Text(bankCoinSource >= 0 && bankCoinSource != side ? "Place coins here" : side == 0 ? "Money in your purse" : "Money kept at the bank", box.X + 18, 491, muted, .78f);
        }
        Text("RECENT TRANSACTIONS", 170, 545, gold, .85f);
        // Shows the last three ledger lines, newest first.
        var entries = hero.BankLedger.TakeLast(3).Reverse().ToArray();
        if (entries.Length == 0) Text("Your ledger is ready for its first entry.", 182, 578, muted, .8f);
        for (var i = 0; i < entries.Length; i++) WrappedText(entries[i], new(182, 574 + i * 25, 904, 24), ink, .74f);
        Text("VAULT STORAGE", 170, 663, gold, .83f);
        Text($"{Adventurer.UsedSlots(hero.Vault)} used · {world.VaultCapacityLabel} capacity", 170, 690, muted, .8f);
        // Once the hero has unlimited storage or a capacity of at least 300, the button only
        // reports the state, and the click handler ignores it.
        var upgrade = world.HasUnlimitedVault ? "UNLIMITED STORAGE" : hero.VaultCapacity >= 300 ? "GRAND VAULT OWNED" : "UPGRADE TO 300 · 25 platinum";
        Button(BankUpgrade, upgrade, false, .83f);
        // Darkens the upgrade button in the same two cases that the click handler refuses to act
        // on.
        if (world.HasUnlimitedVault || hero.VaultCapacity >= 300) Fill(BankUpgrade, Color.Black * .25f);
        Panel(new(155, 726, 955, 44), gold * .25f);
        WrappedText(WindowFeedback.Length > 0 ? WindowFeedback : "Use the wall vault to store belongings.", new(170, 736, 925, 28), gold, .75f);
        // The popup asks how many coins of bankDenomination to lift from the side stored in
        // bankQuantitySource.
        if (bankQuantitySource >= 0)
        {
            var p = BankQuantityPopup;
            Panel(p, gold);
            Text("Pick up " + CoinNames[bankDenomination].ToLowerInvariant(), p.X + 16, p.Y + 14, gold, .85f);
            InputBox(BankQuantityBox,
                bankAmount, "amount", "Quantity");
            Button(BankQuantityConfirm, "PICK UP", false, .8f);
            Button(BankQuantityCancel, "CANCEL", false, .8f);
        }
    }
    /// <summary>
    /// Handles a click in the banker window and returns false only when another window is open.
    /// Every other click is consumed, even one that hits nothing. The takeAll flag does what Shift
    /// does.
    /// </summary>
    private bool ClickBankingWindow(Point p, bool takeAll = false)
    {
        if (modal != "banker") return false;
        RefreshFeedbackScope();
        // The popup is modal: the confirm button applies it, a click on cancel or outside the
        // popup cancels it, and a click in the box gives it text focus.
        if (bankQuantitySource >= 0) { if (BankQuantityConfirm.Contains(p)) ConfirmBankQuantity(); else if (BankQuantityCancel.Contains(p) || !BankQuantityPopup.Contains(p)) CancelBankCoins(); else if (BankQuantityBox.Contains(p)) textFocus = "amount"; return true; }
        textFocus = "";
        if (bankCoinSource >= 0)
        {
            // While coins are held, a click on the source side puts them back. A click on the
            // other side makes the transfer. A click anywhere else is swallowed, so the coins stay
            // held.
            for (var side = 0; side < 2; side++) if (BankSide(side).Contains(p))
            {
                if (side == bankCoinSource) { CancelBankCoins(); return true; }
                // The limit uses integer division of the source balance by the coin value, so only
                // whole coins count. For example, a balance of 250 with a coin value of 100 allows
                // at most 2. The check runs before the multiplication below, so an oversized
                // quantity never reaches it.
                if (!long.TryParse(bankAmount, out var quantity) || quantity <= 0 || quantity > BankSourceBalance(bankCoinSource) / CoinValues[bankDenomination]) { serviceFeedback = "Choose a quantity available on that side."; return true; }
                // Coins taken from carried money are a deposit; coins taken from the bank are a
                // withdrawal.
                var deposit = bankCoinSource == 0;
                var amount = quantity * CoinValues[bankDenomination];
                ServiceAction(() => campaign.BankMoney(amount, deposit));
                // The held state is cleared whether or not the transfer went through, so a failed
                // transfer needs a new pickup.
                CancelBankCoins();
                return true;
            }
            return true;
        }
        // Clicks with nothing held look for a stack across both sides and all four denominations.
        for (var side = 0; side < 2; side++) for (var i = 0; i < 4; i++) if (BankCoinStack(side, i).Contains(p))
        {
            var balance = BankCoinCount(side, i);
            if (balance == 0) { serviceFeedback = $"No {CoinNames[i].ToLowerInvariant()} on this side."; return true; }
            bankDenomination = i; bankPickupPoint = p; serviceFeedback = "";
            var keyboard = Keyboard.GetState();
            // Shift or takeAll lifts the whole displayed count at once and skips the popup. A
            // plain click opens the popup with 1 already filled in and the box focused.
            if (takeAll || keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift)) { bankCoinSource = side; bankAmount = balance.ToString(); }
            else { bankQuantitySource = side; bankAmount = "1"; textFocus = "amount"; }
            return true;
        }
        if (BankUpgrade.Contains(p) && !campaign.HasUnlimitedVault && campaign.Hero.VaultCapacity < 300) ServiceAction(campaign.UpgradeVault);
        return true;
    }
    /// <summary>
    /// Moves from choosing to holding. The quantity must parse and lie between 1 and the displayed
    /// count of that stack. On failure the popup stays open with a message.
    /// </summary>
    private void ConfirmBankQuantity()
    {
        if (bankQuantitySource < 0) return;
        var available = BankCoinCount(bankQuantitySource, bankDenomination);
        if (!long.TryParse(bankAmount, out var quantity) || quantity < 1 || quantity > available) { serviceFeedback = $"Choose a quantity from 1 to {available}."; return; }
        bankCoinSource = bankQuantitySource; bankQuantitySource = -1; textFocus = "";
        // The pickup point is reset to where the pointer is now, so the drag distance in
        // FinishBankCoinDrag is measured from this confirm, not from the first click.
        bankPickupPoint = pointerPosition;
    }
    /// <summary>
    /// Runs on release. It passes the point to ClickBankingWindow only when coins are held in the
    /// banker window, the pointer moved further than TesterPageSize in Manhattan distance, and the
    /// release lands on the side opposite the source.
    /// </summary>
    private void FinishBankCoinDrag(Point p)
    {
        // A release with real travel is a destination drop; ordinary clicks are complete toggles.
        if (bankCoinSource >= 0 && modal == "banker" && Math.Abs(p.X - bankPickupPoint.X) + Math.Abs(p.Y - bankPickupPoint.Y) > TesterPageSize && BankSide(1 - bankCoinSource).Contains(p)) ClickBankingWindow(p);
    }
    /// <summary>
    /// Each frame, drops any held or pending coins when the banker window is closed, the campaign
    /// or hero is missing, or the hero has no health left. With coins held, the mouse wheel changes
    /// the held amount.
    /// </summary>
    private void UpdateBankCoinCursor(MouseState mouse)
    {
        if (modal != "banker" || campaign is not { Hero.Health: > 0 }) { CancelBankCoins(); return; }
        if (bankCoinSource < 0) return;
        // Wheel input only counts while the game window is active and the amount text parses.
        if (IsActive && mouse.ScrollWheelValue != previousMouse.ScrollWheelValue && long.TryParse(bankAmount, out var current))
        {
            var available = BankSourceBalance(bankCoinSource) / CoinValues[bankDenomination];
            // When the source can no longer cover a single coin of this denomination, the held
            // coins are released.
            if (available == 0)
            {
                CancelBankCoins();
                return;
            }
            var direction = Math.Sign(mouse.ScrollWheelValue - previousMouse.ScrollWheelValue);
            // Each wheel movement steps the amount by one. Going up stops at the available count,
            // and going down stops at 1. For example, with 5 available, an amount of 5 stays 5 on
            // scroll up, and an amount of 1 stays 1 on scroll down.
            bankAmount = (direction > 0 ? (current >= available ? available : current + 1) : Math.Max(1, current - 1)).ToString();
        }
    }
    /// <summary>
    /// Draws the held coin icon and a count chip beside the pointer, and returns whether it drew
    /// them.
    /// </summary>
    private bool DrawBankHeldCoins()
    {
        if (bankCoinSource < 0 || modal != "banker") return false;
        CoinIcon(bankDenomination, pointerPosition.X + 18, pointerPosition.Y + 15);
        // Clamps the chip so it stays inside the window area even near its right or bottom edge.
        var chip = new Rectangle(Math.Clamp(pointerPosition.X + 34, 155, 830), Math.Clamp(pointerPosition.Y + 8, 180, 695), 280, 27);
        Panel(chip, gold); Text("×" + bankAmount + " " + CoinNames[bankDenomination], chip.X + 8, chip.Y + 7, ink, .78f);
        return true;
    }
    /// <summary>
    /// The pack side reuses shopPage as its page index, and the vault side uses vaultPage.
    /// </summary>
    private int VaultPage(int side) => side == 0 ? shopPage : vaultPage;
    private KeyValuePair<string, int>[] VaultEntries(int side) => (side == 0 ? campaign.Hero.Bag : campaign.Hero.Vault).Skip(VaultPage(side) * 10).Take(10).ToArray();
    /// <summary>
    /// Counts pages of ten by rounding up, with at least one page. For example, 27 entries give (27
    /// + 9) / 10 = 3 pages, and 0 entries still give 1.
    /// </summary>
    private int VaultPages(int side) => Math.Max(1, ((side == 0 ? campaign.Hero.Bag.Count : campaign.Hero.Vault.Count) + 9) / 10);
    /// <summary>
    /// Pulls both page indexes back into range, because the pack or the vault may have shrunk since
    /// the page was chosen.
    /// </summary>
    private void ClampVaultPages()
    {
        shopPage = Math.Clamp(shopPage, 0, VaultPages(0) - 1);
        vaultPage = Math.Clamp(vaultPage, 0, VaultPages(1) - 1);
    }
    /// <summary>
    /// Draws ten rows per side for the current page. Empty rows are outlined while an item is on
    /// the cursor, which marks them as places to drop it.
    /// </summary>
    private void DrawVaultWindow()
    {
        var world = campaign;
        ClampVaultPages();
        Text("YOUR PACK", 155, 207, gold, .95f);
        Text("VAULT · " + ProjectLegacy.Simulation.Campaign.Adventurer.UsedSlots(world.Hero.Vault) + " / " + world.VaultCapacityLabel, 655, 207, gold, .95f);
        Text("Pick up belongings to store them →", 155, 239, muted, .75f);
        Text("← Pick up stored belongings to retrieve them", 655, 239, muted, .75f);
        Fill(new(633, 204, 2, 542), gold * .45f);
        for (var side = 0; side < 2; side++)
        {
            var entries = VaultEntries(side);
            for (var slot = 0; slot < 10; slot++)
            {
                var row = TradeRow(side, slot);
                if (slot < entries.Length) TradeItemRow(row, entries[slot].Key, $"{Catalog.Items[entries[slot].Key].Name} ×{entries[slot].Value}");
                else { Fill(row, Color.Black * .13f); if (cursorItem is not null) Panel(row, gold * .25f); }
            }
            if (entries.Length == 0) Text(side == 0 ? "Your pack is empty." : "Your stored belongings will appear here.", 170 + side * 500, 281, muted, .82f);
            Button(PageArrow(side, false), "PREVIOUS", false, .7f);
            Button(PageArrow(side, true), "NEXT", false, .7f);
            Text($"{VaultPage(side) + 1} / {VaultPages(side)}", 330 + side * 500, 720, ink, .8f);
        }
        WrappedText(WindowFeedback.Length > 0 ? WindowFeedback : "Pick up → place on the other side. Wheel changes quantity.", new(155, 754, 550, 32), muted, .72f);
        DrawVendorCoins();
    }
    /// <summary>
    /// Handles only the page arrows of each side, clamping the new page to the range. It consumes
    /// every click while the vault window is open.
    /// </summary>
    private bool ClickVaultWindow(Point p)
    {
        if (modal != "vault") return false;
        ClampVaultPages();
        for (var side = 0; side < 2; side++)
        {
            var page = VaultPage(side);
            if (PageArrow(side, false).Contains(p)) page--;
            if (PageArrow(side, true).Contains(p)) page++;
            page = Math.Clamp(page, 0, VaultPages(side) - 1);
            if (side == 0) shopPage = page; else vaultPage = page;
        }
        return true;
    }
    /// <summary>
    /// Builds one named check scene in town with game master mode on, then drives the interface
    /// with scripted clicks. It returns false for names outside BankingInterfaceScenes. Each failed
    /// Check throws an InvalidOperationException, and a completed run prints how many checks
    /// passed.
    /// </summary>
    private bool SetupBankingInterfaceScene(string scene)
    {
        if (!BankingInterfaceScenes.Contains(scene)) return false;
        var world = campaign;
        world.Test("town");
        if (!world.GameMasterMode) world.ToggleGameMaster();
        modal = ""; sidebarTab = 0; cursorItem = null; heldCoins = 0; shopPage = vaultPage = bankDenomination = 0;
        var checks = 0;
        void Check(bool value, string why) { if (!value) throw new InvalidOperationException("Bank UI: " + why); checks++; }
                // Sets both balances by reflection, so the scenes that follow start from known
                // amounts.
                typeof(Adventurer).GetProperty("Coins")!.SetValue(world.Hero, 1_020_350L);
                typeof(Adventurer).GetProperty("BankCoins")!.SetValue(world.Hero, 2_340_567L);
                if (scene == "update10-banker")
                {
                    world.Map.Residents.Add(new("Banking fixture", Service.Banker, world.Position, "banker"));
                    modal = "banker";
                    var total = world.Hero.Coins + world.Hero.BankCoins;
                    // For each denomination, the scene runs the full cycle: popup, confirm, drop a
                    // deposit, then pick up from the bank and drag back. It checks that the
                    // combined total does not change.
                    for (var i = 0; i < 4; i++)
                    {
                        var startingOnHand = world.Hero.Coins; var startingBank = world.Hero.BankCoins;
                        CampaignClick(BankCoinStack(0, i).Center, 1);
                        Check(bankQuantitySource == 0 && bankCoinSource < 0 && world.Hero.Coins == startingOnHand, "ordinary click asks before pickup");
                        bankAmount = "1"; CampaignClick(BankQuantityConfirm.Center, 2);
                        Check(bankQuantitySource < 0 && bankCoinSource == 0 && world.Hero.Coins == startingOnHand, "confirmed stack remains in source until drop");
                        CampaignClick(BankSide(1).Center, 3);
                        Check(world.Hero.Coins == startingOnHand - CoinValues[i] && world.Hero.BankCoins == startingBank + CoinValues[i], "drop deposits chosen denomination");
                        CampaignClick(BankCoinStack(1, i).Center, 4); bankAmount = "1"; CampaignClick(BankQuantityConfirm.Center, 5);
                        // This drag counts only if the pointer travelled far enough from the point
                        // recorded in ConfirmBankQuantity.
                        FinishBankCoinDrag(BankSide(0).Center);
                        Check(world.Hero.Coins == startingOnHand && world.Hero.Coins + world.Hero.BankCoins == total, "withdrawal conserves both balances");
                    }
                    CampaignClick(BankCoinStack(0, 0).Center, 6); CampaignClick(BankQuantityCancel.Center, 7);
                    Check(bankCoinSource < 0 && bankQuantitySource < 0 && world.Hero.Coins == 1_020_350, "popup cancellation leaves no held stack");
                    CampaignClick(BankCoinStack(1, 0).Center, 8); Check(CancelCursorInventory() && bankQuantitySource < 0, "Escape/right-click can dismiss quantity entry");
                    ClickBankingWindow(BankCoinStack(0, 0).Center, takeAll: true);
                    Check(bankCoinSource == 0 && bankQuantitySource < 0 && bankAmount == "50", "Shift shortcut takes complete displayed stack");
                    CampaignClick(BankSide(0).Center, 9); Check(bankCoinSource < 0 && world.Hero.Coins == 1_020_350, "returning held coins to source cancels");
                    // The amount is set to long.MaxValue. ConfirmBankQuantity rejects it against
                    // the displayed count, so the popup stays open and no transfer happens.
                    CampaignClick(BankCoinStack(0, 3).Center, 10); bankAmount = long.MaxValue.ToString(); CampaignClick(BankQuantityConfirm.Center, 11);
                    Check(bankCoinSource < 0 && bankQuantitySource == 0 && world.Hero.Coins == 1_020_350, "overflow quantity cannot create stack or transfer");
                    bankAmount = "0"; ConfirmBankQuantity(); Check(bankCoinSource < 0, "zero quantity rejected");
                    bankAmount = "-1"; ConfirmBankQuantity(); Check(bankCoinSource < 0, "negative quantity rejected");
                    CancelBankCoins();
                    CampaignClick(BankCoinStack(0, 1).Center, 12); bankAmount = "2"; cleanupPointer = BankQuantityBox.Center;
                }
                else if (scene == "update10-vault")
                {
                    world.Map.Residents.Add(new("Vault fixture", Service.Vault, world.Position, "banker"));
                    // Empties the pack and the vault, then fills the vault with enough entries to
                    // span several pages. The sword count is meant to push the used slots past
                    // 300.
                    world.SetSkinRank(255); world.Hero.Bag.Clear(); world.Hero.Vault.Clear();
                    world.Hero.Bag["balm"] = 5;
                    foreach (var item in Catalog.Items.Values.Where(i=>i.Slot!="Bag").Take(27)) world.Hero.Vault[item.Id]=1;
                    world.Hero.Vault["sword"]=350;
                    modal="vault"; CampaignClick(PageArrow(1,true).Center,1); Check(vaultPage==1&&shopPage==0,"vault next keeps pack page unchanged");
                    CampaignClick(PageArrow(0,true).Center,2); Check(shopPage==0&&vaultPage==1,"pack cannot advance past its own page count");
                    CampaignClick(TradeRow(0,0).Center,3); Check(cursorItem?.Id=="balm","pickup uses pack page");
                    cursorItem=cursorItem with{Count=2}; var stored=world.Hero.Vault.GetValueOrDefault("balm");
                    // Jumps to the last vault page and drops onto its final row to store part of
                    // the held balm.
                    vaultPage=VaultPages(1)-1; CampaignClick(TradeRow(1,9).Center,4);
                    Check(world.Hero.Bag.GetValueOrDefault("balm")==3&&world.Hero.Vault.GetValueOrDefault("balm")==stored+2,"partial deposit succeeds beyond normal capacity");
                    Check(world.VaultCapacityLabel=="Unlimited"&&ProjectLegacy.Simulation.Campaign.Adventurer.UsedSlots(world.Hero.Vault)>300,"unlimited label with actual stored excess");
                    // Finds the page and row where balm now sits in the vault, so the withdrawal
                    // clicks the row that is actually displayed.
                    var index=Array.FindIndex(world.Hero.Vault.Keys.ToArray(),id=>id=="balm"); vaultPage=index/10;
                    CampaignClick(TradeRow(1,index%10).Center,5); Check(cursorItem?.Id=="balm"&&cursorItem.Source=="vault","withdraw pickup uses displayed vault page");
                    cursorItem=cursorItem with{Count=1}; CampaignClick(TradeRow(0,0).Center,6); Check(world.Hero.Bag["balm"]==4&&world.Hero.Vault["balm"]==stored+1,"partial withdrawal conserves both stacks");
                    // Oversized page indexes test that ClampVaultPages brings both sides back into
                    // range.
                    shopPage=999; vaultPage=999; ClampVaultPages();
                    Check(shopPage==0&&vaultPage==VaultPages(1)-1,"stale pages clamp after content changes");
                    shopPage=vaultPage=0; cursorItem=null; cleanupPointer=new(640,190);
                }
                else if (scene == "update10-coins")
                {
                    // Checks that the purse coin slots run right to left as the denomination index
                    // goes down.
                    Check(CoinSlot(3).Left<CoinSlot(2).Left&&CoinSlot(2).Left<CoinSlot(1).Left&&CoinSlot(1).Left<CoinSlot(0).Left,"descending purse icon positions");
                    for (var i=0;i<4;i++){modal="";heldCoins=0;CampaignClick(CoinSlot(i).Center,i+1);Check(modal=="coins"&&coinType==i,"coin icon selects matching denomination");coinQuantity="1";ClickCoinModal(new(400,510));Check(heldCoins==CoinValues[i],"selected denomination has correct cursor value");}
                    modal="";heldCoins=0;cleanupPointer=CoinSlot(3).Center;
                }
                else
                {
                    // Places the hero on the tile just below the tanner resident, then opens the
                    // tanner window for its recipe checks.
                    var banker=world.Map.Residents.First(n=>n.Service==Service.Tanner);typeof(CampaignWorld).GetProperty("Position")!.SetValue(world,new Tile(banker.Position.X,banker.Position.Y+1));conversationNpc=banker;modal="tanner";
                    Check(TannerRecipes().Length==world.AvailableTanningRecipes.Count(),"tanner screen uses regional availability");
                    Check(TannerRecipes().All(r=>!r.Item.Contains("dragon")),"starter tanner cannot craft dragon armor");
                    tanningPage=0;
                }
        Console.WriteLine($"Bank UI checks: {scene}: {checks} passed");
        return true;
    }
    /// <summary>
    /// Gives the stow button (upper row) or the return button (lower row) for a pocket; pockets are
    /// laid out 300 pixels apart.
    /// </summary>
    private static Rectangle BeltTransfer(int pocket,bool into)=>new(207+pocket*300,into?630:682,245,40);
    /// <summary>
    /// Picks a 627-pixel quadrant of the 1254-square belt sheet. An empty pocket always uses
    /// quadrant 0, and a filled pocket uses its index plus one. For example, pocket 2 with potions
    /// gives index 3, which is the tile at 627, 627.
    /// </summary>
    private void BeltPocketArt(int pocket,int count,Rectangle box)
    {
        var index=count==0?0:pocket+1;
        Illustration(new("belt-pockets-v13",(index%2)*627,(index/2)*627,627,627,1254,1254),box);
    }
    /// <summary>
    /// Draws one card per belt kind, with art, a count, a ten-segment fill bar, the bag count and
    /// the two transfer buttons.
    /// </summary>
    private void DrawBeltWindow()
    {
        var hero=campaign.Hero;
        Text("PROVISIONS FOR THE ROAD",185,205,gold,1.2f);
        Text("Three dedicated pockets · 10 potions each · no bag slots used",185,246,muted,.9f);
        var names=new[]{"VITALITY","MANA","ENDURANCE"};var colours=new[]{new Color(180,92,85),new Color(85,149,191),new Color(100,163,113)};
        for(var i=0;i<3;i++)
        {
            var kind=Adventurer.BeltKinds[i];var x=192+i*300;var amount=hero.Belt.GetValueOrDefault(kind);var bag=hero.Bag.GetValueOrDefault(kind);
            Fill(new(x,295,275,302),new(13,22,28));Fill(new(x+20,295,235,2),colours[i]*.65f);
            Text(names[i],x+22,313,colours[i],.85f);
            BeltPocketArt(i,amount,new(x+45,342,185,166));
            Text(Catalog.Items[kind].Name,x+22,520,gold,.85f);Text(amount==0?"EMPTY POCKET":$"{amount} / 10 READY",x+22,551,amount==0?muted:ink,.85f);
            for(var j=0;j<10;j++)Fill(new(x+23+j*23,579,17,3),j<amount?colours[i]:new(45,54,59));
            Text($"In bag: {bag}",x+15,605,muted,.85f);
            // Stowing needs at least one potion in the bag and a pocket below BeltStackLimit;
            // returning needs a pocket that is not empty.
            BeltTransferButton(i,true,bag>0&&amount<Adventurer.BeltStackLimit);BeltTransferButton(i,false,amount>0);
            Inspectable(new(x,295,275,302),kind);
        }
        Text("Move one potion per click. Hover a pocket to inspect its contents.",207,740,muted,.85f);
        PaperlessFeedback();
    }
    /// <summary>
    /// An enabled transfer is a normal button. A disabled one is drawn as a dark box with grey
    /// text, so it looks like a button but offers none.
    /// </summary>
    private void BeltTransferButton(int i,bool into,bool enabled)
    {
        var r=BeltTransfer(i,into);var label=into?"+  STOW FROM BAG":"−  RETURN TO BAG";
        if(enabled)Button(r,label,false,.85f);
        else{Fill(r,new(17,27,34));Text(label,r.X+10,r.Y+10,new(83,97,104),.85f);}
    }
    /// <summary>
    /// Draws the compact belt strip of three pocket tiles, each with its count and bag count. A
    /// tile lights up under the pointer and can be inspected.
    /// </summary>
    private void DrawBeltHud()
    {
        var hero=campaign.Hero;
        for(var i=0;i<3;i++)
        {
            var kind=Adventurer.BeltKinds[i];var x=832+i*102;var amount=hero.Belt.GetValueOrDefault(kind);
            var r=new Rectangle(x,484,94,47);Panel(r,r.Contains(pointerPosition)?gold:null);
            BeltPocketArt(i,amount,new(x+3,485,44,44));
            Text($"{amount}/10",x+47,489,amount==0?muted:gold,.82f);Text($"+{hero.Bag.GetValueOrDefault(kind)} bag",x+47,511,muted,.65f);
            Inspectable(r,kind);
        }
    }
}
