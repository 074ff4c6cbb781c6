/*
 * Builds the hand-made layouts and spawns for several campaign depths, and adds once-only story
 * content to the surface and Greywind maps. Each builder first fills the grid with walls and then
 * carves open ground through helper shapes (ellipses, caverns, trails, roads, rooms) before it
 * places mobs, props, loot and exits. Exits come in pairs across depths: the Greywind Down tile
 * leads to the Mourning Vein exit and back, and depth 18's EclipseGate leads to the next depth's
 * Up tile and back. RefreshStillwaterContent is guarded by stillwaterContentRevision, so its edits
 * to a region are applied at most once.
 */
using System;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;
public sealed partial class Region {
 /// <summary>
 /// Node 0 is the Up tile, and every other node is carved as a floor ellipse over the acid-filled
 /// hollow. Node 7 at (62,26) gets a larger 9x9 heart chamber, which holds the boss spawned at
 /// (61,26). The pair list chains the nodes in order and adds the cross links 4–7 and 3–8, which
 /// close loops in the network.
 /// </summary>
 void BuildVerdantMaw(){for(int x=0;x<Width;x++)for(int y=0;y<Height;y++)Tiles[x,y]=Ground.Wall;
  // Each of the eight regular mobs sits next to a node from 1 to 9; levels climb from 15 to 17 as
  // the chain goes deeper.
  FenEllipse("The hollow beneath the root",new Tile(40,30),35,24,Ground.Acid,4);
  Tile[] nodes=[Up,new(13,20-2),new(20-2,40),new(32,45),new(38,29),new(35,11),new(52,11),new(62,26),new(60,43),new(72,38)];
  for(int i=1;i<nodes.Length;i++)FenEllipse(i==7?"Oruun's living heart":"Interwoven root terrace",nodes[i],i==7?9:6,i==7?9:5,Ground.Floor,5);
  foreach(var (left,right) in new[]{(0,1),(1,2),(2,3),(3,4),(4,5),(5,6),(6,7),(7,8),(8,9),(4,7),(3,8)})FenPassage(nodes[left],nodes[right],0);
  FenPassage(Up,nodes[1],1);
  foreach(var(at,kind,level) in new[]{(new Tile(13,20),"fenstalker",15),(new Tile(20-1,41),"rotguard",15),(new Tile(32,44),"mirewitch",16),(new Tile(36,27),"fenstalker",16),(new Tile(35,11),"mirewitch",16),(new Tile(53,11),"rotguard",17),(new Tile(59,43),"rotguard",17),(new Tile(72,39),"fenstalker",17)})Spawn(kind,at.X,at.Y,level);
  Spawn("ancienttreant",61,26,19,"Oruun, Root of Ruin");
  Exits[Up]=new(15,VerdantGate);Tiles[Up.X,Up.Y]=Ground.Up;
  foreach(var p in new[]{new Tile(10,16),new Tile(18,37),new Tile(33,8),new Tile(56,26-5),new Tile(65,32)})AddMireProp(p,701,"The roots remember every footfall",2,2,true);
  foreach(var p in new[]{new Tile(20,44),new Tile(33,46),new Tile(69,42)})Props.Add(new TownProp(p,307,"Armor swallowed by the roots",Ground.Floor,1,1));
  FenCache(new Tile(72,36),"The rootbound expedition chest",17);
 }
 /// <summary>
 /// The Id is negative and made from the depth and the current loot count: at depth 16 with three
 /// loot piles already placed, the Id is -1603. Coins scale with level, so level 17 gives 2040.
 /// </summary>
 void FenCache(Tile position,string title,int level){var g=new GroundLoot{Id=-Depth*100-Loot.Count,Position=position,Label=title,Coins=level*120};Adventurer.Add(g.Items,"balm",3);Adventurer.Add(g.Items,"tonic",2);Adventurer.Add(g.Items,"lantern",1);Loot.Add(g);}
 /// <summary>
 /// Returns at once after the first run, because the revision is set to 1 at the end. On the
 /// surface, Single needs exactly one interior with that name. The candidate tiles leave out the
 /// archive's outer ring, the tiles that are not Open, and the tiles under props or residents; the
 /// one nearest (48,54) wins, with ties going to the lower Y and then the lower X. First throws if
 /// no tile is left.
 /// </summary>
 public void RefreshStillwaterContent(){if(stillwaterContentRevision>=1)return;if(Depth==0){var archive=Interiors.Single(h=>h.Name=="The Astral Archive");var free=Enumerable.Range(archive.X+1,archive.Width-2).SelectMany(x=>Enumerable.Range(archive.Y+1,archive.Height-2).Select(y=>new Tile(x,y))).Where(t=>Open(t)&&!Props.Any(p=>p.Contains(t))&&!Residents.Any(n=>n.Position==t)).OrderBy(t=>CampaignWorld.Distance(t,new(48,54))).ThenBy(t=>t.Y).ThenBy(t=>t.X).First();Residents.Add(new("Miren / Aether Scholar",Service.Citizen,free,"aether-scholar",false){Role="story"});}
  // Walls in a wobbly ellipse around (29,31) to form the outcrop, but leaves any tile that
  // ThemeOccupied reports. The sine term moves the edge threshold between 0.9 and 1.1.
  if(Depth==GreywindRegion){for(int y=29;y<=34;y++)for(int x=24;x<=34;x++)if(TenEllipse(x,y,29.0,31.0,5.2,3.5)<1.0+.1*Math.Sin(x+y)&&!ThemeOccupied(new Tile(x,y)))Tiles[x,y]=Ground.Wall;
   TenTrail(Ground.ForestPath,0,new Tile(29,64),new Tile(27,56),new Tile(25,47),new Tile(29,40),new Tile(29,34));
   TenCavern(new Tile(29,36),2.3,2.0,Ground.ForestPath,.6);
   // This Down tile and the Mourning Vein's Up tile name each other as their targets, which makes
   // a two-way link.
   Tiles[MourningEntrance.X,MourningEntrance.Y]=Ground.Down;Exits[MourningEntrance]=new(MourningVein,MourningExit);
   Rooms.Add(new("The Mourning Vein outcrop",24,28,11,12,0));
   // The shop door comes out at (149+7/2, 79+6-1) = (152,84), so the lane starts on the concrete
   // tile just below it at (152,85).
   BuildCommissionShop("Dain's Silver Hearth",149,79,7,6,"Dain / Silversmith","silversmith",new(151,82));
   CommissionProp(new(150,80),1003,"Dain's charcoal kiln");CommissionProp(new(153,81),1201,"Silversmith's anvil and tools");CommissionProp(new(154,82),1102,"Graded ore and drawing tongs");
   CommissionLane(new(152,85),new(147,85),new(147,76));}
  // The Blue Lantern's door is at (66,87), so its lane also starts on the outside tile below the
  // door at (66,88).
  if(Depth==15){BuildCommissionShop("The Blue Lantern",64,82,5,6,"Selene / Enchanter","blue-enchanter",new(66,85));CommissionProp(new(65,83),401,"Selene's books of quiet enchantment");CommissionProp(new(67,83),403,"Blue salts and ritual vessels");CommissionLane(new(66,88),new(63,88),new(63,80),new(54,80));}
  stillwaterContentRevision=1;
 }
 /// <summary>
 /// Every cell of the rectangle becomes town ground, with a wall on the border and floor inside.
 /// Props that overlap any cell are removed first, so nothing stays stranded inside the new walls.
 /// </summary>
 void BuildCommissionShop(string name,int x,int y,int width,int height,string resident,string art,Tile at){var cells=Enumerable.Range(x,width).SelectMany(xx=>Enumerable.Range(y,height).Select(yy=>new Tile(xx,yy))).ToHashSet();Props.RemoveAll(p=>cells.Any(p.Contains));Interiors.Add(new(name,x,y,width,height,6));foreach(var t in cells){townTiles.Add(t);Tiles[t.X,t.Y]=(t.X==x||t.X==x+width-1||t.Y==y||t.Y==y+height-1)?Ground.Wall:Ground.Floor;}
  // The door is in the middle of the bottom wall, using integer division. The resident is placed
  // at the given tile, which callers choose inside the shop.
  var door=new Tile(x+width/2,y+height-1);Tiles[door.X,door.Y]=Ground.DoorClosed;Residents.Add(new(resident,Service.Citizen,at,art,false){Role="story"});
  // Loot inside the shop that sits on a tile that is not Open is moved to the concrete step
  // outside the door. Every mob inside the rectangle is moved there as well, whether or not its
  // tile is open.
  var outside=new Tile(door.X,door.Y+1);Tiles[outside.X,outside.Y]=Ground.Concrete;townTiles.Add(outside);foreach(var p in Loot.Where(p=>cells.Contains(p.Position)&&!Open(p.Position)))p.Position=outside;
  foreach(var m in Mobs.Where(m=>cells.Contains(m.Position)))m.Position=outside;}
 /// <summary>
 /// The tile is also marked as Furniture, so the prop stands on that tile and not on the plain
 /// floor.
 /// </summary>
 void CommissionProp(Tile at,int art,string name){Props.Add(new TownProp(at,art,name,Ground.Floor,1,1));Tiles[at.X,at.Y]=Ground.Furniture;}
 /// <summary>
 /// Walks from each bend to the next one step at a time, moving one tile per axis per step, for the
 /// larger of the two axis distances. Only natural ground (grass, dirt, path, forest path) is
 /// paved; other tiles keep their ground but are still counted as town tiles.
 /// </summary>
 void CommissionLane(params Tile[] bends){for(int j=1;j<bends.Length;j++){var a=bends[j-1];var b=bends[j];var steps=Math.Max(Math.Abs(a.X-b.X),Math.Abs(a.Y-b.Y));for(int i=0;i<=steps;i++){var t=new Tile(a.X+Math.Sign(b.X-a.X)*i,a.Y+Math.Sign(b.Y-a.Y)*i);if(At(t)is Ground.Grass or Ground.Dirt or Ground.Path or Ground.ForestPath)Tiles[t.X,t.Y]=Ground.Concrete;townTiles.Add(t);}}}
 /// <summary>
 /// Sets the adventure and update revisions to 1, then builds the map from a solid wall grid.
 /// </summary>
 void BuildMourningVein(){AdventureRevision=1;updateNineRevision=1;updateTenRevision=1;for(int y=0;y<Height;y++)for(int x=0;x<Width;x++)Tiles[x,y]=Ground.Wall;
  TenCavern(new Tile(8,29),5,3.4,Ground.Floor,.5);TenCavern(new Tile(16,20),6.4,4.7,Ground.Floor,1.1);TenCavern(new Tile(18,9),5.3,3.5,Ground.Floor,.1);
  TenCavern(new Tile(33,15),6.8,4.8,Ground.Floor,1.9);TenCavern(new Tile(32,31),7.2,3.7,Ground.Floor,.8);TenCavern(new Tile(43,8),5.2,4.3,Ground.Floor,2.5);
  // Three trails join the six caverns. All three meet at the cavern at (33,15), so every cavern
  // connects to the entrance at (8,29).
  TenTrail(Ground.Floor,1,new Tile(8,29),new Tile(10,25),new Tile(11,22),new Tile(16,20),new Tile(20,20),new Tile(25,17),new Tile(29,18),new Tile(33,15),new Tile(37,13),new Tile(38,10),new Tile(43,8));
  TenTrail(Ground.Floor,0,new Tile(14,19),new Tile(12,15),new Tile(14,12),new Tile(18,9),new Tile(24,10),new Tile(28,8),new Tile(33,10),new Tile(33,15));
  TenTrail(Ground.Floor,1,new Tile(19,22),new Tile(22,26),new Tile(27,29),new Tile(32,31),new Tile(39,27),new Tile(41,21),new Tile(37,18),new Tile(33,15));
  TenCavern(new Tile(30,33),2,1.1,Ground.Water,.5);
  Rooms.Add(new("The broken watch",3,24,12,10,0));Rooms.Add(new("The lanternless seam",9,14,15,12,0));Rooms.Add(new("The miners' resting hollow",11,4,14,10,0));Rooms.Add(new("The sunken gallery",24,26,17,10,0));Rooms.Add(new("The last tally",36,3,14,13,0));
  Tiles[MourningExit.X,MourningExit.Y]=Ground.Up;
  Exits[MourningExit]=new(GreywindRegion,MourningEntrance);
  // Walls the tiles from x 4 to 6 on row 28 after the caverns are carved.
  for(int x=4;x<=6;x++)Tiles[x,28]=Ground.Wall;
  var bones=new (string Kind,Tile At,int Level)[]{("skeleton",new(11,28),5),("skeleton",new(14,22),5),("bonearcher",new(18,18),6),("skeleton",new(13,18),5),("skeleton",new(20,22),6),("rotguard",new(16,8),6),("skeleton",new(20,10),6),("bonearcher",new(24,10),6),("skeleton",new(28,8),6),("skeleton",new(27,17),6),("rotguard",new(32,16),6),("bonearcher",new(35,13),6),("skeleton",new(29,13),6),("skeleton",new(22,26),6),("rotguard",new(28,30),6),("skeleton",new(35,32),6),("bonearcher",new(37,29),6),("skeleton",new(40,24),6),("skeleton",new(40,18),6),("bonearcher",new(39,11),6),("skeleton",new(43,11),7),("skeleton",new(46,7),7)};
  foreach(var b in bones)Spawn(b.Kind,b.At.X,b.At.Y,b.Level,null,false,4);
  // The warden's spawn values are replaced after it spawns: 540 health, 24 damage, and one
  // adamantium both carried and in its spawn loot.
  var warden=Spawn("skeleton",43,7,7,"Ossuary Warden",true,3);warden.Health=warden.MaxHealth=540;warden.Damage=24;warden.Carried["adamantium"]=warden.SpawnLoot["adamantium"]=1;
  TenProp(new Tile(16,6),914,"A barren slate seam",1,1,false);TenProp(new Tile(20,7),1102,"Abandoned picks and an empty ore sled",2,1,false);
  TenProp(new Tile(29,12),1200,"Bones beneath the slate",2,1,false);TenProp(new Tile(34,33),1200,"The drowned tally keeper",2,1,false);TenProp(new Tile(45,4),914,"The sealed adamantium seam",1,1,false);
  StorySites.Add(new("mourning-tally","A slate tally",Depth,new Tile(9,30),"Every name has a mark beside it. The last line reads: WARDEN—STILL COUNTING. Below it, a harder hand scratched: He kept the blue-grey metal when the lamps went out.",707));}

