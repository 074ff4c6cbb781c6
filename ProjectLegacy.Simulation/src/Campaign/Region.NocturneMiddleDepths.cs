/*
 * Carves and furnishes two middle depths of the night land, spawns their creatures, picks an open
 * arrival tile and applies one-time revisions to generated content. Each build method carves floor
 * with NightIsland ellipses and links them with NightWalk curves, which stamp small NightIsland
 * discs along the way. It then sets exits, stair tiles, obstacles, props and NightMemory story
 * sites. PopulateNocturneMiddleDepth needs the finished tiles and Exits, because it filters floor
 * tiles by their distance to every exit. RefreshNocturneEndgame keeps a revision counter in
 * nocturneEndgameRevision, so each of its revision steps runs only once per region.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class Region
{
    private void BuildSunkenProcessional()
    {
        // Broken islands (last argument true) get wobbling edges, so each platform outline
        // differs; every later step relies on the floor carved here.
        foreach (var (cx, cy, rx, ry) in new[]{(8,16,6,5),(19,29,8,6),(16,46,8,6),(33,48,9,6),(37,29,8,7),(34,13,8,5),(54,16,9,7),(61,34,8,7),(74,16,7,5),(77,48,8,7),(52,50,7,5)}) NightIsland(cx,cy,rx,ry,true);
        // Both main walks start or end on the stair tiles Up and ProcessionalDescent, so the
        // stairs are reached by carved floor.
        NightWalk(1.8,Up,new(11,21),new(19,29),new(13,38),new(16,46),new(25,49),new(33,48),new(44,52),new(52,50),new(61,45),ProcessionalDescent);
        NightWalk(1.8,new(19,29),new(27,25),new(34,13),new(44,12),new(54,16),new(60,24),new(61,34),new(69,40),ProcessionalDescent);
        NightWalk(1.5,new(33,48),new(40,40),new(37,29),new(41,23),new(54,16));
        NightWalk(1.6,new(54,16),new(65,12),new(74,16),new(78,26),new(72,31),new(61,34));
        // Runs after all islands and walks exist, because it turns into foul water only the walls
        // within two tiles of floor that is already carved.
        NightShore();
        Rooms.AddRange(new[]{
            new DungeonRoom("The descending pilgrim road",1,8,25,29,8),
            new DungeonRoom("The drowned bell terraces",6,35,38,25,8),
            new DungeonRoom("The procession of empty crowns",26,19,23,24,9),
            new DungeonRoom("The blind astronomers' walk",26,3,58,22,8),
            new DungeonRoom("The last funeral landing",47,27,38,34,9)});
        // Both exits are rewritten with the same values by revision 2 of RefreshNocturneEndgame in
        // the linked depths, which keeps travel two-way.
        Exits[Up] = new(18,EclipseGate); Exits[ProcessionalDescent] = new(HollowCrown,Up);
        Tiles[Up.X,Up.Y] = Ground.Up; Tiles[ProcessionalDescent.X,ProcessionalDescent.Y] = Ground.Down;
        // Each anchor t becomes a five-tile patch: t, the tile to its right, and the three tiles
        // below starting under t; for example (18,43) covers
        // (18,43),(19,43),(18,44),(19,44),(20,44).
        foreach (Tile t in new Tile[]{new(18,43),new(35,49),new(51,16),new(72,18)}) ThemeObstacle([t,new(t.X+1,t.Y),new(t.X,t.Y+1),new(t.X+1,t.Y+1),new(t.X+2,t.Y+1)],Ground.FoulWater,false);
        // Three-tile L shapes: the anchor, its right neighbour and the tile below it.
        foreach (Tile t in new Tile[]{new(37,28),new(61,35),new(31,12)}) ThemeObstacle([t,new(t.X+1,t.Y),new(t.X,t.Y+1)],Ground.Wall,false);
        AddNightProp(new(17,25),1303,"A pilgrim who never reached dawn",2,2);
        AddNightProp(new(12,43),1300,"The drowned bell arch",3,2);
        AddNightProp(new(32,45),1303,"The last of the candle bearers",2,2);
        AddNightProp(new(32,9),1301,"The orrery of extinguished moons",3,2);
        AddNightProp(new(53,12),1300,"The astronomers' broken colonnade",3,2);
        AddNightProp(new(72,13),1301,"A lens turned toward an absent sky",2,2);
        AddNightProp(new(59,31),1303,"The funeral standard bearer",2,2);
        AddNightProp(new(75,44),1300,"The gate beneath the black water",3,2);
        AddNightProp(new(15,47),1303,"The drowned bell keeper",2,2);
        AddNightProp(new(20,43),1301,"A broken funerary star",1,2);
        AddNightProp(new(28,49),1303,"The nameless candle bearer",2,1);
        AddNightProp(new(37,45),1301,"A sunless votive",1,2);
        AddNightProp(new(48,49),1300,"The fallen procession arch",2,2);
        AddNightProp(new(55,18),1303,"An astronomer turned from dawn",2,2);
        AddNightProp(new(65,32),1301,"The ferryman's extinguished star",1,2);
        AddNightProp(new(80,51),1303,"The keeper of the last landing",2,2);
        // Memory sites also place a one-tile prop under the same name.
        NightMemory("nocturne-pilgrim-vow","A pilgrim's last vow",new Tile(18,32),"We carried candles down these steps for the king's long life. The water rose, the bells drowned, and still we were told to descend. No one was permitted to turn a light toward home.");
        NightMemory("nocturne-empty-procession","The empty procession",new Tile(38,31),"A line of hollow crowns is carved along the stone. Beneath them, another hand has scratched: He buried every possible heir before he buried the morning.");
    }
    private void BuildHollowCrown()
    {
        // Unlike the Sunken Processional, these islands are plain ellipses, and no NightShore pass
        // follows.
        foreach (var (cx,cy,rx,ry) in new[]{(9,15,7,5),(24,11,9,6),(42,17,9,7),(63,12,10,6),(19,32,8,8),(34,39,8,7),(18,51,8,6),(47,52,9,5),(58,34,10,8),(69,46,8,7)}) NightIsland(cx,cy,rx,ry,false);
        NightWalk(1.9,Up,new(15,13),new(24,11),new(34,12),new(42,17),new(53,13),new(63,12));
        NightWalk(1.9,new(9,15),new(12,25),new(19,32),new(28,32),new(34,39),new(44,36),new(58,34),HollowCrownDescent);
        NightWalk(1.6,new(19,32),new(13,42),new(18,51),new(31,54),new(47,52),new(59,50),HollowCrownDescent);
        NightWalk(1.7,new(42,17),new(39,27),new(34,39));
        NightWalk(1.8,new(63,12),new(69,22),new(65,28),new(58,34));
        // Each center becomes a 3×3 wall block; it is placed after carving so it stays wall even
        // where islands or walks had turned it to floor.
        foreach (var (cx,cy) in new[]{(24,10),(20,32),(43,17),(58,34),(47,51)}) for (int dy=-1;dy<=1;dy++) for (int dx=-1;dx<=1;dx++) Tiles[cx+dx,cy+dy]=Ground.Wall;
        Rooms.AddRange(new[]{
            new DungeonRoom("The wardens' descent",1,6,16,19,9),
            new DungeonRoom("The gallery of forsaken heirs",15,3,35,23,9),
            new DungeonRoom("The oathkeepers' vigil",51,3,26,23,9),
            new DungeonRoom("The cloister of ashless urns",7,24,37,37,9),
            new DungeonRoom("The court beneath the court",43,25,34,36,9)});
        // Mirrors the exit pair of the Sunken Processional: that depth's ProcessionalDescent lands
        // here on Up, and this Up leads back to ProcessionalDescent.
        Exits[Up]=new(SunkenProcessional,ProcessionalDescent); Exits[HollowCrownDescent]=new(19,Up);
        Tiles[Up.X,Up.Y]=Ground.Up; Tiles[HollowCrownDescent.X,HollowCrownDescent.Y]=Ground.Down;
        AddNightProp(new(25,14),1303,"The heir whose name was erased",2,2);
        AddNightProp(new(40,12),1300,"The royal ossuary arch",3,2);
        AddNightProp(new(60,8),1301,"The sentries' last star",3,2);
        AddNightProp(new(14,31),1303,"An oathkeeper kneeling forever",2,2);
        AddNightProp(new(16,47),1302,"The empty seat of the first heir",3,2);
        AddNightProp(new(33,35),1300,"The broken cloister doorway",3,2);
        AddNightProp(new(49,48),1303,"The unburied royal herald",2,2);
        AddNightProp(new(64,43),1300,"The arch of the final audience",3,2);
        AddNightProp(new(17,36),1303,"The kneeling keeper of names",2,2);
        AddNightProp(new(22,28),1301,"A star sealed above an empty urn",1,2);
        AddNightProp(new(20,54),1303,"The heir's forgotten herald",2,2);
        AddNightProp(new(33,43),1301,"A royal vigil light, long extinguished",1,2);
        AddNightProp(new(52,32),1300,"The divided court's arch",2,2);
        AddNightProp(new(65,36),1303,"The sworn keeper of the descent",2,2);
        NightMemory("nocturne-heirs-lament","The heirs' lament",new Tile(27,9),"Every carved face has been struck from this family stone. Only the king remains. The inscription promises that his children will inherit the dawn; a later chisel has changed inherit to guard.");
        NightMemory("nocturne-last-oath","The last royal oath",new Tile(61,37),"Beyond this court, the royal guard still hears its master's breathing. Their oath was to stand until sunrise. Here, that vow has become a sentence without an end.");
    }
    private void NightShore()
    {
        List<Tile> shores=[];
        // The two-tile margin keeps every tile of the 5×5 window (offsets -2..2) inside the grid.
        for (int y=2;y<Height-2;y++) for (int x=2;x<Width-2;x++)
            if (At(new(x,y))==Ground.Wall && Enumerable.Range(-2,5).Any(dx=>Enumerable.Range(-2,5).Any(dy=>At(new(x+dx,y+dy))==Ground.Floor))) shores.Add(new(x,y));
        foreach (Tile t in shores) Tiles[t.X,t.Y]=Ground.FoulWater;
    }

    /// <summary>
    /// Registers the story text for this depth and puts a 1×1 floor prop at the same tile with the
    /// same name and id.
    /// </summary>
    private void NightMemory(string id,string name,Tile at,string text)
    { StorySites.Add(new(id,name,Depth,at,text,1303)); Props.Add(new(at,1303,name,Ground.Floor,1,1)); }

    private void PopulateNocturneMiddleDepth()
    {
        // Hand-placed target sites; any depth other than SunkenProcessional uses the second list.
        Tile[] sites=Depth==SunkenProcessional ?
        [new(17,22),new(22,30),new(13,35),new(12,47),new(21,48),new(30,50),new(38,46),new(47,52),new(55,49),new(28,24),new(30,13),new(37,14),new(45,12),new(52,19),new(56,12),new(63,15),new(72,17),new(77,25),new(70,31),new(61,30),new(64,37),new(54,36),new(37,27),new(40,34),new(40,40),new(67,44),new(73,52),new(81,42)] :
        [new(19,13),new(28,9),new(35,13),new(42,22),new(48,16),new(57,12),new(64,16),new(70,21),new(65,28),new(14,26),new(16,33),new(24,35),new(30,32),new(33,41),new(38,36),new(40,28),new(47,36),new(55,29),new(61,34),new(57,39),new(13,43),new(16,53),new(24,51),new(32,54),new(43,52),new(50,54),new(58,50),new(64,45),new(72,39),new(72,51)];
        string[] archetypes=["shadehound","hollowknight","gloomweaver","duskmaw"];
        // Only floor tiles at least two tiles from the border can host a spawn.
        Tile[] candidates=Enumerable.Range(2,Width-4).SelectMany(x=>Enumerable.Range(2,Height-4).Select(y=>new Tile(x,y))).Where(t=>At(t)==Ground.Floor).ToArray();
        for (int i=0;i<sites.Length;i++)
        {
            // For each target, takes the nearest floor tile that is not theme-occupied, is at
            // least 7 from every exit and at least 3 from every existing mob home; ties break by
            // lower Y, then lower X.
            Tile site=candidates.Where(t=>!ThemeOccupied(t) && Exits.Keys.All(e=>CampaignWorld.Distance(t,e)>=7) && Mobs.All(m=>CampaignWorld.Distance(m.Home,t)>=3)).OrderBy(t=>CampaignWorld.Distance(t,sites[i])).ThenBy(t=>t.Y).ThenBy(t=>t.X).FirstOrDefault();
            // A target is skipped when no tile qualifies or the best one lies more than 7 away, so
            // fewer creatures than sites can appear.
            if (site==default || CampaignWorld.Distance(site,sites[i])>7) continue;
            // `is` binds tighter than `&&`, so this reads Depth==HollowCrown && (i is 5 or
            // IgnarethBase).
            bool guard=Depth==HollowCrown && i is 5 or IgnarethBase;
            // Non-guards cycle through the four archetypes by index; for example i=6 gives
            // archetypes[2], "gloomweaver".
            var creature=Spawn(guard?"hollowknight":archetypes[i%4],site.X,site.Y,Depth==SunkenProcessional?18:GreywindRegion,guard?"Hollow Crown oathkeeper":null,false,3);
            creature.NocturneRoyalGuard=guard;
            // Guards are spawned with their carried items and spawn loot emptied.
            if (guard) { creature.Carried.Clear(); creature.SpawnLoot.Clear(); }
        }
    }

    public Tile NocturneArrival(Tile previous)
    {
        // Keeps the previous tile when the region is not dark or that tile is still open.
        if (!DarkLand || Open(previous)) return previous;
        // Otherwise picks the nearest open floor tile with no living mob and no resident on it,
        // breaking ties by Y then X; DarkEntry is returned when no tile qualifies.
        return Enumerable.Range(1,Width-2).SelectMany(x=>Enumerable.Range(1,Height-2).Select(y=>new Tile(x,y))).Where(t=>Open(t) && At(t)==Ground.Floor && !Mobs.Any(m=>m.Alive && m.Occupies(t)) && !Residents.Any(n=>n.Position==t)).OrderBy(t=>CampaignWorld.Distance(previous,t)).ThenBy(t=>t.Y).ThenBy(t=>t.X).FirstOrDefault(DarkEntry);
    }

    /// <summary>
    /// Revises previously generated Nocturne content deterministically; each revision step runs only once.
    /// </summary>
    public void RefreshNocturneEndgame()
    {
        if (!DarkLand) return;
        // The counter is set only after both calls return, so a throw in either leaves revision 0
        // and both run again on the next call.
        if (nocturneEndgameRevision < 1)
        {
            ShapeNocturneEndgame();
            PopulateNocturneEndgame();
            nocturneEndgameRevision = 1;
        }
        if (nocturneEndgameRevision < 2)
        {
            // Re-points depth 18's EclipseGate and depth 19's Up to the stair tiles of the two
            // middle depths.
            if (Depth == 18) Exits[EclipseGate] = new(SunkenProcessional, Up);
            if (Depth == 19) Exits[Up] = new(HollowCrown, HollowCrownDescent);
            // Mobs chasing through a rewritten exit get their pursuit depth updated to that exit's
            // new region.
            foreach (var mob in Mobs)
                if (mob.PursuitExit is { } exit && Exits.TryGetValue(exit, out var archived)) mob.PursuitDepth = archived.Region;
            nocturneEndgameRevision = 2;
        }
        // Runs on every call, unlike the revision steps above.
        foreach (var mob in Mobs) { mob.RefreshNocturneBalance(); mob.RefreshNocturneProgression(); }
    }

    private void NightIsland(double cx, double cy, double rx, double ry, bool broken = true)
    {
        // The bounding box extends two tiles before and three after the radii, which covers the
        // broken edge at up to 1.16 times the radius; it is clamped to stay one tile inside the
        // border.
        for (int y=Math.Max(1,(int)(cy-ry-2)); y<Math.Min(Height-1,cy+ry+3); y++)
            for (int x=Math.Max(1,(int)(cx-rx-2)); x<Math.Min(Width-1,cx+rx+3); x++)
            {
                // Angle of the tile in coordinates scaled by the radii, so the wobble follows the
                // ellipse.
                double angle=Math.Atan2((y-cy)/ry,(x-cx)/rx);
                // Broken outlines vary the radius by at most ±0.16 (0.10 + 0.06); cx and cy shift
                // the phase so islands of the same size differ.
                double limit=broken?1+0.10*Math.Sin(angle*3+cx*0.07)+0.06*Math.Cos(angle*5+cy*0.11):1;
                // Only ever sets floor and never clears it, so overlapping islands and walks
                // merge.
                if (Math.Pow((x-cx)/rx,2)+Math.Pow((y-cy)/ry,2)<=limit*limit) Tiles[x,y]=Ground.Floor;
            }
    }

    /// <summary>
    /// Follows a Catmull-Rom curve between ruined platforms instead of connecting rings with straight bridges.
    /// </summary>
    private void NightWalk(double width, params Tile[] points)
    {
        for (int segment=0; segment<points.Length-1; segment++)
        {
            // At the ends, the missing neighbours repeat the endpoint, so the first and last
            // segments still have four control points.
            Tile p0=points[Math.Max(0,segment-1)], p1=points[segment], p2=points[segment+1], p3=points[Math.Min(points.Length-1,segment+2)];
            // Samples scale with segment length (at least 12), and i runs to samples inclusive; a
            // distance of 8 gives 33 stamps, keeping consecutive discs overlapping.
            int samples=Math.Max(12,CampaignWorld.Distance(p1,p2)*4);
            for (int i=0; i<=samples; i++)
            {
                double t=i/(double)samples, t2=t*t, t3=t2*t;
                // Catmull-Rom basis: t=0 yields b and t=1 yields c, so the path passes through
                // every listed point.
                double Curve(double a,double b,double c,double d) => 0.5*(2*b+(-a+c)*t+(2*a-5*b+4*c-d)*t2+(-a+3*b-3*c+d)*t3);
                // Each sample stamps an unbroken disc of radius width, which sets the corridor
                // thickness.
                NightIsland(Curve(p0.X,p1.X,p2.X,p3.X), Curve(p0.Y,p1.Y,p2.Y,p3.Y), width, width, false);
            }
        }
    }
}
