/*
 * Draws and handles the adventure-screen extras: outlined name labels, masked actor sprites with a
 * shadow and halo, the drop-quantity and recall-ring confirm modals, the utility, ranged and orb
 * action buttons, thrown-projectile flight and item icons taken from atlas cells. Draw and click
 * methods share fixed rectangles and the mode fields (modal, textFocus, orbAiming, rangedAiming,
 * abilityCursor), so each click handler must test the same coordinates its draw method uses. Audio
 * aliases are built once by LoadAetherAudio; ObserveAetherAudio then compares campaign counters
 * against the last values heard and plays a cue for each change.
 */
using System.Security.Cryptography;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    void DrawFloatingName(string name, int centerX, int y, Color color)
    {
        // Either branch is lifted to at least 0.75, so the effective size is 0.82 when expanded
        // and 0.75 otherwise; it only sets the pixel size of the measuring text, while the drawn
        // text stays at 0.75.
        var size = Math.Max(expanded ? 0.82f : 0.65f, 0.75f);
        var title = nativeText.Get(name, Math.Max(10, (int)Math.Round(16 * size * UiScale)));
        // Centres the label by converting the measured width back to unscaled units before halving
        // it.
        int x = centerX - (int)(title.Width / UiScale / 2);
        // Eight copies offset by one pixel in every direction form a dark outline, and the
        // coloured name is drawn over them last.
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                if (dx != 0 || dy != 0) Text(name, x + dx, y + dy, new Color(20, 16, 12), 0.75f);
        Text(name, x, y, color, 0.75f);
    }
    void RegisterActorMask(string key, Texture2D texture, byte[] alpha)
    {
        // Only the listed sheet keys get a mask; every other texture later falls back to drawing
        // itself as its own mask.
        if (key is not ("actors-v2" or "creatures-v11" or "townsfolk-v12" or "frost-enemies-v8" or "dark-creatures-v14" or "midtier-guardians-v15" or "foes-v4" or "dragons-v9" or "dragon-v2" or "world-orc-v6")) return;
        var masked = new Texture2D(GraphicsDevice, texture.Width, texture.Height);
        var data = new Color[alpha.Length];
        // Alpha below 40 becomes fully transparent; anything else becomes white scaled by its
        // alpha, e.g. 200 gives white at about 0.78, so the mask can be tinted to any colour.
        for (int i = 0; i < alpha.Length; i++) data[i] = alpha[i] < 40 ? Color.Transparent : Color.White * (alpha[i] / 255f);
        masked.SetData(data);
        // Keyed by the source texture so ReadableTexture can find the mask from the texture it is
        // asked to draw.
        actorMasks[texture] = masked;
    }
    void ReadableTexture(Texture2D texture, Rectangle target, Rectangle? source, Color tint)
    {
        if (readableActor)
        {
            // Without a registered mask the texture itself is tinted, so the shadow takes the
            // sprite's own colours multiplied by the tint.
            var mask = actorMasks.GetValueOrDefault(texture, texture);
            // Drop shadow two pixels below the sprite at 65% black, drawn before the sprite so it
            // sits underneath.
            sprites.Draw(mask, new Rectangle(target.X, target.Y + 2, target.Width, target.Height), source, Color.Black * 0.65f);
            // A faint pale halo on the left, right and top edges; the bottom is left to the
            // shadow.
            foreach (var o in new[] { new Point(-1, 0), new Point(1, 0), new Point(0, -1) }) sprites.Draw(mask, new Rectangle(target.X + o.X, target.Y + o.Y, target.Width, target.Height), source, new Color(205, 202, 168) * 0.38f);
        }
        // Only the real sprite is scaled by actorOpacity; the shadow and halo keep full strength.
        sprites.Draw(texture, target, source, tint * actorOpacity);
    }
    /// <summary>
    /// A negative finger means the first ring slot holding a recall ring, which is still -1 if none
    /// is equipped. The modal and text focus are cleared and the sidebar tab is set to 6.
    /// </summary>
    void RequestRecall(int finger = -1) { recallFinger = finger >= 0 ? finger : Array.FindIndex(campaign.Hero.Rings, r => r == "recall-ring"); sidebarTab = 6; modal = ""; textFocus = ""; }
    bool DrawAdventureModal()
    {
        // Returns false for any other modal so the caller can draw its own.
        if (modal is not ("drop-amount" or "recall-confirm")) return false;
        Panel(new(240, 275, 550, 290), gold);
        Text(modal == "drop-amount" ? "DROP ITEMS" : "USE RECALL RING", 265, 297, gold, 1.15f);
        if (modal == "drop-amount")
        {
            WrappedText(Catalog.Items[dropItemId].Name, new(265, 337, 495, 40), ink, .95f);
            Button(new(265, 390, 180, 40), dropQuantity, textFocus == "dropQuantity", 1f);
            Button(new(460, 390, 285, 40), "ENTIRE STACK", false, .9f);
            Text("Enter the quantity to leave on this tile.", 265, 446, muted, .82f);
        }
        else WrappedText(campaign.RecallDestination(recallFinger) + "\nThis consumes the equipped recall ring. Continue?", new(265, 348, 490, 116), ink);
        // These button rectangles must match the ones tested in ClickAdventureModal.
        Button(new(265, 497, 220, 42), "CANCEL", false, .9f); Button(new(505, 497, 240, 42), modal == "drop-amount" ? "DROP" : "RECALL", true, .9f);
        return true;
    }
    bool ClickAdventureModal(Point p)
    {
        if (modal is not ("drop-amount" or "recall-confirm")) return false;
        // The cancel rectangle closes either modal without acting.
        if (new Rectangle(265, 497, 220, 42).Contains(p)) { modal = ""; textFocus = ""; }
        else
        {
            if (modal == "drop-amount")
            {
                if (new Rectangle(265, 390, 180, 40).Contains(p)) textFocus = "dropQuantity";
                // ENTIRE STACK fills in the full bag count for stackable items (0 if the bag has
                // none) and 1 otherwise.
                if (new Rectangle(460, 390, 285, 40).Contains(p)) dropQuantity = (Catalog.Items[dropItemId].Stackable ? campaign.Hero.Bag.GetValueOrDefault(dropItemId) : 1).ToString();
            }
            if (new Rectangle(505, 497, 240, 42).Contains(p))
                if (modal == "recall-confirm" ? campaign.RemoveRing(recallFinger) : int.TryParse(dropQuantity, out int q) && campaign.PlaceInventoryItem(dropItemId, q, "pack", "ground")) { modal = ""; textFocus = ""; }
                else { frontError = campaign.Messages.LastOrDefault() ?? "Enter a valid quantity."; Reject(); }
        }
        // Any click is consumed while one of these modals is open, even outside its buttons.
        return true;
    }
    /// <summary>
    /// Slot i starts at x = 832 + 136·i, e.g. slot 2 at x = 1104; the 128-pixel width leaves an
    /// 8-pixel gap between slots.
    /// </summary>
    static Rectangle UtilityButton(int i) => new(832 + i * 136, 436, 128, 37);
    void DrawAdventureButtons()
    {
        Button(UtilityButton(0), "TARGET", sidebarTab == 1, .76f);
        DrawLanternButton();
        // The button is lit only while some ring slot holds a recall ring.
        bool recall = Array.FindIndex(campaign.Hero.Rings, r => r == "recall-ring") >= 0;
        Panel(UtilityButton(2), recall ? gold : null); var recallRect = new Rectangle(UtilityButton(2).X + 9, UtilityButton(2).Y + 3, 30, 30); SkillArt("recall", recallRect); if (!recall) Fill(recallRect, new Color(31, 25, 21) * .65f);
        Text("RECALL", UtilityButton(2).X + 48, UtilityButton(2).Y + 10, recall ? ink : muted * .7f, .76f);
        // Hovering shows either the equip hint or the destination that RecallDestination gives for
        // that finger.
        if (UtilityButton(2).Contains(pointerPosition)) { int finger = Array.FindIndex(campaign.Hero.Rings, r => r == "recall-ring"); Panel(new(820, 535, 422, 55), gold); WrappedText(finger < 0 ? "Equip a recall ring to use Recall." : campaign.RecallDestination(finger) + " · consumes ring", new(830, 543, 402, 45), ink, .77f); }
    }

    void LoadAetherAudio()
    {
        string folder=Path.Combine(AppContext.BaseDirectory,"Content","Audio","AetherReview");
        // Each alias gets one variant picked at random when this runs, so a multi-variant key
        // keeps the same sound until it is loaded again.
        void map(string key,params string[] examples)=>aetherAudioAliases[key]=Load("AetherReview/aaaaaaaa-test-"+examples[RandomNumberGenerator.GetInt32(examples.Length)]);
        map("rimeglass-hail","rimeglass-hail"); map("ice-comet","ice-comet-impact");
        map("punch","sample-1-hand-to-hand-attack"); map("swing","sample-1-sword-swing-1","sample-1-sword-swing-2"); map("block","sample-1-sword-on-metal-block");
        map("hit-light","sample-1-light-hit"); map("hit-medium","sample-1-medium-hit"); map("hit-severe","sample-1-severe-hit");
        map("rank-up","sample-1-skill-rank-up"); map("drink","sample-1-drink-potion"); map("door-open","sample-1-door-open-2"); map("door-close","sample-1-door-close-2"); map("bump","sample-1-bump-into-wall"); map("lockpick","sample-1-lock-pick");
        map("teleport","sample-1-teleport-to-new-land"); map("stairs-up","sample-1-walk-up-stairs"); map("stairs-down","sample-1-walk-down-stairs");
        map("chant-arcane","sample-1-spell-chant","sample-1-spell-chant-2"); map("chant-shadow","sample-1-spell-chant-2"); map("chant-holy","sample-1-spell-chant");
        map("thunder","sample-1-thunder-clap"); map("whirlwind","sample-wind-blowing-strong"); map("step-water","sample-1-take-step-in-water-hex");
        map("review-orc-attack","sample-1-orc-sound-1","sample-orc"); map("review-kobold-attack","sample-1-kobold","sample-kobold-4"); map("review-skeleton-attack","sample-skeleton-bones-rattle");
        map("dragon-death","sample-1-dragon-die-sound-2","sample-dragon-dies-2"); map("wyvern-death","sample-wynvern-dies");
    }
    /// <summary>
    /// Loads Content/Audio/&lt;relativeWav&gt;.wav once and registers it as a one-take cue named
    /// after that path, which is returned.
    /// </summary>
    string Load(string relativeWav)
    {
        // The guard means each WAV is opened and decoded at most once; without it, Add would throw
        // on a repeated path.
        if (!campaignSounds.ContainsKey(relativeWav))
            using (var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Content", "Audio", relativeWav + ".wav"))) campaignSounds.Add(relativeWav, Microsoft.Xna.Framework.Audio.SoundEffect.FromStream(file));
        audioCues[relativeWav] = [relativeWav];
        return relativeWav;
    }
    /// <summary>
    /// Keys pass through unchanged while PreserveIgnarethAudio holds for the current depth, or when
    /// there is no campaign yet the alias map is used; unknown keys fall back to themselves.
    /// </summary>
    string AetherAudioKey(string key)=>campaign is not null && PreserveIgnarethAudio(campaign.Depth)?key:aetherAudioAliases.GetValueOrDefault(key,key);
    void ObserveAetherAudio(bool reset)
    {
        var c=campaign;
        // Total rank over every practised skill, so any single rank gained raises the sum.
        int ranks=c.Hero.Practice.Keys.Sum(c.Hero.SkillRank);
        // With reset set, nothing plays and the counters below are only resynced, e.g. after a
        // load, so older changes are not heard as new.
        if(!reset&&!PreserveIgnarethAudio(c.Depth))
        {
            // Rank-up plays only when the total rises, while the drink and lockpick serials
            // trigger on any change.
            if(ranks>aetherHeardRanks)PlayAuthoredCue("rank-up",.70f,0,3);
            if(c.DrinkSerial!=aetherHeardPotions)PlayAuthoredCue("drink",.65f,0,2);
            if(c.LockpickSerial!=aetherHeardLocks)PlayAuthoredCue("lockpick",.50f,0,2);
        }
        // Travel sound is checked outside the depth test, so it plays at any depth; the ground
        // decides between stairs up, stairs down and teleport.
        if(!reset&&c.TravelSoundSerial!=aetherHeardTravel)PlayAuthoredCue(c.TravelSoundGround==Ground.Up?"stairs-up":c.TravelSoundGround==Ground.Down?"stairs-down":"teleport",.65f,0,2);
        // Counters update even when cues were suppressed, so suppressed events are never replayed
        // later.
        aetherHeardRanks=ranks; aetherHeardPotions=c.DrinkSerial; aetherHeardLocks=c.LockpickSerial; aetherHeardTravel=c.TravelSoundSerial;
    }
    /// <summary>
    /// The orb uses action slot 5; the ranged weapon uses slot 4.
    /// </summary>
    static Rectangle OrbButton => ActionSlot(5);
    bool DrawRangedProjectile()
    {
        var c=campaign;
        // Only non-magic effects whose key is a non-returning Ranged catalog item are drawn here;
        // false lets the caller draw the effect another way.
        if(c.EffectIsMagic||c.EffectKey is null||!Catalog.Items.TryGetValue(c.EffectKey,out var item)||item.Slot!="Ranged"||item.Returning)return false;
        // Anything with the Shooting skill shows the basic arrow instead of its own icon.
        var source=InventoryArtwork.Cut(item.Skill=="Shooting"?"arrow-basic":item.Icon);
        if(source is null||!campaignArt.TryGetValue(source.Atlas,out var texture))return false;
        var from=CampaignPoint(c.EffectFrom);var to=CampaignPoint(c.EffectTo);
        // The same offset is added to both endpoints so the flight runs between matching points of
        // the two positions.
        var start=new Vector2(from.X+40,from.Y+35);var end=new Vector2(to.X+40,to.Y+35);
        // Progress runs over 0.7 seconds of EffectRemaining, e.g. 0.35 left gives 0.5, halfway;
        // values above 0.7 clamp to the start.
        float progress=Math.Clamp(1-(float)c.EffectRemaining/.7f,0,1);
        var position=Vector2.Lerp(start,end,progress);
        var rect=IllustrationSource(source,texture);
        // Arrows face their flight direction plus a quarter-π offset for the art; other thrown
        // items spin two full turns over the flight.
        float rotation=item.Skill=="Shooting"?MathF.Atan2(end.Y-start.Y,end.X-start.X)+MathHelper.PiOver4:progress*MathHelper.TwoPi*2;
        // Drawn about its centre and scaled so the cell is 42 pixels tall whatever its source
        // size.
        sprites.Draw(texture,position,rect,Color.White,rotation,new(rect.Width/2f,rect.Height/2f),42f/rect.Height,SpriteEffects.None,0);
        return true;
    }
    /// <summary>
    /// Returns true when the key was drawn here; the checks run in order, so earlier keys take
    /// precedence.
    /// </summary>
    bool DrawAetherItem(string key, Rectangle r)
    {
        if (key == "orb-dawns-reprieve") { Illustration(InventoryArtwork.Cut(key), r); return true; }
        if (key == "orb-black-lotus") { DrawBlackLotusIcon(r); return true; }
        int utility=Array.IndexOf(new[] { "orb-echo", "orb-stillwater", "orb-asterfall" },key);
        if(utility>=0){AtlasArt("aether-utility-orbs",utility,3,1,r);return true;}
        int ranged=InventoryArtwork.RangedIndex(key);
        if(ranged>=0){AtlasArt("aether-ranged",ranged,4,3,r);return true;}
        // The text after "tech-" is the cell number in the 4x4 technique sheet, e.g. "tech-3"
        // draws cell 3.
        if(key.StartsWith("tech-")&&int.TryParse(key[5..],out int technique)){AtlasArt("martial-techniques",technique,4,4,r);return true;}
        if(key is "ma-stoneguard"){AtlasArt("martial-techniques",12,4,4,r);return true;}
        if(key is "ma-tigerfang"){AtlasArt("martial-techniques",13,4,4,r);return true;}
        if(key is "ma-flowingreed"){AtlasArt("martial-techniques",14,4,4,r);return true;}
        if(key is "rogue-shadowstep"){AtlasArt("martial-techniques",7,4,4,r);return true;}
        if(key is "rogue-deadeye"){AtlasArt("martial-techniques",15,4,4,r);return true;}
        if(key is "ma-whirlwind"){AtlasArt("martial-techniques",4,4,4,r);return true;}
        if(key is "rogue-envenom"){AtlasArt("martial-techniques",9,4,4,r);return true;}
        if(key is "knight-rally"){AtlasArt("martial-techniques",11,4,4,r);return true;}
        int index=key switch
        {
            "orb-wayfarer"=>0,"orb-lanternwake"=>1,"orb-cinderburst"=>2,"orb-starshard"=>3,"orb-mercy"=>4,
            "returning-hammer"=>11,"returning-axe"=>12,"returning-dagger"=>13,"returning-star"=>14,"obsidian-egg"=>15,_=>-1
        };
        // Focus keys override the switch: spellbook 5 or 8, hex doll 6 or 9, anything else 7 or
        // 10, with the higher cell for keys ending in master or exalted, e.g.
        // "focus-spellbook-master" gives 8.
        if (key.StartsWith("focus-"))
        {
            bool master=key.EndsWith("master")||key.EndsWith("exalted");
            index=key.Contains("spellbook")?(master?8:5):key.Contains("hex-doll")?(master?9:6):(master?10:7);
        }
        if (index < 0) return false;
        AtlasArt("aether-items",index,4,4,r);
        // The five orb cells (0 to 4) also get three coloured motes circling the icon.
        if (index < 5)
        {
            var tint = index switch { 0 => Color.PaleGreen, 1 or 4 => Color.Gold, 2 => Color.OrangeRed, _ => Color.LightBlue };
            for (int i = 0; i < 3; i++)
            {
                // Each orb cycles at a slightly different speed, and the motes are spaced 2.1
                // radians apart in phase.
                double phase = uiTime * (.8 + index * .1) + i * 2.1;
                int x = r.Center.X + (int)(Math.Cos(phase) * r.Width * .23), y = r.Center.Y + (int)(Math.Sin(phase * 1.3) * r.Height * .19);
                // Motes are a twenty-fourth of the icon size but never smaller than one pixel.
                Fill(new(x, y, Math.Max(1, r.Width / 24), Math.Max(1, r.Height / 24)), tint * .8f);
            }
        }
        return true;
    }
    void AetherGlow(Rectangle r, Color color)
    {
        // Four one-pixel rings stepping outward, with strength falling from 0.8 to 0.4, about 0.27
        // and 0.2.
        for (int i=0;i<4;i++) { var c=color*(.8f/(i+1)); Fill(new(r.X-i,r.Y-i,r.Width+i*2,1),c);Fill(new(r.X-i,r.Bottom+i,r.Width+i*2,1),c);Fill(new(r.X-i,r.Y-i,1,r.Height+i*2),c);Fill(new(r.Right+i,r.Y-i,1,r.Height+i*2),c); }
    }
    void DrawAetherControls()
    {
        var c=campaign;
        var hero=c.Hero;
        // The ranged slot is drawn only when the hero has one, matching the check in
        // ClickAetherControls.
        if(hero.HasRangedSlot)
        {
            var rg=ActionSlot(4);
            Panel(rg,rangedAiming?gold:null);
            string?rh=hero.Gear.GetValueOrDefault("Ranged");
            if(rh is not null)SkillArt(Catalog.Items[rh].Icon,new(rg.X+7,rg.Y+5,64,52));
            Text("5 / RANGED",rg.X+4,rg.Y+60,ink,.52f);
        }
        var orb=OrbButton;
        Inspectable(orb,c.EquippedOrb);
        Panel(orb,orbAiming?gold:null);
        string? id=c.EquippedOrb;
        if(id is not null)
        {
            SkillArt(Catalog.Items[id].Icon,new(orb.X+7,orb.Y+5,64,52));
            double remaining=c.OrbCooldown(id);double total=CampaignWorld.OrbCooldownSeconds(id);
            if(remaining>0&&total>0)
            {
                // The dark overlay covers the fraction of cooldown left, from the bottom, e.g. 30
                // of 120 seconds covers a quarter of the inner height.
                int hidden=(int)((orb.Height-2)*Math.Clamp(remaining/total,0,1));
                Fill(new(orb.X+1,orb.Bottom-hidden-1,orb.Width-2,hidden),Color.DarkRed*.62f);
                // Shown as minutes and two-digit seconds, e.g. 75 seconds reads 1:15.
                Text($"{(int)remaining/60}:{(int)remaining%60:00}",orb.X+15,orb.Y+25,Color.White,.7f);
            }
        }
        Text("ORB",orb.X+23,orb.Y+60,gold,.57f);
        var warmed=CampaignWarmedBox;
        Panel(warmed,default);
        // A held or warming orb's icon comes first; otherwise the warmed orb's catalog icon is
        // used.
        string? prepared=(c.Held??c.Warming)?.Icon??(c.WarmedOrb is null? null :Catalog.Items[c.WarmedOrb].Icon);
        // Glows when an orb is held, or when a warmed orb has finished preparing (within 1e-5 of
        // zero).
        if(c.Held is not null||(c.WarmedOrb is not null&&c.OrbPreparation<=1e-5))AetherGlow(warmed,Color.DodgerBlue);
        Text(c.Warming is not null||c.OrbPreparation>0?"WARMING":hero.Class is Profession.Wizard or Profession.Cleric?"WARMED ORB":"WARMED",warmed.X+8,warmed.Y+5,muted,.58f);
        if(prepared is not null)SkillArt(prepared,new(warmed.Center.X-Left/2,warmed.Y+23,Left,Left));
        if(warmed.Contains(pointerPosition)&&prepared is not null)Text("Double-click to aim · Right-click cancels",420,674,muted,.5f);
    }
    bool ClickAetherControls(Point p,double seconds)
    {
        var c=campaign;
        // Clicks on the orb button are always consumed; only an accepted click warms the orb and
        // clears both aiming modes and the ability cursor.
        if(OrbButton.Contains(p)){if(clickTracker.Register("aether-orb",seconds)){c.WarmOrb();orbAiming=rangedAiming=false;abilityCursor=null;}return true;}
        if(c.Hero.HasRangedSlot&&ActionSlot(4).Contains(p))
        {
            if(clickTracker.Register("ranged-weapon",seconds)){rangedAiming=true;orbAiming=false;abilityCursor=null;}
            return true;
        }
        // The click counts only when an orb is warmed, and the pattern binds its id for the use
        // below.
        if(CampaignWarmedBox.Contains(p)&&c.WarmedOrb is string wanted)
        {
            // Double-click a ready warmed orb: self orbs fire at the hero, others open aim mode.
            if(clickTracker.Register("prepared-orb",seconds)&&c.OrbPreparation<=1e-5)
            {
                if(CampaignWorld.SelfOrb(wanted))c.UseOrb(c.Position);
                else{orbAiming=true;rangedAiming=false;abilityCursor=null;}
            }
            return true;
        }
        // False lets other handlers take the click.
        return false;
    }
}
