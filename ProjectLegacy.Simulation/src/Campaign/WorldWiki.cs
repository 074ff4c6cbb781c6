/*
 * Builds a static HTML world archive from the live game tables. Export assembles one document in a
 * StringBuilder: a fixed head and stylesheet, then a card for each land, playable region, creature
 * group, class, ability, quest, item, skill and tanning recipe, then hand-written rules cards,
 * then a footer and script. Every card goes through the local AddCard, whose exact markup
 * ExportArchivePages later finds again with a regular expression. ExportArchivePages splits the
 * document into one page per category, rewrites cross-links to point at those pages, and writes an
 * index page with a hash redirect at the requested path. ItemSource, Icon, MobArt and
 * CroppedIllustration supply each card's source text and inline artwork.
 */
using System.Net;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace ProjectLegacy.Simulation.Campaign;

/// <summary>Generates the browsable world archive from live game data.</summary>
public static class WorldWiki
{
    /// <summary>
    /// Returns one concise source line derived from tanning recipes, the acquisition text and known reward sources.
    /// </summary>
    public static string ItemSource(Item item)
    {
        // FirstOrDefault yields null when no recipe produces this item, which sends control to the
        // later branches. If several recipes produced the same item, only the first one in
        // Tanning.Recipes order would be described.
        var recipe = Tanning.Recipes.FirstOrDefault(r => r.Item == item.Id);
        // The source is chosen in this order: a tanning recipe, then the item's own non-empty
        // Acquisition text, then the hard-coded id table, then a fallback based on slot and flags.
        // For example, an item with no recipe, empty Acquisition, an unlisted id and Slot "Scroll"
        // gets the scroll-drop sentence even when it is also Rare, because the Slot test runs
        // first. The recipe line looks up the material name through Catalog.Items, so a recipe
        // whose Material id is missing from the catalog throws here.
        return recipe != null ? $"Tanner crafting: {recipe.Hides} {Catalog.Items[recipe.Material].Name} + {Money.Format(recipe.Silver)}. {Tanning.SpecialistDirections(recipe)}."
                : item.Acquisition.Length > 0 ? item.Acquisition
                : item.Id switch
                {
                    "scroll-wizard-rime-spear" => "Hroth, the Bell Keeper · Rimebound Halls",
                    "scroll-thaumaturge-glass-prison" => "Aevren, the Unthawed · Glass Sepulchre",
                    "rimecleaver" => "Hroth, the Bell Keeper · Rimebound Halls (carried unique loot)",
                    "winterheart-staff" => "Aevren, the Unthawed · Glass Sepulchre (carried unique loot)",
                    "cinder-oath" => "One-time Thornwatch sage quest: defeat six Ashen Observatory enemies",
                    "hide" => "Rat, wolf, bear and boar corpses; other creatures supply their own hide types",
                    "orc-hide" => "Orc and hobgoblin corpses",
                    "frost-hide" => "Frost wolf corpses in Frostmere",
                    "dragon-hide" => "Varkesh in Cinderheart Lair",
                    "drake-hide" => "Skeld in Shatterspine Ascent",
                    "ice-dragon-hide" => "Vaelrith at the Crown of Absolute Winter",
                    "lantern" => "General merchants and dungeon supply caches; equip in the dedicated lantern slot or light from your pack",
                    "recall-ring" => "Recall merchant in every town · also occasional loot",
                    _ => item.Slot == "Scroll" ? "Eligible ordinary dungeon kills: 5% for one discovery, ability level between enemy level -3 and +2; also authored guardian loot. Ultra-rare spells keep their separate rolls."
                        : item.Rare ? "Eligible rare enemy drops / tester"
                        : item.Gem ? "Enemy loot" : "Merchant / starter loadouts"
                };
    }

    /// <summary>
    /// Every interpolated game string goes through this helper. WebUtility.HtmlEncode escapes
    /// &amp;, &lt;, &gt;, double quotes and single quotes, so a name containing an apostrophe
    /// cannot close one of the single-quoted attributes used throughout. A null ToString result
    /// becomes an empty string. AddCard inserts a body without encoding, so callers encode each
    /// piece of text they put into a body.
    /// </summary>
    private static string E(object value) => WebUtility.HtmlEncode(value.ToString() ?? "");

    /// <summary>Cuts a cell from one of the generated multi-frame production sheets.</summary>
    private static string Sprite(string atlas, int index, int columns, int rows)
        => $"<span class='sprite' style=\"background-image:url('../src/ProjectLegacy.Game/Content/Campaign/{atlas}.png');background-size:{columns * 100}% {rows * 100}%;background-position:{(columns == 1 ? 0.0 : index % columns * 100.0 / (columns - 1)):0.###}% {(rows == 1 ? 0.0 : index / columns * 100.0 / (rows - 1)):0.###}%\"></span>";
    /// <summary>
    /// Tries each artwork source in a fixed order and returns the first hit: a registered
    /// illustration crop, the eight-cell frost sheet, the two-cell dragon sheet, a standalone
    /// dragon image, the bee and beetle cells of the chapter sheet, a slice of the foes image, and
    /// finally the 4×3 actors sheet. Because earlier sources win, adding a kind to an earlier table
    /// hides any later entry for it. An unrecognised kind falls through to actors cell 5, the same
    /// cell as bandit.
    /// </summary>
    private static string MobArt(string kind)
    {
        // A registered crop takes priority over every sprite sheet below, so a kind is moved to
        // new art by registering it here.
        var cut = ContentIllustrations.Creature(kind);
        if (cut != null)
            return CroppedIllustration(cut, kind);
        // Array.IndexOf returns the sheet cell directly, or −1 when the kind is absent. Cells run
        // row by row across the 4×2 sheet, so list position 5 is column 1 of row 1.
        var v8 = Array.IndexOf(["frostwolf", "icewraith", "icesentinel", "frostcultist", "rimegiant", "crystalspider", "snowgoblin", "frostking"], kind);
        // Sprite scales the sheet to columns×100% by rows×100% of the box and positions it in
        // percentages, where 0% is the first column or row and 100% the last. For index 5 on a 4×2
        // sheet: column 5 % 4 = 1 gives 1 × 100 / 3 ≈ 33.333%, and row 5 / 4 = 1 gives 1 × 100 / 1
        // = 100%. A sheet with a single column or row uses 0%, which avoids dividing by zero.
        if (v8 >= 0) return Sprite("frost-enemies-v8", v8, 4, 2);
        // This sheet has two cells in one row: rimedrake is cell 0 and icedragon is cell 1.
        // Because rows is 1, the vertical position is fixed at 0.
        if (kind is "rimedrake" or "icedragon") return Sprite("dragons-v9", kind == "rimedrake" ? 0 : 1, 2, 1);
        // This dragon kind uses a whole standalone image, not a sheet cell.
        if (kind == "dragon") return "<img class='sprite' src='../src/ProjectLegacy.Game/Content/Campaign/dragon-v2.png' alt='Dragon'>";
        // Bee and beetle share the chapter sheet that Icon also uses; cells 4 and 5 sit in its
        // second row.
        if (kind is "bee" or "beetle") return Sprite("chapter-v6", kind == "bee" ? 4 : 5, 4, 3);
        // Gives the cell index on the 4×3 actors sheet. bonearcher also maps to 8 here, but the
        // foes branch below returns first for it, so only skeleton actually reaches cell 8.
        var i = kind switch
        {
            "bandit" => 5, "archer" => 6, "cultist" => 7, "skeleton" or "bonearcher" => 8,
            "golem" => 9, "wolf" => 10, "rat" => 11, _ => 5
        };
        // These kinds are drawn from horizontal slices of a 2048×768 image, not from equal grid
        // cells, because the slices have different widths.
        if (kind is "orc" or "hobgoblin" or "bonearcher")
        {
            // Each consecutive pair of values gives the left and right x edges of one slice, in
            // image pixels. Slice p spans bounds[p] to bounds[p + 1], so the array holds one more
            // value than there are slices.
            var bounds = new[] { 0, 600, 1040, 1580, 2048 };
            // Orc takes slice 0, hobgoblin slice 1 and bonearcher slice 3.
            var page = kind == "orc" ? 0 : kind == "hobgoblin" ? 1 : 3;
            // The inner svg's viewBox selects the slice at its full 768-pixel height. The slice is
            // scaled so that 768 units become 110 and is centred horizontally; overflow hidden
            // clips the neighbouring slices. For orc, the width is 600 × 110 / 768 ≈ 85.938 and x
            // = (110 − 85.938) / 2 ≈ 12.031.
            return $"<svg class='sprite' viewBox='0 0 110 110' role='img' aria-label='{E(kind)}'><svg x='{(110 - (bounds[page + 1] - bounds[page]) * 110.0 / 768) / 2.0:0.###}' width='{(bounds[page + 1] - bounds[page]) * 110.0 / 768:0.###}' height='110' viewBox='{bounds[page]} 0 {bounds[page + 1] - bounds[page]} 768' overflow='hidden'><image href='../src/ProjectLegacy.Game/Content/Campaign/foes-v4.png' width='2048' height='768'/></svg></svg>";
        }
        // Every kind not handled above ends here, including unknown kinds, which use the default
        // cell 5.
        return Sprite("actors-v2", i, 4, 3);
    }
    /// <summary>
    /// Resolves an icon key to inline HTML by testing each source in priority order; the first hit
    /// returns. An unknown key returns an empty string, so ability and item cards then render
    /// without art and without error.
    /// </summary>
    public static string Icon(string key)
    {
        // A key with one of these prefixes maps directly to a PNG file of the same name. The key
        // is HTML-encoded in the src, not URL-encoded.
        if (key.StartsWith("pale-", StringComparison.Ordinal) || key.StartsWith("signature-rusk-", StringComparison.Ordinal) || key.StartsWith("signature-ilyra-", StringComparison.Ordinal)) return $"<img class='sprite' src='../src/ProjectLegacy.Game/Content/Campaign/{E(key)}.png' alt='{E(key)}'>";
        // This key is an alias; its image file has a different name from the key.
        if (key == "hex-field") return "<img class='sprite' src='../src/ProjectLegacy.Game/Content/Campaign/spell-withering-v1.png' alt='Withering Hex'>";
        if (key is "adamantium" or "adamantium-yttril-necklace" or "adamantium-yttril-necklace-unenchanted")
        {
            // The two necklace keys share one image; only the bare "adamantium" key uses the
            // other.
            var art = key == "adamantium" ? "meditation-adamantium-v1" : "meditation-necklace-v1";
            return $"<img class='sprite' src='../src/ProjectLegacy.Game/Content/Campaign/{art}.png' alt='{E(key)}'>";
        }
        // The inventory crop table is checked before the weapon and armour crops and before every
        // grid sheet.
        var cut = InventoryArtwork.Cut(key);
        if (cut != null)
            return CroppedIllustration(cut, key);
        // IconV11 returns null when neither a weapon crop nor an armour crop exists, and the
        // lookup continues with the grid sheets.
        var v11 = IconV11(key);
        if (v11 != null) return v11;
        // "drain" and "fistskill" also appear in the final icons list. This earlier lookup returns
        // first, so their icons-v9 cells are the ones shown.
        var v9 = Array.IndexOf(["frost-pelt", "drake-scale", "dragon-scale", "ice-dragon-scale", "lantern", "mend", "drain", "fistskill"], key);
        if (v9 >= 0) return Sprite("icons-v9", v9, 4, 2);
        // These three keys use image files that sit one folder above the Campaign folder.
        if (key is "missile" or "bolt" or "aegis") return $"<img class='sprite' src='../src/ProjectLegacy.Game/Content/{key}.png' alt='{E(key)}'>";
        // The rename to "arrow" happens only after all the lookups above, so "bow" is matched
        // against the remaining sheets as "arrow". It lands on cell 8 of the final icons sheet
        // unless one of the lists in between gains an "arrow" entry.
        key = key == "bow" ? "arrow" : key;
        // The winter, buff and chapter lists use a key's list position as its cell on a sheet of
        // the stated grid size. Reordering a list therefore changes which picture each key gets.
        var winter = Array.IndexOf(["rimecleaver", "winterheart", "cinder-oath", "hide", "tanned-chest", "tanned-legs", "rime-spear", "glass-prison"], key);
        if (winter >= 0) return Sprite("winter-items-v8", winter, 4, 2);
        var buff = Array.IndexOf(["buff-strength", "buff-dexterity", "buff-breath", "buff-fire", "buff-ice", "buff-storm", "buff-haste", "buff-focus"], key);
        if (buff >= 0) return Sprite("buffs-v7", buff, 4, 2);
        var chapter = Array.IndexOf(["black-sword", "recall", "fire-ring", "comet", "bee", "beetle", "tent", "campfire", "pet", "storm", "fireball", "ice-storm"], key);
        if (chapter >= 0) return Sprite("chapter-v6", chapter, 4, 3);
        // The switch returns −1 for any key that has no cell on the objects sheet, and the test
        // below skips it.
        var v5 = key switch { "pack" => 2, "sword" => 4, "staff" => 5, "shield" => 6, "armor" => 7, "balm" => 8, "tonic" => 9, "stamina" => 10, "gem" => 11, _ => -1 };
        if (v5 >= 0) return Sprite("objects-v2", v5, 4, 3);
        var i = Array.IndexOf(["swordskill", "stun", "focusspell", "fire", "holy", "ice", "drain", "poison", "arrow", "evade", "fistskill", "potion"], key);
        // An unknown key gives an empty string, which callers prepend to the card text with no
        // effect.
        if (i < 0) return "";
        return Sprite("icons", i, 4, 3);
    }

