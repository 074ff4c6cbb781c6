/*
 * Draws and handles clicks for the campaign's modal windows: the character sheet, trainer,
 * merchant and banker, with hand-offs to other modal handlers. It also clips the map and draws
 * spell fields, camps and the pet on the chapter map. DrawCampaignModal and ModalClick both branch
 * on the `modal` string and repeat the same hard-coded rectangles, so a button moved in one must
 * be moved in the other. `shopPage` is the shared page index for the trainer, merchant and banker
 * lists, which show ten rows per page in the merchant and banker columns.
 */
using System.Linq; 
using System.Collections.Concurrent;
using Microsoft.Xna.Framework; using Microsoft.Xna.Framework.Graphics; using Microsoft.Xna.Framework.Input;using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using Attribute=ProjectLegacy.Simulation.Campaign.Attribute;
namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame:Microsoft.Xna.Framework.Game{
 /// <summary>
 /// Fixed screen positions for each gear slot around the dressed hero figure; any slot name not
 /// listed here gets the box at (590,600).
 /// </summary>
 static Rectangle GearBox(string slot)=>slot switch{
  "Head"=>new(382,225,180,54),"Chest"=>new(590,300,180,54),"Arms"=>new(170,300,180,54),"Bracers"=>new(170,365,180,54),
  "Main hand"=>new(170,430,180,54),"Off hand"=>new(590,430,180,54),"Hands"=>new(170,495,180,54),"Legs"=>new(590,365,180,54),
  "Feet"=>new(382,655,180,54),"Bag"=>new(170,600,180,54),_=>new(590,600,180,54)};

 /// <summary>
 /// Draws an item name on one line if it fits, otherwise on two lines split at spaces, with each
 /// line cut and given an ellipsis if it is still too wide.
 /// </summary>
 void GearItemLabel(string label,Rectangle box){
  // Scales the base size by UiScale but never goes below 10, e.g. UiScale 1.5 gives 13.12*1.5 =
  // 19.68, rounded to 20.
  int fontHeight=Math.Max(10,(int)Math.Round(13.12f*UiScale));
  // Measured width is divided by UiScale to compare in layout units, leaving 8 units of padding on
  // each side of the box.
  bool Fits(string text)=>nativeText.Get(text,fontHeight).Width/UiScale<=box.Width-16;
  // Drops one character at a time until the text plus "…" fits; if nothing fits, the result is "…"
  // alone.
  string Bound(string text){if(Fits(text))return text;while(text.Length>0&&!Fits(text.TrimEnd()+"…"))text=text[..^1];return text.TrimEnd()+"…";}
  if(Fits(label)){Text(label,box.X+8,box.Y+29,gold,.82f);return;}
  var words=label.Split(' ');string first="";int count=0;
  // Greedily adds whole words to the first line while the growing line still fits.
  while(count<words.Length&&Fits(first.Length==0?words[count]:$"{first} {words[count]}")){first+=(first.Length==0?"":" ")+words[count];count++;}
  string second=string.Join(' ',words.Skip(count));
  // When even the first word is too wide, the whole label goes on line one so Bound truncates it
  // there and line two stays empty.
  if(first.Length==0){first=second;second="";}
  // Two lines sit at y+21 and y+37, around the single-line position of y+29.
  Text(Bound(first),box.X+8,box.Y+21,gold,.82f);Text(Bound(second),box.X+8,box.Y+37,gold,.82f);
 }
 //Settlement merchants specialise.
 string[] ShopItems()=>Catalog.Items.Values
  .Where(i=>{var m=campaign.Nearby(Service.Merchant);return m!=null&&Catalog.MerchantSells(m,i)&&i.Id!="starterbag"&&(shopAllClasses||i.Allowed(campaign.Hero.Class));})
  .OrderBy(i=>i.Slot=="Consumable"||i.Slot=="Reagent"||i.Slot=="Tool"||i.Slot=="Lantern"?0:1).ThenBy(i=>i.Slot).ThenBy(i=>i.Price).ThenBy(i=>i.Name).ThenBy(i=>i.Id).Select(i=>i.Id).ToArray();
 void DrawCampaignModal(){
  // Each of these draws its own window and returns true when it owns the current state, so the dim
  // overlay below is skipped for them.
  if(DrawIgnarethServices())return;
  if(DrawFriends()||DrawPlayerTrade()||DrawTells()||DrawGroupLoot()||DrawPartyModal()||DrawCoinModal())return;
  if(DrawAdventureModal())return;if(DrawCursorInventoryModal())return;
  var w=campaign;var hero=w.Hero;
  if(modal=="rings"){DrawRings();return;}
  if(modal=="portrait"){DrawPortraitDesigner();return;}
  // The shared backdrop and frame are drawn only after the early handlers. The title is the
  // upper-cased modal name, except "GM TOOLS" for the tester and "SKILLS" for a spellbook whose
  // hero has a ranged slot.
  Fill(new(0,0,1280,900),Color.Black*.77f);Panel(ModalBounds,gold);Text(modal=="tester"?"GM TOOLS":modal=="spellbook"&&campaign.Hero.HasRangedSlot?"SKILLS":modal.ToUpperInvariant(),155,140,gold,1.3f);Button(ModalClose,"X",false,.8f);
  if(DrawFrontierModal())return;if(DrawLivingModal())return;if(modal=="audio"){DrawAudioWindow();return;}if(modal=="rings"){DrawRings();return;}if(modal=="spellbook"){DrawCampaignSpellbook();return;}if(modal=="atlas"){DrawWorldAtlas();return;}
  if(modal=="character"){
   Text($"{hero.Name} / {hero.Class} / Level {hero.Level}",160,184,ink,1f);
   DrawDressedHero(new(355,297,230,306),0);
   // Rings are left out here and reached through the RINGS button. An empty slot shows "Empty",
   // otherwise its catalog name.
   foreach(var g in hero.Gear.Where(e=>e.Key!="Ring")){var box=GearBox(g.Key);Panel(box);Text(g.Key,box.X+8,box.Y+5,muted,.65f);Inspectable(box,g.Value);GearItemLabel(g.Value==null?"Empty":Catalog.Items[g.Value].Name,box);}
   // Attributes are indexed 0–5. The format "+0;-0;0" shows +2, -1 or a bare 0.
   for(int i=0;i<6;i++){Text($"{(Attribute)i}: {hero.Score((Attribute)i)} ({hero.Modifier((Attribute)i):+0;-0;0})",800,235+i*42,ink,.9f);}
   // These rows match the hit rectangles that call AllocateStat in ModalClick.
   for(int i=0;i<6;i++){Button(new(1090,230+i*42,42,32),"+"+hero.StatCost((Attribute)i),false,.85f);}
   Text($"Unspent stats: {hero.StatPoints}",800,615,gold,.85f);
   Button(new(590,510,170,58),"RINGS / 10",true,.9f);Text($"Armor {hero.Armor} / Weapon {hero.WeaponPower}",800,510,gold,.8f);
   Text($"Training points: {hero.TrainingPoints}",800,550,ink,.8f);Text($"Death scars: {hero.DeathScars} (-{hero.ScarPenalty} primary / Constitution)",800,690,Color.IndianRed,.8f);
   Text($"Weight {w.CarriedWeight:0.0} / {hero.CarryCapacity:0} lb",800,590,w.Encumbered?Color.OrangeRed:muted,.85f);
   Text("Hover to inspect. Click worn gear to remove it. Equip from your pack.",160,724,muted,.8f);Text(WindowFeedback,160,762,gold,.7f);return;}
  if(modal=="tester"){DrawTesterWindow();return;}
  if(modal=="trainer"){
   Button(new(860,190,250,38),"CRITIQUE / LESSONS",false,.85f);
   Text($"Training points {hero.TrainingPoints} / {Money.Format(hero.Coins)}",155,200,ink,.8f);
   var offers=TrainerOffers();
   for(int i=0;i<offers.Length;i++){
    var a=offers[i];var row=new Rectangle(155,248+i*45,960,40);Panel(row);SkillArt(a.Icon,new(row.X+3,row.Y+3,34,34));Text($"Lv{a.Level}  {a.Name}",200,row.Y+8,ink,.8f);Text($"{a.Effect} / power {a.Power} / cost {a.Cost}",550,row.Y+9,muted,.7f);
    // Learned status takes priority, then the level requirement, and only then the price from
    // AbilityPrice.
    Text(hero.Learned.Contains(a.Id)?"LEARNED":hero.Level<a.Level?$"NEEDS LV {a.Level}":Money.Format(TrainingEconomy.AbilityPrice(a.Level)),930,row.Y+8,gold,.7f);}
   Button(new(155,710,110,32),"PREVIOUS",false,.7f);Button(new(1000,710,110,32),"NEXT",false,.7f);Text("One training point per ability. Discovery spells require scrolls.",290,720,muted,.7f);Text(WindowFeedback,170,758,gold,.8f);return;}
  if(modal=="loot"){DrawUnderfootLoot();return;}
  if(modal=="merchant"){
   Text("BUY",155,200,gold,.85f);Text("SELL FROM PACK",655,200,gold,.85f);
   // Both columns use the same shopPage, so page 2 lists items 10–19 of the shop list and also of
   // the bag.
   var items=ShopItems().Skip(shopPage*10).Take(10).ToArray();var inventory=hero.Bag.Skip(shopPage*10).Take(10).ToArray();
   for(int i=0;i<items.Length;i++)TradeItemRow(TradeRow(0,i),items[i],$"{Catalog.Items[items[i]].Name} - {w.BuyPrice(items[i])}s");
   for(int i=0;i<inventory.Length;i++)TradeItemRow(TradeRow(1,i),inventory[i].Key,$"{Catalog.Items[inventory[i].Key].Name} ×{inventory[i].Value} - {w.SellPrice(inventory[i].Key)}s");
  }
  if(modal=="banker"){
   Text("PACK: "+Money.Format(hero.Coins),155,191,gold,.75f);Text("VAULT: "+Money.Format(hero.BankCoins),655,191,gold,.75f);
   InputBox(new(155,220,180,35),bankAmount,"amount","Silver amount");
   Button(new(345,220,260,35),"DEPOSIT MONEY",false,.75f);Button(new(655,220,300,35),"WITHDRAW MONEY",false,.75f);
   // The banker uses the same two-column paging as the merchant: pack on the left, vault on the
   // right.
   var bag=hero.Bag.Skip(shopPage*10).Take(10).ToArray();var vault=hero.Vault.Skip(shopPage*10).Take(10).ToArray();
   for(int i=0;i<bag.Length;i++)Button(TradeRow(0,i),$"Deposit {Catalog.Items[bag[i].Key].Name} x{bag[i].Value}",false,.8f);
   for(int i=0;i<vault.Length;i++)Button(TradeRow(1,i),$"Withdraw {Catalog.Items[vault[i].Key].Name} x{vault[i].Value}",false,.8f);
  }
  // These paging buttons are drawn for every modal that reaches this point, and their rectangles
  // match the ones tested in ModalClick.
  Button(new(155,710,110,36),"PREVIOUS",false,.7f);
  Button(new(1000,710,110,36),"NEXT",false,.7f);Text($"Page {shopPage+1} / click transfers one item",420,715,muted,.7f);
  if(modal=="banker")Text("Money amount is in silver. 100 silver = 1 gold.",420,738,muted,.65f);
  // The merchant returns here so its feedback is wrapped and the vendor coin display is drawn.
  if(modal=="merchant"){WrappedText(WindowFeedback,new(155,754,550,43),ink,.7f);DrawVendorCoins();return;}
  Text(WindowFeedback,155,760,ink,.65f);
 }
 /// <summary>
 /// Mirrors DrawCampaignModal: it finds the same hit rectangles for the open modal and applies the
 /// action to the campaign.
 /// </summary>
 void ModalClick(Point p,double seconds){
  if(ClickIgnarethServices(p))return;
  var w=campaign;var hero=w.Hero;
  if(modal=="rings"){ClickRings(p);return;}
  if(modal=="portrait"){ClickPortraitDesigner(p);return;}
  // Clearing textFocus as well stops typing from going into the banker's amount box once it is
  // hidden.
  if(ModalClose.Contains(p)){modal="";textFocus="";return;}
  if(ClickFrontierModal(p))return;
  if(ClickLivingModal(p))return;
  if(modal=="audio"){ClickAudioWindow(p);return;}
  if(modal=="rings"){ClickRings(p);return;}
  if(modal=="spellbook"){ClickSpellbook(p,seconds);return;}
  if(modal=="atlas"){ClickWorldAtlas(p);return;}
  if(modal=="character"){
   if(new Rectangle(590,510,170,58).Contains(p)){modal="rings";return;}
   for(int i=0;i<6;i++)if(new Rectangle(1090,230+i*42,42,32).Contains(p)){hero.AllocateStat((Attribute)i);return;}
   // Each slot has its own box, so the first hit unequips that slot and stops.
   foreach(var g in hero.Gear.Where(e=>e.Key!="Ring")){var box=GearBox(g.Key);if(box.Contains(p)){w.Unequip(g.Key);break;}}
   return;
  }
  if(modal=="tester"){ClickTesterWindow(p);return;}
  if(modal=="trainer"){
   if(new Rectangle(155,710,110,32).Contains(p)){shopPage=Math.Max(0,shopPage-1);return;}
   // Trainer paging stops at page 1, so at most two pages of offers are reachable.
   if(new Rectangle(1000,710,110,32).Contains(p)){shopPage=Math.Min(1,shopPage+1);return;}
   if(new Rectangle(860,190,250,38).Contains(p)){modal="lessons";return;}
   var offers=TrainerOffers();
   // The return follows the loop, so a trainer click never falls through to the shop handling
   // below.
   for(int i=0;i<offers.Length;i++)if(new Rectangle(155,248+i*45,960,40).Contains(p))w.Train(offers[i].Id);return;}
  // Underfoot loot takes no clicks through this path.
  if(modal=="loot")return;
  if(new Rectangle(155,710,110,36).Contains(p)){shopPage=Math.Max(0,shopPage-1);return;}
  if(new Rectangle(1000,710,110,36).Contains(p))
  {
   // The last page is (count-1)/10, e.g. 25 items gives pages 0–2. A count of 0 gives (-1)/10 = 0
   // in C#, so paging stays on page 0. The merchant uses the longer of the shop and bag lists
   // because both columns share one page.
   int itemCount=modal=="merchant"?Math.Max(ShopItems().Length,hero.Bag.Count):Math.Max(hero.Bag.Count,hero.Vault.Count);shopPage=Math.Min(Math.Max(0,(itemCount-1)/10),shopPage+1);return;
  }
  if(modal=="banker"){
   // A click anywhere else in the banker window drops the focus from the amount box.
   textFocus=new Rectangle(155,220,180,35).Contains(p)?"amount":"";
   // Text that does not parse as a long makes the money buttons do nothing. `true` deposits and
   // `false` withdraws.
   if(long.TryParse(bankAmount,out long amount)){if(new Rectangle(345,220,260,35).Contains(p))w.BankMoney(amount,true);if(new Rectangle(655,220,300,35).Contains(p))w.BankMoney(amount,false);}
  }
  // The left column holds shop items for the merchant and pack items for the banker, sliced to the
  // same page as the drawn rows.
  var bagKeys=(modal=="merchant"?ShopItems():hero.Bag.Keys.ToArray()).Skip(shopPage*10).Take(10).ToArray();
  var vaultKeys=(modal=="merchant"?hero.Bag.Keys:hero.Vault.Keys).Skip(shopPage*10).Take(10).ToArray();
  for(int i=0;i<bagKeys.Length;i++)if(TradeRow(0,i).Contains(p)){if(modal=="merchant")w.Buy(bagKeys[i],1);else w.BankItem(bagKeys[i],true);return;}
  // A merchant sale goes through RequestItemSale instead of selling straight away, while a banker
  // click withdraws one vault item.
  for(int i=0;i<vaultKeys.Length;i++)if(TradeRow(1,i).Contains(p)){if(modal=="merchant")RequestItemSale(vaultKeys[i]);else w.BankItem(vaultKeys[i],false);return;}
 }
 //Only the fixed chapter rectangle is clipped. Interface and modal drawing remain above it.
 void BeginMapClip(){sprites.End();var destination=CanvasDestination();GraphicsDevice.ScissorRectangle=new Rectangle(destination.X+(int)(mapBounds.X*UiScale),destination.Y+(int)(mapBounds.Y*UiScale),(int)(mapBounds.Width*UiScale),(int)(mapBounds.Height*UiScale));sprites.Begin(samplerState:SamplerState.LinearClamp,transformMatrix:expanded?MapTransform:UiTransform,rasterizerState:mapClip);}
 /// <summary>
 /// Restarts the batch with the UI transform and without the scissor rasterizer state, which ends
 /// the map clipping set up by BeginMapClip.
 /// </summary>
 void EndMapClip(){sprites.End();sprites.Begin(samplerState:SamplerState.LinearClamp,transformMatrix:UiTransform);}
 /// <summary>
 /// A camp is drawn when any tile of the 3×3 block around it is visible. The art is anchored one
 /// tile right of a named shelter prop (art 602) within distance 4 if there is one, otherwise on
 /// the camp tile.
 /// </summary>
 void DrawCampScenery(){var w=campaign;foreach(var camp in w.Map.Camps)if(Enumerable.Any(Enumerable.Range(-1,3),dx=>Enumerable.Any(Enumerable.Range(-1,3),dy=>w.Visible.Contains(new Tile(camp.X+dx,camp.Y+dy)))))
 {var shelter=w.Map.Props.FirstOrDefault(p=>p.Art==602&&(p.Name=="Reedwatch raiders shelter"||p.Name=="Mirebank watch camp shelter")&&CampaignWorld.Distance(p.Position,camp)<4);var p=CampaignPoint(shelter==null?camp:new Tile(shelter.Position.X+1,shelter.Position.Y));Illustration(Woodland(2),new(p.X-TileSize,p.Y-65,240,165),bottom:true);}}
 void DrawChapterWorld(){PinOrbRevisionScene();PinElementalScene();var w=campaign;
  //Each field occupies the shared chapter grid.
  foreach(var f in w.VisibleSpellFields().Where(f=>f.Pattern==null))for(int dy=-1;dy<=1;dy++)for(int dx=-1;dx<=1;dx++){var t=new Tile(f.Center.X+dx,f.Center.Y+dy);if(!w.Visible.Contains(t)||!w.Map.Open(t))continue;var p=CampaignPoint(t);
   // Lightning tiles draw only while struck and flashing. The seed t.X*17+t.Y*31 gives each tile a
   // different bolt.
   if(f.Element=="lightning"){if(f.Struck.Contains(t)&&f.Flash>0)DrawSingleLightning(p,f.Flash,t.X*17+t.Y*31);continue;}
   if(f.AbilityId=="thaumaturge-tempest"){DrawWitheringFieldTile(p,dx,dy,f.Flash);continue;}
   // Fire, ice and the rest get a tint at 22% opacity, inset 2 px from the tile edge.
   var c=f.Element=="fire"?Color.OrangeRed:f.Element=="ice"?Color.LightSkyBlue:Color.MediumPurple;Fill(new(p.X+2,p.Y+2,TileSize-4,TileSize-4),c*.22f);
   if(f.Element=="lightning"&&f.Struck.Contains(t)&&f.Flash>0)Vfx(2,new(p.X+TileSize/2,p.Y+TileSize/2-10),90,110,0,.95f);
   else if(f.Element!="lightning"&&campaignArt.TryGetValue("effects-v6",out var effects)){int cellWidth=effects.Width/4,cellHeight=effects.Height/2;int row=f.Element=="fire"?0:1;var source=new Rectangle(row*cellWidth+(dx+1)*cellWidth/3,(dy+1)*cellHeight/3,cellWidth/3,cellHeight/3);sprites.Draw(effects,new Rectangle(p.X,p.Y,TileSize,TileSize),source,Color.White*(.65f+.12f*MathF.Sin((float)uiTime*5)));}
  }DrawControlOrbFields();DrawOrbRevisionIcons();DrawMovingAreas();
  // The pet is drawn only when it is alive, in the current depth region and on a visible tile.
  if(w.Pet is{Health:>0}pet&&pet.Region==w.Depth&&w.Visible.Contains(pet.Position)){var pt=CampaignPoint(pet.Position);SkillArt("pet",new(pt.X+5,pt.Y+5,70,65));Text("ALLY",pt.X+20,pt.Y+64,Color.MediumAquamarine,.78f);}
 }

 //Effect atlas: 0 fire, 1 ice, 2 lightning.
 void Vfx(int index,Vector2 center,float width,float height,float rotation=0,float alpha=1){if(!campaignArt.TryGetValue("effects-v6",out var t))return;int w=t.Width/4,h=t.Height/2;sprites.Draw(t,center,new Rectangle(index%4*w,index/4*h,w,h),Color.White*alpha,rotation,new Vector2(w/2f,h/2f),new Vector2(width/w,height/h),0,0);}
}
