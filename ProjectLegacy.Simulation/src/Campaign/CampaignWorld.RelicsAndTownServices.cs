
/*
 * Runs relic effects, game-master test commands, combat-peace and concentration rules, and the
 * town services: trainers, merchants, banker, vault and healer. TickRelics lowers the relic
 * cooldowns and resets the relic counters. RelicMitigation, RelicSpell and RelicStrike then read
 * those same fields and set them again when damage is taken, a spell is cast or a strike lands.
 * Each public action first calls Send and returns true at once if Send does. Otherwise it runs its
 * checks in order, returns early at the first one that fails, and changes coins or inventory only
 * after that. Service reach comes from WithinServiceRange through Nearby, which CanTrade combines
 * with Ready.
 */
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
 void TickRelics()
 {
  // Each tick removes .05, so a 20 cooldown lasts 400 ticks and a 12 cooldown lasts 240, floored
  // at 0.
  oathGuardCooldown=Math.Max(0,oathGuardCooldown-.05);
  dawnMercyCooldown=Math.Max(0,dawnMercyCooldown-.05);
  nightVenomCooldown=Math.Max(0,nightVenomCooldown-.05);
  // Removing the relic resets its every-third counter, so progress from before does not carry over
  // when it is worn again.
  if(!Hero.WearsRelic("starmemory"))starMemoryReleases=0;
  if(!Hero.WearsRelic("stillstorm"))stillstormHits=0;
 }
 int RelicMitigation(int damage)
 {
  // The aegis triggers only at half health or below: 50 of 100 qualifies, 51 does not.
  if(Hero.WearsRelic("oathguard")&&Hero.Health*2<=Hero.MaxHealth&&oathGuardCooldown<=0)
  {
   // The absorb never drives damage below zero, so a 10-point hit becomes 0.
   oathGuardCooldown=20;Log("Oathkeeper's Aegis holds the last oath: 14 damage absorbed.");return Math.Max(0,damage-14);
  }
  return damage;
 }
 void RelicSpell(Ability ability)
 {
  if(Hero.WearsRelic("dawnmercy")&&ability.Effect==Effect.Heal&&dawnMercyCooldown<=0)
  {
   // With no ward active the power becomes exactly 5, and an active stronger ward keeps its power.
   // The remaining time is only ever raised to 8, never shortened.
   dawnMercyCooldown=16;WardPower=Math.Max(WardRemaining>0?WardPower:0,5);WardRemaining=Math.Max(WardRemaining,8);
   Log("Dawn's Morrow leaves an eight-second afterglow ward.");
  }
  // The bonus needs a pet that already exists when a Summon ability is cast; with no Pet nothing
  // happens.
  if(Hero.WearsRelic("freecovenant")&&ability.Effect==Effect.Summon&&Pet is {} willingPet)
  {
   willingPet.Health+=45;willingPet.Power+=4;Log("The willing covenant strengthens your companion.");
  }
  // Only magic spells with a positive range advance the counter, and mana is returned on every
  // third one, capped at MaxMana.
  if(Hero.WearsRelic("starmemory")&&ability.Magic&&ability.Range>0&&++starMemoryReleases%3==0)
  {
   Hero.Mana=Math.Min(Hero.MaxMana,Hero.Mana+8);Log("The unwritten star remembers eight mana.");
  }
 }
 void RelicStrike(Creature mob)
 {
  if(Hero.WearsRelic("nightvenom")&&nightVenomCooldown<=0&&mob.Alive)
  {
   // Poison duration and damage are only raised, never lowered, so a stronger poison already on
   // the creature is kept.
   nightVenomCooldown=12;mob.PoisonRemaining=Math.Max(mob.PoisonRemaining,Turn*3);mob.PoisonDamage=Math.Max(mob.PoisonDamage,6);
   Log("Nightglass venom takes hold.");
  }
  // Every strike while wearing the relic advances the counter, and every third strike restores
  // both pools up to their maxima.
  if(Hero.WearsRelic("stillstorm")&&++stillstormHits%3==0)
  {
   Hero.Endurance=Math.Min(Hero.MaxEndurance,Hero.Endurance+12);Hero.Health=Math.Min(Hero.MaxHealth,Hero.Health+6);
   Log("Stillstorm restores twelve endurance and six health.");
  }
 }
 public bool TestTravel(int region)
 {
  if(Send(nameof(TestTravel),region))return true;
  if(Imprisoned)return Fail("Only another GM can release you from prison.");
  if(!TesterEnabled||region<0||region>=Regions.Length)return Fail("That GM area is unavailable.");
  // Region 21 needs SanctuaryAccess only when Shared is set.
  if(region==21&&Shared is not null&&!SanctuaryAccess)return Fail("GM sanctuary access required.");
  // The return point is saved only when arriving from another region, so travelling to 21 while
  // already there keeps the original return spot.
  if(region==21&&Depth!=21){sanctuaryReturnDepth=Depth;sanctuaryReturnPosition=Position;sanctuaryReturnSaved=true;}
  var map=Regions[region];
  // Listed regions have fixed entry tiles; any other region starts from its map's Up tile.
  Tile entry=(region==0?Spawn:region==8?new(8,35):
   region==25?new(7,39):region==27?new(9,54):
   region==15?Region.MireveilEntry:region==26?new(6,10):
   region==18?Region.DarkEntry:region==20?Region.GreywindEntry:
   region==21?new(19,17):region==22?PrisonArrival:
   region==30?new(13,37):region==29?new(14,43):
   region==28?new(62,10):map.Up);
  // All tiles are scanned and the nearest walkable one is chosen. It must not be water, lava, pit
  // or chasm, and no resident or living creature may occupy it.
  var landing=Enumerable.Range(0,map.Width).SelectMany(x=>Enumerable.Range(0,map.Height).Select(y=>new Tile(x,y)))
   .Where(t=>map.Open(t)&&map.At(t) is not (Ground.Water or Ground.Lava or Ground.Pit or Ground.Chasm)&&!Enumerable.Any(map.Residents,n=>n.Position==t)&&!Enumerable.Any(map.Mobs,m=>m.Alive&&m.Occupies(t)))
    .OrderBy(t=>Distance(t,entry)).FirstOrDefault();
  // Depth and Position are set before FindOnlineLanding and UpdateVision so both work on the new
  // region. Pending held and warming casts are dropped.
  Depth=region;Position=landing;FindOnlineLanding();CancelMove();Held=Warming=null;UpdateVision(true);
  Log("[GM] Travelled to "+map.Name+".");
  return true;
 }
 public bool TestGrantItem(string id)
 {
  if(Send(nameof(TestGrantItem),id))return true;
  // Ids containing '#' are refused even when the catalog has them.
  if(!TesterEnabled||!Catalog.Items.TryGetValue(id,out var item)||id.Contains('#'))return Fail("That GM item is unavailable.");
  // Bag-slot items go through UpgradeBackpack instead of being added to the pack.
  if(item.Slot=="Bag"){UpgradeBackpack(id);return true;}
  if(!Adventurer.Fits(Hero.Bag,id,1,Hero.BagCapacity))return Fail("Make room in your pack first.");
  // Items with BagSlots are added under the id returned by CreateBag, not the catalog id; the fit
  // check above uses the catalog id.
  var granted=item.BagSlots>0?CreateBag(id):id;
  Adventurer.Add(Hero.Bag,granted);
  Log("[GM] Granted "+item.Name+".");
  return true;
 }
 public bool TestSpawnCreature(int region,int id)
 {
  if(Send(nameof(TestSpawnCreature),region,id))return true;
  if(Imprisoned)return Fail("Only another GM can release you from prison.");
  if(!TesterEnabled||region<0||region>=Regions.Length)return Fail("That GM creature is unavailable.");
  var template=Regions[region].Mobs.FirstOrDefault(m=>m.Id==id);if(template is null)return Fail("That GM creature is unavailable.");
  // Searches the 13 by 13 square centred on the hero, skipping tiles closer than 3. Every tile of
  // the creature's footprint must be free, walkable, outside safe ground and off exits and props.
  var tile=Enumerable.Range(-6,13).SelectMany(x=>Enumerable.Range(-6,13).Select(y=>new Tile(Position.X+x,Position.Y+y)))
   .Where(t=>Distance(t,Position)>=3&&template.Footprint(t).All(p=>Map.Inside(p)&&Map.Open(p)&&!Map.Safe(p)
    &&Map.At(p) is not (Ground.Water or Ground.Lava or Ground.Pit or Ground.Chasm)&&!Map.Exits.ContainsKey(p)&&!Map.Props.Any(prop=>prop.Contains(p))
    &&!Map.Residents.Any(n=>n.Position==p)&&!Map.Mobs.Any(m=>m.Alive&&m.Occupies(p))))
   .OrderBy(t=>Distance(t,Position)).Cast<Tile?>().FirstOrDefault();
  if(tile is not {} point)return Fail("Move to an open area outside town to spawn a creature.");
  // Only named bosses keep the template's name when spawned.
  var ground=Map.At(point);var mob=Map.Spawn(template.Kind,point.X,point.Y,template.Level,template.NamedBoss?template.Name:null,template.MidTierNamed);
  // The ground read before Map.Spawn is written back, so the tile keeps the ground it had.
  Map.Tiles[point.X,point.Y]=ground;UpdateVision(true);Log("[GM] Spawned "+mob.Name+".");
  return true;
 }
 /// <summary>
 /// Any effect not in this list counts as offensive, including effects added later.
 /// </summary>
 static bool OffensiveAbility(Ability ability)=>ability.Effect is not (Effect.Heal or Effect.Ward or Effect.Escape or Effect.Focus
  or Effect.Summon or Effect.FireWard or Effect.Vitality or Effect.Envenom or Effect.Stance or Effect.Protection or Effect.Resurrect);
 /// <summary>
 /// Hostility needs the hero's tile, the target tile and, when given, the creature itself all to be
 /// outside combat protection.
 /// </summary>
 bool CanBeginHostility(Tile target,Creature? creature=null)=>!Map.CombatProtected(Position)&&!Map.CombatProtected(target)
  &&(creature is null||!Map.CombatProtected(creature));
 bool RejectTownHostility()=>Fail("Keep the peace within these guarded walls.");
 /// <summary>
 /// A companion must be in the hero's current region and outside combat protection as well.
 /// </summary>
 bool CanCompanionFight(SummonedPet pet,Creature enemy)=>pet.Region==Depth&&CanBeginHostility(enemy.Position,enemy)&&!Map.CombatProtected(pet.Position);
 /// <summary>
 /// Example: 20 damage against 200 maximum health gives .05 + .1 × .6 = .11; the result stays
 /// between .05 and .25.
 /// </summary>
 public static double EnemyInterruptChance(int damage,int maximumHealth)=>Math.Clamp(.05+Math.Max(0,damage)/(double)Math.Max(1,maximumHealth)*.6,.05,.25);
 public static double InterruptChance(int damage,int healthBefore,int casterLevel,int attackerLevel,int castingSkill)
  =>Math.Clamp(.02+((double)damage/Math.Max(1,healthBefore))*.9+Math.Max(0,attackerLevel-casterLevel)*.012-castingSkill*.0015,.01,.8);
 void CheckConcentration(int damage,int healthBefore,int attackerLevel)
 {
  // With nothing held or warming there is no concentration to break and no message.
  if(Held is null&&Warming is null)return;
  if(random.NextDouble()<InterruptChance(damage,healthBefore,Hero.Level,attackerLevel,Hero.SkillRating("Casting")))
  {Held=Warming=null;Log("The heavy impact shatters your concentration.");return;}
  // A hit under a tenth of prior health, for example under 8 at 80 health, counts as glancing.
  Log(damage<healthBefore/10.0?"A glancing blow; your incantation holds.":"You hold your concentration through the impact.");
 }
 public long LessonPrice(string skill)=>TrainingEconomy.CoachingPrice(Hero.SkillRating(skill));
 public bool BuyLesson(string skill)
 {
  if(Send(nameof(BuyLesson),skill))return true;
  if(!InteractionReady||Nearby(Service.Trainer) is not {} trainer||!TrainingPolicy.Specialties(trainer.Class).Contains(skill))
   return Fail("Visit a trainer who specializes in this discipline.");
  // The limit is the lower of the hero's overall rating cap and the class ceiling for this skill.
  if(Hero.SkillRating(skill)>=Math.Min(Hero.SkillRatingCap,TrainingPolicy.Ceiling(Hero.Class,skill)))
   return Fail("This teacher can guide you no further in this discipline. Further mastery must come through practice.");
  var price=LessonPrice(skill);
  if(Hero.Coins<price)return Fail("You need more silver for this lesson.");
  // Coins are taken only after PrepareLesson succeeds, so a refused lesson costs nothing.
  if(!Hero.PrepareLesson(skill))return Fail("Your training is already fresh. Put it into practice first.");
  Hero.Coins-=price;
  Log(skill+": lesson prepared. Practice gains up to 20% faster while the lesson lasts.");
  return true;
 }
 public double CarriedWeight
 {
  get
  {
   var visited=new HashSet<string>();
   long coins=Hero.Coins;
   // Each base-100 digit group counts as its own pile: 1,234,567 coins gives 67 + 45 + 23 + 1 =
   // 136, adding 2.72 weight.
   long coinSlots=coins%100+coins/100%100+coins/10_000%100+coins/1_000_000;
   // One visited set is shared by belt, bag, gear and rings, so a container reached from any of
   // them adds its contents once.
   return Hero.Belt.Sum(kv=>RearrangeableWeight(kv.Key,kv.Value,visited))
    +Hero.Bag.Sum(kv=>RearrangeableWeight(kv.Key,kv.Value,visited))+Hero.Gear.Values.Where(id=>id is not null).Sum(id=>RearrangeableWeight(id!,1,visited))
    +Hero.Rings.Where(id=>id is not null).Sum(id=>RearrangeableWeight(id!,1,visited))+coinSlots*.02;
  }
 }
 /// <summary>
 /// The weight of count items of this id. A bag adds what its container holds, scaled by the
 /// bag's ContentWeightFactor, the first time the walk meets it; visited stops bags that hold one
 /// another from being counted twice.
 /// </summary>
 double RearrangeableWeight(string id,int count,HashSet<string> visited)
 {
  var item=Catalog.Items[id];double weight=item.Weight*count;
  // The item count multiplies only the bag's own weight; its contents are added a single time.
  if(Catalog.IsContainer(id)&&visited.Add(id)&&Containers.TryGetValue(id,out var contents))
   weight+=item.ContentWeightFactor*contents.Sum(kv=>RearrangeableWeight(kv.Key,kv.Value,visited));
  return weight;
 }
 /// <summary>
 /// Weight exactly at CarryCapacity is not encumbered.
 /// </summary>
 public bool Encumbered=>CarriedWeight>Hero.CarryCapacity;
 public bool UpgradeVault()
 {
  if(Send(nameof(UpgradeVault)))return true;if(!CanTrade(Service.Banker))return Fail("Speak to the banker when ready.");
  if(HasUnlimitedVault)return Fail("Your rank grants unlimited Vault storage; no upgrade is needed.");
  if(Hero.VaultCapacity>=300)return Fail("You already own the grand vault.");
  // Fails only when bank and carried coins together fall short of the price.
  if(Hero.BankCoins<VaultUpgradePrice&&Hero.Coins<VaultUpgradePrice-Hero.BankCoins)return Fail("The grand vault costs 25 platinum, paid from bank and carried funds.");
  // The price comes from the bank first; only the remainder comes from carried coins.
  var spend=Math.Min(Hero.BankCoins,VaultUpgradePrice);Hero.BankCoins-=spend;Hero.Coins-=VaultUpgradePrice-spend;Hero.VaultCapacity=300;
  Hero.BankLedger.Add("Grand vault purchased: -25 platinum. Capacity 300 slots.");return true;
 }
 /// <summary>
 /// Vault residents inside a prop with Art 0x12d or 0x25b are reached from around that prop. For
 /// 0x25b, only the row just below it counts. For the other, a one-tile border rectangle counts.
 /// Other residents, or a vault with no such prop, need distance at most 1.
 /// </summary>
 public bool WithinServiceRange(Resident n)=>n.Service!=Service.Vault?Distance(Position,n.Position)<=1:
  Map.Props.FirstOrDefault(p=>p.Art is 0x12d or 0x25b&&p.Contains(n.Position)) is {} f?(f.Art==0x25b?Position.Y==f.Position.Y+1&&Position.X>=f.Position.X-1&&Position.X<=f.Position.X+f.Width:Position.X>=f.Position.X-1&&Position.X<=f.Position.X+f.Width&&Position.Y>=f.Position.Y-1&&Position.Y<=f.Position.Y+f.Height):Distance(Position,n.Position)<=1;
 /// <summary>
 /// Any tile of the same prop counts as the vault resident's tile.
 /// </summary>
 public Resident? ResidentAt(Tile tile)=>Map.Residents.FirstOrDefault(n=>n.Position==tile
  ||n.Service==Service.Vault&&Map.Props.Any(p=>p.Art is 0x12d or 0x25b&&p.Contains(n.Position)&&p.Contains(tile)));
 public Resident? Nearby(Service service)=>Map.Residents.FirstOrDefault(n=>n.Service==service&&WithinServiceRange(n));
 bool CanTrade(Service service)=>Ready&&Nearby(service)!=null;
 /// <summary>
 /// The starter pack always sells at its fixed price. Other items get 2% off per Charisma modifier
 /// point, clamped between 0 and 10, and never cost less than 1.
 /// </summary>
 public long BuyPrice(string id)=>(Catalog.Items[id].DefinitionId??id)=="starterbag"
  ?FirstPackPrice:Math.Max(1,Catalog.Items[id].Price*(100-Math.Clamp(Hero.Modifier(Attribute.Charisma),0,10)*2)/100);
 /// <summary>
 /// Half the catalog price, rounded down, but at least 1, so a 1-coin item sells for 1.
 /// </summary>
 public long SellPrice(string id)=>Math.Max(1,Catalog.Items[id].Price/2);
 public bool Buy(string id,int count=1)
 {
  if(Send(nameof(Buy),id,count))return true;
  // Rare items, scrolls and items with a DefinitionId cannot be bought, and count must be 1 to 99.
  if(!CanTrade(Service.Merchant)||!Catalog.Items.TryGetValue(id,out var item)||!Catalog.MerchantSells(Nearby(Service.Merchant),item)||count is<1 or>99
   ||Catalog.Items.GetValueOrDefault(id)?.Rare==true||Catalog.Items.GetValueOrDefault(id)?.Slot=="Scroll"||Catalog.Items.GetValueOrDefault(id)?.DefinitionId is not null)
   return Fail("Approach the merchant with an available action.");
  // CanRearrangeBags returns false without a Fail message here.
  if(!CanRearrangeBags())return false;
  if(id=="starterbag"&&!AtVeilbinder)return Fail("Edrin at The Threadbound Lantern sells and binds the small pack.");
  if(AtVeilbinder&&Catalog.Items[id].Slot!="Bag")return Fail("Edrin sells backpacks and provides binding services.");
  if(Catalog.IsTailoredPack(item))return TailorBackpack(item,count);
  if(item.Slot=="Bag")
  {
   // A Bag-slot item is sold only as the first pack, when no Bag is equipped and the binding has
   // not yet been bought.
   if(Hero.Gear.GetValueOrDefault("Bag")==null&&!VeilbindingPurchased)return BuyFirstVeilboundPack(count);
   return Fail("You already own your backpack. Speak to Edrin about upgrade quests.");
  }
  var price=BuyPrice(id)*count;
  if(Nearby(Service.Merchant)?.Role=="recall"&&id!="recall-ring")return Fail("This merchant specializes in recall rings.");
  if(Hero.Coins<price)return Fail("Not enough carried money.");
  if(!Adventurer.Fits(Hero.Bag,id,count,Hero.BagCapacity))return Fail("Your pack is full.");
  if(Catalog.Items[id].Slot=="Bag"){if(Hero.BagSlotsUsed+count>Hero.BagCapacity)return Fail("Your sack is full.");for(int i=0;i<count;i++)Adventurer.Add(Hero.Bag,CreateBag(id));}else Adventurer.Add(Hero.Bag,id,count);
  // Coins are taken after the items are added.
  Hero.Coins-=price;Log($"Bought {count} {Catalog.Items[id].Name}.");
  return true;
 }
 public bool Sell(string id,int count=1,bool confirmRare=false)
 {
  if(Send(nameof(Sell),id,count,confirmRare))return true;if(!CanRearrangeBags())return false;if(Catalog.Items.GetValueOrDefault(id)?.Slot=="Bag")return Fail("Your backpack cannot be sold.");
  if(Catalog.Items.GetValueOrDefault(id)?.Slot=="Quest")return Fail("That keepsake belongs with its quest giver, not a merchant.");
  if(Hero.SaleLocked(id))return Fail("This item is locked against sale. Unlock it first.");
  // Rare items and Orbs need confirmRare set before the sale goes ahead.
  if(Catalog.Items.GetValueOrDefault(id) is {} sold&&(sold.Rare||sold.Slot=="Orb")&&!confirmRare)return Fail("This is a rare item. Confirm the sale first.");
  if(HasContainerContents(id))return Fail("You must empty the bag first.");
  // Remove fails when the pack holds fewer than count, and then nothing is paid.
  if(!CanTrade(Service.Merchant)||!Catalog.Items.ContainsKey(id)||!Adventurer.Remove(Hero.Bag,id,count))return Fail("Choose an item in your pack while beside a merchant.");
  Hero.Coins+=SellPrice(id)*count;Log($"Sold {count} {Catalog.Items[id].Name}.");
  return true;
 }
 public bool BankMoney(long amount,bool deposit)
 {
  if(Send(nameof(BankMoney),amount,deposit))return true;
  if(!CanTrade(Service.Banker)||amount<=0)return Fail("Approach the banker and enter a positive amount.");
  if((deposit?Hero.Coins:Hero.BankCoins)<amount)return Fail("Insufficient balance.");
  // Refuses a transfer that would push the receiving balance past long.MaxValue.
  if((deposit?Hero.BankCoins:Hero.Coins)>long.MaxValue-amount)return Fail("That transfer would exceed the receiving balance limit.");
  if(deposit){Hero.Coins-=amount;Hero.BankCoins+=amount;}else{Hero.BankCoins-=amount;Hero.Coins+=amount;}
  Hero.BankLedger.Add($"{(deposit?"Deposit":"Withdrawal")}: {Money.Format(amount)}. Balance {Money.Format(Hero.BankCoins)}.");Log(Hero.BankLedger[^1]);
  return true;
 }
 public bool BankItem(string id,bool deposit)
 {
  if(Send(nameof(BankItem),id,deposit))return true;
  if(!CanRearrangeBags())return false;
  if(Catalog.Items.GetValueOrDefault(id)?.Slot=="Bag")return Fail("Your backpack stays equipped.");
  if(!CanTrade(Service.Vault))return Fail("Approach your safety deposit box when ready.");
  var from=deposit?Hero.Bag:Hero.Vault;var to=deposit?Hero.Vault:Hero.Bag;
  // Moves one item at a time, checking the vault against VaultSlotLimit and the pack against
  // BagCapacity.
  if(!Adventurer.Fits(to,id,1,deposit?VaultSlotLimit:Hero.BagCapacity))return Fail("Destination inventory is full.");
  // Remove runs before Add, so a missing item stops the move with nothing added.
  if(!Adventurer.Remove(from,id))return false;Adventurer.Add(to,id);Log((deposit?"Stored":"Withdrew")+" "+Catalog.Items[id].Name+".");
  return true;
 }
 public bool Train(string id)
 {
  if(Send(nameof(Train),id))return true;
  // A trainer whose Class is null accepts any hero; one with a Class must match the hero's.
  if(!CanTrade(Service.Trainer)||Nearby(Service.Trainer)?.Class is {} profession&&profession!=Hero.Class)
   return Fail("Approach your trainer when ready.");
  if(Catalog.Abilities.FirstOrDefault(a=>a.Id==id) is not {} ability)return false;
  var source=Learning.Source(ability);var advanced=Nearby(Service.Trainer)?.Advanced??false;
  if(source==LearningSource.Discovery)return Fail("This knowledge must be found in a scroll or technique manual.");
  if(source==LearningSource.Thornwatch&&!advanced)return Fail("Seek the advanced trainer in Thornwatch, across the Greywind passage east of Willowcross outpost.");
  var price=TrainingEconomy.AbilityPrice(ability.Level);if(Hero.Coins<price)return Fail("Training needs more carried silver.");
  // Coins are taken only after Learn succeeds.
  if(!Hero.Learn(ability))return Fail("Requires the listed level and one training point; already learned skills cannot be bought twice.");
  Hero.Coins-=price;Log("Learned "+ability.Name+".");
  return true;
 }
 public bool ReadScroll(string itemId)
 {
  // The ability is found by matching its scroll id to the item id.
  if(Send(nameof(ReadScroll),itemId))return true;var learned=Catalog.Abilities.FirstOrDefault(a=>Learning.ScrollId(a)==itemId);
  if(!InteractionReady)return Fail("Wait until you are ready to copy a scroll.");
  if(learned==null||!Hero.Bag.ContainsKey(itemId)||Learning.Source(learned)!=LearningSource.Discovery)return Fail("Choose a discovery scroll in your pack when ready.");
  if(learned.Class!=Hero.Class)return Fail($"This scroll is for {learned.Class}s. Scroll retained.");if(Hero.Level<learned.Level)return Fail($"{learned.Name} requires level {learned.Level}. Scroll retained.");
  if(Hero.Learned.Contains(learned.Id))return Fail("You already know "+learned.Name+". Scroll retained.");
  if(!Hero.Scribe(learned))return Fail("Wrong class, insufficient level, or already learned. Scroll retained.");
  // The scroll is consumed only after Scribe succeeds; every failure above keeps it.
  Adventurer.Remove(Hero.Bag,itemId);Spend("Studying",1);Log("Copied "+learned.Name+" into your book.");return true;
 }
 public bool HealAtTown()
 {
  if(Send(nameof(HealAtTown)))return true;if(!CanTrade(Service.Healer))return Fail("Approach the healer when ready.");
  Hero.Restore();Log("Ilya restores your health, mana and endurance.");return true;
 }
}
