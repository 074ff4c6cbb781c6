/*
 * Declares the state of a MonoGame Game subclass, and it declares nothing but fields. These
 * include caches keyed by asset strings, texture objects and value tuples, plus bookkeeping for
 * audio and creature voices. There are also objects for the online client, lists of timing
 * samples, and fixed hit rectangles in pixel coordinates. Static readonly arrays hold ordered
 * scene names and parallel label tables. Instance fields hold mutable interface state such as page
 * numbers, text inputs, selections and pending sequences. Many dictionaries use ValueTuple keys,
 * which compare element by element, so each distinct combination of key parts gets its own entry.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Game;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    private bool readableActor;
    /// <summary>
    /// Texture2D keys compare by object reference, so two textures with identical pixels still
    /// occupy separate entries; each source texture maps to exactly one stored companion texture.
    /// </summary>
    private readonly Dictionary<Texture2D, Texture2D> actorMasks = [];
    private string? dropItemId;
    /// <summary>
    /// Nullable but initialised to an empty string, so it starts non-null; the same pattern recurs
    /// for account, password, modal, chatInput and other string? fields below.
    /// </summary>
    private string? dropQuantity = "";
    private int recallFinger;
    private readonly Dictionary<string, string> aetherAudioAliases = [];
    private int aetherHeardHealth, aetherHeardRanks, aetherHeardPotions, aetherHeardLocks, aetherHeardTravel;
    private bool orbAiming, rangedAiming;
    /// <summary>
    /// Six scene names in a fixed order. The first three share the "aether-urgent-random-order-"
    /// prefix and the last three share "aether-environment-collection-", so a by-index lookup runs
    /// 0–2 for one group and 3–5 for the other.
    /// </summary>
    private static readonly string[] AetherScenes =
    [
        "aether-urgent-random-order-start",
        "aether-urgent-random-order-no-target",
        "aether-urgent-random-order-no-drink",
        "aether-environment-collection-locked",
        "aether-environment-collection-unlocked",
        "aether-environment-collection-reveal"
    ];
    private static readonly ArmPose[] MainArm;
    private static readonly ArmPose[] OtherArm;
    /// <summary>
    /// Keyed by a (string, int) value tuple, so the same string paired with two different integers
    /// caches two independent RigBodyProfile values.
    /// </summary>
    private readonly Dictionary<(string, int), RigBodyProfile> bodyProfiles = [];
    private static readonly float[] ReferenceNeck;
    private static readonly float[] ReferenceWaist;
    /// <summary>
    /// Holds one Color array per string key; a Color[] is a reference, so a caller that mutates a
    /// retrieved array changes the cached pixels too.
    /// </summary>
    private readonly Dictionary<string, Color[]> rigStagingPixels = [];
    /// <summary>
    /// The bool is part of the key, so every (string, int) pair can hold two grip points, one for
    /// true and one for false.
    /// </summary>
    private readonly Dictionary<(string, int, bool), Vector2> measuredGrips = [];
    private readonly Dictionary<string, Texture2D> foregroundArmLayers = [];
    private static readonly Rectangle[] VestBounds;
    /// <summary>
    /// Each value is a list of destination/source rectangle pairs, the two rectangles
    /// SpriteBatch.Draw accepts when drawing part of a texture into a target area; the three-part
    /// key caches a separate list per combination.
    /// </summary>
    private readonly Dictionary<(string, string, int), List<(Rectangle Dest, Rectangle Source)>> profileChestPanels = [];
    private readonly Dictionary<(string, int), Rectangle> legGarmentSources = [];
    /// <summary>
    /// The value type is Rectangle?, so a stored null is distinct from a missing key: TryGetValue
    /// returns true with a null value when null was stored, but false when the key was never added.
    /// </summary>
    private readonly Dictionary<(string, int), Rectangle?> garmentArmholes = [];
    /// <summary>
    /// The key includes the Texture2D instance itself, so the same string and int drawn against a
    /// different texture object produce a separate list of rectangle pairs.
    /// </summary>
    private readonly Dictionary<(string, int, Texture2D), List<(Rectangle Dest, Rectangle Source)>> fittedBoots = [];
    private readonly Dictionary<(string, string, int), List<(Rectangle Dest, Rectangle Source)>> shoulderPanels = [];
    /// <summary>
    /// Keyed by texture, source rectangle and an int; Rectangle is a struct compared by its four
    /// fields, so any change in X, Y, Width or Height is a new key.
    /// </summary>
    private readonly Dictionary<(Texture2D, Rectangle, int), Rectangle> upperGarmentSources = [];
    private readonly Dictionary<(string, string, int), List<(Rectangle Dest, Rectangle Source)>> robeSkirtPanels = [];
    /// <summary>
    /// One byte array per texture object; like the other Texture2D-keyed caches, lookups succeed
    /// only for the same texture instance.
    /// </summary>
    private readonly Dictionary<Texture2D, byte[]> artworkAlpha = [];
    private readonly Dictionary<string, string[]> audioCues = [];
    private readonly Dictionary<string, string> creatureProfiles = [];
    /// <summary>
    /// Maps a string key to an int and, in the next dictionary, to the last time it was recorded as
    /// a double; both start empty, so a missing key has no stored value until one is added.
    /// </summary>
    private readonly Dictionary<string, int> audioTakes = [];
    private readonly Dictionary<string, double> audioLastPlayed = [];
    /// <summary>
    /// A growing list of EffectVoice entries; entries stay until code removes them, since a List
    /// does not prune itself.
    /// </summary>
    private readonly List<EffectVoice> effectVoices = [];
    private CampaignWorld? interactionAudioWorld;
    private int interactionAudioRegion;
    private int audioLevel;
    private int audioKnown;
    private int audioBump;
    private int audioInventory;
    private long audioCoins;
    private Tile audioPosition;
    private bool audioPet;
    private string? audioModal;
    private double nextFootstep;
    private Dictionary<Tile, Ground>? audioDoors;
    private int bankDenomination;
    private int vaultPage;
    private static readonly Rectangle BankUpgrade;
    /// <summary>
    /// Starts at -1, below every valid array index, so it cannot collide with slot 0;
    /// bankQuantitySource uses the same starting value.
    /// </summary>
    private int bankCoinSource = -1;
    private Point bankPickupPoint;
    private int bankQuantitySource = -1;
    private static readonly string[] BankingInterfaceScenes;
    private static readonly string[] BuffTypeKeys;
    private static readonly int[] BuffAtlasColumns;
    private static readonly int[] BuffAtlasRows;
    private readonly Dictionary<string, SoundEffect> campaignSounds = [];
    private SoundEffectInstance? campaignChant;
    private int heardPoisonTick;
    private int heardRelease;
    private int heardHit;
    private int heardBlock;
    private int heardDragon;
    private int heardBreath;
    private int heardDoor;
    private FrontScreen front;
    private CampaignWorld? campaign;
    /// <summary>
    /// Default hero choice: name "Wayfarer", Profession.Wizard, the integer 0, and the preset that
    /// CharacterChoice.Preset returns for a wizard, built once when the game object is constructed.
    /// </summary>
    private CharacterChoice choice = new("Wayfarer", Profession.Wizard, 0, CharacterChoice.Preset(Profession.Wizard));
    private readonly bool expanded;
    private readonly Dictionary<string, Texture2D> campaignArt = [];
    private string? account = "";
    private string? password = "";
    private string? creationName = "";
    private string? creationSurname = "";
    private string? textFocus = "";
    private int creationClass;
    private int creationPortrait;
    private int creationBody;
    private int sidebarTab;
    private int inventoryPage;
    private int shopPage;
    /// <summary>
    /// Six entries, each starting at 8, so the starting total is 48.
    /// </summary>
    private int[]? creationScores = [8, 8, 8, 8, 8, 8];
    private string? modal = "";
    private string? bankAmount = "";
    private string? abilityCursor;
    private string? selectedAbility;
    private int selectedLoot;
    private double uiTime;
    /// <summary>
    /// Both login boxes are 480 × 54 at x = 632. The account box covers y 466–520 and the password
    /// box y 586–640, leaving a 66 px gap between them.
    /// </summary>
    private static readonly Rectangle LoginAccount = new(632, 466, 480, 54);
    private static readonly Rectangle LoginPassword = new(632, 586, 480, 54);
    /// <summary>
    /// EnterWorld spans x 608–1016 and CreateHero spans x 1072–1480 on the same band y 728–800; the
    /// 56 px gap between them keeps a click from landing in both.
    /// </summary>
    private static readonly Rectangle EnterWorld = new(608, 728, 408, 72);
    private static readonly Rectangle CreateHero = new(1072, 728, 408, 72);
    /// <summary>
    /// Creation name covers y 431–485 and surname y 496–550, both x 600–1080, with an 11 px gap.
    /// </summary>
    private static readonly Rectangle CreationName = new(600, 431, 480, 54);
    private static readonly Rectangle CreationSurname = new(600, 496, 480, 54);
    /// <summary>
    /// Start spans x 520–940 and Back spans x 980–1400 on y 768–822, a 40 px gap apart.
    /// </summary>
    private static readonly Rectangle CreationStart = new(520, 768, 420, 54);
    private static readonly Rectangle CreationBack = new(980, 768, 420, 54);
    /// <summary>
    /// A 28 px square from (1810, 88) to (1838, 116).
    /// </summary>
    private static readonly Rectangle ModalClose = new(1810, 88, 28, 28);
    private Tile? lootWindowTile, lastCampaignTile;
    private double lastCampaignClick;
    /// <summary>
    /// Built once at type initialisation: each name in LocationCatalog.FieldTestCities becomes
    /// "/travel " plus that name, and "/gold 5000000" is appended last. Three city names would give
    /// four commands, with the gold command at index 3.
    /// </summary>
    private static readonly string[] TesterCommands = LocationCatalog.FieldTestCities.Select(name => $"/travel {name}").Append("/gold 5000000").ToArray();
    private bool shopAllClasses;
    /// <summary>
    /// With ScissorTestEnable set, sprites drawn under this rasterizer state are clipped to the
    /// graphics device's current ScissorRectangle; pixels outside that rectangle are discarded.
    /// </summary>
    private readonly RasterizerState mapClip = new() { ScissorTestEnable = true };
    private Tile? targetPickerTile;
    private string? selectedPackRing;
    private readonly List<CampaignWorld> roster = [];
    private int rosterIndex;
    /// <summary>
    /// LobbyLogin covers x 1508–1808, y 930–988; LobbyExit is a 48 px square from (1820, 44) to
    /// (1868, 92).
    /// </summary>
    private static readonly Rectangle LobbyLogin = new(1508, 930, 300, 58);
    private static readonly Rectangle LobbyExit = new(1820, 44, 48, 48);
    private bool deletingCharacter;
    private string deleteConfirmation = "";
    private string? deleteName;
    /// <summary>
    /// The name box spans x 710–1210, y 492–548. Accept (x 652–1044) and Cancel (x 1076–1468) share
    /// y 626–684 with a 32 px gap between them.
    /// </summary>
    private static readonly Rectangle DeleteNameBox = new(710, 492, 500, 56);
    private static readonly Rectangle DeleteAccept = new(652, 626, 392, 58);
    private static readonly Rectangle DeleteCancel = new(1076, 626, 392, 58);
    /// <summary>
    /// Keyed by profession and an int, so each pair gets its own Adventurer model.
    /// </summary>
    private readonly Dictionary<(Profession, int), Adventurer> creationModels = [];
    /// <summary>
    /// Twelve facings in order; South appears at indexes 0, 2, 3, 6, 8, 9 and 11, East at 1 and 10,
    /// North at 4 and 5, and West at 7.
    /// </summary>
    private static readonly int[] PortraitFacings = [Facing.South, Facing.East, Facing.South, Facing.South, Facing.North,
        Facing.North, Facing.South, Facing.West, Facing.South, Facing.South, Facing.East, Facing.South];
    private string? characterVisualScene;
    /// <summary>
    /// Eight scene names; characterVisualScene above is a nullable string, so null means none of
    /// these is chosen.
    /// </summary>
    private static readonly string[] CharacterVisualScenes =
    [
        "inventory-three-shoulders-one-belt-hold", "belt-only-hold-visibly-secure",
        "stowed-weapon-preserves-selected-shoulder", "belt-only-ordinary-stowed-bindings-confirmed",
        "actual-left-hip-stowed-bindings-confirmed", "tester-runes-free-automatic-uses",
        "tools-and-cache-bind-opposite-best-shoulders", "long-pack-beats-scoped-load"
    ];
    private Point? cleanupPointer;
    /// <summary>
    /// Two scene names.
    /// </summary>
    private static readonly string[] CleanupScenes =
        ["travel-overflow-drops-rings-fox-pet-empty-medal-plate-empty-bucket", "ten-same-purchases-drop-tenth-total"];
    private long heldCoins;
    private int coinType;
    private string coinQuantity = "";
    private string? coinReturnModal;
    private static readonly long[] CoinValues;
    private static readonly string[] CoinNames;
    private string? heldConversationName;
    private double conversationHeartbeat;
    private bool conversationTopics;
    private int conversationTopicPage;
    private string? dialogueQuestId;
    private StorySite? dialogueLandmark;
    private bool landmarkActivated;
    private long landmarkPending;
    /// <summary>
    /// Per integer id it stores a health value, a Behavior and a double time, as one named tuple;
    /// replacing an entry means writing all three parts together.
    /// </summary>
    private readonly Dictionary<int, (int Health, Behavior State, double LastLine)> creatureVoices = [];
    private CampaignWorld? heardWorld; private int heardRegion;
    private double nextCreatureIdle, nextDungeonDetail, nextCreaturePoll;
    private CursorItem? cursorItem, cursorAfterPlacement;

    /// <summary>
    /// A long sequence and an int serial; both start at 0.
    /// </summary>
    private long cursorPendingSequence;
    private int cursorPendingSerial;
    private string? cursorFeedbackText;
    private string? cursorCompletionMessage;
    private double cursorFeedbackUntil;
    private bool cursorAttributes;
    bool cursorSkills;
    private readonly Dictionary<string, string> cursorPlacementPreviews = [];
    private double cursorPreviewTime;
    private CursorItem? cursorPreviewSelection;
    /// <summary>
    /// Each entry pairs a hit rectangle with display text, a command string and an item tier; List
    /// keeps insertion order, so a front-to-back scan returns the earliest added rectangle that
    /// contains a point.
    /// </summary>
    private readonly List<(Rectangle Bounds, string Text, string Command, int ItemTier)> cursorTargets = [];
    /// <summary>
    /// Top is 104, so CursorClose sits at (1778, 122), 38 px square, and the Drop and Use buttons
    /// both cover y 832–880.
    /// </summary>
    private static readonly Rectangle CursorClose = new(1778, Top + 18, 38, 38);
    /// <summary>
    /// Drop spans x 1244–1374 and Use x 1378–1508, only 4 px apart.
    /// </summary>
    private static readonly Rectangle CursorDrop = new(1244, Top + 728, 130, 48);
    private static readonly Rectangle CursorUse = new(1378, Top + 728, 130, 48);
    private bool gmControlsFixture;
    /// <summary>
    /// Four scene names.
    /// </summary>
    private static readonly string[] CursorInventoryScenes =
    [
        "inventory-cursor-wear-and-gated-placement",
        "apprentice-disposal-progress-animates",
        "apprentice-test-advances-per-character",
        "inventory-settings-disposal-and-auction-preferences"
    ];
    /// <summary>
    /// Holds dialogue text plus its wrapped rows, the current page and rows per page; when
    /// dialogueRows is null, no wrapped rows are stored.
    /// </summary>
    private string pagedDialogue = "";
    private string[]? dialogueRows;
    private int dialoguePage, dialogueRowsPerPage;
    private float pagedDialogueScale;
    /// <summary>
    /// Previous covers x 455–605 and Next x 620–770, both on y 680–722.
    /// </summary>
    private static readonly Rectangle DialoguePrevious = new(455, 680, 150, 42);
    private static readonly Rectangle DialogueNext = new(620, 680, 150, 42);
    /// <summary>
    /// Two parts of the key are floats, which compare exactly, so scales of 1.0f and 1.0001f
    /// produce separate cached string arrays.
    /// </summary>
    private readonly Dictionary<(string Role, float Scale, int Half, float Line), string[]> abilityHelpCache = [];
    /// <summary>
    /// Three scene names, paired with the nullable elementalScene string declared just below.
    /// </summary>
    private static readonly string[] ElementalScenes =
    [
        "magic-runes-restore-home-healthiness",
        "elemental-projectiles-are-rune-fired-not-ammunition-inventory",
        "floor-one-taunt-changes-behind-monster"
    ];
    private string? elementalScene;
    private readonly Dictionary<string, Texture2D> itemSprites = [];
    private bool characterWindow;
    private int bagPage;
    /// <summary>
    /// The character panel spans x 455–1465, y 244–1088; the close box (x 1387–1445, y 283–331)
    /// lies inside it.
    /// </summary>
    private static readonly Rectangle CharacterBounds = new(455, 244, 1010, 844);
    private static readonly Rectangle CharacterClose = new(1387, 283, 58, 48);
    /// <summary>
    /// Both hand slots are 152 × 88 on y 954–1042, at x 638–790 and x 1110–1262, inside the
    /// character panel's bottom edge of 1088.
    /// </summary>
    private static readonly Rectangle PrimaryHand = new(638, 954, 152, 88), SecondaryHand = new(1110, 954, 152, 88);
    /// <summary>
    /// Bag paging buttons span x 926–988 and x 992–1054 on y 684–724.
    /// </summary>
    private static readonly Rectangle BagPrevious = new(926, 684, 62, 40), BagNext = new(992, 684, 62, 40);
    private static readonly Rectangle CampaignWarmedBox = new(1100, 86, 720, 48);
    /// <summary>
    /// Six buttons share the band y 936–996: Quest 112–288, Settings 300–412, Exit 420–580,
    /// Character 686–826, Rings 838–966 and Tester 974–1066, none overlapping.
    /// </summary>
    private static readonly Rectangle QuestButton = new(112, 936, 176, 60);
    private static readonly Rectangle SettingsButton = new(300, 936, 112, 60);
    private static readonly Rectangle ExitWorldButton = new(420, 936, 160, 60);
    private static readonly Rectangle CharacterMenuButton = new(686, 936, 140, 60);
    private static readonly Rectangle RingsButton = new(838, 936, 128, 60);
    private static readonly Rectangle TesterMenuButton = new(974, 936, 92, 60);
    private Tile? pendingStair;
    private int pendingStairRegion;
    private int journalSelection;
    private int settingsTab;
    private string? bindingCapture, bindingMessage;
    /// <summary>
    /// Starting bindings for the twelve actions the game reads through Bind, in the order the
    /// keyboard settings list them (six per column); none is a reserved key (18.cs CaptureBinding).
    /// </summary>
    private readonly Dictionary<string, Keys> keyBindings = new() { ["Character"] = Keys.C, ["Journal"] = Keys.J, ["Map"] = Keys.M, ["Rings"] = Keys.N,
        ["Settings"] = Keys.O, ["Interact"] = Keys.E, ["Loot"] = Keys.L, ["Warm"] = Keys.W, ["Balm"] = Keys.B, ["Tonic"] = Keys.T, ["Draught"] = Keys.D, ["Reply"] = Keys.R };
    private static readonly Rectangle JournalAbandon = new(814, 412, 260, 66);
    private bool journalCompleted;
    private int journalDetailPage;
    /// <summary>
    /// The Active box covers y 306–360 and the History box y 378–432, both x 818–1068.
    /// </summary>
    private static readonly Rectangle JournalActive = new(818, 306, 250, 54);
    private static readonly Rectangle JournalHistory = new(818, 378, 250, 54);
    private FriendView[]? friendViews = [];
    private string? friendName = "";
    private string? lastTellSender = "";
    private int friendPage;
    private static string[]? frontierScenes;
    private bool polishGallery;
    /// <summary>
    /// Starts at -1, an index outside any array, while the polishGallery flag above starts false.
    /// </summary>
    private int frontierScene = -1;
    private Resident conversationNpc;
    private int buyPage;
    private int sellPage;
    private int tanningPage;
    private int journalPage;
    private int selectedBookSpell;
    private string? serviceFeedback = "";
    private double parchmentOpened;
    private static readonly Color parchmentInk;
    private static readonly Color parchmentMuted;
    private static readonly string[] FrostmereScenes;
    private readonly Dictionary<string, Texture2D> openedGarments = [];
    private static readonly string[] GlacierScenes;
    private string staffAmount = "1";
    private string? staffConfirmation = "";
    private int staffCoinUnit;
    /// <summary>
    /// The player-name box is a 44 px square at (656, 302); the amount box spans x 850–1350, y
    /// 296–352.
    /// </summary>
    private static readonly Rectangle GmPlayerName = new(656, 302, 44, 44);
    private static readonly Rectangle StaffAmountBox = new(850, 296, 500, 56);
    private static readonly Rectangle StaffCoinBox = new(850, 312, 300, 48);
    /// <summary>
    /// Parallel tables of eight each: index 3 pairs "staff-grant" with "Grant items", and index 7
    /// pairs "staff-deduct-coin" with "Deduct coin".
    /// </summary>
    private static readonly string[] StaffActions =
        ["staff-history", "staff-level-down", "staff-level-up", "staff-grant", "staff-deduct", "staff-gold-down", "staff-gold-up", "staff-deduct-coin"];
    private static readonly string[] StaffLabels =
        ["Latest activity", "Level -1", "Level +1", "Grant items", "Deduct items", "Gold -1", "Gold +1", "Deduct coin"];
    /// <summary>
    /// Seven coin names in a fixed order.
    /// </summary>
    private static readonly string[] StaffCoinNames =
        ["cracked penny", "common coin", "field disk", "pocket imperial", "pocket sovereign", "pocket ducat", "pocket lucent"];
    /// <summary>
    /// Maps a string key to a long; declared without an access modifier, which in a class means
    /// private.
    /// </summary>
    readonly Dictionary<string, long> pendingLootVotes = [];
    private string? selectedLootRoll;
    private string? displayedLootRoll;
    private double lootReviewAfter;
    /// <summary>
    /// Parallel four-entry tables, so LootRuleLabels[i] is the label for LootRules[i]; for example,
    /// index 1 pairs "random" with "Random".
    /// </summary>
    private static readonly string[] LootRules = ["need-before-greed", "random", "free-for-all", "master-loot"];
    private static readonly string[] LootRuleLabels = ["Need before greed", "Random", "Free for all", "Master loot"];
    private readonly List<ChatSignal> groupMessages = [];
    private string groupChannel = "General";
    private string groupChatInput = "";
    private string? groupError = "";
    /// <summary>
    /// Four counters on one line, all starting at 0; groupFollow below starts true and
    /// groupLayoutScale starts at 1.
    /// </summary>
    private int groupPanelTab, unreadGroup, groupScroll, groupRowsBuilt;
    private bool groupFollow = true;
    private bool groupDragging;
    private int groupDragOffset;
    private float groupLayoutScale = 1;
    private readonly List<(string Prefix, string Body, int Width)> groupRows = [];
    /// <summary>
    /// Nine rows at 20 px each make 180 px of row height.
    /// </summary>
    private const int GroupLineHeight = 20, GroupVisibleRows = 9;
    private double groupPulseUntil;
    private float actorOpacity = 1;
    private readonly Dictionary<IllustrationCut, IllustrationCut> ignarethIsolatedCuts = [];
    private readonly Dictionary<int, IgnarethWindup> ignarethWindups = [];
    private readonly List<IgnarethImpact> ignarethImpacts = [];
    private int ignarethEffectsRegion;
    private CampaignWorld? ignarethEffectsWorld;
    private string? ignarethEffectsHero;
    /// <summary>
    /// Four-element int arrays whose second and fourth values are all -38. FireNear differs from
    /// FireWhole only in the third value (22 instead of 96), FireBoth only in the first (156
    /// instead of 82), and FireFar in both.
    /// </summary>
    private static readonly int[] FireWhole = [82, -38, 96, -38], FireNear = [82, -38, 22, -38], FireFar = [156, -38, 22, -38], FireBoth = [156, -38, 96, -38];
    private readonly Dictionary<string, Texture2D> ignarethGarments = [];
    /// <summary>
    /// Four scene names, paired with the nullable ignarethPresentationScene string declared after
    /// the list.
    /// </summary>
    private static readonly string[] IgnarethPresentationScenes =
    [
        "ignareth-archives-and-watchpost-discord-flow",
        "one-total-seal-tome-and-atlas-monument-review",
        "presenter-fractions-global-names-and-status-kiosk",
        "pauper-heirloom-and-dusk-caution-polish"
    ];
    private string? ignarethPresentationScene;
    /// <summary>
    /// Three scene names; the recovery-case array below is nullable and starts null.
    /// </summary>
    private static readonly string[] IgnarethServiceScenes =
    [
        "sentry-locker-is-pauper-and-tracks-recoveries",
        "sentry-cases-are-only-first-nine-deaths-with-original-spellbook",
        "mercenaries-follow-original-portraits-health-and-equipment"
    ];
    private IgnarethRecoveryCase[]? displayedRecoveryCases;
    private int ignarethServicePage;
    private bool ignarethCollectionTab;
    /// <summary>
    /// Height is 900, so IgnarethBack covers y 792–860 and the Previous and Next buttons cover y
    /// 732–800.
    /// </summary>
    private const int Height = 900;
    private static readonly Rectangle IgnarethBack = new(24, Height - 108, 190, 68);
    /// <summary>
    /// Previous spans x 270–334 and Next spans x 1866–1930; both are 64 × 68.
    /// </summary>
    private static readonly Rectangle IgnarethPrevious = new(270, Height - 168, 64, 68);
    private static readonly Rectangle IgnarethNext = new(1866, Height - 168, 64, 68);
    private int ignarethHeardRegion;
    private double nextIgnarethEruption, nextIgnarethDetail, nextIgnarethVoice, nextIgnarethPoll;
    private CampaignWorld? ignarethHeardWorld;
    /// <summary>
    /// Per integer id it holds an int, a Behavior and a phrase string together; a second dictionary
    /// keeps one bool per string key.
    /// </summary>
    private readonly Dictionary<int, (int Variation, Behavior Behavior, string Phrase)> ignarethVoices = [];
    private readonly Dictionary<string, bool> ignarethHazardVoices = [];
    string ignarethLastLog = "";
    bool ignarethWasClimbing;
    private Spell selectedSpell = Spell.ArcBolt;
    private int selectedTab;
    /// <summary>
    /// These Color constructors take red, green and blue only, so each colour is fully opaque with
    /// alpha 255.
    /// </summary>
    private readonly Color ink = new(232, 220, 198);
    private readonly Color muted = new(105, 88, 77);
    private readonly Color gold = new(184, 134, 11);
    /// <summary>
    /// WarmedBox covers x 665–1179, y 916–964; WarmButton covers x 1212–1306, y 83–137.
    /// </summary>
    private static readonly Rectangle WarmedBox = new(665, 916, 514, 48);
    private static readonly Rectangle WarmButton = new(1212, 83, 94, 54);

    /// <summary>
    /// Cast covers x 220–380 and Pace x 400–560, both on y 640–694, 20 px apart.
    /// </summary>
    private static readonly Rectangle CastButton = new(220, 640, 160, 54);
    private static readonly Rectangle PaceButton = new(400, 640, 160, 54);
    /// <summary>
    /// Return spans x 1560–1868, y 54–108; Restart spans x 804–1116, y 532–596; Search spans x
    /// 100–280, y 130–172.
    /// </summary>
    private static readonly Rectangle ReturnButton = new(1560, 54, 308, 54);
    private static readonly Rectangle RestartButton = new(804, 532, 312, 64);
    private static readonly Rectangle SearchButton = new(100, 130, 180, 42);
    private static readonly string[] InterfaceV15Scenes;
    private static readonly string[] InterfaceV16Scenes;
    /// <summary>
    /// Five scene names.
    /// </summary>
    private static readonly string[] InterfaceV17Scenes = ["archive-old-selected-third-new-unchanged", "archive-identity-roll-shows-at-bell",
        "archive-five-minutes-and-door-state-only", "archive-plast-old-new-speakers", "archive-three-plast-receipts"];
    private bool itemArtAudit;
    private int itemArtPage;
    private bool signatureArtAudit;
    private readonly List<(Rectangle Bounds, string Id)> inspectTargets = [];
    /// <summary>
    /// Three scene names.
    /// </summary>
    private static readonly string[] ItemInspectionScenes =
        ["equipped-weapon-inspect-panel-fits", "equipped-shield-inspect-panel-fits", "equipped-unarmed-flurry-inspect-panel-fits"];
    private readonly Dictionary<(string Id, int Hue), Rectangle> fittedHeadCuts = [];
    private static readonly string[] ItemizationScenes = ["master-game-art-source-sampling"];
    private string? frontErrorText = "";
    private double journeyHintUntil;
    private CampaignWorld? journeyHintWorld;
    private string[]? journeyHintBaseline;
    private string? lanternRefillTarget;
    private int buffOffset, historyOffset;
    private string? dialogueTitle, dialogueBody, pendingAbandonQuest;
    private readonly Dictionary<IllustrationCut, Rectangle> illustrationBounds = [];
    private static readonly string[] MeditationScenes;
    private readonly Dictionary<string, Texture2D> visualAssets = [];
    private Texture2D? glow;
    private MouseCursor activeCursor = MouseCursor.Arrow;
    /// <summary>
    /// Keyed by asset name, frame number and an int colour, and each value bundles the texture with
    /// a source rectangle and two Vector2 points, so one lookup returns everything needed to place
    /// that piece.
    /// </summary>
    private readonly Dictionary<(string Asset, int Frame, int FullHelmColor), (Texture2D Frame, Rectangle Source, Vector2 Anchor, Vector2 Pivot)> limbPieces = [];
    /// <summary>
    /// Two scene names each in this list and the next.
    /// </summary>
    private static readonly string[] MovingAreaScenes =
    [
        "canton-appraisal-upgrade-plan", "initiative-75-to-cap"
    ];
    private static readonly string[] NocturneScenes =
    [
        "initiative-90-mutant-scenic-reception",
        "gm-one-time-purchase-disabled-after-mutant-reception"
    ];
    private bool nocturneWarningPreview;
    private readonly string serverAddress;
    /// <summary>
    /// HttpClient with a 12,000 ms timeout: a request that has not completed after 12 seconds
    /// throws a TaskCanceledException rather than waiting indefinitely.
    /// </summary>
    private readonly HttpClient onlineHttp = new() { Timeout = TimeSpan.FromMilliseconds(12_000) };
    /// <summary>
    /// ConcurrentQueue allows Enqueue and TryDequeue from different threads without extra locking,
    /// so Actions can be queued from one thread and run on another.
    /// </summary>
    private readonly ConcurrentQueue<Action> onlineUi = new();
    private readonly CommandOutbox onlineCommands = new();
    /// <summary>
    /// Both are nullable and start null; a CancellationTokenSource and a Task exist only after code
    /// assigns them.
    /// </summary>
    private CancellationTokenSource? onlineCancel;
    private Task? onlinePump;
    private bool onlineBusy, onlineRegister, onlineVersionStarted, onlineUpdateRequired;
    /// <summary>
    /// DownloadClientBox covers x 606–1314, y 626–674.
    /// </summary>
    private static readonly Rectangle DownloadClientBox = new(606, 626, 708, 48);
    private string? onlineToken = "", invitation = "", onlineMessage = "";
    private long onlineSequence, lastChatSignal;
    private int onlineRank;
    /// <summary>
    /// Both arrays start empty rather than null, as does the roster overview dictionary.
    /// </summary>
    private PlayerAppearance[]? onlinePeers = [];
    private string[]? onlineCapabilities = [];
    private Dictionary<string, CharacterOverview>? onlineRosterOverview = [];
    /// <summary>
    /// Maps a string to a pair of an appearance string and an Adventurer.
    /// </summary>
    private readonly Dictionary<string, (string Appearance, Adventurer Hero)> peerArtwork = [];
    /// <summary>
    /// Read once when the object is built; null if the environment variable is not set.
    /// </summary>
    private readonly string? onlineCheck = Environment.GetEnvironmentVariable("WATCHPOST_ONLINE_CHECK");
    private int onlineCheckFrames;
    private Tile? onlineCheckOrigin;
    private bool onlineCheckMoved;
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web)
    { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// The invitation box covers x 660–1260, y 972–1016.
    /// </summary>
    private static readonly Rectangle InvitationBox = new(660, 972, 600, 44);
    /// <summary>
    /// Nineteen keys: four beginning with "orb" and fifteen beginning with "atlas" (atlasMap0 to
    /// atlasMap3 plus eleven more). HashSet membership uses the default string comparer, so
    /// matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> OrbIconKeys = ["orbCast", "orbCooldown", "orbAiming", "orbNoTarget",
        "atlasMap0", "atlasMap1", "atlasMap2", "atlasMap3", "atlasAether", "atlasProfessions", "atlasPractice",
        "atlasPotions", "atlasBank", "atlasBar", "atlasMercenaries", "atlasTransportation", "atlasTowers", "atlasMonsters", "atlasLegend"];
    /// <summary>
    /// Eleven scene names, paired with the nullable orbRevisionScene string after the list.
    /// </summary>
    private static readonly string[] OrbRevisionScenes =
    [
        "orb-aim-stable-under-crowded-runs",
        "orb-aim-overlay-scissored-to-report-bounds",
        "orb-icons-crop-cast-disabled-states",
        "item-art-polish-revision",
        "item-art-contact-sheet",
        "silver-short-sword-broken-top-override",
        "conversation-speaker-pronouns",
        "fletching-awards-and-three-barrel-arrow",
        "arrow-and-lotus-reach-rendered-range",
        "magic-service-respects-resting",
        "orb-aim-does-not-display-weapon-range"
    ];
    private string? orbRevisionScene;
    /// <summary>
    /// All three volumes start at 1.
    /// </summary>
    private float effectsVolume = 1, ambienceVolume = 1, musicVolume = 1;
    private int soundVariation;
    private int heardRecall;
    private bool overnightGallery;
    private string? overnightWeapon;
    private string? overnightSpell;
    private Tile overnightTarget;
    private static readonly string[] OvernightScenes;
    private Region[]? roostAuditMaps;
    /// <summary>
    /// The starting party view, built from two empty strings, two empty collections, an empty
    /// string, null, "need-greed" and "shared".
    /// </summary>
    private PartyView partyView = new("", "", [], [], "", null, "need-greed", "shared");
    private bool partyExpanded;
    private string? partyName = "";
    private string? chatInput = "";
    private string? gmSummonName = "";
    private static readonly string[] launchArguments;
    private readonly bool bypassAudio;
    private readonly bool bypassAmbience;
    private readonly string? performanceScene;
    private readonly string? performanceLabel;
    /// <summary>
    /// Readonly, so it is fixed once the constructor finishes.
    /// </summary>
    private readonly long performanceLaunched;
    private double contentReadyMs;
    private long presentedDrawCalls;
    /// <summary>
    /// Six sample lists of doubles; each keeps growing until cleared, since List does not cap its
    /// own size.
    /// </summary>
    private readonly List<double> measuredUpdate = [];
    private readonly List<double> measuredSimulation = [];
    private readonly List<double> measuredAudio = [];
    private readonly List<double> measuredDraw = [];
    private readonly List<double> measuredPresent = [];
    private readonly List<double> measuredFrames = [];
    private long previousPresented;
    private long profileAllocated;
    private int profileGc0;
    private int profileGc1;
    private int profileGc2;
    private int performanceActionFrame;
    private Creature performanceOpponent;
    private int performanceAttacks;
    private int performanceSpells;
    private TradeView? playerTrade;
    private string? tradeFeedback = "", displayedTradeId;
    private int displayedTradeRevision;
    private double tradeReviewAfter;
    private long tradePendingSequence;
    /// <summary>
    /// A nullable named tuple carrying a trade id, item, amount and coin count; null means nothing
    /// is held.
    /// </summary>
    private (string TradeId, string Item, int Amount, long Coins)? tradePickup;
    /// <summary>
    /// Maps a string to a double time value.
    /// </summary>
    private readonly Dictionary<string, double> speechUntil = [];
    private bool portraitDesignerOpen;
    private int creationProfileFace;
    private int creationProfileLook;
    private int draftProfileFace;
    private int draftProfileLook;
    private static readonly Rectangle ProfileSave;
    private static readonly Rectangle ProfileCancel;
    private static readonly string[] MaleFaceNames;
    private static readonly string[] FemaleFaceNames;
    private static readonly int[] ProfileOriginalRows;
    private string? questHeardHero;
    private readonly Dictionary<string, int> questHeardProgress = [];
    private double nextQuestAudioPoll;
    private double nextDistantCall;
    private int distantCallVariation;
    private static readonly string[] QuestPolishScenes;
    private readonly Dictionary<string, SoundEffect> regionalAudio = [];
    private readonly Dictionary<string, SoundscapeVoice> soundscapeVoices = [];
    private readonly HashSet<string> missingAudio = [];
    private bool regionalAudioReady;
    private string? soundscapeLabel;
    private float musicDuck;
    private readonly Dictionary<string, ReviewedVoiceProfile> reviewedVoiceProfiles = [];
    private readonly Dictionary<int, (int Health, Behavior State, double LastVoice)> reviewedCreatureVoices = [];
    private readonly Dictionary<string, double> reviewedFamilyLastSound = [];
    private CampaignWorld? reviewedHeardWorld;
    private int reviewedHeardRegion;
    private double nextReviewedPoll;
    private double nextReviewedIdle;
    private double nextReviewedDungeonDetail;
    private int reviewedSoundVariation;
    private static readonly string[] RoyalScenes;
    private string? rareSaleTarget;
    /// <summary>
    /// Keyed by long, each value pairing a string with an int; dialogueReplies stores long values
    /// as a set, so adding a duplicate has no effect.
    /// </summary>
    private readonly Dictionary<long, (string, int)> feedbackScopes = [];
    private readonly HashSet<long> dialogueReplies = [];
    private string? feedbackScope;
    private int feedbackEpoch;
    private readonly bool profileLiveTerrain;
    /// <summary>
    /// Each cached RenderTarget2D is a GPU resource that stays allocated until it is disposed; the
    /// key pairs a texture with a source rectangle.
    /// </summary>
    private readonly Dictionary<(Texture2D, Rectangle), RenderTarget2D> terrainCache = [];
    /// <summary>
    /// Keyed by three ints and a bool, so flipping the bool alone caches a second render target for
    /// the same three ints.
    /// </summary>
    private readonly Dictionary<(int, int, int, bool), RenderTarget2D> shoreCache = [];
    private bool bookScrollPicker;
    private int bookScrollPage;
    /// <summary>
    /// A nullable tuple holding a long sequence, an item, an ability and a bool; its field names
    /// are lower-case as declared.
    /// </summary>
    private (long sequence, string item, string ability, bool unknown)? bookReadPending;
    private static readonly Rectangle BookScrollButton;
    private static readonly Rectangle BookPutBackButton;
    private static readonly string[] SpellbookScrollScenes;
    private int bookPage;
    private string? assignmentCursor;
    private Ability inspectedBookAbility;
    private bool staffRingReview;
    private static readonly string[] StewardScenes;
    private static readonly string[] StoryScenes;
    private string? storyVisualScene;
    private SelectedKind selectedKind;
    private CampaignWorld? selectionWorld;
    private int selectionRegion;
    private Resident selectedResident;
    private int selectedResidentIndex;
    private TownGuard selectedGuard;
    private Tile? selectedGuardPost;
    private int selectedCreatureId;
    private string? selectedPlayer = "";
    private Tile selectedObjectTile;
    /// <summary>
    /// With Top at 104, TargetInvite covers y 854–888, TargetAction y 846–898 and
    /// TargetConversation y 894–946, all starting near x 1100.
    /// </summary>
    private static readonly Rectangle TargetInvite = new(1098, Top + 750, 160, 34);
    private static readonly Rectangle TargetAction = new(1104, Top + 742, 148, 52), TargetConversation = new(1104, Top + 790, 148, 52);
    /// <summary>
    /// The spellbook button covers x 1740–1872, y 980–1038.
    /// </summary>
    private static readonly Rectangle SpellbookButton = new(1740, 980, 132, 58);
    /// <summary>
    /// One TellConversation per string key; activeTell, tellReply and tellError all start as empty
    /// strings.
    /// </summary>
    private readonly Dictionary<string, TellConversation> tellConversations = [];
    private string? activeTell = "";
    private string? tellReply = "";
    private string? tellError = "";
    private bool tellDragging;
    private int tellDragOffset;
    private int tellListScroll;
    private bool tellListDragging;
    /// <summary>
    /// Five list rows, and 21 visible rows at 20 px each, which makes 420 px of row height.
    /// </summary>
    private const int TellListRows = 5;
    private static readonly Rectangle TellListBox;
    private static readonly Rectangle TellListTrack;
    private const int TellLineHeight = 20;
    private const int TellVisibleRows = 21;
    private int testerCategory;
    private int testerPage;
    private string? testerSearch = "";
    private string? testerGroup = "";
    private static readonly string[] TesterCategories;
    /// <summary>
    /// A constant 12; for example, 30 entries split into 12, 12 and 6.
    /// </summary>
    private const int TesterPageSize = 12;
    private static readonly Rectangle TesterSearch;
    private static readonly string[] TesterHints;
    private static readonly string[] TrainingScenes;
    private static readonly Rectangle EquipmentPanel;
    private static readonly Rectangle EquipmentPrimary;
    private static readonly Rectangle EquipmentSecondary;
    private static readonly Rectangle LanternRefillBox;
    private static readonly string[] Update10PresentationScenes;
    private bool fastDrop;
    private bool fastDestroy;
    private bool fastRareSell;
    private string? preferencesFingerprint;
    private double preferencesNextCheck;
    private string? preferencesError = "";
    private string? preferencesFixturePath;
    private static readonly Rectangle FastDropButton;
    private static readonly Rectangle FastDestroyButton;
    private static readonly Rectangle FastRareSellButton;
    private static readonly Rectangle TrainingProjectilesButton;
    private static readonly Rectangle GuildPicksButton;
    private CursorItem? disposalItem;
    private bool disposalDestroy;
    private static readonly Rectangle CursorDestroy;
    private static readonly Rectangle DisposalBox;
    private static readonly Rectangle DisposalAccept;
    private static readonly Rectangle DisposalCancel;
    private static readonly string[] Update9InterfaceScenes;
    private static readonly string[] VeilbinderStock;
    /// <summary>
    /// The graphics manager is readonly, while the sprite batch, pixel, font atlas and canvas are
    /// nullable and start null until assigned.
    /// </summary>
    private readonly GraphicsDeviceManager graphics;
    private SpriteBatch? sprites;
    private Texture2D? pixel;
    private Texture2D? fontAtlas;
    private RenderTarget2D? canvas;
    private NativeText nativeText;
    private WatchpostWorld world = new(2.5);
    /// <summary>
    /// Left and Top are constants, so the static rectangles above can use Top in their initialisers
    /// even though it is declared later; CursorClose's y is 104 + 18 = 122.
    /// </summary>
    private const int Left = 48, Top = 104, TileSize = 80;
    /// <summary>
    /// The map starts at (Left, Top) = (48, 104). Each tile is TileSize = 80 px square, so the
    /// rectangle is TileCamera.Columns * 80 wide and TileCamera.Rows * 80 tall.
    /// </summary>
    private readonly Rectangle mapBounds = new(Left, Top, TileCamera.Columns * TileSize, TileCamera.Rows * TileSize);
    private KeyboardState previousKeyboard;
    private MouseState previousMouse;
    private SoundEffect? errorSound;
    private SoundEffect? chantSound;
    private SoundEffectInstance? chant;
    private int playedWarmSerial;
    private int playedBumpSerial;
    private double errorFlash;
    private bool mutedAudio;
    /// <summary>
    /// True only when WATCHPOST_SMOKE_TEST is exactly "1"; an unset variable, "true" or " 1" all
    /// leave it false.
    /// </summary>
    private readonly bool smokeTest = Environment.GetEnvironmentVariable("WATCHPOST_SMOKE_TEST") == "1";
    private int frames;
    private bool windowPlaced;
    /// <summary>
    /// Two clicks on the same target count as a double click within the tracker's 0.45 s window.
    /// </summary>
    private readonly DoubleClickTracker clickTracker = new();
    private Spell? targetingSpell;
    private Point pointerPosition;
    /// <summary>
    /// Declared without an access modifier, so it is private; it is nullable and starts null.
    /// </summary>
    float[]? fontWidths;
    private readonly List<double> profileDrawTimes = [];
    /// <summary>
    /// Seven scene names.
    /// </summary>
    private static readonly string[] WebsiteScenes =
    [
        "website-repository-task-complete", "website-manual-audit-chain", "website-orb-revisions", "website-staged-pagination",
        "website-volume-controls", "website-regional-audio", "website-orb-revision"
    ];
    private Tile? atlasWaypoint;
    int waypointRegion;
    private int atlasRegion;
    private int atlasContext;
    private bool atlasDropdown;
    private bool atlasTown;
    private CampaignWorld? chartOwner;
    private (Tile Tile, string Label)[] townLegend = [];
    /// <summary>
    /// Keyed by an int and a bool, so each int can hold two ChartCache entries.
    /// </summary>
    private readonly Dictionary<(int, bool), ChartCache> chartTextures = [];
    /// <summary>
    /// The town chart spans x 150–708, y 145–535; the atlas selection box spans x 734–1120, y
    /// 190–244.
    /// </summary>
    private static readonly Rectangle StartingTownChart = new(150, 145, 558, 390);
    private static readonly Rectangle AtlasSelection = new(734, 190, 386, 54);
    private string? gmAnnouncement = "";
    private string? gmShutdownMinutes = "";
    private bool gmShutdownConfirm;
    private string? worldBanner = "";
    private long lastNotice;
    private double worldBannerUntil;
    /// <summary>
    /// A DateTimeOffset stores its UTC offset along with the time, so values compare as absolute
    /// instants; null means no shutdown is scheduled.
    /// </summary>
    private DateTimeOffset? scheduledShutdown;
    private static readonly Rectangle GmMessageBox;
    private static readonly Rectangle GmSend;
    private static readonly Rectangle GmMinutesBox;
    private static readonly Rectangle GmSchedule;
    private static readonly Rectangle GmCancel;
    private static readonly Rectangle WorldNoticeClose;
    private static readonly string[] WorldV15Scenes;
    private string? worldV15Scene;
    private int worldZoomIndex;
    private static readonly int[] WorldColumns;
    /// <summary>
    /// Caches one Rectangle per integer key.
    /// </summary>
    private readonly Dictionary<int, Rectangle> accessoryBounds = [];
    private static readonly Vector2[] MainGrip;
    private static readonly Vector2[] OffGrip;
}
