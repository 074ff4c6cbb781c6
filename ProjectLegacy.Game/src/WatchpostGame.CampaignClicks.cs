/*
 * Routes every mouse click in the campaign client, first by front screen (login, lobby, creation,
 * playing) and then, while playing, down a fixed priority ladder: overlays and social panels, open
 * modals, HUD buttons, sidebar tabs, ability slots, bag, and finally the map. The handlers share
 * UI state kept on the partial class: the `modal` string, `textFocus`, `sidebarTab`, the aiming
 * flags, `abilityCursor`, and the last clicked tile and time used for double-click detection.
 * Order matters because the first handler that reports a hit ends the click, so moving a check
 * changes which element wins where regions overlap. `CArt` draws a named texture, or a labelled
 * placeholder when none is loaded.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Takes the click point in screen coordinates and a running time in seconds, which both
    /// double-click checks compare against.
    /// </summary>
    private void CampaignClick(Point p, double seconds)
    {
        // While an online drain is requested, gameplay clicks are dropped before any other
        // handling.
        if (Online && front == FrontScreen.Playing && onlineCommands.DrainRequested) return;
        if (front == FrontScreen.Playing && ClickItemDisposal(p)) return;
        if (front == FrontScreen.Playing && modal == "" && ClickZoom(p)) return;

        if (front == FrontScreen.Login)
        {
            if (Online)
            {
                if (onlineUpdateRequired && DownloadClientBox.Contains(p))
                {
                    OpenClientDownload();
                    return;
                }
                // Clicking outside every text box clears focus. The EnterWorld and CreateHero
                // checks still run afterwards, independent of focus.
                textFocus = LoginAccount.Contains(p) ? "account" : LoginPassword.Contains(p) ? "password" : InvitationBox.Contains(p) ? "invitation" : "";
                if (EnterWorld.Contains(p)) SignInOnline();
                // CreateHero online only flips between sign-in and registration mode instead of
                // opening the creation screen.
                if (CreateHero.Contains(p)) onlineRegister = !onlineRegister;
            }
            else
            {
                textFocus = LoginAccount.Contains(p) ? "account" : LoginPassword.Contains(p) ? "password" : "";
                if (EnterWorld.Contains(p)) OpenLobby();
                if (CreateHero.Contains(p))
                {
                    front = FrontScreen.Creation;
                    textFocus = "name";
                    frontError = "";
                }
            }
            return;
        }
        if (front == FrontScreen.Lobby)
        {
            ClickLobby(p);
            return;
        }
        if (front == FrontScreen.Creation)
        {
            CreationClick(p);
            return;
        }

        var world = campaign;
        // The inspected spellbook entry survives only while the spellbook modal stays open.
        if (modal != "spellbook") inspectedBookAbility = null;
        RefreshFeedbackScope();

        // Dead-hero branch: only the tester menu, the first tab, social panels, chat and soul
        // release respond, and it always returns, so nothing below runs while health is zero or
        // less.
        if (world.Hero.Health <= 0)
        {
            if (CanOpenGmTools && TesterMenuButton.Contains(p))
            {
                modal = "tester";
                testerCategory = 7;
                return;
            }
            if (modal == "tester" && CanOpenGmTools) ClickTesterWindow(p);
            else if (CampaignTab(0).Contains(p))
            {
                sidebarTab = 4;
                textFocus = "";
            }
            else if (ClickFriends(p) || ClickWorldNotice(p) || ClickSocialBadge(p) || ClickTells(p) || ClickGroupSidebar(p)) return;
            else if (ChatBar.Contains(p)) textFocus = "chat";
            else if (SoulReleaseButton.Contains(p)) world.Respawn();
            return;
        }

        // Inside these modals the header buttons switch straight to another modal, instead of
        // going through `ModalClick`.
        if (modal is "character" or "inventory" or "spellbook" or "rings" or "belt" or "journal" or "history" or "settings")
        {
            if (RingsButton.Contains(p)) { modal = "rings"; textFocus = ""; return; }
            if (CharacterMenuButton.Contains(p)) { modal = "character"; textFocus = ""; return; }
            if (SettingsButton.Contains(p)) { modal = "settings"; textFocus = ""; return; }
            if (QuestButton.Contains(p)) { OpenJournal(); textFocus = ""; return; }
        }
        if (ClickItemDisposal(p)) return;
        // Unlike its neighbours, this does not return, so the same click also reaches the later
        // handlers and `ModalClick`.
        if (modal == "loot") ClickUnderfootLoot(p);
        if (ClickWorldNotice(p)) return;
        if (ClickSocialBadge(p)) return;
        if (ClickFriends(p) || ClickTells(p) || ClickPlayerTrade(p) || ClickGroupLoot(p) || ClickPartyModal(p) || ClickCoinModal(p)) return;
        if (TryCursorPlayerTrade(p) || ClickGroupSidebar(p)) return;
        if (ClickAdventureModal(p)) return;
        if (ClickCoinPurse(p)) return;
        if (ClickTravelEquipmentPanel(p)) return;
        if (ClickCursorInventory(p)) return;
        // Any modal still open at this point takes every remaining click, so the HUD and map below
        // are unreachable until it closes.
        if (modal != "")
        {
            ModalClick(p, seconds);
            return;
        }

        if (ClickGroupLootTab(p) || ClickPartyHud(p)) return;
        if (ChatBar.Contains(p)) { textFocus = "chat"; return; }
        if (ClickPetHud(p)) return;
        // Buff strip scroll arrows: the left one stops at 0, the right one only increments here.
        if (new Rectangle(832, 238, 20, 28).Contains(p)) { buffOffset = Math.Max(0, buffOffset - 1); return; }
        if (new Rectangle(956, 238, 20, 28).Contains(p)) { buffOffset++; return; }
        if (QuestButton.Contains(p)) { OpenJournal(); return; }
        if (RingsButton.Contains(p)) { modal = "rings"; return; }
        if (ExitWorldButton.Contains(p)) { OpenLobby(); return; }
        if (JourneyHudBounds.Contains(p)) { modal = "history"; historyOffset = 0; return; }
        if (TesterMenuButton.Contains(p) && CanOpenGmTools) { modal = "tester"; return; }
        if (CharacterMenuButton.Contains(p)) { modal = "character"; return; }
        if (SettingsButton.Contains(p)) { modal = "settings"; return; }
        if (new Rectangle(832, 92, 144, 140).Contains(p) || PrimaryHand.Contains(p) || SecondaryHand.Contains(p))
        {
            modal = "character";
            return;
        }

        if (world.Hero.Health == 0)
        {
            if (new Rectangle(260, 390, 300, 55).Contains(p)) world.Respawn();
            return;
        }

        // Tab 0 opens sidebar 4 and tab 2 opens the journal, both returning early. The array
        // therefore only matters for tab 1, which maps to 0, and tab 3, which maps to 3; the page
        // resets to 0 on every switch.
        for (int tab = 0; tab < 4; tab++)
        {
            if (!CampaignTab(tab).Contains(p)) continue;
            if (tab == 0)
            {
                sidebarTab = 4;
                textFocus = "";
                return;
            }
            if (tab == 2)
            {
                OpenJournal();
                return;
            }
            sidebarTab = new[] { 1, 0, -1, 3 }[tab];
            inventoryPage = 0;
            return;
        }
        if (ClickInspectionPanel(p)) return;
        if (ClickAetherControls(p, seconds)) return;

        // This key feeds the double-click tracker, so a double click needs the same target twice:
        // "held", "ability-i" for the first of slots 0–4 containing the point, or "other".
        string clickTarget = CampaignWarmedBox.Contains(p)
            ? "held"
            : Enumerable.Range(0, 5).Where(i => ActionSlot(i).Contains(p)).Select(i => "ability-" + i).FirstOrDefault() ?? "other";
        bool doubleClick = clickTracker.Register(clickTarget, seconds);
        if (CampaignWarmedBox.Contains(p))
        {
            // Double-clicking the warmed item arms it as the cast cursor, and the next map click
            // then targets with it.
            if (doubleClick && world.Held is { } held) abilityCursor = held.Id;
            return;
        }

        var abilities = VisibleAbilities();
        // A single click on a filled slot only selects the ability; a double click also activates
        // it.
        for (int slot = 0; slot < abilities.Length; slot++)
        {
            var ability = abilities[slot];
            if (ability != null && ActionSlot(slot).Contains(p))
            {
                selectedAbility = ability.Id;
                if (doubleClick) ActivateAbility(ability.Id);
                return;
            }
        }

        if (sidebarTab == 0 && new Rectangle(826, 804, 50, 25).Contains(p))
        {
            inventoryPage = Math.Max(0, inventoryPage - 1);
            return;
        }
        if (sidebarTab == 0 && new Rectangle(1185, 804, 50, 25).Contains(p))
        {
            // The bag paging buttons keep `inventoryPage` between 0 and `BagPages - 1`.
            inventoryPage = Math.Min(world.Hero.BagPages - 1, inventoryPage + 1);
            return;
        }
        if (UtilityButton(0).Contains(p)) { sidebarTab = 1; return; }
        if (UtilityButton(1).Contains(p)) { sidebarTab = 5; return; }
        if (UtilityButton(2).Contains(p)) { RequestRecall(-1); return; }
        // The three potion buttons sit 102 px apart, at x = 832, 934 and 1036, and map in order to
        // balm, tonic and draught.
        for (int potion = 0; potion < 3; potion++)
        {
            if (new Rectangle(832 + potion * 102, 484, 94, 47).Contains(p))
            {
                world.Drink(new[] { "balm", "tonic", "draught" }[potion]);
                return;
            }
        }
        if (sidebarTab == 3 && new Rectangle(838, 812, 370, 32).Contains(p))
        {
            modal = "atlas";
            return;
        }
        if (new Rectangle(1138, 484, 94, 47).Contains(p))
        {
            modal = "belt";
            serviceFeedback = "";
            return;
        }

        if (sidebarTab == 0)
        {
            // Eight slots per page, so the bag index is slot + page × 8; for example page 1, slot
            // 3 reads entry 11. Slots past the end of the displayed list are ignored.
            var slots = Adventurer.DisplaySlots(world.Hero.Bag);
            for (int slot = 0; slot < 8; slot++)
            {
                if (!CampaignSlot(slot).Contains(p) || slot + inventoryPage * 8 >= slots.Length) continue;
                string item = slots[slot + inventoryPage * 8].Key;
                // The catalog slot kind chooses the action. Any kind not listed here is equipped.
                string kind = Catalog.Items[item].Slot;
                if (kind == "Bag")
                {
                    modal = "character";
                    cursorFeedback = "Visit Edrin for backpack upgrade quests.";
                    return;
                }
                if (kind == "Scroll") { world.ReadScroll(item); return; }
                if (kind == "Lantern") { world.LightLantern(); return; }
                if (kind == "Consumable") { world.Drink(item); return; }
                world.Equip(item);
                return;
            }
        }

        if (ClickTargetPicker(p, seconds)) return;
        if (!mapBounds.Contains(p)) return;

        Tile tile = CampaignScreenTile(p);
        // While aiming, a map click spends the attack or orb. With the dawn's reprieve orb warmed,
        // a spirit peer on the tile is resurrected instead, and the selected player wins if
        // several stand there. On failure the aiming mode stays active.
        if (rangedAiming || orbAiming)
        {
            var spirit = onlinePeers
                .Where(peer => peer.Spirit && peer.Position == tile)
                .OrderByDescending(peer => peer.Name == selectedPlayer)
                .FirstOrDefault();
            bool used = rangedAiming
                ? world.RangedAttack(tile)
                : world.WarmedOrb == "orb-dawns-reprieve" && spirit != null ? world.UseResurrectionOrb(spirit.Name) : world.UseOrb(tile);
            if (used) orbAiming = rangedAiming = false;
            else Reject();
            return;
        }

        // With an armed ability, non-moving effects may target a peer on the tile, but
        // resurrection only targets spirits. The cursor clears only when the use succeeds. `First`
        // throws if the id is missing from the catalog.
        string? cast = abilityCursor;
        if (cast != null)
        {
            PlayerAppearance? peerTarget = null;
            if (!MovingAreas.IsMoving(Catalog.Abilities.First(a => a.Id == cast).Effect))
            {
                peerTarget = onlinePeers
                    .Where(peer => peer.Position == tile && (cast != "cleric-resurrect" || peer.Spirit))
                    .OrderByDescending(peer => peer.Name == selectedPlayer)
                    .FirstOrDefault();
            }
            bool used = peerTarget is not null ? world.UseOnPlayer(cast, peerTarget.Name) : world.UseAbility(cast, tile);
            if (used) abilityCursor = null;
            else Reject();
            return;
        }

        // First try selecting an object on the raw tile. Only a successful selection records the
        // tile and time here.
        bool quickRepeat = lastCampaignTile == tile && seconds - lastCampaignClick <= 0.45;
        if (SelectWorldObject(tile, quickRepeat))
        {
            lastCampaignTile = tile;
            lastCampaignClick = seconds;
            return;
        }

        // If nothing was selected, the tile may be replaced by a picked vault face, then by a
        // visible exit whose travel bounds contain the map point, but only while no resident or
        // enemy occupies the current tile.
        Point mapPoint = CampaignMapPoint(p);
        tile = PickVaultFace(mapPoint) ?? tile;
        foreach (Tile exit in world.Map.Exits.Keys.Where(world.Visible.Contains))
        {
            CampaignPoint(exit);
            if (WorldTravelBounds(world.Map, exit).Contains(mapPoint) && world.ResidentAt(tile) == null && world.EnemyAt(tile) == null)
            {
                tile = exit;
                break;
            }
        }

        // Same tile within 0.45 s counts as a double click. For example, clicks at 10.00 and 10.40
        // count, but 10.00 and 10.50 do not. The tile and time are stored before selection so the
        // next click compares against this one.
        bool doubleTile = lastCampaignTile == tile && seconds - lastCampaignClick <= 0.45;
        lastCampaignTile = tile;
        lastCampaignClick = seconds;
        if (SelectWorldObject(tile, doubleTile)) return;

        // A double click on a visible tile picks a lock, toggles a door, or heads for an exit.
        // These are checked in that order.
        if (doubleTile && world.Visible.Contains(tile))
        {
            if (world.Map.Locked(tile))
            {
                world.PickLock(tile);
                return;
            }
            if (world.Map.At(tile) is Ground.DoorClosed or Ground.DoorOpen)
            {
                world.ToggleDoor(tile);
                return;
            }
            if (world.Map.Exits.ContainsKey(tile))
            {
                // The stair and its region are remembered. If the hero already stands there and is
                // ready, travel happens at once; otherwise the hero walks there.
                pendingStair = tile;
                pendingStairRegion = world.Depth;
                if (world.Position == tile)
                {
                    if (world.Ready)
                    {
                        world.Travel();
                        pendingStair = null;
                    }
                    return;
                }
                if (world.SelectMove(tile)) world.ConfirmMove();
                return;
            }
        }
        // A single click on the exit the hero stands on does nothing, which leaves `pendingStair`
        // intact.
        if (!doubleTile && world.Map.Exits.ContainsKey(tile) && tile == world.Position) return;

        pendingStair = null;
        // Otherwise the first click selects a move and a double click confirms the selection
        // already made. Failures call `Reject`.
        if (doubleTile && world.Selection.HasValue)
        {
            if (!world.ConfirmMove()) Reject();
            return;
        }
        if (!world.SelectMove(tile)) Reject();
    }

    private void CreationClick(Point p)
    {
        // While the portrait designer is open, it receives every click on this screen.
        if (portraitDesignerOpen)
        {
            ClickPortraitDesigner(p);
            return;
        }
        if (new Rectangle(430, 704, 300, 42).Contains(p))
        {
            OpenPortraitDesigner();
            return;
        }
        if (CreationBack.Contains(p))
        {
            front = FrontScreen.Login;
            return;
        }
        textFocus = CreationName.Contains(p) ? "name" : CreationSurname.Contains(p) ? "surname" : "";
        if (new Rectangle(825, 710, 180, 42).Contains(p)) creationBody = 0;
        if (new Rectangle(1020, 710, 180, 42).Contains(p)) creationBody = 1;

        // The six class buttons and six stat rows share this index. Picking a class loads its
        // preset scores and resets the portrait. Each stat stays within 8–18, and no stat can rise
        // once the total reaches 72; for example, at a total of 72 any plus is ignored.
        for (int stat = 0; stat < 6; stat++)
        {
            if (CreationClass(stat).Contains(p))
            {
                creationClass = stat;
                creationScores = CharacterChoice.Preset((Profession)stat);
                creationPortrait = 0;
            }
            if (StatMinus(stat).Contains(p) && creationScores[stat] > 8) creationScores[stat]--;
            if (StatPlus(stat).Contains(p) && creationScores[stat] < 18 && creationScores.Sum() < 72) creationScores[stat]++;
        }
        for (int portrait = 0; portrait < 5; portrait++)
        {
            if (PortraitChoice(portrait).Contains(p)) creationPortrait = portrait;
        }

        // A validation message is shown on the front screen and the campaign does not start. Only
        // a valid choice is stored before `StartCampaign`.
        if (CreationStart.Contains(p))
        {
            var hero = new CharacterChoice(creationName, (Profession)creationClass, creationPortrait, creationScores, creationBody, creationProfileFace, creationProfileLook, creationSurname);
            string? error = hero.Validate();
            if (error != null)
            {
                frontError = error;
                return;
            }
            choice = hero;
            StartCampaign();
        }
    }

    /// <summary>
    /// Looks in `campaignArt` first, then `visualAssets`, and draws the texture tinted white scaled
    /// by alpha. Otherwise it draws a panel showing the key cut to `TesterPageSize` characters, and
    /// alpha is not applied to that fallback.
    /// </summary>
    private void CArt(string key, Rectangle r, float alpha = 1f)
    {
        if (campaignArt.TryGetValue(key, out var texture) || visualAssets.TryGetValue(key, out texture))
        {
            ReadableTexture(texture, r, null, Color.White * alpha);
            return;
        }
        Panel(r, null);
        Text(key.Length > TesterPageSize ? key.Substring(0, TesterPageSize) : key, r.X + 4, r.Y + r.Height / 2, muted, 0.55f);
    }
}