 /// <summary>
 /// The pattern reads as (18 through 19) or either of the two named middle depths.
 /// </summary>
 public bool DarkLand=>Depth is >=18 and <=19 or SunkenProcessional or HollowCrown;
 /// <summary>
 /// The two middle depths go to their own builder and skip everything below.
 /// </summary>
 void BuildNocturne(){if(Depth is SunkenProcessional or HollowCrown){BuildNocturneMiddleDepth();return;}
  for(int x=0;x<Width;x++)for(int y=0;y<Height;y++)Tiles[x,y]=Ground.Wall;
  // Some islands appear twice in the list. Distinct clears each one only once, but the roads
  // follow the full sequence, so they double back and form loops through (24,36), (39,38) and
  // (73,47).
  if(Depth==18){var islands=new[]{DarkEntry,new Tile(24,36),new Tile(39,38),new Tile(41,18),new Tile(67,18),new Tile(73,47),new Tile(47,52),new Tile(24,36),new Tile(39,38),new Tile(73,47),EclipseGate};
   foreach(var n in islands.Distinct())Clearing("Islands of the stolen sunrise",n.X,n.Y,5,Ground.Floor);
   for(int i=1;i<islands.Length;i++)Road(islands[i-1],islands[i],1);Rooms.Clear();Rooms.Add(new("The Unlit Threshold · levels 16–17",2,27,28,20,8));Rooms.Add(new("The Chapel of Unwritten Stars · levels 18–19",31,8,26,52,8));Rooms.Add(new("The Eclipse March · levels 19–20",58,7,35,56,9));
   // This runs before the path-to-floor pass, so both Path and Floor count as neighbours here.
   // Wall tiles next to carved ground, where the sine/cosine field is above 0.1, turn into foul
   // water. The new water tiles are neither Path nor Floor, so they do not spread any further
   // during the scan.
   for(int x=12;x<85;x++)for(int y=9;y<63;y++)if(Tiles[x,y]==Ground.Wall&&Math.Sin(x*.21)+Math.Cos(y*.19)>.1&&Enumerable.Range(-1,3).Any(dx=>Enumerable.Range(-1,3).Any(dy=>Inside(new(x+dx,y+dy))&&Tiles[x+dx,y+dy]is Ground.Path or Ground.Floor)))Tiles[x,y]=Ground.FoulWater;
   // Turning roads into Floor lets SpawnOnDarkCauseway, which accepts only Floor, use the roads.
   for(int x=0;x<Width;x++)for(int y=0;y<Height;y++)if(Tiles[x,y]==Ground.Path)Tiles[x,y]=Ground.Floor;
   // EclipseGate leads to depth 19's Up tile, and the Up tile on that depth leads back to
   // EclipseGate.
   Exits[DarkEntry]=new(7,new(49,36));Exits[EclipseGate]=new(19,Up);Tiles[DarkEntry.X,DarkEntry.Y]=Ground.Portal;Tiles[EclipseGate.X,EclipseGate.Y]=Ground.Down;
   // Marks the 7x7 block around (24,36) as town ground; the refuge prop stands on it.
   for(int x=21;x<=27;x++)for(int y=33;y<=39;y++)townTiles.Add(new(x,y));
   foreach(var (x,y,kind,level) in new[]{(15,36,"shadehound",16),(33,38,"duskmaw",17),(39,25,"hollowknight",18),(48,18,"gloomweaver",18),(60,18,"shadehound",18),(73,28,"hollowknight",19),(74,40,"duskmaw",19),(65,47,"gloomweaver",19),(54,51,"shadehound",18),(37,47,"duskmaw",17),(82,24,"hollowknight",20),(85,14,"gloomweaver",20)}){SpawnOnDarkCauseway(kind,new(x,y),level);}
   Props.Add(new TownProp(new Tile(24,34),707,"The Last Refuge",Ground.Floor,2,1));return;}
  // Any other depth that reaches this point gets six carved halls, which roads join into the
  // throne room around (54,13).
  foreach(var(name,x,y,width,height)in new[]{("The Sunless Vestibule",2,11,13,10),("Gallery of Unmade Kings",18,4,16,12),("The Covenant Chapel",10,32,16,15),("The Silent Court",34,23,15,15),("Throne of the Last Eclipse",47,5,15,17),("The Broken Horizon",40,42,18,10)})CarveRoom(name,x,y,width,height,9);
  foreach(var pair in new[]{(Up,new Tile(25,10)),(new Tile(25,10),new Tile(54,13)),(Up,new Tile(17,39)),(new Tile(17,39),new Tile(41,30)),(new Tile(41,30),new Tile(54,13)),(new Tile(41,30),new Tile(49,47))})Road(pair.Item1,pair.Item2,1);
  // Turn the long approach into one contiguous courtyard, not detached teleporting rooms.
  for(int x=0;x<Width;x++)for(int y=0;y<Height;y++)if(Tiles[x,y]==Ground.Path)Tiles[x,y]=Ground.Floor;
  foreach(var(x,y,kind,level)in new[]{(17,12,"hollowknight",19),(26,9,"gloomweaver",20),(15,29,"shadehound",19),(19,42,"duskmaw",20),(33,35,"hollowknight",20),(43,28,"gloomweaver",20),(49,47,"duskmaw",20),(43,14,"hollowknight",21)})SpawnOnDarkCauseway(kind,new(x,y),level);
  // The eclipse heart is both carried and recorded in the king's spawn loot.
  var king=Spawn("eclipseking",54,12,21,"Avaroth, King of the Last Eclipse");Adventurer.Add(king.Carried,"eclipse-heart",1);king.SpawnLoot["eclipse-heart"]=1;
  Props.Add(new TownProp(new Tile(53,7),707,"The Stolen Sunrise",Ground.Floor,3,2));Exits[Up]=new(18,EclipseGate);Tiles[Up.X,Up.Y]=Ground.Up;}
 /// <summary>
 /// Picks the interior Floor tile nearest the intended spot, with ties going to the lower Y and
 /// then the lower X. It skips town tiles, exits, and any tile within distance 5 of a mob's Home.
 /// Each earlier spawn therefore pushes later ones away, so the spawn order affects where mobs
 /// land. First throws when no tile qualifies.
 /// </summary>
 void SpawnOnDarkCauseway(string kind,Tile intended,int level){var spot=Enumerable.Range(1,Width-2).SelectMany(x=>Enumerable.Range(1,Height-2).Select(y=>new Tile(x,y))).Where(t=>At(t)==Ground.Floor&&!InTown(t)&&!Exits.ContainsKey(t)&&!Mobs.Any(m=>CampaignWorld.Distance(m.Home,t)<5)).OrderBy(t=>CampaignWorld.Distance(t,intended)).ThenBy(t=>t.Y).ThenBy(t=>t.X).First();Spawn(kind,spot.X,spot.Y,level);}

 /// <summary>
 /// Sets the endgame and update revisions, fills the grid with walls, builds the layout for the
 /// chosen depth, and then populates it; population runs after the layout.
 /// </summary>
 void BuildNocturneMiddleDepth(){nocturneEndgameRevision=1;AdventureRevision=1;updateNineRevision=1;updateTenRevision=1;for(int y=0;y<Height;y++)for(int x=0;x<Width;x++)Tiles[x,y]=Ground.Wall;
  if(Depth==SunkenProcessional)BuildSunkenProcessional();else BuildHollowCrown();
  PopulateNocturneMiddleDepth();}
}
