/*
 * Draws the character lobby and handles its clicks, and prepares the character art behind identity
 * portraits and the inspection scenes. The lobby keeps its state in shared fields (roster,
 * rosterIndex, deletingCharacter, deleteName, frontError, textFocus), and ClickLobby hit-tests the
 * same rectangles that DrawLobby paints. BakeIdentityPortraits first trims hood-head layers and
 * runs the other garment preparation steps. It then renders one 256×256 portrait for each
 * profession, body and facing into campaignArt, under keys from IdentityPortraitKey.
 * DrawIdentityPortrait uses those baked textures when they exist and otherwise crops the identity
 * atlas. CreationModel and VisualFixtureHero build the adventurers that these drawings dress.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
namespace ProjectLegacy.Game;

/// <summary>Compact presentation shell over the frozen playable simulation.</summary>
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Draws back to front, so the delete dialog is painted last and its dimming overlay covers the
    /// whole lobby.
    /// </summary>
    private void DrawLobby()
    {
        DrawSplashCover();
        Fill(new(0, 0, 1280, 900), new Color(20, 15, 11) * 0.82f);
        Text("YOUR LEGACIES", 65, 50, gold, 2.2f);
        Button(LobbyLogin, "RETURN TO LOGIN", false, .85f);
        Button(LobbyExit, "EXIT GAME", false, .85f);
        Text("Choose a traveller. The island remembers where you left them.", 67, 110, ink);
        // Indexes the roster directly, so the lobby relies on at least one character and a valid
        // rosterIndex.
        var campaign = roster[rosterIndex]; var hero = campaign.Hero;
        Panel(new(60, 175, 540, 640), gold);
        DrawProfilePortrait(hero.Body, hero.ProfileFace, hero.ProfileLook, new(175, 210, 300, 300));
        Text(hero.FullName, 95, 575, gold, 1.2f);
        // Online overview data is looked up by hero name; when it is found, its level and region
        // take the place of the local campaign values.
        var onlineCharacter = Online ? onlineRosterOverview.GetValueOrDefault(hero.Name) : null;
        Text($"Level {onlineCharacter?.Level ?? hero.Level} {Catalog.Class(hero.Class).Name}", 95, 615, ink);
        Text(onlineCharacter?.Region ?? $"{campaign.Map.Name} · {campaign.Position.X}, {campaign.Position.Y}", 95, 650, muted, .95f);
        Button(new(90, 710, 55, 42), "←", false);
        Button(new(510, 710, 55, 42), "→", false);
        Button(new(165, 710, 325, 42), "ENTER WORLD", true);
        Text($"Character {rosterIndex + 1} of {roster.Count}", 215, 770, muted, .9f);

        Panel(new(635, 175, 580, 640));
        Text("THE WAYFARER'S LOUNGE", 665, 210, gold, 1.3f);
        Text(Online ? "YOUR COMPANY OF ADVENTURERS" : "OFFLINE ADVENTURES", 665, 250, muted, .9f);
        WrappedText(Online
            ? "Your legacies are saved in the realm. Choose an adventurer to return to the world, or begin a different path with a new character."
            : "Choose an adventurer or begin a different path. Offline characters belong to this running session.", new(670, 310, 490, 170), ink, .9f);
        WrappedText("Six classes offer different ways to face the wilderness. Your portrait and starting attributes are chosen when you create a character.", new(670, 495, 490, 130), muted, .9f);
        Button(new(665, 640, 510, 42), "DELETE SELECTED CHARACTER", false, .85f);
        Button(new(665, 710, 510, 45), "CREATE ANOTHER CHARACTER", true);
        Text(Online ? "Your adventures are saved between visits." : "Characters are retained for this running session.", 665, 777, muted, .9f);
        // The bottom error line is hidden while the delete dialog is open, because the dialog
        // shows the same frontError inside itself.
        if (!deletingCharacter && frontError.Length > 0) WrappedText(frontError, new(65, 827, 1140, 52), new Color(245, 181, 150), .85f);

        if (deletingCharacter)
        {
            Fill(new(0, 0, 1280, 900), Color.Black * .82f);
            Panel(new(365, 235, 550, 410), gold);
            Text("DELETE CHARACTER", 410, 278, gold, 1.35f);
            WrappedText("This permanently removes " + deleteName + " and their stored possessions. Type their first name to confirm.", new(410, 330, 460, 84), ink, .95f);
            InputBox(DeleteNameBox, deleteConfirmation, "deleteCharacter", deleteName);
            Button(DeleteCancel, "KEEP CHARACTER", false, .85f);
            Button(DeleteAccept, onlineBusy ? "DELETING…" : "DELETE", false, .85f);
            WrappedText(frontError, new(410, 576, 460, 54), new Color(245, 181, 150), .8f);
        }
    }
    /// <summary>
    /// The literal rectangles here repeat the layout in DrawLobby, so moving a button means
    /// changing both methods.
    /// </summary>
    private void ClickLobby(Point p)
    {
        // Ignores every click while an online request is still running.
        if (onlineBusy) return;
        if (deletingCharacter)
        {
            if (onlineBusy) return;
            // Any click inside the dialog either focuses the name box or clears the focus.
            textFocus = DeleteNameBox.Contains(p) ? "deleteCharacter" : "";
            if (DeleteCancel.Contains(p)) { deletingCharacter = false; frontError = ""; textFocus = ""; }
            if (DeleteAccept.Contains(p)) DeleteSelectedCharacter();
            return;
        }
        if (LobbyLogin.Contains(p)) { ExitLobby(false); return; }
        if (LobbyExit.Contains(p)) { ExitLobby(true); return; }
        if (new Rectangle(665, 640, 510, 42).Contains(p))
        {
            // Opening the dialog records the selected hero's name and clears any earlier
            // confirmation text and error.
            deletingCharacter = true;
            deleteName = roster[rosterIndex].Hero.Name;
            deleteConfirmation = "";
            frontError = "";
            textFocus = "deleteCharacter";
            return;
        }
        // Adding Count before subtracting keeps the value non-negative, so with 3 characters index
        // 0 wraps to (0+3-1)%3 = 2.
        if (new Rectangle(90, 710, 55, 42).Contains(p)) rosterIndex = (rosterIndex + roster.Count - 1) % roster.Count;
        if (new Rectangle(510, 710, 55, 42).Contains(p)) rosterIndex = (rosterIndex + 1) % roster.Count;
        if (new Rectangle(165, 710, 325, 42).Contains(p)) EnterSelectedCharacter();
        // Switches to the creation screen with the name box focused and both name fields emptied.
        if (new Rectangle(665, 710, 510, 45).Contains(p)) { front = FrontScreen.Creation; textFocus = "name"; creationName = creationSurname = ""; }
    }
    /// <summary>
    /// Changes the RGBA bytes in place, four bytes per pixel with alpha at offset 3; the key prefix
    /// decides which rule applies.
    /// </summary>
    private static void PrepareCharacterAlpha(string key, byte[] rgba)
    {
        if (key.StartsWith("moving-area-"))
        {
            // Alpha becomes three times the brightest channel, capped at 255: (60,20,10) gives
            // 180, any channel of 85 or more gives 255, and pure black becomes fully transparent.
            for (int i = 0; i < rgba.Length; i += 4) rgba[i+3] = (byte)Math.Min(255, Math.Max(rgba[i], Math.Max(rgba[i+1], rgba[i+2])) * 3);
            return;
        }
        if (key is "aether-items" or "aether-ranged" || key.StartsWith("itemization-"))
        {
            // Only pixels with every channel below 8 become transparent; all other pixels keep
            // their alpha.
            for (int i = 0; i < rgba.Length; i += 4)
                if (rgba[i] < 8 && rgba[i+1] < 8 && rgba[i+2] < 8) rgba[i+3] = 0;
            return;
        }
        // Because && binds tighter than ||, the method returns unless the key starts with "rig-"
        // and ends with "-v14" or "-v15".
        if (!key.StartsWith("rig-", StringComparison.Ordinal) || !key.EndsWith("-v14", StringComparison.Ordinal) && !key.EndsWith("-v15", StringComparison.Ordinal)) return;
        // Alpha values below 40 drop to zero, which clears faint fringes; stronger alpha is left
        // as it is.
        for (int i = 3; i < rgba.Length; i += 4) if (rgba[i] < 40) rgba[i] = 0;
    }
    /// <summary>
    /// Builds the class-specific identity atlas key and falls back to the generic body atlas for
    /// that body when campaignArt has no such texture.
    /// </summary>
    private string IdentityAtlas(Profession profession, int body)
    {
        string key = $"rig-identity-{Catalog.Class(profession).Art}-{(body == 1 ? "female" : "male")}-v14";
        if (!campaignArt.ContainsKey(key)) return body == 1 ? "rig-body-female-v5" : "rig-body-v5";
        return key;
    }
    private static bool IsLongGarment(string itemId)
    {
        bool explicitRobe = itemId is "plain-robe" or "robe" or "novice-wizard" or "novice-thaumaturge";
        return explicitRobe || Catalog.Items[itemId].Appearance is "starweave" or "duskcaller" or "dawnwoven";
    }
    /// <summary>
    /// Caches one preview adventurer per profession and body pair, so repeated draws reuse the same
    /// instance.
    /// </summary>
    private Adventurer CreationModel(Profession profession, int body)
    {
        var key = (profession, body);
        if (!creationModels.TryGetValue(key, out var hero))
        {
            hero = new(new CharacterChoice("Preview", profession, 0, CharacterChoice.Preset(profession), body, -1));
            creationModels.Add(key, hero);
        }
        return hero;
    }
    /// <summary>
    /// The sprite is three quarters as wide as the bounds are tall and centred horizontally; a
    /// height of 400 gives a 300-wide box.
    /// </summary>
    private void DrawCreationCharacter(Rectangle bounds)
    {
        var model = CreationModel((Profession)creationClass, creationBody);
        int size = bounds.Height * 3 / 4;
        var sprite = new Rectangle(bounds.Center.X - size / 2, bounds.Y, size, bounds.Height);
        DrawDressedCharacter(model, sprite, PortraitFacings[Math.Clamp(creationPortrait, 0, 4)]);
    }
    /// <summary>
    /// The hood and garment preparation runs before any portrait is rendered, so the baked
    /// portraits draw with the prepared layers.
    /// </summary>
    private void BakeIdentityPortraits()
    {
        BakeHoodHeadLayers();
        PrepareLimbLayers();
        PrepareLegGarments();
        PrepareGarmentOpenings();
        PrepareIgnarethGarments();
        foreach (var profession in Enum.GetValues<Profession>())
            for (int body = 0; body < 2; body++)
                ForegroundArms(IdentityAtlas(profession, body), true);
        foreach (var profession in Enum.GetValues<Profession>())
            for (int body = 0; body < 2; body++)
                for (int portrait = 0; portrait < PortraitFacings.Length; portrait++)
                {
                    string key = IdentityPortraitKey(profession, body, portrait);
                    // Each portrait gets its own target; the character is drawn into an area
                    // larger than 256×256 and offset to the left, so the target crops it.
                    var target = new RenderTarget2D(GraphicsDevice, 256, 256);
                    GraphicsDevice.SetRenderTarget(target);
                    GraphicsDevice.Clear(new Color(18, 28, 35));
                    sprites.Begin(samplerState: SamplerState.LinearClamp, blendState: BlendState.AlphaBlend);
                    DrawDressedCharacter(CreationModel(profession, body), new Rectangle(-49, 5, 330, 440), PortraitFacings[portrait]);
                    sprites.End();
                    // Stored under the portrait key, where DrawIdentityPortrait finds it before it
                    // would crop the atlas.
                    campaignArt[key] = target;
                }
        // Puts the back buffer back as the target; otherwise later drawing would land in the last
        // portrait texture.
        GraphicsDevice.SetRenderTarget(null);
        rigStagingPixels.Clear();
    }
    /// <summary>
    /// Splits the hood atlas into 8 cells of 384×512 (4 columns by 2 rows). For each of the first
    /// 97 rows of each cell it finds the horizontal span of hood pixels with alpha of at least 40,
    /// mapped into destination coordinates. Each identity atlas then has the top 128 rows of every
    /// cell copied into a 1536×256 texture. Rows under 97 keep only the pixels inside that span,
    /// and rows 97 to 127 are copied whole.
    /// </summary>
    private void BakeHoodHeadLayers()
    {
        if (!campaignArt.TryGetValue("rig-hood-v14", out var hood)) return;
        byte[] alpha = ArtworkAlpha(hood);
        var bounds = new (int Left, int Right)[8, 97];
        for (int cell = 0; cell < 8; cell++)
        {
            // Cell 5 maps to source x = 1*384 = 384 and y = 1*512 = 512.
            var cut = new IllustrationCut("rig-hood-v14", cell % 4 * 384, cell / 4 * 512, 384, 512, 1536, 1024);
            var source = IllustrationSource(cut, hood);
            var destination = HoodPlacement(new(0, 0, 384, 512), source, cell);
            for (int row = 0; row < 97; row++)
            {
                // Maps the destination row back to a source row in proportion to the heights,
                // clamped inside the source rectangle.
                int sourceY = source.Y + Math.Clamp((row - destination.Y) * source.Height / destination.Height, 0, source.Height - 1);
                // Starts with an inverted span, so a row with no opaque pixel ends with right
                // below left.
                int sourceLeft = source.Right, sourceRight = source.Left - 1;
                for (int x = source.Left; x < source.Right; x++)
                    if (alpha[sourceY * hood.Width + x] >= 40)
                    {
                        sourceLeft = Math.Min(sourceLeft, x);
                        sourceRight = Math.Max(sourceRight, x);
                    }
                // An empty row gets (384, -1), a span that no x in 0..383 can fall inside.
                bounds[cell, row] = sourceRight < sourceLeft
                    ? (384, -1)
                    : (destination.X + (sourceLeft - source.X) * destination.Width / source.Width,
                       destination.X + (sourceRight - source.X + 1) * destination.Width / source.Width);
                // For cells 2 and 6, from row 25 down the span is widened to reach column 255 or
                // 125.
                if (row >= 25 && cell == 2) bounds[cell, row].Right = Math.Max(bounds[cell, row].Right, 255);
                if (row >= 25 && cell == 6) bounds[cell, row].Left = Math.Min(bounds[cell, row].Left, 125);
            }
        }
        foreach (var profession in Enum.GetValues<Profession>())
            for (int body = 0; body < 2; body++)
            {
                string atlas = IdentityAtlas(profession, body);
                // Atlases that were never loaded are skipped, so no hood-head texture is made for
                // them.
                if (!campaignArt.TryGetValue(atlas, out var texture)) continue;
                var pixels = new Color[texture.Width * texture.Height];
                texture.GetData(pixels);
                var trimmedRows = new Color[1536 * 256];
                for (int cell = 0; cell < 8; cell++)
                    for (int row = 0; row < 128; row++)
                        for (int x = 0; x < 384; x++)
                            if (row >= 97 || x >= bounds[cell, row].Left && x <= bounds[cell, row].Right)
                                trimmedRows[(cell / 4 * 128 + row) * 1536 + cell % 4 * 384 + x] = pixels[(cell / 4 * 512 + row) * texture.Width + cell % 4 * 384 + x];
                var trimmed = new Texture2D(GraphicsDevice, 1536, 256);
                trimmed.SetData(trimmedRows);
                campaignArt[atlas + "-hood-head"] = trimmed;
            }
    }
    /// <summary>
    /// The angle is clamped to 0..4, so out-of-range facings share the key of the nearest end.
    /// </summary>
    private static string IdentityPortraitKey(Profession profession, int body, int angle) => $"portrait-identity-{(int)profession}-{body}-{Math.Clamp(angle, 0, 4)}";
    /// <summary>
    /// Shrinks the bounds to a centred square, so 300×200 becomes 200×200 shifted 50 to the right.
    /// </summary>
    private void DrawIdentityPortrait(Profession profession, int body, int portrait, Rectangle bounds)
    {
        int square = Math.Min(bounds.Width, bounds.Height);
        bounds = new(bounds.Center.X - square / 2, bounds.Center.Y - square / 2, square, square);
        string key = IdentityPortraitKey(profession, body, portrait);
        if (campaignArt.TryGetValue(key, out var baked)) { sprites.Draw(baked, bounds, Color.White); return; }
        string atlas = IdentityAtlas(profession, body);
        if (!campaignArt.TryGetValue(atlas, out var texture)) return;
        int source = PortraitFacings[Math.Clamp(portrait, 0, 4)];
        int walkCellWidth = texture.Width / 4;
        int rowHeight = texture.Height / 2;
        // Takes the middle half of the facing's cell and its top third; for a 1536×1024 atlas that
        // is x = column*384+96, 192 wide and 170 tall.
        var portraitBounds = new Rectangle(source % 4 * walkCellWidth + walkCellWidth / 4, source / 4 * rowHeight, walkCellWidth / 2, rowHeight / 3);
        sprites.Draw(texture, bounds, portraitBounds, Color.White);
    }
    /// <summary>
    /// Returns true for any listed scene and for creation scenes. A creation scene instead sets up
    /// the creation screen with preset values and clears characterVisualScene.
    /// </summary>
    private bool SetupCharacterVisualScene(string scene)
    {
        characterVisualScene = CharacterVisualScenes.Contains(scene) ? scene : null;
        if (scene.StartsWith("identity-creation-", StringComparison.Ordinal))
        {
            creationBody = scene.EndsWith("female", StringComparison.Ordinal) ? 1 : 0;
            // Uses the first profession whose class art name appears between hyphens, and Cleric
            // when none matches.
            var profession = Enum.GetValues<Profession>().FirstOrDefault(p => scene.Contains("-" + Catalog.Class(p).Art + "-", StringComparison.Ordinal), Profession.Cleric);
            creationClass = (int)profession; creationScores = CharacterChoice.Preset(profession);
            creationName = creationBody == 1 ? "Elara" : "Aldren"; creationPortrait = 0; front = FrontScreen.Creation; characterVisualScene = null; return true;
        }
        return characterVisualScene != null;
    }
    /// <summary>
    /// Returns false when no scene is active, so the caller can go on with normal drawing.
    /// </summary>
    private bool DrawCharacterVisualScene()
    {
        string scene = characterVisualScene;
        if (scene == null) return false;
        Fill(new(0, 0, 1280, 900), new Color(18, 28, 34));
        if (scene.StartsWith("identity-lineup-", StringComparison.Ordinal))
        {
            int body = scene.EndsWith("female", StringComparison.Ordinal) ? 1 : 0;
            Text("SIX DISTINCT CLASS IDENTITIES / " + (body == 1 ? "FEMALE" : "MALE"), 25, 22, gold, 1.2f);
            foreach (var profession in Enum.GetValues<Profession>())
            {
                // Each profession gets a 210-pixel column, placed by its enum value.
                int x = (int)profession * 210;
                var hero = VisualFixtureHero(profession, body, "starter");
                Text(Catalog.Class(profession).Name, x + 12, 72, ink, .75f);
                DrawDressedCharacter(hero, new Rectangle(x + 15, 112, 180, 240), 0);
                DrawDressedCharacter(hero, new Rectangle(x + 15, 420, 180, 240), 4);
                DrawIdentityPortrait(profession, body, 0, new Rectangle(x + 30, 715, 150, 150));
            }
            return true;
        }
        // Single throws unless exactly one profession's art prefix matches the scene name.
        var professionScene = Enum.GetValues<Profession>().Single(profession => scene.StartsWith("identity-" + Catalog.Class(profession).Art + "-", StringComparison.Ordinal));
        int bodyScene = scene.Contains("-female-", StringComparison.Ordinal) ? 1 : 0;
        // The outfit is the text after the last hyphen, such as "bare" or "relic".
        string outfit = scene.Split('-')[^1];
        var visualHero = VisualFixtureHero(professionScene, bodyScene, outfit);
        Text($"{Catalog.Class(professionScene).Name} / {(bodyScene == 1 ? "FEMALE" : "MALE")} / {outfit.ToUpperInvariant()}",
            20, 12, gold, .9f);
        for (int direction = 0; direction < 8; direction++)
        {
            // Lays out the eight facings in a 4×2 grid of 320×430 cells.
            int x = direction % 4 * 320, y = direction / 4 * 430;
            Text($"Facing {direction}", x + 25, y + 52, muted, .75f);
            DrawDressedCharacter(visualHero, new Rectangle(x + 40, y + 85, 220, 293), direction);
        }
        return true;
    }
    /// <summary>
    /// Starts from the profession's preset gear. "bare" empties every slot, "chest" keeps only
    /// Chest, and "limbs" keeps only fixed limb items. "mixed" and "relic" set armour pieces, and
    /// any other outfit, such as "starter", keeps the preset gear.
    /// </summary>
    private static Adventurer VisualFixtureHero(Profession profession, int body, string outfit)
    {
        var hero = new Adventurer(new CharacterChoice("RigInspection", profession, 0, CharacterChoice.Preset(profession), body, -1));
        if (outfit == "bare")
        {
            foreach (var slot in hero.Gear.Keys.ToArray()) hero.Gear[slot] = null;
            return hero;
        }
        if (outfit == "chest") { foreach (var slot in hero.Gear.Keys.ToArray().Where(s=>s!="Chest")) hero.Gear[slot] = null; return hero; }
        if (outfit == "limbs") { foreach (var slot in hero.Gear.Keys.ToArray()) hero.Gear[slot] = null; hero.Gear["Arms"]="leather-arms"; hero.Gear["Bracers"]="leather-bracers"; hero.Gear["Hands"]="gloves"; hero.Gear["Feet"]="boots"; return hero; }
        if (outfit is "mixed" or "relic")
        {
            string armor = Catalog.ArmorFamily(profession);
            // "relic" uses the class armour family on the chest, legs and bracers with boots;
            // "mixed" pairs the relic chest with leather limb pieces, gloves and a hood, and
            // leaves the legs and feet empty.
            hero.Gear["Chest"]=armor+"-relic"; hero.Gear["Legs"]=outfit=="mixed"?null:armor+"-legs"; hero.Gear["Bracers"]=outfit=="mixed"?"leather-bracers":armor+"-bracers"; hero.Gear["Feet"]=outfit=="mixed"?null:"boots"; hero.Gear["Arms"]=outfit=="mixed"?"leather-arms":null; hero.Gear["Hands"]=outfit=="mixed"?"gloves":null; hero.Gear["Head"]=outfit=="mixed"?"hood":null;
            string relic = ContentIllustrations.ClassRelicKeys[(int)profession];
            // The class relic is equipped in its own catalog slot only if the catalog contains it,
            // and it replaces whatever that slot held.
            if (Catalog.Items.TryGetValue(relic, out var item)) hero.Gear[item.Slot]=relic;
        }
        return hero;
    }
}
