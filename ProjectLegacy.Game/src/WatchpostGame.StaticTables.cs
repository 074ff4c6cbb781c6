/*
 * Builds the game's fixed lookup tables once per process: scene-name lists, screen rectangles for
 * buttons and input boxes, eight-entry pose tables for the character rig, coin denominations,
 * staff and loot option arrays, and fire offset lists. All of it is assigned in one static
 * constructor, which the runtime runs before the first static member access or instance creation.
 * Several tables are parallel arrays read by a shared index, so they must grow and shrink
 * together. Two tables are derived from Catalog at this point (professions and orb items), so the
 * catalog has to be readable when the type first initializes.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using ProjectLegacy.Simulation.Campaign;
using Microsoft.Xna.Framework;
using DynamicSoundEffectInstance = Microsoft.Xna.Framework.Audio.DynamicSoundEffectInstance;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Assignments run in textual order, and values only read here (Left, TileSize, TesterPageSize,
    /// IgnarethVisualFixScenes) must already hold their final values when this body runs. Any
    /// exception here, for example from a Catalog call, surfaces as a TypeInitializationException,
    /// and the type then stays unusable for the rest of the process.
    /// </summary>
    static WatchpostGame()
    {
        AetherScenes = new[] {
            "bodach-tower-entrance", "bodach-tidewatch-names", "bodach-crown-orcs",
            "bodach-tidebound-watch", "bodach-fen-lights", "waterworks-inlet",
            "waterworks-reservoir", "waterworks-overflow", "today-harp", "today-orb",
            "today-wheel", "today-wheel-dialogue", "aether-attributes",
            "aether-wizard-book", "aether-knight-book", "aether-rogue-book", "aether-martial-book", "aether-caster-equipment", "aether-ranged-equipment", "aether-bar", "aether-gm", "aether-audio"
        };
        // MainArm, OtherArm, ReferenceNeck, ReferenceWaist, VestBounds, MainGrip and OffGrip each
        // hold exactly eight entries, so an index valid in one is valid in all. Lengthening only
        // some of them would leave the shorter tables throwing IndexOutOfRangeException on the new
        // index. Each ArmPose takes three points.
        MainArm = new[] {
            new ArmPose(new Vector2(150f, 138f), new Vector2(139f, 202f), new Vector2(109f, 199f)),
            new ArmPose(new Vector2(138f, 138f), new Vector2(135f, 202f), new Vector2(108f, 198f)),
            new ArmPose(new Vector2(165f, 138f), new Vector2(156f, 203f), new Vector2(136f, 199f)),
            new ArmPose(new Vector2(217f, 138f), new Vector2(247f, 202f), new Vector2(284f, 194f)),
            new ArmPose(new Vector2(273f, 138f), new Vector2(303f, 195f), new Vector2(329f, 182f)),
            new ArmPose(new Vector2(252f, 138f), new Vector2(271f, 196f), new Vector2(284f, 181f)),
            new ArmPose(new Vector2(211f, 139f), new Vector2(229f, 195f), new Vector2(245f, 183f)),
            new ArmPose(new Vector2(128f, 139f), new Vector2(115f, 197f), new Vector2(81f, 186f))
        };
        // Unlike MainArm, whose first point's Y is 138 or 139 in every entry, the first Y values
        // here vary from 138 to 145.
        OtherArm = new[] {
            new ArmPose(new Vector2(270f, 138f), new Vector2(290f, 207f), new Vector2(315f, 207f)),
            new ArmPose(new Vector2(258f, 140f), new Vector2(282f, 202f), new Vector2(304f, 208f)),
            new ArmPose(new Vector2(211f, 145f), new Vector2(231f, 215f), new Vector2(266f, 210f)),
            new ArmPose(new Vector2(120f, 143f), new Vector2(105f, 209f), new Vector2(76f, 197f)),
            new ArmPose(new Vector2(148f, 140f), new Vector2(125f, 205f), new Vector2(84f, 195f)),
            new ArmPose(new Vector2(149f, 140f), new Vector2(129f, 203f), new Vector2(87f, 194f)),
            new ArmPose(new Vector2(199f, 140f), new Vector2(169f, 202f), new Vector2(105f, 200f)),
            new ArmPose(new Vector2(236f, 140f), new Vector2(247f, 200f), new Vector2(267f, 195f))
        };
        // Half-pixel values such as 185.5 are why these are float arrays rather than int arrays.
        ReferenceNeck = new[] { 210f, 185.5f, 177.5f, 171.5f, 206.5f, 201.5f, 188.5f, 185.5f };
        ReferenceWaist = new[] { 208f, 193f, 189f, 176f, 206f, 199.5f, 174.5f, 174f };
        // Every rectangle shares Y 103 and height 184, so only X and width change per index; for
        // example, index 2 spans X 143 to 234.
        VestBounds = new Rectangle[] {
            new(135, 103, 150, 184), new(125, 103, 135, 184), new(143, 103, 91, 184), new(111, 103, 133, 184),
            new(132, 103, 151, 184), new(128, 103, 140, 184), new(121, 103, 103, 184), new(108, 103, 135, 184)
        };
        BankUpgrade = new Rectangle(668, 665, 430, 42);
        BankingInterfaceScenes = new[] { "update10-banker", "update10-vault", "update10-coins", "update10-tanner" };
        // These are 25 keys, which is exactly the number of cells in a five-by-five grid.
        BuffTypeKeys = new[] { "strength", "dexterity", "constitution", "intelligence", "wisdom", "charisma", "armor", "spell-power", "breath", "fire", "ice", "lightning", "poison", "magic", "death", "haste", "focus", "recall", "vitality", "regeneration", "ward", "evasion", "envenom", "companion", "affliction" };
        // Six ascending edges give five spans per axis. The column widths are 251, 251, 251, 251
        // and 250, and the row heights are 249, 245, 246, 238 and 276. Both axes end at 1254, and
        // five spans times five spans gives the 25 cells that match the BuffTypeKeys count.
        BuffAtlasColumns = new[] { 0, 251, 502, 753, 1004, 1254 };
        BuffAtlasRows = new[] { 0, 249, 494, 740, 978, 1254 };
        // The height comes from Left, as it does for LoginPassword, DeleteNameBox and the three
        // fast-action buttons, so changing Left resizes all of them at once.
        LoginAccount = new Rectangle(850, 380, 330, Left);
        LoginPassword = new Rectangle(850, 453, 330, Left);
        // These boxes share a column at X 850 with width 330. From top to bottom the order is
        // DownloadClientBox (302), LoginAccount (380), LoginPassword (453), EnterWorld (539),
        // CreateHero (611) and InvitationBox (685).
        EnterWorld = new Rectangle(850, 539, 330, 55);
        CreateHero = new Rectangle(850, 611, 330, 45);
        CreationName = new Rectangle(430, 138, 174, 44);
        CreationSurname = new Rectangle(616, 138, 174, 44);
        CreationStart = new Rectangle(938, 806, 285, 54);
        CreationBack = new Rectangle(40, 810, 160, 42);
        ModalClose = new Rectangle(1096, 134, 38, 34);
        // Some entries carry spaces or an argument, such as "new hero" or "pace .5". Each is one
        // complete string, so "pace .5", "pace 1" and "pace 2" are three separate entries.
        TesterCommands = new[] { "heal", "level", "coins", "supplies", "die", "town", "floor1", "floor2", "floor3", "floor4", "mastery", "lair", "new hero", "shore", "skills", "scrolls", "thornwatch", "backpack", "caves", "hollowroot", "observatory", "pace .5", "pace 1", "pace 2", "rares", "gm", "frostmere", "rimehalls", "glasscrypt", "willowcross", "hides", "fog", "mountain", "summit", "lantern", "armory", "mireveil", "lanternwake", "abbey", "maw" };
        LobbyLogin = new Rectangle(825, 65, 240, 42);
        LobbyExit = new Rectangle(1080, 65, 135, 42);
        DeleteNameBox = new Rectangle(410, 426, 460, Left);
        // The two buttons sit on one row under DeleteNameBox, which spans X 410 to 870. Cancel
        // starts at the box's left edge (410 to 630) and Accept ends at its right edge (650 to
        // 870), with a 20-pixel gap between them.
        DeleteAccept = new Rectangle(650, 510, 220, 44);
        DeleteCancel = new Rectangle(410, 510, 220, 44);
        // The values are not in ascending order, and each falls in 0 to 7, which is inside the
        // index range of the eight-entry pose tables.
        PortraitFacings = new[] { 0, 1, 7, 2, 6 };
        // The list starts with four fixed lineup scenes. Next come two creation scenes per
        // Profession, then twelve outfit scenes per Profession (two bodies by six outfits), so the
        // length is 4 + 14 × the number of professions. All creation names come before any outfit
        // name. Each name embeds Catalog.Class(profession).Art, so renaming an Art value renames
        // its scenes.
        CharacterVisualScenes = new[] { "identity-lineup-male", "identity-lineup-female", "identity-creation-male", "identity-creation-female" }
            .Concat(Enum.GetValues<Profession>().SelectMany(profession => new[] { "male", "female" }.Select(body => "identity-creation-" + Catalog.Class(profession).Art + "-" + body)))
            .Concat(Enum.GetValues<Profession>().SelectMany(profession => new[] { "male", "female" }.SelectMany(body => new[] { "starter", "relic", "mixed", "bare", "chest", "limbs" }.Select(outfit => $"identity-{Catalog.Class(profession).Art}-{body}-{outfit}")))).ToArray();
        CleanupScenes = new[] { "belt-empty", "belt-mixed", "belt-full", "inspect-pack", "inspect-gear", "inspect-shop", "inspect-loot", "inspect-reward", "abbey-door", "abbey-door-open", "abbey-shrine", "shoreline", "fen-ruin", "lair-clean", "drake-ice", "dragon-ice", "zoom-close", "zoom-far", "partial-robe", "partial-robe-female", "sound-check", "display-check", "rig-partial", "rig-partial-female" };
        // Each denomination is 100 times the one before it. One Palladium is 1,000,000 base units,
        // which equals 100 Platinum or 10,000 Gold. The long element type keeps large multiples
        // clear of int overflow.
        CoinValues = new long[] { 1, 100, 10000, 1000000 };
        // The names pair with CoinValues by index. StaffCoinNames lists the same four in the same
        // order, in upper case.
        CoinNames = new[] { "Silver", "Gold", "Platinum", "Palladium" };
        // The three buttons share one row (Y 787, height 34). CursorUse spans X 55 to 260,
        // CursorDestroy 355 to 537, and CursorDrop 586 to 768.
        CursorClose = new Rectangle(732, 145, 36, 34); CursorDrop = new Rectangle(586, 787, 182, 34); CursorUse = new Rectangle(55, 787, 205, 34);
        CursorInventoryScenes = new[] { "buff-types", "quest-abandon", "fast-rare-sell", "soulbinder", "recovery-town-0", "recovery-town-8", "recovery-town-15", "recovery-town-18", "recovery-town-20", "recovery-town-27", "herald-world", "herald-dialogue", "herald-friends", "herald-spell-info", "herald-potion", "gm-equipment-jettison", "gm-equipment-warden", "gm-equipment-sentinel", "social-loot", "social-loot-hud", "social-loot-log", "social-tells-empty", "social-scroll", "social-invitation", "social-trade", "social-group", "social-empty", "social-pending", "social-tells", "social-badge", "gm-rig-jettison", "gm-rig-warden", "gm-rig-sentinel", "party-hud", "party-screen", "party-self-target", "party-shared-coins", "sanctuary", "gm-appearance", "skills-update", "equipment-update", "pet-hud", "character-select", "banker-update", "item-art-audit", "gm-tools", "backpack-shop", "server-controls", "world-announcement", "cursor-equipment", "cursor-rings", "cursor-belt", "cursor-bag", "cursor-vault", "cursor-drop", "cursor-belt-hud", "cursor-recall" };
        DialoguePrevious = new Rectangle(310, 650, 130, 30);
        DialogueNext = new Rectangle(820, 650, 130, 30);
        ElementalScenes = new[] { "elemental-storm", "elemental-hex", "elemental-tooltip", "elemental-cursor" };
        // CharacterBounds covers X 208 to 1072 and Y 100 to 764. CharacterClose (X 1018 to 1058, Y
        // 110 to 142) lies inside its top-right corner.
        CharacterBounds = new(208, 100, 864, 664);
        CharacterClose = new(1018, 110, 40, 32);
        // Both hand slots are 196 by 76 on row Y 274, with an 8-pixel gap between X 1028 and X
        // 1036.
        PrimaryHand = new(832, 274, 196, 76);
        SecondaryHand = new(1036, 274, 196, 76);
        BagPrevious = new(840, 828, 40, 24);
        BagNext = new(1184, 828, 40, 24);
        CampaignWarmedBox = new(574, 690, 124, 76);
        QuestButton = new(1036, 389, 94, 36);
        // The top-bar buttons share Y 22 and height 36. Left to right they are TesterMenuButton
        // (626 to 776), CharacterMenuButton (816 to 1006), RingsButton (1014 to 1140),
        // SettingsButton (1148 to 1194) and ExitWorldButton (1202 to 1248).
        SettingsButton = new(1148, 22, 46, 36);
        ExitWorldButton = new(1202, 22, 46, 36);
        CharacterMenuButton = new(816, 22, 190, 36);
        RingsButton = new(1014, 22, 126, 36);
        TesterMenuButton = new(626, 22, 150, 36);
        JournalAbandon = new(710, 630, 290, 34);
        JournalActive = new(270, 281, 115, 31);
        JournalHistory = new(400, 281, 170, 31);
        frontierScenes = new[] { "fountain", "vault", "merchant", "trainer", "lessons", "quest", "journal", "book", "belt", "tanner", "forest", "entrance", "flooded", "forge", "cavern", "frostmere", "refuge", "summit", "atlas" };
        // The muted colour is higher in all three components (91, 67, 43 against 53, 36, 25).
        parchmentInk = new(53, 36, 25); parchmentMuted = new(91, 67, 43);
        FrostmereScenes = new[] { "frostmere-west-pack", "frostmere-glacier-pack", "frostmere-east-pack", "frostmere-arrival-clearance", "frostmere-cave-clearance" };
        // Range(36, 3) produces 36, 37 and 38. Each depth adds a down scene and an up scene for
        // the next depth: "pale-rope-36-down", "pale-rope-37-up", "pale-rope-37-down",
        // "pale-rope-38-up", "pale-rope-38-down" and "pale-rope-39-up". That makes 15 names in
        // all.
        GlacierScenes = new[] { "pale-mouth", "pale-entry", "pale-down", "pale-up", "pale-camp", "pale-surveyor", "pale-dragon", "pale-wall", "pale-attributes" }
            .Concat(Enumerable.Range(36, 3).SelectMany(depth => new[] { "pale-rope-" + depth + "-down", "pale-rope-" + (depth + 1) + "-up" })).ToArray();
        // GmPlayerName and TesterSearch share X 382, Y 250 and width 718, and differ only in
        // height (38 against 36).
        GmPlayerName = new Rectangle(382, 250, 718, 38); StaffAmountBox = new Rectangle(382, 654, 230, 36); StaffCoinBox = new Rectangle(627, 654, 230, 36);
        // StaffActions and StaffLabels are parallel 15-entry arrays. Some action keys repeat:
        // supportTravel backs both GO TO PLAYER and VISIT PRISON, and resurrect backs both
        // RESURRECT PLAYER and RESURRECT SELF. The array index, not the key, is what tells these
        // buttons apart.
        StaffActions = new[] { "summon", "supportTravel", "jail", "supportTravel", "kick", "killPlayer", "healPlayer", "resurrect", "release", "resurrect", "grantXp", "grantCoins", "killCreature", "respawnArea", "killCreature" };
        StaffLabels = new[] { "SUMMON PLAYER HERE", "GO TO PLAYER", "SEND TO PRISON", "VISIT PRISON", "KICK PLAYER", "KILL PLAYER", "HEAL PLAYER", "RESURRECT PLAYER", "RELEASE FROM PRISON", "RESURRECT SELF", "GRANT XP", "GRANT COIN", "KILL SELECTED NPC", "RESPAWN CURRENT AREA", "SUMMON SELECTED NPC HERE" };
        StaffCoinNames = new[] { "SILVER", "GOLD", "PLATINUM", "PALLADIUM" };
        // LootRules holds the keys and LootRuleLabels holds the display text, paired by index
        // across three entries.
        LootRules = new[] { "need-greed", "round-robin", "free-for-all" };
        LootRuleLabels = new[] { "NEED BEFORE GREED", "TAKE TURNS", "FREE FOR ALL" };
        // This holds just the two ends, 0 and TileSize.
        FireWhole = new[] { 0, TileSize };
        // The thirteen even offsets 0, 2, …, 24 are followed by TileSize as the last element.
        List<int> near = new(); near.AddRange(Enumerable.Range(0, 13).Select(i => i * 2)); near.Add(TileSize); FireNear = near.ToArray();
        // A single 0 comes first, followed by the thirteen even offsets 56, 58, …, 80.
        List<int> far = new() { 0 }; far.AddRange(Enumerable.Range(0, 13).Select(i => 56 + i * 2)); FireFar = far.ToArray();
        // This joins FireNear's 0 to 24 run with FireFar's 56 to 80 run, for 26 values. Neither
        // TileSize nor a second 0 is added.
        List<int> both = new(); both.AddRange(Enumerable.Range(0, 13).Select(i => i * 2)); both.AddRange(Enumerable.Range(0, 13).Select(i => 56 + i * 2)); FireBoth = both.ToArray();
        // These ten fixed scenes come first, and IgnarethVisualFixScenes is appended after them.
        List<string> presentation = new() { "ignareth-legacy-startup", "ignareth-creatures", "ignareth-items", "ignareth-rig", "ignareth-rig-wizard", "ignareth-base", "ignareth-terraces", "ignareth-shelf", "ignareth-rim", "ignareth-tube" };
        // AddRange throws ArgumentNullException on a null collection, so IgnarethVisualFixScenes
        // must already hold an array before this line runs.
        presentation.AddRange(IgnarethVisualFixScenes); IgnarethPresentationScenes = presentation.ToArray();
        IgnarethServiceScenes = new[] { "ignareth-forge", "ignareth-recovery", "ignareth-collection", "ignareth-inn", "ignareth-torvin" };
        IgnarethBack = new Rectangle(170, 734, 190, 38); IgnarethPrevious = new Rectangle(825, 734, 120, 38); IgnarethNext = new Rectangle(960, 734, 120, 38);
        WarmedBox = new Rectangle(816, 430, 432, 94);
        // PaceButton (600 to 776) covers the same top-bar strip as TesterMenuButton (626 to 776).
        // ReturnButton and RestartButton continue that row to X 1248.
        WarmButton = new Rectangle(402, 691, 112, 36); CastButton = new Rectangle(526, 691, 244, 36); PaceButton = new Rectangle(600, 22, 176, 36);
        ReturnButton = new Rectangle(864, 22, 192, 36); RestartButton = new Rectangle(1072, 22, 176, 36); SearchButton = new Rectangle(402, 737, 112, 29);
        InterfaceV15Scenes = new[] { "v15-town-map", "v15-town-atlas", "v15-world-dropdown", "v15-target-npc", "v15-bag-header", "v15-onboarding", "v15-topics", "v15-quest", "v15-tester", "v15-tester-items", "v15-tester-controls" };
        InterfaceV16Scenes = new[] { "v16-portrait-male", "v16-portrait-female", "v16-profile", "v16-undressed", "v16-rings", "v16-merchant", "v16-dialogue", "v16-quest", "v16-star", "v16-supplies", "v16-observatory-door", "v16-creation" };
        // This list reuses names that also appear in InterfaceV16Scenes and InterfaceV15Scenes, so
        // one scene name can belong to several lists.
        InterfaceV17Scenes = new[] { "v17-journal", "v17-history", "v17-empty", "v17-turnin", "v17-settings", "v17-reward", "v16-rings", "v16-merchant", "v16-quest", "v16-profile", "v16-creation", "v15-tester" };
        ItemInspectionScenes = new[] { "inspect-wayfarer", "inspect-miasma", "inspect-equipment" };
        ItemizationScenes = new[] { "itemization-wizard", "itemization-knight", "itemization-martial", "itemization-shop", "itemization-gm-world", "itemization-gm-character", "itemization-gm-areas", "itemization-packs", "itemization-orbs", "itemization-fit-wizard", "itemization-fit-knight", "itemization-fit-martial" };
        MeditationScenes = new[] { "meditation-skills", "meditation-items", "meditation-giver", "meditation-smith", "meditation-enchanter", "meditation-cave", "meditation-dark", "meditation-mouth", "meditation-exit", "meditation-bones", "meditation-warden", "meditation-atlas" };
        MovingAreaScenes = new[] { "area-orb-aim", "area-cloud-aim", "area-cloud", "area-whirlwind", "area-icons" };
        NocturneScenes = new[] { "nocturne-threshold", "nocturne-outside", "nocturne-refuge", "nocturne-orrery", "nocturne-gate", "nocturne-vestibule", "nocturne-throne",
            "nocturne-unlit", "nocturne-lantern", "nocturne-orb", "nocturne-cleric", "resurrection-wait", "resurrection-wait-wide", "resurrection-wait-tight", "resurrection-rescue", "resurrection-orb", "nocturne-processional-entry", "nocturne-processional-bells", "nocturne-processional-descent", "nocturne-crown-entry", "nocturne-crown-cloister", "nocturne-crown-descent" };
        DownloadClientBox = new Rectangle(850, 302, 330, 36);
        // One shared options instance lets System.Text.Json reuse its cached type metadata across
        // calls. After its first use the instance becomes read-only, so its settings must be fixed
        // here.
        WebJson = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        InvitationBox = new Rectangle(850, 685, 330, 44);
        // Items are selected by an exact, case-sensitive match of Slot against "Orb". The HashSet
        // collapses items that share an icon into one key.
        OrbIconKeys = Catalog.Items.Values.Where(i => i.Slot == "Orb").Select(i => i.Icon).ToHashSet();
        OrbRevisionScenes = new[] { "orb-revision-lotus", "orb-revision-shield", "orb-revision-ice", "orb-revision-frost", "orb-revision-thunder", "orb-revision-icons" };
        OvernightScenes = new[] {"woodland", "camp", "vault-asterfall", "vault-thornwatch", "vault-emberwatch", "vault-lanternwake", "mireveil", "lanternwake", "abbey", "maw", "mireveil-atlas",
            "armor-knight", "armor-cleric", "armor-wizard", "armor-thaumaturge", "armor-rogue", "armor-martialartist", "returning-axe", "returning-hammer", "quest-offer", "journal",
            "spellcasting"};
        // The arguments are captured once, at type initialization. The first element is the
        // executable's path or name rather than a user argument.
        launchArguments = Environment.GetCommandLineArgs();
        ProfileSave = new Rectangle(875, 690, 230, 44); ProfileCancel = new Rectangle(610, 690, 230, 44);
        // Both face lists hold the same eight names and agree through index 3. From index 4 onward
        // the order differs, so index 4 means Veteran for the male list but Highlander for the
        // female list.
        MaleFaceNames = new[] { "Wanderer", "Dawn-born", "Wayfarer", "Sentinel", "Veteran", "Ranger", "Scholar", "Highlander" };
        FemaleFaceNames = new[] { "Wanderer", "Dawn-born", "Wayfarer", "Sentinel", "Highlander", "Scholar", "Ranger", "Veteran" };
        // Five edges give four spans of 314, 313, 305 and 322. Like the buff atlas, the last edge
        // is 1254.
        ProfileOriginalRows = new[] { 0, 314, 627, 932, 1254 };
        QuestPolishScenes = new[] { "polish-picker", "polish-orbs", "polish-homecoming", "polish-echo", "polish-quest" };
        RoyalScenes = new[] { "v18-court", "v18-king", "v18-commission", "v18-portrait" };
        BookScrollButton = new Rectangle(940, 231, 132, 32);
        BookPutBackButton = new Rectangle(180, 770, 170, 33);
        SpellbookScrollScenes = new[] { "book-scroll-wizard", "book-scroll-thaum", "book-scroll-cleric" };
        StewardScenes = new[] { "update8-tells", "update8-lantern", "update8-lantern-dark", "update8-recall", "update8-recall-missing", "update8-notice", "update8-gm", "update8-prison", "update8-sanctuary", "update8-vendor", "update8-world-ma", "update8-world-knight", "update8-world-castle", "update8-world-mine", "update8-world-smith", "update8-world-prison" };
        StoryScenes = new[] { "target-npc", "target-enemy", "target-pet", "target-landmark", "veilbinder-before", "veilbinder-after", "story-offer", "story-journal", "dark-unlit", "dark-lit", "dark-survey", "palace-survey", "town-eleven", "fountain-motion", "contrast-mainland", "contrast-frost", "contrast-mire", "contrast-dark" };
        TargetInvite = new Rectangle(840, 818, 384, 34); TargetAction = new Rectangle(838, 782, 370, 38); TargetConversation = new Rectangle(838, 826, 370, 32);
        SpellbookButton = new Rectangle(708, 690, 68, 76);
        // TellListTrack takes its width from TesterPageSize, so changing that value also widens or
        // narrows this track.
        TellListBox = new Rectangle(272, 84, 430, 322); TellListTrack = new Rectangle(680, 125, TesterPageSize, 240);
        // There are eight category names, while TesterHints holds five strings.
        TesterCategories = new[] { "AREAS", "MOBS", "ITEMS", "CHARACTER", "WORLD / GM", "SERVER", "APPEARANCE", "PLAYER TOOLS" };
        TesterSearch = new Rectangle(382, 250, 718, 36);
        TesterHints = new[] { "Travel to an area. Your character moves immediately.", "Summon a creature near your character.", "Add an item to your pack. Hover to inspect it first.", "Apply an action to your current character.", "World controls · highlighted buttons are enabled." };
        TrainingScenes = new[] { "training-advanced", "training-coaching" };
        EquipmentPanel = new Rectangle(816, 538, 432, 334);
        EquipmentPrimary = new Rectangle(840, 756, 384, 44);
        EquipmentSecondary = new Rectangle(905, 817, 254, 30);
        LanternRefillBox = new Rectangle(840, 807, 384, 40);
        Update10PresentationScenes = new[] { "update10-journey", "update10-journey-pet", "update10-dummy", "update10-lockbox", "update10-asterfall", "update10-greywind", "update10-mine-upper", "update10-mine-lower", "update10-camp", "update10-castle", "update10-observatory", "update10-smith" };
        // All three fast-action buttons share X 190, width 390 and a height from Left, and they
        // are stacked at Y 320, 440 and 570.
        FastDropButton = new(190, 320, 390, Left); FastDestroyButton = new(190, 440, 390, Left); FastRareSellButton = new(190, 570, 390, Left);
        TrainingProjectilesButton = new(170, 687, 340, 32); GuildPicksButton = new(760, 687, 340, 32);
        CursorDestroy = new Rectangle(355, 787, 182, 34);
        // DisposalBox covers X 350 to 930 and Y 290 to 550. Both buttons sit inside it on the row
        // from Y 485 to 523, with Accept on the left and Cancel on the right.
        DisposalBox = new(350, 290, 580, 260); DisposalAccept = new(380, 485, 245, 38); DisposalCancel = new(650, 485, 245, 38);
        Update9InterfaceScenes = new[] { "audio-ward", "audio-loot", "audio-bank", "update9-journey", "update9-loot", "update9-drop",
            "update9-destroy", "update9-settings", "update9-lessons", "update9-lantern", "update9-unlit", "update9-tells",
            "update9-targets", "update9-mining"};
        VeilbinderStock = new[] { "starterbag" };
        // The collection expression builds the array the same way as the new[] initializers above
        // it.
        WebsiteScenes = ["site-asterfall", "site-court", "site-forest", "site-greywind", "site-frostmere", "site-mireveil", "site-combat", "player-inspection", "player-login-error", "player-update-required", "character-delete", "player-rogue", "player-martial"];
        StartingTownChart = new Rectangle(13, 18, 54, 51); AtlasSelection = new Rectangle(765, 176, 335, 34);
        GmMessageBox = new(382, 280, 718, 112); GmSend = new(382, 405, 240, 40);
        GmMinutesBox = new(382, 519, 120, 42); GmSchedule = new(520, 519, 340, 42); GmCancel = new(382, 586, 300, 40);
        WorldNoticeClose = new(734, 120, 32, 28);
        WorldV15Scenes = new[] { "v15-lair-art", "v15-greywind-atlas", "v15-thornwatch", "v15-willowcross" };
        WorldColumns = new[] { 11, 9, 7 };
        // Every component lies between 0 and 1, unlike the values in MainArm. There is one entry
        // per index of the eight pose tables.
        MainGrip = new[] { new Vector2(0.2734375f, 0.38671875f), new Vector2(0.28385416f, 0.38476562f), new Vector2(0.3515625f, 0.38476562f), new Vector2(0.7552083f, 0.37890625f), new Vector2(0.8671875f, 0.37890625f), new Vector2(0.7578125f, 0.3828125f), new Vector2(0.6484375f, 0.37304688f), new Vector2(0.21875f, 0.37695312f) };
        // There is one entry per pose index, matching MainGrip. All components again fall between
        // 0 and 1.
        OffGrip = new[] { new Vector2(0.8333333f, 0.40039062f), new Vector2(0.8307292f, 0.40820312f), new Vector2(0.7083333f, 0.4140625f), new Vector2(0.18229167f, 0.38085938f), new Vector2(0.22135417f, 0.38476562f), new Vector2(0.234375f, 0.39453125f), new Vector2(0.2734375f, 0.40039062f), new Vector2(0.6953125f, 0.40039062f) };
    }
}
