/*
 * Draws and tests the campaign view's interior corners, vault faces and item tooltips. During
 * drawing, Inspectable records hover targets in inspectTargets; DrawItemInspection later picks the
 * one under the pointer and renders the lines built by ItemInspectionLines and
 * OrbPlayerDescription. Props with art 603 act as vault faces: CanSeeVaultFace and the visible set
 * decide whether they count, and PickVaultFace turns a map point into the column that was hit.
 * ExerciseVaultClicks replays clicks against every such prop and throws on the first failed
 * expectation. DrawItemArtAudit lays out a paged grid of item icons for visual checking.
 */
using Microsoft.Xna.Framework;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using Attribute = ProjectLegacy.Simulation.Campaign.Attribute;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns true only after drawing the tile as plaster, so callers can skip their normal
    /// drawing when it succeeds; false means nothing was drawn.
    /// </summary>
    private bool DrawInteriorCorner(Tile tile, Rectangle box)
    {
        var w = campaign;
        if (w.Map.At(tile) != Ground.Plaster) return false;
        // Only interiors that contain the hero's position are considered, so corners of other
        // buildings are never redrawn here.
        foreach (var h in w.Map.Interiors.Where(h => h.Contains(w.Position)))
        {
            var west = tile.X == h.X; var east = tile.X == h.X + h.Width - 1;
            var north = tile.Y == h.Y; var south = tile.Y == h.Y + h.Height - 1;
            // The tile must sit on both an east or west edge and a north or south edge, meaning it
            // is one of the four corners; edge tiles that are not corners are skipped.
            if (!(west || east) || !(north || south)) continue;
            // The two neighbours step one tile inward. With an interior at X=5 and Width=4, the
            // east edge is X=8, so corner (8,3) on the north row checks (7,3) and (8,4).
            var x = tile with { X = tile.X + (west ? 1 : -1) }; var y = tile with { Y = tile.Y + (north ? 1 : -1) };
            // Both inward neighbours must be plaster and currently visible; if either fails, the
            // next matching interior is tried.
            if (w.Map.At(x) != Ground.Plaster || w.Map.At(y) != Ground.Plaster || !w.Visible.Contains(x) || !w.Visible.Contains(y)) continue;
            DrawModernGround(w.Map, tile, box, Ground.Plaster);
            return true;
        }
        return false;
    }
    /// <summary>
    /// At depth TellVisibleRows, a face is seen whenever the hero is south of it (larger Y). At
    /// other depths, the anchor must be on the row just inside an interior's north wall, strictly
    /// between its edge columns, and in an interior that contains the hero.
    /// </summary>
    private bool CanSeeVaultFace(Tile anchor) => campaign.Depth == TellVisibleRows ? campaign.Position.Y > anchor.Y
        : campaign.Map.Interiors.Any(h => anchor.Y == h.Y + 1 && anchor.X > h.X && anchor.X < h.X + h.Width - 1 && h.Contains(campaign.Position));
    /// <summary>
    /// Uses the whole image as the source rectangle. A key with no loaded art draws nothing and
    /// raises no error.
    /// </summary>
    private void StandaloneArt(string key, Rectangle box)
    {
        if (campaignArt.TryGetValue(key, out var image))
            Illustration(new(key, 0, 0, image.Width, image.Height, image.Width, image.Height), box);
    }
    /// <summary>
    /// Hit-tests a map-space point against each vault face prop and returns the single tile column
    /// clicked, or null when no visible column is hit.
    /// </summary>
    private Tile? PickVaultFace(Point mapPoint)
    {
        // A prop qualifies only if its face passes CanSeeVaultFace and at least one of its Width
        // columns is in the visible set.
        foreach (var prop in campaign.Map.Props.Where(p => p.Art == 603 && CanSeeVaultFace(p.Position)
            && Enumerable.Range(0, p.Width).Any(x => campaign.Visible.Contains(p.Position with { X = p.Position.X + x }))))
        {
            var origin = CampaignPoint(prop.Position);
            if (!new Rectangle(origin.X, origin.Y, prop.Width * TileSize, TileSize).Contains(mapPoint)) continue;
            // The column is the pixel offset divided by TileSize, clamped to the prop width. A
            // point 2.5 tiles right of the origin gives column 2 on a three-wide prop.
            var face = new Tile(prop.Position.X + Math.Clamp((mapPoint.X - origin.X) / TileSize, 0, prop.Width - 1), prop.Position.Y);
            // Even inside the rectangle, a column that is not itself visible is rejected, and the
            // search moves on to later props.
            if (campaign.Visible.Contains(face)) return face;
        }
        return null;
    }
    /// <summary>
    /// Builds a new array on each access; the names are fixed scene keys.
    /// </summary>
    private static string[] InteriorPolishScenes => new[]
    {
        "polish-vault-inside", "polish-vault-outside", "polish-corner", "polish-door-open", "polish-door-closed"
    };
    /// <summary>
    /// Regression run that drives real click handling across every vault prop in every region,
    /// three zoom levels and three columns. It throws InvalidOperationException at the first failed
    /// expectation and otherwise prints how many checks passed.
    /// </summary>
    private void ExerciseVaultClicks()
    {
        var w = campaign;
        var restoreDepth = w.Depth;
        var restoreZoom = worldZoomIndex;
        var checks = 0;
        void Place(Tile s, int depth)
        {
            // Depth and Position are set by reflection by property name, so renaming either
            // property breaks this at run time with a null dereference.
            typeof(CampaignWorld).GetProperty("Depth")!.SetValue(w, depth);
            typeof(CampaignWorld).GetProperty("Position")!.SetValue(w, s);
            // Clears the modal, the inspection target and the last clicked tile so one click
            // sequence cannot leak state into the next.
            w.RefreshOnlineVision(); modal = ""; ClearInspectionTarget(); lastCampaignTile = null;
        }
        // Converts a tile to a screen point by offsetting its campaign point by 40 and scaling
        // about (408,384) by WorldZoom. A point whose X+40 equals 408 stays at 408 at any zoom.
        Point Screen(Tile t) { var p = CampaignPoint(t); return new((int)(408 + (p.X + 40 - 408) * WorldZoom),
            (int)(384 + (p.Y + 40 - 384) * WorldZoom)); }
        // Counts only passing checks; the exception message carries the current depth plus the
        // case description.
        void Check(bool ok, string message) { if (!ok) throw new InvalidOperationException($"Vault input region {w.Depth}: {message}"); checks++; }
        foreach (var region in w.Regions) foreach (var prop in region.Props.Where(p => p.Art == 603))
        {
            for (var zoom = 0; zoom < 3; zoom++) for (var column = 0; column < 3; column++)
            {
                worldZoomIndex = zoom;
                var section = prop.Position with { X = prop.Position.X + column }; var floor = section with { Y = section.Y + 1 };
                // The hero starts two rows below the face, so the click must select the vault and
                // not walk to it.
                Place(section with { Y = section.Y + 2 }, region.Depth);
                CampaignClick(Screen(section), 10);
                Check(selectedResident?.Service == Service.Vault && InspectionTile() is not null, $"section {column} selects at zoom {zoom}");
                // The click at time 11 on the centre action should move the hero to the floor tile
                // directly below the section and open the vault modal.
                CampaignClick(TargetAction.Center, 11);
                Check(w.Position == floor && modal == "vault", $"section {column} approaches floor and opens (at {w.Position}, modal {modal})");
                // Seeds two balms so the deposit has stock. The vault count must match its earlier
                // value after a deposit and a withdrawal.
                w.Hero.Bag["balm"] = 2;
                var previous = w.Hero.Vault.GetValueOrDefault("balm");
                Check(w.BankItem("balm", true) && w.BankItem("balm", false) && w.Hero.Vault.GetValueOrDefault("balm") == previous, "deposit/withdraw round trip");
                Place(section with { Y = section.Y + 2 }, region.Depth);
                // A single floor click must only set the selection. The second click at 20.1,
                // close in time, is expected to count as a double-click and move the hero.
                CampaignClick(Screen(floor), 20);
                Check(w.Selection == floor, "floor click is movement, not vault selection");
                CampaignClick(Screen(floor), 20.1);
                Check(w.Position == floor, "floor double-click reaches chosen section");
                // Two quick clicks on the face itself must also open the vault.
                CampaignClick(Screen(section), 21); CampaignClick(Screen(section), 21.1);
                Check(modal == "vault", "face double-click opens vault");
            }
        }
        Check(campaignArt.ContainsKey("ignareth-bank-vault"), "target illustration loaded");
        // Afterwards the hero is placed at tile (10,10) on the saved depth and the saved zoom
        // index is restored.
        Place(new Tile(10, 10), restoreDepth); worldZoomIndex = restoreZoom;
        Console.WriteLine($"PASS vault real-input regression: {checks} checks across every vault, section and zoom");
    }
    /// <summary>
    /// Draws nothing unless itemArtAudit is set. It paints a 1280x900 backdrop and a grid of icon
    /// panels.
    /// </summary>
    private void DrawItemArtAudit()
    {
        if (!itemArtAudit) return;
        Fill(new Rectangle(0, 0, 1280, 900), new Color(24, 20, 16));
        Text("INVENTORY ART · NATIVE 48PX CHECK", 30, 20, gold, 1.2f);
        // Keeps catalog items without a DefinitionId (only signature icons when signatureArtAudit
        // is set), sorted by slot then name, and takes page itemArtPage of 54. A negative page is
        // treated as page 0 for this query.
        var allItems = Catalog.Items.Values.Where(i => i.DefinitionId is null && (!signatureArtAudit || i.Icon.StartsWith("signature-"))).OrderBy(i => i.Slot).ThenBy(i => i.Name).Skip(Math.Max(0, itemArtPage) * 54).Take(54).ToArray();
        // A negative page switches to 52 numbered keys "item-art-0" onward instead of catalog
        // items.
        for (var n = 0; n < (itemArtPage < 0 ? 52 : allItems.Length); n++)
        {
            // Nine columns at a 138-pixel pitch and rows at 130 pixels. Entry n=10 lands at column
            // 1, row 1: x=178, y=TileSize+130.
            var x = 40 + n % 9 * 138; var y = TileSize + n / 9 * 130;
            var key = itemArtPage < 0 ? "item-art-" + n : allItems[n].Icon;
            Panel(new Rectangle(x, y, 110, 112));
            SkillArt(key, new(x + 31, y + 8, Left, Left));
            WrappedText(itemArtPage < 0 ? "Item art " + n : allItems[n].Name, new(x + 5, y + 62, 100, Left), ink, .58f);
        }
    }
    /// <summary>
    /// Registers a hover rectangle only for ids present in the catalog; null or unknown ids are
    /// dropped, so every stored id can be looked up later.
    /// </summary>
    private void Inspectable(Rectangle bounds, string? id)
    {
        if (id is not null && Catalog.Items.ContainsKey(id)) inspectTargets.Add((bounds, id));
    }
    /// <summary>
    /// Builds tooltip lines in display order: header, slot-specific stats, general bonuses, usage
    /// notes, level and class, weight and value, merchant prices, then a comparison with equipped
    /// gear.
    /// </summary>
    private List<(string Text, Color Colour)> ItemInspectionLines(Item item)
    {
        var lines = new List<(string, Color)>();
        // Lines default to the muted colour unless a colour is given.
        void Add(string text, Color? colour = null) => lines.Add((text, colour ?? muted));
        var hero = campaign.Hero;

        Add(item.Slot + (item.Rare ? " · Rare" : ""), gold);
        if (item.FocusPercent > 0) Add($"{item.FocusSchool} power +{item.FocusPercent}%", Color.MediumAquamarine);
        if (item.Slot is "Ranged" or "Ammo")
            Add($"{(item.Slot == "Ammo" ? "Arrow damage" : "Weapon power")} +{item.Power}");
        if (item.Slot == "Ranged")
            Add($"{item.Skill} · range {item.Range}{(item.Skill == "Shooting" ? " · requires arrows" : "")}");
        if (item.Slot == "Orb")
        {
            Add(OrbPlayerDescription(item.Id), Color.LightSkyBlue);
            var cooldown = CampaignWorld.OrbCooldownSeconds(item.Id);
            Add(cooldown > 0 ? $"Reusable · {cooldown / 60}-minute cooldown." : "Single use · consumed when released.");
            Add("Warm before use. Holding costs no mana; a regular attack breaks concentration.", muted);
        }
        // The `is ... or ...` pattern binds to Slot alone, so this reads as a nonzero Power
        // combined with any listed slot.
        if (item.Power != 0 && item.Slot is "Main hand" or "Off hand" or "Head" or "Arms" or "Legs" or "Feet" or "Ring" or "Chest" or "Hands" or "Bracers")
            Add($"{(item.Slot == "Main hand" ? "Weapon power" : "Armor")} +{item.Power}");
        if (item.Slot == "Ring" && item.Power > 0) Add("Ring armor combines up to +4.", muted);
        if (item.Slot == "Ammo" && item.ProjectileElement.Length > 0) Add($"{item.ProjectileElement} damage", Color.MediumAquamarine);
        if (item.AttributeBonus != 0) Add($"{item.BonusAttribute} +{item.AttributeBonus} (worn cap +6)", Color.MediumAquamarine);
        if (item.RelicEffect.Length > 0) Add(Catalog.RelicDescription(item.RelicEffect), gold);
        if (item.PotencyPercent > 0) Add($"{Catalog.SpellAffinityName(item)} potency +{item.PotencyPercent}% (combined cap 10%)", Color.MediumAquamarine);
        if (item.BlockChance > 0) Add($"Physical attack block chance +{item.BlockChance}% (gear cap 8%)");
        if (item.SpellBonus != 0) Add($"Spell power +{item.SpellBonus}{(item.Slot == "Ring" ? " (rings combine up to +6)" : "")}", Color.MediumAquamarine);
        if (item.ManaRegeneration > 0) Add($"Mana recovery +{item.ManaRegeneration} per tick while out of combat", Color.MediumAquamarine);
        if (item.FireResistance > 0) Add($"Fire resistance {item.FireResistance}%");
        if (item.SpellWardPercent > 0) Add($"Spell Ward {item.SpellWardPercent}% (maximum 20%)");
        if (item.Resistance > 0) Add($"{item.ResistElement} resistance {item.Resistance}%");
        if (item.Breath) Add("Enduring Breath · breathe underwater");
        if (item.Slot == "Main hand") Add($"{item.Skill} · range {item.Range} · {(item.TwoHanded ? "two-handed" : "one-handed")}");
        if (item.Returning) Add("Returns after throwing. No ammunition.");
        if (item.AttackRecovery != 1) Add($"Attack recovery ×{item.AttackRecovery:0.##}");
        if (item.IsShield) Add("Shield skill contributes to defense.");
        if (item.BagSlots > 0) Add($"Capacity: {item.BagSlots} slots · contents weight ×{item.ContentWeightFactor:0.##}");
        if (item.BagSlots > 0) Add("Replaces the base 8-slot capacity; slots do not add together.");
        if (item.BagSlots > 0) Add(campaign.BoundBagId == item.Id ? "Veilbound: contents survive death while equipped." : "Unbound: contents remain inside this bag if dropped.", gold);
        // Oil time is ten minutes times FuelEfficiency, so 1.5 shows as 15 minutes.
        if (item.Slot == "Lantern") Add($"Oil lasts {10d * item.FuelEfficiency:0} minutes while lit. Refill with lantern oil.");
        if (item.Id == "lantern-oil") Add("Refills equipped lantern; right-click to use or drop onto Lantern control.");
        if (item.Id == "balm") Add("Restores health over 20 seconds.");
        if (item.Id == "tonic") Add("Restores 30 mana.");
        if (item.Id == "draught") Add("Restores 35 endurance.");
        if (item.Id == "drake-potion") { Add("Drink to remove one death scar. Consumed only when a scar is mended."); Add("Every two scars cost one primary attribute and one Constitution. No permanent attribute increase."); }
        if (item.Id == "recall-ring") Add("Bound recall. Destroyed when removed.");
        // Shown in Salmon when the hero's class is not allowed or their level is below the
        // minimum.
        Add($"Level {item.MinimumLevel}+ · {(item.Classes is null ? "All classes" : string.Join(", ", item.Classes))}",
            item.Allowed(hero.Class) && hero.Level >= item.MinimumLevel ? muted : Color.Salmon);
        Add($"Weight {item.Weight:0.##} lb · base value {Money.Format(item.Price)}");
        if (modal == "merchant") Add("Buy " + Money.Format(campaign.BuyPrice(item.Id)) + " · sell " + Money.Format(campaign.SellPrice(item.Id)), gold);

        var equipped = hero.Gear.GetValueOrDefault(item.Slot);
        // Rings are compared against the first occupied ring slot, not the Gear entry.
        if (item.Slot == "Ring") equipped = hero.Rings.FirstOrDefault(id => id is not null);
        if (equipped is not null && equipped != item.Id)
        {
            var current = Catalog.Items[equipped];
            Add("Compared with " + current.Name, gold);
            // The format "+0;-0;0" writes signed deltas: 5 against 3 shows "+2", 3 against 5 shows
            // "-2", and equal values show "0".
            if (item.Power != 0 || current.Power != 0) Add($"{(item.Slot == "Main hand" ? "Weapon power" : "Armor")}: {item.Power - current.Power:+0;-0;0}");
            foreach (var attribute in Enum.GetValues<Attribute>())
            {
                var delta = (item.BonusAttribute == attribute ? item.AttributeBonus : 0)
                    - (current.BonusAttribute == attribute ? current.AttributeBonus : 0);
                if (delta != 0) Add($"{attribute}: {delta:+0;-0;0}", delta > 0 ? Color.MediumAquamarine : Color.Salmon);
            }
            if (item.SpellBonus != current.SpellBonus) Add($"Spell power: {item.SpellBonus - current.SpellBonus:+0;-0;0}");
            if (item.ManaRegeneration != current.ManaRegeneration) Add($"Mana recovery per tick: {item.ManaRegeneration - current.ManaRegeneration:+0;-0;0}");
            if (item.BlockChance != current.BlockChance) Add($"Physical block: {item.BlockChance - current.BlockChance:+0;-0;0}%");
            foreach (var element in new[] { "fire", "ice", "storm", "poison", "disease", "death", "curse" })
            {
                // Fire adds FireResistance to any matching general Resistance. An item with
                // FireResistance 10 and fire Resistance 5 counts as 15.
                int Resist(Item value) => (element == "fire" ? value.FireResistance : 0) + (value.ResistElement == element ? value.Resistance : 0);
                var delta = Resist(item) - Resist(current);
                if (delta != 0) Add($"{element} resistance: {delta:+0;-0;0}%");
            }
        }
        else if (equipped == item.Id) Add("Currently equipped", Color.MediumAquamarine);
        return lines;
    }
    /// <summary>
    /// Returns player-facing text for an orb id: a fixed rime text first, then catalog extra orbs,
    /// then a fixed table, and an empty string for any other id.
    /// </summary>
    private static string OrbPlayerDescription(string id)
    {
        if (id == "orb-rime") return
            "Deals 140 ice damage in a 3-by-3 area within four squares. Damaged enemies cannot move for six seconds; frost marks the ground until it thaws.";
        var extra = Catalog.ExtraOrb(id);
        if (extra is not null)
        {
            // Extra orbs with damage are described as single-target, and the poison sentence is
            // added only when PoisonDamage is positive.
            if (extra.Damage > 0) return $"Deals {extra.Damage} {extra.Element} damage to one enemy within four squares."
                + (extra.PoisonDamage > 0 ? $" Poisons it for {extra.PoisonDamage} damage every two seconds for {extra.PoisonSeconds:0} seconds. Repeated poison refreshes rather than stacks." : "");
            var parts = new List<string>();
            // Healing and endurance parts are joined with " and ". Healing 40 with Endurance 0
            // gives "Restores up to 40 health ...".
            if (extra.Healing > 0) parts.Add($"{extra.Healing} health"); if (extra.Endurance > 0) parts.Add($"{extra.Endurance} endurance");
            return "Restores up to " + string.Join(" and ", parts) + " to yourself or an ally within three squares.";
        }
        return id switch
        {
            "orb-wayfarer" => "Doubles walking speed for 20 seconds. Combat actions end the effect.",
            "orb-echo" => "Senses creatures within twelve squares for 30 seconds. Their moving red marks appear on your small map; unseen paths remain hidden.",
            "orb-stillwater" => "Cleanses poison from your blood.",
            "orb-black-lotus" => "Restores up to 60 mana to you. Has no effect when your mana is full.",
            "orb-asterfall" => "Returns you to Asterfall after four seconds standing still. Cannot begin in combat. Movement, injury or combat breaks the enchantment. Recovery begins only when you arrive.",
            "orb-lanternwake" => "For one fleeting minute, the orb blazes with the brightest light you have ever beheld.",
            "orb-cinderburst" => "Deals 160 fire damage to enemies in a 3-by-3 area within four squares.",
            "orb-starshard" => "Deals 200 arcane damage to one enemy within four squares.",
            "orb-mercy" => "Restores up to 60 health to yourself or an ally within three squares.",
            "orb-thunderhead" => "Deals 140 lightning damage to enemies across a 3-by-3 area within four squares, stunning damaged enemies for two seconds.",
            "orb-miasma" => "Creates seven squares of poison cloud within four squares, dealing 30 damage per tick. Drifts away every second turn for eight turns. Poison lingers for two ticks. Your cloud can harm you.",
            _ => ""
        };
    }
    /// <summary>
    /// Must run after drawing has filled inspectTargets. It positions the fixture pointer first so
    /// the hit-test uses it.
    /// </summary>
    private void DrawItemInspection()
    {
        PositionItemInspectionFixturePointer();
        // LastOrDefault makes the most recently registered target win where rectangles overlap. No
        // hit yields a default tuple whose Id is null.
        var hovered = inspectTargets.LastOrDefault(t => t.Bounds.Contains(pointerPosition));
        if (hovered.Id is null) return;
        var item = Catalog.Items[hovered.Id];
        var lines = ItemInspectionLines(item);
        // Only the orb button gets a readiness line. 75.4 seconds of cooldown shows "Ready in
        // 1:15".
        if (hovered.Bounds == OrbButton && campaign is { } activeOrbWorld)
        {
            var orbCooldown = activeOrbWorld.OrbCooldown(item.Id);
            lines.Add((orbCooldown > 0 ? $"Ready in {(int)orbCooldown / 60}:{(int)orbCooldown % 60:00}" : "Ready to warm", gold));
        }
        // Height is 100 plus 23 per line, capped at 780. For example, 10 lines give 330.
        var height = Math.Min(780, 100 + lines.Count * 23);
        // The panel opens to the right of the pointer in the left half of the screen and to the
        // left otherwise. The clamp to 16..844 keeps the 420-wide panel ending by x=1264.
        var x = pointerPosition.X < 640 ? pointerPosition.X + 24 : pointerPosition.X - 420 - 24;
        // Vertical placement starts 60 above the pointer and is clamped to keep the panel between
        // 20 and 880.
        var y = Math.Clamp(pointerPosition.Y - 60, 20, 880 - height);
        x = Math.Clamp(x, 16, 844);
        var box = new Rectangle(x, y, 420, height);
        Panel(box, gold);
        SkillArt(item.Icon, new(x + 14, y + 13, TileSize - 28, TileSize - 28));
        var titleLines = WrapLines(item.Name, 31).ToArray();
        for (var i = 0; i < titleLines.Length; i++) Text(titleLines[i], x + TileSize, y + 17 + i * 23, gold, .92f);
        var detailY = y + 85;
        // When the height cap applies, only (height-95)/23 lines fit (29 at 780), and the rest are
        // dropped.
        foreach (var line in lines.Take((height - 95) / 23))
        {
            Text(line.Text, x + 18, detailY, line.Colour, .84f); detailY += 23;
        }
    }
}
