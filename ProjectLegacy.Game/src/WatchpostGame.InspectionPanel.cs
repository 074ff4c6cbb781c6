/*
 * Drives the "selected target" panel for whatever the player has picked: a corner-bracket marker
 * on the map, a sidebar card describing the target, and the handling of clicks on that card. Every
 * part reads the same selection state (selectedKind plus the matching resident, player, creature
 * id, guard or pet) and does nothing useful unless InspectionTile yields a tile. DrawTargetPanel
 * works out the label for the TargetAction button. ClickInspectionPanel sends a click on that
 * button to ActivateInspectionTarget, whose branches mirror the panel's cases. Failed attempts
 * either set frontError for display or call Reject.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    private void ActivateInspectionTarget()
    {
        CampaignWorld world = campaign;
        // If the target has no inspection tile, clicking the action does nothing at all, and no
        // error message is set either.
        if (InspectionTile() is not { } target) return;
        if (selectedKind == SelectedKind.Resident && selectedResident is { } chosen)
        {
            if (world.WithinServiceRange(chosen))
            {
                // The two practice roles are checked before the generic interaction, so they never
                // open the normal resident dialogue.
                if (chosen.Role == "knight-practice-dummy") world.PracticeDummy();
                else if (chosen.Role == "rogue-practice-lockbox") world.PracticeLockbox();
                else InteractCampaign(chosen);
            }
            else if (chosen.Service == Service.Vault)
            {
                // Candidate approach tiles are the tiles just above each vault face that lie
                // inside the map and are plain ground. Unoccupied tiles are tried before occupied
                // ones. The loop stops at the first tile where both selecting and confirming the
                // move succeed.
                foreach (var front in world.Map.VaultFace(chosen).Select(t => t.Above()).Where(front => world.Map.Inside(front) && world.Map.At(front) == Ground.Ground)
                    .OrderBy(front => world.Map.At(front) == Ground.Ground ? 0 : 1).ThenBy(front => world.Map.Occupied(front) ? 1 : 0))
                    if (world.SelectMove(front) && world.ConfirmMove())
                    {
                        // Range is checked again after the move; if the hero still is not close
                        // enough, the method returns quietly and does not set an error.
                        if (world.WithinServiceRange(chosen)) InteractCampaign(chosen);
                        // Returning here keeps the "approaches are occupied" message below from
                        // replacing a successful move.
                        return;
                    }
                // This line is reached only when no candidate tile led to a confirmed move,
                // including the case where the filter left no candidates.
                frontError = "The vault approaches are occupied. Wait for a free section.";
            }
            else frontError = "Move closer to " + chosen.Name + ".";
        }
        else if (selectedKind == SelectedKind.Player && InspectedPlayer() is {Spirit:true} lost)
        {
            // A warmed Dawn's Reprieve orb is used before a held Resurrect spell; a fallen player
            // is only ever revived, never attacked.
            if (world.WarmedOrb == "orb-dawns-reprieve") world.UseResurrectionOrb(selectedPlayer);
            else if (world.Held?.Id == "cleric-resurrect") world.UseOnPlayer("cleric-resurrect", selectedPlayer);
            else frontError = "Prepare Resurrect or Dawn's Reprieve to call this soul back.";
        }
        else if (selectedKind == SelectedKind.Player && selectedPlayer != world.Hero.Name && world.Map.InSparringRoom(world.Position) && world.Map.InSparringRoom(target))
        {
            // Sparring needs the target to be someone other than the hero, with both the hero's
            // position and the target tile inside a sparring room.
            if (!world.AttackPlayer(selectedPlayer)) Reject();
        }
        else if (selectedKind == SelectedKind.Creature)
        {
            // The creature is looked up again by id; First throws if no mob with that id remains
            // on the map.
            Creature creature = world.Map.Mobs.First(m => m.Id == selectedCreatureId);
            // For multi-tile creatures the attack aims at the visible footprint tile nearest the
            // hero. For example, a 2x2 creature with two of its tiles visible is hit on whichever
            // of those two is closer. First throws if none of its tiles are visible.
            Tile attackTile = creature.Footprint(null).Where(world.Visible.Contains)
                .OrderBy(t => CampaignWorld.Distance(world.Position, t)).First();
            if (!world.Attack(attackTile)) Reject();
        }
        else if (selectedKind == SelectedKind.Object)
        {
            // A story site takes precedence over a door or an exit on the same tile.
            if (world.StorySiteAt(target) is { } landmark) { ExamineLandmark(landmark); return; }
            var ground = world.Map.At(target);
            if (ground is Ground.DoorClosed or Ground.DoorOpen)
            {
                if (!world.ToggleDoor(target)) Reject();
            }
            else if (world.Map.Exits.ContainsKey(target))
            {
                // The stair and the current depth are stored before any movement, so they are
                // already recorded while the hero walks toward the stair.
                pendingStair = target; pendingStairRegion = world.Depth;
                // When the hero already stands on the stair and the world is ready, travel happens
                // at once and the pending stair is cleared; otherwise a move toward it is started.
                if (world.Position == target && world.Ready) { world.Travel(); pendingStair = null; }
                else if (world.SelectMove(target)) world.ConfirmMove();
            }
        }
    }

    /// <summary>
    /// Returns true when the click was consumed. The spellbook button works from any sidebar tab;
    /// every other control here responds only on tab 1, and each is tested in order.
    /// </summary>
    private bool ClickInspectionPanel(Point point)
    {
        if (SpellbookButton.Contains(point))
        {
            modal = "spellbook";
            bookScrollPicker = false;
            assignmentCursor = null;
            // If the cursor holds a scroll item, the book opens on page BookAbilities().Length /
            // 8, using integer division. For example, 19 abilities gives page 2.
            bookPage = cursorItem is not null && Catalog.Items[cursorItem.Id].Slot == "Scroll"
                ? BookAbilities().Length / 8 : 0;
            selectedBookSpell = -1;
            return true;
        }
        if (sidebarTab != 1) return false;
        if (ShowTargetInvite && TargetInvite.Contains(point))
        {
            // The click is consumed even when inviting is not allowed, so it does not fall through
            // to other handlers.
            if (CanTargetInvite) campaign.PartyAction("invite", selectedPlayer);
            return true;
        }
        // The conversation button counts only while a resident is selected and still has an
        // inspection tile.
        if (TargetConversation.Contains(point) && InspectionTile().HasValue && selectedKind == SelectedKind.Resident
            && selectedResident is { } resident)
        {
            if (campaign.WithinServiceRange(resident)) OpenResidentConversation(resident);
            else frontError = "Move closer to talk.";
            return true;
        }
        if (TargetAction.Contains(point))
        {
            ActivateInspectionTarget();
            return true;
        }
        // The loop index is cast directly to CompanionOrder, so button i sends order i; the labels
        // drawn in DrawTargetPanel use the same 0–2 order.
        if (selectedKind == SelectedKind.Pet) for (int i = 0; i < 3; i++)
        {
            if (PetOrderButton(i).Contains(point)) { campaign.CommandPet((CompanionOrder)i); return true; }
        }
        return false;
    }

    private void DrawInspectionMarker()
    {
        if (InspectionTile() is not { } tile) return;
        // For a vault resident, the marker is fitted to a prop whose Art equals 603 and that
        // contains the resident's position; otherwise it frames the target alone.
        var largeVaultDoor = selectedKind == SelectedKind.Resident && selectedResident is {Service:Service.Vault}
            ? campaign.Map.Props.FirstOrDefault(prop => prop.Art == 603 && prop.Contains(selectedResident.Position)) : null;
        tile = largeVaultDoor?.Position ?? tile;
        Point p = CampaignPoint(tile);
        // The marker's height is the creature size (1 for anything else). Its width is the prop's
        // width when a prop was found, or the size otherwise.
        int size = selectedKind == SelectedKind.Creature ? campaign.Map.Mobs.First(m => m.Id == selectedCreatureId).Size : 1;
        Color color = selectedKind == SelectedKind.Creature ? gold : Color.MediumAquamarine;
        int width = largeVaultDoor?.Width ?? size;
        // Brackets are inset 7 pixels from the outer edges. A prop 3 tiles wide spans from p.X + 7
        // to p.X + 3 * TileSize - 7.
        int left=p.X + 7, right=p.X + width * TileSize - 7, top=p.Y + 7, bottom=p.Y + size * TileSize - 7;
        foreach (Point corner in new[] {new Point(left,top),new Point(right,top),new Point(left,bottom),new Point(right,bottom)})
        {
            // Each corner is mapped to the tile under it, and corners over unseen tiles are
            // skipped, so a partly visible target shows only its visible brackets.
            Tile cornerTile = new(tile.X + (corner.X==left ? 0 : width-1), tile.Y + (corner.Y==top ? 0 : size-1));
            if (!campaign.Visible.Contains(cornerTile)) continue;
            // Each bracket arm is 12 pixels long and points inward from its corner.
            DrawLine(corner.ToVector2(), new(corner.X + (corner.X==left?12:-12), corner.Y), color, 2);
            DrawLine(corner.ToVector2(), new(corner.X, corner.Y + (corner.Y==top?12:-12)), color, 2);
        }
    }

    /// <summary>
    /// Each selection branch draws its own portrait and details and fills in name, position and
    /// action. The shared tail then prints those values and shows the action button only when
    /// action is not empty.
    /// </summary>
    private void DrawTargetPanel()
    {
        CampaignWorld world = campaign;
        Text("SELECTED TARGET", 840, 554, gold, .85f);
        if (InspectionTile() is not { } tile)
        {
            WrappedText(selectedKind == SelectedKind.None ? "Click a visible person, creature or object to inspect it." : "Your selected target is no longer in sight.",
                840, 604, 43, 25);
            Text("Selection alone never attacks.", 840, 718, muted, .8f);
            Text("Escape clears your selection.", 840, 750, muted, .75f);
            return;
        }
        string name = "", position = "", action = "";
        // This default adjacency check covers objects; for residents it is replaced by the
        // service-range test.
        bool adjacent = CampaignWorld.Distance(world.Position, tile) <= 1;
        if (selectedKind == SelectedKind.Resident && selectedResident is { } resident)
        {
            name = resident.Name;
            position = resident.Service == Service.Vault ? "Personal storage vault" : ResidentDescription(resident);
            if (resident.Service == Service.Vault) StandaloneArt("ignareth-bank-vault", new(846, 628, 340, TileSize));
            else if (resident.Role == "rogue-practice-lockbox") SkillArt("lockpick", new(846, 632, 86, TileSize));
            else if (resident.Role == "knight-practice-dummy") SkillArt("fistskill", new(846, 632, 86, TileSize));
            else DrawTownsperson(resident, Point.Zero, new Rectangle(846, 632, 86, TileSize));
            adjacent = world.WithinServiceRange(resident);
            // Practice targets always get a PRACTICE or MOVE CLOSER label. Healers and bankers
            // with nothing meaningful to say get an empty action, so no button is drawn. Vault
            // residents that are out of range show APPROACH VAULT.
            action = resident.Role is "knight-practice-dummy" or "rogue-practice-lockbox" ? (adjacent ? "PRACTICE" : "MOVE CLOSER")
                : (resident.Service is Service.Healer or Service.Banker) && !world.HasMeaningfulDialogue(resident) ? ""
                : adjacent ? ResidentAction(resident) : resident.Service == Service.Vault ? "APPROACH VAULT" : "MOVE CLOSER";
            // Healers, bankers and vaults never get the separate TALK button. Residents who give
            // any quest are labelled as offering work.
            if (resident.Service is not (Service.Healer or Service.Banker or Service.Vault) && world.HasMeaningfulDialogue(resident))
                Button(TargetConversation, QuestCatalog.All.Any(q => q.GivenBy(resident)) ? "ASK ABOUT WORK / TALK" : "TALK", selected: false, scale: .75f);
        }
        else if (selectedKind == SelectedKind.Player && InspectedPlayer() is { } peer)
        {
            name = peer.FullName;
            position = peer.Spirit ? "Friendly spirit · awaiting resurrection" : $"Level {peer.Level} · {Catalog.Class(peer.Class).Name}";
            if (peer.Spirit) DrawLingeringSpirit(new Rectangle(849, 626, 66, 88));
            else if (peer.Skin.Length > 0) DrawGmSkin(peer.Skin, new Rectangle(849, 626, 66, 88), peer.Facing, false);
            else DrawDressedCharacter(peer.Name == world.Hero.Name ? world.Hero : PeerHero(peer),
                new Rectangle(849, 626, 66, 88), peer.Facing, false);
            WrappedText(peer.Spirit ? "A soul awaits your call." : "Main hand: " + peer.MainHand, new Rectangle(940, 630, 265, 40), ink, .8f);
            WrappedText(peer.Spirit ? "Return them before they depart." : "Off hand: " + peer.OffHand, new Rectangle(940, 678, 265, 40), ink, .8f);
            // A spirit always shows the resurrection action, even inside a sparring room.
            if (peer.Spirit) action = "CALL SOUL BACK";
            else if (peer.Name != world.Hero.Name && world.Map.InSparringRoom(world.Position) && world.Map.InSparringRoom(peer.Position))
                action = "ATTACK · LETHAL SPARRING";
            else Text(peer.Name == world.Hero.Name ? "Your character" : "Fellow adventurer", 840, 782, muted, .8f);
            if (ShowTargetInvite)
            {
                // Label priority: an invite already sent, then permission to invite, then a full
                // group at four members, then the leader-only notice.
                Button(TargetInvite, OutgoingInvitationPending(selectedPlayer) ? "INVITE SENT" : CanTargetInvite ? "INVITE TO GROUP"
                    : partyView.Members.Length >= 4 ? "GROUP IS FULL" : "ONLY THE LEADER CAN INVITE", false, .76f);
                if (!CanTargetInvite) Fill(TargetInvite, Color.Black * .35f);
            }
        }
        else if (selectedKind == SelectedKind.Creature)
        {
            Creature creature = world.Map.Mobs.First(m => m.Id == selectedCreatureId);
            name = creature.Name;
            // Threat comes from the level gap. Hero 10 against creature 13 gives +3, "Very
            // dangerous". Against creature 8 it gives -2, still "Evenly matched". Against creature
            // 7 it gives -3, "Lower threat".
            int levelDifference = creature.Level - world.Hero.Level;
            string threat = levelDifference >= 5 ? "Overwhelming" : levelDifference >= 3 ? "Very dangerous" : levelDifference >= 1 ? "Challenging"
                : levelDifference >= -2 ? "Evenly matched" : "Lower threat";
            position = $"Level {creature.Level} · {threat}";
            DrawTargetCreature(creature, new Rectangle(846, 632, 96, TileSize));
            Text($"{creature.Health}/{creature.MaxHealth} health", 958, 626, ink, .78f);
            Text(creature.State.ToString(), 958, 654, muted, .75f);
            Text(creature.PoisonRemaining > 0 ? "Poisoned" : EncounterPressure.Guardian(creature) ? "Regenerating guardian" : "No visible effects",
                958, 681, creature.PoisonRemaining > 0 ? Color.YellowGreen : muted, .75f);
            action = "ATTACK";
        }
        else if (selectedKind == SelectedKind.Pet && world.Pet is { } pet)
        {
            name = pet.Name;
            position = "Bound companion";
            SkillArt("pet", new Rectangle(850, 634, 78, 78));
            Text($"{pet.Health} health · {pet.Remaining:0}s", 958, 628, ink, .8f);
            Text("Order: " + pet.Order, 958, 661, muted, .8f);
            Text("Attack uses your selected enemy.", 840, 746, muted, .74f);
            // The button matching the pet's current order is drawn selected.
            for (int i = 0; i < 3; i++)
                Button(PetOrderButton(i), new[] { "FOLLOW", "STAY", "ATTACK" }[i], pet.Order == (CompanionOrder)i, .75f);
        }
        else if (selectedKind == SelectedKind.Guard)
        {
            name = selectedGuard.Royal ? "Royal guard" : "Town guard";
            position = selectedGuard.Royal ? "Sentry of the royal court" : "Guardian of the settlement";
            if (selectedGuard.Royal) Illustration(RoyalArt(3), new Rectangle(852, 632, 70, TileSize), null, true);
            else DrawTownFigure(0, new Rectangle(852, 632, 70, TileSize));
            WrappedText("Keeps the streets safe and intercepts intruders.", 958, 623, 28, 24);
        }
        else
        {
            Ground ground = world.Map.At(tile);
            GroundLoot loot = world.Map.Loot.FirstOrDefault(l => l.Position == tile);
            StorySite landmark = world.StorySiteAt(tile);
            RopeLink rope = world.Map.RopeAt(tile);
            TravelLook travel = world.Map.Exits.ContainsKey(tile) ? WorldTravel.Describe(world.Map, tile) : null;
            bool caveEntrance = Region.MountainCaves.Any(c => c.fromRegion == world.Depth && c.from == tile);
            // Name priority is rope, story site, loot, exit name, cave entrance, door and veil.
            // Anything else falls back to "Stairs".
            name = rope is not null ? (rope.Ascending ? "Rope upwards" : "Rope downwards")
                : landmark?.Name ?? loot?.Label ?? (travel != null ? travel.Name : caveEntrance ? "Cave entrance" : ground is Ground.DoorClosed or Ground.DoorOpen ? "Door" : ground is Ground.Veil or Ground.Portal ? "Veil passage" : "Stairs");
            position = landmark is not null ? "A place with a story to uncover"
                : ground switch { Ground.DoorOpen => "Open passage", Ground.DoorClosed => "Closed · blocks passage and sight", _ => loot is not null ? "Dropped belongings" : "Travel to another region" };
            if (landmark is not null)
            {
                if (landmark.Id.StartsWith("pale-")) StandaloneArt("pale-treasure", new Rectangle(850, 632, TileSize, TileSize));
                else Illustration(ContentIllustrations.StoryLandmark(landmark.Id), new Rectangle(850, 632, TileSize, TileSize), null, true);
            }
            else if (rope is not null) StandaloneArt(rope.Ascending ? "ignareth-rope-wall" : "ignareth-rope-descent", new(850, 632, 110, TileSize));
            else if (ground is Ground.DoorClosed or Ground.DoorOpen)
                Illustration(new IllustrationCut("doors-v13", ground==Ground.DoorOpen ? 627 : 0,0,627,627,1254,1254), new(860, 630, 76, 84), null, true);
            else if (loot is not null) SkillArt("pack", new Rectangle(860, 634, 76, 76));
            else if (travel is not null) DrawWorldTravelPortrait(world.Map, tile, new Rectangle(850, 632, 110, 84));
            // Landmarks, doors and loot require adjacency before offering their action. Anything
            // else offers approach or travel regardless of distance.
            action = landmark is not null ? (adjacent ? "EXAMINE" : "MOVE CLOSER")
                : ground is Ground.DoorClosed or Ground.DoorOpen ? (adjacent ? "OPEN / CLOSE" : "MOVE CLOSER") : loot is not null ? (adjacent ? "OPEN LOOT" : "MOVE CLOSER") : $"APPROACH / TRAVEL";
            // Ropes override both the description and the action chosen above.
            if (rope is not null) { position = rope.Name; action = rope.Ascending ? "APPROACH / CLIMB UP" : "APPROACH / CLIMB DOWN"; }
            // Story sites whose ids start with "ignareth-" and end with "-cache" replace EXAMINE
            // with a lock-aware action: PICK LOCK when the tile is locked, SEARCH CHEST otherwise.
            if (landmark?.Id.StartsWith("ignareth-") == true && landmark.Id.EndsWith("-cache")) action = !adjacent ? "MOVE CLOSER" : world.Map.Locked(tile) ? "PICK LOCK" : "SEARCH CHEST";
        }
        WrappedText(name, new Rectangle(840, 582, 370, 46), ink, .9f);
        WrappedText(position, 840, 718, 45, 22);
        // MOVE CLOSER is drawn unhighlighted to set it apart from real actions.
        if (action.Length > 0) Button(TargetAction, action, selected: action != "MOVE CLOSER", scale: .85f);
    }

    private void OpenResidentConversation(Resident resident) => BeginConversation(resident);

    private void DrawTargetCreature(Creature creature, Rectangle box)
    {
        // Portrait sources are tried in order: boss portrait, content illustration, then atlas art
        // by kind. Unlisted kinds fall back to frame 5 of the actors atlas.
        if (DrawBossPortrait(creature, box)) return;
        if (Illustration(ContentIllustrations.Creature(creature.Kind), box, null, false)) return;
        if (creature.Kind is "rimedrake" or "icedragon") AtlasArt("dragons-v9",creature.Kind=="rimedrake"?0:1,2,1,box);
        else if (creature.Kind == "dragon") CArt("dragon-v2", box, 1f);
        else if (FrostIndex(creature.Kind) >= 0) DrawWinterCreature(FrostIndex(creature.Kind), box);
        else if (creature.Kind is "orc" or "hobgoblin" or "skeleton" or "bonearcher") DrawFactionFoe(creature.Kind, box);
        else if (creature.Kind is "bee" or "beetle") SkillArt(creature.Kind, box);
        else AtlasArt("actors-v2", creature.Kind switch{"wolf"=>10,"rat"=>11,"archer"=>6,"cultist"=>7,"golem"=>9,_=>5}, 4, 3, box);
    }

    private void DrawSpellbookShortcut()
    {
        Panel(SpellbookButton, gold);
        var b = SpellbookButton;
        // Heroes with a ranged slot see a class skill icon and the label SKILLS instead of the
        // book.
        if (campaign.Hero.HasRangedSlot)
            SkillArt(campaign.Hero.Class == Profession.Rogue ? "rogue-shadowstep" : "ma-stoneguard",
                new Rectangle(b.X + 12, b.Y + 5, 44, 44));
        else CArt("book-v9", new Rectangle(b.X + 5, b.Y + 9, 58, 36), 1f);
        Text(campaign.Hero.HasRangedSlot ? "SKILLS" : "BOOK", b.X + 8, b.Y + 53, gold, .65f);
    }

    /// <summary>
    /// Conversations are ordered by the id of their last message, newest first. A conversation with
    /// no messages counts as id 0 and sorts last.
    /// </summary>
    private string[] TellNames => tellConversations.OrderByDescending(p => p.Value.Messages.LastOrDefault()?.Id ?? 0).Select(p => p.Key).ToArray();
    private static Rectangle TellChatArea => new(90, 253, 610, 420);
    private static Rectangle TellScrollTrack => new(710, 273, 16, 380);
    // The final partial viewport remains exactly reachable: 21 rows visible
    // need one additional scroll step for a 22nd, not two.
    private static int TellMaxScroll(TellConversation c) => Math.Max(0, c.Rows.Count - TellVisibleRows);
}
