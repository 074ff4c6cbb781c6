/*
 * Extends the game class with its social and profiling behaviour: the party window, chat entry, GM
 * outfit picker, trade and tell badges, speech bubbles and cursor-driven player trades.
 * ApplySocialFrame takes each WorldFrame from the campaign and updates the shared UI state (trade,
 * loot votes, friends, group channel, chat signals) that the draw and click handlers then read. A
 * scripted performance run is also driven from here. SetupPerformanceRun places the hero,
 * ExercisePerformanceRun issues actions every 60 frames, Measure and EndDraw collect timings, and
 * SavePerformanceRun writes a JSON summary once the frame count reaches SmokeFrameLimit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Effect = ProjectLegacy.Simulation.Campaign.Effect;
namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame:Microsoft.Xna.Framework.Game{
    static Rectangle TradeBadge=>new(618,55,158,24); static Rectangle TradeBounds=>new(40,150,736,540);
    /// <summary>
    /// Offer slots form a grid four columns wide with an 85 px column step and an 88 px row step;
    /// the player's own side starts at x 55 and the partner's at x 420. For example, own row 5
    /// falls in grid row 1, column 1, giving (140,334).
    /// </summary>
    static Rectangle PlayerOfferRow(bool own,int row)=>new((own?55:420)+row%4*85,246+row/4*88,78,78);
    static Rectangle TradeCoins(bool own)=>new(own?55:420,434,333,65);
    /// <summary>
    /// Handles clicks only while the group modal is open, and returns true for every click there so
    /// nothing behind the window reacts.
    /// </summary>
    bool ClickPartyModal(Point p){
        if(modal!="group")return false;
        // The point is shifted 37 px right before testing it against the fixed rectangles below.
        p=new(p.X+37,p.Y);
        if(new Rectangle(712,145,38,32).Contains(p)){modal="";textFocus="";return true;}
        if(new Rectangle(144,226,390,36).Contains(p))textFocus="partyName";
        else if(new Rectangle(547,226,199,36).Contains(p)&&!OutgoingInvitationPending(partyName.Trim()))campaign.PartyAction("invite",partyName.Trim());
        if(partyView.Invitation!=""){
            if(new Rectangle(144,310,190,32).Contains(p))campaign.PartyAction("accept","");
            if(new Rectangle(344,310,190,32).Contains(p))campaign.PartyAction("decline","");
        }
        // Rows are 34 px tall on a 40 px step, so a click matches at most one member. Picking one
        // copies its name into partyName, which the leader and remove buttons then act on.
        for(int i=0;i<partyView.Members.Length;i++){
            if(!new Rectangle(144,358+i*40,602,34).Contains(p))continue;
            var member=partyView.Members[i];partyName=selectedPlayer=member.Name;
            RememberSelection(SelectedKind.Player,member.Position);
        }
        if(new Rectangle(144,531,180,34).Contains(p))campaign.PartyAction("leave","");
        // The promote and remove buttons react only when the hero is the party leader.
        if(partyView.Leader==campaign.Hero.Name){
            if(new Rectangle(338,531,194,34).Contains(p))campaign.PartyAction("leader",partyName);
            if(new Rectangle(546,531,200,34).Contains(p))campaign.PartyAction("remove",partyName);
        }
        if(new Rectangle(144,665,240,34).Contains(p))OpenGroupLoot();
        return true;
    }
    bool BeginCommandChat(char c){
        // A typed '/' opens chat with the slash prefilled, but only during play with the window
        // active and expanded, and with no modal or text field holding focus.
        if(c!='/'||!expanded||!IsActive||front!=FrontScreen.Playing||modal!=""||textFocus!="")return false;
        textFocus="chat";chatInput="/";return true;
    }
    static Rectangle ChatBar=>new(40,848,736,40);
    void DrawChatBar(){
        var bar=ChatBar;Panel(bar,textFocus=="chat"?gold:null);
        var text=textFocus=="chat"?"> "+chatInput+"▏":"Enter to chat · / for commands · /tell · /group";
        // Only the last 100 characters are drawn, so the end of a long input stays visible.
        Text(text.Length>100?text[^100..]:text,52,860,textFocus=="chat"?ink:muted,.78f);
    }
    void SubmitChat(){
        // "/friend" is handled locally by opening the friends list on its first page; any other
        // non-blank input is sent to the campaign as is.
        if(chatInput.Trim().Equals("/friend",StringComparison.OrdinalIgnoreCase)){modal="friends";friendPage=0;}
        else if(chatInput.Trim().Length>0)campaign?.Chat(chatInput);
        chatInput="";textFocus="";
    }
    void DrawGmAppearance(){
        Text("GM APPEARANCE",382,198,gold,1.1f);
        Text("Fixed outfits · equipment retains its normal stats",382,230,muted,.84f);
        string[] skins=["","sentinel","warden","jettison"];
        for(int i=0;i<4;i++){
            // The first three rows are always available; the fourth is only when offline or at
            // online rank 255, and otherwise it is drawn darkened.
            bool allowed=i<3||onlineRank==255||!Online;
            Button(new(382,284+i*54,350,42),i==0?"NORMAL APPEARANCE":skins[i].ToUpperInvariant()+(i==3?" · RANK 255":" · GM 100+"),campaign.GmSkin==skins[i],.85f);
            if(!allowed)Fill(new(382,284+i*54,350,42),Color.Black*.65f);
        }
        // The preview frame (uiTime/2)%8 cycles through eight frames, advancing once every two
        // units of uiTime.
        if(campaign.GmSkin.Length>0)DrawGmSkin(campaign.GmSkin,new Rectangle(802,275,190,280),(int)(uiTime/2)%8,false);
        WrappedText(WindowFeedback,new(382,680,670,72),ink,.84f);
    }
    void ClickGmAppearance(Point p){
        for(int i=0;i<4;i++)if(new Rectangle(382,284+i*54,350,42).Contains(p))campaign.SetGmSkin(new[]{"","sentinel","warden","jettison"}[i]);
    }
    /// <summary>
    /// Performance and online-check runs last 600 frames; other runs last 90.
    /// </summary>
    int SmokeFrameLimit=>performanceScene!=null||onlineCheck!=null?600:90;
    void SetupPerformanceRun(){
        if(performanceScene==null||campaign==null)return;
        // Records how long content took to become ready, counted from the performance launch
        // timestamp.
        contentReadyMs=Stopwatch.GetElapsedTime(performanceLaunched).TotalMilliseconds;
        campaign.Test("mastery");
        campaign.Test(performanceScene switch{
            "dungeon"or"combat"=>"floor1","winter"=>"frostmere","dark"=>"nocturne",
            "wilderness"=>"willowcross",_=>"town"});
        if(performanceScene=="combat"){
            // The combat scene fights the highest-level living non-boss mob. First throws if no
            // such mob exists, or if no free tile is found below.
            performanceOpponent=campaign.Map.Mobs.Where(m=>m.Alive&&!m.Boss).OrderByDescending(m=>m.Level).First();
            var opponent=performanceOpponent;
            // Scans the 3×3 block centred on the opponent for the first open tile with no living
            // mob on it and with line of sight to the opponent.
            var nearby=Enumerable.Range(-1,3).SelectMany(x=>Enumerable.Range(-1,3).Select(y=>new Tile(opponent.Position.X+x,opponent.Position.Y+y)))
                .First(t=>campaign.Map.Open(t)&&!campaign.Map.Mobs.Any(m=>m.Alive&&m.Occupies(t))&&campaign.Sight(t,opponent.Position,false));
            // Position and Health are set through reflection, and the non-public UpdateVision is
            // invoked so visibility matches the new spot. The opponent gets 100000 health so it
            // lasts the whole run.
            typeof(CampaignWorld).GetProperty("Position").SetValue(campaign,nearby);
            typeof(CampaignWorld).GetMethod("UpdateVision",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(campaign,[true]);
            typeof(Creature).GetProperty("Health").SetValue(opponent,100000);
            campaign.SelectTarget(opponent.Id);
        }
        sidebarTab=3;modal="";
        // Baselines for allocation and GC counts; SavePerformanceRun reports the difference from
        // these.
        profileAllocated=GC.GetTotalAllocatedBytes();
        profileGc0=GC.CollectionCount(0);profileGc1=GC.CollectionCount(1);profileGc2=GC.CollectionCount(2);
    }
    void ExercisePerformanceRun(){
        // Acts at most once per 60-frame boundary; performanceActionFrame stops a second action if
        // this runs again on the same frame number.
        if(performanceScene==null||campaign==null||frames==performanceActionFrame||frames%60!=0)return;
        performanceActionFrame=frames;
        var opponent=performanceOpponent;
        if(opponent!=null){
            var spell=Catalog.Abilities.First(a=>a.Magic&&a.Range>0&&a.Effect==Effect.Strike&&campaign.Hero.Learned.Contains(a.Id));
            if(campaign.Ready){
                // A held ability is cast at the opponent. Otherwise every third second warms the
                // strike spell: frames 180 gives 3%3==0, so it warms, while frames 240 gives 1, so
                // it attacks.
                if(campaign.Held!=null){if(campaign.UseAbility(campaign.Held.Id,opponent.Position))performanceSpells++;}
                else if(frames/60%3==0)campaign.Warm(spell.Id);
                else if(campaign.Attack(opponent.Position))performanceAttacks++;
            }
            // In combat the hero is fully restored after every action, so the scripted fight never
            // ends in death.
            campaign.Hero.Restore();return;
        }else if(performanceScene=="travel"&&frames%120==0){
            // Travel alternates maps every 120 frames: 240 goes to town and 360 to floor1. On the
            // seconds between, it falls through to walking.
            campaign.Test(frames%240==0?"town":"floor1");
        }else if(campaign.Ready){
            // Steps one tile right on even seconds and left on odd ones, pacing back and forth.
            int direction=frames/60%2==0?1:-1;
            campaign.Move(new Tile(campaign.Position.X+direction,campaign.Position.Y));
        }
        if(campaign.Hero.Health<campaign.Hero.MaxHealth/2)campaign.Hero.Restore();
    }
    void Measure(List<double> target,long started){
        // Samples only frames 30 through SmokeFrameLimit−1, leaving out loading and warm-up.
        if(performanceScene!=null&&frames>=30&&frames<SmokeFrameLimit)target.Add(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }
    protected override void EndDraw(){
        long started=Stopwatch.GetTimestamp();
        base.EndDraw();
        if(performanceScene==null)return;
        long now=Stopwatch.GetTimestamp();
        Measure(measuredPresent,started);
        // Frame intervals run from one present to the next; they need an earlier timestamp and
        // frames strictly above 30.
        if(previousPresented!=0&&frames>30&&frames<SmokeFrameLimit)measuredFrames.Add(Stopwatch.GetElapsedTime(previousPresented,now).TotalMilliseconds);
        previousPresented=now;
        if(frames==SmokeFrameLimit){
            SavePerformanceRun();
        }
    }
    void SavePerformanceRun(){
        static object Summarize(List<double> values){
            var sorted=values.Order().ToArray();
            // The index is the sample count times p, clamped to the last sample. With 100 samples,
            // P95 reads index 95 and P99 reads index 99.
            double Percentile(double p)=>sorted[Math.Min(sorted.Length-1,(int)(sorted.Length*p))];
            return sorted.Length==0?new{Samples=0}:new{Samples=sorted.Length,Mean=sorted.Average(),Median=Percentile(.50),P95=Percentile(.95),P99=Percentile(.99),
                Max=sorted[^1],OverPacingBudget=sorted.Count(v=>v>33.34),OverArchitectureBudget=sorted.Count(v=>v>50)};
        }
        string ambience=bypassAudio?"audio-off":bypassAmbience?"ambience-off":"audio-on";
        var result=new{Scene=performanceScene,Build=performanceLabel,
            AudioMode=ambience,ContentReadyMilliseconds=contentReadyMs,VsyncEnabled=graphics.SynchronizeWithVerticalRetrace,
            Adapter=GraphicsDevice.Adapter.Description,
            BackBuffer=$"{GraphicsDevice.PresentationParameters.BackBufferWidth}x{GraphicsDevice.PresentationParameters.BackBufferHeight}",
            AccountedArtworkBytes=campaignArt.Values.Sum(t=>(long)t.Width*t.Height*4),
            NativeFrame=Summarize(measuredFrames),Update=Summarize(measuredUpdate),Simulation=Summarize(measuredSimulation),
            Audio=Summarize(measuredAudio),Draw=Summarize(measuredDraw),Present=Summarize(measuredPresent),
            ManagedAllocatedBytes=GC.GetTotalAllocatedBytes()-profileAllocated,
            Gc0=GC.CollectionCount(0)-profileGc0,Gc1=GC.CollectionCount(1)-profileGc1,Gc2=GC.CollectionCount(2)-profileGc2,
            ActiveSoundVoices=soundscapeVoices.Count,PresentedDrawCalls=presentedDrawCalls,
            ScriptedAttacks=performanceAttacks,ScriptedSpells=performanceSpells,
            Scope="Native frame intervals include presentation; excludes loading and first 30 frames. Scripted command-to-frame timing is not hardware input latency."};
        Directory.CreateDirectory("artifacts");
        // One file per label, scene and audio mode; a repeat run with the same three overwrites
        // the earlier file.
        File.WriteAllText(Path.Combine("artifacts",$"performance-{performanceLabel}-{performanceScene}-{ambience}.json"),System.Text.Json.JsonSerializer.Serialize(result,new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
    }
    /// <summary>
    /// Resets every per-session social field. ApplySocialFrame calls this on the initial frame so
    /// nothing from a previous session carries over.
    /// </summary>
    void ClearSocialSession(){
        bookReadPending=null;bookScrollPicker=false;assignmentCursor=null;lastChatSignal=0;tellConversations.Clear();lastTellSender="";
        friendViews=[];friendName="";friendPage=0;inspectedBookAbility=null;activeTell="";tellDragging=false;
        ResetGroupHistory();groupChannel="";groupError="";tellError="";tellReply="";groupChatInput="";
        speechUntil.Clear();playerTrade=null;tradePendingSequence=0;tradePickup=null;
        pendingLootVotes.Clear();selectedLootRoll=displayedLootRoll="";cursorFeedback="";cursorItem=null;heldCoins=0;
        feedbackScopes.Clear();serviceFeedback="";
    }
    void ApplySocialFrame(WorldFrame frame,bool initial=false){
        if(initial)ClearSocialSession();
        var previousTrade=playerTrade;playerTrade=frame.Trade;
        // Any new trade, or a new revision of the same trade, pushes tradeReviewAfter 0.75 uiTime
        // units ahead.
        if(playerTrade!=null&&(previousTrade?.Id!=playerTrade.Id||previousTrade.Revision!=playerTrade.Revision))tradeReviewAfter=uiTime+.75;
        if(playerTrade!=null&&previousTrade?.Id!=playerTrade.Id){
            // A newly opened trade shows its modal only if no other modal is open; otherwise the
            // badge offers it.
            if(modal==""){modal="player-trade";sidebarTab=0;textFocus="";}
            tradeFeedback="";
        }
        ApplyScopedFeedback(frame);
        // A loot vote stays pending until the acknowledged sequence passes its own by more than
        // 84; a vote sent at 100 is dropped once Ack reaches 185.
        foreach(var id in pendingLootVotes.Where(v=>frame.Ack-v.Value>84).Select(v=>v.Key).ToArray()){
            pendingLootVotes.Remove(id);if(selectedLootRoll==id&&partyView.Rolls.FirstOrDefault(r=>r.Id==id)?.Vote.Length>0)selectedLootRoll="";
        }
        // After the server acknowledges the trade change, the item or coins picked up for it go
        // back on the cursor. Items return only if not already offered and the bag still holds
        // enough; coins return only if the offer has none, capped at the hero's coins.
        if(tradePendingSequence>0&&frame.Ack>=tradePendingSequence){
            if(tradePickup is {} pickup&&playerTrade!=null&&pickup.TradeId==playerTrade.Id){
                if(pickup.Item.Length>0&&!playerTrade.Yours.ContainsKey(pickup.Item)&&campaign.Hero.Bag.GetValueOrDefault(pickup.Item)>=pickup.Amount)cursorItem=new(pickup.Item,"pack",pickup.Amount);
                else if(pickup.Coins>0&&playerTrade.YourCoins==0)heldCoins=Math.Min(pickup.Coins,campaign.Hero.Coins);
            }
            tradePendingSequence=0;tradePickup=null;
        }
        if(playerTrade==null&&previousTrade!=null){
            // When the trade ends, its modal closes, as does a coin dialog that would return to
            // it.
            if(modal=="player-trade"||modal=="coins"&&coinReturnModal=="player-trade"){modal="";textFocus="";}
            tradePickup=null;tradePendingSequence=0;
        }
        friendViews=frame.Friends??[];
        string channel=frame.Party?.Id??"";
        // Joining, leaving or switching party clears the group history so messages from another
        // party don't mix in.
        if(channel!=groupChannel){groupChannel=channel;ResetGroupHistory();}
        // Signals are handled in id order, and only those newer than lastChatSignal. On the
        // initial frame the cursor just advances, so old chat isn't replayed.
        foreach(var signal in(frame.ChatSignals??[]).Where(s=>s.Id>lastChatSignal).OrderBy(s=>s.Id)){
            lastChatSignal=signal.Id;if(initial)continue;
            // "say" shows a bubble for 4 uiTime units, but only if the message is under five
            // seconds old.
            if(signal.Kind=="say"){var age=DateTimeOffset.UtcNow-signal.SentAt;if(age.TotalSeconds<5)speechUntil[signal.Sender]=uiTime+4;}
            if(signal.Kind is"tell"or"tell-sent")ReceiveTell(signal);
            if(signal.Kind=="group"&&signal.Channel==groupChannel&&groupChannel.Length>0){groupMessages.Add(signal);unreadGroup++;groupPulseUntil=uiTime+2;}
        }
    }
    void DrawSocialBadges(){
        DrawTellBadge();
        if(playerTrade!=null&&modal!="player-trade"){
            Fill(TradeBadge,new(27,50,43));Fill(new Rectangle(618,78,158,1),Color.MediumAquamarine);
            // Partner names longer than 11 characters are cut to 10 plus an ellipsis.
            var partner=playerTrade.Partner;if(partner.Length>11)partner=partner[..10]+"…";
            Text("TRADE · "+partner,623,60,Color.MediumAquamarine,.68f);Text("×",758,58,ink,.9f);
        }
    }
    bool ClickSocialBadge(Point p){
        if(ClickTellBadge(p))return true;
        var trade=playerTrade;
        if(trade!=null&&modal!="player-trade"&&TradeBadge.Contains(p)){
            // The badge spans x 618–776, and the strip from 751 holds the ×, so clicks there
            // cancel the trade instead of opening it.
            if(p.X>=751){
                campaign.CancelTrade(trade.Id);
                if(modal=="coins"&&coinReturnModal=="player-trade")modal="";
            }else{modal="player-trade";sidebarTab=0;textFocus="";}
            return true;
        }
        return false;
    }
    void DrawSpeechBubble(string name,Tile position){
        if(speechUntil.GetValueOrDefault(name)<=uiTime)return;
        // The bubble sits up and to the right of the speaker's tile, with a dark outline, a
        // two-step tail and three dots.
        var point=CampaignPoint(position);var bubble=new Rectangle(point.X+23,point.Y-21,34,20);
        Fill(new Rectangle(bubble.X-1,bubble.Y-1,bubble.Width+2,bubble.Height+2),new Color(60,56,50));
        Fill(bubble,new Color(247,245,235));
        Fill(new Rectangle(bubble.X+12,bubble.Bottom,7,3),new Color(247,245,235));Fill(new Rectangle(bubble.X+14,bubble.Bottom+3,3,2),new Color(247,245,235));
        for(int i=0;i<3;i++)Fill(new Rectangle(bubble.X+7+i*8,bubble.Y+9,3,3),new Color(65,62,56));
    }
    bool TryCursorPlayerTrade(Point p){
        // Runs only with no modal open, a click on the map, and an item or coins held on the
        // cursor; the trade goes to the online peer standing on the clicked tile.
        if(modal!=""||!mapBounds.Contains(p)||(cursorItem==null&&heldCoins==0))return false;
        var target=onlinePeers.FirstOrDefault(a=>a.Position==CampaignScreenTile(p));if(target==null)return false;
        if(cursorItem is {} item){
            // Only pack items can be offered. An item held from another source is refused with a
            // message, but the click still counts as handled.
            if(item.Source!="pack"){frontError="Move that item into your pack before offering it to another player.";return true;}
            campaign.BeginTrade(target.Name,item.Id,item.Count);cursorItem=null;
        }else{campaign.BeginCoinTrade(target.Name,heldCoins);heldCoins=0;}
        return true;
    }
}