    /// <summary>Writes searchable documentation pages generated from live game data.</summary>
    public static void Export(string path)
    {
        // Collects the region ids of playable lands only, removes duplicates, sorts them and
        // builds a Region for each one. Planned lands still get Land cards below, but they
        // contribute no maps, creatures, quest givers or quest-step lookups.
        var maps = WorldLands.All.Where(l => l.Playable).SelectMany(l => l.Regions).Distinct().Order()
            .Select(i => new Region(i)).ToArray();
        // ToDictionary throws if two regions report the same Depth. Exit targets and quest steps
        // are looked up through this dictionary, so an exit or a quest step that points at a
        // region outside the playable set throws KeyNotFoundException.
        var mapsByDepth = maps.ToDictionary(map => map.Depth);
        // The whole archive is built in this one buffer: the fixed head, stylesheet, header and
        // toolbar, then the cards in the order they are appended, then the footer and script.
        // ExportArchivePages searches for the exact text <main><div class="grid"> and for
        // </div></main><footer>, so both must stay exactly as written here.
        var html = new StringBuilder(@"
<!doctype html><html lang=""en""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>Zennevo · World Archive</title>

<style>

:root{color-scheme:dark;--gold:#edcd91;--muted:#aac1cd;--line:#304855}*{box-sizing:border-box}body{margin:0;background:#09131c;color:#edf2f5;font:16px/1.65 system-ui}header{padding:65px max(5vw,24px) 40px;background:radial-gradient(ellipse at 80% 0,#244e62,transparent 65%),#101e29;border-bottom:1px solid var(--line)}h1{font:clamp(38px,5vw,66px)/1.05 Georgia;margin:12px 0;color:var(--gold)}h2{font:28px Georgia;color:var(--gold);margin:4px 0 14px}h3{font-size:20px;color:var(--gold);margin:0 0 12px}p{margin:10px 0}.eyebrow{letter-spacing:.24em;font-size:12px;color:#7dd4d7}a{color:#8fdee3;text-decoration:none}a:hover{text-decoration:underline}nav{display:flex;gap:20px;flex-wrap:wrap;margin-top:25px}.toolbar{position:sticky;top:0;z-index:3;padding:16px 5vw;background:#0c1822f5;border-bottom:1px solid var(--line);display:flex;gap:12px;align-items:center;flex-wrap:wrap}input,select{font:inherit;color:#edf2f5;background:#152a37;border:1px solid #46616c;border-radius:8px;padding:11px}input{flex:1;min-width:220px}main{max-width:1500px;margin:auto;padding:32px 5vw 70px}.grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(100%,360px),1fr));gap:20px}.card{background:linear-gradient(140deg,#152836,#101d28);border:1px solid var(--line);border-radius:12px;padding:25px;scroll-margin-top:110px;overflow:hidden}.card[hidden]{display:none}.tag{display:inline-block;border:1px solid #52616c;border-radius:20px;padding:2px 10px;font-size:11px;letter-spacing:.1em;margin-bottom:12px;color:#abd6d8}.planned{border-color:#765d43;color:#e9bd80}.sprite{display:block;float:right;width:110px;height:110px;background-repeat:no-repeat;object-fit:contain;margin:0 0 15px 15px}.meta{font-size:13px;color:var(--muted)}ul{padding-left:21px}.stats{display:grid;grid-template-columns:repeat(3,1fr);gap:8px;clear:both;margin-top:20px}.stats span{padding:8px;background:#0a1720;border-radius:6px;font-size:13px}.map{width:100%;height:auto;image-rendering:pixelated;background:#030a12;border:1px solid var(--line);margin:14px 0}.wide{grid-column:1/-1}details{border-top:1px solid var(--line);padding-top:10px;margin-top:15px}summary{cursor:pointer;color:#8fdee3}table{width:100%;border-collapse:collapse;font-size:14px}td,th{text-align:left;padding:8px;border-bottom:1px solid var(--line)}footer{padding:30px 5vw;color:var(--muted);border-top:1px solid var(--line)}code{color:#c7dceb;font-size:13px}button{font:inherit;background:#234655;color:white;border:1px solid #537582;padding:8px 15px;border-radius:6px;cursor:pointer}

</style></head><body><header><div class=""eyebrow"">THE DEVELOPER'S WORLD ARCHIVE</div><h1>Zennevo</h1><h2>Echoes of the Veil</h2><p>Every implemented land, encounter, discipline and reward—drawn from the current game definitions.</p><nav><a href=""Zennevo-Item-Codex.html"">Item Codex ↗</a><a href=""#"" data-filter=""Land"">World lands</a><a href=""#"" data-filter=""Region"">Maps & travel</a><a href=""#"" data-filter=""Creature"">Bestiary</a><a href=""#"" data-filter=""Spell"">Spells & techniques</a><a href=""#"" data-filter=""Quest"">Quests</a><a href=""#"" data-filter=""Rules"">Game rules</a></nav></header>

<div class=""toolbar""><input id=""search"" aria-label=""Search archive"" placeholder=""Search Ice Comet, Frostmere, hides, casting…""><select id=""category"" aria-label=""Category""><option value="""">All entries</option></select><span id=""count"" class=""meta""></span><button id=""clear"">Reset</button></div><main><div class=""grid"">
");
        // Every land gets a card, whether playable or not; a planned land also gets the extra
        // "planned" tag style.
        foreach (var land in WorldLands.All)
        {
            // Playable land cards report a region count, and planned land cards report that
            // nothing is implemented yet.
            AddCard("Land", land.Id, land.Name,
                $"<span class='tag {(land.Playable ? "" : "planned")}'>{(land.Playable ? "PLAYABLE" : "PLANNED · NOT TRAVERSABLE")}</span><p>{E(land.Theme)}</p><p>{E(land.Intent)}</p><p class='meta'>Intended levels {land.MinLevel}–{land.MaxLevel}. {(land.Playable ? $"{land.Regions.Length} implemented regions." : "No maps, mobs or loot implemented yet.")}</p>");
        }
        // Each playable map gets one Region card, plus a separate landmark card when it has story
        // sites.
        foreach (var map in maps)
        {
            // Writes the tile grid row by row, y outer and x inner, as one letter per tile: tile
            // value 0 becomes 'A' and 3 becomes 'D'. The page script reads it back with charCodeAt
            // − 65 and draws character i at column i % width and row i / width. The loop order and
            // the letter offset must therefore match the script.
            var rows = new StringBuilder();
            for (var y = 0; y < map.Height; y++)
            for (var x = 0; x < map.Width; x++)
                rows.Append((char)('A' + (int)map.Tiles[x, y]));
            // Each exit shows its source tile, a link to the target region's card and the arrival
            // tile. The link text uses the target map's name from mapsByDepth.
            var exits = string.Join("", map.Exits.Select(
                e => $"<li>({e.Key.X},{e.Key.Y}) → <a href='#region-{e.Value.Region}'>{E(mapsByDepth[e.Value.Region].Name)}</a> ({e.Value.Position.X},{e.Value.Position.Y})</li>"));
            // The resident's class is appended only when the resident has one; otherwise the entry
            // shows name, service and position.
            var residents = string.Join("", map.Residents.Select(n => $"<li>{E(n.Name)} · {E(n.Service)}{(n.Class is { } residentClass ? " · " + residentClass : "")} at {n.Position.X},{n.Position.Y}</li>"));
            // Built before the region card, but used only by the optional landmark card further
            // down.
            var storySites = string.Join("", map.StorySites.Select(s => $"<li style='display:flow-root;min-height:120px;padding:10px 0;border-bottom:1px solid var(--line)'>{CroppedIllustration(ContentIllustrations.StoryLandmark(s.Id), s.Name)}<b>{E(s.Name)}</b> · ({s.Position.X},{s.Position.Y}) · <code>{E(s.Id)}</code><br>{E(s.Text)}</li>"));
            // The canvas uses four pixels per tile, matching the script's 4×4 fillRect. data-dark
            // is 1 when DarkLand is true or null and 0 only when it is false; the script uses it
            // to swap several tile colours. The details block lists residents, interiors with
            // their sizes, and rooms.
            AddCard("Region", $"region-{map.Depth}", map.Name, $"<p class='meta'>{E(WorldLands.ForRegion(map.Depth).Name)} · {map.Width} × {map.Height} · {map.Mobs.Count} authored enemies</p><canvas class='map' width='{map.Width * 4}' height='{map.Height * 4}' data-region='{map.Depth}' data-dark='{(map.DarkLand != false ? 1 : 0)}' data-width='{map.Width}' data-height='{map.Height}' data-tiles='{rows}' aria-label='Map of {E(map.Name)}'></canvas><p class='meta'>Gold: stairs · cyan: portals · blue: water · dark: walls · green: woodland.</p><h4>Travel links</h4><ul>{exits}</ul><details><summary>Residents, rooms and landmarks</summary><ul>{residents}{string.Join("", map.Interiors.Select(r => $"<li>{E(r.Name)} · ({r.X},{r.Y}) · {r.Width}×{r.Height}</li>"))}{string.Join("", map.Rooms.Select(r => $"<li>{E(r.Name)} · ({r.X},{r.Y})</li>"))}</ul></details>");
            // The landmark card is written only for regions that have story sites, so no empty
            // cards are produced.
            if (map.StorySites.Count > 0)
                AddCard("Landmark", $"sites-{map.Depth}", map.Name + " · story landmarks",
                    "<p>Approach a marker and use Interact / E to examine it. Ordered quest objectives count only after acceptance.</p><ul>" + storySites + "</ul>",
                    true);
        }
        // Pairs every mob with its map and groups the pairs by kind and display name. The same
        // creature placed in several regions or at several levels becomes one card, while a
        // differently named variant of a kind gets its own card.
        foreach (var kindGroup in maps.SelectMany(map => map.Mobs.Select(m => (map, m))).GroupBy(x => (x.m.Kind, x.m.Name)))
        {
            // The first placement supplies the single-valued facts: behaviour, defence, XP,
            // equipment chance, artwork and card id. Only level, health, damage, respawn,
            // locations, carried loot and the drop pool are combined across the whole group.
            var mob = kindGroup.First().m;
            // Lists one line per placement, each with a link to its region card.
            var locations = string.Join("", kindGroup.Select(x => $"<li><a href='#region-{x.map.Depth}'>{E(x.map.Name)}</a> · L{x.m.Level} · {x.m.Position.X},{x.m.Position.Y} · respawn {RespawnLabel(x.m.RespawnDelay)}</li>"));
            // Carried item ids from all placements are merged and deduplicated before their names
            // are looked up. An id missing from Catalog.Items throws.
            var carried = string.Join(", ", kindGroup.SelectMany(x => x.m.Carried.Keys).Distinct().Select(k => Catalog.Items[k].Name));
            // The checks run in order: Boss overrides every kind-specific text, the listed kinds
            // override the Caster and Ranged flags, and plain melee is the fallback. The breath
            // figure is chosen first by spawn region and then by kind.
            var behavior = mob.Boss
                ? $"Four-square dragon. Telegraphs nine-square {(mob.Kind == "dragon" ? "fire" : "ice")} breath ({(mob.SpawnRegion == 39 ? 78 : mob.Kind == "icedragon" ? 105 : mob.Kind == "rimedrake" ? 78 : 68)} damage before resistance). Melee {mob.Damage}. Does not follow stairs."
                : mob.Kind == "ancienttreant" ? "Four-square living root guardian. Heavy telegraphed melee; keep space to retreat. A named guardian with its assigned encounter-tier death respawn; does not cast dragon breath."
                : mob.Kind == "bellwraith" ? "The Drowned Cantor marks a square, chants and releases a ranged strike. The Abbey's named guardian; defeat her after accepting Bells Beneath the Mire."
                : mob.Kind == "bogtoad" ? "Telegraphs a venomous melee bite. Poison resistance reduces its impact; move out of reach before release."
                : mob.Kind == "mirewitch" ? "Marks a ranged venom strike. Poison resistance reduces its impact; step out of the marked square before release."
                : mob.Caster ? (mob.Kind is "frostcultist" or "icewraith" or "frostking"
                    ? "Chants a frost bolt at a marked square; ice resistance reduces impact. Move away before release."
                    : "Chants a ranged strike at a marked square; move away before release.")
                : mob.Ranged ? "Ranged attacker. Telegraphs the target square before releasing a shot."
                : "Melee attacker. Pursues and winds up a marked strike. Humanoids advance faster than animals.";
            // Gives a habitat sentence by kind; any kind not listed gets the generic home-based
            // text.
            var disposition = mob.Kind switch
            {
                "bear" or "boar" => "Woodland animal: lives in forest habitat clearings, patrols near its home and supplies a beast hide.",
                "fenstalker" => "Marsh ambush predator with a physical bite; inhabits pools and dry banks off the boardwalks.",
                "rotguard" => "Root-entangled parish guardian, posted around old paths and ruined settlements.",
                "mirewitch" => "Fen spellcaster dwelling in drowned gardens and the eastern marsh.",
                "bogtoad" => "Venomous marsh toad of the western lantern shoals.",
                _ => "A finite home-based spawn. It patrols near its home, pursues visible adventurers, and returns when the chase ends.",
            };
            // This sentence is added to whichever disposition was chosen above and uses the first
            // placement's awareness, home and patrol radii.
            disposition += $" Awareness {mob.AwarenessRadius} squares; home leash {mob.HomeRadius}; idle patrol radius {mob.PatrolRadius}.";
            // This runs after the behaviour chain, so the shadow note is also added when these
            // kinds are flagged Boss or Caster.
            if (mob.Kind is "gloomweaver" or "eclipseking")
                behavior += " Its marked magic deals shadow damage; shadow resistance reduces the impact.";
            // Takes the union of every placement's drop pool, without duplicates. The chance
            // printed beside it comes only from the first placement.
            var equipmentPool = kindGroup.SelectMany(x => Catalog.EquipmentDropPool(x.m, x.map.Depth)).Distinct().ToArray();
            // An empty pool produces the "no roll" sentence, and the chance is then not shown.
            var equipment = equipmentPool.Length == 0 ? "No additional equipment-family roll at these levels."
                : $"Additional equipment roll: {Catalog.EquipmentDropChance(mob):P1} per eligible player kill, one item selected equally from that variant's eligible pool: {string.Join(", ", equipmentPool.Select(id => Catalog.Items[id].Name))}";
            // When a BossChronicle entry exists, its text replaces the equipment-roll text
            // completely. Mini tier gets the single-primary-reward wording; every other tier gets
            // the multi-reward wording.
            var bossChronicle = BossChronicle.Find(mob);
            if (bossChronicle != null)
                equipment = bossChronicle.Tier == EncounterTier.Mini
                    ? $"One primary reward: 75% useful level-appropriate common gear, 10% Drake Potion, or 15% one signature rare. Signature pool: {string.Join(", ", BossChronicle.Signature(bossChronicle).Select(id => Catalog.Items[id].Name))}"
                    : $"One to three signature rares plus two to three useful common pieces. An additional Drake Potion is possible. Signature pool: {string.Join(", ", BossChronicle.Signature(bossChronicle).Select(id => Catalog.Items[id].Name))}";
            var sprite = MobArt(mob.Kind);
            // The card id uses the first placement's Id, and ids must differ between groups for
            // the page split to work. An empty Squad reads "individual". The respawn cell lists
            // the distinct delays in ascending order, each formatted by RespawnLabel. The long
            // coin and gem paragraph is fixed text and is not computed from the simulation.
            AddCard("Creature", $"mob-{mob.Id}", mob.Name, sprite +
                $"<p>{E(behavior)}</p><p>{E(disposition)}</p><p class='meta'>Kind: {E(mob.Kind)} · {(mob.Humanoid ? "humanoid" : "creature")} · {(mob.Squad == "" ? "individual" : E(mob.Squad) + " squad")} · footprint {mob.Size}×{mob.Size}</p><div class='stats'><span>Level {kindGroup.Min(x => x.m.Level)}–{kindGroup.Max(x => x.m.Level)}</span><span>HP {kindGroup.Min(x => x.m.MaxHealth)}–{kindGroup.Max(x => x.m.MaxHealth)}</span><span>Damage {kindGroup.Min(x => x.m.Damage)}–{kindGroup.Max(x => x.m.Damage)}</span><span>Defense {mob.Defense}</span><span>XP {mob.Xp:N0} first variant</span><span>Respawn {string.Join(" / ", kindGroup.Select(x => x.m.RespawnDelay).Distinct().Order().Select(RespawnLabel))}</span></div><details><summary>Locations and carried loot</summary><ul>{locations}</ul><p>{E(carried)}</p><p>{E(equipment)}</p><p class='meta'>Coins use the same initial and respawn policy: ordinary wildlife carries 1 + level / 3 silver, humanoids 2 + level; named guardians multiply this by 4 and dragons by 10. Integer division applies. Gems are independent bonus drops on player kills: 2.5% ordinary, 8% named and 15% dragon. Higher-value stones are much rarer within that roll. Rats, wolves, bears and boars supply beast hides; orcs and dragons supply typed hides. Ordinary creatures retain the global rare table; classified encounters use their dedicated reward policy instead; loot stolen from corpses is retained until death. Guard kills do not award player quest credit or rare rolls. Major guardians recover 1% maximum health each action; attacks from adventurers more than two levels below them lose 15% damage for each further level of difference.</p></details>");
        }
        // Class portraits are taken from frame 0 of each class's profile art. The maximum level
        // and training sentences are fixed text.
        foreach (var c in Catalog.Classes)
            AddCard("Class", $"class-{c.Id}", c.Name,
                $"<img class='sprite' src='../src/ProjectLegacy.Game/Content/Campaign/profile-{c.Art}-0.png' alt='{E(c.Name)} portrait'><p>{E(c.Description)}</p><p>Primary attribute: {c.Primary}. Maximum level: 21.</p><p class='meta'>Starting stats are editable through point buy. Trainers teach eligible learned abilities and sell limited practice preparation.</p>");
        // An ability whose Icon key is unknown gets an empty icon string, and its card still
        // renders. Learning.Source and Learning.UltraRare supply the acquisition wording.
        foreach (var a in Catalog.Abilities)
            AddCard("Spell", $"spell-{a.Id}", a.Name, Icon(a.Icon) +
                $"<p>{E(a.Description)}</p><p class='meta'>{a.Class} · level {a.Level} · {(a.Magic ? "warm one turn, then release" : "physical technique")} · {Learning.Source(a)}</p><div class='stats'><span>Power {a.Power}</span><span>Cost {a.Cost}</span><span>Range {a.Range}</span></div><p class='meta'>Effect {a.Effect} · ID <code>{E(a.Id)}</code>. {(Learning.UltraRare(a) ? "Ultra-rare discovery." : "")}</p>");
        foreach (var q in QuestCatalog.All)
        {
            // Quest givers are found by applying the quest's GivenBy predicate to every resident
            // of every playable map. A giver who lives only in a region outside that set is not
            // listed.
            var givers = string.Join("", maps.SelectMany(map => map.Residents.Where(q.GivenBy)
                .Select(n => $"<li>{E(n.Name)} · <a href='#region-{map.Depth}'>{E(map.Name)}</a> · ({n.Position.X},{n.Position.Y})</li>")));
            // ClassRewards takes precedence over a single Reward, and a quest with neither gets no
            // reward paragraph. Item links use '#item-' plus the id; ExportArchivePages later
            // rewrites them to point at the item page.
            var rewards = q.ClassRewards is { } classRewards
                ? "<p>Guaranteed item for your character's class:</p><ul>" + string.Join("", classRewards.Select(pair => $"<li>{E(Catalog.Class(pair.Key).Name)}: <a href='#item-{E(pair.Value)}'>{E(Catalog.Items[pair.Value].Name)}</a></li>")) + "</ul>"
                : q.Reward is { } reward ? $"<p>Item: <a href='#item-{E(reward)}'>{E(Catalog.Items[reward].Name)}</a>.</p>" : "";
            // Single throws when the prerequisite id matches no quest or more than one quest, so
            // every prerequisite must name exactly one catalog quest.
            var precursor = q.Prerequisite == null
                ? "None"
                : QuestCatalog.All.Single(prior => prior.Id == q.Prerequisite).Name;
            // Steps are listed in their declared order. Each step's region must be a playable map,
            // and a step whose Key names no story site in that region is shown without
            // coordinates.
            var steps = q.Steps.Length == 0 ? "" : "<h4>Ordered objectives</h4><ol>" + string.Join("", q.Steps.Select(step =>
            {
                var site = mapsByDepth[step.Region].StorySites.FirstOrDefault(s => s.Id == step.Key);
                var siteText = site is null ? "" : $" · ({site.Position.X},{site.Position.Y})";
                return $"<li>{E(step.Description)} · <a href='#region-{step.Region}'>{E(mapsByDepth[step.Region].Name)}</a>{siteText} · {step.Count} required</li>";
            })) + "</ol>";
            // The class line checks CasterOnly first, then RequiredClass, and otherwise shows
            // "Any". The repeatable flag chooses between the two progress phrases.
            AddCard("Quest", $"quest-{q.Id}", q.Name,
                $"<p>{E(q.Description)}</p><p class='meta'>{(q.Repeatable ? "Repeatable; fresh progress baseline each patrol" : "One-time per character")} · Minimum level {q.MinimumLevel} · Class: {E(q.CasterOnly ? "Wizard, Thaumaturge or Cleric" : q.RequiredClass is { } required ? Catalog.Class(required).Name : "Any")} · Prerequisite: {E(precursor)}</p><ul>{givers}</ul>{steps}<p>Reward: {Money.Format(q.Silver)} + {q.Experience:N0} XP.</p>{rewards}<p>Speak to the giver, then explicitly Accept or Decline. Turn in completed objectives by speaking again. The first Veilbinder purchase completes its introduction automatically. Active/completed state and the current ordered objective appear in the journal. Later stages cannot be pre-completed; repeated examination does not duplicate credit. Make room for item rewards before turning in. Backpack upgrades expand the equipped pack directly and require no empty inventory slot.</p>");
        }
        // Only items without a DefinitionId get cards. They are sorted by the Slot string and then
        // by name, so the slot groups appear in string order.
        foreach (var item in Catalog.Items.Values.Where(i => i.DefinitionId == null).OrderBy(i => i.Slot).ThenBy(i => i.Name))
        {
            // Builds one candidate phrase per property, drops the empty ones and joins the rest
            // with separators. Bag pages use integer division: 24 slots give 3 pages and 20 slots
            // give 2.
            var stats = string.Join(" · ", new[] {
                item.PotencyPercent > 0 ? $"{Catalog.SpellAffinityName(item)} potency +{item.PotencyPercent}% (cap 10%)" : "",
                item.BlockChance > 0 ? $"Physical block +{item.BlockChance}% (gear cap 8%)" : "",
                item.Breath ? "Enduring Breath" : "",
                item.FireResistance > 0 ? $"Fire resistance {item.FireResistance}%" : "",
                item.Resistance > 0 ? $"{item.ResistElement} resistance {item.Resistance}%" : "",
                item.AttributeBonus > 0 ? $"{item.BonusAttribute} +{item.AttributeBonus} (worn total cap +6)" : "",
                item.SpellBonus > 0 ? $"Spell power +{item.SpellBonus} while worn" : "",
                item.AttackRecovery != 1.0 ? $"Attack recovery ×{item.AttackRecovery}" : "",
                item.BagSlots > 0 ? $"{item.BagSlots} slots / {item.BagSlots / 8} pages" : "",
                item.Slot == "Main hand" ? $"{item.Skill} · range {item.Range} · {(item.TwoHanded ? "two-handed" : "one-handed")}" : "",
                item.IsShield ? "Shield discipline contributes to defense" : "",
                item.Returning ? "Thrown weapon returns automatically; no ammunition; line of sight required" : ""
            }.Where(s => s != ""));
            // The relic, focus and mana phrases are appended after the filtered join, so they
            // always follow the base phrases.
            if (item.RelicEffect.Length > 0) stats = stats + " · " + Catalog.RelicDescription(item.RelicEffect);
            if (item.FocusPercent > 0) stats += $" · +{item.FocusPercent}% {item.FocusSchool} focus potency";
            if (item.ManaRegeneration > 0) stats += $" · Mana recovery +{item.ManaRegeneration} per two-second tick while worn; stacks with Meditation under ordinary recovery conditions";
            // The source text follows ItemSource's order: recipe, then acquisition text, then the
            // id table, then the fallback.
            var source = ItemSource(item);
            // E encodes the combined stats text once. A null Classes list reads "All"; an empty
            // Appearance omits the appearance note.
            AddCard("Item", $"item-{item.Id}", item.Name, Icon(item.Icon) + $"<p class='meta'>{E(item.Slot)} · level {item.MinimumLevel}+ · {(item.Stackable ? "stackable" : "individual item")} · {(item.Rare ? "special acquisition" : "ordinary stock")}</p><p>{E(stats)}</p><p>{E(source)}</p><div class='stats'><span>Power {item.Power}</span><span>{Money.Format(item.Price)}</span><span>{item.Weight:0.##} lb</span></div><p class='meta'>Classes: {E(item.Classes == null ? "All" : string.Join(", ", item.Classes))} · <code>{E(item.Id)}</code>{(item.Appearance.Length > 0 ? " · Modular appearance: " + E(item.Appearance) : "")}</p><a href='Zennevo-Item-Codex.html'>Full item comparison table ↗</a>");
        }
        // Each skill gets one card, in Adventurer.SkillNames order.
        foreach (var skill in Adventurer.SkillNames)
        {
            // Spaces become hyphens so the id works as a URL fragment; a skill named "A B" gets
            // the id "skill-A-B".
            var id = "skill-" + skill.Replace(" ", "-");
            // Meditation gets its own fixed text. Every other skill shares the rank paragraph plus
            // one discipline line chosen by the skill's name.
            var metric = skill == "Meditation"
                ? "<p>Wizards, Thaumaturges and Clerics automatically meditate when combat and casting recovery have ended, provided they are not swimming or preparing a spell.</p><p>Meditation adds 1, 2, 3 or 4 mana to each two-second recovery pulse as your skill develops, reaching its maximum at rank 19. Equipment recovery adds separately. Skill advancement is independent of character level.</p><p>The skill improves slowly while recovering mana lost during battle. Each qualifying recovery pulse earns practice; higher ranks require increasingly more practice. Full mana, drinking tonics and cancelling spells outside battle do not teach Meditation. It is learned through use rather than paid lessons.</p>"
                : "<p>Skills have twenty named ranks, 0–19, independent of character level. Each successive rank takes roughly 45% more practice. A paid class lesson grants +20% practice credit for a block of uses sized to your current rank.</p>" +
                  $"<p>{(skill == "Casting" ? "Improves magic damage and concentration under impact." : skill is "Defense" or "Shields" ? "Practiced when defending against enemy attacks." : skill == "Lockpicking" ? "Practice by attempting appropriate locks. Rogues learn twice as quickly as other classes." : "Practice by attacking with the corresponding equipped weapon; rank contributes to attack accuracy.")}</p>" +
                  "<p class='meta'>Titles vary by discipline; martial artists progress through belts, dan degrees and sashes.</p>";
            AddCard("Skill", id, skill, metric);
        }
        // Each recipe gets a card, and both its Item id and its Material id must exist in
        // Catalog.Items or the lookup throws.
        foreach (var recipe in Tanning.Recipes)
            AddCard("Crafting", $"craft-{recipe.Item}", Catalog.Items[recipe.Item].Name, $"<p>{recipe.Hides} {E(Catalog.Items[recipe.Material].Name)} + {Money.Format(recipe.Silver)} → one {E(Catalog.Items[recipe.Item].Name)}.</p><p>{E(Tanning.SpecialistDirections(recipe))}. Bring an available action and pack space. Other tanners cannot craft this recipe; failed validation consumes nothing.</p>");
        // From here on, the Rules cards are mostly literal text that is never checked against the
        // simulation, so a change to a rule needs a matching edit here. The training-ceiling
        // table, the level thresholds, the quest count and the XP table are the parts that read
        // live values.
        AddCard("Rules", "spellbook-controls", "Memorizing and clearing action slots",
            "<p>Select a spell in the book, then click a numbered action slot to memorize it there. Click a highlighted numbered slot again to clear that slot. Deselect cancels the book selection without changing memorized spells. Changing pages clears selection. Double-clicking a learned spell prepares it.</p>");
        AddCard("Rules", "target-and-companions", "Selecting targets, the book and companions",
            "<p>Single-click a visible NPC, creature, guard, companion, door, landmark, loot pile or travel passage to inspect it in the Target panel. Selection alone spends no action and does not attack. Escape clears selection. Targets disappear from inspection when they leave sight or the current region.</p><p>The panel offers the appropriate action: Talk, Trade, Train, Heal, Bank, Craft, Examine, Open Loot or Attack. Service NPCs can also have an Ask About Work / Talk option. Approach before using a service. Enemy inspection shows level, relative danger, health and current behavior. Double-clicking an enemy attacks; double-clicking a person or usable object attempts its normal action. Clicking while aiming a spell still releases that spell.</p><p>The compact BOOK button beside the warmed spell opens the illustrated spellbook. The Target tab remains available for every class. A selected summoned companion shows health, remaining duration and Follow, Stay and Attack controls. Attack requires a selected visible enemy; companion movement, sight, region boundaries and attack timing remain authoritative.</p>",
            true);
        // The text of this card and the ones after it can be changed freely, but the card id must
        // stay unique across the archive.
        AddCard("Rules", "character-identities", "Class identities and fitted equipment",
            "<p>Each of the six disciplines has separate male and female character artwork: twelve class/sex identities with eight world-facing directions. Creation, the paper doll and the world renderer use the selected identity. The body, head, hands and feet retain that identity beneath equipment.</p><p>Armor, robes, bracers, footwear, shields and weapons are registered to shared pose anchors for both body rigs, including the weapon grip. Gear remains a separate layer: wearing or removing it changes the same character, and the paper doll uses the same fitted layers as the world sprite. New equipment must supply compatible fitted artwork rather than replacing a character with a generic whole-body image.</p>");
        AddCard("Rules", "inspection-and-zoom", "Inspecting equipment and world zoom",
            "<p>Hover items in the pack, equipment slots, rings, shops, loot, containers, vaults, tanning recipes, belt pockets and quest rewards to inspect their actual attributes, resistances, spell power, requirements, weight and base value. Wearable items compare with the current slot; rings compare with the first occupied ring slot. Shop inspection also gives current buy/sell prices. Inspection does not perform a transaction.</p><p>Scroll over the world or use its +/- buttons to choose 11, 9 or 7 tiles across. Settings → Display offers the same controls. The viewport is rectangular; rows follow its aspect ratio. Characters, terrain and effects scale together, while interface text remains fixed. Zoom does not change combat range, fog, collision or creature detection.</p>");
        AddCard("Rules", "fen-landmarks", "Mireveil waypoints and forgotten sites",
            $"<p>The two marsh loops now pass ruined tollhouses, drowned ferry crossings, fallen willows, wayside memorials and an abandoned expedition camp. Twelve small landmark sites have connected dry approaches and finite home-based inhabitants. Ruined watch posts contain supply caches; reed and river-stone clusters decorate the open banks. Population remains finite, with the current outdoor respawn band after death.</p><p>Bellwater doors now connect to full passage walls; closed doors cannot be bypassed immediately around an isolated jamb. The abbey memorial uses a distinct stone dais. Unified volcanic ground and a separate treasure pile replace the lair floor collage. Mountain travel tiles share the surrounding ice.</p>");
        AddCard("Rules", "living-scenery", "Woodland, camps and wall vaults",
            "<p>Open-trunk woodland with leaf litter and low ferns is traversable; dense canopy remains solid terrain. Camp tents span a real two-square blocking footprint, with an open approach and fire-side space. The larger illustrations have transparent edges so the underlying terrain remains continuous.</p><p>All bank vaults are set into the north wall. Either half opens the same storage service from inside the bank; the masonry remains solid and opaque. Vaults cannot be accessed through the outside wall.</p><p>New townsfolk, woodland animals and Mireveil creatures use individually cropped sprites. The Character equipment paper doll and world characters share registered garment layers and weapon grips. Sidebar and lobby profiles use independently chosen illustrated portraits. The six reward families have authored eight-facing chest and leg sheets, separate bracers, and independent footwear and weapons.</p>");
        AddCard("Rules", "fantasy-interface", "Journal, markers and inventory",
            $"<p>The journal opens to Active quests; Completed has its own history tab. Quests ready to turn in stay Active until claimed. Pages use ink on clear parchment, with item illustrations and inspectable rewards. Orange glowing stars mark offers and conversation; a blue glowing question mark marks a ready turn-in. Settings and Return to Lobby sit in the upper-right corner. Shared panels use dark leather tones, brass borders and ivory text; the compact ring casket leaves your pack accessible.</p><p>Picking up nearby ground items or coins, including Take All, does not spend or reset your action timer. Opening loot and inspecting items also cost no action. Nearby pickup works during combat and while your action is recovering. Living-player, range and pack-capacity checks remain. Drinking, equipping and rearranging containers retain their normal action/combat restrictions.</p><p>Tree trunks block their own tiles, but you may step diagonally through the gap between two tree corners into an open square. Player previews, movement and actor paths share this rule. Sealed masonry corners stay blocked, and sight rules are unchanged.</p>");
        AddCard("Rules", "settlement-interiors", "Town interiors and sealed corners",
            $"<p>Door frames align with their walls. Closed wall and door corners block both targeting and partially visible map cells; opening a passage restores sight. Shops and trainers use full-size themed fixtures, visitor benches, supplies, woven runners and wall lanterns. Furniture blocks movement, rugs do not, and NPC and vault approaches remain accessible. Fountains sit on continuous paved plazas.</p>");
        // The header row lists every skill in Adventurer.SkillNames order, and each class row
        // below uses the same order so the columns line up.
        var training = "<table><tr><th>Class / skill</th>" + string.Join("", Adventurer.SkillNames.Select(s => $"<th>{E(s)}</th>")) + "</tr>";
        // Turns each class and skill ceiling into a displayed rank as floor(ceiling × 19 / 210).
        // For example, a ceiling of 105 gives 1995 / 210 = 9.5, shown as 9, and 210 gives 19. The
        // 210d literal forces floating-point division before Floor.
        foreach (var c in Catalog.Classes) training += $"<tr><th>{E(c.Name)}</th>" + string.Join("", Adventurer.SkillNames.Select(s => $"<td>{Math.Floor(TrainingPolicy.Ceiling(c.Id, s) * 19 / 210d)}</td>")) + "</tr>";
        // Adds one teacher paragraph per class, listing TrainingPolicy.Specialties joined with
        // commas.
        AddCard("Rules", "training-ceilings", "Specialist teachers & coaching ceilings", training + "</table><p>These ceilings stop paid coaching and its maximum 20% bonus, not natural practice. A teacher offers only their own specialties. Class spells require a matching class trainer.</p>" + string.Join("", Catalog.Classes.Select(c => $"<p>{E(c.Name)} teacher: {E(string.Join(", ", TrainingPolicy.Specialties(c.Id)))}</p>")), true);
        // The last argument is true, so this card gets the "wide" class and spans the whole grid
        // row.
        AddCard("Rules", "frontier-exploration", "Light, doors, hazards & exploration",
            "<p>Maps reveal only explored cells. GM map reveal is a separate tester toggle and does not overwrite exploration. Outdoor visibility is evaluated across its full seven-square radius, so the eleven-tile-wide view is not artificially cut off by the old nine-tile iteration. Walls, corners and dense forest still occlude sight. Unlit dungeon sight is two or three squares; a lit carried lantern extends this to five for thirty minutes. Nocturne is the exception: no light reveals only the current square, and a lit lantern reveals a maximum radius of two. Buy lanterns from general merchants.</p>" +
            "<p>Double-click adjacent doors, or press Use. Closed doors block movement and sight. Built halls contain doors; natural caves do not. Foul water deals 4 damage per turn and acid 12; leave the pool.</p>" +
            "<p>Camp residents patrol close to home, pursue visible players, and return after losing contact. Town guards protect their settlements. Respawns begin on death: starter wildlife 90 seconds, ordinary dungeon residents two minutes, other roaming wildlife three minutes, organized outdoor camps four minutes, mid-tier rare lairs thirty minutes, and major named guardians twelve hours. No timer adds living duplicates.</p>",
            true);
        AddCard("Rules", "moving-water", "Moving water and nearby fountains",
            "<p>Water, foul pools and acid have restrained moving surface details. Fountains add animated streams and ripples over their fitted stone artwork. Animation stays inside visible terrain and does not change collision, hazards or discovery.</p>" +
            "<p>Fountain sound is localized: nearby visible fountains grow louder as you approach and fade with distance. Regional ambience remains separate from town music. Nocturne's refuge keeps its dark environmental atmosphere instead of starting a cheerful settlement theme.</p>");
        AddCard("Rules", "potion-belt", "Dedicated potion belt",
            "<p>The belt has three independent pockets, holding ten restorative balms, ten mana tonics and ten endurance draughts. Transfer between pack and belt with the Belt button. Belt contents occupy no bag slots but still weigh something and drop on death. Quick potion buttons consume belt supplies first, then pack supplies.</p>");
        AddCard("Rules", "sound-and-atmosphere",
            "Music and environmental sound",
            "<p>Town themes follow their region: Hearth and Home for Asterfall settlements, A Lantern in the Snow for Emberwatch, and Lights on Still Water for Lanternwake. Music softens during combat and spell preparation; entering the lobby fades the world away.</p>" +
            "<p>Woodland wind, frozen winds and settling ice, swamp frogs and reeds, flooded stone, root caverns, furnaces and ancient dungeon echoes have separate environmental soundscapes. Nearby visible fountains add localized water; interiors soften the outdoors.</p>" +
            "<p>Settings → Sound & Atmosphere offers independent effects, ambience and town-music controls. Each channel can be set to zero; V mutes all audio. The current soundscape is named in the window. Sound-test buttons play a dragon cue and cave drips. Nearby visible creatures have spatial idle, attack, hurt and death cues, including dragons, orcs, beasts, marsh creatures, bone creatures and wraiths. Dungeons also punctuate their loops with dripping water, chains and low rumbles.</p>");
        // The level-disadvantage formula in this text is fixed wording and is not generated from
        // the combat code.
        AddCard("Rules", "frostmere-danger", "Frontier level bands and danger",
            "<p>Frostmere's western foothold: level 5 wolves. Glasswind: level 7; central glacier: level 10; eastern marches: level 13; far eastern ridges: level 16 and higher. Casters may be one level above their band. Emberwatch is a protected distant refuge. Mireveil begins at levels 8–9 and rises toward levels 15–19 beyond the Lanternwake routes.</p>" +
            "<p>Direct enemy attacks in every land multiply damage for level disadvantage by min(2.4, 1 + max(0, enemy level − hero level) × 0.20), after armor and wards and before elemental resistance. Area breath uses its stated power and resistance. Ordinary gear and trained skills at level five permit Frostmere's western foothold; level eight is the intended Mireveil foothold. A level-one character should retreat from either land.</p>");
        // The interruption formula is also fixed text; the enemy-cast formula appears separately
        // in the dungeon card below.
        AddCard("Rules", "rules-combat", "Turns, combat & concentration",
            "<p>Normal turns last 2 seconds. Click to preview a route; double-click to move instantly. Sand permits two steps; water two with stamina, one without. Water drains 10 endurance per turn; without endurance or Enduring Breath, drowning deals 15 HP per turn.</p>" +
            "<p>Magic warms for one turn, then a held spell releases instantly when an action is ready. Casting skill adds spell power and reduces interruption. Friendly fire applies to area fields. Fire resistance combines equipment and Ember Mantle (40%), capped at 80%.</p>" +
            "<p>Interruption probability: clamp(0.02 + damage / HP-before-impact × 0.9 + max(0, attacker level − caster level) × 0.012 − Casting rank × 0.0015, 0.01, 0.80).</p>",
            true);
        AddCard("Rules", "defense-and-worn-effects", "Defensive limits and worn item effects",
            "<p>Enemy d20 attacks use the same natural-roll safeguards as player attacks: a natural one misses and a natural twenty lands despite armor. A deliberate, active evasion ability still protects for its advertised duration. Armor remains valuable but cannot turn a stationary character permanently unhittable.</p>" +
            "<p>Advanced wards grow by the foundation ward's power plus one point per three additional ability levels, rounded up. They reduce each incoming hit for their duration; their power does not inherit the much larger direct-damage growth. Higher wards provide seven to eleven points of per-hit mitigation.</p>" +
            "<p>Ring level and class requirements are enforced when equipping. Spell power includes every worn body slot and ring. Attribute bonuses from all worn items are capped at +6 per attribute, while elemental resistance uses its own existing cap. Item and quest cards describe the real effects used by combat.</p>");
        // These avoidance and mitigation formulas are literal text and are not computed from the
        // combat code.
        AddCard("Rules", "encounter-pressure", "Armor, dangerous opponents & encounter preparation",
            "<p>Physical avoidance uses 10 + floor(max(0, Armor − 10) / 2) + floor(character level / 2). Hostile spell avoidance instead uses 10 + max(0, Wisdom modifier) + floor(character level / 2). The enemy adds its level + 3 to a d20 roll. Moving off a marked square avoids that targeted attack; natural-roll and active-evasion rules still apply.</p>" +
            "<p>Physical hits subtract floor(max(0, Armor − 12) / 2); hostile spells subtract a positive Wisdom modifier. Active ward power also absorbs damage. A landed hit retains at least 25% of its base impact before level-disadvantage scaling, elemental resistance and special relic reactions. Heavy armor therefore protects without making routine opponents harmless, and plate alone does not stop magic.</p>" +
            "<p>Wolves have more endurance and stronger bites than meadow insects. Ordinary opponents gain a modest health increase beyond level three; major guardians retain their authored health budgets. Targeted wind-ups, spell concentration, finite potions, class training, resistance gear and choosing manageable groups remain central to surviving an expedition. Enemy XP awards and level thresholds are unchanged by this encounter revision.</p>");
        // The thresholds for levels 10, 14 and 21 come from Adventurer.Threshold; the stat-cost
        // and carry-weight numbers are literal.
        AddCard("Rules", "rules-progression", "Progression, equipment & training", $"<p>Levels 1–21 use the shared MMO pacing curve. Ordinary same-level rewards grow linearly, while the encounter budget grows quadratically, with a gradual additional 1–15% from level 6 through level 20. Level 10 requires {Adventurer.Threshold(10):N0} XP; level 14 requires {Adventurer.Threshold(14):N0}; level 21 requires {Adventurer.Threshold(21):N0}. Level gains grant three unspent stat points. Increasing a stat costs 1 + max(0, current permanent base − 13) / 4, using integer division. Thus 18 costs two points and 22 costs three.</p><p>Paid coaching covers half a rank’s uncoached practice, with a minimum of 50 uses; every fifth use receives one extra practice credit, exactly a 20% boost. Reserve bars remain hidden in play. Trainers show progress toward the next skill rank. Coaching fees follow skill proficiency, independently of character level, with a larger premium beyond Apprentice. Ability tuition preserves the level 1–5 fees, then rises with the difficulty of the lesson.</p><p>Each body slot and ten ring slots is independent. Carried capacity is 60 + Strength × 6 lb. Gear, backpack contents and coins count toward weight. Characters start without a backpack, with eight loose inventory slots and 150 silver. Edrin sells your only sixteen-slot backpack for 1 gold. His quests upgrade it to 24 slots at level 5, 32 at level 10, 40 at level 20, and 48 after a level-21 multi-boss trial. Contents and binding stay intact.</p>", true);
        AddCard("Rules", "rules-economy", "Loot, banking & recovery",
            "<p>100 silver = 1 gold; 100 gold = 1 platinum; 100 platinum = 1 palladium. Merchants apply Charisma discounts; sell value is half the base price. Bankers handle balances and account records; wall-mounted vault doors store items. Standard vault: 100 slots. Grand vault: 300 slots, 25 platinum.</p>" +
            $"<p>Fallen souls linger for ten minutes. Cleric Resurrect (level 11, advanced guild) preserves experience and belongings. Single-use Dawn’s Reprieve preserves belongings but charges the usual XP loss. Both return 10% health and zero mana/endurance. Manual or timed soul release applies normal XP loss and scar, and drops worn gear, belt bottles and carried coins. One bound equipped backpack and its contents return with the adventurer. Without a backpack, loose items drop. Buying Edrin’s first pack establishes its permanent binding. Upgrade that same pack through his quests; there are no additional bags. Equipment and belt transfers are forbidden in combat. Mobs can take loot and drop it when killed. Stand on the loot tile and right-click it, press L or use Loot. Ground loot never blocks movement or becomes a combat target. Monster remains expire after 10 minutes, deliberately dropped items after one hour, and player death belongings after one day; absolute deadlines survive server downtime. Authored caches do not decay. Recall rings cost 75 base silver, anchor on equip, and are consumed after successful recall on removal.</p>" +
            "<p>Offline characters and worlds are session-only. Online characters and the shared world persist in atomic server checkpoints. The server validates ownership and commands; accounts, gear, progress and administrative item changes survive a clean restart.</p>",
            true);
        // The GM tools card describes permission gates in fixed text only.
        AddCard("Rules", "rules-gm", "GM tools & account capabilities", "<p>GM tools appears only when the online account has at least one configured tool capability. F10 follows the same permission gate. The invulnerability tool grants immediate four-square movement, untimed attacks and instant spell preparation/release. GM attacks consume no endurance and GM spells consume no mana. Turning GM on completes a pending incantation. Terrain collision, line of sight, weapon range, learned spells and character level requirements remain enforced. Toggle off to restore ordinary costs and timers.</p>" +
                 "<p>Authorized destinations include Mireveil, Lanternwake, Abbey, Maw, Nocturne and Eclipse. Armory supplies the current class armor and compatible weapons without duplicating owned items or overfilling the pack. It does not raise character level; use Mastery separately when inspecting high-level equipment.</p>" +
                 $"<p>Leaving for the lobby requires thirty continuous seconds out of combat. Online account ranks run from 1–255, with separate server-owned thresholds for each capability. Hidden GMs are omitted from other players’ appearance, nameplate and inspection data; hiding is separate from invulnerability. Removing permission also removes active hidden mode. GM world announcements appear on every player’s screen. Authorized shutdown timers warn every five minutes, then every minute for the final five, save progress and stop the server. The admin site can schedule or cancel a shutdown and edit the message shown on world entry. Offline tools remain a local capability.</p>",
                 true);
        // The percentages here are literal and are not read from Catalog.EquipmentDropChance,
        // which the creature cards use.
        AddCard("Rules", "rare-table", "Global rare rolls",
            "<p>Per eligible player kill: level 6+ weapon roll 0.8% (dragon 10%), equally selects Glowing Black Bastard Sword, Starfall spellstaff, or Gale Edge. Level 3+ Recall ring 1.2%, Emberguard ring 2%. Level 8+ Ice Comet scroll 0.2% (dragon 3%). Level 6+ Lightning Storm scroll 0.3%.</p>" +
            "<p>Frostmere named bosses carry their authored unique item; those guaranteed drops are separate from this random table. Respawns restore authored carried rewards after the full delay: 90 seconds for starter wildlife, two minutes for ordinary dungeon enemies, three minutes for roaming wildlife, four minutes for outdoor camps, thirty minutes for mid-tier rare lairs, and twelve hours for major named bosses. Timers begin only on death; no additional actors are spawned while alive. Guard kills do not grant player XP or global rare rolls.</p>");
        // These armoury rates and eligibility lists are also fixed text, while each bestiary card
        // prints its own computed pool and chance.
        AddCard("Rules", "living-equipment-table", "Armory families and returning weapons", "<p>The additional armory roll is independent of the original global rare table: 3.5% per eligible ordinary player kill, 22% per mid-tier lair guardian, 30% per major named guardian or dragon. One item is chosen equally from that creature's eligible pool; the bestiary lists the actual pool.</p><p>Level 7+ humanoids can drop the silver rapier; level 10+ humanoids can drop the moon dagger. Returning Axe: level 8+ orcs, hobgoblins, bandits, fenstalkers, rotguards and Oruun. Returning Hammer: level 8+ skeletons, bone archers, the Drowned Cantor, snow goblins, frost cultists, rime giants and ice sentinels. Level 14+ humanoids, casters and named guardians add all six awakened armor families.</p><p>Returning weapons reach four squares, preserve their single equipped item through the outbound and return arc, and need no ammunition. Axe uses One-hand slash; Hammer uses Blunt. Normal recovery remains 2.2 / 2.3 seconds respectively. They work with shields when the class permits both.</p><p>Sunwarden, Dawnwoven, Starweave, Duskcaller, Thornstalker and Stormfist each provide separate chest, bracer and leg pieces, with class-specific quest rewards. Awakened chests are available through a quest chain and rare drops. Worn attributes contribute across all equipped slots (maximum +6 per attribute); spell bonuses also sum across worn slots. Appearance remains modular.</p>", true);
        AddCard("Rules", "mireveil-expedition", "Mireveil Fen expedition",
            "<p>The amber portal southwest of Willowcross outpost at Asterfall (89,81) leads to Mireveil (8,55). Lanternback shoals begin at levels 8–9; the Reedguard March rises through 10–12, the Drowned Parish 12–14, and the eastern root banks 15–16. Follow the dry boardwalks to Lanternwake at (54,80) for banking, supplies, healing, tanning and recall rings.</p>" +
            "<p>Bellwater Abbey at (105,32) leads to Mother Veyra, the Drowned Cantor (level 16). The Verdant Maw at (153,78) leads to Oruun, Root of Ruin (level 19), a four-square root guardian. These are distinct dungeon layouts with optional hazardous pools and dry routes. Lanternwake's sage gives the Abbey quest, then the Root quest, with armor suited to every class.</p>" +
            "<p>Bogtoad and mirewitch attacks use poison resistance. Fenstalker bites are physical. Foul water and acid remain environmental hazards; stay on the boardwalk or use the dry routes. All populations are finite and respawn only after death.</p>",
            true);
        // The quest count is the only live value here: the length of QuestCatalog.All.
        AddCard("Rules", "campaign-story", "Quests and a road into darkness",
            $"<p>The campaign contains {QuestCatalog.All.Length} quests, including six class-exclusive relic trials. Its landmarks include mechanisms, memorials, beacons, letters, sanctuaries, named encounters and a route that can be completed without killing. Story objectives are ordered and count only after acceptance. A completed assignment is turned in before an unfinished assignment at the same giver.</p>" +
            "<p>Asterfall’s immediate gate approaches contain level-one bees and beetles, with low awareness and generous spacing. Higher-level humanoids occupy deliberate war camps, patrol near home and pursue attackers temporarily before returning. Forest animals occupy woodland clearings. Ordinary dungeon levels and remote lands remain progressively more dangerous; residents give level-aware guidance.</p>" +
            "<p>Nocturne’s gate is in the Ashen Observatory at (49,36). The Nocturne Expanse leads to the Palace of the Last Eclipse, defended by Avaroth. Its gloomweavers and sovereign deal shadow magic, so shadow resistance on the late rewards has a real combat use. No lantern reveals only your square; a lit lantern reaches two squares. The six class relics have bounded real effects with recovery or combo rules, documented on their item cards.</p>",
            true);
        AddCard("Rules", "greywind-relocation", "Asterfall, Willowcross and Greywind March",
            "<p>Asterfall Isle keeps its starting city. Willowcross is now a small supply outpost at (128,68), on the former Thornwatch site. Its old northern settlement footprint is wilderness again. The Greywind crossing at (151,68) leads to a larger 192×128 temperate frontier.</p><p>Follow Greywind’s connected watchroad east from (12,64) to Thornwatch at (137,76). Western heath creatures begin around level five; camps inland rise toward fourteen. Thornwatch’s advanced class masters, bank, tanner and sage have moved together. The courier’s final stone, Rogue dead drop and Astronomer Cael moved with their related directions and quest steps.</p>",
            true);
        // The guardian names, levels and the 22% rate in this card are fixed wording.
        AddCard("Rules", "midtier-lairs", "Mid-tier named lairs and rare rewards", "<p>Sereva the Brine Widow (Saltglass, level 7), Old Bracken (Hollowroot, level 10), Captain Nhal (Drowned Halls, level 4) and Gaoler Kharzug (Iron Warrens, level 6) are optional named lairs. They have unique local-creature artwork, stronger stats than ordinary residents, three-times base creature XP before the player-level cap, and thirty-minute death respawns.</p><p>The local equipment roll is 22% per credited player kill, selecting one item equally from that guardian’s listed pool. Two rings work for every class. A shield serves Knights/Clerics, a focus serves Clerics/Wizards/Thaumaturges, and agile bracers serve Rogues/Martial Artists. These mid-tier items have bounded attributes and resistance, below class-trial relic strength. Guard kills do not roll them.</p>", true);
        AddCard("Rules", "class-roles", "Class roles and resources",
            "<p>Knights have three endurance techniques and three spells: Dawn Renewal, Oath of Vitality and Turn Undead. Their mana pool is 12 + half Wisdom (rounded down) + 2 per level after the first. Rogues and Martial Artists each have four endurance techniques and no mana pool.</p>" +
            "<p>Wizards, Thaumaturges and Clerics retain their full spellbooks. Offensive spells deal three times their calculated power to account for the separate preparation and release actions. Their health grows more slowly than melee classes. Oath of Vitality increases maximum health by 20 + twice character level for 60 turns, refreshes without stacking, and expires on death. Turn Undead affects explicitly marked undead families only; an invalid target preserves the prepared spell.</p>" +
            "<p>Existing characters retain progress. Retired abilities are cleared without refunds. Retired discovery manuals remain sellable; new drops and trainers offer current abilities only.</p>",
            true);
        // This is a fixed description of the server setup and account pages.
        AddCard("Rules", "private-server", "Online play and private administration",
            "<p>Start-Zennevo.cmd starts the authoritative game server and HTTPS gateway; Play-Online.cmd connects the desktop client. Online characters start fresh and persist on the server, with up to ten connected characters. Creatures, doors, ground loot and backpack ownership share one world; exploration and character progress remain private. The distributed client requires online sign-in; internal development fixtures are excluded from the public executable.</p>" +
            "<p>The local Steward's Desk at http://127.0.0.1:5078/admin manages invitation-only accounts and ranks 1–255, inspects characters and edits existing item definitions. Server capability thresholds control privileged commands. The first owner is created using the setup key in the server data folder. See docs/server-setup.txt for backups and setup. The public game endpoint is https://play.example. Its browser account page supports invitation registration, sign-in and a read-only view of the owner’s characters and worn equipment; the administrative panel remains local to the server PC.</p>",
            true);
        AddCard("Rules", "conversation-topics", "Conversation topics and character flags",
            "<p>NPC conversations separate useful guidance from quest offers. Sage Elowen introduces the Veilbinder as its own topic; an unrelated quest is not pinned beneath unfinished bag instructions. Choose the topic or eligible quest you want to discuss.</p>" +
            "<p>Accepted and completed quest flags belong to the current character. Turning in one assignment unlocks later eligible work at the same NPC according to its prerequisite and level. Indicators distinguish available quests, completed objectives ready to turn in, and unseen dialogue. Read topics are recorded separately from completed quests.</p>" +
            "<p>Offline flags live in the running session. Online characters persist dialogue flags, discovered lands, quests and exploration in the server checkpoint.</p>",
            true);
        AddCard("Rules", "map-access", "Town maps, discovered worlds and local dungeons",
            "<p>The sidebar MAP tab shows the labeled starting-town chart inside Asterfall and the wider land chart outside. OPEN ATLAS provides a selector for outdoor lands the character has actually visited; visiting sets that character's discovery flag. A map lookup never moves the character.</p>" +
            "<p>Dungeon maps remain local to the dungeon currently occupied, with only explored cells shown. Remote dungeon maps are not available from the outdoor-land selector. GM survey is a separate testing capability and does not overwrite the character's normal exploration history.</p>",
            true);
        AddCard("Rules", "royal-court", "The Hall of the Crown",
            "<p>King Aurelian holds audience on his throne, with Queen Seraphine, Pip the court jester and four royal guards. The court has distinct conversations about duty, supply routes and service.</p>" +
            "<p>The Crown’s Trust is a three-part, non-repeatable questline at levels 3, 6 and 9. Survey the road to Willowcross, investigate the Iron Warrens, then defeat Gaoler Kharzug and read the Unbroken Oathstone. Each commission requires the preceding reward to be claimed. Rewards total 9 gold 50 silver, staged XP and the Crownward Signet: +2 Constitution and 8 fire resistance, usable by every class from level 9. The separate orc patrol remains repeatable.</p>");
        AddCard("Rules", "profile-designer", "Profile portraits and equipment",
            "<p>Creation offers Male and Female characters and a separate profile portrait designer. Each sex has eight illustrated faces with two authored grooming looks: 32 portraits in total. Face choices include different complexions, ages, hair colors, facial hair and scars; these are coordinated illustrated looks rather than independently layered facial parts. Choose the portrait during creation; it becomes permanent on entering the world. Clicking the sidebar portrait opens the Character gear screen. Cancel leaves the creation draft unchanged.</p>" +
            "<p>The illustrated profile is cosmetic. The Character screen paper doll and world sprite continue to render actual equipped items. Online portrait choices persist with the character in the server checkpoint. Offline choices remain in the running session.</p>");
        AddCard("Rules", "ring-placement", "Pick up and place equipment",
            "<p>Click an item to pick it up on the cursor, then click its destination. Compact equipment, ring, belt and bag panels leave the pack available; compatible destinations glow green. An occupied ordinary ring or gear slot swaps its previous item back to the source and selects that item on the cursor. Class, level, capacity, combat and action restrictions still apply.</p>" +
            "<p>Shift-click selects one item from a stack. Use the mouse wheel or the quantity controls (+, −, Half and All) to adjust a stack. Right-click or Escape cancels the selection. The real item remains at its source until the server accepts the complete transfer, so cancelling cannot drop or lose it. Picking up ground loot does not wait for or consume a combat action.</p>" +
            "<p>Recall rings keep their special rule: the Recall button teleports you and destroys the bound ring. They cannot be swapped or dragged off a finger.</p>");
        // The enemy-cast interruption clamp in this card is fixed text.
        AddCard("Rules", "dungeon-polish", "Dungeon populations, supplies and enemy casting",
            "<p>Caves and dungeons receive a bounded increase of roughly 25% in ordinary inhabitants, limited to two through six additions where spacing allows. Additional inhabitants use local species and levels, avoid entrances and named lairs, and retain normal XP and respawn timers. Unsupported freestanding dungeon doors are removed without changing walls or travel links.</p>" +
            "<p>Abandoned expedition packs contain two restorative balms, one lantern and modest coin. Advanced class scroll bundles are no longer scattered in those packs. Ordinary dungeon kills have a 5% chance to award one eligible discovery scroll/manual, selected equally from abilities within -3 to +2 levels of the creature; special Frostmere and ultra-rare spells are excluded.</p>" +
            "<p>Ordinary damage interrupts an enemy cast with probability clamp(0.05 + 0.6 × damage / maximum health, 0.05, 0.25). A successful concentration check preserves the cast timer. Explicit stun abilities retain their guaranteed control, and player concentration uses its existing separate formula. XP pacing is unchanged.</p>");
        AddCard("Rules", "tester-categories", "Organized GM tools",
            "<p>GM tools groups controls into Areas, Mobs, Items, Character and World / GM categories. Online controls are filtered by the account’s actual server capabilities. Area controls travel to the current geography, including Thornwatch in Greywind March. Item and creature controls retain their normal validation, and the server checks every privileged command.</p>",
            true);
        // Builds one row per level from 1 to 21. Level 21 shows dashes for the next-level cost and
        // kill count, and the other rows call ProgressionPacing for both.
        AddCard("Rules", "experience-road", "MMO experience milestones",
            "<table><tr><th>Level</th><th>Total XP</th><th>XP to next</th><th>Ordinary same-level kills</th></tr>" +
            string.Join("", Enumerable.Range(1, 21).Select(level => $"<tr><td>{level}</td><td>{Adventurer.Threshold(level):N0}</td><td>{(level == 21 ? "—" : ProgressionPacing.LevelCost(level).ToString("N0"))}</td><td>{(level == 21 ? "—" : ProgressionPacing.OrdinaryKillsPerLevel(level).ToString("N0"))}</td></tr>")) +
            "</table><p>Kill counts are encounter-equivalent budgets before quest rewards, rare guardians, trivial-enemy reduction or player-level award caps. They are not measured play-time promises.</p>");
        // Appends the closing part: the footer and the script. The script fills the category list
        // from each card's data-category, filters cards by text and category, wires up the
        // header's data-filter links, clears the filters when an in-page card link is clicked, and
        // paints each map canvas from its tile string. ExportArchivePages reuses this whole part
        // as the ending of every page it writes.
        html.Append(@"
</div></main><footer>Generated from current Catalog, Region, QuestCatalog and Tanning definitions. Full item stats and restrictions: <a href=""Zennevo-Item-Codex.html"">Item Codex</a>. Authoritative behavior remains in the simulation source. Planned entries are labelled explicitly.</footer>

<script>

const cards=[...document.querySelectorAll('.card')],q=document.querySelector('#search'),c=document.querySelector('#category');

[...new Set(cards.map(r=>r.dataset.category))].sort().forEach(v=>{let o=document.createElement('option');o.value=o.textContent=v;c.append(o)});

function filter(){let n=0;for(const r of cards){r.hidden=!(r.textContent.toLowerCase().includes(q.value.toLowerCase())&&(!c.value||c.value===r.dataset.category));if(!r.hidden)n++}document.querySelector('#count').textContent=n+' / '+cards.length+' entries'}

q.oninput=c.onchange=filter;document.querySelector('#clear').onclick=()=>{q.value=c.value='';filter()};

document.querySelectorAll('[data-filter]').forEach(a=>a.onclick=e=>{e.preventDefault();q.value='';c.value=a.dataset.filter;filter();window.scrollTo({top:document.querySelector('main').offsetTop-100,behavior:'smooth'})});

document.querySelectorAll('a[href^=""#region-""],a[href^=""#item-""],a[href^=""#quest-""]').forEach(a=>a.onclick=()=>{q.value=c.value='';filter()});

const colors=['#135b92','#d8bb76','#73916a','#bd9d6c','#b6bdc4','#84939d','#25313e','#224e38','#354656','#efd576','#f1b44f','#e26737','#8ba279','#bba77d','#805b36','#59dfe6','#8c5835','#c99960','#3c694c','#92ad38','#a9dce9'];

document.querySelectorAll('canvas.map').forEach(canvas=>{const ctx=canvas.getContext('2d'),w=+canvas.dataset.width,dark=canvas.dataset.dark==='1';[...canvas.dataset.tiles].forEach((v,i)=>{const t=v.charCodeAt(0)-65,r=+canvas.dataset.region;ctx.fillStyle=dark&&[0,18].includes(t)?'#282039':dark&&[2,3,4,5,12].includes(t)?'#756c8c':dark&&[6,8].includes(t)?'#211d2c':r>=8&&r<=12&&[2,3,12].includes(t)?'#d9e7ed':r>=15&&r<=17&&t===0?'#173f43':r>=15&&r<=17&&t===3?'#957655':r>=15&&r<=17&&t===2?'#537359':colors[t];ctx.fillRect((i%w)*4,Math.floor(i/w)*4,4,4)})});filter();

</script></body></html>
");
        // Resolves the path to a full path and creates its folder before writing;
        // ExportArchivePages creates the same folder again.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The single document is never written out as it is; it is split into category pages and
        // an index.
        ExportArchivePages(path, html.ToString());

        // This local function is usable from the earlier lines because local functions are visible
        // throughout their enclosing method. Its exact markup is what ExportArchivePages' regex
        // matches: a class starting with "card", data-category before id, and single quotes. A
        // change to either side needs the other changed too. Category, id and title are encoded;
        // the body is inserted raw.
        void AddCard(string category, string id, string title, string body, bool wide = false)
            => html.Append($"<article class='card{(wide ? " wide" : "")}' data-category='{E(category)}' id='{E(id)}'><span class='tag'>{E(category)}</span><h3>{E(title)}</h3>{body}</article>");
    }

    /// <summary>
    /// Holds one parsed card: its category, its id, its decoded title and the full article HTML as
    /// it was written.
    /// </summary>
    private sealed record ArchiveEntry(string Category, string Id, string Title, string Html);

    /// <summary>
    /// Maps each card category to a file-name stem and a heading. This order sets the page write
    /// order, the nav link order and the index link order. Every category passed to AddCard must
    /// appear here exactly once, or ArchiveFile's Single throws.
    /// </summary>
    private static readonly (string Category, string Id, string Title)[] ArchiveSections =
    [
        ("Land", "Lands", "World lands"),
        ("Region", "Maps", "Maps and travel"),
        ("Landmark", "Landmarks", "Story landmarks"),
        ("Creature", "Bestiary", "Bestiary"),
        ("Class", "Classes", "Classes"),
        ("Spell", "Spells", "Spells and techniques"),
        ("Quest", "Quests", "Quests"),
        ("Item", "Items", "Special items"),
        ("Skill", "Skills", "Skills"),
        ("Crafting", "Crafting", "Crafting"),
        ("Rules", "Rules", "Game rules"),
    ];
    /// <summary>
    /// Category "Item" has the stem "Items", so its file name ends in "-Wiki-Items.html".
    /// </summary>
    private static string ArchiveFile(string category)
        => "Zennevo-Wiki-" + ArchiveSections.Single(s => s.Category == category).Id + ".html";

    /// <summary>
    /// Reuses the head, header and toolbar as the opening of every page, and the footer and script
    /// as the ending. Each page gets only its own category's cards.
    /// </summary>
    private static void ExportArchivePages(string path, string fullDocument)
    {
        // Matches appear in document order, which keeps Export's card order within each section.
        // The lazy match stops at the first </article>, which works because no card body contains
        // a nested article. The title is taken from the h3 and decoded, since AddCard encoded it;
        // the pages encode it again when they use it.
        var entries = Regex.Matches(fullDocument,
            "<article class='card[^']*' data-category='([^']+)' id='([^']+)'>.*?</article>",
            RegexOptions.Singleline).Select(m => new ArchiveEntry(
                m.Groups[1].Value, m.Groups[2].Value,
                WebUtility.HtmlDecode(Regex.Match(m.Value, "<h3>(.*?)</h3>", RegexOptions.Singleline).Groups[1].Value),
                m.Value)).ToArray();
        // ToDictionary throws if two cards share an id, so every card id must be unique across the
        // whole archive. Each value is the section file name followed by '#' and the id, for
        // example the items page + "#item-x".
        var destinations = entries.ToDictionary(e => e.Id, e => ArchiveFile(e.Category) + "#" + e.Id);
        // In-page anchors like href='#item-x' are rewritten to the page that now holds that card,
        // for example 'Zennevo-Wiki-Items.html#item-x'. Anchors with no matching card id are left
        // untouched, so the toolbar's href='#' links keep working.
        string Links(string html) => Regex.Replace(html, "href='#([^']+)'", m =>
            destinations.TryGetValue(m.Groups[1].Value, out var target) ? "href='" + target + "'" : m.Value);
        // The doubled quotes in Export's verbatim string produce these plain double quotes, so the
        // marker matches exactly.
        var marker = "<main><div class=\"grid\">";
        // mainStart points just past the marker, so the prefix includes the opening grid div.
        var mainStart = fullDocument.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
        // The search starts from mainStart. The suffix begins where the grid closes and includes
        // the footer, the script and the closing tags.
        var mainEnd = fullDocument.IndexOf("</div></main><footer>", mainStart, StringComparison.Ordinal);
        var prefix = fullDocument[..mainStart];
        var suffix = fullDocument[mainEnd..];
        // The new nav links to the index, the item codex and every section page. It replaces the
        // header's filter links, which only worked with every card on one page.
        var nav = "<nav><a href='Zennevo-World-Wiki.html'>Archive index</a><a href='Zennevo-Item-Codex.html'>Item Codex</a>" +
            string.Join("", ArchiveSections.Select(s => $"<a href='{ArchiveFile(s.Category)}'>{E(s.Title)}</a>")) + "</nav>";
        // The lazy, single-line match replaces the header's nav element in the prefix; the toolbar
        // has no nav element.
        prefix = Regex.Replace(prefix, "<nav>.*?</nav>", nav, RegexOptions.Singleline);
        // Every section page is written into the same folder as the index.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        foreach (var section in ArchiveSections)
        {
            // Takes this category's cards in document order, with their in-page anchors rewritten.
            var cards = string.Join("", entries.Where(e => e.Category == section.Category).Select(e => Links(e.Html)));
            // These are plain string replacements of exact literals from Export's head. If those
            // literals change there, the replacements quietly do nothing. The section title is
            // encoded.
            var page = prefix.Replace("<title>Zennevo · World Archive</title>",
                "<title>" + E(section.Title) + " · Zennevo</title>")
                .Replace("<h2>Echoes of the Veil</h2>", "<h2>" + E(section.Title) + "</h2>");
            // File.WriteAllText replaces any existing page of the same name.
            File.WriteAllText(Path.Combine(directory, ArchiveFile(section.Category)), page + cards + suffix);
        }

        // The index page holds a guide card first, then one compact card for each entry.
        var index = new StringBuilder();
        index.Append("<article class='card wide' data-category='Guide' id='archive-guide'><span class='tag'>START HERE</span><h3>The world archive</h3><p>Choose a category or search every entry below. This index links to the current generated game definitions; maps are GM reference maps and do not grant player discovery.</p><p>");
        foreach (var section in ArchiveSections)
            index.Append($"<a style='display:inline-block;margin:6px 18px 6px 0' href='{ArchiveFile(section.Category)}'>{E(section.Title)} ({entries.Count(e => e.Category == section.Category)})</a>");
        index.Append("</p></article>");
        foreach (var entry in entries)
        {
            // Replaces tags with spaces and decodes entities to get plain text. The result goes
            // into a hidden span so the toolbar search, which matches textContent including hidden
            // elements, finds entries by their full body text while the index shows only titles.
            var stripped = WebUtility.HtmlDecode(Regex.Replace(entry.Html, "<[^>]+>", " "));
            // The "index-" prefix keeps these summary cards from reusing a real card id.
            index.Append($"<article class='card' data-category='{E(entry.Category)}' id='index-{E(entry.Id)}'><span class='tag'>{E(entry.Category)}</span><h3><a href='{destinations[entry.Id]}'>{E(entry.Title)}</a></h3><span hidden>{E(stripped)}</span><a href='{destinations[entry.Id]}'>Open entry →</a></article>");
        }
        // Embeds the map from id to page as a JSON object. On load, a hash that names a card id,
        // such as "#item-x", replaces the location with that card's section page and anchor, so
        // single-page links still resolve. An unknown hash does nothing, and decodeURIComponent
        // handles percent-encoded ids.
        var redirect = "<script>const legacyEntries=" + JsonSerializer.Serialize(destinations) +
            ";const legacyId=decodeURIComponent(location.hash.slice(1));if(legacyEntries[legacyId])location.replace(legacyEntries[legacyId]);</script>";
        // Only the index page gets the redirect script, which is inserted just before </body>.
        File.WriteAllText(path, prefix + index + suffix.Replace("</body>", redirect + "</body>"));
    }

    /// <summary>
    /// The checks run from largest unit down, inclusive: 7200 seconds shows "2 hours", 90 shows
    /// "1.5 minutes" and 45 shows "45 seconds". The "0.#" format drops a trailing ".0".
    /// </summary>
    private static string RespawnLabel(double seconds) => seconds >= 3600 ? $"{seconds / 3600:0.#} hours"
        : seconds >= 60 ? $"{seconds / 60:0.#} minutes" : $"{seconds:0} seconds";

    /// <summary>Uses a fitted v11 weapon, robe or split-out armor cast for item icons.</summary>
    private static string? IconV11(string key)
    {
        // A weapon crop is used when one exists; the armour crop is tried only when there is no
        // weapon crop.
        var cut = ContentIllustrations.Weapon(key) ?? ContentIllustrations.Armor(key);
        return cut is null ? null : CroppedIllustration(cut, key);
    }

    /// <summary>Emits a nonlooping SVG crop from the bordered illustration grid.</summary>
    private static string CroppedIllustration(IllustrationCut cut, string label)
    {
        // Scales the crop by one factor so that it fits inside 110×110, then centres it. For a
        // 220×110 crop, scale = min(0.5, 1) = 0.5, giving 110×55 at x = 0 and y = 27.5.
        var scale = Math.Min(110.0 / cut.Width, 110.0 / cut.Height);
        double width = cut.Width * scale, height = cut.Height * scale;
        // The inner viewBox selects the cut's rectangle of the atlas. The image is declared at
        // full atlas size with preserveAspectRatio none, so atlas pixel coordinates match viewBox
        // units exactly.
        return $"<svg class='sprite' viewBox='0 0 110 110' role='img' aria-label='{E(label)}'><svg x='{(110.0 - width) / 2:0.###}' y='{(110.0 - height) / 2:0.###}' width='{width:0.###}' height='{height:0.###}' viewBox='{cut.X} {cut.Y} {cut.Width} {cut.Height}' overflow='hidden'><image href='../src/ProjectLegacy.Game/Content/Campaign/{E(cut.Atlas)}.png' width='{cut.AtlasWidth}' height='{cut.AtlasHeight}' preserveAspectRatio='none'/></svg></svg>";
    }
}
