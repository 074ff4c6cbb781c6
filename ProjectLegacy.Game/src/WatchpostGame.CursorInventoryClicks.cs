/*
 * Handles an inventory item held on the mouse cursor: the footer controls for it, the routing of
 * clicks that pick up, place, re-count, use, drop or destroy it, and the outlines that preview
 * where it may go. ClickCursorInventory tests hit regions in a fixed priority order and returns as
 * soon as one matches. DrawCursorInventory asks campaign.InventoryPlacementError about each
 * candidate destination and caches the answers. The methods share cursorItem, cursorFeedback,
 * modal, cursorTargets, inventoryPage and sidebarTab. The footer button rectangles and belt pocket
 * geometry are hard-coded separately in the drawing and click code, so they must be changed
 * together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using XnaColor = Microsoft.Xna.Framework.Color;
namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// With nothing held, only a hint is drawn, and only on cursor tabs 0 and 2; with an item held,
    /// the footer shows its name, its quantity controls if it stacks, and the use, drop and destroy
    /// buttons.
    /// </summary>
    private void DrawCursorFooter()
    {
        if (cursorItem is null)
        {
            if (CursorTabIndex() is 0 or 2)
                Text("Click to pick up · Shift-click for one · Right-click / Esc cancels", 55, 718, muted, .8f);
        }
        else
        {
            Item selected = Catalog.Items[cursorItem.Id];
            Text(Catalog.Items[cursorItem.Id].Name, 55, 714, gold, .85f);
            if (selected.Stackable)
            {
                Text("Quantity: " + cursorItem.Count, 55, 747, ink, .85f);
                // These four rectangles are repeated as hit tests in ClickCursorInventory; moving
                // one here without moving it there breaks the click.
                Button(new(201, 740, 38, 31), "−", false, .8f);
                Button(new(246, 740, 38, 31), "+", false, .8f);
                Button(new(292, 740, 62, 31), "HALF", false, .72f);
                Button(new(362, 740, 56, 31), "ALL", false, .72f);
            }
            else Text("Right-click or Escape cancels", 55, 747, muted, .8f);
            // The label follows the same order of checks as UseCursorItem: Bag, then Ring, then
            // any slot that is a key of Hero.Gear, otherwise use or read.
            string miniUse = selected.Slot == "Bag" ? "OPEN BAG" : selected.Slot == "Ring" ? "SHOW FINGERS" : campaign.Hero.Gear.ContainsKey(selected.Slot) ? "SHOW EQUIPMENT" : "USE / READ";
            Button(CursorUse, miniUse, false, .73f);
            Button(CursorDrop, "DROP HERE", false, .73f);
            Button(CursorDestroy, "DESTROY", false, .73f);
        }
        // The feedback box takes one of three rectangles: full width with nothing held, a short
        // box in the character view, and a taller box otherwise.
        WrappedText(cursorFeedback,
            cursorItem is null ? new(55, 750, 710, 32) : modal == "character" ? new(432, 744, 332, 36) : new(432, 711, 332, 65),
            ink, .75f);
    }

    /// <summary>
    /// Returns true when the click was consumed here; the checks run in priority order, so an
    /// earlier region wins over a later one that overlaps it.
    /// </summary>
    private bool ClickCursorInventory(Point p)
    {
        if (front != FrontScreen.Playing || campaign is null) return false;
        // Lantern oil taken from the pack and dropped on utility button 1 asks for a refill; the
        // held item clears only if the request succeeds, but the click is consumed either way.
        if ((modal == "" || CursorInventoryOpen) && cursorItem is CursorItem held &&
            held.Id == "lantern-oil" && held.Source == "pack" && UtilityButton(1).Contains(p))
        {
            if (RequestLanternRefill()) cursorItem = null;
            return true;
        }
        if ((modal == "" || CursorInventoryOpen) && cursorItem != null && OrbButton.Contains(p))
        {
            PlaceCursorItem("gear:Orb", campaign.EquippedOrb);
            return true;
        }
        // While a placement sequence is pending, every later click is swallowed with a message, so
        // no new pick or place starts; only the lantern and orb shortcuts above still act.
        if (cursorPendingSequence != 0)
        {
            cursorFeedback = "Placing your belongings…";
            return true;
        }
        if (CursorInventoryOpen)
        {
            if (CursorClose.Contains(p)) { modal = ""; return true; }
            // Tabs 3 and 4 both open the character modal and differ only in the flags, e.g. i = 4
            // gives modal "character", cursorAttributes false, cursorSkills true.
            for (int i = 0; i < 5; i++) if (CursorTab(i).Contains(p))
            {
                modal = i switch {
                    0 => "character", 1 => "rings", 2 => "belt",
                    _ => "character" };
                cursorAttributes = i == 3;
                cursorSkills = i == 4;
                return true;
            }
            if (cursorItem is CursorItem gripped)
            {
                // Quantity controls are bounded by what the source really holds: with 7 available
                // and Count 3, minus gives 2 (never below 1), plus gives 4 (at most 7), HALF gives
                // 3 by integer division, ALL gives 7; with 1 available HALF still gives 1.
                int available = campaign.InventoryItemCount(gripped.Source, gripped.Id);
                if (Catalog.Items[gripped.Id].Stackable)
                {
                    if (new Rectangle(201, 740, 38, 31).Contains(p)) { cursorItem = gripped with { Count = Math.Max(1, gripped.Count - 1) }; return true; }
                    if (new Rectangle(246, 740, 38, 31).Contains(p)) { cursorItem = gripped with { Count = Math.Min(available, gripped.Count + 1) }; return true; }
                    if (new Rectangle(292, 740, 62, 31).Contains(p)) { cursorItem = gripped with { Count = Math.Max(1, available / 2) }; return true; }
                    if (new Rectangle(362, 740, 56, 31).Contains(p)) { cursorItem = gripped with { Count = available }; return true; }
                }
                if (CursorDrop.Contains(p)) { RequestItemDisposal(false); return true; }
                if (CursorDestroy.Contains(p)) { RequestItemDisposal(true); return true; }
                if (CursorUse.Contains(p)) { UseCursorItem(); return true; }
            }
            // The six attribute buttons are live only in the attributes view, and the loop index
            // is cast directly to the Attribute enum.
            if (modal == "character" && cursorAttributes)
                for (int attribute = 0; attribute < 6; attribute++)
                    if (AttributeIncreaseButton(attribute).Contains(p))
                    { campaign.Hero.AllocateStat((ProjectLegacy.Simulation.Campaign.Attribute)attribute); return true; }
            // Each cursor target carries its bounds, destination key and current occupant; holding
            // an item places it there, passing the occupant for a swap, and an empty hand picks
            // the occupant up. A click on an empty target with nothing held is still consumed.
            foreach (var target in cursorTargets)
                if (target.Item1.Contains(p))
                {
                    if (cursorItem != null) PlaceCursorItem(target.Item2, target.Item3);
                    else if (target.Item3 != null) PickCursorItem(target.Item3, target.Item2, target.Item4);
                    return true;
                }
            // Dropping on the character figure picks the slot itself: a ring goes to the first
            // empty ring index, and any other item goes to its gear slot only if that slot exists
            // and is empty; otherwise feedback explains why.
            if (modal is "character" or "inventory" && !cursorAttributes && !cursorSkills && cursorItem is CursorItem equipping &&
                new Rectangle(258, 315, 305, 320).Contains(p))
            {
                string slot = Catalog.Items[equipping.Id].Slot;
                if (slot == "Ring")
                {
                    int blank = Array.FindIndex(campaign.Hero.Rings, ring => ring is null);
                    if (blank >= 0) PlaceCursorItem($"ring:{blank}", null);
                    else cursorFeedback = "All ring slots are occupied. Click a specific slot to swap.";
                }
                else if (!campaign.Hero.Gear.ContainsKey(slot)) cursorFeedback = "This item cannot be equipped on your character.";
                else if (campaign.Hero.Gear[slot] != null) cursorFeedback = $"{slot} is occupied. Click that slot to swap.";
                else PlaceCursorItem($"gear:{slot}", null);
                return true;
            }
        }
        // The bag grid shows 8 display slots per page, so page 1 covers display slots 8 to 15; the
        // page arrows clamp to 0 and BagPages - 1.
        if ((CursorInventoryOpen || modal == "") && sidebarTab == 0)
        {
            if (new Rectangle(826, 804, 50, 25).Contains(p)) { inventoryPage = Math.Max(0, inventoryPage - 1); return true; }
            if (new Rectangle(1185, 804, 50, 25).Contains(p)) { inventoryPage = Math.Min(campaign.Hero.BagPages - 1, inventoryPage + 1); return true; }
            var visible = Adventurer.DisplaySlots(campaign.Hero.Bag).Skip(inventoryPage * 8).Take(8).ToArray();
            for (int i = 0; i < 8; i++) if (CampaignSlot(i).Contains(p))
            {
                // Slots past the end of the visible entries have a null id, so placing there
                // passes no occupant.
                string id = i < visible.Length ? visible[i].Key : null;
                if (cursorItem != null) PlaceCursorItem("pack", id);
                else if (id != null) PickCursorItem(id, "pack", visible[i].Value);
                return true;
            }
        }
        if (modal == "vault")
        {
            // Source 0 is the pack column and 1 is the vault column, 10 rows each; pages are
            // clamped before the entries are read so a row index never points past a shrunken
            // list.
            for (int source = 0; source < 2; source++)
            {
                ClampVaultPages(); KeyValuePair<string, int>[] entries = VaultEntries(source);
                for (int i = 0; i < 10; i++) if (TradeRow(source, i).Contains(p))
                {
                    if (cursorItem != null) PlaceCursorItem(source == 0 ? "pack" : "vault", i < entries.Length ? entries[i].Key : null);
                    else if (i < entries.Length) PickCursorItem(entries[i].Key, source == 0 ? "pack" : "vault", entries[i].Value);
                    return true;
                }
            }
        }
        if ((modal == "" || CursorInventoryOpen) && cursorItem is not null)
        {
            // Belt pockets sit at x = 832 + i * 102, so pocket 2 starts at 1036;
            // DrawCursorInventory uses the same formula.
            for (int i = 0; i < Adventurer.BeltKinds.Length; i++)
                if (new Rectangle(832 + i * 102, 484, 94, 47).Contains(p)) { PlaceCursorItem("belt:" + Adventurer.BeltKinds[i], null); return true; }
            if (PrimaryHand.Contains(p)) { PlaceCursorItem("gear:Main hand", campaign.Hero.Gear["Main hand"]); return true; }
            if (SecondaryHand.Contains(p)) { PlaceCursorItem("gear:Off hand", campaign.Hero.Gear["Off hand"]); return true; }
        }
        // With no modal open, clicking the map while holding an item drops it rather than
        // destroying it.
        if (cursorItem is not null && modal == "" && mapBounds.Contains(p)) { RequestItemDisposal(false); return true; }
        // When the inventory is open, any other click inside its panel is reported as handled even
        // though nothing changed.
        return CursorInventoryOpen && new Rectangle(40, 130, 744, 704).Contains(p);
    }

    /// <summary>
    /// Dispatches on the held item's slot; rings and equipment only open the matching view, and
    /// only items in the pack or a belt pocket can be consumed.
    /// </summary>
    private void UseCursorItem()
    {
        if (cursorItem is null || campaign is null) return;
        CursorItem held = cursorItem; Item selected = Catalog.Items[held.Id];
        if (selected.Slot is "Bag" && campaign.OwnsCarried(held.Id))
        { cursorFeedback = "Visit Edrin for backpack upgrade quests."; return; }
        if (selected.Slot == "Ring") { modal = "rings"; return; }
        if (campaign.Hero.Gear.ContainsKey(selected.Slot) && selected.Slot != "Bag")
        { modal = "character"; cursorAttributes = false; return; }
        if (held.Source != "pack" && !held.Source.StartsWith("belt:"))
        { cursorFeedback = "Move this item into your pack before using it."; return; }
        // Lantern oil is matched by id before any slot check; a Consumable is drunk only if the
        // slot matches, otherwise used is false.
        bool used = held.Id == "lantern-oil" ? RequestLanternRefill()
            : selected.Slot == "Scroll" ? campaign.ReadScroll(held.Id)
            : selected.Slot == "Lantern" ? campaign.LightLantern()
            : selected.Slot is "Consumable" && campaign.Drink(held.Id);
        // Success clears the cursor; on failure, usable kinds show the campaign's latest message,
        // or a fixed text if there is none.
        if (used) cursorItem = null;
        else cursorFeedback = selected.Slot is "Scroll" or "Consumable" or "Lantern"
            ? campaign.Messages.LastOrDefault() ?? "Cannot use that item."
            : "Place this item in its equipment slot or another inventory.";
    }
    private void DrawCursorInventory()
    {
        if (front != FrontScreen.Playing || campaign is null || cursorItem is not CursorItem held ||
            !Catalog.Items.TryGetValue(held.Id, out var info)) return;
        // Cached placement errors are discarded when the held item changes or 0.12 seconds of
        // uiTime pass, so state changes elsewhere show within that delay.
        if (cursorPreviewSelection != held || uiTime - cursorPreviewTime > .12)
        {
            cursorPlacementPreviews.Clear();
            cursorPreviewSelection = held;
            cursorPreviewTime = uiTime;
        }
        var targets = new List<(Rectangle,string,string,int)>();
        if (CursorInventoryOpen) targets.AddRange(cursorTargets);
        if (CursorInventoryOpen || modal == "")
            if (sidebarTab == 0)
            {
                var visible = Adventurer.DisplaySlots(campaign.Hero.Bag).Skip(inventoryPage * 8).Take(8).ToArray();
                for (int i = 0; i < 8; i++) { string id = i < visible.Length ? visible[i].Key : null;
                    // A bag slot holding a different Bag item becomes the destination "bag:" plus
                    // its id, putting the item into that bag rather than into the pack slot.
                    targets.Add((CampaignSlot(i), id != null && id != held.Id && Catalog.Items[id].Slot == "Bag" ? "bag:" + id : "pack", id, 0)); }
            }
        if (modal == "vault")
            for (int source = 0; source < 2; source++)
                { ClampVaultPages(); var entries = VaultEntries(source);
                    for (int i = 0; i < 10; i++) targets.Add((TradeRow(source, i), source == 0 ? "pack" : "vault", i < entries.Length ? entries[i].Key : null, 0)); }
        if (modal == "" || CursorInventoryOpen)
        {
            for (int i = 0; i < Adventurer.BeltKinds.Length; i++) targets.Add((new Rectangle(832 + i * 102, 484, 94, 47), "belt:" + Adventurer.BeltKinds[i], null, 0));
            targets.Add((PrimaryHand, "gear:Main hand", campaign.Hero.Gear["Main hand"], 1));
            targets.Add((SecondaryHand, "gear:Off hand", campaign.Hero.Gear["Off hand"], 1));
        }
        string hoverReason = "";
        foreach (var (bounds, destination, existingId, _) in targets)
        {
            // The key pairs destination and occupant, so the same destination with different
            // occupants is cached separately.
            string key = destination + "\n" + existingId;
            if (!cursorPlacementPreviews.TryGetValue(key, out string error))
            {
                // Moving an item into its own belt pocket from elsewhere is capped by the pocket's
                // remaining room; if that room is 0 or less, the pocket-full message is used
                // without asking the campaign.
                int count = destination == "belt:" + held.Id && held.Source != destination
                    ? Math.Min(held.Count, Adventurer.BeltStackLimit - campaign.Hero.Belt.GetValueOrDefault(held.Id)) : held.Count;
                cursorPlacementPreviews[key] = error = count <= 0 ? "That belt pocket is full."
                    : campaign.InventoryPlacementError(held.Id, count, held.Source, destination, existingId);
            }
            bool hovered = bounds.Contains(pointerPosition);
            // Valid destinations are always outlined in green, invalid ones only while hovered and
            // in red; ring destinations are drawn as circles, brighter and thicker when hovered.
            if (error.Length == 0 || hovered)
            {
                XnaColor color = error.Length == 0 ? new(124,216,153) : new(223,115,91);
                if (destination.StartsWith("ring:")) Ring(new(bounds.Center.X, bounds.Center.Y), 38, color * (hovered ? 1 : .65f), 1, hovered ? 3 : 1);
                else { Fill(new(bounds.X,bounds.Y,bounds.Width,2),color); Fill(new(bounds.X,bounds.Bottom-2,bounds.Width,2),color); Fill(new(bounds.X,bounds.Y,2,bounds.Height),color); Fill(new(bounds.Right-2,bounds.Y,2,bounds.Height),color); }
            }
            // If targets overlap, the last hovered one in list order supplies the reason shown.
            if (hovered) hoverReason = error;
        }
        if (hoverReason.Length > 0) { Panel(new(45,850,735,38)); Text(hoverReason,54,859,ink,.73f); }
        else if (modal == "vault") { Panel(new(155,751,550,40)); WrappedText("Click a row to place · Wheel adjusts quantity · Right-click cancels",new(165,757,530,30),ink,.7f); }
        // The held-item badge follows the pointer with a small offset and is clamped so it stays
        // on screen.
        int x = Math.Clamp(pointerPosition.X+17,0,1418-208), y = Math.Clamp(pointerPosition.Y+16,0,827);
        Panel(new(x,y,62,64), gold); SkillArt(info.Icon,new(x+5,y+3,52,48)); Text("×"+held.Count,x+7,y+45,XnaColor.White,.75f);
    }
}
