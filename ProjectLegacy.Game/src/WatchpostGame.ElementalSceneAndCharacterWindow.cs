/*
 * Rebuilds the campaign into fixed elemental test scenes, checks that every ability tooltip fits,
 * and scripts an orb swap through the held-item cursor and its sequence acknowledgements. Storm
 * and hex scenes then get one pinned spell field. Item sprites are painted once into 24×24
 * textures from filled boxes and drawn through a name-to-sprite map. The character window,
 * key-binding capture and expedition header read the same shared state: gear, pointer position,
 * modal and key bindings.
 */
using Microsoft.Xna.Framework; using Microsoft.Xna.Framework.Graphics; using Microsoft.Xna.Framework.Input;
using System;using System.IO;using System.Linq;
using System.Collections.Generic;
using ProjectLegacy.Simulation; using ProjectLegacy.Simulation.Campaign;
namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame:Microsoft.Xna.Framework.Game{
 /// <summary>
 /// Unknown scene names return false before any state changes; known names replace the whole
 /// campaign.
 /// </summary>
 private bool SetupElementalScene(string scene){
  if(!ElementalScenes.Contains(scene))return false;elementalScene=scene;
  // The tooltip and hex scenes run as Thaumaturge, and every other scene as Wizard.
  Region[]regions=campaign.Regions;var profession=scene=="elemental-tooltip"||scene=="elemental-hex"?Profession.Thaumaturge:Profession.Wizard;
  choice=new CharacterChoice("Stormwatcher",profession,0,CharacterChoice.Preset(profession),0,-1,0,"");
  campaign=new CampaignWorld(choice,731,true,regions);var c=campaign;c.Test("mastery");c.ToggleGameMaster();
  // Position and Depth are set by reflection; if either property is missing, the null-forgiving
  // lookup makes SetValue throw NullReferenceException.
  typeof(CampaignWorld).GetProperty("Position")!.SetValue(c,new Tile(12,12));typeof(CampaignWorld).GetProperty("Depth")!.SetValue(c,2);
  // Stones over an 18×18 square (x and y from 6 to 23) around the hero at 12,12 and empties every
  // map list, so the scene has no other actors; vision is refreshed after these edits.
  for(int y=6;y<24;y++)for(int x=6;x<24;x++)c.Map.Tiles[x,y]=Ground.Stone;c.Map.Mobs.Clear();c.Map.Guards.Clear();c.Map.Residents.Clear();c.Map.Props.Clear();c.Map.Loot.Clear();c.RefreshOnlineVision();
  modal="";sidebarTab=0;worldZoomIndex=1;cleanupPointer=new(800,880);CancelActionAim();
  foreach(var ability in Catalog.Abilities){
   var detailRows=AbilityHelpRows(ability.Description,0.82f,522);var nameRows=AbilityHelpRows(ability.Name,0.95f,522);
   // Fails if a tooltip is taller than the space above the first action slot. Example: one name
   // row and three detail rows give 36+25+66+24 = 151 pixels, which must be at most the slot's Y
   // minus 26.
   if(36+nameRows.Length*25+detailRows.Length*22+24>ActionSlot(0).Y-26)throw new Exception("Tooltip cannot fit: "+ability.Id);
   // Each row is measured at the scaled font size (13.12×UiScale rounded, at least 10) and divided
   // back by UiScale. At UiScale 1.5 the size is 20, and the row must stay within 522 unscaled
   // pixels.
   foreach(var row in detailRows)if(nativeText.MeasureWidth(row,Math.Max(10,(int)Math.Round(13.12f*UiScale)))/UiScale>522)throw new Exception("Tooltip exceeds measured width: "+ability.Id);
  }
  Console.WriteLine($"All {Catalog.Abilities.Length} ability descriptions fit measured spellbar tooltips.");
  // Equips and learns the ability in slot 0 and rests the pointer on that slot so its tooltip
  // shows.
  if(scene=="elemental-tooltip"){c.Hero.ActionBar[0]="thaumaturge-2";c.Hero.Learned.Add("thaumaturge-2");cleanupPointer=ActionSlot(0).Center;}
  if(scene=="elemental-cursor"){
   // Sets up a held storm orb from the pack over an equipped wayfarer orb. After placement the
   // test expects an empty cursor, storm equipped and exactly one wayfarer orb in the bag.
   c.Test("town");c.Hero.Bag.Clear();c.Hero.Gear["Orb"]="orb-wayfarer";c.Hero.Bag["orb-storm"]=1;
   cursorItem=new("orb-storm","pack",1);PlaceCursorItem("gear:Orb","orb-wayfarer");
   if(cursorItem!=null||c.EquippedOrb!="orb-storm"||c.Hero.Bag.GetValueOrDefault("orb-wayfarer")!=1)throw new Exception("Orb swap left a stale cursor or incorrect inventory");
   // Holds a placement that is pending under sequence 17 with the current placement serial, so
   // acknowledgements can be tested against it.
   cursorItem=new("orb-wayfarer","pack",1);cursorAfterPlacement=null;cursorPendingSequence=17;cursorPendingSerial=c.InventoryPlacementSerial;
   if(!c.PlaceInventoryItem("orb-wayfarer",1,"pack","gear:Orb","orb-storm"))throw new Exception("Pending swap failed");
   // An acknowledgement for 16 does not match the pending 17, so the held item must survive. Only
   // 17 may clear it.
   CompleteCursorInventory(16);if(cursorItem==null)throw new Exception("Early ack cleared selection");
   CompleteCursorInventory(17);if(cursorItem!=null)throw new Exception("Confirmed swap did not clear selection");
   // Sequence 18 is pending without any placement having happened, and its completion must leave
   // the held orb in place.
   cursorItem=new("orb-storm","pack",1);cursorPendingSequence=18;cursorPendingSerial=c.InventoryPlacementSerial;
   CompleteCursorInventory(18);if(cursorItem==null)throw new Exception("Refused swap lost held selection");
   // Drops the held item and opens the character modal for the scene.
   cursorItem=null;modal="character";Console.WriteLine("Orb swap: local success, delayed ack, early ack, refusal and item conservation passed.");
  }
  return true;
 }
 private void PinElementalScene()
 {
  // Clears all fields so the storm or hex scene shows exactly one field at the current depth.
  if(elementalScene!="elemental-storm"&&elementalScene!="elemental-hex")return;var c=campaign;c.Fields.Clear();
  var field=new SpellField{Region=c.Depth,Center=new Tile(14,12),Clock=2,Flash=.42,
   AbilityId=elementalScene=="elemental-storm"?"wizard-lightning-storm":"thaumaturge-tempest",
   Element=elementalScene=="elemental-storm"?"lightning":"death"};
  field.Struck.AddRange(new[]{new Tile(13,11),new Tile(15,11),new Tile(14,12),new Tile(13,13)});c.Fields.Add(field);
 }
 /// <summary>
 /// Opening the window cancels spell targeting and resets click tracking so an earlier click cannot
 /// carry over.
 /// </summary>
 void OpenCharacter(){characterWindow=true;targetingSpell=null;clickTracker.Reset();}
 void LoadItemSprites()
 {
  foreach(var item in new[]{"sword","staff","shield","hood","armor","gloves","boots","ring","focus","tonic","fists","sigil"})
  {const int S=24;var colors=new Color[S*S];void Box(int x,int y,int w,int h,Color color){for(int py=Math.Max(0,y);py<Math.Min(S,y+h);py++)for(int px=Math.Max(0,x);px<Math.Min(S,x+w);px++)colors[py*S+px]=color;}
  var steel=new Color(169,192,211);var bright=new Color(225,237,242);var wood=new Color(143,94,55);var blue=new Color(40,90,170);
  if(item=="sword"){Box(11,2,2,2,bright);Box(10,4,4,12,steel);Box(10,5,1,11,bright);Box(6,15,12,3,gold);Box(11,18,2,4,wood);Box(10,22,4,1,gold);}
  else if(item=="staff"){Box(11,7,3,16,wood);Box(10,6,5,3,gold);Box(9,3,7,5,Color.DeepSkyBlue);Box(11,1,3,9,Color.CornflowerBlue);Box(11,3,2,3,bright);Box(13,12,1,8,gold);}
  else if(item=="shield"){for(int y=3;y<22;y++){int width=y<13?8:Math.Max(1,22-y);Box(12-width,y,width*2,1,steel);if(width>2)Box(14-width,y,width*2-4,1,blue);}
   Box(11,5,2,14,gold);Box(6,9,12,2,gold);}
  else if(item=="hood"){for(int r=2;r<21;r++)Box(12-r/2,r,Math.Max(2,r),1,blue);Box(8,11,8,8,new(28,35,51));Box(7,20,13,2,gold);}
  else if(item=="armor"){Box(7,4,10,17,blue);Box(3,5,18,6,steel);Box(9,3,6,4,new(17,25,34));Box(7,18,10,3,gold);}
  else if(item=="boots"){Box(4,5,5,14,wood);Box(4,17,8,4,wood);Box(14,5,5,14,wood);Box(14,17,8,4,wood);}
  else if(item=="gloves"||item=="fists"){var color=item=="gloves"?wood:new Color(195,158,126);Box(3,8,7,10,color);Box(14,8,7,10,color);Box(9,11,2,4,color);Box(12,11,2,4,color);}
  else if(item=="ring"){Box(6,7,12,11,gold);Box(9,10,6,5,Color.Transparent);Box(10,4,5,5,Color.LightSeaGreen);}
  else if(item=="tonic"){Box(9,3,6,5,wood);Box(8,7,8,3,steel);Box(6,10,12,11,Color.CornflowerBlue);Box(8,11,2,7,bright);}
  else {Box(6,6,12,12,gold);Box(9,3,6,18,Color.DeepSkyBlue);Box(10,7,3,8,bright);}
  // Creates one texture per sprite key and stores it under that key; DrawItem looks sprites up
  // only by these keys.
  var texture=new Texture2D(GraphicsDevice,S,S);texture.SetData(colors);itemSprites[item]=texture;
  // In a smoke test that is not expanded, the sword, staff and shield sprites are also written as
  // PNGs to the artifacts folder.
  if(smokeTest&&!expanded&&(item=="sword"||item=="staff"||item=="shield")){Directory.CreateDirectory("artifacts");using var png=File.Create(Path.Combine("artifacts",item+".png"));texture.SaveAsPng(png,S,S);}}
 }
 /// <summary>
 /// A null item (empty main hand) draws as fists, and any unlisted name falls back to the focus
 /// sprite.
 /// </summary>
 void DrawItem(string item,Rectangle rectangle){var key=item switch{"Iron sword"=>"sword","Kite shield"=>"shield","Apprentice staff"or"Oak wand"=>"staff","Cloth hood"=>"hood","Padded robe"or"Travel robe"=>"armor","Leather gloves"=>"gloves","Travel boots"=>"boots","Copper ward ring"=>"ring","Mana tonic"=>"tonic",null=>"fists",_=>"focus"};sprites.Draw(itemSprites[key],rectangle,Color.White);}
 bool HandleCharacterClick(Point point){if(CharacterClose.Contains(point)){characterWindow=false;clickTracker.Reset();return true;}
  // Slot positions follow the enumeration order of world.Gear, the same order DrawCharacterWindow
  // uses, so hit areas line up with the drawn slots.
  for(int index=0;index<world.Gear.Count;index++)if(GearSlot(index).Contains(point)){
   // An empty slot closes the window and switches to tab 0. An occupied slot tries to unequip, and
   // Reject runs if that fails.
   var slot=world.Gear.Keys.ElementAt(index);if(world.Gear[slot]==null){characterWindow=false;selectedTab=0;clickTracker.Reset();}else if(!world.Unequip(slot))Reject();return true;}
  // Clicks outside the close button and slots are still consumed, so nothing behind the window
  // receives them.
  return true;}
 /// <summary>
 /// Dims the whole 1280×900 screen with 60% black before drawing the panel.
 /// </summary>
 void DrawCharacterWindow(){if(!characterWindow)return;Fill(new Rectangle(0,0,1280,900),Color.Black*.60f);Panel(CharacterBounds,gold);Text("WAYFARER / EQUIPMENT",232,114,gold,1.3f);Button(CharacterClose,"X",false);
  Text("Click occupied slots to remove. Empty slots open your bag.",232,145,muted,.85f);
  Color robe=world.Gear["Chest"]=="Padded robe"?new(100,121,139):new(35,71,154);
  Fill(new Rectangle(580,327,120,218),robe);Fill(new Rectangle(554,349,26,130),robe);Fill(new Rectangle(700,349,26,130),robe);
  Fill(new Rectangle(603,263,74,84),new(188,164,143));
  // A worn head item draws as a hood triangle that widens by one pixel per row over 70 rows.
  if(world.Gear["Head"]is not null)for(int row=0;row<70;row++)Fill(new Rectangle(637-row/2,223+row,8+row,1),new(32,64,136));
  else Fill(new Rectangle(602,260,76,16),new(172,178,190));
  Fill(new Rectangle(607,319,64,48),new(178,188,201));Fill(new Rectangle(620,364,37,36),new(203,211,222));
  Fill(new Rectangle(576,521,128,14),gold);Fill(new Rectangle(590,544,37,57),new(40,49,65));Fill(new Rectangle(655,544,37,57),new(40,49,65));
  if(world.Gear["Feet"]is not null){Fill(new Rectangle(581,579,47,28),new(113,77,48));Fill(new Rectangle(654,579,47,28),new(113,77,48));}
  // The main hand is always drawn, so an empty hand shows the fists sprite; the off hand is drawn
  // only when it is set.
  DrawItem(world.Gear["Main hand"],new Rectangle(520,405,48,112));if(world.Gear["Off hand"]is string off)DrawItem(off,new Rectangle(709,402,65,86));
  if(world.Gear["Hands"]is not null){Fill(new Rectangle(551,461,29,27),new(113,77,48));Fill(new Rectangle(700,461,29,27),new(113,77,48));}
  int index=0;foreach(var (slot,item)in world.Gear){var rect=GearSlot(index++);Panel(rect,item==null?null:gold);Text(slot.ToUpperInvariant(),rect.X+6,rect.Y+2,muted,.75f);
    if(item!=null)DrawItem(item,new Rectangle(rect.X+44,rect.Y+20,40,40));
   Text(item??"Empty",rect.X+5,rect.Y+63,item==null?muted:ink,.65f);}
  Text("Primary: sword 18 / staff 10 / wand 7 / fists 6 melee damage",232,711,ink,.85f);Text("Shield reduces hits by 3. World continues; gear changes use one action.",232,738,muted,.85f);
 }
 /// <summary>
 /// An unknown action name throws KeyNotFoundException.
 /// </summary>
 Keys Bind(string name)=>keyBindings[name];
 bool CaptureBinding(KeyboardState keyboard)
 {
  // A true result means the keyboard state was consumed by binding capture.
  if(bindingCapture is null)return false;
  // Leaving the settings modal cancels a pending capture.
  if(modal!="settings"){bindingCapture=null;return false;}
  // Only keys newly down this frame count, and the first of them is taken. Keys.None means nothing
  // new was pressed, so capture keeps waiting.
  var fresh=keyboard.GetPressedKeys().FirstOrDefault(k=>!previousKeyboard.IsKeyDown(k));
  if(fresh==Keys.None)return true;
  if(fresh==Keys.Escape){bindingCapture=null;return true;}
  // Number keys 1–5, Tab, Enter, V, F10 and the modifier range from LeftShift to RightAlt cannot
  // be rebound.
  bool reserved=fresh is Keys.Tab or Keys.Enter or >=Keys.D1 and <=Keys.D5 or Keys.V or Keys.F10 or >=Keys.LeftShift and <=Keys.RightAlt;
  if(reserved){bindingMessage="That key is reserved. Choose another key; Esc cancels.";return true;}
  // A default KeyValuePair has a null Key, so null means no other action uses this key. The action
  // being rebound is excluded, which lets it keep its own key.
  var duplicate=keyBindings.FirstOrDefault(k=>k.Value==fresh&&k.Key!=bindingCapture).Key;
  if(duplicate!=null){bindingMessage="Already assigned to "+duplicate+". Choose another key.";return true;}
  keyBindings[bindingCapture]=fresh;bindingMessage=bindingCapture+" assigned to "+fresh+".";bindingCapture=null;return true;
 }
 private void DrawExpeditionHeader()
 {
  var c=campaign;DrawSettingsControl();
  Panel(ExitWorldButton,ExitWorldButton.Contains(pointerPosition)?gold:null);
  AtlasArt("world-props-v8",7,4,2,new Rectangle(ExitWorldButton.X+8,ExitWorldButton.Y+2,28,32));
  Button(RingsButton,"RINGS",false,.75f);
  // Both hover hints share one screen position, 900,62.
  if(ExitWorldButton.Contains(pointerPosition))Text(c.CanReturnToLobby?"Return to lobby":"Out of combat: "+c.LobbyWait.ToString("0")+"s remaining",900,62,gold,.65f);
  if(SettingsButton.Contains(pointerPosition))Text("Settings · audio and keyboard",900,62,gold,.65f);
 }
}
