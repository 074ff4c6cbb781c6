using ProjectLegacy.Simulation.Online;
using System.Collections.Concurrent;
using System.Text.Json;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
 int afflictionDamage; bool afflictionIsSpell;
 double afflictionClock=0; // TS: hero.affliction.clock
 bool singleBackpackMigrated; readonly bool localTester; readonly Random random=default!; double accumulator,balmClock,poisonClock; int lootSerial; Resident? conversationPartner; double conversationLease,hazardClock=0;
 bool? announcedCity; // S2: city-edge crossing announced
 int gmSkinRank;
 int sanctuaryReturnDepth;Tile sanctuaryReturnPosition;bool sanctuaryReturnSaved;
 long ignarethRecoveredCoins; DateTimeOffset recoveryQuoteRefresh;bool deathRecoveryFeeCaptured;long deathRecoveryBaseFee,deathRecoveryTrackingTotal;decimal? deathRecoveryWealth; double ignarethBrandCooldown;
 int ropeClimbRegion;int ropeClimbHealth;Tile ropeClimbAnchor;double citizenClock;Tile lastVisionPosition; // 25 Hz citizen step; refresh only after the hero moves
 double meditationRecoveryBudget,survivalClock,combatRemaining;
 public const int GuildPracticeCap=10;
 public const long GuildLockpickPrice=10L;
 public Action<GameCommand>? Forward;
 DateTimeOffset lastChat,lastPartyChat;
 int crownBaseline,abandonedCrownProgress,soulboundRegion;double soulSeconds;
 internal SharedCampaign? Shared;
 bool OnlineTester;
 double oathGuardCooldown,dawnMercyCooldown,nightVenomCooldown;
 int starMemoryReleases,stillstormHits;
 public const long VaultUpgradePrice=250000L;
 Tile homecomingOrigin;int homecomingRegion,homecomingHealth;
 public const string VeilbinderName="Edrin / Veilbinder";
 public const long FirstPackPrice=100L;
 public double EnvenomRemaining{get;private set;} // over-poisoning with a dagger
 public double AfflictionRemaining{get;private set;} // S5: environmental/inflicted curse, acid etc.
 public int PoisonTickSerial{get;private set;}
 bool HasDagger=>Hero.Gear["Main hand"] is {} wh&&(wh.Contains("dagger",StringComparison.Ordinal)||Catalog.Items[wh].Appearance.Contains("dagger",StringComparison.Ordinal));

 // Mirrors `updateCombat` in app.js.
 void TickAdventureCombat()
 {
 // Envenom runs down every tick, even when no affliction is active, so it is kept above the
 // affliction check.
 EnvenomRemaining=Math.Max(0,EnvenomRemaining-.05);
 // A dead hero loses both timers. The early return also means no damage tick is applied after
 // death.
 if(Hero.Health<=0){AfflictionRemaining=EnvenomRemaining=0;return;}
 if(AfflictionRemaining<=0)return;
 AfflictionRemaining=Math.Max(0,AfflictionRemaining-.05);
 afflictionClock+=.05;
 // Damage lands once per whole Turn of accumulated time, and the clock keeps its remainder. The
 // affliction lasts Turn*3, so it lands three times unless it is cleared or the hero dies.
 if(afflictionClock<Turn)return;
 afflictionClock-=Turn;
 // The staff-protected return comes after the clock is reduced, so a sheltered hero's turn is
 // spent and no charge builds up for later.
 if(StaffProtected)return; // a player's staff shelters them: no charge here
 int damage=Hero.ProtectedDamage(afflictionDamage,AfflictionElement,afflictionIsSpell);
 Hero.Health=Math.Max(0,Hero.Health-damage);
 if(AfflictionElement=="poison")PoisonTickSerial++;else HitSerial++;
 Engage();
 Log($"{AfflictionElement}: {damage} damage.");
 if(Hero.Health==0)Die();
 }

 // Mirrors `inflictCreatureAffliction`: an enemy whose element is a curse can lay it.
 void ApplyEnemyAffliction(Creature mob)
 {
 string element=Catalog.EnemyElement(mob);
 if(element is not("poison"or"disease"or"curse"))return;
 AfflictionElement=element;
 afflictionIsSpell=mob.Caster;
 // A new affliction replaces the current one outright, with no stacking. Its clock restarts at
 // zero, so the first hit comes one full Turn later.
 AfflictionRemaining=Turn*3; // three turns
 // Integer division with a floor of 1. A level 2 creature deals 1, and a level 9 creature deals 3
 // per turn before resistance.
 afflictionDamage=Math.Max(1,mob.Level/3);
 afflictionClock=0;
 Log($"{mob.Name} inflicts {element} for three turns. {element} resistance reduces it.");
 }

 // Combat.md, `updateCreatureConditions`: a creature's disease and curse are simple
 // time-bounded states; disease damage is credited to its infector.
 void TickCreatureAfflictions(Creature mob,Region region,bool pulse)
 {
 // The curse only counts down here. Returning when disease has ended keeps the curse timer running
 // on its own.
 mob.CurseRemaining=Math.Max(0,mob.CurseRemaining-.05);
 if(mob.DiseaseRemaining<=0)return;
 mob.DiseaseRemaining=Math.Max(0,mob.DiseaseRemaining-.05);
 // Disease damage is dealt only on pulse ticks, while its timer drops every tick.
 if(!pulse)return;
 // Disease damage is credited to the infector, looked up by hero name. Offline (no shared
 // campaign), this world deals it as player damage. Online with the infector gone, it is dealt
 // here but not as player damage.
 CampaignWorld? owner=Shared?.Players.FirstOrDefault(p=>p.Hero.Name==mob.DiseaseOwner);
 if(Shared is null)Hurt(mob,mob.DiseaseDamage,region,true,"disease");
 else if(owner is not null)owner.Hurt(mob,mob.DiseaseDamage,owner.Regions[region.Depth],true,"disease");
 else Hurt(mob,mob.DiseaseDamage,region,false,"disease");
 }

 // Mirrors `buyTrainingProjectiles`: spendable training tools from the
 // class's projectile trainer (a Rogue's throwing knives, the Martial Artist's
 // shuriken).
 public bool BuyTrainingProjectiles(int count)
 {
 if(Send("BuyTrainingProjectiles",count))return true;
 string? definition=Hero.Class==Profession.Rogue?"throwing-dagger":Hero.Class==Profession.MartialArtist?"throwing-star":null;
 // Projectiles exist only for Rogue and Martial Artist, and a buy is capped at 1 to 100, which
 // keeps Price*count small.
 if(definition is null||count is<1 or>100||!Ready||InCombat||Nearby(Service.Trainer)?.Class!=Hero.Class)return Fail("Visit your class trainer outside combat.");
 long cost=Catalog.Items[definition].Price*count;
 // Space is checked before coins are taken, so a refused purchase changes nothing.
 if(Hero.Coins<cost||!Adventurer.Fits(Hero.Bag,definition,count,Hero.BagCapacity))return Fail("You need sufficient coin and pack space.");
 Hero.Coins-=cost;Adventurer.Add(Hero.Bag,definition,count);Log($"Bought {count} training projectiles.");return true;
 }

 // Rolls the rare drops a slain creature may leave: orbs, arrows, bows, foci and eggs.
 void RollAetherLoot(Creature mob,GroundLoot pile,int region)
 {
 // The resurrection orb drops only from named bosses at or above level 10 in region 1 or
 // deeper. Summoned bosses never drop it.
 if(region>0&&mob.Level>=10&&mob.NamedBoss&&!mob.NocturneSummoned&&!mob.IgnarethSummoned&&random.NextDouble()<.02)Adventurer.Add(pile.Items,"orb-dawns-reprieve",1);
 // Each roll draws on its own, so one creature can drop several rare items at once.
 if(mob.Level>=4&&random.NextDouble()<.008){string[] orbs=Catalog.AetherOrbDropPool(mob,region);Adventurer.Add(pile.Items,orbs[random.Next(orbs.Length)],1);}
 // TS aetherLootFor arrows (8%; 3-8, silver from level 12), Warbows (1.5%).
 if(mob.Humanoid&&random.NextDouble()<.08)Adventurer.Add(pile.Items,mob.Level>=12?"arrow-silver":mob.Level>=7?"arrow-steel":"arrow-basic",random.Next(3,9));
 if(mob.Humanoid&&mob.Level>=7&&random.NextDouble()<.015)Adventurer.Add(pile.Items,mob.Level>=12?"ranged-frostbow":"ranged-warbow",1);
 if(mob.Level>=10&&random.NextDouble()<.01){Item[] ext=Catalog.Items.Values.Where(i=>i.Slot=="Focus"&&i.MinimumLevel>=10&&i.MinimumLevel<=mob.Level).ToArray();if(ext.Length>0)Adventurer.Add(pile.Items,ext[random.Next(ext.Length)].Id,1);}
 // A named boss in region 4 that qualifies always drops an egg. Other creatures there have an 8%
 // chance.
 if(region==4&&mob.Level>=8&&(mob.NamedBoss||random.NextDouble()<.08))Adventurer.Add(pile.Items,"obsidian-egg",1);
 }

 public int LockpickSerial{get;private set;}
 public int TravelSoundSerial{get;private set;}
 public Ground TravelSoundGround{get;private set;}
 // S16: bumped once per draught by DrinkWarBrew — the legacy client
 // plays a pop at the drinker's world point (app.js checks the
 // serial against its session-local counter, so any non-zero start
 // is safe after a view reload).
 public int DrinkSerial{get;private set;}
 public string? WarmedOrb{get;private set;}
 public double OrbPreparation{get;private set;}
 public double WayfarerRemaining{get;private set;}
 public double OrbLightRemaining{get;private set;}
 public string? EquippedOrb=>Hero.Gear.GetValueOrDefault("Orb");
 /// <summary>
 /// Game-master mode ignores cooldowns. A missing entry is the default DateTimeOffset, which lies
 /// in the past and reads as ready.
 /// </summary>
 public double OrbCooldown(string id)=>GameMasterMode?0:Math.Max(0,(Hero.OrbCooldowns.GetValueOrDefault(id)-DateTimeOffset.UtcNow).TotalSeconds);
 /// <summary>
 /// A result of 0 marks a single-use orb. UseOrb then removes it from the Orb slot instead of
 /// setting a cooldown.
 /// </summary>
 public static int OrbCooldownSeconds(string id)=>id switch{"orb-wayfarer" or"orb-echo"=>900,"orb-lanternwake" or"orb-icewall"=>600,"orb-black-lotus" or"orb-respite" or"orb-stillwater" or"orb-mercy" or"orb-vigor"=>600,"orb-asterfall"=>3600,_=>0};
 public bool WarmOrb()
 {
 if(Send("WarmOrb"))return true;
 InterruptHomecoming();
 // Warming counts as an action, so a return home that is underway is interrupted first.
 if(!CombatReady||EquippedOrb is not{} id||!Catalog.IsOrb(id)||!Catalog.Items[id].Allowed(Hero.Class)||Hero.Level<Catalog.Items[id].MinimumLevel)return Fail("Equip an Aether Orb and wait until ready.");
 if(OrbCooldown(id)>0)return Fail("That orb is still recovering.");
 // A warming ability or held ability is cancelled, since only one can be prepared at a time. The
 // orb needs one Turn to prepare, or none in game-master mode.
 Held=Warming=null;WarmedOrb=id;OrbPreparation=GameMasterMode?0:Turn;WarmSerial++;SpendCombat("Warming orb");Log("You gather the orb's power.");return true;
 }
 public bool UseOrb(Tile target)
 {
 if(Send("UseOrb",target))return true;
 // The warmed orb must still be equipped and fully prepared. The 1e-5 margin allows for rounding
 // left over from the .05 steps.
 if(!CombatReady||WarmedOrb is not{} id||id!=EquippedOrb||OrbPreparation>1e-5||OrbCooldown(id)>0||!Catalog.Items[id].Allowed(Hero.Class)||Hero.Level<Catalog.Items[id].MinimumLevel)return Fail("Warm your equipped orb first.");
 // Passing an empty name when no fallen ally stands on the target lets UseResurrectionOrb report
 // the failure.
 if(id=="orb-dawns-reprieve")return UseResurrectionOrb((Shared?.Players.FirstOrDefault(p=>p!=this&&p.Depth==Depth&&p.Position==target&&p.AwaitingResurrection)?.Hero.Name)??"");
 if(id=="orb-icewall"&&!ValidIceWall(target))return Fail("Choose room for three ice pillars within four squares.");
 Creature? targeted=EnemyAt(target);CampaignWorld? ally=target==Position?this:Shared?.Players.FirstOrDefault(p=>p.Depth==Depth&&p.Position==target&&p.VisibleTo(this));AdditionalOrbEffect? extra=Catalog.ExtraOrb(id);
 bool area=MovingAreas.IsAreaOrb(id);
 if(area&&(!Map.Open(target)||!Visible.Contains(target)||!Sight(Position,target,false)||Distance(Position,target)>4||id=="orb-miasma"&&target==Position))return Fail("Choose visible open ground within four squares.");
 bool attacks=id is"orb-cinderburst"or"orb-starshard"||extra is{Damage:>0};
 // A lingering poison cloud and the Rimeglass storm are hostile
 // released effects too — they sting everything in their
 // path (`areaOrbDamage`).
 if((attacks||area)&&!CanBeginHostility(target,targeted))return RejectTownHostility();
 if(attacks&&!area&&(targeted is null||!Visible.Contains(target)||!Sight(Position,target,false)||Distance(Position,target)>4))return Fail("Choose an enemy within four squares.");
 if(id=="orb-mercy"&&(ally is null||ally.Hero.Health<=0||ally.Hero.Health>=ally.Hero.MaxHealth||Distance(Position,target)>3||!Visible.Contains(target)||!Sight(Position,target,false)))return Fail("Choose a living, injured ally within three squares.");
 if(SelfOrb(id)&&target!=Position)return Fail("This orb affects its bearer.");
 if(id=="orb-asterfall")return BeginHomecoming();
 if(id=="orb-stillwater"&&(!(AfflictionRemaining>0)||AfflictionElement!="poison"))return Fail("No poison troubles your blood.");
 if(id=="orb-black-lotus"&&(!Hero.UsesMana||Hero.Mana>=Hero.MaxMana))return Fail("Your spirit has no need of the lotus's gift.");
 if(extra is{Damage:0} support&&(ally is null||ally.Hero.Health<=0||Distance(Position,target)>3||!Visible.Contains(target)||!Sight(Position,target,false)||((support.Healing<=0||ally.Hero.Health>=ally.Hero.MaxHealth)&&(support.Endurance<=0||ally.Hero.Endurance>=ally.Hero.MaxEndurance))))return Fail("Choose a living ally who needs recovery within three squares.");

 // Every check above comes before this point. After it the orb is spent and its cooldown or
 // consumption is committed.
 WarmedOrb=null;SpendCombat("Releasing orb");
 // The cooldown is stored as an absolute UTC time, so it keeps running while the hero is away.
 int lockout=OrbCooldownSeconds(id);if(lockout>0)Hero.OrbCooldowns[id]=DateTimeOffset.UtcNow.AddSeconds(lockout);else Hero.Gear["Orb"]=null;
 if(id=="orb-icewall")RaiseIceWall(target);if(id=="orb-wayfarer")WayfarerRemaining=20;if(id=="orb-echo")EchoRemaining=30;
 if(id=="orb-black-lotus")Hero.Mana=Math.Min(Hero.MaxMana,Hero.Mana+Catalog.Items["tonic"].Power*2);
 if(id=="orb-stillwater"){AfflictionRemaining=0;afflictionDamage=0;afflictionClock=0;}
 if(id=="orb-lanternwake"){OrbLightRemaining=60;RefreshOnlineVision();} // core.md: 60s sight aid for the whole party
 if(attacks||area){Engage();Face(target);}if(id=="orb-thunderhead")ReleaseLightningOrb(target);if(id=="orb-rime")ReleaseControlOrb(target,true);
 if(id=="orb-miasma")CreateMovingField(Effect.PoisonCloud,target,360);
 if(id=="orb-mercy")ally!.Hero.Health=Math.Min(ally.Hero.MaxHealth,ally.Hero.Health+60);
 if(id=="orb-starshard")Hurt(targeted!,200,null,true,"arcane");
 if(id=="orb-cinderburst")foreach(Creature mob in Map.Mobs.Where(m=>m.Alive&&Distance(m.Position,target)<=1&&Sight(target,m.Position,false)).ToArray())Hurt(mob,160,null,true,"fire");
 // Lingering poison is applied only when the hit actually lowered health. An existing poison's
 // owner is replaced only by a poison at least as strong, and its duration only ever grows.
 if(extra is not null&&id!="orb-rime"){if(extra.Damage>0){int before=targeted!.Health;Hurt(targeted!,extra.Damage,null,true,extra.Element);if(targeted!.Alive&&targeted.Health<before&&extra.PoisonDamage>0){if(targeted.PoisonRemaining<=0||extra.PoisonDamage>=targeted.PoisonDamage){targeted.PoisonDamage=extra.PoisonDamage;targeted.PoisonOwner=Hero.Name;}targeted.PoisonRemaining=Math.Max(targeted.PoisonRemaining,extra.PoisonSeconds);}}else{ally!.Hero.Health=Math.Min(ally.Hero.MaxHealth,ally.Hero.Health+extra.Healing);ally.Hero.Endurance=Math.Min(ally.Hero.MaxEndurance,ally.Hero.Endurance+extra.Endurance);}}
 EffectKey=id;EffectIcon=id switch{"orb-thunderhead"=>"storm","orb-rime"=>"rimeglass-hail","orb-miasma"=>"area-poison-cloud","orb-cinderburst"=>"fireball","orb-starshard"=>"missile","orb-mercy"=>"mend","orb-black-lotus"=>"black-lotus",_=>extra?.Icon??"aegis"};EffectIsMagic=true;EffectFrom=Position;EffectTo=target;EffectRemaining=id=="orb-black-lotus"?1.8:.7;ReleaseSerial++;Log(Catalog.Items[id].Name+" releases its power.");
 return true;
 }
 void TickAetherEquipment()
 {
 // The lantern's end is spotted before the decrement, since afterwards it reads 0 whether it just
 // ended or was never lit. Unequipping the orb drops its warmth.
 TickUtilityOrbs();WayfarerRemaining=Math.Max(0,WayfarerRemaining-.05);bool lanternJustEnded=OrbLightRemaining>0&&OrbLightRemaining<=.05;OrbLightRemaining=Math.Max(0,OrbLightRemaining-.05);OrbPreparation=Math.Max(0,OrbPreparation-.05);if(Hero.Health<=0){WarmedOrb=null;WayfarerRemaining=OrbLightRemaining=0;}if(WarmedOrb!=EquippedOrb)WarmedOrb=null;
 // A lantern out the same tick refreshes the ring now so it does not
 // linger one server pass longer than the legacy client already shows.
 if(lanternJustEnded)RefreshOnlineVision();
 }
 void BreakOrbConcentration(){WarmedOrb=null;OrbPreparation=0;}
 void UpgradeBackpack(string definition)
 {
 Item bag=Catalog.Items[definition];string? existing=Hero.Gear.GetValueOrDefault("Bag");
 // A pack with at least the new capacity is left as it is. Otherwise the catalog entry is
 // rewritten under the existing id, so items, containers and binding keyed by that id carry over.
 if(existing is not null){if(Hero.BagCapacity>=bag.BagSlots)return;if(Catalog.IsTailoredPack(Catalog.Items[existing]))if(Catalog.TailoredPackFor(bag.BagSlots) is{} tailored)bag=Catalog.Items[tailored];Catalog.Items[existing]=bag with{Id=existing,DefinitionId=bag.Id};} // TS: upgradeBag — a tailored pack gains the larger canonical tailored shape
 else Hero.Gear["Bag"]=CreateBag(definition);
 VeilbindingPurchased=true;
 BoundBagId=Hero.Gear["Bag"];
 Log($"Your backpack now has {Hero.BagCapacity} slots. Its contents and binding are preserved.");
 }
 public void MigrateSingleBackpack()
 {
 // Migration runs once per world. The flag is set only at the end.
 if(singleBackpackMigrated)return;
 HashSet<string> visited=new() { };
 string? best=Hero.Gear.GetValueOrDefault("Bag");
 // Empties the containers of a holding's bags into the backpack, each once.
 void Walk(Dictionary<string,int> holding)
 {
 // The visited set guards against double-emptying. The worn bag is skipped because it was emptied
 // above.
 foreach(string id in holding.Keys.ToArray())if(id!=best&&visited.Add(id)&&Containers.TryGetValue(id,out Dictionary<string,int>? c)){foreach(var e in c)Adventurer.Add(Hero.Bag,e.Key,e.Value);c.Clear();}
 }
 if(best is not null&&Containers.TryGetValue(best,out Dictionary<string,int>? worn)){foreach(var e in worn)Adventurer.Add(Hero.Bag,e.Key,e.Value);worn.Clear();}
 Walk(Hero.Bag);
 Walk(Hero.Vault);
 Hero.Gear["Bag"]=best;
 // A bag id without '#' gets a fresh instance through CreateBag, so it has its own container
 // entry.
 if(best is not null){if(!best.Contains('#'))Hero.Gear["Bag"]=best=CreateBag(Catalog.Items[best].DefinitionId??best);Containers.TryAdd(best,new());VeilbindingPurchased=true;BoundBagId=best;}
 // Overflow is taken from the most recently added entries first. Stackable items move as a whole
 // stack, and others only by the count over capacity.
 int overflow=0;foreach(var item in Hero.Bag.Reverse().ToArray())
 {
 if(Hero.BagSlotsUsed<=Hero.BagCapacity)break;
 int amount=Catalog.Items[item.Key].Stackable?item.Value:Math.Min(item.Value,Hero.BagSlotsUsed-Hero.BagCapacity);
 Adventurer.Remove(Hero.Bag,item.Key,amount);Adventurer.Add(Hero.Vault,item.Key,amount);overflow+=amount;
 }
 if(overflow>0)Log("Backpack update: additional belongings were safely moved to your bank vault. Withdraw them from a safety deposit box.");
 singleBackpackMigrated=true;
 }
 // Moves a Meadow Charm worn in a ring slot to the necklace slot,
 // or else into the backpack or the vault.
 internal void RefreshMeadowCharm()
 {
 // Any charm found in a ring slot is moved. Only the first can take an empty necklace slot; the
 // rest go to the bag, or to the vault when the bag is full.
 for(int r=0;r<Hero.Rings.Length;r++)if(Hero.Rings[r] is{} held&&(Catalog.Items[held].DefinitionId??held)=="meadow-charm")
 {
 Hero.Rings[r]=null;
 if(Hero.Gear.GetValueOrDefault("Necklace")is null)Hero.Gear["Necklace"]=held;
 else if(Adventurer.Fits(Hero.Bag,held,1,Hero.BagCapacity))Adventurer.Add(Hero.Bag,held,1);
 else Adventurer.Add(Hero.Vault,held,1);
 }
 }
 void EnvenomHit(Creature mob)
 {
 if(EnvenomRemaining>0&&HasDagger&&mob.Alive)Hurt(mob,3+Hero.Level/3,null,true,"poison"); // once per attack, not per retaliation turn — callers invoke this only on a committed melee attack
 }

 // Clears every threat a creature holds toward a staff-protected hero.
 internal static void ClearGmThreat(Creature creature)
 {
 creature.AggressionRemaining=0;creature.UnreachableTurns=0;creature.PursuitExit=null;creature.PursuitRemaining=0;
 creature.IgnarethMarkers?.Clear();creature.IgnarethAttack=""; // Ignareth markers and attack
 creature.NocturneMarkers?.Clear();creature.NocturneAttack=null; // Nocturne gaze/hunger, incantation and cloud
 // A range check on Behavior covers Pursuing and the next two states.
 if(creature.Alive&&creature.State is (>=Behavior.Pursuing and<=Behavior.Pursuing+2) or Behavior.Fleeing)creature.State=creature.Position==creature.Home?Behavior.Idle:Behavior.Returning; // an engaged or fleeing creature converges home, then rests
 }

 void AlertCreature(Creature creature)
 {
 if(StaffProtected||!creature.Alive)return;creature.Evading=false;creature.PursuitExit=null;
 // Non-normal bosses always reset to a full 24 on alert. Normal creatures keep a running timer.
 if(creature.AggressionRemaining<=0||BossChronicle.Tier(creature)!=EncounterTier.Ordinary){creature.AggressionRemaining=24;creature.UnreachableTurns=0;}
 if(creature.State is Behavior.Idle or Behavior.Patrol or Behavior.Returning)
 {creature.State=Behavior.Pursuing;creature.Clock=Math.Min(creature.Clock,Turn);} // first strike acts promptly
 }
 void BeginCreatureReturn(Creature creature)
 {
 // A mini-boss refuses to be kited down the street: while the hero still
 // stands in the open and in line of sight, pursuit simply continues.
 if(BossChronicle.Tier(creature)!=EncounterTier.Ordinary&&Hero.Health>0&&!StaffProtected&&!Map.Safe(Position)&&creature.AggressionRemaining>0&&creature.DistanceTo(Position)<=creature.AwarenessRadius+2&&Sight(creature.Position,Position,false)){creature.Evading=false;creature.State=Behavior.Pursuing;return;}
 // Otherwise the creature abandons pursuit and returns home.
 creature.Evading=true;creature.AggressionRemaining=0;creature.UnreachableTurns=0;creature.State=Behavior.Returning;
 Log(creature.Name+" breaks pursuit and returns home.");
 }
 bool ContinueCreatureReturn(Creature creature)
 {
 if(!creature.Evading)return false;creature.State=Behavior.Returning;
 if(creature.Position!=creature.Home)StepMob(creature,creature.Home);
 // Arrived means the hero is standing on the home tile and the creature is next to it.
 bool arrived=Position==creature.Home&&creature.Position!=creature.Home&&creature.DistanceTo(creature.Home)<=1;
 // Arrival ends the return: at home the creature rests; beside a hero
 // standing on its home it stands guard: idle there, with its aggression renewed.
 if(creature.Position==creature.Home||arrived){creature.Evading=false;creature.State=Behavior.Idle;if(arrived)creature.AggressionRemaining=24;}
 return true;
 }

 // Mirrors `creatureHasThreat`.
 bool CreatureHasThreat(Creature creature)
 {
 if(StaffProtected){ClearGmThreat(creature);return false;}
 int distance=creature.DistanceTo(Position);int playerHomeDistance=Distance(Position,creature.Home);bool lineOfSight=Hero.Health>0&&Sight(creature.Position,Position,false);bool alreadyAlerted=creature.AggressionRemaining>0;bool boss=BossChronicle.Tier(creature)!=EncounterTier.Ordinary;
 bool shared=lineOfSight&&!(distance>creature.AwarenessRadius);
 // A squadmate's alert spreads only while the hero is in sight and within this creature's home
 // radius.
 if(!shared&&creature.Squad!="")shared=Map.Mobs.Any(ally=>!ReferenceEquals(ally,creature)&&ally.Alive&&!ally.Evading&&ally.Squad==creature.Squad&&ally.AggressionRemaining>0&&Distance(ally.Position,creature.Position)<=4&&lineOfSight&&playerHomeDistance<=creature.HomeRadius); // TS/legacy c.squad: an alerted squadmate within 4 shares its alert while the hero is in view
 // A dead hero, a safe tile, or either party beyond the pursuit radius ends pursuit. Bosses ignore
 // the radius checks.
 if(Hero.Health<=0||Map.Safe(Position)||!boss&&(playerHomeDistance>creature.PursuitRadius||Distance(creature.Position,creature.Home)>creature.PursuitRadius)){if(alreadyAlerted)BeginCreatureReturn(creature);return false;}
 if(shared){creature.AggressionRemaining=24;return true;}
 if(!alreadyAlerted)return false;
 // An alerted creature without current sight loses one Turn from its timer per check and returns
 // home once it reaches zero.
 creature.AggressionRemaining=Math.Max(0,creature.AggressionRemaining-Turn);
 if(creature.AggressionRemaining<=0){BeginCreatureReturn(creature);return false;}
 return true;
 }

 public Adventurer Hero{get;}
 public Region[] Regions{get;}
 public int Depth{get;private set;}
 public Region Map=>Regions[Depth];
 public int Facing{get;private set;}
 public double Cooldown{get;private set;}
 /// <summary>
 /// The small epsilon absorbs floating-point leftovers from decrements.
 /// </summary>
 public bool Ready=>Hero.Health>0&&!ClimbingRope&&(UntimedGmActions||Cooldown<=.00001);
 public Ability? Warming{get;private set;}
 public Ability? Held{get;private set;}
 public double BalmRemaining{get;private set;}
 public double WardRemaining{get;private set;}
 public int WardPower{get;private set;}
 public double FocusRemaining{get;private set;}
 public double EvasionRemaining{get;private set;}
 public int WarmSerial{get;private set;}
 public int BumpSerial{get;private set;}
 public Tile? Selection{get;private set;}
 public bool Confirmed{get;private set;}
 public string? EffectKey{get;private set;}
 public string? EffectIcon{get;private set;}
 public Tile EffectFrom{get;private set;}
 public Tile EffectTo{get;private set;}
 public double EffectRemaining{get;private set;}
 public bool TesterEnabled=>localTester||OnlineTester; // GM_TESTER: local dev only — online this is the requester's separately granted status (Online.cs)
}
