/*
 * Builds fixed campaign scenes for the overnight gallery, and draws and handles the party HUD and
 * the fellowship window. SetupOvernightScene reads the scene name from
 * frontierScenes[frontierScene], picks a profession from it, builds a fresh CampaignWorld and
 * resets the UI state. It then offers the name to a chain of Setup*Scene methods and stages the
 * scene itself only when none of them claims it. StageOvernightHero and StageBesideCreature place
 * the hero. On frame 89, PrepareOvernightFrame uses reflection to write a weapon or spell effect
 * into the world. The party HUD drawing and click handling share partyView, partyExpanded and the
 * Party* rectangles, so both use the same geometry.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Throws InvalidOperationException when a staged check fails. The armour, vault and switch
    /// cases below run only after every chained Setup method has returned false.
    /// </summary>
    private void SetupOvernightScene()
    {
        var scene = frontierScenes[frontierScene];
        // For example, "armor-rogue" selects the profession for which MatchesArmorScene holds.
        // Single throws when no profession's lowercased name equals the suffix. Names that no
        // branch matches fall back to Cleric.
        var profession = scene == "audio-ward" ? Profession.Wizard
            : scene.StartsWith("armor-") ? Enum.GetValues<Profession>().Single(p => MatchesArmorScene(scene, p))
            : scene is "returning-axe" or "ignareth-rig" ? Profession.Knight
            : scene == "returning-hammer" ? Profession.Cleric
            : Profession.Cleric;
        choice = new CharacterChoice("Wayfarer", profession, 0, CharacterChoice.Preset(profession), 0, -1, 0, "");
        // Any one of these five command-line switches makes the world use shared campaign regions.
        // Because of ??=, roostAuditMaps is built once and reused by later scenes that read the
        // same field.
        var roostAudit = Environment.GetCommandLineArgs().Any(a =>
            a is "--campaign-staff-update" or "--campaign-frostmere-population" or "--campaign-nocturne-update" or "--campaign-roost-audit" or "--campaign-roost-final");
        campaign = new CampaignWorld(choice, 731, true, roostAudit ? roostAuditMaps ??= new SharedCampaign(null).Regions : null);
        var world = campaign;
        front = FrontScreen.Playing;
        modal = "";
        abilityCursor = null;
        pendingStair = null;
        conversationNpc = null;
        portraitDesignerOpen = false;
        targetPickerTile = null;
        // Uses the first non-null action-bar slot, or null when the bar is empty.
        selectedAbility = world.Hero.ActionBar.FirstOrDefault(id => id != null);
        sidebarTab = 3;
        serviceFeedback = "";
        // The chained assignment sets every paging and selection counter to zero in one statement.
        buyPage = sellPage = shopPage = tanningPage = bookPage = journalPage = journalSelection = 0;
        selectedBookSpell = -1;
        worldV15Scene = null;
        overnightWeapon = null;
        overnightSpell = null;
        world.Test("mastery");
        world.ToggleGameMaster();
        // Sets each creature's Clock through reflection, looked up by name. GetProperty returns
        // null when no public property has that name, and the SetValue call then throws.
        foreach (var mob in world.Regions.SelectMany(r => r.Mobs))
            typeof(Creature).GetProperty("Clock").SetValue(mob, 1000d);

        // The || chain short-circuits, so the first method that returns true owns the scene and no
        // later method runs. Each method returns false for names it does not handle.
        if (SetupFellowshipScene(scene) || SetupElementalScene(scene) || SetupNocturneScene(scene) || SetupFrostmereScene(scene)
            || SetupTrainingScene(scene) || SetupOrbRevisionScene(scene) || SetupQuestPolishScene(scene) || SetupSpellbookScrollScene(scene)
            || SetupItemInspectionScene(scene) || SetupMovingAreaScene(scene) || SetupItemizationScene(scene) || SetupGlacierScene(scene)
            || SetupAetherScene(scene) || SetupMeditationScene(scene) || SetupWorldThemeScene(scene) || SetupInteriorPolishScene(scene)
            || SetupWebsiteScene(scene) || SetupCursorInventoryScene(scene) || SetupCleanupScene(scene) || SetupCharacterVisualScene(scene)
            || SetupStoryScene(scene) || SetupWorldV15Scene(scene) || SetupInterfaceV15Scene(scene) || SetupRoyalScene(scene)
            || SetupInterfaceV17Scene(scene) || SetupInterfaceV16Scene(scene))
            return;

        if (scene.StartsWith("armor-"))
        {
            // Dresses the hero in the armour family first, then overrides both hands. Professions
            // without a case get the class's catalogue weapon and an empty off hand.
            EquipSceneProfession(profession);
            world.Hero.Gear["Main hand"] = profession switch
            {
                Profession.Knight => "arming-sword",
                Profession.Cleric => "returning-hammer",
                Profession.Rogue => "silver-rapier",
                _ => Catalog.Class(profession).Weapon
            };
            world.Hero.Gear["Off hand"] = profession switch
            {
                Profession.Knight => "bulwark-shield",
                Profession.Cleric => "dawn-shield",
                Profession.Rogue => "oak-buckler",
                _ => null
            };
            // Stands the hero at (40, 45) in region 0 and opens the character window.
            StageOvernightHero(new Tile(40, 45), 0);
            modal = "character";
        }
        else if (scene.StartsWith("vault-"))
        {
            // Maps the town suffix to a region index: thornwatch to 20, emberwatch to 8,
            // lanternwake to 15, and any other suffix to 0.
            var mapIndex = scene.EndsWith("thornwatch") ? 20 : scene.EndsWith("emberwatch") ? 8 : scene.EndsWith("lanternwake") ? 15 : 0;
            // Substring(6) removes the "vault-" prefix, so "vault-emberwatch" gives "emberwatch".
            var town = scene.Substring(6);
            var map = world.Regions[mapIndex];
            // Single requires exactly one interior whose name contains the town name, ignoring
            // case, and that holds a merchant; zero or several matches throw.
            var hall = map.Interiors.Single(h => h.Name.Contains(town, StringComparison.OrdinalIgnoreCase)
                && map.Residents.Any(n => n.Service == Service.Merchant && h.Contains(n.Position)));
            // The vault is the art-603 prop on the row just below the hall's top edge and strictly
            // between its left and right edges.
            var vault = map.Props.Single(p => p.Art == 603 && p.Position.Y == hall.Y + 1
                && p.Position.X > hall.X && p.Position.X < hall.X + hall.Width);
            StageOvernightHero(new Tile(vault.Position.X, vault.Position.Y + 2), mapIndex);
            var keeper = world.ResidentAt(vault.Position);
            // The same resident must be reported both at the vault tile and two tiles to its
            // right, and that resident must be a banker. With a vault at (30, 10), both (30, 10)
            // and (32, 10) must resolve to the keeper.
            var beside = world.ResidentAt(new Tile(vault.Position.X + 2, vault.Position.Y));
            if (keeper == null || keeper.Service != Service.Banker || keeper != beside)
                throw new InvalidOperationException("Wall-vault hit target mismatch: " + town);
        }
        else
        {
            switch (scene)
            {
                case "woodland":
                    // Range(22, Width - 26) scans columns 22 through Width - 5; a width of 100
                    // gives columns 22 to 95. The clearing with the most tree cover wins, with
                    // ties broken by distance to (73, 32). First throws when no clearing exists.
                    var clearing = Enumerable.Range(22, world.Map.Width - 26)
                        .SelectMany(WoodlandColumn)
                        .Where(IsWoodlandClearing)
                        .OrderByDescending(WoodlandCover)
                        .ThenBy(t => CampaignWorld.Distance(t, new Tile(73, 32)))
                        .First();
                    StageOvernightHero(clearing, 0);
                    break;
                case "camp":
                    // Stands the hero two tiles below the current map's first camp.
                    var camp = world.Map.Camps.First();
                    StageOvernightHero(new Tile(camp.X, camp.Y + 2), 0);
                    break;
                case "mireveil":
                    StageOvernightHero(new Tile(24, 51), 15);
                    break;
                case "lanternwake":
                    StageOvernightHero(new Tile(55, 81), 15);
                    break;
                case "abbey":
                    // Single requires exactly one named-boss bellwraith in region 16. The hero is
                    // placed 3 tiles right of it and 1 tile down.
                    var bellwraith = world.Regions[16].Mobs.Single(m => m.Kind == "bellwraith" && m.NamedBoss);
                    StageBesideCreature(bellwraith, 16, new Tile(bellwraith.Position.X + 3, bellwraith.Position.Y + 1));
                    // Must follow StageBesideCreature, which sets selectedCreatureId.
                    // FaceStagedTarget searches only the current map.
                    FaceStagedTarget();
                    break;
                case "maw":
                    var treant = world.Regions[17].Mobs.Single(m => m.Kind == "ancienttreant" && m.NamedBoss);
                    StageBesideCreature(treant, 17, new Tile(treant.Position.X + 3, treant.Position.Y + 1));
                    FaceStagedTarget();
                    break;
                case "mireveil-atlas":
                    StageOvernightHero(Region.Lanternwake, 15);
                    world.ToggleSurvey();
                    modal = "atlas";
                    break;
                case "returning-axe":
                case "returning-hammer":
                    EquipSceneProfession(profession);
                    // The scene name doubles as the main-hand item id. overnightWeapon and
                    // overnightTarget are read later by PrepareOvernightFrame on frame 89.
                    world.Hero.Gear["Main hand"] = scene;
                    var rotguard = world.Regions[15].Mobs.First(m => m.Kind == "rotguard");
                    StageBesideCreature(rotguard, 15, null);
                    overnightWeapon = scene;
                    overnightTarget = rotguard.Position;
                    if (!world.Attack(rotguard.Position))
                        throw new InvalidOperationException("Returning weapon smoke target is not reachable.");
                    break;
                case "quest-offer":
                    // Marks "bells-beneath-mire" as completed before talking to the sage. The
                    // check then requires an open dialogue, the "root-that-remembers" offer, and
                    // no accepted quests.
                    world.CompletedQuests.Add("bells-beneath-mire");
                    var sage = world.Regions[15].Residents.Single(n => n.Name == "Lanternwake sage");
                    StageOvernightHero(new Tile(sage.Position.X, sage.Position.Y + 1), 15);
                    InteractCampaign(sage);
                    if (modal != "dialogue" || world.OfferedQuest(sage)?.Id != "root-that-remembers" || world.AcceptedQuests.Count != 0)
                        throw new InvalidOperationException("New quest offer staging failed.");
                    break;
                case "journal":
                    // Accepts every catalogue quest, then simulates two clicks. The first must
                    // move to journal page 1 with selection 3, and the second must select entry 5.
                    foreach (var quest in QuestCatalog.All)
                        world.AcceptedQuests.Add(quest.Id);
                    modal = "journal";
                    ModalClick(new Point(525, 625), 1d);
                    if (journalPage != 1 || journalSelection != 3)
                        throw new InvalidOperationException("Journal next page failed.");
                    ModalClick(new Point(350, 485), 2d);
                    if (journalSelection != 5)
                        throw new InvalidOperationException("Journal second-page selection failed.");
                    break;
                case "spellcasting":
                    var toad = world.Regions[15].Mobs.First(m => m.Kind == "bogtoad");
                    StageBesideCreature(toad, 15, null);
                    // Both calls must succeed, or staging throws; || short-circuits, so UseAbility
                    // runs only after Warm succeeds.
                    if (!world.Warm("wizard-fireball") || !world.UseAbility("wizard-fireball", toad.Position))
                        throw new InvalidOperationException("Spellcasting gallery setup failed.");
                    overnightSpell = "wizard-fireball";
                    overnightTarget = toad.Position;
                    break;
            }
        }
        // Sets parchmentOpened to 0.3 before the current uiTime.
        parchmentOpened = uiTime - 0.3;
        Console.WriteLine("Living-world screenshot: " + scene);
    }

    /// <summary>
    /// While the gallery runs, cleanupPointer overrides the pointer on every frame. The effect is
    /// injected only on frame 89, and only when a weapon or spell was staged.
    /// </summary>
    private void PrepareOvernightFrame()
    {
        if (overnightGallery && cleanupPointer is { } pointer)
            pointerPosition = pointer;
        // && binds tighter than ||, so the second clause is true only when both overnightWeapon
        // and overnightSpell are null.
        if (!overnightGallery || overnightWeapon == null && overnightSpell == null || campaign == null || frames != 89)
            return;
        var key = overnightWeapon ?? overnightSpell;
        // A spell takes its icon from the catalogue, and Single throws for an unknown id; a weapon
        // uses its own item id as the icon.
        var icon = overnightSpell != null ? Catalog.Abilities.Single(a => a.Id == overnightSpell).Icon : key;
        typeof(CampaignWorld).GetProperty("EffectKey").SetValue(campaign, key);
        typeof(CampaignWorld).GetProperty("EffectIcon").SetValue(campaign, icon);
        typeof(CampaignWorld).GetProperty("EffectIsMagic").SetValue(campaign, overnightSpell != null);
        typeof(CampaignWorld).GetProperty("EffectFrom").SetValue(campaign, campaign.Position);
        typeof(CampaignWorld).GetProperty("EffectTo").SetValue(campaign, overnightTarget);
        // The effect lasts 0.525 for a thrown weapon and 0.42 for a spell.
        typeof(CampaignWorld).GetProperty("EffectRemaining").SetValue(campaign, overnightWeapon != null ? 0.525 : 0.42);
    }

    /// <summary>
    /// For example, Profession.Knight matches only "armor-knight".
    /// </summary>
    private static bool MatchesArmorScene(string scene, Profession profession) => scene == "armor-" + profession.ToString().ToLowerInvariant();

    /// <summary>
    /// Dresses the staged hero in the profession's armour family, the way the armour-fit "relic"
    /// fixture dresses a sample hero of that class; the caller then chooses the hands.
    /// </summary>
    private void EquipSceneProfession(Profession profession)
    {
        // The fixture is built with the hero's current body. Only the slots the fixture fills are
        // overwritten, and any other slot keeps its item.
        foreach (var (slot, item) in VisualFixtureHero(profession, campaign.Hero.Body, "relic").Gear) campaign.Hero.Gear[slot] = item;
    }

    /// <summary>
    /// Stands the hero on the given tile, or else on the open tile nearest the creature that no
    /// creature or resident holds, and makes the creature the selected combat target.
    /// </summary>
    private void StageBesideCreature(Creature mob, int region, Tile? at)
    {
        var map = campaign.Regions[region];
        // Offsets run from -2 to Size + 1 on each axis, so a creature of Size 1 gives a 5×5
        // square. Ties on distance are broken by Y and then X. First throws when every candidate
        // tile is blocked.
        var spot = at ?? Enumerable.Range(-2, mob.Size + 4).SelectMany(dx => Enumerable.Range(-2, mob.Size + 4)
                .Select(dy => new Tile(mob.Position.X + dx, mob.Position.Y + dy)))
            .Where(t => map.Open(t) && !map.Mobs.Any(m => m.Alive && m.Occupies(t)) && !map.Residents.Any(n => n.Position == t))
            .OrderBy(t => mob.DistanceTo(t)).ThenBy(t => t.Y).ThenBy(t => t.X).First();
        StageOvernightHero(spot, region);
        // Records the selection in three places: the UI field, the world's target and the
        // remembered selection.
        selectedCreatureId = mob.Id;
        campaign.SelectTarget(mob.Id);
        RememberSelection(SelectedKind.Creature, mob.Position);
    }

    /// <summary>
    /// Turns the hero toward the creature staged by StageBesideCreature, through the world's own
    /// non-public Face, as an attack would.
    /// </summary>
    private void FaceStagedTarget()
    {
        // Does nothing when the selected creature is not on the current map. The ! means a failed
        // lookup of Face throws at Invoke.
        if (campaign.Map.Mobs.FirstOrDefault(m => m.Id == selectedCreatureId) is { } mob)
            typeof(CampaignWorld).GetMethod("Face", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(campaign, [mob.Position]);
    }

    /// <summary>
    /// Yields every row of column x, from 0 to Height - 1.
    /// </summary>
    private IEnumerable<Tile> WoodlandColumn(int x) => Enumerable.Range(0, campaign.Map.Height).Select(y => new Tile(x, y));

    /// <summary>
    /// A clearing is open grass or forest path outside town with no resident or creature on it.
    /// </summary>
    private bool IsWoodlandClearing(Tile tile) => campaign.Map.Open(tile) && campaign.Map.At(tile) is Ground.Grass or Ground.ForestPath
        && !campaign.Map.InTown(tile) && !campaign.Map.Residents.Any(n => n.Position == tile) && !campaign.Map.Mobs.Any(m => m.Alive && m.Occupies(tile));

    /// <summary>
    /// Cover is the number of trees within two tiles, so a clearing ringed by forest scores highest.
    /// </summary>
    private int WoodlandCover(Tile tile) => Enumerable.Range(-2, 5).Sum(dx => Enumerable.Range(-2, 5)
        .Count(dy => campaign.Map.At(new Tile(tile.X + dx, tile.Y + dy)) == Ground.Tree));

    /// <summary>
    /// Stages the Aether review scenes and returns false for any other name. The Bodach scenes are
    /// quest audits; the waterworks and "today" scenes stand the hero below the sluice wheel or the
    /// buried harp they show; the aether scenes start a hero of the reviewed class when it differs
    /// and open the window under review.
    /// </summary>
    private bool SetupAetherScene(string scene)
    {
        if (!AetherScenes.Contains(scene)) return false;
        // Bodach audit scenes are handled first and end the method.
        if (SetupBodachAudit(scene)) return true;
        var profession = scene switch
        {
            "aether-wizard-book" or "aether-caster-equipment" => Profession.Wizard,
            "aether-knight-book" => Profession.Knight,
            "aether-rogue-book" or "aether-ranged-equipment" => Profession.Rogue,
            "aether-martial-book" => Profession.MartialArtist,
            _ => campaign.Hero.Class,
        };
        // The world is rebuilt without the roost-audit regions. Only selectedAbility is refreshed;
        // the other UI state keeps the values SetupOvernightScene set.
        if (profession != campaign.Hero.Class)
        {
            choice = new CharacterChoice("Wayfarer", profession, 0, CharacterChoice.Preset(profession), 0, -1, 0, "");
            campaign = new CampaignWorld(choice, 731, true);
            campaign.Test("mastery");
            campaign.ToggleGameMaster();
            selectedAbility = campaign.Hero.ActionBar.FirstOrDefault(id => id != null);
        }
        var siteId = scene switch
        {
            "waterworks-inlet" or "today-wheel" or "today-wheel-dialogue" => "sluice-inlet",
            "waterworks-reservoir" => "sluice-reservoir",
            "waterworks-overflow" => "sluice-overflow",
            "today-harp" => "buried-harp",
            _ => null,
        };
        if (siteId != null)
        {
            // First throws when no region holds the site, so a missing landmark fails the scene.
            var (region, site) = campaign.Regions.SelectMany(r => r.StorySites.Select(s => (r.Depth, s))).First(p => p.s.Id == siteId);
            StageOvernightHero(new Tile(site.Position.X, site.Position.Y + 1), region);
            if (scene == "today-wheel-dialogue") ExamineLandmark(site);
        }
        // Scenes with no window of their own keep the current modal.
        modal = scene switch
        {
            "aether-attributes" or "aether-caster-equipment" or "aether-ranged-equipment" => "character",
            "aether-wizard-book" or "aether-knight-book" or "aether-rogue-book" or "aether-martial-book" => "spellbook",
            "aether-gm" => "tester",
            "aether-audio" => "audio",
            _ => modal,
        };
        Console.WriteLine("Aether review scene: " + scene);
        return true;
    }

    /// <summary>
    /// Stages the interior polish scenes in Asterfall's first hall with a wall vault: inside below
    /// the vault, just outside the hall's bottom wall, in its lower-left corner, or below its door,
    /// opened or closed as the scene says. Returns false for any other name.
    /// </summary>
    private bool SetupInteriorPolishScene(string scene)
    {
        if (!InteriorPolishScenes.Contains(scene)) return false;
        var map = campaign.Regions[0];
        // A vault must also stay off the last column before the right wall. For a hall at X = 10
        // with Width = 8, its X must fall between 11 and 16.
        bool WallVault(TownProp p, TownInterior h) => p.Art == 603 && p.Position.Y == h.Y + 1 && p.Position.X > h.X && p.Position.X < h.X + h.Width - 1;
        var hall = map.Interiors.First(h => map.Props.Any(p => WallVault(p, h)));
        var vault = map.Props.First(p => WallVault(p, hall));
        // Scans the hall's bottom row from left to right for the first open or closed door; First
        // throws when there is none.
        var door = Enumerable.Range(hall.X, hall.Width).Select(x => new Tile(x, hall.Y + hall.Height - 1))
            .First(t => map.At(t) is Ground.DoorClosed or Ground.DoorOpen);
        // Scenes named polish-door-* fall to the default case and stand one tile below the door.
        var spot = scene switch
        {
            "polish-vault-inside" => new Tile(vault.Position.X, vault.Position.Y + 2),
            "polish-vault-outside" => new Tile(door.X, door.Y + 2),
            "polish-corner" => new Tile(hall.X + 1, hall.Y + hall.Height - 2),
            _ => new Tile(door.X, door.Y + 1),
        };
        StageOvernightHero(spot, 0);
        // Toggles only when the door's state differs from the one the scene wants. For
        // "polish-door-open" with a closed door, true != false, so the door is toggled.
        if (scene.StartsWith("polish-door-") && (scene == "polish-door-open") != (map.At(door) == Ground.DoorOpen)) campaign.ToggleDoor(door);
        Console.WriteLine("Interior polish scene: " + scene);
        return true;
    }

    /// <summary>
    /// These rectangles are shared by DrawPartyHud and ClickPartyHud, so what is drawn and what is
    /// hit stay aligned.
    /// </summary>
    private static Rectangle PartyTab => new Rectangle(40, 86, 176, 18);
    /// <summary>
    /// The panel height is 34 per member plus 4, so three members give 106.
    /// </summary>
    private static Rectangle PartyHudBounds(int count) => new Rectangle(40, Top, 176, count * 34 + 4);
    /// <summary>
    /// Rows start at y = 108 and are spaced 34 apart but only 32 tall, which leaves a 2-pixel gap
    /// between them.
    /// </summary>
    private static Rectangle PartyRow(int i, int count) => new Rectangle(44, 108 + i * 34, 168, 32);
    private static Rectangle PartyInviteAccept => new Rectangle(46, 151, 78, 29);
    private static Rectangle PartyInviteDecline => new Rectangle(130, 151, 78, 29);

    private void DrawPartyHud()
    {
        // While an invitation is pending, it replaces the whole HUD and no member rows are drawn.
        if (partyView.Invitation.Length > 0)
        {
            Panel(new Rectangle(40, Top, 176, 84), gold);
            Text("GROUP INVITATION", 50, 110, gold, .68f);
            // An inviter name of up to 22 characters is shown whole; a longer one is cut and given
            // an ellipsis.
            Text(partyView.Invitation.Length <= 22 ? partyView.Invitation : partyView.Invitation[..TellVisibleRows] + "…", 50, 130, ink, .68f);
            Button(PartyInviteAccept, "ACCEPT", true, .66f);
            Button(PartyInviteDecline, "DECLINE", false, .66f);
            return;
        }
        var count = partyView.Members.Length;
        if (count == 0) return;
        if (partyExpanded) Panel(PartyHudBounds(count), null);
        var tab = PartyTab;
        var edge = new Color(119, 91, 49);
        Fill(tab, new Color(31, 25, TellVisibleRows));
        // Draws the left, right and bottom borders every time, but the top border only when the
        // panel is collapsed.
        Fill(new Rectangle(tab.X, tab.Y, 1, tab.Height), edge);
        Fill(new Rectangle(tab.Right - 1, tab.Y, 1, tab.Height), edge);
        Fill(new Rectangle(tab.X, tab.Bottom - 1, tab.Width, 1), edge);
        if (!partyExpanded) Fill(new Rectangle(tab.X, tab.Y, tab.Width, 1), edge);
        // ▴ marks the expanded state and ▾ the collapsed one, and the label turns white under the
        // pointer.
        Text((partyExpanded ? "▴ " : "▾ ") + "PARTY · " + partyView.Members.Length + " / 4", tab.X + 37, tab.Y + 1, tab.Contains(pointerPosition) ? Color.White : gold, .7f);
        if (!partyExpanded) return;
        for (var i = 0; i < count; i++)
        {
            var m = partyView.Members[i];
            var r = PartyRow(i, count);
            Fill(r, new Color(30, 25, 23));
            // A 3-pixel gold stripe marks the selected player.
            if (selectedPlayer == m.Name) Fill(new Rectangle(r.X, r.Y, 3, r.Height), gold);
            var prefix = m.Name == partyView.Leader ? "◆ " : "";
            var title = m.Name;
            var scale = expanded ? 0.82f : 0.65f;
            // For example, a scale of .65 is raised to .68, giving 16 × .68 = 10.88; at UiScale 1
            // this rounds to 11, and the size never drops below 10.
            var size = Math.Max(10, (int)Math.Round(16 * Math.Max(scale, .68f) * UiScale));
            // Removes one character per pass and re-adds the ellipsis, with TrimEnd dropping the
            // previous one first. It stops once the measured width fits r.Width - 43 (125 for a
            // 168-wide row), or when one character is left.
            while (title.Length > 1 && (nativeText.Get(prefix + title, size).Width / UiScale) > r.Width - 43)
                title = title.TrimEnd('…')[..^1] + "…";
            // A member on the hero's current Depth is drawn in blue, and any other member in muted
            // ink.
            Text(prefix + title, r.X + 5, r.Y + 1, m.Depth == campaign.Depth ? Color.LightSkyBlue : muted, .68f);
            Text("L" + m.Level, r.Right - 28, r.Y + 1, muted, .65f);
            var bar = r.Width - 10;
            Fill(new Rectangle(r.X + 5, r.Y + 18, bar, 6), Color.Black);
            // Max(1, …) prevents division by zero. With a 158-pixel bar and 30 of 60 health, the
            // fill is 79 pixels.
            Fill(new Rectangle(r.X + 5, r.Y + 18, (int)(bar * Math.Clamp((double)m.Health / Math.Max(1, m.MaxHealth), 0, 1)), 6), Color.IndianRed);
            // Classes that use mana show a blue mana bar; all others show an aquamarine endurance
            // bar.
            var classMana = Catalog.UsesMana(m.Class);
            double value = classMana ? m.Mana : m.Endurance;
            double maximum = classMana ? m.MaxMana : m.MaxEndurance;
            Fill(new Rectangle(r.X + 5, r.Y + 27, bar, 3), Color.Black);
            Fill(new Rectangle(r.X + 5, r.Y + 27, (int)(bar * Math.Clamp(value / Math.Max(1d, maximum), 0d, 1d)), 3), classMana ? Color.CornflowerBlue : Color.MediumAquamarine);
        }
    }

    /// <summary>
    /// Returns true when the click is consumed, so nothing behind the HUD receives it.
    /// </summary>
    private bool ClickPartyHud(Point p)
    {
        // An invitation is handled only when no modal is open. A click inside the 84-pixel panel
        // but off both buttons is consumed with no action.
        if (modal == "" && partyView.Invitation.Length > 0)
        {
            if (PartyInviteAccept.Contains(p)) campaign.PartyAction("accept", "");
            else if (PartyInviteDecline.Contains(p)) campaign.PartyAction("decline", "");
            else return new Rectangle(40, Top, 176, 84).Contains(p);
            return true;
        }
        // While a modal is open, clicks pass through the HUD.
        if (modal != "" || partyView.Members.Length == 0) return false;
        if (PartyTab.Contains(p))
        {
            partyExpanded = !partyExpanded;
            return true;
        }
        if (!partyExpanded) return false;
        for (var i = 0; i < partyView.Members.Length; i++)
        {
            var m = partyView.Members[i];
            if (!PartyRow(i, partyView.Members.Length).Contains(p)) continue;
            // Setting partyName as well pre-fills the invite field of the group window with this
            // member.
            selectedPlayer = m.Name; partyName = m.Name;
            RememberSelection(SelectedKind.Player, m.Position);
            // Resurrection-orb aiming has priority; if the orb fails, aiming stays on, but the
            // click is still consumed.
            if (orbAiming && campaign.WarmedOrb == "orb-dawns-reprieve") { if (campaign.UseResurrectionOrb(m.Name)) orbAiming = false; return true; }
            var cursorAbility = abilityCursor;
            // A pending ability cursor comes next, and it is cleared whatever UseOnPlayer returns.
            if (cursorAbility != null) { campaign.UseOnPlayer(cursorAbility, m.Name); abilityCursor = null; return true; }
            // Otherwise a held ability is cast on the member only when the catalogue marks it as
            // helpful.
            if (campaign.Held is { } h && Catalog.HelpfulAbility(h)) campaign.UseOnPlayer(h.Id, m.Name);
            return true;
        }
        // Clicks inside the expanded panel that land between rows are consumed.
        return PartyHudBounds(partyView.Members.Length).Contains(p);
    }

    /// <summary>
    /// Returns false, and draws nothing, unless the "group" modal is open.
    /// </summary>
    private bool DrawPartyModal()
    {
        if (modal != "group") return false;
        Panel(new Rectangle(83, 132, 650, 650), gold);
        Text("FELLOWSHIP", 107, 150, gold, 1.25f);
        Button(new Rectangle(675, 145, 38, 32), "X", false, 1f);
        Text("Up to four adventurers · shared journeys", 107, 189, muted, .88f);
        Button(new Rectangle(107, 226, 390, 36), partyName.Length == 0 ? "Character name" : partyName, textFocus == "partyName", .85f);
        // The button reads INVITE SENT while an invitation to the trimmed name is outstanding.
        Button(new Rectangle(510, 226, 199, 36), OutgoingInvitationPending(partyName.Trim()) ? "INVITE SENT" : "INVITE", false, .85f);
        // A pending invitation replaces the leader line with the inviter's name and accept and
        // decline buttons.
        if (partyView.Invitation != "")
        {
            Text("Invitation from " + partyView.Invitation, 107, 280, gold, .85f);
            Button(new Rectangle(107, 310, 190, 32), "ACCEPT", true, .8f);
            Button(new Rectangle(307, 310, 190, 32), "DECLINE", false, .8f);
        }
        else Text(partyView.Leader == "" ? "Select a player or enter a name to invite." : "Leader: " + partyView.Leader, 107, 281, muted, .85f);
        for (var i = 0; i < partyView.Members.Length; i++)
        {
            // Rows are 40 apart from y = 358, so a fourth member ends at 512, above the buttons at
            // 531; the row whose name equals partyName is highlighted.
            var m = partyView.Members[i]; var y = 358 + i * 40;
            Button(new Rectangle(107, y, 602, 34), m.Name + " · " + m.Class + " · Level " + m.Level, partyName == m.Name, .85f);
        }
        Button(new Rectangle(107, 531, 180, 34), "LEAVE PARTY", false, .78f);
        // Only the party leader sees the leader and removal buttons.
        if (partyView.Leader == campaign.Hero.Name)
        {
            Button(new Rectangle(301, 531, 194, 34), "MAKE LEADER", false, .78f);
            Button(new Rectangle(509, 531, 200, 34), "REMOVE MEMBER", false, .78f);
        }
        WrappedText("Loot choices and your leader's loot rules are in the Group panel beside the world. Nearby companions share experience and progress toward their tasks.", new Rectangle(107, 590, 600, 64), ink, .85f);
        Button(new Rectangle(107, 665, 240, 34), "OPEN GROUP LOOT", false, .78f);
        WrappedText(WindowFeedback, new Rectangle(107, 720, 598, 45), gold, .75f);
        return true;
    }
}
