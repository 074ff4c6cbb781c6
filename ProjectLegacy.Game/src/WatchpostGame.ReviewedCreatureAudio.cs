/*
 * Extends the game with a reviewed creature-audio layer, several UI helpers and a terrain bake
 * step. Reviewed audio is read from a JSON bank into the shared cue, sound and voice-profile
 * tables. Each soundscape update then compares every mob with the health and behavior remembered
 * for it, and any resulting cue passes through a per-family cooldown. Server feedback is tagged
 * with the window scope and epoch that issued each command, so a reply that arrives after that
 * window has changed is dropped. Terrain and marsh overlays are pre-rendered into small render
 * targets, cached by source texture and cut.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Every cue and asset name must start with "review-" and must not already exist, or
    /// InvalidDataException is thrown, so the bank can only add to the approved set. Profiles go in
    /// with Dictionary.Add, so a creature name already present throws. A missing property throws
    /// from GetProperty.
    /// </summary>
    void LoadReviewedCreatureAudio()
    {
        string root=Path.Combine(AppContext.BaseDirectory,"Content","Audio","CreatureReview");
        using JsonDocument bank=JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"bank.json")));
        foreach(JsonProperty cue in bank.RootElement.GetProperty("cues").EnumerateObject())
        {
            if(!cue.Name.StartsWith("review-",StringComparison.Ordinal)||audioCues.ContainsKey(cue.Name))throw new InvalidDataException($"Reviewed audio must not replace an approved cue: {cue.Name}");
            // A null entry in a cue's array becomes an empty string instead of failing.
            audioCues.Add(cue.Name,cue.Value.EnumerateArray().Select(x=>x.GetString()??"").ToArray());
        }
        foreach(JsonProperty creature in bank.RootElement.GetProperty("creatures").EnumerateObject())
        {
            JsonElement c=creature.Value;
            // Null family or prefix strings become empty strings.
            reviewedVoiceProfiles.Add(creature.Name,new ReviewedVoiceProfile(c.GetProperty("family").GetString()??"",c.GetProperty("cuePrefix").GetString()??"",c.GetProperty("idle").GetBoolean(),c.GetProperty("gain").GetSingle(),c.GetProperty("idleSeconds").GetDouble()));
        }
        foreach(JsonProperty asset in bank.RootElement.GetProperty("assets").EnumerateObject())
        {
            if(!asset.Name.StartsWith("review-",StringComparison.Ordinal)||campaignSounds.ContainsKey(asset.Name))throw new InvalidDataException($"Reviewed audio must not replace an approved file: {asset.Name}");
            // Each asset is read from a wav file named after its key in the same folder as
            // bank.json.
            using var stream=File.OpenRead(Path.Combine(root,$"{asset.Name}.wav"));
            campaignSounds.Add(asset.Name,SoundEffect.FromStream(stream));
        }
    }

    void UpdateReviewedCreatureSoundscape()
    {
        CampaignWorld w=campaign;
        // A different world instance or depth clears the remembered mobs, so health from another
        // region is never read as hurt or death. The first idle cue then comes 9 seconds after
        // arrival and the first dungeon detail 7 seconds after.
        if(!ReferenceEquals(reviewedHeardWorld,w)||reviewedHeardRegion!=w.Depth)
        {
            reviewedHeardWorld=w;reviewedHeardRegion=w.Depth;reviewedCreatureVoices.Clear();reviewedFamilyLastSound.Clear();
            nextReviewedPoll=0;nextReviewedIdle=uiTime+9;nextReviewedDungeonDetail=uiTime+7;
        }
        if(uiTime<nextReviewedPoll)return;
        // Polls run at most every 0.1 seconds, and each poll plays at most two creature reactions.
        nextReviewedPoll=uiTime+.1;int budget=2;
        foreach(Creature mob in w.Map.Mobs)
        {
            // A mob is heard only if any footprint tile is visible and it is at most 8 tiles away.
            bool known=reviewedCreatureVoices.TryGetValue(mob.Id,out var heard),visible=mob.Footprint().Any(w.Visible.Contains)&&mob.DistanceTo(w.Position)<=8;
            // A mob seen for the first time gets no action, so its first sighting only records a
            // baseline.
            double last=known?heard.LastVoice:-100;string? action=null;
            if(known)
            {
                // Death outranks hurt, and hurt outranks attack. Death needs positive remembered
                // health and a mob that is no longer alive. Attack fires only on entering Pursuing
                // or WindingUp.
                if(heard.Health>0&&!mob.Alive)action="death";
                else if(mob.Alive&&mob.Health<heard.Health)action="hurt";
                else if(mob.Alive&&mob.State!=heard.State&&mob.State is Behavior.Pursuing or Behavior.WindingUp)action="attack";
            }
            // Death ignores the 1.65 second per-mob cooldown. For example, a mob hurt at 10.0 and
            // again at 11.0 stays silent the second time, since only 1.0 seconds passed. The
            // budget drops only when a cue actually played.
            if(visible&&budget>0&&action!=null&&(action=="death"||uiTime-last>1.65)&&PlayReviewedCreatureCue(mob,action,.8f))
            {
                last=uiTime;budget--;
            }
            // The record is written even for unseen mobs, so damage taken out of sight does not
            // trigger a cue later.
            reviewedCreatureVoices[mob.Id]=(mob.Health,mob.State,last);
        }
        var living=w.Map.Mobs.Select(m=>m.Id).ToHashSet();
        // Keys are copied with ToArray before removal, because changing the dictionary while
        // enumerating it would throw.
        foreach(int stale in reviewedCreatureVoices.Keys.Where(id=>!living.Contains(id)).ToArray())reviewedCreatureVoices.Remove(stale);
        // The idle interval is 16 plus the counter mod 9, so 16 to 24 seconds. The dungeon-detail
        // timer advances the same counter, so each timer shifts the other's pattern.
        if(uiTime>=nextReviewedIdle)
        {
            // The nearest living mob within 8 tiles wins, and ties go to the lower Id.
            Creature? nearest=w.Map.Mobs.Where(m=>m.Alive&&m.DistanceTo(w.Position)<=8)
                .OrderBy(m=>m.DistanceTo(w.Position)).ThenBy(m=>m.Id).FirstOrDefault();
            // The indexer read cannot miss, because the loop above just recorded every mob on the
            // map.
            if(!w.InCombat&&nearest!=null&&PlayReviewedCreatureCue(nearest,"idle",.3f))
                reviewedCreatureVoices[nearest.Id]=reviewedCreatureVoices[nearest.Id] with{LastVoice=uiTime};
            // Sparse, deterministic timing avoids chorus without recording avatar steps.
            nextReviewedIdle=uiTime+16+(reviewedSoundVariation++%9);
        }
        // Underground discovery sounds merely offer attention; the game
        // never changes its gameplay state from these authored cues.
        if(uiTime>=nextReviewedDungeonDetail)
        {
            // Depth 4 always rumbles and natural caves drip. Other maps play the chain when the
            // counter mod 3 is 0 (for example 6), else a drip. The timer still advances when
            // ambience is bypassed, so no burst follows re-enabling it.
            if(!bypassAmbience&&HasAmbientDungeonDetails(w.Map))PlayAuthoredCue(
                w.Depth==4?"cave-rumble":w.Map.NaturalCave?"cave-drip":(reviewedSoundVariation%3==0?"dungeon-chain":"cave-drip"),
                .14f,0,0,0,true);
            nextReviewedDungeonDetail=uiTime+12+(reviewedSoundVariation++%10);
        }
    }

    /// <summary>Play an approved family cue after profile and freshness checks,
    /// without rolling again.</summary>
    bool PlayReviewedCreatureCue(Creature mob,string action,float gain=.8f)
    {
        // Ignareth kinds, kharzun and vharaxis always use the original creature director, so a
        // reviewed profile can never override them.
        if(mob.Kind.StartsWith("ignareth-",StringComparison.Ordinal)||mob.Kind is "kharzun"or"vharaxis")
            return PlayCreatureCue(mob,action,gain);
        // Kinds with no reviewed profile stay silent.
        if(!reviewedVoiceProfiles.TryGetValue(mob.Kind,out var profile))return false;
        // The cue comes from the creature's own prefix, but the cooldown key uses its family. All
        // members of a family therefore share the 0.55 second gap per action, which death skips.
        string cue=profile.CuePrefix+"-"+action,key=profile.Family+"-"+action;
        if(action!="death"&&reviewedFamilyLastSound.TryGetValue(key,out var last)&&uiTime-last<.55)return false;
        float distance=mob.DistanceTo(campaign.Position);
        // Volume is gain times profile gain times (1 − distance/11), clamped to 0..1. At distance
        // 5.5 with gains .8 and 1 that gives .4. Pan is the x offset over 8, clamped to ±0.8, so
        // −4 tiles pans to −0.5.
        bool played=PlayAuthoredCue(cue,gain*profile.Gain*Math.Clamp(1-distance/11f,0,1),
            Math.Clamp((mob.Position.X-campaign.Position.X)/8f,-.8f,.8f),action=="death"?2:1,0,false);
        // Only successful playback stamps the cooldown, so a failed play does not block the
        // family.
        if(played)reviewedFamilyLastSound[key]=uiTime;
        return played;
    }

    /// <summary>
    /// Runs self-checks through check(passed, label). It checks which regions keep the original
    /// director, that every profile has all four action cues, and a few profile rules. It then
    /// checks that the two directors hand off when travelling between regions.
    /// </summary>
    void CheckReviewedCreatureAudio(Action<bool, string> check)
    {
        check(PreserveIgnarethAudio(25)&&PreserveIgnarethAudio(30)&&!PreserveIgnarethAudio(20)&&
            !PreserveIgnarethAudio(24)&&!PreserveIgnarethAudio(31)&&!PreserveIgnarethAudio(32),
            "All six approved Ignareth regions preserve their original director");
        foreach(var entry in reviewedVoiceProfiles)
            foreach(string action in new[]{"idle","attack","hurt","death"})
                check(CueSound(entry.Value.CuePrefix+"-"+action)!=null,$"Reviewed native cue: {entry.Key}/{action}");
        check(reviewedVoiceProfiles["rotguard"].Family=="undead"&&
            reviewedVoiceProfiles["skeleton"].Family=="skeleton",
            "Fleshed undead and dry skeletons have different voices");
        check(!reviewedVoiceProfiles["bandit"].Idle&&!reviewedVoiceProfiles["rat"].Idle&&
            !reviewedVoiceProfiles["skeleton"].Idle,"Quiet idle creatures do not chatter continuously");
        check(!reviewedVoiceProfiles.ContainsKey("ignareth-wraith")&&
            !reviewedVoiceProfiles.ContainsKey("vharaxis"),"Approved mountain kinds have no override profile");
        // The region and mute flag are saved so the finally block can restore them even if a check
        // throws.
        CampaignWorld w=campaign;int originalRegion=w.Depth;bool originalMute=mutedAudio;
        try
        {
            // Test the observable routing contract, not just a constant.
            // Offline playback remains explicitly muted, but every region
            // transition still reaches the same baseline maintenance path.
            mutedAudio=true;
            // Audio stays muted during these trips. Each trip expects the active director's heard
            // region to be set and the other one's reset to −1.
            check(w.TestTravel(20),"Audio routing fixture enters Greywind March");
            UpdateCreatureSoundscape();
            check(reviewedHeardRegion==20&&heardRegion==-1,"Greywind uses reviewed director and invalidates mountain baseline");
            check(w.TestTravel(25),"Audio routing fixture enters Ignareth approach");
            UpdateCreatureSoundscape();
            check(heardRegion==25&&reviewedHeardRegion==-1,"Ignareth uses original director and invalidates mainland baseline");
            // Revisiting a region must rebaseline again, not keep the state from the earlier
            // visit.
            w.TestTravel(20);UpdateCreatureSoundscape();
            check(reviewedHeardRegion==20&&heardRegion==-1,"Returning to the same mainland region rebaselines");
            w.TestTravel(25);UpdateCreatureSoundscape();
            check(heardRegion==25&&reviewedHeardRegion==-1,"Returning to the same Ignareth region rebaselines");
        }finally{w.TestTravel(originalRegion);mutedAudio=originalMute;}
    }
    /// <summary>
    /// Art codes 1100 to 1103 pick one 627px cell from a 2x2 sheet. Code 1103 gives item 3, which
    /// is column 1 and row 1, at (627,627). Any other code returns false without drawing.
    /// </summary>
    bool DrawRoostProp(TownProp prop, Point p)
    {
        if(prop.Art<1100||prop.Art>1103)return false;
        int item=prop.Art-1100;
        Illustration(new IllustrationCut("world-roost-props-v6",item % 2*627,item / 2*627,627,627,1254,1254),
                new Rectangle(p.X+3,p.Y-24,prop.Width*TileSize-6,prop.Height*TileSize+22));
        return true;
    }

    /// <summary>
    /// All four strips lie inside r, so the border grows inward and the corner squares are filled
    /// twice.
    /// </summary>
    void RoyalBorder(Rectangle r, Color color, int thickness)
    {
        Fill(new(r.X,r.Y,r.Width,thickness),color);
        Fill(new(r.X,r.Bottom-thickness,r.Width,thickness),color);
        Fill(new(r.X,r.Y,thickness,r.Height),color);
        Fill(new(r.X+r.Width-thickness,r.Y,thickness,r.Height),color);
    }

    /// <summary>
    /// Unknown scene names return false. Reflection sets Position and calls the non-public
    /// UpdateVision(true), which this class cannot reach directly. Single throws unless the town
    /// has exactly one king.
    /// </summary>
    bool SetupRoyalScene(string scene)
    {
        if(!RoyalScenes.Contains(scene))return false;
        CampaignWorld w=campaign;
        w.Test("town");
        Resident king=w.Map.Residents.Single(n=>n.Role=="king");
        typeof(CampaignWorld).GetProperty("Position")!.SetValue(w,new Tile(40,scene=="v18-court"?28:27));
        if(scene=="v18-court")worldZoomIndex=0;
        typeof(CampaignWorld).GetMethod("UpdateVision",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.Invoke(w,new object[]{true});
        sidebarTab=0;
        if(scene=="v18-portrait")
        {
            int before=w.Hero.ProfileFace;
            // The click at (880,140) must open the character modal without changing the portrait
            // face, or setup throws.
            CampaignClick(new Point(880,140),uiTime);
            if(modal!="character"||w.Hero.ProfileFace!=before)throw new Exception("Portrait click failed to open equipment.");
            return true;
        }
        if(scene!="v18-court")
        {
            // The hero reaches the level 3 threshold before talking to the king. Single throws
            // unless exactly one topic matches the id.
            w.Hero.GainExperience(ProgressionPacing.LevelThreshold(3));BeginConversation(king);
            SelectConversationTopic(w.ConversationTopics(king).Single(t=>t.Id==(scene=="v18-king"?"royal-duty":"quest:royal-road")));
            parchmentOpened=uiTime-1;
        }
        return true;
    }

    /// <summary>Query and then choose the visible sale action for protected rares.</summary>
    bool RequestItemSale(string id)
    {
        // An id missing from the catalog throws KeyNotFoundException.
        Item item=Catalog.Items[id];
        // Sale-locked items go straight to Sell with no confirmation prompt.
        if(campaign.Hero.SaleLocked(id))return campaign.Sell(id);
        // Rares and Orbs ask once, but experienced players may use a
        // per-character shortcut.
        if(item.Rare||item.Slot=="Orb")
        {
            // The shortcut makes the same call as the dialog's SELL button.
            if(fastRareSell)return campaign.Sell(id,1,true);
            // Nothing is sold yet; false is returned while the confirmation dialog waits.
            rareSaleTarget=id;return false;
        }
        return campaign.Sell(id);
    }
    // One small square on the right end of a trading row: it never competes
    // with an item's name or quantity and explicitly names its current action.
    static Rectangle SaleLockBox(Rectangle row)=>new(row.Right-82,row.Y+3,79,row.Height-6);
    void DrawSaleLock(Rectangle row,string id)
    {
        // The label names the action a click would take, not the current state.
        bool locked=campaign.Hero.SaleLocked(id);Button(SaleLockBox(row),locked?"UNLOCK":"LOCK",locked,.48f);
    }
    bool ClickRareSaleConfirmation(Point p)
    {
        // While a sale is pending, every click is consumed, including clicks outside both buttons,
        // which leave the dialog open.
        if(rareSaleTarget==null)return false;
        if(DisposalCancel.Contains(p))rareSaleTarget=null;
        else if(DisposalAccept.Contains(p)){string id=rareSaleTarget;rareSaleTarget=null;
            if(modal=="merchant")ServiceAction(()=>campaign.Sell(id,1,true));}
        return true;
    }
    void DrawRareSaleConfirmation()
    {
        if(rareSaleTarget==null)return;
        // The whole 1280x900 screen is dimmed behind the panel.
        Fill(new(0,0,1280,900),Color.Black*.65f);Panel(DisposalBox,gold);
        Text("SELL THIS RARE ITEM?",380,315,gold,1.1f);
        // An id not in the catalog falls back to "This item".
        string name=Catalog.Items.GetValueOrDefault(rareSaleTarget)?.Name??"This item";
        WrappedText($"{name} is a rare item. Are you sure you want to sell it?",
            new Rectangle(380,365,510,105),ink,.95f);
        Button(DisposalAccept,"SELL",false,.85f);Button(DisposalCancel,"KEEP ITEM",false,.85f);
    }

    /// <summary>
    /// Uses the open modal's name, or with no modal the sidebar tab's name for tabs 4 to 6 and
    /// empty otherwise. It then adds "/" and the conversation NPC's name. For example, no modal,
    /// tab 5 and no NPC gives "lantern/".
    /// </summary>
    string CurrentFeedbackScope=>$"{(modal==""?sidebarTab switch{4=>"group-chat",5=>"lantern",6=>"recall",_=>""}:modal)}/{conversationNpc?.Name}";
    void RefreshFeedbackScope()
    {
        if(feedbackScope==CurrentFeedbackScope)return;
        // A scope change bumps the epoch and clears feedback, so replies tagged for the old window
        // no longer match.
        feedbackScope=CurrentFeedbackScope;feedbackEpoch++;serviceFeedback="";
    }

    /// <summary>
    /// Reading the feedback refreshes the scope first, so text from a closed window is never shown.
    /// </summary>
    string WindowFeedback {get{RefreshFeedbackScope();return serviceFeedback;}}
    void TrackFeedback(GameCommand command)
    {
        RefreshFeedbackScope();
        // Selection/cancellation are high-frequency UI actions and may replace
        // the response window before the game command has been acknowledged.
        if(command.Name is "KeepConversation" or "CancelMove" or "ClearTarget" or "SelectTarget")return;
        // Trade responses belong only to the observer's currently-open window.
        if(command.Name is "BeginTrade" or "BeginCoinTrade" or "OfferTradeItem" or "AddTradeCoins" or "OfferTradeCoins" or "AcceptTrade" or "CancelTrade" && modal != "player-trade")return;
        // A friends window must not absorb the unrelated group-chat response.
        if(modal=="tells"&&command.Name!="Chat")return;
        // Ordinary Chat remains scoped to the current modal: Tells/Friends own
        // Whisper, and Group Chat owns Say/Party/Raid while its sidebar window is open.
        bool group=command.Name is "Chat" or "PartyChat";
        // Chat commands are recorded only while the tells or friends window or the group-chat
        // sidebar is open.
        if(group && modal is not ("tells"or"friends") && !(modal=="" && sidebarTab==4))return;
        // The command's sequence is tied to the current scope and epoch, so ApplyScopedFeedback
        // can match its reply later.
        feedbackScopes[command.Sequence]=(feedbackScope,feedbackEpoch);
        // Replies to these commands replace the dialogue body.
        if(command.Name is "TurnInQuest" or "AcceptQuest" or "InteractStorySite" or "BindSoul")dialogueReplies.Add(command.Sequence);
        serviceFeedback="";
    }
    void ApplyScopedFeedback(WorldFrame frame)
    {
        RefreshFeedbackScope();
        foreach(var item in frame.Feedback??[])
        {
            // The dialogue mark is removed before the scope check, so it is consumed even when the
            // reply is discarded.
            bool dialogueReply=dialogueReplies.Remove(item.Sequence);
            // A reply is shown only if both the scope and the epoch still match the ones stored
            // when the command was sent.
            if(!feedbackScopes.Remove(item.Sequence,out var scope)||scope!=(feedbackScope,feedbackEpoch))continue;
            serviceFeedback=ChatDisplay(item.Text);
            // A landmark is a story choice, not an invitation to chat.
            if(dialogueReply&&modal=="dialogue"&&item.Text.Length>0)
            {
                if(dialogueLandmark!=null&&item.Sequence==landmarkPending)
                {
                    landmarkPending=0;
                    // The landmark counts as activated only when the reply starts with its name
                    // followed by a colon.
                    landmarkActivated=item.Text.StartsWith($"{dialogueLandmark.Name}:",StringComparison.Ordinal);
                }
                // New dialogue text resets paging to the first page.
                dialogueBody=item.Text;pagedDialogue="";dialoguePage=0;
            }
            if(modal=="player-trade")tradeFeedback=item.Text;
            if(modal=="tells")tellError=item.Text;
            if(modal==""&&sidebarTab==4)groupError=item.Text;
        }
        // Acknowledged commands without a matching response are discarded.
        foreach(long stale in feedbackScopes.Keys.Where(s=>s<=frame.Ack).ToArray()){feedbackScopes.Remove(stale);dialogueReplies.Remove(stale);}
    }

    // The floor is unique by position, but repeating very large texture
    // samples at several zoom levels can exhaust or corrupt GPU sampler state.
    // Cache each logical floor tile as a transparent 240px RenderTarget2D.
    // The runtime then submits ordinary small sprites rather than using
    // differently cut source rectangles from the original texture.
    void BakeTerrain()
    {
        BakeIgnarethTerrain();
        // Each texture found is tiled 3x3 into a 240x240 target; missing textures are skipped.
        foreach(string id in new[]{"pale-floor","pale-wall-texture","pale-cracked"})
        if(campaignArt.TryGetValue(id,out var tex))
        {
            var src=new Rectangle(0,0,tex.Width,tex.Height);
            var baked=new RenderTarget2D(GraphicsDevice,240,240);
            GraphicsDevice.SetRenderTarget(baked);GraphicsDevice.Clear(Color.Transparent);
            sprites.Begin(SpriteSortMode.Deferred,null,SamplerState.LinearClamp,null,null);
            for(int y=0;y<3;y++)for(int x=0;x<3;x++)
                RenderTerrainBlend(tex,src,new(x,y),new(x*TileSize,y*TileSize,TileSize,TileSize),Color.White,-1,-1);
            // The cache key is the texture and its source rectangle. Add throws if the same cut is
            // baked twice.
            sprites.End();terrainCache.Add((tex,src),baked);
        }
        // The cave atlas holds three 724px cuts side by side; each is baked
        // as its own 3x3 cached tile.
        if(campaignArt.TryGetValue("world-cave-walls-v5",out var caveAtlas))
            for(int i=0;i<3;i++)
            {
                // Cut i starts at x = i·724.
                var src=new Rectangle(i*724,0,724,724);
                var baked=new RenderTarget2D(GraphicsDevice,240,240);
                GraphicsDevice.SetRenderTarget(baked);GraphicsDevice.Clear(Color.Transparent);
                sprites.Begin(SpriteSortMode.Deferred,null,SamplerState.LinearClamp,null,null);
                for(int y=0;y<3;y++)for(int x=0;x<3;x++)
                    RenderTerrainBlend(caveAtlas,src,new(x,y),new(x*TileSize,y*TileSize,TileSize,TileSize),Color.White,-1,-1);
                sprites.End();terrainCache.Add((caveAtlas,src),baked);
            }
        // Ground, water and dark surfaces are split into half or quarter cuts,
        // each baked as a 3x3 cached tile.
        foreach(string id in new[]{"quiet-ground-v13","water-lava-v13","dark-ground-v14"})
            if(campaignArt.TryGetValue(id,out var tex))
            {
                // Water and lava are two full-height halves; the others are four quarter cuts in a
                // 2x2 grid. For a 1024px texture, quarter cut 3 is (512,512,512,512).
                int columns=id=="water-lava-v13"?2:4;
                for(int cut=0;cut<columns;cut++)
                {
                    int cw=tex.Width/2,ch=columns==4?tex.Height/2:tex.Height;var src=new Rectangle(cut%2*cw,cut/2*ch,cw,ch);
                    var baked=new RenderTarget2D(GraphicsDevice,240,240);
                    GraphicsDevice.SetRenderTarget(baked);GraphicsDevice.Clear(Color.Transparent);
                    sprites.Begin(SpriteSortMode.Deferred,null,SamplerState.LinearClamp,null,null);
                    for(int y=0;y<3;y++)for(int x=0;x<3;x++)
                        RenderTerrainBlend(tex,src,new(x,y),new(x*TileSize,y*TileSize,TileSize,TileSize),Color.White,-1,-1);
                    sprites.End();terrainCache.Add((tex,src),baked);
                }
            }

        // Marsh overlays are baked for every kind and tile position in both wet phases.
        for(int wet=0;wet<2;wet++)for(int kind=0;kind<16;kind++)for(int row=0;row<3;row++)for(int col=0;col<3;col++)
        {
            // That makes 2 × 16 × 3 × 3 = 288 overlays, each one tile in size.
            var baked=new RenderTarget2D(GraphicsDevice,TileSize,TileSize);
            GraphicsDevice.SetRenderTarget(baked);GraphicsDevice.Clear(Color.Transparent);
            sprites.Begin(SpriteSortMode.Deferred,null,SamplerState.LinearClamp,null,null);
            DrawMarshOverlay(new(col,row),new(0,0,TileSize,TileSize),wet==1,kind);
            sprites.End();shoreCache.Add((col,row,kind,wet==1),baked);
        }
        // Restores the back buffer; otherwise later drawing would land in the last baked target.
        GraphicsDevice.SetRenderTarget(null);
    }
}
