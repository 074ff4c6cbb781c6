/*
 * Routes clicks for the friends window, runs a command-line screenshot gallery of campaign scenes,
 * and draws the parchment-style service windows (merchant, trainer, tanner, dialogue, journal,
 * belt). All of this shares the `modal` string, `textFocus`, the per-window page counters and
 * `serviceFeedback`, and the click handlers and draw code switch on the same `modal` value. The
 * gallery runs in order: `FrontierGallery` picks the scene list and start index, then
 * `SetupFrontierScene` rebuilds the world for each scene, and `AdvanceFrontierGallery` steps to
 * the next one. Several scenes drive the UI with scripted clicks and throw when the result is
 * wrong, so a broken behaviour stops the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns false only when the friends window is not open. Otherwise every click is consumed,
    /// even one that hits no control. Controls are tested in a fixed order: close, name box,
    /// herald, add, paging, then the friend rows.
    /// </summary>
    private bool ClickFriends(Microsoft.Xna.Framework.Point p) {
        if(modal!="friends")return false;
        var close=new Microsoft.Xna.Framework.Rectangle(979,190,38,34);
        if(close.Contains(p)){modal="";textFocus="";return true;}
        var nameBox=FriendNameBox;
        if(nameBox.Contains(p)){textFocus="friendName";return true;}
        // Any click past the name box drops text focus, so typing stops once the player clicks
        // elsewhere in the window.
        textFocus="";
        var heraldButton=new Microsoft.Xna.Framework.Rectangle(794,659,206,40);
        if(heraldButton.Contains(p)){PreparePrivateTell("Herald");return true;}
        var add=new Microsoft.Xna.Framework.Rectangle(642,659,140,40);
        // A name that is blank after trimming does nothing. Otherwise the add command goes out
        // through chat and the field is cleared.
        if(add.Contains(p)&&friendName.Trim().Length>0){campaign.Chat("/friend add "+friendName.Trim());friendName="";return true;}
        var prev=new Microsoft.Xna.Framework.Rectangle(280,609,110,32);
        if(prev.Contains(p)){friendPage=System.Math.Max(0,friendPage-1);return true;}
        var next=new Microsoft.Xna.Framework.Rectangle(890,609,110,32);
        // No upper bound is applied here; a page past the end just yields no rows in the loop
        // below.
        if(next.Contains(p)){friendPage++;return true;}
        // Online friends come first, then alphabetical order, six per page; i is the row index on
        // the page. For example, friendPage 2 shows sorted entries 12 to 17.
        var visible=friendViews.OrderByDescending(f=>f.Online).ThenBy(f=>f.Name).Skip(friendPage*6).Take(6).Select((f,i)=>(f,i));
        // Row i starts at 284+52i, so row 2 sits at y=388 and its buttons span y 393 to 427.
        foreach(var (f,i) in visible){int y=284+i*52;
            // Only online friends get a tell button; offline rows can only be removed.
            if(f.Online){var tell=new Microsoft.Xna.Framework.Rectangle(727,y+5,106,34);
                if(tell.Contains(p)){PreparePrivateTell(f.Name);break;}
            }
            var remove=new Microsoft.Xna.Framework.Rectangle(847,y+5,137,34);
            if(remove.Contains(p)){campaign.Chat("/friend remove "+f.Name);break;}
        }
        return true;
    }
    /// <summary>
    /// The overnight gallery takes precedence over this one. Without any of the three gallery flags
    /// this returns false and nothing is set up.
    /// </summary>
    private bool FrontierGallery(string[] args) {
        if(OvernightGallery(args))return true;
        polishGallery=args.Contains("--campaign-v10-gallery");
        if(!polishGallery&&!args.Contains("--campaign-v9-gallery")&&!args.Contains("--campaign-v9-winter"))return false;
        // Only the v10 flag replaces the scene list; the v9 flags use whatever `frontierScenes`
        // already holds.
        if(polishGallery)frontierScenes=["door","door-open","door-side","shop","chapel","archive","fountain","dialogue","quest","journal","book","corner"];
        // The winter flag starts at index 15 of the list; otherwise the run starts at the first
        // scene.
        frontierScene=args.Contains("--campaign-v9-winter")?15:0;
        SetupFrontierScene();
        return true;
    }
    /// <summary>
    /// A negative index means no gallery is running. Once the index reaches the list length,
    /// nothing further is set up, and `frames` resets for each new scene.
    /// </summary>
    private void AdvanceFrontierGallery() { if(frontierScene<0)return;
        if(++frontierScene<frontierScenes.Length) {frames=0;SetupFrontierScene();}
    }
    private void SetupFrontierScene() {
        if(overnightGallery){SetupOvernightScene();return;}
        // Each scene gets a new world, so tile edits, bag contents or quests from an earlier scene
        // cannot carry over.
        campaign=new CampaignWorld(choice,731,true);
        modal="";sidebarTab=3;serviceFeedback="";conversationNpc=null;buyPage=sellPage=shopPage=tanningPage=bookPage=0;
        selectedBookSpell=-1;
        campaign.ToggleGameMaster();
        switch(frontierScenes[frontierScene]) {
        case "door":case "door-open":
            PlaceHero(new(Left,42),0);
            if(frontierScenes[frontierScene]=="door-open")campaign.ToggleDoor(new(Left,41));
            break;
        case "door-side":
            // Rewrites column Left at rows 40 to 42 into wall, doorway, wall, so the door is seen
            // from the side at (47,41).
            campaign.Map.Tiles[Left,40]=Ground.StoneWall;campaign.Map.Tiles[Left,41]=Ground.Doorway;campaign.Map.Tiles[Left,42]=Ground.StoneWall;
            PlaceHero(new(47,41),0);break;
        case "shop":PlaceHero(new(Left,39),0);break;
        case "chapel":PlaceHero(new(29,49),0);break;
        case "archive":PlaceHero(new(50,53),0);break;
        case "dialogue":
            dialogueTitle="Tomas the courier";dialogueBody="They say a dragon sleeps below the fourth stair. I hope it stays asleep.";
            modal="dialogue";break;
        case "corner":
            const int cornerSlant=65,cornerRow=55;
            // Clears a 10×10 floor block (x 65–74, y 55–64), then places two walls that touch only
            // diagonally. The hero stands at (69,59) beside them, and tile (70,60) behind the
            // diagonal gap must stay unseen.
            for(int x=cornerSlant;x<cornerSlant+10;x++)for(int y=cornerRow;y<cornerRow+10;y++)campaign.Map.Tiles[x,y]=Ground.Floor;
            campaign.Map.Tiles[70,59]=Ground.StoneWall;campaign.Map.Tiles[69,60]=Ground.StoneWall;
            PlaceHero(new(69,59),0);
            if(campaign.Visible.Contains(new(70,60)))throw new Exception("Diagonal wall corner leaked visibility");
            break;
        case "fountain":PlaceHero(new(40,45),0);break;
        case "vault":PlaceHero(new(29,37),0);break;
        case "merchant":
            Meet(campaign,Service.Merchant,null);
            // Clicks the buy-side NEXT arrow once; buy must advance by exactly one page while the
            // sell page stays at 0.
            int buy=buyPage;
            var next=PageArrow(0,true);ModalClick(next.Center,1);
            if(buyPage!=buy+1||sellPage!=0)throw new Exception("Independent merchant paging failed");
            break;
        case "trainer":
            Meet(campaign,Service.Trainer,Profession.Wizard);
            // A Wizard trainer must offer nothing from `TrainerOffers`.
            if(TrainerOffers().Length!=0)throw new Exception("Cross-class spells leaked");
            break;
        case "lessons":
            Meet(campaign,Service.Trainer,Profession.Rogue);
            ModalClick(new(950,210),1);
            break;
        case "journal":case "quest":
            // `Single` throws unless exactly one resident has this name.
            var sage=campaign.Map.Residents.Single(n=>n.Name=="Sage Elowen");
            PlaceHero(new(40,46),0);InteractCampaign(sage);
            // Talking to the sage must not accept the quest. Decline must close the window with
            // still no quest, and a second talk reopens the offer. The journal variant then
            // accepts and opens the journal.
            if(campaign.AcceptedQuests.Count!=0)throw new Exception("Auto-accepted quest");
            ModalClick(new(815,618),.5);
            if(modal!=""||campaign.AcceptedQuests.Count!=0)throw new Exception("Decline button failed");
            InteractCampaign(sage);
            if(frontierScenes[frontierScene]=="journal"){
                ModalClick(new(400,618),1);
                if(campaign.AcceptedQuests.Count!=1)throw new Exception("Accept button failed");
                modal="journal";
            }
            break;
        case "book":
            // Picks the spell in book slot 2 and clicks the same bar point three times: assign to
            // action-bar slot 1, clear it, assign again. Two further clicks must then leave no
            // selection, slot 2 empty and slot 1 unchanged.
            campaign.Test("mastery");modal="spellbook";
            var slot2=BookSlot(2);ClickSpellbook(slot2.Center,1);
            ClickSpellbook(new Point(740,765),2);
            if(campaign.Hero.ActionBar[1]!=BookPage()[2].Id)throw new Exception("Book assignment failed");
            ClickSpellbook(new Point(740,765),3);
            if(campaign.Hero.ActionBar[1]!=null)throw new Exception("Book slot did not clear");
            ClickSpellbook(new Point(740,765),4);
            ClickSpellbook(new Point(265,770),5);ClickSpellbook(new Point(835,765),6);
            if(selectedBookSpell!=-1||campaign.Hero.ActionBar[2]!=null||campaign.Hero.ActionBar[1]!=BookPage()[2].Id)
                throw new Exception("Deselect changed memorized spells or allowed assignment");
            ClickSpellbook(BookSlot(2).Center,7);break;
        case "belt":
            modal="belt";
            // Three transfer clicks for each of three slots, so the belt must end holding 9 items
            // in total.
            for(int slot=0;slot<3;slot++){
                for(int stored=0;stored<3;stored++){var r=BeltTransfer(slot,true);ModalClick(r.Center,stored);}
            }
            if(campaign.Hero.Belt.Values.Sum()!=9)throw new Exception("Belt transfer UI failed");
            break;
        case "tanner":
            // Gives four dragon hides and coins, then clicks craft; the bag must then contain
            // dragon-scale.
            campaign.Hero.Bag["dragon-hide"]=4;
            campaign.Test("coins");
            Meet(campaign,Service.Tanner,null);
            ModalClick(new Point(950,340),1);
            if(!campaign.Hero.Bag.ContainsKey("dragon-scale"))throw new Exception("Typed hide craft UI failed");
            break;
        case "forest":PlaceHero(new(44,17),0);break;
        case "entrance":PlaceHero(new(Region.HiddenDungeon.X+1,Region.HiddenDungeon.Y+1),0);break;
        case "cavern":
        case "flooded":
        case "forge":
            // Maps flooded to region 1, forge to 2 and cavern to 5. All three start at tile
            // (14,15) with a lit lantern.
            int region=frontierScenes[frontierScene]=="flooded"?1:frontierScenes[frontierScene]=="forge"?2:5;
            PlaceHero(new Tile(14,15),region);campaign.Hero.Bag["lantern"]=1;campaign.LightLantern();break;
        case "frostmere":PlaceHero(new(27,39),8);break;
        case "refuge":PlaceHero(new(143,84),8);break;
        case "summit":PlaceHero(new(37,20),12);break;
        case "atlas":PlaceHero(new(27,39),8);campaign.ToggleSurvey();modal="atlas";break;
        }
        // Backdates the opening by 0.3s, beyond the 0.22s unroll in `OpenPaper`. The parchment
        // therefore renders fully open, since 0.3/0.22 clamps t to 1.
        parchmentOpened=uiTime-.3;
        Console.WriteLine("Frontier screenshot: "+frontierScenes[frontierScene]);
    }
    /// <summary>
    /// Feedback is the newest campaign message if the action added a different one. With no new
    /// message it is blank when the action reported success, or an "unavailable" note when it did
    /// not. A new message with the same text as the previous one counts as no change.
    /// </summary>
    private void ServiceAction(Func<bool> action) {
        RefreshFeedbackScope();
        string before=campaign.Messages.LastOrDefault()??"";
        bool acted=action();
        string after=campaign.Messages.LastOrDefault()??"";
        serviceFeedback=before==after?(acted?"":"That action is unavailable."):after;
    }
    /// <summary>
    /// side 0 is buy and 1 is sell, and NEXT shifts right by 356. For example, sell NEXT sits at
    /// x=1011 and buy PREVIOUS at x=155.
    /// </summary>
    private static Microsoft.Xna.Framework.Rectangle PageArrow(int side,bool next)
        => new(155+side*500+(next?356:0),710,110,36);
    private string[] LessonSkills() {
        // Prefers the NPC in the current conversation and falls back to a nearby trainer; teacher
        // may be null, and then a null class is passed on.
        var teacher=conversationNpc??campaign.Nearby(Service.Trainer);
        var specialties=TrainingPolicy.Specialties(teacher?.Class);
        return specialties;
    }
    private TanningRecipe[] TannerRecipes()
        => campaign.AvailableTanningRecipes.OrderByDescending(r=>campaign.Hero.Bag.GetValueOrDefault(r.Material)>0).ToArray();
    private void PaperButton(Microsoft.Xna.Framework.Rectangle r,string label,bool active=false)
    {
        // Active buttons get the darker fill; every button gets a brown underline along its bottom
        // edge.
        Fill(r,active?new Color(197,154,87):new Color(222,196,145));
        DrawLine(new Vector2(r.Left,r.Bottom),new Vector2(r.Right,r.Bottom),new Color(122,83,42),2);
        Text(label,r.X+10,r.Y+9,parchmentInk,.85f);
    }
    private void PaperText(string text,int x,int y,int width,int line=27,float scale=.9f) {
        // Draws each wrapped line, moving down by `line` pixels per line.
        foreach(var l in WrapLines(text,width)){Text(l,x,y,parchmentInk,scale);y+=line;}
    }
    /// <summary>
    /// Shrinks text to fit: it wraps at the current scale, then steps the scale down by .05 until
    /// the lines fit the height or the minimum (.82 expanded, .75 otherwise) is reached. For
    /// example, five lines in a 100-high box go .95 (row 23, 115 high), .9 (110), .85 (105), .8
    /// (100), and fit.
    /// </summary>
    private void PaperParagraph(string value,Microsoft.Xna.Framework.Rectangle bounds,float preferredScale=.95f) {
        var lines=new List<string>();float scale=preferredScale;float minimum=expanded?.82f:.75f;
        int lineHeight=22;
        while(true){
            // Words are measured at the native pixel size, at least 10px, then divided back by
            // `UiScale` to compare against layout width.
            lines.Clear();int px=System.Math.Max(10,(int)System.Math.Round(16*scale*UiScale));string current="";
            foreach(var w in value.Split(' ',StringSplitOptions.RemoveEmptyEntries)){
                var candidate=current.Length==0?w:current+" "+w;
                // The check needs a non-empty current line, so a single word wider than the box
                // still gets its own line.
                if(current.Length>0&&nativeText.Get(candidate,px).Width/UiScale>bounds.Width){lines.Add(current);current=w;}
                else current=candidate;
            }
            if(current.Length>0)lines.Add(current);
            lineHeight=System.Math.Max(19,(int)System.Math.Ceiling(24*scale));
            // The .001 tolerance lets the loop stop at the minimum despite float rounding in the
            // repeated subtraction.
            if(lines.Count*lineHeight<=bounds.Height||scale<=minimum+.001f)break;
            scale=System.Math.Max(minimum,scale-.05f);
        }
        // At least one row is drawn. When lines are cut off, the last visible row ends with an
        // ellipsis.
        int rows=System.Math.Max(1,bounds.Height/lineHeight);
        for(int i=0;i<System.Math.Min(lines.Count,rows);i++)
            Text(lines[i]+(i==rows-1&&lines.Count>rows?"…":""),bounds.X,bounds.Y+i*lineHeight,parchmentInk,scale);
    }
    private void OpenPaper() {
        // t grows from .08 to 1 over 0.22s. The folio is 560t high and its top slides up from 440
        // to 190; at t=.5 it starts at 315 and is 280 high.
        float t=MathHelper.Clamp((float)((uiTime-parchmentOpened)/.22),.08f,1f);
        AtlasArt("folio-v9",0,2,2,new Microsoft.Xna.Framework.Rectangle(155,190+(int)(250*(1-t)),960,(int)(560*t)));
    }
    /// <summary>
    /// Returns true when it drew the current modal; the veilbinder window is checked first and
    /// wins.
    /// </summary>
    private bool DrawFrontierModal() {
        if(DrawVeilbinderWindow())return true;var state=campaign;var hero=state.Hero;
        if(modal=="merchant") {
            // Pages are clamped on each draw at ten items each: 25 wares allow pages 0 to 2, and
            // an empty list allows only 0.
            buyPage=MathHelper.Clamp(buyPage,0,System.Math.Max(0,(ShopItems().Length-1)/10));
            sellPage=MathHelper.Clamp(sellPage,0,System.Math.Max(0,(hero.Bag.Count-1)/10));
            Text("BUY",155,207,gold,.9f);
            // The `ignareth-smith` merchant gets a speak button in place of the class filter
            // toggle.
            if(state.Nearby(Service.Merchant)?.Role=="ignareth-smith")
                Button(new(420,195,190,34),"SPEAK WITH TORVIN",false,.72f);
            if(state.Nearby(Service.Merchant)?.Role!="ignareth-smith")
                Button(new(400,195,210,34),shopAllClasses?"SHOWING ALL CLASSES":"SHOWING MY CLASS",shopAllClasses,.7f);
            Text("SELL FROM PACK",655,207,gold,.9f);
            Fill(new(633,204,2,542),gold*.45f);
            var wares=ShopItems().Skip(buyPage*10).Take(10).ToArray();
            var packed=hero.Bag.Skip(sellPage*10).Take(10).ToArray();
            for(int i=0;i<wares.Length;i++)TradeItemRow(TradeRow(0,i),wares[i],$"{Catalog.Items[wares[i]].Name} · {Money.Format(state.BuyPrice(wares[i]))}");
            for(int i=0;i<packed.Length;i++){
                // Sell rows are narrowed by 85 so the sale lock drawn over the full row has room
                // on the right.
                TradeItemRow(new(TradeRow(1,i).X,TradeRow(1,i).Y,TradeRow(1,i).Width-85,TradeRow(1,i).Height),packed[i].Key,$"{Catalog.Items[packed[i].Key].Name} ×{packed[i].Value} · {Money.Format(state.SellPrice(packed[i].Key))}");
                DrawSaleLock(TradeRow(1,i),packed[i].Key);
            }
            for(int side=0;side<2;side++){
                Button(PageArrow(side,false),"PREVIOUS",false,.7f);Button(PageArrow(side,true),"NEXT",false,.7f);
                // The shown total is ceil(count/10) with a minimum of 1, so 25 items read "1 / 3".
                Text($"{(side==0?buyPage:sellPage)+1} / {System.Math.Max(1,((side==0?ShopItems().Length:hero.Bag.Count)+9)/10)}",330+side*500,720,ink,.8f);
            }
            WrappedText(WindowFeedback,new(155,754,550,36),gold,.7f);
            DrawVendorCoins();
            return true;
        }
        if(modal=="trainer"||modal=="lessons") {
            var teacher=conversationNpc??state.Nearby(Service.Trainer);
            Text(teacher?.Name??"TRAINING",170,200,gold,1.1f);
            Button(new(850,190,255,38),modal=="trainer"?"SKILL COACHING":"CLASS ABILITIES",false,.85f);
            if(modal=="trainer") {
                var offers=TrainerOffers();
                if(offers.Length==0) PaperlessNote("I cannot teach your class's abilities. You may still study my specialist disciplines through Skill Coaching.");
                for(int i=0;i<offers.Length;i++){var a=offers[i];var r=new Microsoft.Xna.Framework.Rectangle(170,265+i*42,930,37);TradeAbility(r,a);}
                Button(new(170,710,120,36),"PREVIOUS",false,.75f);Button(new(980,710,120,36),"NEXT",false,.75f);
                Text("One training point per ability; discovery spells require scrolls.",315,721,muted,.7f);
            } else DrawLessons();
            PaperlessFeedback();
            return true;
        }
        if(modal=="tanner") {
            Text("HIDE & HEARTH",170,198,gold,1.3f);
            // Tanning shows four recipes per page, and the page is clamped the same way as
            // merchant paging.
            tanningPage=MathHelper.Clamp(tanningPage,0,System.Math.Max(0,(TannerRecipes().Length-1)/4));
            WrappedText(state.TannerSpecialtyDescription,new(170,235,930,46),ink,.78f);
            var crafts=TannerRecipes().Skip(tanningPage*4).Take(4).ToArray();
            for(int i=0;i<crafts.Length;i++){
                var r=crafts[i];var item=Catalog.Items[r.Item];int y=287+i*97;
                Inspectable(new(170,y,650,88),r.Item);
                Panel(new(170,y,930,88));
                SkillArt(item.Icon,new(185,y+10,65,65));
                Text(item.Name,270,y+10,gold,1);Text($"{Catalog.Items[r.Material].Name}: {hero.Bag.GetValueOrDefault(r.Material)}/{r.Hides} · armor {item.Power}",270,y+43,ink,.8f);
                Button(new(840,y+24,235,40),"CRAFT · "+Money.Format(r.Silver),false,.85f);
            }
            Button(new(170,710,120,36),"PREVIOUS",false,.75f);Button(new(980,710,120,36),"NEXT",false,.75f);
            Text(Money.Format(hero.Coins),400,720,gold,.85f);
            PaperlessFeedback();
            return true;
        }
        // During the 0.22s unroll only the paper is drawn; the conversation appears once it is
        // open.
        if(modal=="dialogue"){OpenPaper();if(uiTime-parchmentOpened<.22)return true;DrawConversationPage();return true;}
        if(modal=="journal"){DrawFantasyJournal();return true;}
        if(modal=="belt"){DrawBeltWindow();return true;}return false;
    }
    private void PaperlessFeedback()
        => Text(serviceFeedback.Length>112?serviceFeedback[..112]:serviceFeedback,170,765,gold,.75f);
    private void PaperlessNote(string text)
        => WrappedText(text,180,310,85,30);
    private void TradeAbility(Microsoft.Xna.Framework.Rectangle r,Ability a) {
        Panel(r);SkillArt(a.Icon,new(r.X+4,r.Y+3,30,30));
        Text($"Lv{a.Level} · {a.Name}",r.X+45,r.Y+8,ink,.85f);
        // Known abilities show LEARNED; otherwise the coin price scales with ability level plus
        // one training point.
        Text(campaign.Hero.Learned.Contains(a.Id)?"LEARNED":Money.Format(TrainingEconomy.AbilityPrice(a.Level))+" / 1 point",830,r.Y+8,gold,.7f);
    }
}
