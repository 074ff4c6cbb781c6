/*
 * Holds this region's campaign constants, revision counters and one-time migration passes, each of
 * which records completion in an integer revision so that later calls skip it.
 * RefreshAdventureEncounters flood-fills from the entrances and adds up to three encounters on
 * reachable floor, modelled on nearby non-boss mobs. RefreshBetaPolish turns mountain-cave exits
 * into carved trails ending in a down tile, and seeds packs in ThawingVein. RefreshBossChronicle
 * renames the region and turns ordinary donor mobs into chronicle bosses. It also moves Ashmaw to
 * its porch and applies one-time chronicle stat and loot changes to each mob.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region {
 /// <summary>
 /// betaPolishRevision and entranceKeeperRevision gate passes below; once set to 1, those passes do
 /// nothing.
 /// </summary>
 private int betaPolishRevision, entranceKeeperRevision;
 private int frostmerePopulationRevision;
 private List<TemporaryIceWall> temporaryIceWalls;
 public const int GreywindRegion = 20;
 private IgnarethCacheState ignarethCache;
 private List<IgnarethHazard> ignarethHazards;
 private Dictionary<string, IgnarethFirstKill> ignarethFirstKills;
 internal double IgnarethHazardClock;
 public const int IgnarethRidge = 25;
 public const int ThawingVein = 26;
 public const int IgnarethBase = 27;
 public const int IgnarethTerraces = 28;
 public const int IgnarethShelf = 29;
 public const int IgnarethThroat = 30;
 private int ignarethApproachRevision;
 public const int MourningVein = 32;
 private int stillwaterContentRevision;
 public const int SunkenProcessional = 33;
 public const int HollowCrown = 34;
 public const int RegionCount = 40;
 private int nocturneEndgameRevision;
 public const int PaleFirst = 35;
 public const int PaleLast = 39;
 private int paleContentRevision;
 private int questSettingRevision;
 private int nextCreatureId;
 private int roostContentRevision;
 internal SharedCampaign Shared;
 private Dictionary<string, Resident> staffRemovedResidents;
 private Dictionary<string, Tile> staffResidentPositions;
 private int gmDecorRevision;
 private int updateNineRevision;
 public const int OreMine = 23;
 public const int YttrilMine = 24;
 private int updateTenRevision;
 public const int ReedwatchHideout = 31;
 private int worldThemeRevision;
 public int AdventureRevision { get; private set; }
 public void RefreshAdventureEncounters() {
  // The revision is set before the exclusions, so skipped regions (world map, depths 4, 11, 12, or
  // no ordinary mobs) are never reconsidered.
  if (AdventureRevision >= 1) return; AdventureRevision = 1;
  if (IsWorldMap || Depth==4 || Depth is 11 or 12) return;
  var imported=Mobs.Where(m=>!m.Boss&&!m.NamedBoss).ToArray(); if (imported.Length==0) return;
  var reachable=new HashSet<Tile>(); var fill=new Queue<Tile>();
  // The fill starts from open exits and Up, crosses closed doors, but stops at shallows, rubble
  // and locked doors.
  foreach(var entrance in Exits.Keys.Append(Up).Where(Open)) if(reachable.Add(entrance)) fill.Enqueue(entrance);
  while(fill.TryDequeue(out var current)) foreach(var next in new[]{new Tile(current.X+1,current.Y),new Tile(current.X-1,current.Y),new Tile(current.X,current.Y+1),new Tile(current.X,current.Y-1)}) if(Inside(next) && (Open(next)||At(next)==Ground.DoorClosed) && At(next) is not (Ground.Shallows or Ground.Rubble or Ground.DoorLocked) && reachable.Add(next)) fill.Enqueue(next);
  // A site must be plain floor, not safe and not a door approach. It must be at least 7 from every
  // entry, 3 from story sites, 4 from residents, and 4 from mob homes (8 for bosses). The
  // candidate farthest from its nearest mob home wins, with ties going to the lowest Y and then
  // the lowest X.
  for(int rank=0; rank<3; rank++) { var site=reachable.Where(t=>At(t)==Ground.Floor && !DoorApproach(t) && !Safe(t) && Exits.Keys.Append(Up).All(entry=>CampaignWorld.Distance(entry,t)>=7) && StorySites.All(s=>CampaignWorld.Distance(s.Position,t)>=3) && Residents.All(n=>CampaignWorld.Distance(n.Position,t)>=4) && Mobs.All(m=>CampaignWorld.Distance(m.Home,t)>=(m.NamedBoss||m.Boss?8:4))).OrderByDescending(t=>Mobs.Min(m=>CampaignWorld.Distance(m.Home,t))).ThenBy(t=>t.Y).ThenBy(t=>t.X).Select(t=>(Tile?)t).FirstOrDefault(); if(site is null) break; var pos=site.Value;
   // The imported mob nearest the site supplies the kind and base level.
   var legacy=imported.OrderBy(m=>CampaignWorld.Distance(m.Home,pos)).First();
   // Only rank 0 gets a title and lead status, at level clamp(max(legacy+1, floor(average)+1), 4,
   // 21). For example, legacy 6 and average 7.5 give max(7, 8) = 8.
   var title=rank==0?Depth switch{1=>"Morrow, the Sluice Watcher",2=>"Grask, the Chainbearer",3=>"Veyl, the Dust Reader",5=>"Nacre, the Cave Stalker",6=>"Thornback, the Burrow Elder",7=>"Orris, the Failed Observer",9=>"Hailfang, the Winter Hunter",10=>"Sable, the Glass Mourner",13=>"Gutterjaw, the Deep Lurker",14=>"Briarheart, the Root Keeper",16=>"Sister Mourn, the Fevered",17=>"Thistlemaw, the Rootbound",19=>"Vesper, the King's Shadow",_=>"Forgotten Warden"}:null; var lead=rank==0; Spawn(legacy.Kind,pos.X,pos.Y,lead?Math.Min(21,Math.Max(4,Math.Max(legacy.Level+1,(int)Math.Floor(imported.Average(m=>m.Level))+1))):legacy.Level,title,lead,3); } }
 private void RefreshBetaPolish(){
  if(betaPolishRevision>=1) return;
  foreach(var c in MountainCaves.Where(c=>c.Item1==Depth)){
   // Removing the old exit means a cave already rewired is not processed again.
   if(Exits.Remove(c.Item2,out var old)){
    // The cave entry matching the old destination gives the arrival tile for the new exit.
    var west=MountainCaves.First(o=>o.Item1==old.Region && o.Item2==old.Position); var ground=c.Item4?Ground.Ice:Ground.Floor;
    Tiles[c.Item2.X,c.Item2.Y]=ground; IgnTrail(ground,0,c.Item2,new Tile(c.Item3.X,c.Item2.Y),c.Item3);
    // A 3-by-2 pad is carved around the new exit, in ice or floor to match the cave.
    for(int x=c.Item3.X-1;x<=c.Item3.X+1;x++) for(int y=c.Item3.Y;y<=c.Item3.Y+1;y++) Tiles[x,y]=ground;
    // At IgnarethBase this block is walled after the pad is carved.
    if(Depth==IgnarethBase) for(int x=3;x<=5;x++) for(int y=51;y<=52;y++) Tiles[x,y]=Ground.Wall;
    Exits[c.Item3]=new(old.Region,west.Item3); Tiles[c.Item3.X,c.Item3.Y]=Ground.Down;
   }
  }
  if(Depth==ThawingVein){IgnPack(new(22,21),"ignareth-crawler","ignareth-crawler");IgnPack(new(24,27),"ignareth-crawler","ignareth-slagling");IgnPack(new(35,20),"ignareth-crawler","ignareth-salamander");IgnPack(new(32,34),"ignareth-slagling","ignareth-crawler");IgnPack(new(49,26),"ignareth-salamander","ignareth-crawler");IgnPack(new(63,27),"ignareth-slagling","ignareth-salamander");}
  betaPolishRevision=1;
 }
 public int BossPopulationRevision { get; internal set; }
 public void RefreshBossChronicle() {
  // The name is refreshed on every call, outside any revision gate.
  Name=WorldIdentity.Name(Depth,Name);
  // Convert a matching deterministic campaign encounter into its permanent boss identity once.
  if (BossPopulationRevision==0) {
   foreach(var b in BossChronicle.Entries.Where(e=>e.Added&&e.Region==Depth)) {
    if(!Mobs.Any(m=>m.EncounterId==b.Id || m.Name==b.Name)) {
     // The donor must be an ordinary, unsummoned, non-boss mob native here, at least 6 from
     // entries and 8 from any mini or higher tier. The donor nearest the entry's coordinates is
     // chosen; if none qualifies, an exception is thrown.
     var donor=Mobs.Where(m=>BossChronicle.Tier(m)==EncounterTier.Ordinary&&!m.Boss&&!m.IgnarethSummoned&&!m.NocturneSummoned&&m.SpawnRegion==Depth&&Exits.Keys.Append(Up).All(t=>CampaignWorld.Distance(t,m.Home)>=6)&&Mobs.Where(x=>BossChronicle.Tier(x)>=EncounterTier.Mini).All(x=>CampaignWorld.Distance(x.Home,m.Home)>=8)).OrderBy(m=>CampaignWorld.Distance(m.Home,new(b.X,b.Y))).FirstOrDefault() ?? throw new InvalidOperationException("No safe existing encounter for "+b.Name);
     // Without Shared, the id falls back to Depth*10000+900, for example 260900 at depth 26.
     var pos=donor.Home; var ground=At(pos); var boss=b.Kind.StartsWith("ignareth-",StringComparison.Ordinal)?IgnarethEncounters.Create(b.Kind,Shared?.NextCreatureId() ?? Depth*10_000+900,Depth,pos):Spawn(b.Kind,pos.X,pos.Y,b.Level,b.Name,true,3); if(!Mobs.Contains(boss)) Mobs.Add(boss);
     // Health keeps the donor's fraction: at level 10 the maximum is at least 530, and a donor at
     // 30/60 yields 265. A dead donor yields a dead boss.
     Tiles[pos.X,pos.Y]=ground;boss.Name=b.Name;boss.EncounterId=b.Id;boss.Level=b.Level;boss.MaxHealth=Math.Max(boss.MaxHealth,180+b.Level*35);boss.Health=donor.Alive?Math.Max(1,(int)Math.Ceiling(boss.MaxHealth*(double)donor.Health/Math.Max(1,donor.MaxHealth))):0;boss.Clock=donor.Clock;boss.State=donor.Alive?Behavior.Patrol:Behavior.Dead;boss.Carried.Clear();boss.SpawnLoot.Clear();
     Mobs.Remove(donor);
    }
   }
   BossPopulationRevision=1;
  }
  // The gate is only set once Ashmaw is found, so the move is retried on later calls until then.
  if(Depth==4 && entranceKeeperRevision<1){
   var ashmaw=Mobs.FirstOrDefault(m=>BossChronicle.Find(m)?.Id=="ashmaw");
   if(ashmaw is not null){
    var porch=new Tile(9,15); if(!Open(porch))throw new InvalidOperationException("Ashmaw's entrance approach must remain walkable.");
    // A pursuing or fleeing Ashmaw keeps its position; only its home changes.
    ashmaw.Home=ashmaw.SpawnHome=porch; if(!ashmaw.Alive||(ashmaw.State is Behavior.Patrol or Behavior.Idle or Behavior.Returning))ashmaw.Position=porch;
    entranceKeeperRevision=1;
   }
  }
  foreach(var m in Mobs) { var b=BossChronicle.Find(m); if(b is null||m.BossChronicleRevision>=1)continue;
   m.EncounterId=b.Id;m.Name=b.Name;
   // Clamped to 1 so the rescale below never divides by zero.
   var previousMax=Math.Max(1,m.MaxHealth);
   // brakka becomes a fixed 1200; kharzug is multiplied by 1.2 and rounded up, so 500 becomes 600.
   if(b.Id=="brakka")m.MaxHealth=1200;if(b.Id=="kharzug")m.MaxHealth=(int)Math.Ceiling(previousMax*1.2);
   if(b.Id is "brakka" or "kharzug")m.Damage=(int)Math.Ceiling(m.Damage*1.10);
   // Scaling keeps the health fraction, so brakka at 400/800 becomes 600/1200, and a mob at zero
   // stays at zero.
   m.Health=m.Health<=0?0:Math.Clamp((int)Math.Ceiling(m.Health*(double)m.MaxHealth/previousMax),1,m.MaxHealth);
   if(!m.Alive)m.BossRespawnAt=DateTimeOffset.UtcNow.AddSeconds(BossChronicle.Respawn(m));if(m.State==Behavior.Fleeing)m.State=Behavior.Pursuing;
   // Spawn loot other than quest items and materials is dropped. The carried amount is reduced by
   // at most what is held.
   foreach(var drop in m.SpawnLoot.ToArray()) if(Catalog.Items.TryGetValue(drop.Key,out var item)&&item.Slot is not ("Quest" or "Material")){Adventurer.Remove(m.Carried,drop.Key,Math.Min(drop.Value,m.Carried.GetValueOrDefault(drop.Key)));m.SpawnLoot.Remove(drop.Key);}
   m.BossChronicleRevision=1;
  }
 }
}
