/*
 * Draws the campaign map screen for the game class: a framed panel with the current room's name
 * and zoom controls, then a clipped map area painted in layers. The layers go ground tiles, tile
 * decorations, scenery passes, fog over unseen cells, exits, loot, residents, creatures, guards,
 * peers, the hero, route arrows and attack effects. Each tile pass walks the same grid of screen
 * cells and converts each cell to a world tile through CampaignCamera. It also has a homecoming
 * glow around the hero and a labelled bar helper for the sidebar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    private void DrawCampaignMap()
    {
        Panel(new Rectangle(40, 80, 736, 592));
        // RoomAt can return null, and then no title is shown. Names longer than 26 characters are
        // cut to 25 plus an ellipsis, so a 30-character name shows its first 25, while a
        // 26-character name stays whole.
        DungeonRoom? currentRoom = campaign.Map.RoomAt(campaign.Position);
        if (currentRoom is not null)
            Text(currentRoom.Name.Length > 26 ? currentRoom.Name[..25] + "…" : currentRoom.Name,
                340, 82, muted, .65f);
        DrawZoomControls();
        // Paired with EndMapClip below; every map layer is drawn between the two calls, and the
        // soul window comes after the clip ends.
        BeginMapClip();
        // The grid starts two cells above and left of the map origin and runs to row 8 and column
        // 10, which is 11 rows by 13 columns.
        for (int row = -2; row < 9; row++) for (int column = -2; column < 11; column++)
        {
            Tile tile = CampaignCamera.ToWorld(column * TileSize, row * TileSize);
            Rectangle bounds = new(Left + column * TileSize, Top + row * TileSize, TileSize, TileSize);
            // Cells off the map or not yet seen get no ground. They try an interior corner first,
            // then the Ignareth backdrop, and only if both return false a flat dark fill.
            if (!campaign.Map.Inside(tile) || !campaign.Visible.Contains(tile))
            {
                if (!DrawInteriorCorner(tile, bounds) && !DrawIgnarethBackdrop(campaign.Map, tile, bounds)) Fill(bounds, new(6, 10, 17));
                continue;
            }
            Ground ground = campaign.Map.At(tile);
            // At this depth the sanctuary art is used: Path picks variant 1, TownGrassBright 2,
            // TownDirt 3, and any other ground 0.
            if (campaign.Depth == TellVisibleRows)
            {
                int variant = ground == Ground.Path ? 1 : ground == Ground.TownDirt ? 3 : ground == Ground.TownGrassBright ? 2 : 0;
                SanctuaryArt(variant, bounds);
            }
            else if (campaign.Depth == 22 && ground == Ground.PrisonBars) DrawPrisonBars(bounds);
            else DrawModernGround(campaign.Map, tile, bounds, ground);
            // The dungeon floor under rock, boulders and doors applies only at depths 1 to 17,
            // minus 2, 4 to 6 and 14, and not on frost or mire maps. For example, depth 3 with
            // TallRock qualifies, but depth 5 does not.
            if (campaign.Depth > 0 && campaign.Depth < 18 && campaign.Depth is not 2 and not (>= 4 and <= 6) and not 14
                && !campaign.Map.FrostLand && !campaign.Map.MireLand && ground is Ground.TallRock or Ground.DarkBich or Ground.TallBoulder or Ground.DoorClosed or Ground.TownDoor)
                DrawDungeonFloor(campaign.Map, tile, bounds);
            // Drawn after the floor so the door sits on top of it.
            if (ground is Ground.DoorClosed or Ground.TownDoor) DrawFittedDoor(tile, bounds);
        }
        // This second pass runs after every ground tile is down. Art larger than its cell, like
        // the bone-drift landmark that starts 4 px left and 8 px above, is then not covered by
        // neighbouring ground.
        for (int row = -2; row < 9; row++) for (int column = -2; column < 11; column++)
        {
            Tile tile = CampaignCamera.ToWorld(column * TileSize, row * TileSize);
            if (!campaign.Visible.Contains(tile)) continue;
            Rectangle bounds = new(Left + column * TileSize, Top + row * TileSize, TileSize, TileSize);
            if (campaign.Map.At(tile) == Ground.TownLake && !campaign.Map.FrostLand) DrawWalkableWoodland(tile, bounds);
            if (campaign.Map.At(tile) == Ground.BoneDrift) AtlasArt("landmarks-v9", 4, 4, 2, new(bounds.X - 4, bounds.Y - 8, 88, 92));
            // The hash gives a fixed scatter of mire props that stays put from frame to frame.
            // Tile (13, 0) gives 221, and 221 % 13 is 0, so it gets a prop.
            if (campaign.Depth == 15 && !campaign.Map.InTown(tile) && campaign.Map.At(tile) == Ground.Grass && (tile.X * 17 + tile.Y * 31) % 13 == 0)
                Illustration(MireProp(0), new(bounds.X + 3, bounds.Y + 21, 70, 59));
        }
        DrawWaterMotion();
        DrawIgnarethWarnings();
        DrawNocturneWarnings();
        DrawLairDetails();
        DrawTownWorld();
        DrawGlacierWalls();
        DrawCampScenery();
        DrawSanctuary();
        // Unseen cells are repainted with the same fallback as the first pass, after the scenery
        // calls, so anything those calls drew over unseen cells is covered again.
        for (int row = -2; row < 9; row++) for (int column = -2; column < 11; column++)
        {
            Tile tile = CampaignCamera.ToWorld(column * TileSize, row * TileSize);
            if (campaign.Visible.Contains(tile)) continue;
            Rectangle fog = new(Left + column * TileSize, Top + row * TileSize, TileSize, TileSize);
            if (!DrawInteriorCorner(tile, fog) && !DrawIgnarethBackdrop(campaign.Map, tile, fog)) Fill(fog, new(6, 10, 17));
        }
        foreach (Tile source in campaign.Map.Exits.Keys.Where(campaign.Visible.Contains)) DrawWorldTravel(source);
        foreach (GroundLoot loot in campaign.Map.Loot.Where(loot => campaign.Visible.Contains(loot.Position)))
        {
            Point p = CampaignPoint(loot.Position);
            Halo(new(p.X + 40, p.Y + 40), 75, gold * .7f);
            DrawRemains(loot, p);
        }
        foreach (Resident resident in campaign.Map.Residents.Where(resident => campaign.Visible.Contains(resident.Position)))
            if (resident.Service != Service.Vault || !campaign.Map.Props.Any(prop => prop.Position == resident.Position) || CanSeeVaultFace(resident.Position))
            {
            Point p = CampaignPoint(resident.Position);
            // The flag is raised only around the sprite call and cleared before the attention
            // marker and name are drawn.
            readableActor = true;
            if (resident.Art == "jettison") CArt("malistre-v21", new(p.X + 6, p.Y - 32, 68, 110));
            else DrawTownsperson(resident, p);
            readableActor = false;
            DrawNpcAttention(resident, p);
            // The floating name appears only while the hero is at distance 1 or less.
            if (CampaignWorld.Distance(campaign.Position, resident.Position) <= 1) DrawFloatingName(resident.Name, p.X + 40, p.Y + 65, new(255, 224, 161));
        }
        DrawInspectionMarker();
        DrawChapterWorld();
        // The sort key puts lower and larger creatures later and every boss last, because of the
        // 10000 offset. A size-1 creature at Y 5 keys 123 and a size-2 one at Y 3 keys 239, so the
        // bigger one draws over it.
        foreach (Creature creature in campaign.Map.Mobs.Where(creature => campaign.Visible.Contains(creature.Position))
            .OrderBy(creature => creature.Position.Y + creature.Size * 118 + (creature.Boss ? 10000 : 0)))
        {
            Point bounds = CampaignPoint(creature.Position);
            // The page holds the non-boss creatures sharing this tile, so a boss gets slot -1.
            // With more than one, slot 0 shifts left 12, slot 1 right by TesterPageSize, slot 2 up
            // by TesterPageSize, and later slots stay put.
            Creature[] spritePage = campaign.Map.Mobs.Where(item => item.Position == creature.Position && !item.Boss).ToArray();
            int spriteSlot = Array.IndexOf(spritePage, creature);
            if (spritePage.Length > 1)
            {
                bounds.X += spriteSlot == 0 ? -12 : spriteSlot == 1 ? TesterPageSize : 0;
                bounds.Y -= spriteSlot == 2 ? TesterPageSize : 0;
            }
            // The atlas cell for the generic actor sheet; -1 means the kind has no cell there.
            int monster = creature.Kind switch
            {
                "bandit" => 5, "archer" => 6, "cultist" => 7, "skeleton" => 8, "golem" => 9, "wolf" => 10, "rat" => 11, _ => -1
            };
            readableActor = true;
            // The fallback art runs only when DrawLivingCreature returns false. Branches are tried
            // in order, and unknown kinds end on the dragon art.
            if (!DrawLivingCreature(creature, bounds))
            {
            if (creature.Kind is "rimedrake" or "icedragon")
                AtlasArt("dragons-v9", creature.Kind == "rimedrake" ? 0 : 1, 2, 1, new(bounds.X - 16, bounds.Y - 45, 192, 200));
            else if (FrostIndex(creature.Kind) is int winterIndex && winterIndex >= 0)
                DrawWinterCreature(winterIndex, new(bounds.X + 4, bounds.Y - 4, 72, 74));
            else if (creature.Kind is "bee" or "beetle")
                SkillArt(creature.Kind, new(bounds.X + 5, bounds.Y, 70, 70));
            else if (creature.Kind is "orc" or "hobgoblin" or "skeleton" or "bonearcher")
                DrawFactionFoe(creature.Kind, new(bounds.X + 4, bounds.Y - 4, 72, 74));
            else if (monster >= 0) AtlasArt("actors-v2", monster, 4, 3, new(bounds.X + 4, bounds.Y - 4, 72, 74));
            else CArt("dragon-v2", new(bounds.X - 12, bounds.Y - 25, 184, 180));
            }
            readableActor = false;
            // Only the first creature of a stack shows the count badge, for example "x3".
            if (spritePage.Length > 1 && spriteSlot == 0) Text("x" + spritePage.Length, bounds.X + 5, bounds.Y + 3, gold, .7f);
            // The health bar shows for a lone creature or the target. In a stack whose tile does
            // not hold the target, only the last slot shows it, because && binds tighter than ||.
            // The fill is Health/MaxHealth of the bar width, gold for the target.
            if (spritePage.Length == 1 || creature.Id == campaign.TargetId || campaign.Target?.Position != creature.Position && spriteSlot == spritePage.Length - 1)
            {
                int width = creature.Size * TileSize - 12, y = bounds.Y + creature.Size * TileSize - 14;
                Fill(new(bounds.X + 6, y, width, 9), Color.Black);
                Fill(new(bounds.X + 8, y + 2, (int)((width - 4) * creature.Health / creature.MaxHealth), 5), creature.Id == campaign.TargetId ? Color.Gold : Color.IndianRed);
            }
            if (creature.Id == campaign.TargetId) DrawLine(new(bounds.X + 8, bounds.Y + creature.Size * TileSize - 18), new(bounds.X + creature.Size * TileSize - 8, bounds.Y + creature.Size * TileSize - 18), gold, 2);
            // Bosses flash a 3x3 block of squares whose opacity swings between .10 and .26. Other
            // creatures get a single ring of radius 32 on the telegraphed tile.
            if (creature.IgnarethMarkers.Count == 0 && creature.State is Behavior.WindingUp or Behavior.Casting && campaign.Visible.Contains(creature.Telegraph))
            {
                Point tell = CampaignPoint(creature.Telegraph);
                if (creature.Boss)
                    for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                    {
                        Rectangle mark = new(tell.X + dx * TileSize + 2, tell.Y + dy * TileSize + 2, 76, 76);
                        Fill(mark, Color.OrangeRed * (.18f + .08f * MathF.Sin((float)uiTime * 8)));
                    }
                else Ring(new(tell.X + 40, tell.Y + 40), 32, Color.OrangeRed);
            }
        }
        foreach (TownGuard guard in campaign.Map.Guards.Where(guard => campaign.Visible.Contains(guard.Position)))
        {
            Point bounds = CampaignPoint(guard.Position);
            readableActor = true;
            if (guard.Royal) Illustration(RoyalArt(3), new(bounds.X + 7, bounds.Y - 24, 66, 98));
            else DrawTownFigure(0, new(bounds.X + 9, bounds.Y - 16, 62, 90));
            readableActor = false;
            // The guard bar treats 1400 as full health: 1400 fills 62 px and 700 fills 31.
            Fill(new(bounds.X + 9, bounds.Y + 69, (int)(62 * guard.Health / 1400d), 4), Color.MediumAquamarine);
        }
        DrawOnlinePeers();
        Point player = CampaignPoint(campaign.Position);
        // After the hero has landed on EffectTo, the sprite is slid from EffectFrom over 0.6 s
        // with a sine hop. With .3 s left, the phase is .5: halfway across and lifted the full 38
        // px.
        if (campaign.EffectKey == "jump-kick" && campaign.EffectRemaining > 0 && campaign.Position == campaign.EffectTo)
        {
            float phase = (float)Math.Clamp(1 - campaign.EffectRemaining / .6, 0, 1);
            Point start = CampaignPoint(campaign.EffectFrom);
            player = new((int)MathHelper.Lerp(start.X, player.X, phase), (int)(MathHelper.Lerp(start.Y, player.Y, phase) - MathF.Sin(phase * MathF.PI) * 38));
        }
        // The hero fades as homecoming runs down, with opacity remaining/4 clamped to .03–1; 2 s
        // left gives .5. Opacity is reset to 1 right after.
        actorOpacity = campaign.HomecomingRemaining > 0 ? Math.Clamp((float)campaign.HomecomingRemaining / 4, .03f, 1) : 1;
        if (campaign.AwaitingResurrection) DrawLingeringSpirit(new(player.X + 9, player.Y - 13, 62, 88));
        else DrawDressedHero(new(player.X + 10, player.Y, 60, 76), campaign.Facing);
        actorOpacity = 1f;
        DrawHomecoming(player, campaign.HomecomingRemaining);
        DrawSpeechBubble(campaign.Hero.Name, campaign.Position);
        if (campaign.Selection is Tile selection)
        {
            // One chevron is drawn at the centre of each tile after the first along the route.
            IReadOnlyList<Tile> route = campaign.Route(selection);
            for (int step = 1; step < route.Count; step++)
            {
                Point from = CampaignPoint(route[step - 1]), to = CampaignPoint(route[step]);
                Vector2 end = new(to.X + 40, to.Y + 40), direction = Vector2.Normalize(end - new Vector2(from.X + 40, from.Y + 40)), side = new(-direction.Y, direction.X);
                Color path = campaign.MovementReady ? gold : new Color(81, 168, 245);
                DrawLine(end - direction * 16, end + direction * 16, path, 4);
                DrawLine(end + direction * 16, end + direction * 2 + side * 10, path, 4);
                DrawLine(end + direction * 16, end + direction * 2 - side * 10, path, 4);
            }
        }
        DrawLivingAtmosphere();
        DrawIgnarethEmbers();
        // This generic effect is drawn only when none of the three specialised drawers handled it.
        if (campaign.EffectRemaining > 0 && !DrawReturningWeapon() && !DrawRangedProjectile() && !DrawChapterSpell())
        {
            Point from = CampaignPoint(campaign.EffectFrom), to = CampaignPoint(campaign.EffectTo);
            if (!campaign.EffectIsMagic)
            {
                // A melee slash sweeps 2 radians over 0.25 s as nine short segments, shading from
                // gold to white.
                float slash = 1 - (float)Math.Clamp(campaign.EffectRemaining / .25, 0, 1);
                Vector2 center = new(to.X + 40, to.Y + 40);
                for (int i = 0; i < 9; i++)
                {
                    float angle = -2.1f + slash * 2 + i * .08f;
                    DrawLine(center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 21,
                    center + new Vector2(MathF.Cos(angle + .12f), MathF.Sin(angle + .12f)) * 26,
                    Color.Lerp(gold, Color.White, i / 9f), 3);
                }
            }
            else
            {
                // Bolt progress is not clamped here. Each of the three trailing points is clamped
                // along from→to, spaced .09 behind the one before.
                float bolt = 1 - (float)(campaign.EffectRemaining / .7);
                Color spellColor = campaign.EffectIcon switch { "fire" => Color.OrangeRed, "ice" => Color.LightCyan, "mend" or "holy" => Color.LightGoldenrodYellow, _ => new(159,114,255) };
                for (int i = 0; i < 3; i++)
                {
                    Vector2 point = Vector2.Lerp(new(from.X + 40, from.Y + 40), new(to.X + 40, to.Y + 40), Math.Clamp(bolt - i * .09f, 0, 1));
                    Halo(point, 40, spellColor);
                    Ring(point, 5, Color.White, 1, 2);
                }
            }
        }
        DrawAreaAimPreview();
        EndMapClip();
        if (campaign.Hero.Health == 0) DrawSoulWindow();
    }
    /// <summary>
    /// The homecoming channel lasts 4 s: a golden ring closes in on the figure as the time runs
    /// down, over a growing glow, while motes rise from the tile. Nothing is drawn when no
    /// homecoming is under way.
    /// </summary>
    void DrawHomecoming(Point tile, double remaining)
    {
        if (remaining <= 0) return;
        // Progress is 0 with 4 s left and 1 at the end. With 1 s left it is .75, giving a halo
        // radius of 52.5 and a ring radius of 20.
        var progress = (float)Math.Clamp(1 - remaining / 4, 0, 1);
        var center = new Vector2(tile.X + 40, tile.Y + 40);
        Halo(center, 30 + 30 * progress, gold * (.2f + .3f * progress));
        Ring(center, 38 - 24 * progress, Color.LightGoldenrodYellow * .8f, 1 - progress, 2);
        for (int i = 0; i < 6; i++)
        {
            // Six motes sit 10 px apart, each offset by i/6 of a cycle. Each rises 70 px and fades
            // out about every 1.67 s.
            float rise = ((float)uiTime * .6f + i / 6f) % 1;
            Fill(new((int)center.X - 25 + i * 10, (int)(center.Y + 30 - rise * 70), 2, 3), Color.LightGoldenrodYellow * (1 - rise));
        }
    }
    /// <summary>
    /// Draws a labelled value/max bar in the sidebar with a fill 235 px wide, clamped to 0–1 of
    /// max.
    /// </summary>
    void CampaignBar(string name, double value, double max, int y, Color color, int recovery = 0)
    {
        Text(name, 990, y, muted, .6f);
        // The recovery hint shows only below max and is capped at the missing amount. Value 95,
        // max 100 and recovery 10 show "+5".
        if (recovery > 0 && value < max) Text("+" + Math.Min(recovery, (int)Math.Ceiling(max - value)), 1083, y, Color.MediumAquamarine, .6f);
        Text($"{(int)value}/{max:0}", 1125, y, ink, .65f);
        Fill(new(990, y + 20, 235, 11), Color.Black);
        Fill(new(990, y + 20, (int)(235 * Math.Clamp(value / max, 0, 1)), 11), color);
    }
}
