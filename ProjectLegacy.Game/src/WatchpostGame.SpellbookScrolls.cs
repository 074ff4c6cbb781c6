/*
 * Lets a spellcaster copy a carried scroll into a spellbook from the book window. The player picks
 * a scroll from a paged list of the pack, holds it on the cursor, and drops it on an empty square,
 * or puts it back. Offline the copy finishes at once; online it waits in bookReadPending until an
 * acknowledgement at or past its sequence arrives. A scripted scene drives the same clicks and
 * throws on the first failed expectation. Book layout helpers supply the shared card rectangles,
 * and a book with a ranged slot skips all scroll handling.
 */
using System.Buffers;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation.Campaign;
using Effect = ProjectLegacy.Simulation.Campaign.Effect;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame:Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// True only while the cursor holds a pack item whose catalog slot is "Scroll", so equipment or
    /// ground items never count as a held scroll.
    /// </summary>
    private bool HoldingBookScroll=>cursorItem is{Source:"pack"} held&&Catalog.Items.TryGetValue(held.Id,out var item)&&item.Slot=="Scroll";

    /// <summary>
    /// Returns false when nothing is shown, so callers can draw their own hint instead. While a
    /// copy is pending, the put-back button is drawn as a greyed panel rather than a live button.
    /// </summary>
    private bool DrawBookScrollSelection()
    {
        if(MartialBook||!HoldingBookScroll&&bookReadPending is null) return false;
        WrappedText(bookReadPending is null?"Place the scroll, or put it back.":"Copying your scroll…",new Rectangle(180,733,325,32),ink,.74f);
        if(bookReadPending is null) Button(BookPutBackButton,"PUT BACK",false,.7f);
        else {Panel(BookPutBackButton,muted*.5f);Text("COPYING…",BookPutBackButton.X+10,BookPutBackButton.Y+5,muted,.7f);}
        return true;
    }

    /// <summary>
    /// Does nothing while a copy is pending, because the request has already been sent and cannot
    /// be undone. Otherwise it cancels the cursor hold, so the stack stays in the pack and nothing
    /// is dropped as loot.
    /// </summary>
    private void PutBackBookScroll()
    {
        if(bookReadPending is not null||!HoldingBookScroll) return;
        CancelCursorInventory();
        assignmentCursor=null;
        selectedBookSpell=-1;
        cursorFeedback="";
        serviceFeedback="Scroll put back in your pack.";
    }

    private void DrawBookHelp(string text)
    {
        Panel(new Rectangle(180,682,900,38),gold*.6f);
        WrappedText(text,new Rectangle(192,688,876,26),ink,.65f);
    }

    /// <summary>
    /// Lists pack entries with a positive count whose slot is "Scroll". Because false sorts before
    /// true, scrolls the hero's class may use come first, and each group is then sorted by name.
    /// </summary>
    private string[] CarriedBookScrolls()=>campaign.Hero.Bag.Where(p=>p.Value>0&&Catalog.Items[p.Key].Slot=="Scroll").Select(p=>p.Key).OrderBy(id=>!Catalog.Items[id].Allowed(campaign.Hero.Class)).ThenBy(id=>Catalog.Items[id].Name).ToArray();

    /// <summary>
    /// The highlight alpha rises from .35 to .8 while the pointer is inside the card, not just the
    /// inner square.
    /// </summary>
    private void DrawBlankBookSquare(Rectangle r)
    {
        var target=new Rectangle(r.X+33,r.Y+3,84,84);var color=parchmentInk*(r.Contains(pointerPosition)?.8f:.35f);
        Fill(target,parchmentInk*.06f);
        Fill(new Rectangle(target.X,target.Y,target.Width,1),color);Fill(new Rectangle(target.X,target.Bottom,target.Width,1),color);
        Fill(new Rectangle(target.X,target.Y,1,target.Height),color);Fill(new Rectangle(target.Right,target.Y,1,target.Height),color);
        Text("+",target.Center.X-8,target.Center.Y-14,color,1.35f);Text("ADD SCROLL",r.X+28,r.Y+100,parchmentInk,.7f);
    }

    /// <summary>
    /// Returns false when the picker is closed or the book is martial, so the normal book page
    /// draws instead.
    /// </summary>
    private bool DrawBookScrollPicker()
    {
        if(MartialBook||!bookScrollPicker) return false;
        Button(BookScrollButton,"BACK TO BOOK",false,.6f);
        // Pages hold eight scrolls and there is always at least one page. For example, 9 scrolls
        // give (9+7)/8 = 2 pages and 0 give 1. The clamp repairs a page index left over after
        // scrolls were used up.
        var carried=CarriedBookScrolls();var pages=Math.Max(1,(carried.Length+7)/8);bookScrollPage=Math.Clamp(bookScrollPage,0,pages-1);
        var shown=carried.Skip(bookScrollPage*8).Take(8).ToArray();
        for(var i=0;i<shown.Length;i++)
        {
            // A scroll that maps to no ability still appears in the list, labelled "Cannot be
            // copied".
            var r=AbilityCard(i);var item=Catalog.Items[shown[i]];var ability=Catalog.Abilities.FirstOrDefault(a=>Learning.ScrollId(a)==item.Id);
            if(HoldingBookScroll&&cursorItem.Id==item.Id) Fill(new Rectangle(r.X+28,r.Y-3,94,94),gold*.4f);
            SkillArt(item.Icon,new Rectangle(r.X+35,r.Y+4,TileSize,TileSize));WrappedText(ability?.Name??item.Name,new Rectangle(r.X,r.Y+90,158,36),parchmentInk,.7f);
            // The label shows the first applicable reason: no ability, then another class (shown
            // by class name), then already learned, and otherwise the required level.
            var why=ability==null?"Cannot be copied":ability.Class!=campaign.Hero.Class?ability.Class.ToString():campaign.Hero.Learned.Contains(ability.Id)?"Already known":$"Level {ability.Level}";
            Text(why,r.X+10,r.Y+130,parchmentInk,.58f);
        }
        if(shown.Length==0) Text("Your pack contains no scrolls.",430,420,parchmentInk,.9f);
        // These two rectangles must match the hit tests in ClickBookScrolls.
        Button(new Rectangle(180,640,110,32),"PREVIOUS",false,.65f);Button(new Rectangle(990,640,110,32),"NEXT",false,.65f);
        Text($"Page {bookScrollPage+1} / {pages}",567,650,parchmentInk,.65f);
        if(WindowFeedback.Length>0) DrawBookHelp(WindowFeedback);
        if(!DrawBookScrollSelection()) Text("Pick a scroll, then place it on an empty square in your book.",180,751,ink,.8f);
        return true;
    }

    /// <summary>
    /// Returning true consumes the click. While a copy is pending, every click is swallowed, so the
    /// book cannot change under the outstanding request.
    /// </summary>
    private bool ClickBookScrolls(Point p)
    {
        if(bookReadPending is not null) return true;
        if(MartialBook) return false;
        if(HoldingBookScroll&&BookPutBackButton.Contains(p)) { PutBackBookScroll();return true; }
        // Toggling the list always resets it to its first page and drops any shortcut assignment
        // in progress.
        if(BookScrollButton.Contains(p)) { bookScrollPicker=!bookScrollPicker;bookScrollPage=0;assignmentCursor=null;return true; }
        if(!bookScrollPicker) return false;
        var carried=CarriedBookScrolls();
        if(new Rectangle(180,640,110,32).Contains(p)) bookScrollPage=Math.Max(0,bookScrollPage-1);
        else if(new Rectangle(990,640,110,32).Contains(p)) bookScrollPage=Math.Min(Math.Max(0,(carried.Length-1)/8),bookScrollPage+1);
        else
        {
            var shown=carried.Skip(bookScrollPage*8).Take(8).ToArray();
            for(var i=0;i<shown.Length;i++) if(AbilityCard(i).Contains(p))
            {
                // Clicking the stack already held acts as a put-back rather than picking it up
                // again.
                if(HoldingBookScroll&&cursorItem.Id==shown[i]) { PutBackBookScroll();break; }
                // The pickup takes the whole bag count without consuming any. The book then turns
                // to page Length/8, which is the page holding the first empty square: 8 known
                // spells give page 1.
                PickCursorItem(shown[i],"pack",campaign.Hero.Bag.GetValueOrDefault(shown[i]));assignmentCursor=null;bookScrollPicker=false;
                bookPage=BookAbilities().Length/8;
                serviceFeedback="Place the scroll on an empty square.";break;
            }
        }
        return true;
    }

    /// <summary>
    /// Validation runs in order: wrong source or non-scroll, no matching ability, then
    /// campaign.ReadScroll's own refusal, whose last message becomes the feedback.
    /// </summary>
    private void CopyBookScroll()
    {
        if(bookReadPending is not null||cursorItem is not {} held) return;
        if(held.Source!="pack"||Catalog.Items[held.Id].Slot!="Scroll") { serviceFeedback="Choose a scroll from your pack.";return; }
        var ability=Catalog.Abilities.FirstOrDefault(a=>Learning.ScrollId(a)==held.Id);
        if(ability==null) { serviceFeedback="This scroll cannot be copied.";return; }
        if(!campaign.ReadScroll(held.Id)) { serviceFeedback=campaign.Messages.LastOrDefault()??"That scroll could not be copied.";return; }
        // Online, the last tuple value records whether the ability was already learned when the
        // request was sent. CompleteBookScrollRead reads it as the unknown flag, so an ability
        // learned earlier is not mistaken for a successful copy.
        if(Online) { bookReadPending=(onlineSequence,held.Id,ability.Id,campaign.Hero.Learned.Contains(ability.Id));serviceFeedback="Copying scroll…";return; }
        FinishBookScrollCopy(held.Id,ability.Id);
    }

    private void CompleteBookScrollRead(long acknowledged)
    {
        // Acknowledgements older than the pending sequence are ignored. With pending 40, an
        // acknowledgement of 39 leaves it waiting and 40 resolves it.
        if(bookReadPending is not {} pending||acknowledged<pending.sequence) return;
        bookReadPending=null;
        // The copy counts only if the unknown flag is false and the ability is now learned.
        // Otherwise the scroll stays on the cursor, and a refusal message is set only if no other
        // window message is already showing.
        if(!pending.unknown&&campaign.Hero.Learned.Contains(pending.ability)) FinishBookScrollCopy(pending.item,pending.ability);
        else if(modal=="spellbook"&&WindowFeedback.Length==0) serviceFeedback="That scroll could not be copied.";
    }

    private void FinishBookScrollCopy(string item,string ability)
    {
        // The cursor is cleared even when the book is closed, but page and feedback change only
        // while the spellbook is open.
        if(cursorItem?.Id==item) cursorItem=null;
        if(modal!="spellbook") return;
        // FindIndex gives -1 for a missing ability, -1/8 truncates to 0, and the result falls back
        // to the first page.
        bookPage=Math.Max(0,Array.FindIndex(BookAbilities(),a=>a.Id==ability)/8);
        serviceFeedback="Copied "+Catalog.Abilities.First(a=>a.Id==ability).Name+" into your book.";
    }

    /// <summary>
    /// Runs the scroll and book regression for one scene name, choosing the profession from the
    /// name's ending. It returns false for names outside SpellbookScrollScenes.
    /// </summary>
    private bool SetupSpellbookScrollScene(string scene)
    {
        if(!SpellbookScrollScenes.Contains(scene)) return false;
        var profession=scene.EndsWith("thaum")?Profession.Thaumaturge:scene.EndsWith("cleric")?Profession.Cleric:Profession.Wizard;
        campaign=new(new CharacterChoice("Bookkeeper",profession,0,CharacterChoice.Preset(profession),0,-1,0,""),731,true,campaign.Regions);
        campaign.Test("mastery");campaign.ToggleGameMaster();campaign.Test("town");
        campaign.Hero.Learned.Clear();
        // Exactly eight learned spells fill one book, so the check below can expect a second,
        // blank page.
        foreach(var ability in Catalog.Skills(profession).Take(8)) campaign.Hero.Learned.Add(ability.Id);
        for(var i=0;i<5;i++) campaign.Hero.AssignAction(i,BookAbilities()[i].Id);
        var originalBar=campaign.Hero.ActionBar.ToArray();
        // The scroll to learn is the first skill above level 1 for which some lower-level skill of
        // the class is already learned.
        var discovery=Catalog.Skills(profession).First(a=>a.Level>1&&Catalog.Skills(profession).Where(s=>s.Level<a.Level).Any(s=>campaign.Hero.Learned.Contains(s.Id)));
        var scrollId=Learning.ScrollId(discovery);
        campaign.Hero.Bag.Clear();campaign.Hero.Bag[scrollId]=2;
        sidebarTab=inventoryPage=bagPage=0;modal="";cursorItem=null;assignmentCursor=null;bookReadPending=null;
        int checks=0;
        // Each click gets the next check number as its time. Clicks on the shortcut row at y=731 are
        // sent twice, once to pick up and once to assign.
        void Any(Point p)=>CampaignClick(p,++checks);
        void Click(Point p){Any(p);if(p.Y==731)Any(p);}
        // A passing check also increments checks, so the printed total counts both clicks and
        // checks.
        void Check(bool ok,string what){if(!ok)throw new InvalidOperationException("Scroll/book regression failed: "+what);checks++;}
        Click(SpellbookButton.Center);
        Check(modal=="spellbook"&&BookPage().Length==8&&BookPageCount==2,"A full book gains a blank page");
        Click(new(1040,655));
        Check(bookPage==1&&BookPage().Length==0,"Next reaches the blank page");
        Click(AbilityCard(0).Center);
        Check(bookScrollPicker,"A blank square opens carried scrolls");
        Click(AbilityCard(0).Center);
        Check(!bookScrollPicker&&cursorItem?.Id==scrollId&&campaign.Hero.Bag[scrollId]==2,"Pickup holds a real scroll without consuming");
        var looseBefore=campaign.Map.Loot.Count;
        Click(BookPutBackButton.Center);
        Check(modal=="spellbook"&&cursorItem==null&&campaign.Hero.Bag[scrollId]==2&&campaign.Map.Loot.Count==looseBefore,"Put back keeps the book open and the full stack in the pack, without ground loot");
        Click(BookScrollButton.Center);Click(AbilityCard(0).Center);
        Check(HoldingBookScroll&&!bookScrollPicker,"A returned scroll can be picked up again");
        Click(AbilityCard(0).Center);
        Check(campaign.Hero.Learned.Contains(discovery.Id)&&campaign.Hero.Bag[scrollId]==1&&cursorItem==null,"Drop learns and consumes exactly one");
        Check(campaign.Hero.ActionBar.SequenceEqual(originalBar),"Learning never overwrites shortcut slots");
        Check(BookPage().Any(a=>a.Id==discovery.Id),"New spell is revealed in its book page");
        var newIndex=Array.FindIndex(BookPage(),a=>a.Id==discovery.Id);
        Click(AbilityCard(newIndex).Center);Click(AssignmentSlot(4).Center);
        Check(campaign.Hero.ActionBar[4]==discovery.Id&&assignmentCursor==null&&campaign.Warming==null,"Fifth shortcut accepts the learned spell without casting");
        modal="";
        Click(CampaignSlot(0).Center);Click(SpellbookButton.Center);
        Check(cursorItem?.Id==scrollId&&bookPage==BookAbilities().Length/8,"Held scroll opens to a writing space");
        Click(AbilityCard(BookPage().Length).Center);
        Check(cursorItem?.Id==scrollId&&campaign.Hero.Bag[scrollId]==1&&WindowFeedback.Contains("already know"),"Duplicate preserves scroll and reports reason");
        Click(BookPutBackButton.Center);
        Check(cursorItem==null&&modal=="spellbook"&&campaign.Hero.Bag[scrollId]==1,"Put back works directly after an already-known refusal");
        var otherClass=Catalog.Abilities.First(a=>a.Class!=profession);
        var otherScroll=Learning.ScrollId(otherClass);
        campaign.Hero.Bag[otherScroll]=2;PickCursorItem(otherScroll,"pack",1);
        Click(AbilityCard(BookPage().Length).Center);
        Check(HoldingBookScroll&&WindowFeedback.Contains($"for {otherClass.Class}"),"Wrong-class refusal retains selection");
        Click(BookPutBackButton.Center);
        Check(cursorItem==null&&campaign.Hero.Bag[otherScroll]==2&&!campaign.Hero.Learned.Contains(otherClass.Id),"Wrong-class scroll can be put back without consumption or learning");
        campaign.Hero.Bag.Remove(otherScroll);
        var originalLevel=campaign.Hero.Level;campaign.Hero.Learned.Remove(discovery.Id);
        // Level is written through reflection for the under-level refusal case, and it is restored
        // after the put-back check.
        typeof(Adventurer).GetProperty("Level")!.SetValue(campaign.Hero,1);
        PickCursorItem(scrollId,"pack",1);Click(AbilityCard(BookPage().Length).Center);
        Check(HoldingBookScroll&&WindowFeedback.Contains("requires level"),"Under-level refusal retains selection");
        Click(BookPutBackButton.Center);
        Check(cursorItem==null&&campaign.Hero.Bag[scrollId]==1&&!campaign.Hero.Learned.Contains(discovery.Id),"Under-level scroll can be put back without consumption or learning");
        typeof(Adventurer).GetProperty("Level")!.SetValue(campaign.Hero,originalLevel);
        campaign.Hero.Learned.Add(discovery.Id);
        Click(BookScrollButton.Center);Click(AbilityCard(0).Center);Click(BookScrollButton.Center);
        Check(bookScrollPicker&&HoldingBookScroll,"Scrolls list stays available while holding a scroll");
        Click(BookPutBackButton.Center);
        Check(bookScrollPicker&&cursorItem==null&&campaign.Hero.Bag[scrollId]==1,"Put back also works inside the Scrolls list");
        Click(AbilityCard(0).Center);Click(BookScrollButton.Center);Click(AbilityCard(0).Center);
        Check(bookScrollPicker&&cursorItem==null&&campaign.Hero.Bag[scrollId]==1,"Clicking the selected stack in the Scrolls list puts it back");
        Click(AbilityCard(0).Center);
        // A pending entry is injected by hand to simulate an online copy that has been sent but
        // not yet acknowledged.
        bookReadPending=(40,scrollId,discovery.Id,true);Click(BookPutBackButton.Center);
        Check(bookReadPending!=null&&HoldingBookScroll&&campaign.Hero.Bag[scrollId]==1,"Put back cannot pretend an already-submitted scribe has been undone");
        CompleteBookScrollRead(39);Check(bookReadPending!=null,"Earlier frame cannot finish pending copy");
        CompleteBookScrollRead(40);
        Check(bookReadPending==null&&cursorItem?.Id==scrollId,"Rejected duplicate acknowledgement retains cursor");
        Click(BookPutBackButton.Center);
        Check(cursorItem==null&&campaign.Hero.Bag[scrollId]==1,"Put back becomes usable after rejected acknowledgement");PickCursorItem(scrollId,"pack",1);
        campaign.Hero.Learned.Remove(discovery.Id);bookReadPending=(41,scrollId,discovery.Id,false);CompleteBookScrollRead(41);
        Check(cursorItem?.Id==scrollId,"Rejected unknown spell never fabricates learning");
        bookReadPending=(42,scrollId,discovery.Id,false);campaign.Hero.Learned.Add(discovery.Id);CompleteBookScrollRead(42);
        Check(cursorItem==null&&BookPage().Any(a=>a.Id==discovery.Id),"Accepted authoritative learning reveals spell");
        Check(campaign.Hero.ShortcutCount==5&&campaign.Hero.ActionBar.Length==5,"All caster shortcut slots remain available");
        // The final steps leave each profession in a different end state: Thaumaturge with the
        // list reopened, Cleric with a copy pending, and Wizard holding the scroll.
        PickCursorItem(scrollId,"pack",1);bookPage=BookAbilities().Length/8;Click(AbilityCard(BookPage().Length).Center);
        if(profession==Profession.Thaumaturge) Click(BookScrollButton.Center);
        else if(profession==Profession.Cleric) { bookReadPending=(43,scrollId,discovery.Id,true);serviceFeedback="Copying scroll…"; }
        cleanupPointer=new(360,780);
        Console.WriteLine($"{scene}: {checks} native scroll/book checks passed.");return true;
    }

    /// <summary>
    /// A martial book gets ceil(n/8) pages, with at least one. A spellbook gets n/8+1 pages, so a
    /// square is always free for a new spell: 7 spells give 1 page and 8 give 2.
    /// </summary>
    private int BookPageCount=>MartialBook?Math.Max(1,(BookAbilities().Length+7)/8):BookAbilities().Length/8+1;

    private Ability[] BookPage()
    {
        // The clamp writes back to bookPage, so a page index left beyond the end is corrected as a
        // side effect of reading.
        bookPage=Math.Clamp(bookPage,0,BookPageCount-1);
        return BookAbilities().Skip(bookPage*8).Take(8).ToArray();
    }

    private Ability[] TrainerOffers()
    {
        var teacher=conversationNpc??campaign.Nearby(Service.Trainer);
        // With no teacher, null differs from the hero's class, so the result is also empty.
        if(teacher?.Class!=campaign.Hero.Class) return [];
        // Discovery skills are never sold. Asterfall-sourced skills are always offered, and the
        // others only when the teacher is advanced. Offers are paged ten at a time by shopPage.
        return Catalog.Skills(teacher.Class!.Value).Where(a=>Learning.Source(a)!=LearningSource.Discovery&&(Learning.Source(a)==LearningSource.Asterfall||teacher.Advanced)).Skip(shopPage*10).Take(10).ToArray();
    }

    /// <summary>
    /// Eight slots make a two-page spread: i/4 picks the left or right page, i%2 the column, and
    /// i%4/2 the row. For example, slot 6 sits at x 698, y 459.
    /// </summary>
    private static Rectangle BookSlot(int i)=>new(218+i/4*480+i%2*178,280+i%4/2*179,150,150);

    private bool MartialBook=>campaign.Hero.HasRangedSlot;

    /// <summary>
    /// The row sits at y 731, which is the y the scripted clicks test to send each shortcut click
    /// twice.
    /// </summary>
    private static Rectangle AssignmentSlot(int i)=>new(530+i*100,731,84,74);

    private Rectangle AbilityCard(int i)
    {
        if(!MartialBook) return BookSlot(i);
        // Martial books use four 214-by-108 cards per row, stepping 232 across and 120 down.
        return new(180+i%4*232,275+i/4*120,214,108);
    }

    /// <summary>
    /// Lists every skill of the hero's class whose effect is Stance.
    /// </summary>
    private Ability[] StanceEntries=>Catalog.Skills(campaign.Hero.Class).Where(a=>a.Effect==Effect.Stance).ToArray();
}
