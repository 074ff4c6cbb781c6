/*
 * Runs the client's per-frame input and state update for the login, creation, lobby and in-play
 * screens. UpdateCampaign reads the keyboard and mouse and compares them with previousKeyboard and
 * previousMouse, which are stored at the end of the frame or before an early return, so each check
 * reacts only to a fresh press. It then routes those presses to text fields, modal toggles, hotbar
 * abilities, interactions and clicks. While playing, it advances the offline simulation and keeps
 * aiming, stair walking and the cursor consistent with the world. ActivateAbility,
 * InteractCampaign and OpenLoot carry out the chosen actions by writing the shared modal,
 * textFocus, frontError and cursor fields that later steps of the frame read.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using System.Diagnostics;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// The order of steps matters: later checks read the modal and textFocus values that earlier
    /// checks set in the same frame. The previous input states are replaced only at the end or just
    /// before an early return, so every edge test compares against the last handled frame.
    /// </summary>
    void UpdateCampaign(GameTime time)
    {
        SaveClientPreferences(false);
        // uiTime accumulates elapsed seconds and is used as a clock, for example as the
        // parchmentOpened stamp in InteractCampaign.
        uiTime += time.ElapsedGameTime.TotalSeconds;
        if (Online) UpdateOnline();
        // While online play has a drain requested, the frame only records input and returns, so
        // nothing is acted on. Storing the states keeps keys held through the drain from counting
        // as new presses once it ends.
        if (Online && front == FrontScreen.Playing && onlineCommands.DrainRequested)
        {
            previousKeyboard = Keyboard.GetState();
            previousMouse = Mouse.GetState();
            pointerPosition = CanvasPointer(previousMouse.X, previousMouse.Y);
            IsMouseVisible = true;
            return;
        }
        // The timestamp brackets only the soundscape update, so Measure adds its cost to
        // measuredAudio separately from simulation time.
        long phaseAudioStarted = Stopwatch.GetTimestamp();
        if (!bypassAudio && !bypassAmbience) UpdateRegionalSoundscape(time.ElapsedGameTime.TotalSeconds);
        Measure(measuredAudio, phaseAudioStarted);
        KeyboardState keyboard = Keyboard.GetState();
        // Paste responds to Ctrl+V or Shift+Insert, only on the frame V or Insert goes down.
        // Because && binds tighter than ||, it works on the login screen or with the tester modal
        // open and the announcement field focused.
        if (IsActive && (front == FrontScreen.Login || modal == "tester" && textFocus == "gmAnnouncement")
            && ((keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl))
                && keyboard.IsKeyDown(Keys.V) && !previousKeyboard.IsKeyDown(Keys.V)
                || (keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift))
                && keyboard.IsKeyDown(Keys.Insert) && !previousKeyboard.IsKeyDown(Keys.Insert)))
        {
            string clipboard = ClipboardText.Read();
            if (clipboard.Length > 0)
            {
                // Control characters are stripped so pasted newlines or tabs cannot enter
                // single-line fields. Each field is then cut to its limit; for example, a
                // 300-character paste into the announcement keeps the first 240.
                clipboard = new string(clipboard.Where(c => !char.IsControl(c)).ToArray());
                if (textFocus == "gmAnnouncement") gmAnnouncement = clipboard[..Math.Min(clipboard.Length, 240)];
                if (textFocus == "account") account = clipboard.Trim()[..Math.Min(clipboard.Trim().Length, 24)];
                if (textFocus == "password") password = clipboard[..Math.Min(clipboard.Length, 128)];
                // The invitation field takes a paste only while registering, matching the Tab
                // cycle that reaches it only in that mode.
                if (textFocus == "invitation" && onlineRegister) invitation = clipboard.Trim()[..Math.Min(clipboard.Trim().Length, 64)];
            }
        }
        MouseState mouse = Mouse.GetState();
        pointerPosition = CanvasPointer(mouse.X, mouse.Y);
        UpdateCursorInventory(keyboard, mouse);
        UpdateGroupScroll(mouse);
        UpdateTellScroll(mouse);
        if (modal != "rings") selectedPackRing = null;
        // The portrait designer takes the keyboard, so no text field keeps focus while it is open.
        if (portraitDesignerOpen) textFocus = "";

        // Zoom changes only when playing with no modal, no item on the cursor and the pointer over
        // the map. Math.Sign turns any wheel delta into one step, and the clamp holds the index in
        // 0..2, so scrolling up at index 2 stays at 2.
        if (front == FrontScreen.Playing && modal == "" && cursorItem is null && IsActive
            && mapBounds.Contains(pointerPosition) && mouse.ScrollWheelValue != previousMouse.ScrollWheelValue)
            worldZoomIndex = Math.Clamp(worldZoomIndex + Math.Sign(mouse.ScrollWheelValue - previousMouse.ScrollWheelValue), 0, 2);
        // Tester fields lose focus once the tester modal closes; otherwise enteringText below
        // would keep suppressing hotkeys.
        if (modal != "tester" && textFocus is "testerSearch" or "gmAnnouncement" or "gmMinutes") textFocus = "";
        // The first Enter focuses chat and a second Enter sends it; group chat sends in the same
        // way when it has focus.
        if (front == FrontScreen.Playing && modal == "" && IsActive && keyboard.IsKeyDown(Keys.Enter) && !previousKeyboard.IsKeyDown(Keys.Enter))
        {
            if (textFocus == "chat") SubmitChat();
            else if (textFocus == "groupChat") SubmitGroupChat();
            else textFocus = "chat";
        }
        if (front == FrontScreen.Playing && modal == "tells" && textFocus == "tellReply"
            && IsActive && keyboard.IsKeyDown(Keys.Enter) && !previousKeyboard.IsKeyDown(Keys.Enter)) SubmitTellReply();
        if (modal != "spellbook") inspectedBookAbility = null;
        RefreshFeedbackScope();
        // While typing, Press ignores every key except Tab, Escape and F10, so letters typed into
        // a field don't fire key bindings.
        bool enteringText = textFocus is "chat" or "tellReply" or "groupChat" or "partyName" or "friendName" or "coinQuantity" or "gmSummonName" or "staffAmount" or "dropQuantity"
            || (modal == "tester" && textFocus is "testerSearch" or "gmAnnouncement" or "gmMinutes");
        bool Press(Keys key) => (!enteringText || key is Keys.Tab or Keys.Escape or Keys.F10) && IsActive && keyboard.IsKeyDown(key) && !previousKeyboard.IsKeyDown(key);
        // This reads the keyboard directly instead of through Press, so Enter confirms a bank
        // quantity even while a text field holds focus.
        if (modal == "banker" && bankQuantitySource >= 0 && IsActive && keyboard.IsKeyDown(Keys.Enter) && !previousKeyboard.IsKeyDown(Keys.Enter))
            ConfirmBankQuantity();
        if (front == FrontScreen.Creation && portraitDesignerOpen && Press(Keys.Escape))
            portraitDesignerOpen = false;
        // Cancelling a deletion is refused while an online request is busy. Otherwise the
        // confirmation text, focus and error are cleared together.
        if (front == FrontScreen.Lobby && deletingCharacter && Press(Keys.Escape) && !onlineBusy)
        {
            deletingCharacter = false;
            deleteConfirmation = textFocus = frontError = "";
        }
        if (front == FrontScreen.Playing && campaign is not null)
        {
            ExercisePerformanceRun();
            UpdateConversationLease(campaign, time.ElapsedGameTime.TotalSeconds);
            long simulationStarted = Stopwatch.GetTimestamp();
            // The local world advances only offline. In a smoke test run with any of the three
            // listed arguments, it stays frozen.
            if (!Online && (!smokeTest || !Environment.GetCommandLineArgs().Any(a => a is "--campaign-melee" or "--campaign-effects" or "--campaign-targets")))
                campaign.Advance(time.ElapsedGameTime.TotalSeconds);
            Measure(measuredSimulation, simulationStarted);
            // A magic ability cursor is dropped as soon as that ability is no longer the held one.
            string? abilityId = abilityCursor; if (abilityId is not null && Catalog.Abilities.First(a => a.Id == abilityId).Magic && campaign.Held?.Id != abilityId) abilityCursor = null;
            if (orbAiming && (campaign.WarmedOrb is null || campaign.WarmedOrb != campaign.EquippedOrb)) orbAiming = false;
            if (rangedAiming && campaign.Hero.Gear.GetValueOrDefault("Ranged") is null) rangedAiming = false;
            // On death, every modal except tells, journal and friends closes, and any stair walk
            // or pending aim is abandoned.
            if (campaign.Hero.Health == 0)
            {
                if (modal is not ("tells" or "journal" or "friends")) modal = "";
                pendingStair = null;
                abilityCursor = null;
                rangedAiming = orbAiming = false;
            }
            // A pending stair is walked toward one move per frame while the world is ready. It is
            // dropped if the region changed, the move fails or the hero didn't move. For example,
            // if a wall keeps the hero on the same tile, the stair is cleared instead of retried
            // forever.
            if (pendingStair is Tile stair && campaign.Ready)
            {
                if (pendingStairRegion != campaign.Depth) pendingStair = null;
                else if (campaign.Position == stair)
                {
                    campaign.Travel();
                    pendingStair = null;
                }
                else
                {
                    Tile was = campaign.Position;
                    if (!campaign.SelectMove(stair) || !campaign.ConfirmMove() || campaign.Position == was) pendingStair = null;
                }
            }
            long phaseStarted = Stopwatch.GetTimestamp();
            if (!bypassAudio) CampaignAudio();
            Measure(measuredAudio, phaseStarted);
            // Remembering the serial makes each new bump play the rejection once, not every frame.
            if (campaign.BumpSerial != playedBumpSerial) { playedBumpSerial = campaign.BumpSerial; Reject(); }
            // The crosshair shows while aiming, and the wait arrow shows while a living hero
            // cannot move yet. SetCursor is called only when the wanted cursor changes.
            MouseCursor desired = AimingAction ? MouseCursor.Crosshair : !campaign.MovementReady && campaign.Hero.Health > 0
                ? MouseCursor.WaitArrow : MouseCursor.Arrow;
            if (desired != activeCursor)
            {
                Mouse.SetCursor(desired);
                activeCursor = desired;
            }
            // Reply opens a tell to the last sender only when no field is focused.
            if (Press(Bind("Reply")) && textFocus == "" && lastTellSender.Length > 0) PreparePrivateTell(lastTellSender);
            // Escape first closes an inspected spellbook entry and ends the frame, so the same
            // press cannot also close the modal; the input is stored so a held key is not pressed again.
            if (Press(Keys.Escape) && inspectedBookAbility is not null)
            {
                inspectedBookAbility = null;
                previousKeyboard = keyboard;
                previousMouse = mouse;
                return;
            }
            // Both flags are captured before Escape clears the targets, so the condition on the
            // hotkey block below still sees them. This keeps the same Escape press from also
            // closing a modal or cancelling a move.
            bool lanternRefillPending = lanternRefillTarget is not null;
            bool rareSalePending = rareSaleTarget is not null;
            if ((Press(Keys.Escape) && lanternRefillPending) || (Press(Keys.Escape) && rareSalePending))
            { lanternRefillTarget = null; rareSaleTarget = null; }
            if ((disposalItem is not null || lanternRefillPending || rareSalePending) && Press(Keys.Escape)) disposalItem = null;
            if (!smokeTest && campaign.Hero.Health > 0 && !(disposalItem is not null || lanternRefillPending || rareSalePending) && !CaptureBinding(keyboard))
            {
                if (Press(Keys.Escape))
                {
                    textFocus = "";
                    if (disposalItem is not null) disposalItem = null;
                    else if (!CancelCursorInventory())
                    {
                        // Escape unwinds one layer per press. The item on the cursor goes first;
                        // then the open modal closes, with tells going through CloseTells and
                        // coins returning to coinReturnModal. With no modal, it cancels aim,
                        // inspection and any queued move.
                        if (modal != "") { if (modal == "tells") CloseTells(); else if (modal == "coins") modal = coinReturnModal; else modal = ""; }
                        else { CancelActionAim(); ClearInspectionTarget(); campaign.CancelMove(); }
                    }
                }
                if (Press(Bind("Journal")))
                {
                    if (modal == "journal") modal = "";
                    else OpenJournal();
                }
                if (Press(Bind("Rings"))) modal = modal == "rings" ? "" : "rings";
                if (Press(Bind("Settings"))) modal = modal == "settings" ? "" : "settings";
                if (Press(Bind("Character"))) { modal = modal == "character" ? "" : "character"; textFocus = ""; }
                if (Press(Keys.F10) && CanOpenGmTools) { modal = modal == "tester" ? "" : "tester"; textFocus = ""; }
                // The Map key switches the sidebar to tab 3 whether it opens or closes the atlas.
                if (Press(Bind("Map"))) { sidebarTab = 3; modal = modal == "atlas" ? "" : "atlas"; }
                if (Press(Keys.V))
                {
                    mutedAudio = !mutedAudio;
                    // Muting also stops the chant instance if one exists; unmuting does not
                    // restart it.
                    if (mutedAudio) chant?.Stop();
                }
                if (modal == "")
                {
                    // With a resident or object selected and an inspection tile available,
                    // Interact acts on that target. Otherwise it falls back to general
                    // interaction. Both Press calls return the same answer within a frame.
                    if (Press(Bind("Interact")) && (selectedKind is SelectedKind.Resident or SelectedKind.Object)
                        && InspectionTile() is Tile target) ActivateInspectionTarget(); else if (Press(Bind("Interact"))) InteractCampaign();
                    if (Press(Bind("Loot"))) OpenLoot();
                    if (Press(Bind("Balm"))) campaign.Drink("balm");
                    if (Press(Bind("Tonic"))) campaign.Drink("tonic");
                    if (Press(Bind("Draught"))) campaign.Drink("draught");
                    if (Press(Bind("Warm")) && selectedAbility is { } warmedAbility) ActivateAbility(warmedAbility);
                    // Keys.D1 through D5 are consecutive, so D1 + number covers keys 1 to 5. The
                    // fifth key starts ranged aiming when the hero has a ranged slot; otherwise it
                    // uses that hotbar entry like the others. Empty or unlearned entries are null
                    // and do nothing.
                    for (int number = 0; number < 5; number++) if (Press(Keys.D1 + number))
                        {
                            if (number == 4 && campaign.Hero.HasRangedSlot)
                            {
                                rangedAiming = true;
                                orbAiming = false;
                                abilityCursor = null;
                            }
                            else if (VisibleAbilities().ElementAtOrDefault(number) is { } ability) ActivateAbility(ability.Id);
                        }
                }
            }
        }
        else if (activeCursor != MouseCursor.Arrow) { Mouse.SetCursor(MouseCursor.Arrow); activeCursor = MouseCursor.Arrow; }
        if (!smokeTest)
        {
            // Tab cycles the combat target and records it as the selection. The textFocus
            // assignment below also runs on the same press and clears focus while playing.
            if (Press(Keys.Tab) && campaign is { Hero.Health: > 0 } && front == FrontScreen.Playing && modal == "")
            { campaign.CycleTarget(); if (campaign.Target is { } target) { selectedCreatureId = target.Id; RememberSelection(SelectedKind.Creature, target.Position); } }
            // On the login screen, Tab moves account to password, then to invitation only when
            // registering online, and back to account. For example, from password while offline it
            // returns to account.
            if (Press(Keys.Tab) && !portraitDesignerOpen)
                textFocus = front == FrontScreen.Login
                    ? textFocus == "account" ? "password" : textFocus == "password" && Online && onlineRegister ? "invitation" : "account"
                    : front == FrontScreen.Creation ? "name" : front == FrontScreen.Lobby && deletingCharacter ? "deleteCharacter" : "";
            // The login fields are not in the enteringText list, so Enter still reaches Press
            // here.
            if (Press(Keys.Enter) && front == FrontScreen.Login) { if (Online) SignInOnline(); else OpenLobby(); }
            UpdateBankCoinCursor(mouse);
            // A released left button finishes a bank coin drag before any new press is handled.
            if (IsActive && mouse.LeftButton == ButtonState.Released && previousMouse.LeftButton == ButtonState.Pressed)
                FinishBankCoinDrag(pointerPosition);
            if (IsActive && mouse.LeftButton == ButtonState.Pressed && previousMouse.LeftButton == ButtonState.Released)
                CampaignClick(pointerPosition, time.TotalGameTime.TotalSeconds);
            // A right click is handled only for a living hero, and only when it did not just
            // cancel an item held on the cursor.
            if (IsActive && campaign is { Hero.Health: > 0 } && mouse.RightButton == ButtonState.Pressed && previousMouse.RightButton == ButtonState.Released && !CancelCursorInventory())
            {
                if (modal == "spellbook") InspectBookSpell(pointerPosition);
                if (disposalItem is not null)
                    disposalItem = null;
                else if (modal == "" && CampaignWarmedBox.Contains(pointerPosition) && campaign is not null) campaign.CancelWarmed();
                CancelActionAim(); campaign?.CancelMove();
                if (modal == "" && campaign is not null)
                    for (int hotbarIndex = 0; hotbarIndex < campaign.Hero.ShortcutCount; hotbarIndex++) if (ActionSlot(hotbarIndex).Contains(pointerPosition)) campaign.Hero.AssignAction(hotbarIndex, null);
                if ((modal == "" || CursorInventoryOpen) && campaign is not null)
                {
                    // On the map, a right click opens loot at the clicked tile. On pack tab 0, the
                    // slot index is inventoryPage * 8 + slot, so page 1, slot 3 is entry 11, and
                    // it is used only if it exists. Holding Shift picks one item up and asks to
                    // dispose of it instead of using it.
                    if (modal == "" && mapBounds.Contains(pointerPosition)) OpenLoot(CampaignScreenTile(pointerPosition));
                    else if (sidebarTab == 0)
                    {
                        var pack = Adventurer.DisplaySlots(campaign.Hero.Bag);
                        for (int slot = 0; slot < 8; slot++)
                        {
                            if (CampaignSlot(slot).Contains(pointerPosition) && inventoryPage * 8 + slot < pack.Length)
                            {
                                var entry = pack[inventoryPage * 8 + slot];
                                if (keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift))
                                {
                                    PickCursorItem(entry.Key, "pack", 1);
                                    RequestItemDisposal(false);
                                }
                                else UsePackItem(entry.Key);
                            }
                        }
                    }
                }
                clickTracker.Reset();
            }
        }
        IsMouseVisible = true;
        // Storing these states is what makes every Press and button edge check fire only once per
        // physical press.
        previousKeyboard = keyboard;
        previousMouse = mouse;
        Window.Title = "Zennevo: Echoes of the Veil";
        // Smoke test runs exit by themselves after the frame limit.
        if (smokeTest && frames >= SmokeFrameLimit) Exit();
    }

    /// <summary>The learned abilities placed in the hotbar.</summary>
    Ability[] VisibleAbilities() =>
        campaign is null
            ? []
            : campaign.Hero.ActionBar
                .Select(id => Catalog.Abilities.FirstOrDefault(ability => ability.Id == id && campaign.Hero.Learned.Contains(ability.Id)))
                .ToArray();

    /// <summary>Warms magic, uses self-range abilities immediately and enters range-tile selection for others.</summary>
    void ActivateAbility(string id)
    {
        if (campaign is not { } world)
        {
            return;
        }

        // Other aim modes are cleared and the ability is recorded as selected before the learned
        // check, so an unlearned ability still becomes the selection.
        rangedAiming = orbAiming = false;
        selectedAbility = id;
        Ability ability = Catalog.Abilities.First(candidate => candidate.Id == id);
        if (!world.Hero.Learned.Contains(id))
        {
            frontError = "Visit the trainer to learn this ability.";
            return;
        }
        if (ability.Magic)
        {
            // Magic is warmed rather than used; failure plays the rejection, and the tile cursor
            // is cleared either way.
            if (!world.Warm(id))
            {
                Reject();
            }
            abilityCursor = null;
        }
        else if (ability.Range == 0)
        {
            // A zero-range ability targets the selected player when a named player is selected,
            // and otherwise the hero's own tile.
            bool used = selectedKind == SelectedKind.Player && selectedPlayer.Length > 0
                ? world.UseOnPlayer(id, selectedPlayer)
                : world.UseAbility(id, world.Position);
            if (!used)
            {
                Reject();
            }
        }
        else
        {
            // An ability with range waits for a tile click; the cursor id is also what the frame
            // update checks each frame.
            abilityCursor = id;
        }
    }

    /// <summary>Serves a resident in range, or else examines a nearby site, travels, toggles an adjacent door or loots.</summary>
    void InteractCampaign(Resident? selected = null)
    {
        CampaignWorld world = campaign!;
        // An explicit resident wins; otherwise the first resident within service range is used.
        // Priority then falls to story sites, travel tiles, doors and finally loot.
        if ((selected ?? world.Map.Residents.FirstOrDefault(world.WithinServiceRange)) is { } resident)
        {
            conversationNpc = resident;
            serviceFeedback = frontError = "";
            buyPage = sellPage = tanningPage = 0;
            parchmentOpened = uiTime;
            // A healer acts at once with no modal.
            if (resident.Service == Service.Healer)
            {
                world.HealAtTown();
                return;
            }
            if (resident.Service is Service.Sage or Service.Citizen)
            { BeginConversation(resident); return; }
            // The modal key is the service name in lower case, so it must match the modal strings
            // checked elsewhere, such as "banker".
            modal = resident.Service.ToString().ToLowerInvariant();
            shopPage = 0;
            inventoryPage = 0;
            textFocus = "";
            return;
        }
        if (world.NearbyStorySite() is { } landmark)
        {
            ExamineLandmark(landmark);
            return;
        }
        if (world.Map.At(world.Position) is Ground.Stair or Ground.Gate or Ground.MindShrine or Ground.Up or Ground.Down or Ground.Portal)
        {
            world.Travel();
            return;
        }
        _ = world.Map.Tiles;
        // The 3x3 block around the hero, including the hero's own tile, is scanned row by row from
        // the top left, and only the first door found is toggled.
        for (int oy = -1; oy <= 1; oy++)
            for (int ox = -1; ox <= 1; ox++)
            {
                Tile door = new(world.Position.X + ox, world.Position.Y + oy);
                if (world.Map.At(door) is Ground.DoorClosed or Ground.DoorOpen)
                { world.ToggleDoor(door); return; }
            }
        OpenLoot();
    }

    void OpenLoot(Tile? clickedTile = null)
    {
        CampaignWorld world = campaign!;
        // The loot tile is the clicked tile if given. Failing that, it is the hero's tile when a
        // reachable pile lies there; otherwise it is null.
        lootWindowTile = clickedTile
            ?? (world.Map.Loot.Any(loot => loot.Position == world.Position && world.CanReachLoot(loot)) ? world.Position : null);
        var pile = UnderfootPiles().FirstOrDefault();
        if (pile is null)
        {
            // A clicked locked tile explains why nothing opened; any other miss gets the general
            // hint.
            frontError = clickedTile is { } putative && world.Map.Locked(putative)
                ? "Unlock this chest first."
                : "Nothing to loot underfoot or within reach. Move beside a corpse or dropped belongings.";
            return;
        }
        // The first pile becomes the selection, and the loot modal opens on its first shop and
        // inventory pages.
        selectedLoot = pile.Id;
        shopPage = 0;
        modal = "loot";
        inventoryPage = 0;
    }
}
