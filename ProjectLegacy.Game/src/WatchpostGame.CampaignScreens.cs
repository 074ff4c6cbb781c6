/*
 * Draws the front screens (login and character creation) and composes the campaign frame, plus
 * helpers that turn an art key into an icon and pick a foe sprite. SkillArt tries many art sources
 * in a fixed order and stops at the first one that draws. DrawCampaign clears inspectTargets every
 * frame. Special scenes and front screens can take the whole frame; otherwise it layers map, HUD,
 * modal or tooltip, and overlays in turn. InputBox serves both login and creation fields and
 * outlines the box whose focus key equals textFocus.
 */
using Microsoft.Xna.Framework; using Microsoft.Xna.Framework.Graphics; using Microsoft.Xna.Framework.Input; using System; using System.Collections.Generic; using System.Linq; using ProjectLegacy.Simulation; using ProjectLegacy.Simulation.Campaign; using System.Runtime.CompilerServices;using System.Globalization;
namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Order decides the winner: a key that several sources accept is drawn by the earliest one.
    /// Only keys that no source handles reach itemSprites, and then CArt.
    /// </summary>
    void SkillArt(string key, Rectangle r)
    {
                if (key.StartsWith("pale-") && campaignArt.ContainsKey(key)) { StandaloneArt(key, r); return; }
        if (DrawBuffTypeIcon(key, r)) return;
                if (key.StartsWith("signature-", StringComparison.Ordinal) && campaignArt.ContainsKey(key)) { StandaloneArt(key, r); return; }
        if (key.StartsWith("gem-") && campaignArt.ContainsKey(key)) { StandaloneArt(key, r); return; }
        if (DrawStaffRing(key, r)) return;
        if (key == "hex-field") { StandaloneArt("spell-withering-v1", r); return; }
        // The fitted rectangle replaces r for every later source, not only the orb drawers.
        if (OrbIconKeys.Contains(key)) r = FitOrbIcon(r);
        if (DrawMovingAreaIcon(key, r)) return;
        if (DrawAetherItem(key, r)) return;
        if (key == "lantern-oil" || key == "drake-potion") { StandaloneArt(key, r); return; }
if (key == "veil-ward") { StandaloneArt("spell-veil-ward-v7", r); return; }
        if (DrawMeditationItem(key, r)) return;
        if (DrawIgnarethArtwork(key, r)) return;
        if (DrawMiningArtwork(key, r)) return;
        if (key == "lockpick") { DrawLockpickIcon(r); return; }
        // "sanctuary-" is ten characters, so "sanctuary-3" passes 3 to SanctuaryArt. A suffix that
        // is not a number falls through to the later sources.
        if (key.StartsWith("sanctuary-") && int.TryParse(key[10..], out int intFolio)) { SanctuaryArt(intFolio, r); return; }
        if (Illustration(InventoryArtwork.Cut(key), r)) return;
        // If this cut fails to draw, "hood" continues down the chain.
        if (key == "hood") { if (Illustration(new IllustrationCut("rig-hood-v14", 0, 0, 384, 512, 1536, 1024), r)) return; }
        // Draws 18 gold rings on an ellipse 0.30 of the width by 0.33 of the height, 5px above
        // centre. Ring size is at least 2, so width 60 gives 3. It then recurses with "focus" into
        // the lower middle third as the pendant.
        if (key == "necklace") { for (int n=0;n<18;n++){double a=Math.Tau*n/18;Ring(new Vector2(r.Center.X+(int)(Math.Cos(a)*r.Width*.30),r.Center.Y-5+(int)(Math.Sin(a)*r.Height*.33)),Math.Max(2,r.Width/20),gold);} SkillArt("focus",new Rectangle(r.X+r.Width/3,r.Y+r.Height/2,r.Width/3,r.Height/2)); return; }
if (Illustration(ContentIllustrations.Weapon(key) ?? ContentIllustrations.Armor(key), r)) return;
        // The key's position in this array is the cell index handed to AtlasArt with a 4 by 2
        // grid.
        int index = Array.IndexOf(new[] { "frost-pelt", "drake-scale", "dragon-scale", "ice-dragon-scale", "lantern", "mend", "drain", "fistskill" }, key);
        if (index >= 0) { AtlasArt("icons-v9", index, 4, 2, r); return; }
        int v4=Array.IndexOf(new[]{"rimecleaver","winterheart","cinder-oath","hide","tanned-chest","tanned-legs", "rime-spear", "glass-prison"},key); if(v4>=0){AtlasArt("winter-items-v8",v4,4,2,r);return;}
        int bi=Array.IndexOf(new[]{ "buff-strength","buff-dexterity","buff-breath","buff-fire","buff-ice","buff-storm","buff-haste","buff-focus"},key);if(bi>=0){AtlasArt("buffs-v7",bi,4,2,r);return;}
        // Chapter keys map to cells 0 to 11 of a 4 by 3 grid.
        int chapter=key switch{ "black-sword"=>0,"recall"=>1,"fire-ring"=>2,"comet"=>3,"bee"=>4,"beetle"=>5,"tent"=>6,"campfire"=>7,"pet"=>8,"storm"=>9,"fireball"=>10,"ice-storm"=>11,_=>-1}; if(chapter>=0){AtlasArt("chapter-v6",chapter,4,3,r);return;}
        int icon=key switch{"pack"=>2,"sword"=>4,"staff"=>5,"shield"=>6,"armor"=>7,"balm"=>8,"tonic"=>9,"stamina"=>10,"gem"=>11,_=>-1}; if(icon>=0){AtlasArt("objects-v2",icon,4,3,r);return;}
        index = Array.IndexOf(new[] { "swordskill", "stun", "focusspell", "fire", "holy", "ice", "drain", "poison", "arrow", "evade", "fistskill", "potion" }, key);
        if (key == "balm") index = 11;
        if (key == "bow") index = 8;
        if (key == "gem") index = 6;
        // If the "icons" texture is missing, even indexed keys fall back to itemSprites and then
        // CArt.
        if (index >= 0 && campaignArt.TryGetValue("icons", out var skillAtlas))
        {
            // Column is index % 4 and row is index / 4 in a 4 by 3 sheet. For "poison" (index 7)
            // the source starts at 3*W/4, H/3.
            sprites.Draw(skillAtlas, r, new Rectangle(index % 4 * skillAtlas.Width / 4, index / 4 * skillAtlas.Height / 3, skillAtlas.Width / 4, skillAtlas.Height / 3), Color.White);
        }
        else if (itemSprites.TryGetValue(key, out var t)) sprites.Draw(t, r, Color.White); else CArt(key, r);
    }


    void InputBox(Rectangle r, string value, string focus, string placeholder)
    {
        // An empty value shows the placeholder in the muted colour.
        Rectangle ra = r;Panel(ra, textFocus == focus ? gold : null);string shownValue = value == "" ? placeholder : value;
        // Math.Max of 0.82 or 0.65 with 0.9 is always 0.9, so at UiScale 1 the size is round(14.4)
        // = 14, and never below 10. While the text is too wide for the box minus 24px padding, the
        // loop drops the first character after any ellipsis and adds "…" again. This keeps the end
        // of the name visible, down to one character.
        if(focus is "name"or"surname"){int fitSize=Math.Max(10,(int)Math.Round(16*Math.Max(expanded?0.82f:.65f,.9f)*UiScale));while(shownValue.Length>1&&nativeText.MeasureWidth(shownValue,fitSize)/UiScale>r.Width-24)shownValue="…"+shownValue.TrimStart('…')[1..];}
        Text(shownValue,r.X+12,r.Y+11,value == "" ? muted : ink,.9f);
    }

    private void DrawCampaign()
    {
        // Cleared first so only elements drawn in this frame can be inspected.
        inspectTargets.Clear();
        DrawBackdrop();if (DrawIgnarethPresentationScene()) return;
        if (DrawCharacterVisualScene()) return;
        if (DrawStoryVisualScene()) return;
        // Rig validation runs only in smoke tests: either asked for on the command line, or in the
        // overnight gallery on scenes with the rig-partial or itemization-fit prefixes.
        if (DrawWorldV15Scene()) return;if(smokeTest&&(Environment.GetCommandLineArgs().Contains("--campaign-rig") ||(overnightGallery&&(frontierScenes[frontierScene].StartsWith("rig-partial")||frontierScenes[frontierScene].StartsWith("itemization-fit-")))))
            {
                DrawRigValidation();return;}if (front == FrontScreen.Login) { DrawLogin(); return; }
        if (front == FrontScreen.Creation) { DrawCreation(); if (portraitDesignerOpen) DrawPortraitDesigner(); return; }
        if (front == FrontScreen.Lobby) { DrawLobby(); return; }
        // An open cursor inventory forces the first sidebar tab.
        if (CursorInventoryOpen) sidebarTab = 0;
        DrawCampaignMap();
        DrawCampaignHud();
        // Modals drop the inspect targets registered by the map and HUD. This is skipped while the
        // cursor inventory is open or during player trade, so those targets stay live.
        if (modal != "") { if (!CursorInventoryOpen&&modal!="player-trade") inspectTargets.Clear(); DrawCampaignModal(); }
        else { DrawCampaignTooltip(); DrawTargetPicker(); }
        if (modal == "") DrawBuffStrip();
        if (cursorItem == null) DrawItemInspection();
        DrawCursorInventory(); DrawAssignmentCursor();
        DrawHeldCoins();
        // Drawn last so these overlays sit on top of everything else.
        DrawSocialBadges();DrawWorldNotices();DrawItemArtAudit();DrawStaffRingReview();DrawItemDisposal();DrawBuffTypeReview();
    }

    void DrawLogin()
    {
        DrawSplashCover();
        Fill(new Rectangle(785, 0, 495, 900), new Color(25, 19, 14) * .87f);
        Text("ZENNEVO", 66, 81, gold, 3.6f);
        Text("E C H O E S   O F   T H E   V E I L", 72, 175, ink, .95f);
        Text("A world worth returning to.", 73, 735, ink, 1.1f);
        Text("ASTERFALL ISLE  /  YOUR JOURNEY BEGINS", 74, 782, gold, .7f);
        Text("WELCOME, WAYFARER", 850, 230, gold, 1.3f);Text("Your next story begins here.", 850, 275, ink, .95f);
        Text("ACCOUNT", 850, 351, muted, .65f);
        InputBox(LoginAccount, account, "account", Online ? "Account name" : "Local name (optional)");
        // The mask has one asterisk per character, capped at 28, so the real password is never
        // drawn.
        InputBox(LoginPassword, new('*', Math.Min(password.Length, 28)), "password", Online ? "Password" : "Not needed for offline play");
        if (Online) {
            if(onlineUpdateRequired)Button(DownloadClientBox,"DOWNLOAD UPDATE",true,.85f);Text("Client 2026.11.02.1", 850, 880, muted, .65f);
            Button(EnterWorld, onlineBusy ? "CONNECTING…" : onlineRegister ? "REGISTER & SIGN IN" : "SIGN IN", true, .95f);
            Button(CreateHero, onlineRegister ? "USE EXISTING ACCOUNT" : "CREATE ACCOUNT", false, .85f);
            // The invitation field and the password rule appear only in register mode.
            if(onlineRegister)InputBox(InvitationBox,invitation,"invitation","8-character invite (Ctrl+V to paste)");if(onlineRegister)Text("Password: at least 12 characters", 850, 509, muted, .75f);
            // A pending server message replaces the server address and is tinted so it stands out.
            WrappedText(onlineMessage.Length>0?onlineMessage:"Server: "+serverAddress,new Rectangle(850,752,330,120),onlineMessage.Length>0?new Color(245,206,158):ink,.9f);
        } else {
            Button(EnterWorld, "ENTER WORLD", true, 1.1f);
            Button(CreateHero, "CREATE CHARACTER", false, .95f);
            Text("Offline play · this computer only", 850, 687, muted, .7f);Text("Credentials are never saved or transmitted.", 850, 712, muted, .65f);
            Text($"Selected: {choice.Name} / {choice.Class}", 850, 755, gold, .75f);
        }
    }
    void DrawCreation()
    {
        Text("CREATE YOUR LEGACY", 40, 39, gold, 1.9f); Text("Six paths. One island. Your story.", 42, 91, muted, .9f);
        // Professions 0 to 5 are cast from the loop index; the selected one is highlighted.
        for (int i = 0; i < 6; i++) { var def = Catalog.Class((Profession)i); Button(CreationClass(i), def.Name, i == creationClass, 1f); }
        Text("FIRST NAME", 430, 119, muted, .7f);Text("SURNAME · OPTIONAL", 616, 119, muted, .7f);
        InputBox(CreationName, creationName, "name", "First name");
        InputBox(CreationSurname, creationSurname, "surname", "Surname (optional)");
        DrawCreationCharacter(new Rectangle(430, 195, 300, 320));
        Text("ATTRIBUTES", 825, 174, gold, 1.1f);
        for (int i = 0; i < 6; i++) {
            Text(((ProjectLegacy.Simulation.Campaign.Attribute)i).ToString(), 825, 226 + i * 51, ink, .85f);
            Button(StatMinus(i), "-", false, .9f);
            Text(creationScores[i].ToString(), 1060, 224 + i * 51, gold, 1f);
            Button(StatPlus(i), "+", false, .9f);
        }
        // Six scores start at 8 (48) and 24 points are spendable, so remaining is 72 minus the
        // sum. All eights show 24.
        Text($"Points remaining: {72 - creationScores.Sum()} / 24", 825, 537, gold, .8f);
        Text(Catalog.Class((Profession)creationClass).Description, 430, 522, muted, .65f);
        Button(new Rectangle(825, 710, 180, 42), "MALE", creationBody == 0, .8f);
        Button(new Rectangle(1020, 710, 180, 42), "FEMALE", creationBody == 1, .8f);
        Text("PREVIEW CHARACTER ANGLE", 415, 548, muted, .7f);
        // Five portrait swatches, each drawn 3px inside its panel; the chosen one gets a gold
        // outline.
        for(int face=0;face<5;face++){Rectangle swatch=PortraitChoice(face);Panel(swatch,face==creationPortrait?gold:(Color?)null);
            DrawIdentityPortrait((Profession)creationClass,creationBody,face,new Rectangle(swatch.X+3,swatch.Y+3,swatch.Width-6,swatch.Height-6));}
        Button(new Rectangle(430,704,300,42),"DESIGN PROFILE PORTRAIT",false,.85f);
        Text("Scores start at 8. Spend 24 points; maximum 18.", 415, 758, muted, .8f);
        Text(frontError, 415, 785, new Color(240, 143, 126), .7f);Button(CreationBack, "BACK", false, 1f); Button(CreationStart, "BEGIN ADVENTURE", true, .95f);
    }
    /// <summary>
    /// Regions at depth 4 use ground variant 1; every other depth uses 0.
    /// </summary>
    void DrawDungeonFloor(Region map, Tile tile, Rectangle destination) => QuietGround(map.Depth==4?1:0,tile,destination);
void DrawFactionFoe(string kind, Rectangle destination)
    {
        // Orcs prefer their standalone art and use the shared sheet only if that is missing.
        if (kind == "orc" && campaignArt.TryGetValue("world-orc-v6", out var orc)) { ReadableTexture(orc, destination, null, Color.White); return; }
        // With no sheet loaded, nothing is drawn.
        if (!campaignArt.TryGetValue("foes-v4", out var soldiers)) return;
        // Column edges are in 2048-wide reference units and are scaled to the real texture width.
        // At width 1024, slot 1 spans 300 to 520.
        int[] edges = [0, 600, 1040, 1580, 2048];
        // Unknown kinds fall back to slot 2.
        int slot = kind == "orc" ? 0 : kind == "hobgoblin" ? 1 : kind == "bonearcher" ? 3 : 2;
        int left = edges[slot] * soldiers.Width / 2048, right = edges[slot + 1] * soldiers.Width / 2048;
        ReadableTexture(soldiers, destination, new Rectangle(left, 0, right - left, soldiers.Height), Color.White);
    }
}
