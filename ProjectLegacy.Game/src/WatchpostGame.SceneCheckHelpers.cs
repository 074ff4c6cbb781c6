/*
 * Helper objects hold the state used by small predicates and actions in the game's scene checks
 * and fixtures, and most bundle the world, the game or a target tile with methods handed to LINQ
 * queries. FrameCapture stamps outgoing commands and builds offline world frames from the game's
 * sequence counter. BookCheck and UiChecks count passed assertions and throw on the first failure.
 * HeroPlacement and VisionProbe move the hero through reflection and refresh vision. QuestRunner
 * drives the simulation by settling, healing, fighting, pathfinding and travelling between
 * regions, and uses StepCheck to find the creature on its next step.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using Campaign = ProjectLegacy.Simulation.Campaign;
using Online = ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
 /// <summary>
 /// Send and Frame share game.onlineSequence, so a frame built after a Send reports the sequence of
 /// the latest command.
 /// </summary>
 private sealed class FrameCapture
 {
  public WatchpostGame game;

  public System.Collections.Generic.List<Online.GameCommand>sent;

  public Campaign.CampaignWorld w;

  internal void Send(Online.GameCommand c)
  {
   // The counter is bumped before stamping, so from 0 the first command carries 1; the `with` copy
   // leaves the caller's command unchanged.
   game.onlineSequence++;
   sent.Add(c with{Sequence=game.onlineSequence});
  }

  /// <summary>
  /// Only trade and signals vary; the sequence, choice and party view come from the game, the map
  /// from the world, and every other slot is a fixed number, an empty collection or null.
  /// </summary>
  internal Online.WorldFrame Frame(
  Online.TradeView?trade=null,
  params Online.ChatSignal[]signals)
  =>new WorldFrame(3,
  game.onlineSequence,
  1,
  game.choice,
  new System.Collections.Generic.Dictionary<
  string,System.Text.Json.JsonElement>(),
  w.Map,
  System.Array.Empty<ProjectLegacy.Simulation.Tile[]>(),
  System.Array.Empty<ProjectLegacy.Simulation.Online.PlayerAppearance>(),
  new System.Collections.Generic.Dictionary<
  string,ProjectLegacy.Simulation.Campaign.Item>(),
  string.Empty,
  System.Array.Empty<string>(),
  null,
  null,
  game.partyView,
  trade,
  signals,
  null,
  null);
 }

 /// <summary>
 /// A frame of the current offline world carrying the given trade and chat signals, as the
 /// social fixtures apply it.
 /// </summary>
 private Online.WorldFrame FixtureFrame(Online.TradeView?trade,params Online.ChatSignal[]signals)
 =>new FrameCapture{game=this,w=campaign}.Frame(trade,signals);

 /// <summary>
 /// Fits adds the row's third value to the width of its second value, measured in pixels and turned
 /// into UI units by dividing by UiScale and rounding up. For example, 10 plus 300 pixels at scale
 /// 2 gives 160, which fits when TellChatArea.Width is at least 160.
 /// </summary>
 private sealed class TellRowFit
 {
  public int fontHeight;

  public WatchpostGame.FrameCapture capture;

  internal bool Fits((string,string,int,bool)row)
  =>row.Item3+System.Math.Ceiling(
  capture.game.nativeText.MeasureWidth(
  row.Item2,fontHeight)/capture.game.UiScale)<=WatchpostGame.TellChatArea.Width;
 }

 private sealed class BookCheck
 {
  public Campaign.CampaignWorld w;

  public int checks;

  public WatchpostGame game;

  public Campaign.Ability discovery;

  public Campaign.Profession profession;

  internal bool IsUnlearnedStory(Campaign.Ability a)
  =>Learning.Source(a)==LearningSource.Discovery&&
  !w.Hero.Learned.Contains(a.Id);

  /// <summary>
  /// A failure throws with the given reason, and a pass bumps the counter that Click shares.
  /// </summary>
  internal void Check(bool ok,string why)
  {
   if(!ok)
   {
    throw new System.Exception("Book scroll: "+why);
   }
   checks++;
  }

  /// <summary>
  /// Incrementing before the call gives each click a number distinct from earlier checks and
  /// clicks.
  /// </summary>
  internal void Click(Microsoft.Xna.Framework.Point p)
  {
   checks++;
   game.CampaignClick(p,checks);
  }

  /// <summary>
  /// This comparison and the two below match by Id alone, so a copy of the discovery with the same
  /// Id also matches.
  /// </summary>
  internal bool IsDiscovery(Campaign.Ability a)
  =>a.Id==discovery.Id;

  internal bool IsDiscoveryListed(Campaign.Ability a)
  =>a.Id==discovery.Id;

  /// <summary>
  /// Matches discovery-sourced abilities of any class other than the profession, whether learned or
  /// not.
  /// </summary>
  internal bool IsForeignStory(Campaign.Ability a)
  =>a.Class!=profession&&
  Learning.Source(a)==LearningSource.Discovery;

  internal bool IsDiscoveryLearned(Campaign.Ability a)
  =>a.Id==discovery.Id;
 }

 private sealed class HeroPlacement
 {
  public Campaign.CampaignWorld w;

  /// <summary>
  /// Depth and Position are set through reflection, and only then is the non-public UpdateVision
  /// invoked with true, so vision is built for the new tile in the new region.
  /// </summary>
  internal void Place(Tile tile,int region=0)
  {
   typeof(Campaign.CampaignWorld).GetProperty("Depth").SetValue(w,region);
   typeof(Campaign.CampaignWorld).GetProperty("Position").SetValue(w,tile);
   typeof(Campaign.CampaignWorld).GetMethod("UpdateVision",
   System.Reflection.BindingFlags.Instance|
   System.Reflection.BindingFlags.NonPublic).Invoke(w,
   new object[]{true});
  }

  /// <summary>
  /// Scans the 3×3 block column by column, so around (5,5) it tries (4,4), (4,5), (4,6), (5,4),
  /// (5,6) and so on. It returns the first open tile other than the centre with no resident and no
  /// living mob on it, and First throws when none qualifies.
  /// </summary>
  internal Tile FreeNeighbour(Tile tile,int region=0)
  =>System.Linq.Enumerable.First(System.Linq.Enumerable.SelectMany(
  System.Linq.Enumerable.Range(-1,3),x=>System.Linq.Enumerable.Select(
  System.Linq.Enumerable.Range(-1,3),y=>new Tile(tile.X+x,tile.Y+y))),t=>
  t!=tile&&w.Regions[region].Open(t)&&
  !System.Linq.Enumerable.Any(w.Regions[region].Residents,n=>n.Position==t)&&
  !System.Linq.Enumerable.Any(w.Regions[region].Mobs,m=>m.Alive&&m.Occupies(t)));
 }

 private sealed class InspectView
 {
  public WatchpostGame game;

  public Campaign.Adventurer h;

  internal bool IsSelected(Online.PlayerAppearance p)
  =>p.Name==game.selectedPlayer;

  internal string GearName(string slot)
  {
   // Yields "Empty hand" both when the slot is unset and when its item id is absent from
   // Catalog.Items.
   return h.Gear.GetValueOrDefault(slot) is{}id&&Catalog.Items.TryGetValue(id,out var item)?item.Name:"Empty hand";
  }
 }

 private sealed class GuardPostView
 {
  public Tile post;

  public WatchpostGame game;

  public Campaign.CampaignWorld w;

  internal bool IsPostGuard(Campaign.TownGuard g)
  =>g.Post==post&&g.Health>0;

  internal bool IsSelectedCreature(Campaign.Creature m)
  =>m.Id==game.selectedCreatureId&&m.Alive;

  /// <summary>
  /// A living selected creature counts as visible when at least one tile of its footprint is in
  /// w.Visible.
  /// </summary>
  internal bool IsSelectedVisible(Campaign.Creature m)
  =>m.Id==game.selectedCreatureId&&m.Alive&&
  System.Linq.Enumerable.Any(m.Footprint(),w.Visible.Contains);
 }

 private sealed class ObjectTargeting
 {
  public Campaign.CampaignWorld w;

  public WatchpostGame game;

  /// <summary>
  /// A tile is free only if the map is open there and no online peer, resident or enemy stands on
  /// it.
  /// </summary>
  internal bool IsFree(Tile t)
  =>w.Map.Open(t)&&!System.Linq.Enumerable.Any(game.onlinePeers,
  p=>p.Position==t)&&!System.Linq.Enumerable.Any(w.Map.Residents,
  n=>n.Position==t)&&w.EnemyAt(t)==null;

  /// <summary>
  /// Compares only columns, so the rows of t and the selected object tile do not matter.
  /// </summary>
  internal int HorizontalDistance(Tile t)
  =>System.Math.Abs(t.X-game.selectedObjectTile.X);

  internal int HeroDistance(Tile t)
  =>Campaign.CampaignWorld.Distance(w.Position,t);

  internal bool IsSelectedCreature(Campaign.Creature m)
  =>m.Id==game.selectedCreatureId&&m.Alive;

  internal int HeroDistanceForPick(Tile t)
  =>Campaign.CampaignWorld.Distance(w.Position,t);
 }

 private sealed class BankTransfer
 {
  public long amount;

  public bool deposit;

  public WatchpostGame game;

  /// <summary>
  /// The deposit flag picks the direction, and the world's boolean result is passed back unchanged.
  /// </summary>
  internal bool Execute()
  =>game.campaign.BankMoney(amount,deposit);
 }

 private sealed class RoleFilter
 {
  public string role;

  internal bool Matches(Campaign.Resident n)
  =>n.Role==role;
 }

 private sealed class BoxOverlap
 {
  public Microsoft.Xna.Framework.Rectangle box;

  internal bool IsClear(Microsoft.Xna.Framework.Rectangle old)
  =>!old.Intersects(box);
 }

 private sealed class UiChecks
 {
  public int checks;

  public Campaign.CampaignWorld w;

  /// <summary>
  /// Unlike BookCheck, a failure here throws InvalidOperationException.
  /// </summary>
  internal void Check(bool condition,string label)
  {
   if(!condition)
   {
    throw new System.InvalidOperationException(
    "Update 9 UI: "+label);
   }
   checks++;
  }

  internal bool IsUnderHero(Campaign.GroundLoot p)
  =>p.Position==w.Position;
 }

 private sealed class VisionProbe
 {
  public Campaign.CampaignWorld w;

  public Tile desired;

  public Campaign.Region map;

  /// <summary>
  /// Changes only Position, not Depth, and recomputes vision through RefreshOnlineVision.
  /// </summary>
  internal void MoveTo(Tile tile)
  {
   typeof(Campaign.CampaignWorld).GetProperty("Position").SetValue(w,tile);
   w.RefreshOnlineVision();
  }

  /// <summary>
  /// Yields seven tiles centred on desired.Y; with desired.Y 10 that is rows 7 to 13.
  /// </summary>
  internal System.Collections.Generic.IEnumerable<
  Tile>Column(int x)
  =>System.Linq.Enumerable.Select(
  System.Linq.Enumerable.Range(desired.Y-3,7),y=>new Tile(x,y));

  /// <summary>
  /// Rejects holes and ropes and any tile with a living mob, a resident or a guard, counting guards
  /// whatever their health.
  /// </summary>
  internal bool IsFree(Tile t)
  =>map.Inside(t)&&map.Open(t)&&map.At(t) is not(Campaign.Ground.Hole or
  Campaign.Ground.RopeDown or Campaign.Ground.RopeUp)&&
  !System.Linq.Enumerable.Any(map.Mobs,m=>m.Alive&&m.Occupies(t))&&
  !System.Linq.Enumerable.Any(map.Residents,n=>n.Position==t)&&
  !System.Linq.Enumerable.Any(map.Guards,g=>g.Position==t);

  /// <summary>
  /// Scoring moves the hero to the tile and leaves it there. It counts visible tiles in the 7×7
  /// block around the tile times 5, minus 3 times the distance to desired, so 30 visible tiles at
  /// distance 2 score 144.
  /// </summary>
  internal double Score(Tile tile)
  {
   MoveTo(tile);
   return System.Linq.Enumerable.Count(
   System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Range(
   tile.X-3,7),x=>System.Linq.Enumerable.Select(
   System.Linq.Enumerable.Range(tile.Y-3,7),y=>new Tile(x,y))),w.Visible.Contains)*5-
   Campaign.CampaignWorld.Distance(tile,desired)*3;
  }
 }

 /// <summary>
 /// attacks, moves and water count actions across all calls, and log gathers defeats and region
 /// changes.
 /// </summary>
 private sealed class QuestRunner
 {
  public Campaign.CampaignWorld w;

  public int attacks;

  public System.Collections.Generic.List<string>log;

  public int moves;

  public int water;

  public string id;

  /// <summary>
  /// adjacentFoe and nearbyFoe are filled on first use by Walk and GoToDepth, which then reuse the
  /// cached delegates.
  /// </summary>
  public System.Func<Campaign.Creature,bool>adjacentFoe;

  public System.Func<Campaign.Creature,bool>nearbyFoe;

  public System.Func<Campaign.QuestDefinition,bool>questMatch;

  public System.Func<Campaign.ConversationTopic,bool>topicMatch;

  public System.Func<Campaign.Creature,int>foeDistance;

  public System.Func<Campaign.ConversationTopic,bool>followUpTopicMatch;

  internal void Settle()
  {
   // Takes at most 200 steps of 0.1 and returns without error if the world is still not Ready.
   for(var guard=0;!w.Ready&&guard<200;guard++)
   {
    w.Advance(0.1);
   }
   if(w.Hero.Health<=0)
   {
    throw new System.Exception("Test adventurer died");
   }
  }

  internal void Recover()
  {
   Settle();
   // Uses the balm below 60% of maximum health and the draught below 30 endurance, settling after
   // each.
   if(w.Hero.Health<w.Hero.MaxHealth*0.6)
   {
    w.Drink("balm");
    Settle();
   }
   if(w.Hero.Endurance<30)
   {
    w.Drink("draught");
    Settle();
   }
  }

  internal void Fight(Campaign.Creature m)
  {
   if(!m.Alive)
   {
    return;
   }
   // Allows at most 2500 rounds, each starting with Recover, then either closing in or striking
   // once.
   for(var guard=0;m.Alive&&guard<2500;guard++)
   {
    Recover();
    if(m.DistanceTo(w.Position)>1)
    {
     // Walking with fight off treats living mobs as obstacles and does not start other fights on
     // the way.
     Walk(m.Position,1,false);
     continue;
    }
    w.Attack(m.Position);
    attacks++;
    w.Advance(0.1);
    Settle();
   }
   if(m.Alive)
   {
    throw new System.Exception("Combat unfinished: "+m.Name);
   }
   log.Add("Defeated "+m.Name);
  }

  internal void Walk(
  Tile target,
  int range,
  bool fight=true)
  {
   // Each pass does one thing: fight an adjacent foe, fight the creature on the next step, open a
   // locked door or make one move, with the route searched again each time.
   for(var guard=0;
   Campaign.CampaignWorld.Distance(w.Position,target)>range&&guard<3000;
   guard++)
   {
    var chosen=new StepCheck();
    Recover();
    var visible=System.Linq.Enumerable.FirstOrDefault(w.Map.Mobs,
    adjacentFoe??=new System.Func<Campaign.Creature,bool>(IsAdjacentFoe));
    if(fight&&visible!=null)
    {
     Fight(visible);
     continue;
    }
    // Breadth-first search over four neighbours; previous doubles as the visited set, and the
    // start maps to itself.
    var previous=new System.Collections.Generic.Dictionary<Tile,Tile>();
    var queue=new System.Collections.Generic.Queue<Tile>();
    queue.Enqueue(w.Position);
    previous[w.Position]=w.Position;
    Tile?found=null;
    while(queue.TryDequeue(out var current))
    {
     // Breadth-first order makes the first tile within range one of the fewest steps away.
     if(Campaign.CampaignWorld.Distance(current,target)<=range)
     {
      found=current;
      break;
     }
     var candidates=new[]
     {
      new Tile(current.X+1,current.Y),new Tile(current.X-1,current.Y),
      new Tile(current.X,current.Y+1),new Tile(current.X,current.Y-1)
     };
     for(var i=0;i<candidates.Length;i++)
     {
      var next=candidates[i];
      // Skips tiles already seen, outside the map or on fragile ice, closed ground other than a
      // locked door, residents, living guards, and living mobs only when not fighting.
      if(previous.ContainsKey(next)||!w.Map.Inside(next)||w.Map.FragileIce(next)||!(w.Map.Open(next)||w.Map.At(next)==Ground.DoorLocked)||
      System.Linq.Enumerable.Any(w.Map.Residents,r=>r.Position==next)||
      System.Linq.Enumerable.Any(w.Map.Guards,g=>g.Health>0&&g.Position==next)||
      !fight&&System.Linq.Enumerable.Any(w.Map.Mobs,m=>m.Alive&&m.Occupies(next)))
      {
       continue;
      }
      previous[next]=current;
      queue.Enqueue(next);
     }
    }
    if(found==null)
    {
     throw new System.Exception(
     "No walking/swimming route from "+w.Depth+":"+w.Position+
     " to "+target+" range "+range);
    }
    chosen.step=found.Value;
    // Walks the trail back until the parent is the hero's tile. For a path P, A, B, found, the
    // chain found→B→A→P stops at A.
    while(previous[chosen.step]!=w.Position)
    {
     chosen.step=previous[chosen.step];
    }
    if(fight)
    {
     if(System.Linq.Enumerable.FirstOrDefault(w.Map.Mobs,chosen.Blocks)is{}blocking)
     {
      Fight(blocking);
      continue;
     }
    }
    // A locked door on the next step is toggled instead of entered, and the route is searched
    // again.
    if(w.Map.At(chosen.step)==Ground.DoorLocked)
    {
     w.ToggleDoor(chosen.step);
     Settle();
     continue;
    }
    if(!w.Move(chosen.step))
    {
     throw new System.Exception("Move rejected "+chosen.step+": "+
     System.Linq.Enumerable.LastOrDefault(w.Messages));
    }
    moves++;
    // Counts only moves that end with the hero swimming.
    if(w.Swimming)
    {
     water++;
    }
    w.Advance(0.1);
    Settle();
   }
   if(Campaign.CampaignWorld.Distance(w.Position,target)>range)
   {
    throw new System.Exception("Travel step budget exceeded");
   }
  }

  internal bool IsAdjacentFoe(Campaign.Creature m)
  =>m.Alive&&m.DistanceTo(w.Position)<=1&&
  w.Sight(m.Position,w.Position,false);

  /// <summary>
  /// Each hop runs a breadth-first search over regions linked by Exits, where the key is the exit
  /// tile and the value's Region is the region it leads to.
  /// </summary>
  internal void GoToDepth(int depth)
  {
   while(w.Depth!=depth)
   {
    var pathQueue=new System.Collections.Generic.Queue<int>();
    pathQueue.Enqueue(w.Depth);
    var pathTrail=new System.Collections.Generic.Dictionary<
    int,(int Region,Tile Exit)>();
    var pathSeen=new System.Collections.Generic.HashSet<int>{w.Depth};
    while(pathQueue.TryDequeue(out var current)&&!pathSeen.Contains(depth))
    {
     foreach(var exit in w.Regions[current].Exits)
     {
      if(pathSeen.Add(exit.Value.Region))
      {
       pathTrail[exit.Value.Region]=(current,exit.Key);
       pathQueue.Enqueue(exit.Value.Region);
      }
     }
    }
    if(!pathSeen.Contains(depth))
    {
     throw new System.Exception("No land connection");
    }
    // Follows the trail back to the region reached straight from the current one, whose stored
    // Exit is the tile to walk to.
    var step=depth;
    while(pathTrail[step].Region!=w.Depth)
    {
     step=pathTrail[step].Region;
    }
    Walk(pathTrail[step].Exit,0);
    Settle();
    // At a rope, foes within 6 in sight are fought first, the hero walks back to the exit in case
    // fighting moved them, and up to 800 ticks are spent waiting for combat to end before Travel.
    if(w.Map.RopeAt(w.Position)!=null)
    {
     foreach(var creature in System.Linq.Enumerable.ToArray(
     System.Linq.Enumerable.Where(w.Map.Mobs,
     nearbyFoe??=new System.Func<Campaign.Creature,bool>(IsNearbyFoe))))
     {
      Fight(creature);
     }
     Walk(pathTrail[step].Exit,0);
     for(var guard=0;w.InCombat&&guard<800;guard++)
     {
      w.Advance(0.1);
     }
    }
    if(!w.Travel())
    {
     throw new System.Exception("Travel refused: "+
     System.Linq.Enumerable.LastOrDefault(w.Messages));
    }
    Settle();
    log.Add("Travelled to "+w.Map.Name);
   }
  }

  /// <summary>
  /// Same as IsAdjacentFoe but reaches 6 tiles.
  /// </summary>
  internal bool IsNearbyFoe(Campaign.Creature m)
  =>m.Alive&&m.DistanceTo(w.Position)<=6&&
  w.Sight(m.Position,w.Position,false);

  internal bool IsQuest(Campaign.QuestDefinition q)
  =>q.Id==id;

  internal bool IsQuestTopic(Campaign.ConversationTopic t)
  =>t.QuestId==id;

  internal int DistanceToHero(Campaign.Creature m)
  =>Campaign.CampaignWorld.Distance(w.Position,m.Position);

  internal bool IsFollowUpQuestTopic(Campaign.ConversationTopic t)
  =>t.QuestId==id;
 }

 private sealed class StepCheck
 {
  public Tile step;

  /// <summary>
  /// Used by Walk to find a living creature occupying the chosen first step.
  /// </summary>
  internal bool Blocks(Campaign.Creature m)
  =>m.Alive&&m.Occupies(step);
 }

 /// <summary>
 /// Mirrors Walk's resident, living-guard and living-mob tests for a single neighbour tile.
 /// </summary>
 private sealed class NeighbourCheck
 {
  public Tile next;

  internal bool HasResident(Campaign.Resident r)
  =>r.Position==next;

  internal bool HasGuard(Campaign.TownGuard g)
  =>g.Health>0&&g.Position==next;

  internal bool HasCreature(Campaign.Creature m)
  =>m.Alive&&m.Occupies(next);
 }

 private sealed class InteriorFilter
 {
  public PropAndIndex<Campaign.TownProp,int>v;

  /// <summary>
  /// Only the prop's position is tested; the paired index plays no part.
  /// </summary>
  internal bool ContainsProp(Campaign.TownInterior h)
  =>h.Contains(v.p.Position);
 }

 // The anonymous (prop, index) pair InteriorFilter was compiled around.
 private sealed class PropAndIndex<TProp,TIndex>
 {
  public TProp p;

  public TIndex i;
 }

 private sealed class SpawnSearch
 {
  public Campaign.Region map;

  public Tile desired;

  /// <summary>
  /// Skips the top and bottom rows, so a height of 10 yields rows 1 to 8.
  /// </summary>
  internal System.Collections.Generic.IEnumerable<Tile>Column(int x)
  =>System.Linq.Enumerable.Select(
  System.Linq.Enumerable.Range(1,map.Height-2),y=>new Tile(x,y));

  /// <summary>
  /// Unlike VisionProbe.IsFree, this also rejects ladders but checks neither bounds nor occupants.
  /// </summary>
  internal bool IsFree(Tile t)
  =>map.Open(t)&&map.At(t) is not(Campaign.Ground.Hole or Campaign.Ground.Ladder or Campaign.Ground.RopeDown or Campaign.Ground.RopeUp);

  internal int Distance(Tile t)
  =>Campaign.CampaignWorld.Distance(t,desired);

  /// <summary>
  /// Sums the offsets on both axes, so an offset of (3,4) gives 7 whatever metric Distance uses.
  /// </summary>
  internal int ManhattanDistance(Tile t)
  =>System.Math.Abs(t.X-desired.X)+System.Math.Abs(t.Y-desired.Y);
 }

 private sealed class ClickContext
 {
  public Microsoft.Xna.Framework.Point p;

  public Tile tile;

  public WatchpostGame game;

  public string cast;

  internal bool InSlot(int i)
  =>WatchpostGame.ActionSlot(i).Contains(p);

  internal bool IsSpiritHere(Online.PlayerAppearance peer)
  =>peer.Spirit&&peer.Position==tile;

  internal bool IsSelected(Online.PlayerAppearance peer)
  =>peer.Name==game.selectedPlayer;

  internal bool IsCast(Campaign.Ability a)
  =>a.Id==cast;

  /// <summary>
  /// Any peer on the tile qualifies, except that cleric-resurrect accepts only spirits.
  /// </summary>
  internal bool IsCastTarget(Online.PlayerAppearance peer)
  =>peer.Position==tile&&
  (cast!="cleric-resurrect"||peer.Spirit);

  internal bool IsSelectedTarget(Online.PlayerAppearance peer)
  =>peer.Name==game.selectedPlayer;
 }
}
