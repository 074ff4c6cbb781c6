/*
 * Provides the game class's helpers for three jobs: fitting garment and jacket art onto a drawn
 * body, drawing the hero's torso, arm and weapon sprites, and setting campaign and creature state
 * through reflection. The geometry helpers take small structs by ref (BeltArt, RigBody, JacketArt,
 * Armature, RigSprite). They either return bounds and source rows or append destination/source
 * rectangle pairs to JacketArt.pieces. ArmBand calls SourceY for both band edges and, when an
 * opening is set, splits the band into two ArmBandPiece calls around the target's horizontal
 * center. The placement helpers write Depth and Position, then refresh vision; EnterCampaign also
 * clears modal and inspection state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ProjectLegacy.Game;
public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Registers the sound names under the alias "aether-"+original and maps original to that
    /// alias; for example "bolt" becomes "aether-bolt". Each name loads folder/name.wav only if
    /// campaignSounds lacks it, so cues sharing a name share one SoundEffect. The stream is
    /// disposed once FromStream returns.
    /// </summary>
    void AddEvokeCue(string original,string[] names,string folder){
        string alias="aether-"+original;audioCues[alias]=names;aetherAudioAliases[original]=alias;
        foreach(string name in names)if(!campaignSounds.ContainsKey(name))using(var file=File.OpenRead(Path.Combine(folder,name+".wav")))campaignSounds.Add(name,SoundEffect.FromStream(file));
    }

    /// <summary>
    /// Scans a five-row window (row-2 through row+2, clipped to source top and belt) across the
    /// source columns for garment alpha of at least 40. garmentAlpha is indexed row-major by
    /// texture width. left starts at texture width and right at 0 so any hit narrows them; with no
    /// hit right&lt;=left, and the full source width is returned.
    /// </summary>
    static (int Left,int Right)BeltBounds(int row,ref BeltArt art,ref RigBody body){
        int left=art.texture.Width,right=0;
        for(int y=Math.Max(art.source.Top,row-2);y<Math.Min(art.belt,row+3);y++)
            for(int x=art.source.Left;x<art.source.Right;x++)
                if(body.garmentAlpha[y*art.texture.Width+x]>=40){left=Math.Min(left,x);right=Math.Max(right,x+1);}
        return right<=left?(art.source.Left,art.source.Right):(left,right);
    }
    /// <summary>
    /// Tests one wearer row, shifted by ox/oy, over clipLeft..clipRight inclusive. A hit range is
    /// padded by 2 on each side and may pass the clip; hits at x=10..20 give (8,23). With no hit
    /// the clip range comes back unpadded.
    /// </summary>
    static (int Left,int Right)GarmentBounds(int row,ref RigBody body){
        int left=body.clipRight,right=body.clipLeft;
        for(int x=body.clipLeft;x<=body.clipRight;x++)if(body.wearerAlpha[(body.oy+row)*body.wearer.Width+body.ox+x]>=40){left=Math.Min(left,x);right=Math.Max(right,x+1);}
        return right<=left?(body.clipLeft,body.clipRight):(left-2,right+2);
    }
    /// <summary>
    /// Maps t from 0 to 1 down the torso to a source row. Without an opening it is linear from
    /// source.Y to belt. With one it runs in three linear legs through shoulderSourceY at shoulderT
    /// and the waist row at waistT. With source.Y=0, belt=200 and waistT=.5, the waist row is 100
    /// and t=.75 gives 150. The .001 floor keeps the last leg finite when waistT is 1.
    /// </summary>
    static int SourceRow(float t,ref BeltArt art,ref RigBody body){
        if(body.opening is null)return art.source.Y+(int)((art.belt-art.source.Y)*t);
        float waistSource=art.source.Y+body.waistT*(art.belt-art.source.Y);
        return (int)MathF.Round(t<=body.shoulderT
            ?MathHelper.Lerp(art.source.Y,body.shoulderSourceY,t/body.shoulderT)
            :t<=body.waistT
                ?MathHelper.Lerp(body.shoulderSourceY,waistSource,(t-body.shoulderT)/(body.waistT-body.shoulderT))
                :MathHelper.Lerp(waistSource,art.belt,(t-body.waistT)/Math.Max(.001f,1-body.waistT)));
    }
    /// <summary>
    /// Maps a target row to a source row. Without an opening it scales proportionally with integer
    /// truncation. With one it uses two linear legs meeting at armY, which lands on the opening's
    /// center Y. With target top 0, armY 50, source top 0 and center 80, y=25 maps to 40.
    /// </summary>
    static int SourceY(int y,ref JacketArt art,ref Armature armature){
        if(armature.opening is null)return art.source.Top+(y-art.target.Top)*art.source.Height/art.target.Height;
        float shoulder=y<=armature.armY
            ?MathHelper.Lerp(art.source.Top,armature.opening.Value.Center.Y,(y-art.target.Top)/(float)(armature.armY-art.target.Top))
            :MathHelper.Lerp(armature.opening.Value.Center.Y,art.source.Bottom,(y-armature.armY)/(float)(art.target.Bottom-armature.armY));
        return (int)MathF.Round(shoulder);
    }
    /// <summary>
    /// Emits the source/target rectangle pairs for target rows y0 up to y1; an empty or inverted
    /// band adds nothing.
    /// </summary>
    static void ArmBand(int y0,int y1,bool trim,ref JacketArt art,ref Armature armature){
        if(y1<=y0)return;
        int left=art.target.Left,right=art.target.Right;
        if(trim){
            // Trimming finds the worn columns in a fixed 0..383 scan of wearer alpha over the band
            // rows. It narrows the left edge except for facing 7 and the right edge except for
            // facing 1, each with 2 px of padding.
            int wornLeft=384,wornRight=0;
            for(int y=y0;y<y1;y++)for(int x=0;x<384;x++)if(armature.alpha[(armature.oy+y)*armature.wearer.Width+armature.ox+x]>=40){wornLeft=Math.Min(wornLeft,x);wornRight=Math.Max(wornRight,x+1);}
            if(wornRight>wornLeft){
                if(art.facing!=7)left=Math.Max(left,wornLeft-2);
                if(art.facing!=1)right=Math.Min(right,wornRight+2);
            }
        }
        // Source columns scale from target columns by the source/target width ratio.
        int sourceLeft=art.source.Left+(left-art.target.Left)*art.source.Width/art.target.Width;
        int sourceRight=art.source.Left+(right-art.target.Left)*art.source.Width/art.target.Width;
        int sy0=SourceY(y0,ref art,ref armature);
        // sy1 is forced to at least one row past sy0 so a thin band still samples a source row,
        // then capped at the source bottom.
        int sy1=Math.Min(art.source.Bottom,Math.Max(SourceY(y1,ref art,ref armature),SourceY(y0,ref art,ref armature)+1));
        if(armature.opening is not null&&right>left&&sy1>sy0){
            float center=(y0+y1)/2f;
            // amount rises from 0 at the target top to 1 at armY and falls back to 0 at the
            // bottom. The shift is scaled by it, doubled and rounded: shift 3 at amount .5 gives
            // 3.
            float amount=center<=armature.armY
                ?(center-art.target.Top)/(float)(armature.armY-art.target.Top)
                :(art.target.Bottom-center)/(float)(art.target.Bottom-armature.armY);
            int shift=(int)MathF.Round(armature.shift*Math.Clamp(amount,0,1)*2);
            int pivot=art.target.Center.X;
            // Facings 1 and 5 move the inner shoulder edge, and 3 and 7 the outer one. Each half
            // maps onto its own half of the source, so the seam stays at the target center X while
            // the halves stretch.
            int innerShoulder=art.target.Left+(art.facing is 1 or 5?shift:0);
            int outerShoulder=art.target.Right+(art.facing is 3 or 7?shift:0);
            ArmBandPiece(innerShoulder,pivot,art.source.Left,art.source.Center.X,left,right,y0,y1,sy0,sy1,ref art);
            ArmBandPiece(pivot,outerShoulder,art.source.Center.X,art.source.Right,left,right,y0,y1,sy0,sy1,ref art);
            return;
        }
        // Without an opening, one piece is added, skipped if any width or height would be zero or
        // negative.
        if(right>left&&sourceRight>sourceLeft&&sy1>sy0)art.pieces.Add((new Rectangle(left,y0,right-left,y1-y0),new Rectangle(sourceLeft,sy0,sourceRight-sourceLeft,sy1-sy0)));
    }
    /// <summary>
    /// Clips the span a..b to the band and maps the clipped ends linearly into sa..sb. With a=0,
    /// b=100, sa=0, sb=50 and band 20..60, the source columns are 10..30.
    /// </summary>
    static void ArmBandPiece(int a,int b,int sa,int sb,int bandLeft,int bandRight,int y0,int y1,int sy0,int sy1,ref JacketArt art){
        int left=Math.Max(a,bandLeft),right=Math.Min(b,bandRight);
        if(right<=left||b<=a)return;
        int sourceLeft=sa+(left-a)*(sb-sa)/(b-a),sourceRight=sa+(right-a)*(sb-sa)/(b-a);
        if(sourceRight>sourceLeft)art.pieces.Add((new Rectangle(left,y0,right-left,y1-y0),new Rectangle(sourceLeft,sy0,sourceRight-sourceLeft,sy1-sy0)));
    }

    /// <summary>
    /// Character 8 (backspace) drops the last character and leaves an empty value unchanged. Other
    /// characters are appended only if they are not control characters, the value is under max, and
    /// they are digits when digits is set.
    /// </summary>
    static string Edit(string value,int max,
        [Optional,DefaultParameterValue(false)]bool digits,ref EntryKey a){
        if(a.c==8)return value.Length==0?value:value[..^1];
        return char.IsControl(a.c)||value.Length>=max||(digits&&!char.IsDigit(a.c))?value:value+a.c;
    }
    /// <summary>
    /// Wraps the typed character in an EntryKey so both input paths share one rule.
    /// </summary>
    static string Edit(string value,int max,bool digits,ref TextInputEventArgs e){
        var key=new EntryKey{c=e.Character};return Edit(value,max,digits,ref key);
    }

    /// <summary>
    /// Writes Depth and Position through reflection, then invokes the non-public UpdateVision with
    /// true.
    /// </summary>
    static void Dev(CampaignWorld value,Tile position,int depth=0){
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth)).SetValue(value,depth);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position)).SetValue(value,position);
        typeof(CampaignWorld).GetMethod("UpdateVision",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(value,new object[]{true});
    }
    void PlaceHero(CampaignWorld world,Tile position,int depth=0){
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth)).SetValue(world,depth);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position)).SetValue(world,position);
        typeof(CampaignWorld).GetMethod("UpdateVision",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(world,new object[]{true});
    }
    // The scene and smoke code moves the hero under these names.
    void PlaceHero(Tile at,int region)=>PlaceHero(campaign,at,region);
    void MoveCampaign(Tile at,int region)=>PlaceHero(campaign,at,region);
    void Walk(Tile at,int region)=>PlaceHero(campaign,at,region);
    void StageOvernightHero(Tile at,int region)=>PlaceHero(campaign,at,region);
    /// <summary>
    /// Takes the first resident with the given service and, if a profession is given, that class;
    /// First throws when none match. The hero is put on the tile one row below (Y+1) at depth 0
    /// before the interaction.
    /// </summary>
    void Meet(CampaignWorld world,ProjectLegacy.Simulation.Campaign.Service type,
        ProjectLegacy.Simulation.Campaign.Profession? profession=null){
        var attendant=world.Map.Residents.First(n=>
            n.Service==type&&(profession is null||n.Class==profession));
        var floor=new Tile(attendant.Position.X,attendant.Position.Y+1);
        PlaceHero(world,floor);InteractCampaign(attendant);
    }
    /// <summary>
    /// Measures in native text units, divides by UiScale and rounds up to whole pixels.
    /// </summary>
    int TextWidth(string text,float size){
        return(int)Math.Ceiling(nativeText.MeasureWidth(text,size)/UiScale);
    }
    static void SetState(ProjectLegacy.Simulation.Campaign.Behavior value, Creature mob) {
        typeof(Creature).GetProperty(nameof(Creature.State)).SetValue(mob,value);
    }
    static void SetClock(double value, Creature mob) {
        typeof(Creature).GetProperty(nameof(Creature.Clock)).SetValue(mob,value);
    }
    /// <summary>
    /// The region argument is written to Depth.
    /// </summary>
    static void DevPosition(CampaignWorld world,Tile tile,int region=0){
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth)).SetValue(world,region);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position)).SetValue(world,tile);
        typeof(CampaignWorld).GetMethod("UpdateVision",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(world,new object[]{true});
    }
    /// <summary>
    /// Requires art 603, a visible vault face, and at least one visible tile along the prop's top
    /// row; a width of 0 yields false.
    /// </summary>
    bool CanSignFrom(TownProp property)=>property.Art==603&&CanSeeVaultFace(property.Position)
        &&Enumerable.Range(0,property.Width).Any(x=>campaign.Visible.Contains(
            new Tile(property.Position.X+x,property.Position.Y)));
    /// <summary>
    /// Unlike the placement helpers, this refreshes through RefreshOnlineVision. It then resets
    /// modal to empty, clears the inspection target and forgets the last campaign tile.
    /// </summary>
    void EnterCampaign(CampaignWorld world,Tile at,int depth){
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth)).SetValue(world,depth);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position)).SetValue(world,at);
        world.RefreshOnlineVision();modal="";ClearInspectionTarget();
        lastCampaignTile=null;
    }
    /// <summary>
    /// Offsets the tile point by 40 on each axis, then scales its distance from (408,384) by
    /// WorldZoom. A point at (408,384) with zoom 2 gives (488,464).
    /// </summary>
    Point CampaignInspectionMarkerPosition(Tile at) {
        var point=CampaignPoint(at);
        return new Point((int)(408+(point.X+40-408)*WorldZoom),(int)(384+(point.Y+40-384)*WorldZoom));
    }
    /// <summary>
    /// Throws with the world's depth in the message; the counter advances only when the check
    /// passes.
    /// </summary>
    void Check(bool ok,string message,CampaignWorld world,ref int checks) {
        if(!ok)throw new InvalidOperationException($"Vault input region {world.Depth}: {message}");
        checks++;
    }
    /// <summary>
    /// Wraps at 45 characters; lines without a tint use ink.
    /// </summary>
    void AddOverlayLine(List<(string,Color)> lines,string text,Color? tint=null){
        foreach(var line in WrapLines(text,45)) lines.Add((line,tint ?? ink));
    }
    bool OnCursor(Ability value){return value.Id==abilityCursor;}
    /// <summary>
    /// Looks the property up on the runtime type, not a declared type.
    /// </summary>
    internal static void SetProperty(object value,string name,object data){
        value.GetType().GetProperty(name).SetValue(value,data);
    }
    internal static void Ensure(bool ok,string message){
        if(!ok)throw new Exception(message);
    }
    bool CorpseHere(TownProp property) => property.Art==603&&property.Contains(selectedResident.Position);
    bool Selected(Creature creature)=>creature.Id==selectedCreatureId;
    /// <summary>
    /// Same as the world overload, without the depth prefix in the message.
    /// </summary>
    static void Check(bool valid,string message,ref int checks){
        if(!valid)throw new InvalidOperationException(message);
        checks++;
    }
    /// <summary>
    /// Marks every map tile explored; only Explored.Add is inside the loops, and
    /// RefreshOnlineVision runs once afterwards.
    /// </summary>
    static void Dev(int depth,Tile position,CampaignWorld world){
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth)).SetValue(world,depth);
        typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position)).SetValue(world,position);
        for(int y=0;y<world.Map.Height;y++)for(int x=0;x<world.Map.Width;x++)
            world.Map.Explored.Add(new Tile(x,y));world.RefreshOnlineVision();
    }

    /// <summary>
    /// Draws the torso slice between fractions from and to of the frame height. Frames sit four per
    /// row, so facing%4 picks the column and facing/4 the row. With head gear and a slice starting
    /// above .25, the top part up to .25 comes from the hood-head texture on fixed 384-wide frames,
    /// and the rest continues from .25. A missing body texture draws nothing.
    /// </summary>
    void DrawTorsoTexture(float from,float to,ref RigSprite a){
        if(!campaignArt.TryGetValue(a.body,out var texture))return;
        if(a.h.Gear["Head"]!=null&&from<.25f
            &&campaignArt.TryGetValue(a.body+"-hood-head",out var hoodHead)){
            float cutoff=Math.Min(to,.25f);
            int headSource=(int)(from*512),cutoffSource=(int)(cutoff*512);
            int surfaceY=(int)(from*a.r.Height),cutoffSurface=(int)(cutoff*a.r.Height);
            sprites.Draw(hoodHead,new Rectangle(a.r.X,a.r.Y+surfaceY,a.r.Width,cutoffSurface-surfaceY),
                new Rectangle(a.facing%4*384,a.facing/4*128+headSource,384,cutoffSource-headSource),
                Color.White*actorOpacity);
            from=cutoff;
        }
        if(to<=from)return;
        int frameWidth=texture.Width/4,frameHeight=texture.Height/2;
        int screenTop=(int)(from*a.r.Height),screenBottom=(int)(to*a.r.Height);
        int sourceY=(int)(from*frameHeight),sourceBottom=(int)(to*frameHeight);
        sprites.Draw(texture,new Rectangle(a.r.X,a.r.Y+screenTop,a.r.Width,screenBottom-screenTop),
            new Rectangle(a.facing%4*frameWidth,a.facing/4*frameHeight+sourceY,frameWidth,sourceBottom-sourceY),
            Color.White*actorOpacity);
    }
    /// <summary>
    /// Gloved hands delegate to DrawGlovedHand. Otherwise a .105 by .07 patch of the body frame
    /// around the socket is copied onto the same relative spot of the screen rectangle.
    /// </summary>
    void DrawArmTexture(Vector2 socket,ref RigSprite body){
        if(body.h.Gear["Hands"]!=null){DrawGlovedHand(body.h,body.r,body.facing,socket,socket==body.mainGrip);return;}
        if(!campaignArt.TryGetValue(body.body,out var texture))return;
        const float w=.105f,h=.07f;float l=socket.X-w/2,t=socket.Y-h/2;
        sprites.Draw(texture,new Rectangle(body.r.X+(int)(l*body.r.Width),body.r.Y+(int)(t*body.r.Height),(int)(w*body.r.Width),(int)(h*body.r.Height)),
            new Rectangle(body.facing%4*texture.Width/4+(int)(l*texture.Width/4),body.facing/4*texture.Height/2+(int)(t*texture.Height/2),(int)(w*texture.Width/4),(int)(h*texture.Height/2)),
            Color.White*actorOpacity);
    }
    void DrawSelectedWeapon(ref RigSprite body){
        // The two wraps items draw no weapon.
        if(body.h.Gear["Main hand"] is "stillstorm-wraps" or "magmafist-wraps")return;
        // Illustrated weapons draw at the main grip unless a live effect keyed to this weapon is
        // running and the item is Returning.
        if(body.h.Gear["Main hand"]is{} ultimateWeapon&&ContentIllustrations.Weapon(ultimateWeapon)is{} ultimateCut){
            if(!body.liveEffects||campaign is not{EffectRemaining:>0}||
                campaign.EffectKey!=ultimateWeapon||!Catalog.Items[ultimateWeapon].Returning)
                DrawRegisteredWeapon(ultimateCut,body.r,body.mainGrip,ultimateWeapon,false,body.facing);
            return;
        }
        // The stave cuts from width*480/1774 to half width, and the cleaver takes the first
        // quarter. Rotation is π/6 for the stave and π/4 for the cleaver, and the scale makes the
        // cut .48 of the body height. Without this texture, winterheart-staff falls through to the
        // staff entry of the table below.
        if(body.h.Gear["Main hand"]is "rimecleaver" or "winterheart-staff"&&campaignArt.TryGetValue("winter-items-v8",out var winterTextures)){
            bool stave=body.h.Gear["Main hand"]=="winterheart-staff";
            Vector2 socket=body.mainGrip;
            int left=stave?winterTextures.Width*480/1774:0;
            var source=new Rectangle(left,0,stave?winterTextures.Width/2-left:winterTextures.Width/4,winterTextures.Height/2);
            sprites.Draw(winterTextures,new Vector2(body.r.X+socket.X*body.r.Width,body.r.Y+socket.Y*body.r.Height),
                source,Color.White*actorOpacity,stave?0.5235988f:0.7853982f,
                new Vector2(source.Width*(stave?.6f:.8f),source.Height*(stave?.68f:.78f)),
                body.r.Height*.48f/source.Height,SpriteEffects.None,0);
            return;
        }
        // Draws the first cell of the sheet rotated by π around a point 14% down the cell, at .6
        // of the body height.
        if(body.h.Gear["Main hand"]=="black-bastard"&&campaignArt.TryGetValue("chapter-v6",out var greatswords)){
            Vector2 socket=body.mainGrip;
            var at=new Vector2(body.r.X+socket.X*body.r.Width,body.r.Y+socket.Y*body.r.Height);
            var source=new Rectangle(0,0,greatswords.Width/4,greatswords.Height/3);
            sprites.Draw(greatswords,at,source,Color.White*actorOpacity,MathF.PI,
                new Vector2(source.Width*.5f,source.Height*.14f),body.r.Height*.6f/source.Height,
                SpriteEffects.None,0);
            return;
        }
        (int piece,float length,float socketY)=body.h.Gear["Main hand"] switch
        {"sword"=>(0,.50f,.80f),"staff" or "spent-staff" or "focusstaff" or "starfall-staff" or "winterheart-staff"=>(1,.94f,.42f),
          "dagger" or "gale-edge"=>(2,.36f,.23f),"mace"=>(3,.49f,.75f),"greatsword"=>(4,.70f,.15f),"bow"=>(5,.67f,.50f),_=>(-1,0,0)};
        // The table supplies accessory index, length and socket Y; unlisted items map to -1 and
        // draw nothing.
        if(piece>=0)RigAccessory(piece,body.r,body.mainGrip,new Vector2(.5f,socketY),length,body.facing);
    }
    /// <summary>
    /// Illustrated off-hand items win; otherwise only "shield" and "focus" draw an accessory.
    /// </summary>
    void DrawSelectedOffWeapon(ref RigSprite body){
        if(body.h.Gear["Off hand"]is{} registeredOff&&
            ContentIllustrations.Weapon(registeredOff)is{} registeredCut){
            DrawRegisteredWeapon(registeredCut,body.r,body.offGrip,registeredOff,true,body.facing);
            return;
        }
        if(body.h.Gear["Off hand"]=="shield")RigAccessory(7,body.r,body.offGrip,new Vector2(.5f,.30f),.39f,body.facing);
        if(body.h.Gear["Off hand"]=="focus")RigAccessory(6,body.r,body.offGrip,new Vector2(.5f,.88f),.14f,body.facing);
    }

    private readonly record struct ArmPose(Vector2 Shoulder,Vector2 Elbow,Vector2 Wrist);

    // The state the lifted helpers above share with their callers (garment texture and cut, wearer
    // alpha and clip, jacket band art, the drawn hero), passed by ref.
    private struct BeltArt{public Texture2D texture;public Rectangle source;public int belt;}
    /// <summary>
    /// garmentAlpha is indexed by the garment texture's width, and wearerAlpha by the wearer's
    /// width with the ox/oy offset.
    /// </summary>
    private struct RigBody{public byte[] garmentAlpha,wearerAlpha;public int clipLeft,clipRight,ox,oy;public Texture2D wearer;public Rectangle? opening;public float waistT,shoulderT,shoulderSourceY;}
    private struct JacketArt{public Rectangle source,target;public int facing;public List<(Rectangle Dest,Rectangle Source)> pieces;}
    /// <summary>
    /// alpha is indexed by the wearer's width with the ox/oy offset; armY and shift drive the
    /// shoulder bend in ArmBand.
    /// </summary>
    private struct Armature{public Rectangle? opening;public float armY,shift;public int ox,oy;public byte[] alpha;public Texture2D wearer;}
    private struct EntryKey{public char c;}
    private struct RigSprite{public string body;public Adventurer h;public Rectangle r;public int facing;public Vector2 mainGrip,offGrip;public bool liveEffects;}
}
