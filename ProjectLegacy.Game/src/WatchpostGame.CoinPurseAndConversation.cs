/*
 * Sets up a handful of named screenshot scenes, and runs the coin purse, the cover-cropped splash
 * art, the conversation lease and the dialogue page for residents, landmarks and quests. The
 * string in modal decides which panel draws and which click handler takes input, and each handler
 * switches panels by assigning it. Coin selection flows from ClickCoinPurse to the "coins" modal
 * to heldCoins on the cursor, and coinReturnModal remembers whether to go back to the player
 * trade. Dialogue begins in BeginStoryDialogue, ExamineLandmark or BeginConversation, which set
 * the fields that DrawConversationPage and ClickConversationPage read; those two must share the
 * same rectangles and five-topics-per-page arithmetic.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using MapPoint = Microsoft.Xna.Framework.Point;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Clears the pointer and zoom before checking the name, so even a rejected scene resets them;
    /// a known scene first puts the hero at tile (16,17) in region 16 with one lit lantern before
    /// the scene-specific branch runs.
    /// </summary>
    private bool SetupCleanupScene(string scene)
    {
        cleanupPointer = null;
        worldZoomIndex = 1;
        if (!CleanupScenes.Contains(scene)) return false;
        var w = campaign; MoveCampaign(new Tile(16, 17), 16); w.Hero.Bag["lantern"] = 1; w.LightLantern();
        if (scene.StartsWith("belt-"))
        {
            modal = "belt";
            for (var slot = 0; slot < 3; slot++)
            {
                var kind = Adventurer.BeltKinds[slot];
                w.Hero.Belt[kind] = 0; w.Hero.Bag[kind] = 12;
                // belt-full asks for 10 of each kind, belt-mixed for slot*4 (0, 4, 8), and any
                // other belt- scene for 0.
                var wanted = scene == "belt-full" ? 10 : scene == "belt-mixed" ? slot * 4 : 0;
                // Each click must move exactly one item, as the check below expects; for
                // belt-mixed slot 2 that is 8 clicks, leaving belt 8 and bag 4.
                for (var attempt = 0; attempt < wanted; attempt++) ModalClick(BeltTransfer(slot, true).Center, attempt);
                if (w.Hero.Belt[kind] != wanted || w.Hero.Bag[kind] != 12 - wanted) throw new Exception("Belt transfer failed");
            }
        }
        else if (scene == "inspect-pack") { sidebarTab = 0; w.Hero.Bag.Clear(); w.Hero.Bag["starweave-relic"]=1; cleanupPointer=CampaignSlot(0).Center; }
        else if (scene == "inspect-gear") { w.Hero.Gear["Chest"]="starweave-relic"; modal="character"; cleanupPointer=GearBox("Chest").Center; }
        else if (scene == "inspect-shop") { MoveCampaign(new Tile(39,45),0); modal="merchant"; cleanupPointer=TradeRow(0,3).Center; }
        else if (scene == "inspect-loot") { var g=w.Map.Loot.First(); g.Items["starweave-relic"]=1; selectedLoot=g.Id; modal="loot"; cleanupPointer=LootCard(0).Center; }
        else if (scene == "inspect-reward") { w.CompletedQuests.Add("bells-beneath-mire"); var npc=w.Regions[15].Residents.Single(n=>n.Name=="Lanternwake sage"); MoveCampaign(new Tile(npc.Position.X,npc.Position.Y+1),15); InteractCampaign(npc); cleanupPointer=new(450,578); }
        else if (scene == "abbey-door")
            MoveCampaign(new Tile(18,16), 16);
        else if (scene == "abbey-door-open") {
            MoveCampaign(new Tile(19,16), 16);
            // The hero first stands at (19,16), next to the door at (20,16); the scene throws if
            // the toggle reports failure, then steps back to (18,16).
            if (!w.ToggleDoor(new Tile(20,16))) throw new Exception("Abbey door failed to open");
            MoveCampaign(new Tile(18,16), 16);
        }
        else if (scene == "abbey-shrine")
            MoveCampaign(new Tile(54,28), 16);
        else if (scene == "shoreline") MoveCampaign(new Tile(36, 51), 15);
        else if (scene == "fen-ruin") MoveCampaign(new Tile(49, 45), 15);
        else if (scene == "lair-clean") MoveCampaign(new Tile(52, 29), 4);
        else if (scene == "drake-ice")
        {
            // Places the hero two tiles left and two tiles down from the first matching mob; First
            // throws if the region has none.
            var d = w.Regions[11].Mobs.First(m => m.Kind == "rimedrake"); MoveCampaign(new Tile(d.Position.X - 2, d.Position.Y + 2), 11);
        }
        else if (scene == "dragon-ice")
        {
            var d = w.Regions[12].Mobs.First(m => m.Kind == "icedragon"); MoveCampaign(new Tile(d.Position.X - 2, d.Position.Y + 2), 12);
        }
        else if (scene.StartsWith("zoom-")) {
            // zoom-close selects zoom index 2, and every other zoom- scene selects index 0.
            worldZoomIndex = scene == "zoom-close" ? 2 : 0;
            foreach (var (dx,dy) in new[]{(0,0),(1,1),(-2,-2),(3,-1)}) {
                var tile=new Tile(w.Position.X+dx,w.Position.Y+dy);
                var point=CampaignPoint(tile);
                // Shifts the tile's point by 40, scales it about (408,384) by the current zoom,
                // and requires CampaignScreenTile to map it back to the same tile for each of the
                // four offsets.
                var p=new MapPoint((int)(408+(point.X+40-408)*WorldZoom),(int)(384+(point.Y+40-384)*WorldZoom));
                if(CampaignScreenTile(p)!=tile) throw new Exception("Zoom targeting roundtrip failed");
            }
        }
        else if (scene.StartsWith("partial-robe") || scene.StartsWith("rig-partial"))
        {
            // The female variant builds a new campaign and reassigns w, so the gear changes below
            // apply to the new world rather than to the one moved earlier.
            if (scene.EndsWith("female")) { choice=choice with{Body=1}; campaign=new(choice,731,true); w=campaign; w.Test("mastery"); w.ToggleGameMaster(); }
            // The keys are copied to an array first, so the loop never enumerates the collection
            // it is writing to.
            foreach (var k in w.Hero.Gear.Keys.ToArray()) w.Hero.Gear[k] = null;
            w.Hero.Gear["Chest"] = "starweave-relic"; w.Hero.Gear["Main hand"] = "staff"; modal = "character";
        }
        else if (scene == "display-check")
        {
            modal = "settings"; settingsTab = 2;
        }
        else if (scene == "sound-check")
        {
            modal = "settings"; settingsTab = 0;
        }
        // Backdates the parchment open time by 0.3 seconds, so anything timed from it starts
        // partway through.
        parchmentOpened = uiTime - 0.3;
        Console.WriteLine("Cleanup screenshot: " + scene);
        return true;
    }

    /// <summary>
    /// Coins already offered in a player trade are held back while the trade is open, or while the
    /// coin modal was opened from it; &amp;&amp; binds before ||, so either case applies. For
    /// example, 500 carried with 120 offered leaves 380, and the result never drops below zero.
    /// </summary>
    private long AvailableTradeCoins => Math.Max(0L,campaign.Hero.Coins-(modal=="player-trade" || modal=="coins" && coinReturnModal=="player-trade"?playerTrade?.YourCoins??0:0));
    /// <summary>
    /// Reverses the order, so denomination 3 takes the leftmost column and denomination 0 the
    /// rightmost.
    /// </summary>
    private static int CoinColumn(int denomination) => 3-denomination;
    private static Rectangle CoinSlot(int i)=>new(832+CoinColumn(i)*102,838,94,30);
    private void CoinIcon(int i, int x, int y)
    {
        var c=i==2?new Color(175,210,224):i==1?gold:i==0?new Color(192,165,221):Color.Silver;
        Halo(new(x,y),22,c*0.25f);
        Ring(new(x,y),9,c,1,3);
        Ring(new(x,y),6,c*0.65f,1,1);
        // One-letter labels (indices 0 and 1) shift left by 4 and two-letter labels by 7, so the
        // text sits centred in the ring.
        Text(new[]{"S","G","Pt","Pd"}[i],x-(i<2?4:7),y-7,c,0.65f);
    }
    private void DrawCoinPurse()
    {
        // The first three slots show the quotient modulo 100, so each shows at most 99; index 3
        // shows its full quotient.
        for(var i=0;i<4;i++){ var b=CoinSlot(i); Panel(b); CoinIcon(i,b.X+16,b.Y+15); var count=campaign.Hero.Coins/CoinValues[i]; if(i<3) count%=100; Text(count.ToString(),b.X+32,b.Y+8,gold,0.8f); }
    }
    private void DrawCoinTooltip()
    {
        if(modal!=""||sidebarTab!=0||heldCoins>0||cursorItem is not null) return;
        // Clamping x to 1122 keeps the 110-wide tooltip ending by 1232; the rightmost slot starts
        // at 1138 and would otherwise push it further right.
        for(var i=0;i<4;i++) if(CoinSlot(i).Contains(pointerPosition)) { var b=CoinSlot(i); var r=new Rectangle(Math.Min(b.X, 1122), b.Y - 34, 110, 28); Panel(r,gold); Text(CoinNames[i],r.X+10,r.Y+6,ink,.78f); }
    }
    private bool ClickCoinPurse(MapPoint p) {
        // While another modal is open, the purse only reacts if the cursor inventory is showing or
        // a player trade is in progress.
        if (modal != "" && modal != "player-trade" && !CursorInventoryOpen) return false;
        if(heldCoins>0) {
            // Holding coins never subtracts them from the purse (only MoveCoins does), so zeroing
            // heldCoins is enough to put them back.
            if(sidebarTab == 0 && Enumerable.Range(0, 4).Any(i => CoinSlot(i).Contains(p))) { heldCoins=0; return true; } // Drop to purse.
            // Returns false with the coins still held, so another handler can take the click.
            if (modal == "player-trade") return false; // Keep coins in hand.
            // Coins drop only on the hero's own tile, and only when the click lands inside the
            // map.
            if (mapBounds.Contains(p) && CampaignScreenTile(p)==campaign.Position) { campaign.MoveCoins(heldCoins,"ground"); heldCoins=0; return true; }
            // Any other click with coins held shows the hint and is consumed, so nothing else
            // reacts to it.
            frontError="Click the ground beneath you to drop coins, or right-click to cancel."; return true;
        }
        if(sidebarTab != 0 || cursorItem is not null) return false;
        for(var i=0;i<4;i++) if(CoinSlot(i).Contains(p)) {
            // Opens the quantity modal with "1" typed in and remembers whether to return to the
            // player trade afterwards.
            coinType=i; coinQuantity="1"; coinReturnModal = modal == "player-trade" ? "player-trade" : ""; modal="coins"; textFocus="coinQuantity"; return true;
        }
        return false;
    }
    private bool DrawCoinModal() {
        if(modal!="coins")return false;
        Panel(new(190,290,570,270),gold); Text("COIN PURSE · "+CoinNames[coinType].ToUpperInvariant(),214,310,gold,1.05f);
        Text("Choose coins; larger denominations make change automatically.",214,351,ink,.78f);
        Button(new(214,389,240,38),coinQuantity,textFocus=="coinQuantity",.9f);
        Button(new(470,389,260,38),"ALL AVAILABLE",false,.8f);
        Text("Available: "+Money.Format(AvailableTradeCoins),214,445,gold,.85f);
        Button(new(214,498,150,36),"CANCEL",false,.8f); Button(new(376,498,168,36),"TO CURSOR",true,.8f);
        // Deposit is hidden during a player trade, and ClickCoinModal ignores its rectangle in
        // that case too.
        if (coinReturnModal != "player-trade") Button(new(556, 498, 174, 36), "DEPOSIT", false, .8f);
        return true;
    }
    private bool ClickCoinModal(MapPoint p) {
        if(modal!="coins")return false;
        // Cancel goes back to the remembered modal, either empty or "player-trade".
        if (new Rectangle(214,498,150,36).Contains(p)) { modal = coinReturnModal; textFocus = ""; return true; }
        if(new Rectangle(214,389,240,38).Contains(p)) textFocus="coinQuantity";
        // Integer division fills in only whole coins of this denomination; 380 available at a
        // value of 100 gives "3".
        if(new Rectangle(470,389,260,38).Contains(p)) coinQuantity=(AvailableTradeCoins/CoinValues[coinType]).ToString();
        var deposit = coinReturnModal != "player-trade" && new Rectangle(556, 498, 174, 36).Contains(p);
        if(deposit||new Rectangle(376,498,168,36).Contains(p)) {
            // An unparsable amount, one of zero or less, or more whole coins than are available
            // keeps the modal open and shows an error.
            if(!long.TryParse(coinQuantity,out var amount)||amount<=0||amount>AvailableTradeCoins/CoinValues[coinType]) { frontError="Choose an amount you carry.";return true; }
            var value=amount*CoinValues[coinType];
            // Depositing moves the value to the bank at once, while TO CURSOR only records it in
            // heldCoins for a later drop.
            if (deposit) campaign.MoveCoins(value, "bank"); else heldCoins=value;
            modal=coinReturnModal;textFocus="";
        }
        // Every click is consumed while this modal is open, so nothing behind it reacts.
        return true;
    }
    private void DrawHeldCoins()
    {
        // Coins held from the bank take priority and suppress this purse display.
        if (DrawBankHeldCoins()) return;
        if(heldCoins<=0)return;
        // Leaving the playing screen discards the held amount.
        if (front != FrontScreen.Playing) { heldCoins=0; return; }
        // Clamps the held amount to the current purse in case coins were spent while holding them.
        heldCoins=Math.Min(heldCoins,campaign.Hero.Coins); if(heldCoins==0)return;
        CoinIcon(coinType,pointerPosition.X+16,pointerPosition.Y+12);
        Panel(new(52,714,340,54),gold);
        Text(Money.Format(heldCoins)+" on cursor",62,720,gold,.85f);
        Text(playerTrade != null?"Drop in the trade window to offer · Right-click cancels":"Click your ground tile to drop · Right-click cancels",62,746,ink,.68f);
    }

    private void DrawSplashCover()
    {
        if (!campaignArt.TryGetValue("splash", out var art)) return;
        // The larger ratio makes the source crop fill the whole 1280×900 target. For example, art
        // of 1920×1080 gives a scale of 0.833 and a 1536×1080 crop starting 192 pixels in from the
        // left.
        var scale = Math.Max(1280 / (float)art.Width, 900 / (float)art.Height);
        var width = (int)(1280 / scale);
        var height = (int)(900 / scale);
        sprites.Draw(art, new Rectangle(0, 0, 1280, 900), new Rectangle((art.Width - width) / 2, (art.Height - height) / 2, width, height), Color.White);
    }

    private void UpdateConversationLease(ProjectLegacy.Simulation.Campaign.CampaignWorld world, double seconds)
    {
        var name = modal == "dialogue" && conversationNpc != null ? conversationNpc.Name : "";
        // Offline, the world is told the current partner (or null) on every call, with no
        // heartbeat.
        if (!Online) { world.HoldConversation(name.Length > 0 ? conversationNpc : null); return; }
        // The timer keeps counting down even when no conversation is open; a change of name alone
        // is enough to trigger the next send.
        conversationHeartbeat -= seconds;
        // Online, KeepConversation runs once whenever the name changes, including once with an
        // empty name when dialogue closes, and then every 1.5 seconds while a conversation stays
        // open.
        if (name != heldConversationName || (name.Length > 0 && conversationHeartbeat <= 0))
        {
            world.KeepConversation(name);
            heldConversationName = name;
            conversationHeartbeat = 1.5;
        }
    }

    private void ExamineLandmark(ProjectLegacy.Simulation.Campaign.StorySite site)
    {
        // Sites whose id starts with "sluice-" show fixed wording instead of the site's own text.
        BeginStoryDialogue(site.Name, site.Id.StartsWith("sluice-") ? "An iron sluice wheel stands above the dark water. Turn it to reset this part of the old waterworks." : site.Text);
        // Must come after BeginStoryDialogue, because that call clears dialogueLandmark.
        dialogueLandmark = site;
        landmarkActivated = false;
        landmarkPending = 0;
    }

    private void BeginStoryDialogue(string title, string body)
    { dialogueLandmark = null; conversationNpc = null; conversationTopics = false; dialogueQuestId = null; pagedDialogue=""; dialoguePage=0; dialogueTitle=title; dialogueBody=body; parchmentOpened=uiTime; modal = "dialogue"; }

    private void BeginConversation(ProjectLegacy.Simulation.Campaign.Resident npc)
    {
        if (!campaign.HasMeaningfulDialogue(npc)) return;   // Ambiance-only residents have no interactive conversation.
        dialogueLandmark = null; conversationNpc = npc; dialogueTitle = npc.Name; dialogueQuestId = null; conversationTopics = true; conversationTopicPage = 0; dialogueBody = ""; parchmentOpened = uiTime; modal = "dialogue";
        // For this one resident, the veilbinding topic opens on its own until the player has heard
        // it or bought it.
        if (npc.Name == "Sage Elowen" && !campaign.VeilbindingPurchased && !campaign.StoryFlags.Contains("heard:veilbinding"))
            SelectConversationTopic(new ConversationTopic("veilbinding", "A thread home"));
    }

    private void SelectConversationTopic(ConversationTopic topic)
    {
        // The two topics other than ignareth-open-forge open the service in recovery mode.
        if (topic.Id is "ignareth-open-forge" or "ignareth-open-recovery" or "recovery-open")
        { OpenIgnarethService(topic.Id != "ignareth-open-forge"); return; }
        if (topic.Id is "soulbind-here" or "bind-soul")
        {
            conversationTopics = false;
            dialogueQuestId = null;
            var bound = campaign.BindSoul();
            // When Forward is set and the binding returned true, a placeholder line shows;
            // otherwise the latest campaign message shows, or the fallback if there are none.
            dialogueBody = campaign.Forward != null && bound
                ? "The soulbinder begins the rite…" : campaign.Messages.LastOrDefault() ?? "The binding could not be made.";
            pagedDialogue = "";
            dialoguePage = 0;
            return;
        }
        conversationTopics = false;   // Detailed exposition appears on a cleanly turned page.
        // conversationNpc is non-null here, because both callers reach this only with a resident
        // set.
        dialogueQuestId = topic.QuestId; dialogueBody = campaign.ReadConversationTopic(conversationNpc!, topic.Id); pagedDialogue = ""; dialoguePage = 0;
    }

    private void DrawConversationPage()
    {
        var w = campaign;
        var herald = conversationNpc?.Role == "herald-storyteller";
        if (herald) StandaloneArt("herald-portrait-v1", new Rectangle(310, 333, 56, 56));
        PaperParagraph(dialogueTitle, herald ? new(380, 340, 570, Left) : new(310, 340, 640, Left), 1.2f);
        if (conversationNpc != null && conversationTopics)
        {
            var topics = w.ConversationTopics(conversationNpc);
            // Rounds up to pages of five with a minimum of one; 11 topics give 3 pages and 0
            // topics give 1.
            var pages = Math.Max(1, (topics.Length + 4) / 5);
            // Clamps the page in case the topic list has shrunk since it was last shown.
            conversationTopicPage = Math.Clamp(conversationTopicPage, 0, pages - 1);
            foreach (var (topic, row) in topics.Skip(conversationTopicPage * 5).Take(5).Select((t, i) => (t, i)))
            {
                var slot = new Rectangle(310, 397 + row * 38, 640, 34);
                PaperButton(slot, "", false);
                PaperParagraph(topic.Label, new(slot.X + 10, slot.Y + 6, slot.Width - 20, 24), 1.05f);
            }
            if (pages > 1) { PaperButton(DialoguePrevious, "← BACK", false); Text($"{conversationTopicPage + 1} / {pages}", 600, 658, parchmentMuted, .8f); PaperButton(DialogueNext, "MORE →", false); }
            PaperButton(new(505, 600, 240, 38), "FAREWELL", false);
            return;
        }
        // A quest shows only if its id matches and this resident gives it.
        var quest = conversationNpc == null || dialogueQuestId == null ? null
            : QuestCatalog.All.FirstOrDefault(q => q.Id == dialogueQuestId && q.GivenBy(conversationNpc));
        DrawDialoguePages(quest);
        if (quest != null)
        {
            PaperParagraph(quest.Name, new(310 ,514 ,640 ,24), 1.05f);
            Text($"Reward: {Money.Format(quest.Silver)} · {quest.Experience:N0} XP", 310, 540, parchmentMuted, 1.05f);
            var gift = quest.RewardFor(w.Hero.Class); if (gift != null) { Inspectable(new(310,568,640,25),gift); SkillArt(Catalog.Items[gift].Icon,new(310,561,32,32)); PaperParagraph((Catalog.Items[gift].Slot=="Bag"?"Pack upgrade: ":"Item: ")+Catalog.Items[gift].Name,new(354,568,596,25),1.05f); }
            if (!w.AcceptedQuests.Contains(quest.Id))
                PaperButton(new Rectangle(310, 600, 240, 38), "ACCEPT QUEST", true);
            else if (w.QuestReady(quest.Id))
                PaperButton(new Rectangle(310, 600, 240, 38), "COMPLETE QUEST", true);
            else
                Text("TASK IN PROGRESS", 320, 611, parchmentMuted, .8f);
            PaperButton(new Rectangle(710, 600, 240, 38), "OTHER TOPICS", false);
        }
        else if (dialogueLandmark != null)
        {
            // The button is only active until the landmark is activated; a nonzero pending value
            // shows the in-progress label.
            PaperButton(new Rectangle(310, 600, 240, 38), landmarkActivated ? "ACTIVATED" : landmarkPending != 0 ? "ACTIVATING…" : "ACTIVATE", !landmarkActivated);
            PaperButton(new Rectangle(710, 600, 240, 38), "CLOSE", false);
        }
        else
            PaperButton(new Rectangle(505, 600, 240, 38), conversationNpc == null ? "FAREWELL" : "OTHER TOPICS", false);
    }

    private void ClickConversationPage(MapPoint p)
    {
        var w = campaign;
        if (conversationNpc != null && conversationTopics)
        {
            var topics = w.ConversationTopics(conversationNpc);
            var pages = Math.Max(1, (topics.Length + 4) / 5);
            if (DialoguePrevious.Contains(p)) { conversationTopicPage = Math.Max(0, conversationTopicPage - 1); return; }
            if (DialogueNext.Contains(p)) { conversationTopicPage = Math.Min(pages - 1, conversationTopicPage + 1); return; }
            if (new Rectangle(505, 600, 240, 38).Contains(p)) { modal = ""; return; }
            // The bound on topics.Length makes the empty rows on the last page ignore clicks.
            for (var row = 0; row < 5 && conversationTopicPage * 5 + row < topics.Length; row++)
                if (new Rectangle(310, 397 + row * 38, 640, 34).Contains(p)) SelectConversationTopic(topics[conversationTopicPage * 5 + row]);
            return;
        }
        if (dialogueLandmark != null)
        {
            if (new Rectangle(710, 600, 240, 38).Contains(p)) { modal = ""; return; }
            if (new Rectangle(310, 600, 240, 38).Contains(p))
            {
                if (!landmarkActivated && landmarkPending == 0)
                {
                    // Without Forward, a successful interaction counts as activated immediately;
                    // with it, the current onlineSequence is stored as pending.
                    var changed = w.InteractStorySite(dialogueLandmark.Position);
                    landmarkActivated = changed && w.Forward == null;
                    if (changed && w.Forward != null) landmarkPending = onlineSequence;
                    dialogueBody = w.Forward != null && changed ? "You reach toward the ancient workings…" : w.Messages.LastOrDefault() ?? dialogueLandmark.Text;
                    pagedDialogue = ""; dialoguePage = 0;
                }
                return;
            }
        }
        // Page navigation gets the first chance at the click, before the quest and farewell
        // buttons.
        if (ClickDialoguePages(p)) return;
        if (dialogueQuestId != null && conversationNpc != null)
        {
            if (new Rectangle(310, 600, 240, 38).Contains(p))
            {
                // A quest that is ready to turn in takes precedence over accepting it, since both
                // use the same button.
                if (w.QuestReady(dialogueQuestId))
                {
                    dialogueBody = w.TurnInQuest(conversationNpc, dialogueQuestId);
                    dialogueQuestId = null;
                }
                else if (!w.AcceptedQuests.Contains(dialogueQuestId) && w.AcceptQuest(conversationNpc, dialogueQuestId))
                { dialogueBody = "You offer your aid…"; dialogueQuestId = null; }
            }
            else if (new Rectangle(710, 600, 240, 38).Contains(p))
            {
                if (conversationNpc == null) modal = "";
                else { conversationTopics = true; dialogueQuestId = null; }
            }
        }
        else if (new Rectangle(505, 600, 240, 38).Contains(p))
        {
            // Without a resident this closes the dialogue; with one it returns to the topic list.
            if (conversationNpc == null) modal = "";
            else { conversationTopics = true; dialogueQuestId = null; }
        }
    }
}
