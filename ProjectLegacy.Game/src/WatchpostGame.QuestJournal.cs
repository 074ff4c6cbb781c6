/*
 * Draws and handles clicks for several parts of the game screen: skin portraits with animated
 * light, rank-coloured player names, the lantern button and its fuel bar, using pack items by
 * slot, the paged quest journal with its abandon confirmation, a scripted fellowship test scene,
 * and the friends panel. Most pieces read and write shared fields such as campaign, modal and
 * textFocus. Each journal draw and click method rebuilds the quest list through JournalQuests, and
 * both use the same hard-coded rectangles, so the draw and click layouts must change together.
 * Abandoning takes two steps: ClickFantasyJournal sets pendingAbandonQuest, and
 * ClickQuestAbandonConfirmation then takes clicks until the player accepts or cancels.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using System;
using System.Collections.Generic;
using System.Linq;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Point = Microsoft.Xna.Framework.Point;
namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns false when the skin is empty or has no loaded sheet, so the caller can draw
    /// something else. The sheet is read as four columns by two rows, with facings 0–3 in the top
    /// row and 4–7 in the bottom row.
    /// </summary>
    private bool DrawGmSkin(string skin, Rectangle r, int facing, bool fit = false)
    {
        if (skin.Length == 0 || !campaignArt.TryGetValue("gm-skin-" + skin, out var sheet)) return false;
        // The row split is set per skin. For warden with facing 6: top=493, cellH=983-493=490, and
        // the source cell starts at x=2*cellW, y=493.
        var d = Math.Clamp(facing, 0, 7); int cellW = sheet.Width / 4, top = skin == "jettison" ? 486 : skin == "warden" ? 493 : 508; int cellH = d < 4 ? top : (skin == "jettison" ? 982 : skin == "warden" ? 983 : 1013) - top;
        var source = new Rectangle(d % 4 * cellW, d < 4 ? 0 : top, cellW, cellH);
        // With fit the sprite height equals r.Height; otherwise it is scaled up and can rise above
        // r. Width keeps the cell's aspect ratio. For example, r.Height 100 on jettison gives
        // height 117 and width 117*cellW/cellH. The sprite is anchored bottom-centre.
        float factor = fit ? 1f : skin == "jettison" ? 1.17f : 1.05f; int height = (int)(r.Height * factor), width = (int)((float)(height * cellW) / cellH);
        var destination = new Rectangle(r.Center.X - width / 2, r.Bottom - height, width, height);
        ReadableTexture(sheet, destination, source, Color.White);
        // Per-facing fractions of the destination box that place the glow origin. Any skin other
        // than jettison or warden, sentinel included, uses the third array.
        float[] ox = skin == "jettison" ? [.88f, .85f, .75f, .79f, .32f, .27f, .29f, .25f] : skin == "warden" ? [.35f, .27f, .7f, .7f, .86f, .83f, .26f, .18f] : [.45f, .44f, .68f, .71f, .83f, .83f, .31f, .24f],
            oy = skin == "jettison" ? [.095f, .095f, .095f, .095f, .095f, .095f, .1f, .1f] : skin == "warden" ? [.09f, .15f, .16f, .12f, .1f, .1f, .12f, .15f] : [.13f, .13f, .13f, .13f, .12f, .12f, .12f, .12f];
        // Sentinel facing 5 gets the body only, with no glow.
        if (skin == "sentinel" && d == 5) return true;
        var origin = new Vector2(destination.X + destination.Width * ox[d], destination.Y + destination.Height * oy[d]);
        var color = skin == "jettison" ? Color.DeepSkyBlue : skin == "warden" ? Color.MediumSeaGreen : Color.MediumPurple;
        // Glow size follows sprite height with a 4px floor; a 200px-tall sprite gives 9.
        float lumen = Math.Max(4f, destination.Height * .045f); Halo(origin, lumen * 4f, color * .55f);
        // Jettison draws two spirals of 17 halos, half a turn apart and rotating with uiTime. Each
        // spiral's radius grows from 0 to 16/17 of lumen, squashed to .55 vertically. Other skins
        // get four motes: rise loops through 0..1, the motes climb up to 2*lumen and fade as they
        // climb.
        if (skin == "jettison") for (var set = 0; set < 2; set++) for (var i = 0; i < 17; i++){ var a = (float)uiTime * .8f + set * MathF.PI + i * .25f; var spread = lumen * i / 17f; var orbit = origin + new Vector2(MathF.Cos(a) * spread, MathF.Sin(a) * spread * .55f); Halo(orbit, Math.Max(2f, lumen * .55f), Color.LightSkyBlue * .8f); }
        else for (var i = 0; i < 4; i++) { var rise = ((float)uiTime * .35f + i * .25f) % 1f; Halo(origin + new Vector2(MathF.Sin(i * 2 + (float)uiTime) * lumen * .5f, -rise * lumen * 2f), Math.Max(2f, lumen * .6f), color * (1f - rise)); }
        // Drawn last so the white core sits on top of the orbiting halos.
        if (skin == "jettison") Halo(origin, lumen, Color.White);
        return true;
    }
    /// <summary>
    /// Rank 255 is drawn red with a faint red halo, 100 and up purple, 25 and up green, and
    /// anything lower light sky blue.
    /// </summary>
    private void PlayerName(string name, int rank, int x, int y)
    {
        var color = rank == 255 ? new Color(255, 94, 91) : rank >= 100 ? new Color(216,171,255) : rank>=25?new Color(111,224,145):Color.LightSkyBlue;
        if(rank==255)Halo(new Vector2(x+name.Length*3,y+7),52,Color.Red*.17f);
        // Four dark copies offset by one pixel form an outline under the coloured text.
        foreach(var d in new[]{new Point(-1,0),new Point(1,0),new Point(0,-1),new Point(0,1)})Text(name,x+d.X,y+d.Y,new Color(13,13,16),.72f);
        Text(name,x,y,color,.72f);
    }
    private void DrawLanternButton()
    {
        var button = UtilityButton(1);
        // A lantern counts as lit only when one is equipped and LanternRemaining is above zero.
        bool equipped = campaign.EquippedLantern is not null, lit = equipped && campaign.LanternRemaining > 0;
        Panel(button, lit ? gold : null);
        // Three one-pixel rings around the button, each further out and fainter (alpha .65, .325,
        // .217).
        if (lit) for (var layer = 1; layer <= 3; layer++) { var glow = new Color(255,181,55) * (.65f / layer); var r = new Rectangle(button.X - layer, button.Y - layer, button.Width + layer * 2, button.Height + layer * 2); Fill(new(r.X,r.Y,r.Width,1), glow); Fill(new(r.X,r.Bottom-1,r.Width,1), glow); Fill(new(r.X,r.Y,1,r.Height), glow); Fill(new(r.Right-1,r.Y,1,r.Height), glow); }
        var icon = new Rectangle(button.X + 4, button.Y + 2, 27, 28);
        DrawCenteredLantern(icon, lit);
        // The icon is dimmed when no lantern is equipped.
        if (!equipped) Fill(icon, Color.Black * .5f);
        Text(lit ? "LIT" : equipped ? "UNLIT" : "NO LAMP", button.X + 36, button.Y + 7, equipped ? ink : muted*.7f, .7f);
        Fill(new Rectangle(button.X + 5, button.Bottom - 6, button.Width - 10, 3), Color.Black);
        // The fuel bar treats 600 as full: 300 fills half the width. Below 120 the bar turns
        // orange-red.
        if (equipped) Fill(new Rectangle(button.X + 5, button.Bottom - 6, (int)((button.Width - 10) * Math.Clamp(campaign.Hero.LanternFuel / 600d, 0d, 1d)), 3), campaign.Hero.LanternFuel < 120 ? Color.OrangeRed : gold);
        // Hover text is drawn at a fixed screen position, not next to the button.
        if (button.Contains(pointerPosition)) Text(equipped ? $"Oil {campaign.Hero.LanternFuel/600d*100:0}% · {campaign.FuelMinutes:0} min" : "Equip a lantern", 832, 428, gold,.65f);
    }
    private void UsePackItem(string id)
    {
        var c = campaign; var item = Catalog.Items[id];
        // Oil is checked by id before any slot rule, so its slot never matters.
        if (id == "lantern-oil") { RequestLanternRefill(); return; }
        if (item.Slot == "Scroll") { c.ReadScroll(id); return; }
        // Using the lantern that is already equipped lights it; using any other lantern equips it.
        if (item.Slot == "Lantern") { if (c.EquippedLantern == id) c.LightLantern(); else c.Equip(id); return; }
        if (item.Slot == "Consumable") { c.Drink(id); return; }
        // Rings are not equipped here; they open the rings modal so the player can pick a setting.
        if (item.Slot == "Ring") { modal = "rings";cursorFeedback="Pick up the ring and choose a setting."; return; }
        // Fallback: equip when the hero's gear has this slot; otherwise report that the item has
        // no use.
        if (c.Hero.Gear.ContainsKey(item.Slot)) c.Equip(id); else frontError = "That item has no direct use.";
    }
    /// <summary>
    /// Every journal open starts on the active tab at the first page, with any pending abandon
    /// cleared.
    /// </summary>
    private void OpenJournal(){pendingAbandonQuest=null;journalCompleted=false;journalPage=journalSelection=journalDetailPage=0;modal="journal";}
    /// <summary>
    /// Entry rows are 73px apart; three fit on a page.
    /// </summary>
    private static Rectangle JournalEntry(int i)=>new(240,325+i*73,330,64);
    /// <summary>
    /// Completed tab: completed quests. Active tab: accepted but not completed. Order follows
    /// QuestCatalog.All.
    /// </summary>
    private QuestDefinition[] JournalQuests()=>QuestCatalog.All.Where(q=>journalCompleted?campaign.CompletedQuests.Contains(q.Id):campaign.AcceptedQuests.Contains(q.Id)&&!campaign.CompletedQuests.Contains(q.Id)).ToArray();
    /// <summary>
    /// Greedy word wrap to 330 unscaled pixels. Text is measured at the scaled font size (at least
    /// 10) and divided back by UiScale. A word wider than the limit still gets its own line. Empty
    /// paragraphs add empty lines, so "\n\n" shows as a blank gap.
    /// </summary>
    private List<string>JournalLines(string text){var lines=new List<string>();int size=Math.Max(10,(int)Math.Round(15.2f*UiScale));foreach(var paragraph in text.Split('\n')){string line="";foreach(var word in paragraph.Split(' ',StringSplitOptions.RemoveEmptyEntries)){string candidate=line.Length==0?word:line+" "+word;if(line.Length>0&&nativeText.MeasureWidth(candidate,size)/UiScale>330){lines.Add(line);line=word;}else line=candidate;}lines.Add(line);}return lines;}
    private void DrawFantasyJournal()
    {
        void Bookmark(Rectangle r,string label,bool selected){Text(label,r.X+4,r.Y+4,selected?parchmentInk:parchmentMuted,.9f);if(selected)DrawLine(new(r.Left,r.Bottom),new(r.Right,r.Bottom),parchmentMuted,2);}
        var c = campaign;
        CArt("book-v9", new Rectangle(145,190,980,550), 1f);
        Text("JOURNAL",340,248,parchmentInk,1.05f);
        Bookmark(JournalActive,"ACTIVE",!journalCompleted);
        Bookmark(JournalHistory,"COMPLETED",journalCompleted);
        var quests=JournalQuests();
        // Clamps against the current list length, which can shrink after abandoning. Seven quests
        // give a last page index of 2.
        journalPage=Math.Clamp(journalPage,0,Math.Max(0,(quests.Length-1)/3));
        journalSelection=Math.Clamp(journalSelection,0,Math.Max(0,quests.Length-1));
        // The last page can hold fewer than three rows. The selected row gets a vertical tick and
        // a small square to its left.
        for(var row=0;row<Math.Min(3,quests.Length-journalPage*3);row++){int index=journalPage*3+row;var r=JournalEntry(row);if(index==journalSelection){DrawLine(new(r.Left-9,r.Top+5),new(r.Left-9,r.Bottom-12),parchmentMuted,2);Fill(new(r.Left-11,r.Top+3,6,6),parchmentMuted);}PaperParagraph(quests[index].Name,new(r.X+4,r.Y+3,320,43),.95f);Text(journalCompleted?"Recorded in your history":c.QuestReady(quests[index].Id)?"Ready to turn in":c.QuestProgressText(quests[index].Id),r.X+4,r.Y+45,parchmentMuted,.8f);DrawLine(new(r.Left,r.Bottom+2),new(r.Right,r.Bottom+2),parchmentMuted*.25f,1);}
        if(quests.Length==0)PaperParagraph(journalCompleted?"Your completed adventures will be recorded here.":"No active quests. Speak to the people you meet to find work.",new(244,335,320,120),.95f);
        if(!c.VeilbindingPurchased&&!journalCompleted)PaperParagraph("Before leaving: visit Edrin northeast of the fountain. First pack: 1 gold; future bindings free.",new(244,552,320,65),.85f);
        // The page count rounds up: 7 quests give 3 pages.
        if(quests.Length>3){Text("← Back",310,620,parchmentInk,.85f);Text($"{journalPage+1} / {(quests.Length+2)/3}",430,620,parchmentMuted,.85f);Text("Next →",505,620,parchmentInk,.85f);}
        // Past this point quests has at least one entry, so the clamped journalSelection indexes
        // it safely.
        if(quests.Length==0)return;
        var q=quests[journalSelection];
        PaperParagraph(q.Name,new Rectangle(690,250,330,52),1.05f);
        // The current objective is added only on the active tab.
        var detailLines=JournalLines(q.Description+(journalCompleted?"":"\n\nCURRENT OBJECTIVE\n"+c.QuestObjective(q.Id)));
        // Seven lines per page, rounded up: 15 lines give 3 pages. The clamp also caps the
        // unbounded "Read on" clicks.
        int detailPages=Math.Max(1,(detailLines.Count+6)/7);journalDetailPage=Math.Clamp(journalDetailPage,0,detailPages-1);
        for(var i=0;i<7 && journalDetailPage*7+i<detailLines.Count;i++)Text(detailLines[journalDetailPage*7+i],690,312+i*25,parchmentInk,.95f);
        if(detailPages>1){Text("← Back",690,492,parchmentInk,.85f);Text($"{journalDetailPage+1} / {detailPages}",830,492,parchmentMuted,.85f);Text("Read on →",928,492,parchmentInk,.85f);}
        DrawLine(new(690,524),new(1020,524),parchmentMuted*.4f,1);Text(journalCompleted?"REWARDS RECEIVED":"QUEST REWARDS",690,534,parchmentMuted,.8f);Text($"{Money.Format(q.Silver)} · {q.Experience:N0} XP",690,558,parchmentInk,.95f);
        // The item reward depends on the hero's class and may be null.
        var reward=q.RewardFor(c.Hero.Class);
        if(reward!=null){Inspectable(new Rectangle(690,584,330,34),reward);SkillArt(Catalog.Items[reward].Icon,new Rectangle(690,582,30,30));PaperParagraph(Catalog.Items[reward].Name,new Rectangle(730,584,290,36),.9f);}
        if(!journalCompleted)PaperButton(JournalAbandon,"ABANDON QUEST",false);
    }
    /// <summary>
    /// The abandon button marks the selected quest and stops handling the click. Switching tabs
    /// resets paging. Changing the list page moves the selection to the first row of the new page.
    /// The hit boxes match the text positions drawn in DrawFantasyJournal. "Read on" increments
    /// freely and is clamped on the next draw.
    /// </summary>
    private void ClickFantasyJournal(Point p){if(!journalCompleted&&JournalAbandon.Contains(p)){var inactive=JournalQuests();if(journalSelection>=0&&journalSelection<inactive.Length)pendingAbandonQuest=inactive[journalSelection].Id;return;}if(JournalActive.Contains(p)||JournalHistory.Contains(p)){journalCompleted=JournalHistory.Contains(p);journalPage=journalSelection=journalDetailPage=0;return;}int count=JournalQuests().Length;int oldPage=journalPage;var back=new Rectangle(300,615,100,30);if(back.Contains(p))journalPage=Math.Max(0,journalPage-1);var next=new Rectangle(490,615,80,30);if(next.Contains(p))journalPage=Math.Min(Math.Max(0,(count-1)/3),journalPage+1);if(oldPage!=journalPage){journalSelection=journalPage*3;journalDetailPage=0;}for(int i=0;i<Math.Min(3,count-journalPage*3);i++)if(JournalEntry(i).Contains(p)){journalSelection=journalPage*3+i;journalDetailPage=0;}var previous=new Rectangle(690,488,100,30);if(previous.Contains(p))journalDetailPage=Math.Max(0,journalDetailPage-1);var more=new Rectangle(920,488,110,30);if(more.Contains(p))journalDetailPage++;}
    /// <summary>
    /// Returns true whenever the confirmation is open, so it takes the click ahead of other
    /// handlers. Leaving the journal modal drops the pending quest.
    /// </summary>
    private bool ClickQuestAbandonConfirmation(Point p)
    {
        if(modal!="journal"){pendingAbandonQuest=null;return false;}
        if(pendingAbandonQuest == null) return false;
        if(DisposalCancel.Contains(p))pendingAbandonQuest=null;
        else if(DisposalAccept.Contains(p)){var id=pendingAbandonQuest;pendingAbandonQuest=null;campaign.AbandonQuest(id);journalSelection=journalDetailPage=0;}
        return true;
    }
    private void DrawQuestAbandonConfirmation()
    {
        if(modal!="journal"||pendingAbandonQuest==null)return;
        // Dims the whole 1280x900 screen behind the dialog.
        Fill(new Rectangle(0,0,1280,900),Color.Black*.65f);Panel(DisposalBox,gold);Text("ABANDON THIS QUEST?",380,315,gold,1.1f);
        // Falls back to "This quest" when the id is not in the catalog.
        var q=QuestCatalog.All.FirstOrDefault(q=>q.Id==pendingAbandonQuest);WrappedText((q?.Name??"This quest")+" will leave your active journal. You may accept it again later; earned progress is retained.",new Rectangle(380,365,510,105),ink,.95f);
        Button(DisposalAccept,"ABANDON",false,.85f);Button(DisposalCancel,"KEEP QUEST",false,.85f);
    }
    private bool SetupFellowshipScene(string scene)
    {
        // Handles only the four fellowship scene names and returns false for all others.
        if(scene is not("fellowship-loot"or"fellowship-rules"or"fellowship-chat"or"fellowship-names"))return false;
        var c=campaign;if(scene=="fellowship-names"){front=FrontScreen.Creation;creationName="Bodach";creationSurname="McKnight";return true;}
        // Builds a three-member party and one open loot entry, then expands the party view.
        c.Test("town");partyView=new(c.Hero.Name,"",[new(c.Hero.Name,c.Hero.Class,8,80,100,60,80,50,80,0,c.Position),new("Bodach",Profession.Knight,8,110,140,20,40,80,100,0,c.Position),new("Elara",Profession.Wizard,8,70,90,65,100,50,80,0,c.Position)],[new("review-ring","ring",DateTimeOffset.UtcNow.AddMinutes(5),"",true,true)],"review-party",null,"need-greed","shared");partyExpanded=true;
        // Throws if the party dropdown layout leaves the top left, so a broken layout fails the
        // scene loudly.
        if(PartyHudBounds(4).Bottom>=300||PartyTab.X!=40||PartyRow(0,4).Top<PartyTab.Bottom)throw new Exception("Party dropdown must stay at the top left.");
        // Clicking the loot tab must switch the sidebar to tab 4 and the group panel to tab 1 with
        // no modal open.
        if(!ClickGroupLootTab(GroupLootTab.Center)||sidebarTab!=4||groupPanelTab!=1||modal!="")throw new Exception("Visible loot alert must open the right-side choices.");
        if(scene=="fellowship-rules")ClickGroupSidebar(GroupSection(2).Center);if(scene=="fellowship-chat"){ClickGroupSidebar(GroupSection(0).Center);groupMessages.Add(new(1,"group","Elara","Stay near my lantern. I'll keep the passage lit.",DateTimeOffset.UtcNow,""));groupMessages.Add(new(2,"group","Bodach","There's a ring to share—open the red Loot tab.",DateTimeOffset.UtcNow,""));}
        // Clears text focus and sets a fixed pointer position before reporting success on the
        // console.
        textFocus="";pointerPosition=new(780,830);Console.WriteLine("Fellowship native geometry and loot alert handlers passed: "+scene);return true;
    }
    private static Rectangle FriendNameBox=>new(280,659,350,40);
    /// <summary>
    /// Closes the modal and fills the chat input with "/tell name ", ready for the message.
    /// </summary>
    private void PreparePrivateTell(string name){modal="";textFocus="chat";chatInput="/tell "+name+" ";}
    private bool DrawFriends()
    {
        // Friends are sorted online first, then by name, six per page. Thirteen friends give 3
        // pages. TELL appears only for online friends.
        if(modal!="friends")return false;Panel(new(240,170,800,600),gold);Text("COMPANIONS OF THE ROAD",280,207,gold,1.1f);Text("Keep a name close, wherever the road leads.",280,244,muted,.8f);Button(new(979,190,38,34),"×",false,1);var sorted=friendViews.OrderByDescending(f=>f.Online).ThenBy(f=>f.Name).ToArray();friendPage=Math.Clamp(friendPage,0,Math.Max(0,(sorted.Length-1)/6));if(sorted.Length==0)WrappedText("Your list is empty. Add an adventurer's name below to keep in touch.",new Rectangle(285,325,660,100),muted,.9f);foreach(var(f,i)in sorted.Skip(friendPage*6).Take(6).Select((f,i)=>(f,i))){int y=284+i*52;Panel(new(280,y,720,46),null);Fill(new(293,y+18,8,8),f.Online?Color.MediumAquamarine:muted);Text(f.Name,317,y+13,ink,.85f);Text(f.Online?"Online":"Offline",635,y+15,f.Online?Color.MediumAquamarine:muted,.7f);if(f.Online)Button(new(727,y+5,106,34),"TELL",false,.7f);Button(new(847,y+5,137,34),"REMOVE",false,.65f);}Button(new(280,609,110,32),"PREVIOUS",false,.65f);Text($"{friendPage+1} / {Math.Max(1,(sorted.Length+5)/6)}",604,620,muted,.65f);Button(new(890,609,110,32),"NEXT",false,.65f);
        // A focused box shows a cursor; an empty, unfocused box shows placeholder text.
        var nameBox=FriendNameBox;Panel(nameBox,textFocus=="friendName"?gold:null);Text(friendName+(textFocus=="friendName"?"▏":friendName.Length==0?"Adventurer's name":""),291,672,ink,.8f);Button(new(642,659,140,40),"ADD FRIEND",false,.65f);Button(new(794,659,206,40),"TELL HERALD",false,.7f);WrappedText(WindowFeedback,new(280,716,720,37),muted,.7f);return true;
    }
}
