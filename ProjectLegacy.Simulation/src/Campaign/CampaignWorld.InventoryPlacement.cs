/*
 * Moves items between the hero's inventories and also runs rope climbs, the jump kick, resident
 * talk and wandering townsfolk. Every inventory location is a string: "pack", "vault", "ground",
 * or a prefix such as "bag:", "gear:", "ring:", "belt:" or "loot:" followed by an id.
 * TryInventoryLocation turns such a string into either a stack dictionary or a worn item.
 * PlaceInventoryItem first offers the request to Send, and otherwise calls PlanInventoryPlacement.
 * That method checks the move against working copies of every affected dictionary, the gear and
 * the rings, and hands back a commit action that writes the copies back. InventoryPlacementError
 * runs the same planning without committing.
 */
#pragma warning disable IDE0090
#pragma warning disable IDE0010

namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld
{
    /// <summary>
    /// Advances a rope climb by 0.05 on each call while ClimbingRope is true. Starting from 1.0,
    /// the hero arrives on the twentieth call. On arrival the hero and a living pet move to the
    /// rope's destination region.
    /// </summary>
    private void TickIgnarethClimb()
    {
        if (!ClimbingRope)
        {
            return;
        }

        var rope = Map.RopeAt(Position);
        // Any one of these conditions stops the climb. They include health at or below zero,
        // health below ropeClimbHealth, leaving the climb's region or anchor, a missing rope,
        // combat, pursuit and encumbrance.
        if (Hero.Health <= 0 || Hero.Health < ropeClimbHealth ||
            Depth != ropeClimbRegion || Position != ropeClimbAnchor ||
            rope is null || InCombat || RopePursued() || Encumbered)
        {
            // Only the remaining amount is reset. The hero's position is not changed.
            RopeClimbRemaining = 0;
            Log("Your climb is interrupted. You remain at the rope's anchor.");
            return;
        }

        RopeClimbRemaining = Math.Max(0, RopeClimbRemaining - 0.05);
        // The small tolerance absorbs floating-point residue, since twenty subtractions of 0.05
        // from 1.0 need not land exactly on zero.
        if (RopeClimbRemaining > 1e-5)
        {
            return;
        }

        RopeClimbRemaining = 0;
        // When RopeLanding gives no tile, the remaining amount is already zero, so the hero stays
        // at the anchor.
        if (RopeLanding(rope) is not Tile landing)
        {
            Log("The landing is blocked. You hold at the original anchor.");
            return;
        }

        Depth = rope.DestinationRegion;
        Position = landing;
        // The target and any pending move belong to the region being left, so they are cleared
        // before arrival.
        TargetId = null;
        CancelMove();
        var pet = Pet;
        // Dead pets stay behind. A living pet is moved to the new region and reset to following
        // with no ordered target.
        if (pet is { Health: > 0 })
        {
            pet.Region = Depth;
            pet.Position = RopePetLanding(Map, landing).Value;
            pet.Order = CompanionOrder.Follow;
            pet.OrderedTarget = null;
        }
        Cooldown = 0;
        Action = "Ready";
        UpdateVision(true);
        Log("Entered " + Map.Name + ". " +
            (Map.PaleGlacier
                ? "The rope creaks overhead in the deep cold."
                : "The mountain's heat follows you."));
    }

    public int InventoryPlacementSerial { get; private set; }

    /// <summary>
    /// An unavailable location counts as 0. A worn slot counts 1 only when it holds exactly this
    /// item, and a stack inventory returns its count or 0 if the item is absent.
    /// </summary>
    public int InventoryItemCount(string location, string item)
    {
        if (!TryInventoryLocation(location, out var inventory, out var worn, out _))
        {
            return 0;
        }
        return inventory is null
            ? worn == item ? 1 : 0
            : inventory.GetValueOrDefault(item);
    }

    /// <summary>
    /// Runs as a dry run. It returns the same message a real placement would give, or an empty
    /// string when the move is allowed, and drops the commit so no state changes.
    /// </summary>
    public string? InventoryPlacementError(string item, int count, string source, string destination,
        string? expectedDestination = null) =>
        PlanInventoryPlacement(item, count, source, destination, expectedDestination, out _);

    public bool PlaceInventoryItem(string item, int count, string source, string destination,
        string? expectedDestination = null)
    {
        // When Send reports true, the method returns true at once and none of the local planning
        // below runs.
        if (Send("PlaceInventoryItem", item, count, source, destination, expectedDestination))
        {
            return true;
        }
        var error = PlanInventoryPlacement(item, count, source, destination, expectedDestination, out var commit);
        if (error.Length > 0)
        {
            return Fail(error);
        }
        // Every path in PlanInventoryPlacement that returns an empty string also sets commit, so
        // the null-forgiving call holds here.
        commit!();
        if (source == "gear:Lantern" || destination == "gear:Lantern")
        {
            RestoreLantern(false);
        }
        // Rises by one after each locally committed placement. Comparing two readings shows
        // whether any placement happened in between.
        InventoryPlacementSerial++;
        // Only moves that touch a worn slot or a ring cost an action. Shuffling items between
        // pack, vault and belt is free here.
        if (source.StartsWith("gear:", StringComparison.Ordinal) ||
            destination.StartsWith("gear:", StringComparison.Ordinal) ||
            source.StartsWith("ring:", StringComparison.Ordinal) ||
            destination.StartsWith("ring:", StringComparison.Ordinal))
        {
            Spend("Equipping");
        }
        // A move out of a loot pile is logged through RecordLoot rather than with the generic
        // placement message.
        if (source.StartsWith("loot:", StringComparison.Ordinal))
        {
            RecordLoot(item, count, "loots", null);
        }
        else
        {
            // For example, a count of 3 logs "Placed <name> ×3.", while a count of 1 logs "Placed
            // <name>.".
            Log("Placed " + Catalog.Items[item].Name + (count > 1 ? $" ×{count}." : "."));
        }
        return true;
    }

    /// <summary>
    /// Resolves a location to a stack dictionary through inventory, or to a worn slot through worn.
    /// A worn slot can hold null when it is empty. On failure it returns false with the default
    /// message and both outputs set to null.
    /// </summary>
    private bool TryInventoryLocation(string location, out Dictionary<string, int>? inventory,
        out string? worn, out string error)
    {
        inventory = null;
        worn = null;
        error = "That inventory is unavailable.";
        // The pack is always available. Every other location goes through the switch.
        if (location is "pack")
        {
            inventory = Hero.Bag;
        }
        else switch (location)
        {
            // When no vault service is nearby, the guarded case fails and "vault" falls into
            // default. There it matches no prefix, so the location resolves to nothing.
            case "vault" when Nearby(Service.Vault) is not null:
                inventory = Hero.Vault;
                break;
            default:
            {
                if (location.StartsWith("bag:", StringComparison.Ordinal) &&
                    Containers.TryGetValue(location[4..], out var bag))
                {
                    // A bag id known to Containers still counts only if it can be reached by
                    // nesting from the pack, or from the vault when the vault is nearby.
                    if (!AccessibleInventoryBag(location[4..]))
                    {
                        break;
                    }
                    inventory = bag;
                }
                else if (location.StartsWith("gear:", StringComparison.Ordinal) &&
                    location != "gear:Ring" && Hero.Gear.TryGetValue(location[5..], out worn))
                {
                    error = "";
                    return true;
                }
                else if (location.StartsWith("ring:", StringComparison.Ordinal) &&
                    int.TryParse(location[5..], out var ring) && ring is >= 0 and < 10)
                {
                    worn = Hero.Rings[ring];
                    error = "";
                    return true;
                }
                else if (location.StartsWith("belt:", StringComparison.Ordinal) &&
                    Adventurer.BeltKinds.Contains(location[5..]))
                {
                    inventory = Hero.Belt;
                }
                else if (location.StartsWith("loot:", StringComparison.Ordinal) &&
                    int.TryParse(location[5..], out var pileId))
                {
                    // The pile must exist on the current map and pass CanReachLoot. Otherwise
                    // inventory stays null and the location fails.
                    inventory = Map.Loot.FirstOrDefault(p => p.Id == pileId && CanReachLoot(p))?.Items;
                }
                break;
            }
        }
        if (inventory is null)
        {
            return false;
        }
        error = "";
        return true;
    }

    /// <summary>
    /// Searches depth-first through container items, starting from the pack and then from the vault
    /// if it is nearby. Because &amp;&amp; binds tighter than ||, the vault is searched only when
    /// the pack search fails and the vault check passes. For example, a satchel in the pack that
    /// holds a pouch makes "bag:pouch" reachable.
    /// </summary>
    private bool AccessibleInventoryBag(string id)
    {
        var visited = new HashSet<string>();
        bool Search(Dictionary<string, int> inventory)
        {
            // Only keys the catalog marks as containers are followed. The keys are copied to an
            // array before any recursion.
            foreach (var item in inventory.Keys.Where(Catalog.IsContainer).ToArray())
            {
                // The visited set is shared by both searches. It stops a container that holds one
                // of its ancestors from recursing forever, and no id is examined twice.
                if (!visited.Add(item))
                {
                    continue;
                }
                if (item == id)
                {
                    return true;
                }
                if (Containers.TryGetValue(item, out var nested) && Search(nested))
                {
                    return true;
                }
            }
            return false;
        }
        return Search(Hero.Bag) || Nearby(Service.Vault) is not null && Search(Hero.Vault);
    }

    /// <summary>
    /// Validates a move and simulates it. It returns an empty string with commit set, or a message
    /// with commit left null. The checks run in a fixed order, so the first failing rule decides
    /// the message. Hero state is only read here; all changes go to copies that the commit writes
    /// back later.
    /// </summary>
    private string PlanInventoryPlacement(string itemId, int count, string source, string destination,
        string? expectedDestination, out Action? commit)
    {
        commit = null;
        if (Hero.Health <= 0)
        {
            return "You must be alive to move items.";
        }
        // An unknown item id or a count below 1 is refused. A non-stackable item must move as
        // exactly one.
        if (!Catalog.Items.TryGetValue(itemId, out var item) || count < 1 || (!item.Stackable && count != 1))
        {
            return "Choose a valid item quantity.";
        }
        // Items whose slot is "Bag" are refused here, and so is any "bag:" source or destination.
        if (item.Slot == "Bag" || source.StartsWith("bag:", StringComparison.Ordinal) ||
            destination.StartsWith("bag:", StringComparison.Ordinal))
        {
            return "You have one permanent backpack. Visit Edrin for upgrade quests.";
        }
        var looting = source.StartsWith("loot:", StringComparison.Ordinal);
        int claimPile = 0;
        // A claim blocks the move only while ClaimsUntil is still in the future and the claim
        // names someone other than the hero. An unclaimed item passes, and so does one claimed by
        // the hero.
        if (looting && int.TryParse(source[5..], out claimPile))
        {
            var claimedPile = Map.Loot.FirstOrDefault(p => p.Id == claimPile);
            if (claimedPile is not null && claimedPile.ClaimsUntil > DateTimeOffset.UtcNow &&
                claimedPile.ItemClaims.GetValueOrDefault(itemId) is { } owner && owner != Hero.Name)
            {
                return "That item is reserved for another party member or awaiting a roll.";
            }
        }
        // A locked tile at the hero's own position blocks any loot taken from it.
        if (looting && Map.Locked(Position))
        {
            return "Unlock this chest first.";
        }
        // Loot can only move into the pack.
        if (looting && destination != "pack")
        {
            return "Take ground loot into your pack first.";
        }
        if (!looting && InCombat)
        {
            // During combat, the only move allowed is an item with slot "Orb" going from the pack
            // to "gear:Orb" or back.
            if (item.Slot != "Orb" ||
                (source != "pack" || destination != "gear:Orb") && (source != "gear:Orb" || destination != "pack"))
            {
                return "Finish combat before rearranging equipment or supplies.";
            }
        }
        // Outside combat, any move other than looting needs the hero's action to be ready, unless
        // the hero is in a safe city.
        if (!looting && !Ready && !SafeCity)
        {
            return "Wait until your action is ready to move that item.";
        }
        if (!TryInventoryLocation(source, out var from, out var sourceWorn, out var sourceError))
        {
            return sourceError;
        }
        if (source.StartsWith("belt:", StringComparison.Ordinal) &&
            source[5..] != itemId)
        {
            return "That potion is not in this belt pocket.";
        }
        // A stack source offers its count. A worn source offers 1 only when it holds this exact
        // item. For example, asking for 5 from a stack of 3 is refused as stale.
        var available = from?.GetValueOrDefault(itemId) ?? (sourceWorn == itemId ? 1 : 0);
        if (available < count)
        {
            return "That item has moved or the stack has changed. Pick it up again.";
        }
        if (Imprisoned && itemId == "recall-ring" && destination.StartsWith("ring:", StringComparison.Ordinal))
        {
            return "Recall enchantments cannot be bound in prison.";
        }
        if (source.StartsWith("ring:", StringComparison.Ordinal) && itemId == "recall-ring")
        {
            return "Open RECALL to recall, or safely Unbind & Remove this ring.";
        }
        if (destination.StartsWith("loot:", StringComparison.Ordinal))
        {
            return "Use DROP HERE to create a ground pile.";
        }
        if (destination.StartsWith("belt:", StringComparison.Ordinal) &&
            destination[5..] != itemId)
        {
            return "This belt pocket only holds its matching potion.";
        }
        Dictionary<string, int>? to = null;
        string? worn = null;
        // A "ground" destination resolves to nothing, so both to and worn stay null. The item is
        // taken from the source, and this method places it nowhere.
        if (destination != "ground" &&
            !TryInventoryLocation(destination, out to, out worn, out var destinationError))
        {
            return destinationError;
        }
        // Moving a worn slot onto itself is refused. The same stack inventory on both ends is
        // handled below as a reorder.
        if (source == destination && from is null)
        {
            return "Choose a different slot.";
        }
        // A worn destination must still hold expectedDestination, which is null for an empty slot.
        // If the caller expected an empty slot but it now holds an item, the move is refused.
        if (to is null && destination != "ground" && worn != expectedDestination)
        {
            return "That equipment slot changed. Choose it again.";
        }
        // A recall ring in the destination slot cannot be displaced by a swap.
        if (worn == "recall-ring")
        {
            return "Use RECALL before replacing this ring; it cannot be swapped into a bag.";
        }

        // Each real dictionary is copied once, the first time it is touched, and all later edits
        // go to that copy. The copies are keyed by reference identity, so every belt location
        // shares one copy of Hero.Belt.
        var copies = new Dictionary<Dictionary<string, int>, Dictionary<string, int>>(ReferenceEqualityComparer.Instance);
        Dictionary<string, int> Copy(Dictionary<string, int> original) =>
            copies.TryGetValue(original, out var copy) ? copy : copies[original] = new(original);
        var gear = new Dictionary<string, string?>(Hero.Gear);
        var rings = Hero.Rings.ToArray();
        static int? Number(string location, string prefix) => location.StartsWith(prefix,
            StringComparison.Ordinal) && int.TryParse(location[prefix.Length..],
            out var value) ? value : null;
        // A "ring:" location writes the rings copy. Any other location is taken as "gear:" plus a
        // slot name, so "gear:Main hand" writes the "Main hand" slot.
        void SetSlot(string location, string? value)
        {
            if (Number(location, "ring:") is { } ring)
            {
                rings[ring] = value!;
            }
            else
            {
                gear[location[5..]] = value;
            }
        }
        // Stacks the item into the inventory's copy, or writes it into the worn slot when there is
        // no inventory. Every branch returns an empty string.
        string Put(string location, Dictionary<string, int>? inventory, string placed, int amount)
        {
            if (inventory is not null)
            {
                Adventurer.Add(Copy(inventory), placed, amount);
                return "";
            }
            SetSlot(location, placed);
            return "";
        }

        // A move within the same inventory is a reorder. Here expectedDestination is the item to
        // insert before, and null appends at the end. Count is ignored and the whole entry moves.
        // For example, with [a, b, c], moving c before a gives [c, a, b].
        if (source == destination && from is not null)
        {
            // Dropping an item onto itself commits an action that does nothing.
            if (expectedDestination == itemId)
            {
                commit = static () => { };
                return "";
            }
            var ordered = from.ToList();
            var moving = ordered.First(pair => pair.Key == itemId);
            ordered.Remove(moving);
            var insertAt = expectedDestination is null ? ordered.Count : ordered.FindIndex(pair => pair.Key == expectedDestination);
            // The expected neighbour is no longer in the inventory, so the order the caller saw
            // has changed.
            if (insertAt < 0)
            {
                return "That inventory changed. Choose a slot again.";
            }
            ordered.Insert(insertAt, moving);
            // The commit clears the live dictionary and re-adds the entries in their new order, so
            // the same dictionary object is kept.
            commit = () =>
            {
                from.Clear();
                foreach (var pair in ordered)
                {
                    from[pair.Key] = pair.Value;
                }
            };
            return "";
        }
        // Taking off the worn backpack pours the whole pack into that backpack's container. The
        // pack then holds only the backpack, and the Bag slot is emptied. For example, 3 used
        // slots poured into a container already using 2, with BagSlots of 6, gives 5, which fits.
        if (source == "gear:Bag")
        {
            if (destination != "pack")
            {
                return "Place the worn backpack in your pack first to close it safely.";
            }
            if (!Containers.TryGetValue(itemId, out var packContents))
            {
                return "This backpack has no container instance.";
            }
            var sourceAfter = Copy(packContents);
            foreach (var pair in Hero.Bag)
            {
                Adventurer.Add(sourceAfter, pair.Key, pair.Value);
            }
            if (Adventurer.UsedSlots(sourceAfter) > item.BagSlots)
            {
                return "The backpack cannot contain those items.";
            }
            var target = Copy(Hero.Bag);
            target.Clear();
            target[itemId] = 1;
            gear["Bag"] = null;
        }
        else
        {
            // The item is removed from the source stack copy, or the source slot is emptied.
            if (from is not null)
            {
                Adventurer.Remove(Copy(from), itemId, count);
            }
            else
            {
                SetSlot(source, null);
            }
            // A swap: the item displaced from the destination slot goes back to the source. For
            // example, a sword moved from the pack onto a main hand holding an axe sends the axe
            // into the pack.
            if (worn is not null)
            {
                SetSlot(destination, null);
                var error = Put(source, from, worn, 1);
                if (error.Length > 0)
                {
                    return error;
                }
            }
            if (destination != "ground")
            {
                var error = Put(destination, to, itemId, count);
                if (error.Length > 0)
                {
                    return error;
                }
            }
            // Equipping a backpack empties its container into the pack copy. The capacity check
            // below then uses the new bag's slot count for the pack.
            if (destination == "gear:Bag")
            {
                if (!Containers.TryGetValue(itemId, out var bag))
                {
                    return "This backpack has no container instance.";
                }
                var bagAfter = Copy(bag);
                var pack = Copy(Hero.Bag);
                foreach (var pair in bagAfter)
                {
                    Adventurer.Add(pack, pair.Key, pair.Value);
                }
                bagAfter.Clear();
            }
        }
        // The two-handed rule is checked on the gear as it would be after the move.
        var mainNow = gear["Main hand"];
        if (mainNow is not null && Catalog.Items[mainNow].TwoHanded && gear["Off hand"] is not null)
        {
            return "Remove your off-hand item before using a two-handed weapon.";
        }
        var newBagId = gear["Bag"];
        // With no worn bag, the pack holds 8 slots.
        var newBagSlots = newBagId is null ? 8 : Catalog.Items[newBagId].BagSlots;
        foreach (var pair in copies)
        {
            if (pair.Key == Hero.Belt)
            {
                // The belt is checked on its own terms: only belt potion kinds, at most
                // Adventurer.BeltStackLimit of each.
                if (pair.Value.Any(p => !Adventurer.BeltKinds.Contains(p.Key) || p.Value > Adventurer.BeltStackLimit))
                {
                    return "A belt pocket holds at most 10 matching potions.";
                }
                continue;
            }
            // Capacity comes from the new bag for the pack, VaultSlotLimit for the vault, and the
            // container item's BagSlots for a container. Anything else, such as a loot pile, is
            // unlimited.
            var capacity = pair.Key == Hero.Bag ? newBagSlots :
                pair.Key == Hero.Vault ? VaultSlotLimit :
                Containers.FirstOrDefault(p => p.Value == pair.Key).Key is { } id ? Catalog.Items[id].BagSlots :
                int.MaxValue;
            // A vault already over its limit can still be taken from, as long as its used slots do
            // not rise. For example, a vault using 12 of 10 slots that drops to 11 is allowed.
            var vaultOnlyReduction = pair.Key == Hero.Vault && pair.Key == from &&
                Adventurer.UsedSlots(pair.Value) <= Adventurer.UsedSlots(pair.Key);
            if (Adventurer.UsedSlots(pair.Value) > capacity && !vaultOnlyReduction)
            {
                return "The destination does not have enough space.";
            }
        }
        // Walks container nesting from every key in the changed inventories and from the new worn
        // bag, reading planned copies where they exist. An empty id, meaning no bag, or a
        // non-container stops the walk. A revisit counts as a cycle, and so does a chain of more
        // than nine containers.
        foreach (var ownerId in copies.Values.SelectMany(d => d.Keys)
            .Append(newBagId ?? ""))
        {
            bool HasCycle(string id, HashSet<string> visited, int depth)
            {
                if (id.Length == 0 || !Containers.TryGetValue(id, out var bag))
                {
                    return false;
                }
                if (depth > 8 || !visited.Add(id))
                {
                    return true;
                }
                var contents = copies.TryGetValue(bag, out var copied) ? copied : bag;
                return contents.Keys.Any(child => HasCycle(child, visited, depth + 1));
            }
            if (HasCycle(ownerId, [], 0))
            {
                return "A bag cannot contain itself or one of its parent bags.";
            }
        }
        // Writes each copy back into its original dictionary in place, then copies every gear slot
        // and ring back. Outside references to Hero.Bag and the other dictionaries therefore see
        // the result.
        commit = () =>
        {
            foreach (var pair in copies)
            {
                pair.Key.Clear();
                foreach (var entry in pair.Value)
                {
                    pair.Key[entry.Key] = entry.Value;
                }
            }
            foreach (var slot in gear)
            {
                Hero.Gear[slot.Key] = slot.Value;
            }
            for (var index = 0; index < rings.Length; index++)
            {
                Hero.Rings[index] = rings[index];
            }
        };
        return "";
    }

    /// <summary>
    /// Re-cuts the worn bag in place. Its catalog entry under the same id is replaced by the
    /// template with DefinitionId set, so the container keyed by that id keeps its contents. This
    /// requires the Veilbinder, a count of one, a worn bag, a completed veilbinding purchase and a
    /// capacity equal to the template's. Failing any of these gives the single message at the end.
    /// </summary>
    private bool TailorBackpack(Item template, int count)
    {
        if (AtVeilbinder && count == 1 &&
            Hero.Gear.GetValueOrDefault("Bag") is { } oldId &&
            VeilbindingPurchased &&
            Hero.BagCapacity == template.BagSlots)
        {
            if (Catalog.IsTailoredPack(Catalog.Items[oldId]))
            {
                return Fail("Your pack already has light stitching.");
            }
            var buyCost = BuyPrice(template.Id);
            if (Hero.Coins < buyCost)
            {
                return Fail("Not enough carried money.");
            }
            // This replaces the shared Catalog.Items entry for the id, not a copy belonging to the
            // hero.
            Catalog.Items[oldId] = template with { Id = oldId, DefinitionId = template.Id };
            Hero.Coins -= buyCost;
            BoundBagId = oldId;
            Log("Edrin lightens your pack's stitching. Its contents and binding are safe.");
            return true;
        }
        return Fail("Earn this pack size through Edrin's quests before having it tailored.");
    }

    /// <summary>
    /// Sets or clears the sale lock on a pack item. When Send reports true the method returns at
    /// once. Otherwise the item must be in the pack with a positive count, be known to the catalog,
    /// and CanRearrangeBags must allow it.
    /// </summary>
    public bool SetItemSaleLock(string id, bool locked)
    {
        if (Send("SetItemSaleLock", id, locked))
        {
            return true;
        }
        if (!CanRearrangeBags() ||
            Hero.Bag.GetValueOrDefault(id) <= 0 ||
            !Catalog.Items.ContainsKey(id))
        {
            return Fail("Choose an item in your pack.");
        }
        Hero.SetSaleLock(id, locked);
        Log(locked
            ? "You mark these belongings to keep. Merchants will not buy them until unlocked."
            : "You remove the protection against sale.");
        return true;
    }

    /// <summary>
    /// The rank is clamped to 0 through 19. Rank 0 gives 0.40, rank 10 gives 0.40 + 0.57 × 10 / 19
    /// = 0.70, and rank 19 gives 0.97.
    /// </summary>
    public static double JumpKickControlChance(int rank) =>
        0.4 + 0.57 * Math.Clamp(rank, 0, 19) / 19.0;

    /// <summary>A square a jump kick cannot land on: not walkable, or someone stands there.</summary>
    private bool Blocks(Tile t) => !Map.Open(t) || Occupied(t);

    /// <summary>
    /// The climbs a move from one square to another of the current map needs. Heights change only
    /// at a hanging rope (the Ignareth terraces, the Pale glacier), so ending on a rope's anchor is
    /// one climb and everything else is level.
    /// </summary>
    private int IgnarethClimbCost(Tile from, Tile to) => Map.RopeAt(to) is null ? 0 : 1;

    /// <summary>
    /// The way a leap takes from start to the goal square: open squares nobody stands on, no
    /// longer than the straight distance. A flying creature does not bar the way beneath it.
    /// </summary>
    private List<Tile>? LeapPath(Tile start, Location goal, bool flying) =>
        RegionRoute(Regions[goal.Region], start, t => t == goal.Tile,
            t => Regions[goal.Region].Open(t) && (!Occupied(t) || flying && EnemyAt(t) is { Flying: true }),
            Distance(start, goal.Tile));

    /// <summary>
    /// Picks a landing tile on the ring just outside the creature's Size-by-Size footprint. Tiles
    /// beside it left or right come before tiles above or below, then the nearest to the start,
    /// then y, then x. The first tile that is unprotected, not a rope anchor and reachable by
    /// LeapPath is used. For a Size 1 creature at (5,5), (4,5) and (6,5) rank ahead of (5,4).
    /// </summary>
    private bool JumpKick(Creature mob, Tile target)
    {
        if (!CombatReady || !Visible.Contains(target) || !Sight(Position, target))
        {
            return Fail("Wait until ready and choose an enemy you can see.");
        }
        // Endurance of 6 is required to try. In this method it is deducted only on the failed
        // branch.
        if (!GameMasterMode && Hero.Endurance < 6)
        {
            return Fail("Not enough endurance.");
        }
        var start = Position;
        var landing = Enumerable.Range(mob.Position.Y - 1, mob.Size + 2)
            .SelectMany(y => Enumerable.Range(mob.Position.X - 1, mob.Size + 2).Select(x => (x, y)))
            .Select(a => (a, tile: new Tile(a.x, a.y)))
            .Where(a => (a.a.x == mob.Position.X - 1 || a.a.x == mob.Position.X + mob.Size ||
                a.a.y == mob.Position.Y - 1 || a.a.y == mob.Position.Y + mob.Size) &&
                !Blocks(a.tile))
            .OrderBy(a => a.a.x == mob.Position.X - 1 || a.a.x == mob.Position.X + mob.Size ? 0 : 1)
            .ThenBy(a => Distance(start, a.tile))
            .ThenBy(a => a.a.y)
            .ThenBy(a => a.a.x)
            .Select(a => (Tile?)a.tile)
            .FirstOrDefault(t => t is { } tile && !Map.ProtectedTile(tile) &&
                IgnarethClimbCost(start, tile) == 0 &&
                LeapPath(start, new Location(Depth, tile), mob.Flying)?.Last() == tile);
        if (landing is not Tile landingTile)
        {
            return Fail("There is no clear place to land beside that enemy.");
        }

        var skill = Hero.SkillRank("Unarmed");
        var landed = GameMasterMode || random.NextDouble() < JumpKickControlChance(skill);
        CancelMove();
        // The hero lands on the chosen tile whether or not the kick connects.
        Position = landingTile;
        Face(target);
        if (landed)
        {
            Attack(target);
            Log("You leap forward with a flying kick.");
        }
        else
        {
            // On a failed landing, the hero pays 6 endurance (never below zero), practises Unarmed
            // and engages the creature, which is alerted and becomes the target. There is a 30%
            // roll for a sprain that costs 3 turns; otherwise the fall costs 2.
            Hero.Endurance = Math.Max(0, Hero.Endurance - 6);
            Hero.PracticeSkill("Unarmed");
            BreakOrbConcentration();
            Engage();
            AlertCreature(mob);
            TargetId = mob.Id;
            var sprain = random.NextDouble() < .30;
            SpendCombat(sprain ? "Sprained ankle" : "Recovering from a fall", sprain ? 3 : 2);
            Log(sprain
                ? "You land badly and sprain your ankle. You need a moment to recover."
                : "Your footing fails and you tumble beside your foe.");
            ReleaseSerial++;
        }
        // These fields describe a jump-kick effect from the start tile to the landing tile, with
        // 0.6 remaining.
        EffectIsMagic = false;
        EffectKey = "jump-kick";
        EffectIcon = "swordskill";
        EffectFrom = start;
        EffectTo = Position;
        EffectRemaining = .6;
        UpdateVision(false);
        return true;
    }

    /// <summary>
    /// For testers only: adds one of each class armor piece and each allowed weapon that is neither
    /// carried in the pack nor worn. Pieces that do not fit are counted rather than added.
    /// </summary>
    private bool TestClassArmory()
    {
        if (!TesterEnabled)
        {
            return Fail("Tester tools are disabled for this session.");
        }
        var family = Catalog.ArmorFamily(Hero.Class);
        var candidates = new[] { family + "-chest", family + "-bracers", family + "-legs", family + "-relic" }
            .Concat(ContentIllustrations.WeaponKeys.Where(id => Catalog.Items[id].Allowed(Hero.Class)));
        int placed = 0, blocked = 0;
        foreach (var id in candidates)
        {
            if (Hero.Bag.ContainsKey(id) || Hero.Gear.Values.Contains(id))
            {
                continue;
            }
            if (!Adventurer.Fits(Hero.Bag, id, 1, Hero.BagCapacity))
            {
                blocked++;
                continue;
            }
            Adventurer.Add(Hero.Bag, id, 1);
            placed++;
        }
        Log($"Class armory: {placed} items placed in your pack." +
            (blocked > 0 ? $" Make room for {blocked} more." : "") +
            " Equipment level requirements still apply; Mastery raises your testing level.");
        return true;
    }

    private bool CombatReady => Hero.Health > 0 && (GameMasterMode || Ready);

    /// <summary>
    /// Any combat action interrupts the homecoming and clears the wayfarer timer. In game master
    /// mode no time is spent and the hero is ready at once.
    /// </summary>
    private void SpendCombat(string action, double turns = 1)
    {
        InterruptHomecoming();
        WayfarerRemaining = 0;
        if (!GameMasterMode)
        {
            Spend(action, turns);
            return;
        }
        Cooldown = 0;
        Action = "Ready";
    }

    /// <summary>
    /// A humanoid has an 8% roll for a poison vial. Separately, one equipment item is picked
    /// uniformly from the drop pool with the creature's drop chance.
    /// </summary>
    private void RollEquipmentLoot(Creature mob, GroundLoot loot, int region)
    {
        if (mob.Humanoid && random.NextDouble() < .08)
        {
            Adventurer.Add(loot.Items, "poison-vial");
        }
        var drops = Catalog.EquipmentDropPool(mob, region);
        if (drops.Count > 0 && random.NextDouble() < Catalog.EquipmentDropChance(mob))
        {
            Adventurer.Add(loot.Items, drops[random.Next(drops.Count)]);
        }
    }

    public int OrcVictories { get; private set; }

    /// <summary>
    /// Returns one line of speech. The hero must stand within distance 1 of a resident who is on
    /// the current map. After the fixed roles, each lore provider is tried in order and the first
    /// non-null answer wins. Mire residents and everyone else fall back to a random line.
    /// </summary>
    public string Talk(Resident npc)
    {
        if (Send("Talk", npc))
        {
            return "You greet them…";
        }
        if (Distance(Position, npc.Position) > 1)
        {
            return "Come closer so we can speak.";
        }
        if (!Map.Residents.Contains(npc))
        {
            return "That person is not here.";
        }
        if (npc.Role == "herald-storyteller")
        {
            return "I am the Herald, keeper of travelers' tales and listener at the crossroads. " +
                "The roads of Zennevo carry more than footsteps: old griefs, whispered wonders, and stories still waiting for their ending. " +
                "Ask me of the lands beyond your sight. I can offer a tale or a little counsel, but the discovery shall be yours. " +
                "Distance need not end our conversation. Wherever your travels take you, send a thought with /tell Herald followed by your message. " +
                "For example: /tell Herald Tell me a tale of Asterfall. If no answer comes, my thoughts are elsewhere for a time; try again later.";
        }
        // Region-specific lines are checked before general roles, so a resident who matches one of
        // them never reaches the checks below.
        if (IgnarethDialogue(npc, "story") is { } ignarethVoice)
        {
            return ignarethVoice;
        }
        if (PaleLore(npc) is { } chilledVoice)
        {
            return chilledVoice;
        }
        if (StillwaterLore(npc) is { } stillwaterVoice)
        {
            return stillwaterVoice;
        }
        if (npc.Role == "veilbinder")
        {
            return VeilbinderDialogue;
        }
        if (StoryDialogue(npc) is { } storyVoice)
        {
            return storyVoice;
        }
        if (npc.Role is "king" or "sage")
        {
            return QuestDialogue(npc);
        }
        if (npc.Role == "winterwarning")
        {
            return "Frostmere is no place for a novice. At your fifth season, take light and supplies along the marked snow trail. Emberwatch burns far to the southeast. Beyond the eastern ridges, Skeld guards the ascent to Vaelrith. The portal behind you returns home.";
        }
        if (npc.Role == "mirewarning")
        {
            return "This is Mireveil. Reach your eighth season before following these lanterns. The boardwalk bends southeast to Lanternwake, where you can bank your coin and buy a recall ring. Carry light for Bellwater Abbey in the northeast. Beyond it, the eastern roots belong to Oruun. The amber gate behind you leads home.";
        }
        if (Map.MireLand)
        {
            if (npc.Name.StartsWith("Nessa", StringComparison.Ordinal))
            {
                return "I trim every wick before dusk. A lantern on the boardwalk means someone made it home to light it. Bring yours into the abbey; there is no daylight beneath those bells.";
            }
            if (npc.Name.StartsWith("Bramble", StringComparison.Ordinal))
            {
                return "My skiff stays on this bank. East of here the roots grow across the water overnight. Folk call their oldest tree Oruun. Folk who have seen him tend to whisper.";
            }
            string[] mire = [
                "Bellwater's last cantor never left her abbey. Some nights the bells ring under the water, and the reedguards stand to attention.",
                "The green pools burn. Keep to the boardwalks unless you know a dry crossing. Venom wards help with bog-toad bites and the witches' hexes.",
                "Lanternwake was built from the parish's last sound timber. The sage keeps the names of everyone who is still missing.",
                "The west reeds are dangerous enough. Beyond the drowned parish, the paths turn to roots and the roots begin to move."];
            return mire[random.Next(mire.Length)];
        }
        string[] quips = [
            "North of our gate, follow the narrow grove trail to a sunken stair. Take a recall ring.",
            "They say a dragon sleeps below the fourth stair. I hope it stays asleep.",
            "Every hall has a teacher. Practice is what makes a lesson stick.",
            "A blue portal sleeps beside the forest lake to the east. Beginners should stay away."];
        return quips[random.Next(quips.Length)];
    }

    /// <summary>
    /// Adds 0.05 on each call and acts once citizenClock reaches twice Turn. For example, with Turn
    /// at 0.5 that is every 20 calls. Each wanderer not held in conversation then tries one random
    /// step of -1 to 1 on each axis, and a roll of zero on both axes is no step.
    /// </summary>
    private void TickCitizens()
    {
        citizenClock += 0.05;
        if (citizenClock < Turn * 2)
        {
            return;
        }
        // The clock is reset to zero rather than reduced, so any overshoot is discarded.
        citizenClock = 0;
        foreach (var city in Regions.Where(r => r.Residents.Count > 0))
        {
            for (var index = 0; index < city.Residents.Count; index++)
            {
                var n = city.Residents[index];
                if (ConversationHeld(city.Depth, n) || n.Role != "wanderer")
                {
                    continue;
                }
                var target = new Tile(n.Position.X + random.Next(-1, 2), n.Position.Y + random.Next(-1, 2));
                // Two named residents of depth 0 are tethered: a step that would take them more
                // than 2 tiles from their fixed home is skipped.
                Tile? anchor = city.Depth == 0 && n.Name == "Tomas the courier" ? new(50, 46) :
                    city.Depth == 0 && n.Name == "Mae the gardener" ? new(35, 44) : null;
                if (anchor is { } home && Distance(target, home) > 2)
                {
                    continue;
                }
                // A step lands only on cobblestone, sand or plaza that is safe and not a door
                // approach. It must also be free of other players, the hero, other residents and
                // guards.
                if (city.At(target) is Ground.Cobblestone or Ground.Sand or Ground.Plaza &&
                    city.Safe(target) && !city.DoorApproach(target) &&
                    Shared?.PlayerAt(city.Depth, target) != true &&
                    !(Depth == city.Depth && target == Position) &&
                    !city.Residents.Any(other => other.Position == target) &&
                    !city.Guards.Any(guard => guard.Position == target))
                {
                    // Residents are records, so a copy with the new position replaces the entry in
                    // the list.
                    city.Residents[index] = n with { Position = target };
                }
            }
        }
    }

}
