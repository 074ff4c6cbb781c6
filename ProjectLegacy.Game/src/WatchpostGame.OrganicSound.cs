/*
 * Supplies command-line gallery scenes and procedural sound for the game. OvernightGallery reads
 * the launch flags and picks a list of scene names into frontierScenes. It then resets
 * frontierScene and calls SetupOvernightScene. PinOrbRevisionScene and DrawOrbRevisionIcons act
 * only when orbRevisionScene names an orb-revision scene: the first forces the campaign's effect
 * or spell-field state, and the second draws the orb items. OrganicSound builds a stereo 16-bit
 * SoundEffect at 44100 Hz from noise and oscillators chosen by a key string, and the same key
 * always yields the same samples.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game {
    /// <summary>
    /// Forces campaign state to match the current orb-revision scene. A null scene is a no-op, and
    /// "orb-revision-icons" changes nothing here because that scene is drawn by
    /// DrawOrbRevisionIcons.
    /// </summary>
    void PinOrbRevisionScene(){
        if(orbRevisionScene==null)return;
        var w=campaign;
        // Writes a property of the captured campaign world by its name through reflection.
        void Set(string name,object value)=>
            typeof(CampaignWorld).GetProperty(name).SetValue(w,value);
        if(orbRevisionScene is "orb-revision-lotus" or "orb-revision-shield"){
            // The lotus scene gets 1.1 remaining with the black-lotus key and icon. The shield
            // scene gets 0.4 with the ward-review key and the aegis icon.
            Set("EffectRemaining",orbRevisionScene.EndsWith("lotus")?1.1:0.4);
            Set("EffectKey",orbRevisionScene.EndsWith("lotus")?"orb-black-lotus":"ward-review");
            Set("EffectIcon",orbRevisionScene.EndsWith("lotus")?"black-lotus":"aegis");
        }else if(orbRevisionScene!="orb-revision-icons"){
            // Clearing first leaves exactly one spell field in the world, so the scene shows a
            // single effect.
            w.Fields.Clear();
            // A name ending in "thunder" picks the thunderhead pattern with lightning; any other
            // name falls to rimeglass with ice. Flash is 0 only for a "frost" ending, so an
            // unmatched name still gets rimeglass with a 1.3 flash.
            bool thunder=orbRevisionScene.EndsWith("thunder");
            w.Fields.Add(new SpellField{Region=w.Depth,Center=w.Position,
                Pattern=thunder?"thunderhead":"rimeglass",Clock=4,
                Flash=orbRevisionScene.EndsWith("frost")?0:1.3,
                Element=thunder?"lightning":"ice",Pulses=0});
        }
    }
    /// <summary>
    /// Lays out the orb items in five columns, 144 px apart, and rows 124 px apart from (55,130).
    /// For example, item n=7 sits at x=55+2*144=343 and y=130+1*124=254.
    /// </summary>
    void DrawOrbRevisionIcons(){
        if(orbRevisionScene!="orb-revision-icons")return;
        int n=0;
        // Only orb-slot items whose DefinitionId is null are shown, in the order the catalog
        // dictionary enumerates them.
        foreach(var item in Catalog.Items.Values.Where(i=>i.Slot=="Orb"&&i.DefinitionId==null)){
            int x=55+(n%5)*144,y=130+(n/5)*124;
            Panel(new(x,y,132,111));
            SkillArt(item.Icon,new(x+34,y+8,64,52));
            WrappedText(item.Name,new(x+5,y+64,122,43),ink,0.57f);
            n++;
        }
    }

    /// <summary>
    /// Synthesizes one sound per key in two passes: a mono sample buffer, then stereo PCM with echo
    /// and soft clipping.
    /// </summary>
    static SoundEffect OrganicSound(string key){
        bool chantKey=key.StartsWith("chant");
        bool ambience=key=="ambience";
        // Duration in seconds is chosen by the key's prefix or exact name. Keys not listed get 0.8
        // s.
        double length=ambience?8:key.StartsWith("dragon")?3.2:key.StartsWith("voice-")?1.7:key.StartsWith("cave-")?2.4:
            chantKey?2:key=="thunder"?2.8:key is "ice" or "release"?1.1:0.8;
        // At 44100 samples per second, the 0.8 s default gives 35280 samples.
        int count=(int)(length*44100);
        var samples=new double[count];
        // The seed comes from the key's characters (start 731, then a*31+c for each character), so
        // the noise is repeatable per key.
        var random=new Random(key.Aggregate(731,(a,c)=>a*31+c));
        double low=0,mid=0,phase=0;
        for(int n=0;n<count;n++){
            double t=n/44100.0,p=t/length,noise=random.NextDouble()*2-1;
            // These are two one-pole low-pass filters on the same noise. The 0.016 coefficient
            // gives a dark rumble, and 0.16 gives a brighter hiss.
            low+=0.016*(noise-low);
            mid+=0.16*(noise-mid);
            // The gain ramps up over the first 1/70 s and down over the last 0.1 s, which avoids
            // clicks at both ends.
            double envelope=Math.Min(1,t*70)*Math.Min(1,(length-t)*10);
            double value;
            if(key=="tell")
                value=(Math.Sin(Math.Tau*660*t)+0.5*Math.Sin(Math.Tau*990*t))*0.12*Math.Exp(-t*9);
            else if(key=="door"){
                // The pitch wanders, so phase is summed sample by sample instead of using t*pitch,
                // which keeps the waveform continuous as the frequency changes.
                double pitch=110+85*Math.Sin(p*2.8)+9*Math.Sin(t*33);
                phase+=Math.Tau*pitch/44100;
                value=(Math.Sin(phase)*0.13+Math.Sin(phase*2.71)*0.08+mid*0.3)*Math.Sin(Math.PI*p)+noise*0.22*Math.Exp(-t*45);
            }else if(key.StartsWith("voice-")){
                // Each creature voice has its own base pitch. A "voice-" key not listed here falls
                // back to 175 Hz.
                double pitch=key switch{"voice-orc"=>76,"voice-beast"=>58,"voice-marsh"=>104,"voice-chitter"=>620,"voice-bones"=>130,"voice-root"=>39,_=>175};
                phase+=Math.Tau*pitch*(1+0.22*Math.Sin(p*4.6)+0.045*Math.Sin(t*41))/44100;
                double tone=Math.Tanh(Math.Sin(phase)*2.2)*0.16+Math.Sin(phase*2.03)*0.055;
                // Bones gets a band of noise (mid minus low) gated by a sharp pulse from the
                // eighth power of a sine. The other voices breathe with a plain mix of both
                // filters.
                double breath=key=="voice-bones"?(mid-low)*1.1*(0.3+0.7*Math.Pow(Math.Sin(t*63),8)):mid*0.45+low*1.8;
                double flutter=0.55+0.45*Math.Sin(t*(key=="voice-chitter"?32:11));
                value=(tone+breath)*flutter*Math.Pow(Math.Sin(Math.PI*p),0.7);
            }else if(key=="cave-drip"){
                // Each drip restarts every 0.73 s. Its frequency falls 900 Hz per second from
                // 1900, and it decays quickly within the drip.
                double drop=t%0.73,freq=1900-900*drop;
                value=(Math.Sin(Math.Tau*freq*drop)*0.18+mid*0.1)*Math.Exp(-drop*23);
            }else if(key=="cave-rumble")
                value=low*3*Math.Sin(Math.PI*p);
            else if(key=="dungeon-chain")
                value=(Math.Sin(t*3713)+Math.Sin(t*5821)*0.6)*0.065*Math.Exp(-t*4)+mid*0.6*Math.Exp(-t*8);
            else if(ambience)
                value=low*0.3*(0.6+0.4*Math.Sin(Math.PI*p)*Math.Sin(Math.PI*p));
            else if(chantKey){
                // beat runs from 0 to 1 over each 0.5 s, so the final sine gate pulses the chant
                // twice a second.
                double beat=t%0.5/0.5;
                double root=key.EndsWith("shadow")?87:key.EndsWith("holy")?146:111;
                phase+=Math.Tau*root*(1+0.012*Math.Sin(t*28))/44100;
                value=0;
                // Sums 22 harmonics of the root. Weights fall as 1/h, with one bump near a formant
                // that sweeps 450±240 Hz and another fixed near 1400 Hz. A slightly detuned second
                // copy at 0.4 weight thickens the tone.
                for(int h=1;h<=22;h++){
                    double harmonic=root*h,formant=450+240*Math.Sin(t*5);
                    double weight=0.07/h+0.035*Math.Exp(-Math.Pow((harmonic-formant)/170,2))+0.025*Math.Exp(-Math.Pow((harmonic-1400)/260,2));
                    value+=Math.Sin(phase*h)*weight;
                    value+=Math.Sin(phase*h*0.997+0.7)*weight*0.4;
                }
                value=(value+mid*0.08)*Math.Pow(Math.Sin(Math.PI*beat),0.6);
            }else value=key switch{
                "dragon-roar"=>(Math.Tanh(Math.Sin(Math.Tau*(68*t+18*Math.Sin(t*2)))*3)*0.17+Math.Sin(Math.Tau*(440*t-40*t*t))*0.035+low*2.8+mid*0.55)*Math.Pow(Math.Sin(Math.PI*p),0.7),
                "dragon-breath"=>(low*4+mid*1.3+noise*0.18)*Math.Pow(Math.Sin(Math.PI*p),0.4),
                "thunder"=>(low*3.8+mid*0.7*Math.Exp(-t*18)+noise*0.2*Math.Exp(-t*70))*Math.Exp(-t*1.25),
                "hit"=>(low*2.3+mid*0.8+Math.Sin(Math.Tau*(82*t-22*t*t))*0.12)*Math.Exp(-t*12),
                "block"=>mid*0.6*Math.Exp(-t*28)+(Math.Sin(t*2513)+Math.Sin(t*4187)*0.6+Math.Sin(t*6871)*0.25)*0.07*Math.Exp(-t*5),
                "swing"=>(mid-low)*1.8*Math.Pow(Math.Sin(Math.PI*p),3)*Math.Exp(-p*2),
                "fire"=>(low*2.2+mid*0.5+noise*0.09)*Math.Exp(-p*2)*Math.Sin(Math.PI*p),
                "ice"=>mid*0.25*Math.Exp(-t*5)+(Math.Sin(t*9011)+Math.Sin(t*13231)*0.6)*0.025*Math.Exp(-t*4)*(1+0.5*Math.Sin(t*71)),
                "heal"=>(Math.Sin(t*1643)+Math.Sin(t*2071)*0.7+Math.Sin(t*2463)*0.5)*0.035*Math.Sin(Math.PI*p)+low*0.3,
                _=>(mid-low)*0.65*Math.Sin(Math.PI*p)+(Math.Sin(Math.Tau*(190*t+140*t*t))*0.035+low*0.5)*Math.Sin(Math.PI*p)
            };
            // The envelope is applied after each branch, so every key shares the same fade-in and
            // fade-out.
            samples[n]=value*envelope;
        }
        // Each frame takes four bytes: two channels of 16-bit samples.
        var pcm=new byte[count*4];
        for(int n=0;n<count;n++)
            for(int channel=0;channel<2;channel++){
                double s=samples[n];
                // Ambience stays dry. Every other key adds five echo taps 43 ms apart, each 0.44
                // times weaker than the last, and the right channel is delayed 9 ms more.
                if(!ambience)
                    for(int echo=1;echo<=5;echo++){
                        // For example, echo 2 on the right channel reads 44100*(0.086+0.009)=4189
                        // samples back, and taps before the buffer start are skipped.
                        int from=n-(int)(44100*(0.043*echo+channel*0.009));
                        if(from>=0)s+=samples[from]*Math.Pow(0.44,echo);
                    }
                // A second fade over the last 3528 samples (0.08 s) silences the echo tails before
                // the buffer ends.
                s*=Math.Min(1,(count-n)/3528.0);
                // tanh soft-clips the signal, and the 0.75 scale caps the magnitude near 24575,
                // well inside the short range.
                short level=(short)(Math.Tanh(s*1.5)*32767*0.75);
                int at=n*4+channel*2;
                // Writes the sample little-endian, low byte first, to match the 16-bit PCM the
                // SoundEffect expects.
                pcm[at]=(byte)(level&255);
                pcm[at+1]=(byte)(level>>8);
            }
        return new SoundEffect(pcm,44100,AudioChannels.Stereo);
    }

    /// <summary>
    /// Returns false, changing only overnightGallery, when no gallery flag is present. Otherwise it
    /// validates any requested scene, picks the scene list and starts the first scene.
    /// </summary>
    bool OvernightGallery(string[] args) {
        // The value after "--campaign-v11-scene=" is the scene name. The split count of 2 keeps
        // any further '=' inside the name.
        string scene=args.FirstOrDefault(a=>a.StartsWith("--campaign-v11-scene="))?.Split('=',2)[1];
        bool worldTheme=args.Contains("--campaign-world-theme");bool playtest=args.Contains("--campaign-aether");bool itemized=args.Contains("--campaign-itemization");bool moving=args.Contains("--campaign-moving-areas");
        bool pale=args.Contains("--campaign-pale");
        bool sites=args.Contains("--campaign-site-gallery");
        bool meditation=args.Contains("--campaign-meditation");
        bool roostAudit=args.Contains("--campaign-roost-audit") || args.Contains("--campaign-roost-final");
        bool update10=args.Contains("--campaign-beta-polish");
        bool interior=args.Contains("--campaign-interior-polish");
        bool visualFix=args.Contains("--campaign-ignareth-visual-repair");
        overnightGallery=args.Contains("--campaign-staff-update")||args.Contains("--campaign-v17-ui")||
            args.Contains("--campaign-v16-ui")||
            args.Contains("--campaign-identity-legs")||
            args.Contains("--campaign-identity-creation")||
            args.Contains("--campaign-identity-fit")||
            args.Contains("--campaign-v15-ui")||
            args.Contains("--campaign-v15-world")||
            args.Contains("--campaign-v14-gallery")||
            args.Contains("--campaign-identities")||
            args.Contains("--campaign-identity-equipment")||
            args.Contains("--campaign-v13-gallery")||
            args.Contains("--campaign-v11-gallery")||
            args.Contains("--campaign-v11-world")||
            args.Contains("--campaign-v11-armor")||
            scene!=null;
        // These flags also turn the gallery on, alongside the scene and version flags above.
        overnightGallery|=(pale||args.Contains("--campaign-fellowship") || args.Contains("--campaign-nocturne-update") || args.Contains("--campaign-frostmere-population")||
            visualFix||interior||update10||roostAudit||meditation||worldTheme||playtest||itemized||sites||moving);
        if(!overnightGallery)return false;
        // Names with one of these prefixes are accepted without a lookup. Any other scene name
        // must appear in one of the concatenated lists, or startup throws.
        if(scene!=null&&!scene.StartsWith("bodach-")&&!scene.StartsWith("pale-")&&!scene.StartsWith("fellowship-")&&!scene.StartsWith("boss-review-")&&!scene.StartsWith("staff-update-")&&!scene.StartsWith("item-catalog-")&&!OvernightScenes.Concat(CleanupScenes).Concat(CharacterVisualScenes).Concat(StoryScenes).Concat(WorldV15Scenes).Concat(InterfaceV15Scenes).Concat(InterfaceV16Scenes).Concat(InterfaceV17Scenes).Concat(RoyalScenes).Concat(CursorInventoryScenes).Concat(StewardScenes).Concat(Update9InterfaceScenes).Concat(BankingInterfaceScenes).Concat(Update10PresentationScenes).Concat(IgnarethPresentationScenes).Concat(IgnarethServiceScenes).Concat(WebsiteScenes).Concat(InteriorPolishScenes).Concat(IgnarethVisualFixScenes).Concat(WorldThemeScenes).Concat(RoostScenes).Concat(RoostFinalScenes).Concat(MeditationScenes).Concat(AetherScenes).Concat(ItemizationScenes).Concat(MovingAreaScenes).Concat(ItemInspectionScenes).Concat(SpellbookScrollScenes).Concat(QuestPolishScenes).Concat(OrbRevisionScenes).Concat(ElementalScenes).Concat(NocturneScenes).Concat(FrostmereScenes).Concat(TrainingScenes).Contains(scene))throw new ArgumentException("Unknown v11 scene: "+scene);
        // The first matching flag in this chain wins. For example, --campaign-pale with a scene
        // still runs GlacierScenes, and a named scene alone becomes a one-item list.
        frontierScenes = pale?GlacierScenes:args.Contains("--campaign-fellowship")?new[]{"fellowship-loot","fellowship-rules","fellowship-chat","fellowship-names"}:args.Contains("--campaign-staff-update")?new[]{"staff-update-tools","staff-update-lantern","staff-update-rings"}:
            args.Contains("--campaign-frostmere-population")?FrostmereScenes:args.Contains("--campaign-nocturne-update")?NocturneScenes:
            moving?MovingAreaScenes:itemized?ItemizationScenes:sites?WebsiteScenes.Where(s=>s.StartsWith("site-")).ToArray():playtest?AetherScenes:meditation?MeditationScenes:
            roostAudit?(args.Contains("--campaign-roost-final")?RoostFinalScenes:RoostScenes):worldTheme?WorldThemeScenes:update10?new[]{
            "update10-banker",
            "update9-lantern","update9-unlit",
            "ignareth-entrance-20-0",
            "ignareth-entrance-25-0","ignareth-entrance-25-1",
            "ignareth-entrance-26-0","ignareth-entrance-26-1",
            "ignareth-entrance-27-0",
        }:interior?InteriorPolishScenes.Concat(IgnarethVisualFixScenes).ToArray():visualFix?IgnarethVisualFixScenes:scene!=null?new[]{scene}:args.Contains("--campaign-v17-ui")?InterfaceV17Scenes:args.Contains("--campaign-v16-ui")?InterfaceV16Scenes:args.Contains("--campaign-v15-ui")?InterfaceV15Scenes:args.Contains("--campaign-v15-world")?WorldV15Scenes:args.Contains("--campaign-v14-gallery")?StoryScenes:args.Contains("--campaign-identities")?CharacterVisualScenes:
            args.Contains("--campaign-identity-creation")?CharacterVisualScenes.Where(s=>s.StartsWith("identity-creation-")).ToArray():
            args.Contains("--campaign-identity-fit")?CharacterVisualScenes.Where(s=>s.EndsWith("-starter")||s.EndsWith("-mixed")).ToArray():
            args.Contains("--campaign-identity-legs")?CharacterVisualScenes.Where(s=>s.EndsWith("-relic")||s.EndsWith("-limbs")).ToArray():
            args.Contains("--campaign-identity-equipment")?CharacterVisualScenes.Where(s=>s.EndsWith("-mixed")||s.StartsWith("identity-creation-")).ToArray():
            args.Contains("--campaign-v13-gallery")?CleanupScenes:
            args.Contains("--campaign-v11-armor")?OvernightScenes.Where(s=>s.StartsWith("armor-")).ToArray():
            args.Contains("--campaign-v11-world")?OvernightScenes.Where(s=>!s.StartsWith("armor-")).ToArray():OvernightScenes;
        // Restarts at the first entry of the newly chosen list before that scene is set up.
        frontierScene=0;
        SetupOvernightScene();
        return true;
    }
}
