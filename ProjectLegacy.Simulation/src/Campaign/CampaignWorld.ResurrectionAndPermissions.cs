using System.Text.Json.Serialization;
using System.Linq;
using System;
using System.Collections.Generic;
using ProjectLegacy.Simulation.Online;
namespace ProjectLegacy.Simulation.Campaign;

public sealed partial class CampaignWorld{
    // Quests now live in a data catalogue so adding an errand does not rewrite this world.
    public string TurnInQuest(Resident npc,string id) { if(Send("TurnInQuest",npc,id))return "You recount your deeds…";
        var q=QuestCatalog.All.FirstOrDefault(q=>q.Id==id&&q.GivenBy(npc));
        if(!CanSpeak(npc)||q==null||!QuestReady(id))return "That task is not ready to complete here.";
        // Special quests return through their own paths before the generic reward and coin logic
        // runs.
        if(id=="pale-robe")return CompletePaleRobe(q);
        if(StillwaterCommission.IsQuest(id))return CompleteStillwaterQuest(q);
        // A returned blade has its own completion path. Keep this check above
        // the ordinary Fits branch.
        if(id is "return-hammer" or "return-axe" or "return-dagger" or "return-star")return CompleteReturningQuest(q);
        string reward=q.RewardFor(Hero.Class);
        // A backpack reward upgrades the worn pack, so it needs the veilbinding purchase, a bag
        // already equipped and no combat; the pack-space check below is skipped for it.
        if(reward!=null&&Catalog.Items[reward].Slot=="Bag"&&(!VeilbindingPurchased||Hero.Gear.GetValueOrDefault("Bag")==null||InCombat))
            return "Bring your backpack to Edrin outside combat for its upgrade.";
        // Mirror the pack we will actually write before granting coin or XP.
        // If the reward cannot fit, no quest state changes.
        var afterHandIn=new Dictionary<string,int>(Hero.Bag);
        // Dagny's quest is about restoring an item, not standing proof it remains
        // in the pack after she has accepted it.
        if(id=="ignareth-lost-locket") Adventurer.Remove(afterHandIn,"dagny-locket",1);
        // The forging materials are an errand item, not chest storage. Mirror
        // their removal before testing the reward so a stuffed pack can make
        // room and complete if space remains; the mutation occurs later.
        if(id=="nighttide-forging"){Adventurer.Remove(afterHandIn,"black-ore",1);Adventurer.Remove(afterHandIn,"yttril",1);}
        // The check runs against the mirrored pack, so items the hand-in removes free their space
        // before the reward is tested.
        if(reward!=null&&Catalog.Items[reward].Slot!="Bag"&&!Adventurer.Fits(afterHandIn,reward,1,Hero.BagCapacity))return "Make room in your pack for the reward, then speak to me again.";
        // Burn the blacksmith errand before any coin, XP, reward, or recurrence
        // changes.
        if(id=="nighttide-forging"){
            // The material count must be exactly two before anything is consumed; on failure the
            // pack and quest state stay untouched.
            if(NighttideMaterials!=2)return "Bring one black ore and one Yttril fragment.";
            Adventurer.Remove(Hero.Bag,"black-ore",1);Adventurer.Remove(Hero.Bag,"yttril",1);
        }
        if(id=="ignareth-lost-locket") Adventurer.Remove(Hero.Bag,"dagny-locket",1);
        Hero.Coins+=q.Silver;Hero.GainExperience(q.Experience);
        if(reward!=null){
            // The completion gate above has already proven the existing pack can
            // store an ordinary item; a backpack reward upgrades the pack instead.
            if(Catalog.Items[reward].Slot=="Bag")UpgradeBackpack(reward);else Adventurer.Add(Hero.Bag,reward);
        }
        // A repeatable quest accumulates its completion count; the entry is added to the completed
        // set on every hand-in.
        AcceptedQuests.Remove(id);CompletedQuests.Add(id);QuestCompletions[id]=QuestCompletions.GetValueOrDefault(id)+1;
        if(id=="ignareth-lost-locket")Log("Dagny: That's hers. I'd forgotten how small it was. Thank you for bringing her home. Take the ring. I'm finished proving anything to that mountain.");
        string message=$"{q.Name} completed: {Money.Format(q.Silver)}, {q.Experience:N0} XP"+(reward!=null?" and "+Catalog.Items[reward].Name:"")+"."+(q.Repeatable?" Speak again to undertake another patrol.":"");
        Log(message);return message;
    }
    public string SpeakQuest(Resident npc)=>QuestDialogue(npc);
    public bool Tan(string item) { if(Send("Tan",item))return true;
        var r=Tanning.Recipes.FirstOrDefault(r=>r.Item==item);
        if(!CanTrade(Service.Tanner)||r==null)return Fail("Approach the tanner with an available action.");
        if(!Tanning.CanCraft(Depth,r))return Fail("This hide needs a specialist. "+Tanning.SpecialistDirections(r)+".");
        if(Hero.Coins<r.Silver||Hero.Bag.GetValueOrDefault(r.Material)<r.Hides)return Fail($"Need {r.Hides} {Catalog.Items[r.Material].Name} and {Money.Format(r.Silver)}.");
        // Do not consume hides or charge the tanner when the receiving bag
        // cannot hold the finished item.
        var mirror=new Dictionary<string,int>(Hero.Bag);Adventurer.Remove(mirror,r.Material,r.Hides);
        if(!Adventurer.Fits(mirror,item,1,Hero.BagCapacity))return Fail("Make room for the finished armor.");
        // Hides, coin and the finished item change together, only after every check has passed.
        Adventurer.Remove(Hero.Bag,r.Material,r.Hides);Hero.Coins-=r.Silver;Adventurer.Add(Hero.Bag,item);
        Spend("Crafting",1);Log($"The tanner finishes your "+Catalog.Items[item].Name+".");return true; }
    public bool TryReturnToLobby(){
        if(!CanReturnToLobby)return Fail($"Leave combat for 30 seconds before returning to the lobby. {LobbyWait:0}s remaining.");
        return true;
    }
    /// <summary>
    /// The equipped piece counts as one on top of the spare copies in the bag, so three spare
    /// arrows give a count of 4.
    /// </summary>
    public int EquippedAmmoCount {get{string ammo=Hero.Gear.GetValueOrDefault("Ammo");if(ammo==null)return 0;return 1+Hero.Bag.GetValueOrDefault(ammo);}}
    // Fire the equipped ranged weapon at a visible target within range.
    public bool RangedAttack(Tile target){if(Send("RangedAttack",target))return true;
        string projectile=Hero.HasRangedSlot?Hero.Gear.GetValueOrDefault("Ranged"):null;
        if(projectile==null||!Catalog.Items.TryGetValue(projectile,out Item weapon)||!weapon.Allowed(Hero.Class))return Fail("Equip a ranged weapon suited to your class.");
        Creature mob=EnemyAt(target);
        // Neither targeting players nor civic defenders is an offensive choice
        // open in the living town. Spar mode still resolves real damage.
        if(!CanBeginHostility(target,mob))return RejectTownHostility();
        // Only a visible player on the same depth standing on the exact target square can be
        // sparred, and never this world's own hero.
        var sparTarget=Shared?.Players.FirstOrDefault(p=>p!=this&&p.Depth==Depth&&p.Position==target&&p.VisibleTo(this));
        bool sparringTarget=mob is not null||(sparTarget is not null&&CanSparWith(sparTarget));
        if(!CombatReady||!sparringTarget||!Visible.Contains(target)||!Sight(Position,target,false)||Distance(Position,target)>weapon.Range)return Fail("Choose an enemy within weapon range when your action is ready.");
        // Game masters neither need nor spend endurance for a ranged attack.
        if(!GameMasterMode&&Hero.Endurance<6d)return Fail("Not enough endurance.");
        string ammo=Hero.Gear.GetValueOrDefault("Ammo");
        if(weapon.Skill=="Shooting" && (ammo==null||!Catalog.Items.TryGetValue(ammo,out Item quiver)||quiver.Slot!="Ammo"))return Fail("Equip arrows before shooting.");
        // This lookup relies on the shooting check above having already proven the ammo id exists
        // in the catalogue.
        int projBonus=weapon.Skill=="Shooting"?Catalog.Items[ammo].Power:0;
        // Shooting spends ammunition; a thrown weapon spends itself unless it returns, so
        // returning weapons fire without limit.
        if(weapon.Skill=="Shooting")ConsumeRangedSupply("Ammo",ammo);else if(!weapon.Returning)ConsumeRangedSupply("Ranged",projectile);
        if(!GameMasterMode)Hero.Endurance-=6;
        BreakOrbConcentration();
        SpendCombat("Ranged attack",weapon.AttackRecovery);Face(target);Engage();
        // A struck creature is alerted and targeted; a sparring partner enters combat.
        if(mob is not null){AlertCreature(mob);TargetId=mob.Id;}else sparTarget?.Engage();
        Hero.PracticeSkill(weapon.Skill);ReleaseSerial++;EffectIsMagic=false;EffectKey=projectile;EffectIcon=weapon.Skill=="Shooting"?"arrow":weapon.Icon;EffectFrom=Position;EffectTo=target;EffectRemaining=.7;
        int roll=random.Next(1,21),accuracy=Hero.Modifier(Attribute.Dexterity)+2+Hero.Level/3+Hero.Proficiency(weapon.Skill)+Hero.StanceAccuracy;
        // A natural 1 always misses and a natural 20 always hits and doubles damage. Against a
        // sparring partner the target number is that player's armor rather than a creature's
        // defense.
        if(roll!=1 && (roll==20||roll+accuracy>=(mob?.Defense??sparTarget.Hero.Armor))){
            // Stance damage scales the total as an integer percent: 14 base damage at a 25% stance
            // bonus becomes 14*125/100 = 17, truncated.
            int damage=weapon.Power+projBonus+Hero.Level+Math.Max(0,Hero.Modifier(Attribute.Dexterity))+random.Next(1,7);damage=damage*(100+Hero.StanceDamagePercent)/100;
            // A shot takes its ammunition's element when that is non-empty; otherwise any weapon
            // whose id contains "hammer" deals blunt damage and the rest pierce.
            string damageType=weapon.Skill=="Shooting"&&Catalog.Items[ammo].ProjectileElement.Length>0?Catalog.Items[ammo].ProjectileElement:weapon.Id.Contains("hammer")?"blunt":"piercing";
            if(mob is not null)Hurt(mob,roll==20?damage*2:damage,awardExperience:true,element:damageType);else DealSparringDamage(sparTarget,roll==20?damage*2:damage,damageType);
        } else Log("Your ranged attack misses.");return true;
    }
    /// <summary>
    /// Bag copies are spent first; only when none remain is the equipped item itself taken,
    /// emptying the slot.
    /// </summary>
    void ConsumeRangedSupply(string slot,string id){if(Hero.Bag.GetValueOrDefault(id)>0)Adventurer.Remove(Hero.Bag,id,1);else Hero.Gear[slot]=null;}
    public string SoulboundTownName=>(RecoverySettlements.For(soulboundRegion)??RecoverySettlements.All[0]).Name;
    public bool BindSoul(){
        if(Send("BindSoul")) return true;
        var town=RecoverySettlements.For(Depth);
        bool soulbinder=town is not null&&Ready&&Hero.Health>0&&!Imprisoned&&!InCombat&&Map.Residents.Any(n=>n.Role=="soulbinder"&&CanSpeak(n));
        if(!soulbinder) return Fail("Speak beside a soulbinder in safety to choose your homeward thread.");
        soulboundRegion=town.Region;Spend("Soul bound",1);Log("Your soul is bound to "+town.Name+". Should you release your soul, its thread will lead you here.");
        return true;
    }
    Tile SoulArrival(RecoverySettlement town){
        var map=Regions[town.Region];
        var point=map.Residents.FirstOrDefault(n=>n.Role=="soulbinder")?.Position??town.Anchor;
        // Respect the same terrain and collision rules as other walking
        // surfaces. Keep the scan local to the soulbinder or settlement anchor.
        return Enumerable.Range(-10,21).SelectMany(dx=>Enumerable.Range(-10,21).Select(dy=>new Tile(point.X+dx,point.Y+dy)))
            .Where(t=>map.Open(t) && map.Safe(t) && !map.InSparringRoom(t) && map.At(t) is not Ground.Water and not Ground.Shallows and not Ground.Marsh
                && !map.Props.Any(p=>p.Contains(t)) && !map.Residents.Any(n=>n.Position==t) && !map.Guards.Any(g=>g.Health>0&&g.Position==t) && !map.Mobs.Any(m=>m.Alive&&m.Occupies(t)))
            .OrderBy(t=>Distance(t,point)).ThenBy(t=>t.Y).ThenBy(t=>t.X).FirstOrDefault(town.Region==0?Spawn:town.Anchor);
    }
    string RecoveryDialogue(Resident npc,string topic)=>npc.Role switch{
        "soulbinder"=>"Every soul keeps a homeward thread. Bind yours here, and when you release it after death, it will lead you back to "+(RecoverySettlements.For(Depth)?.Name??"this refuge")+". You may choose another soulbinder whenever your road changes. The binding does not spare death's scars or the belongings you leave behind. Your purse and bound pack remain yours.",
        "corpse-recovery" or "ignareth-recovery"=> "Three quiet sets of boots, sharp eyes, and no unnecessary questions. That is my company. We retrieve what you leave behind when death finds you. Our fee is 15% of the coin you carried and banked when you fell. If a creature has carried your possessions away, tracking raises the total to 20%. Spending or moving coin afterward does not change that bargain. We take banked coin first, then your purse. Belongings already claimed by another adventurer are beyond our charge. Seek us before a day has passed; once recovered, your things wait safely with our company until you have room.",
        "recovery-companion"=>"Our captain arranges the recovery. We keep to the shadows and know which tracks are worth following. Even a creature's stolen burden leaves a trail.",
        _=>null};

    // Death begins a ten-minute wait before the soul is released.
    public System.DateTimeOffset SoulReleaseAt {get;private set;}
    public bool AwaitingResurrection=>Hero.Health<=0&&SoulReleaseAt!=default;
    /// <summary>
    /// Clamping to soulSeconds lets the tick counter end the wait even while the wall clock still
    /// shows time left, and the result never drops below zero.
    /// </summary>
    public double SoulSecondsRemaining=>!AwaitingResurrection?0:Math.Max(0,Math.Min(soulSeconds,(SoulReleaseAt-DateTimeOffset.UtcNow).TotalSeconds));
    /// <summary>
    /// Dying twice is ignored, so the recovery price and the ten-minute deadline are fixed at the
    /// first fall.
    /// </summary>
    void Die(){if(AwaitingResurrection)return;CaptureDeathRecoveryPrice();Hero.Health=0;SoulReleaseAt=DateTimeOffset.UtcNow.AddMinutes(10);soulSeconds=600;ClearFallenEffects();Log("You have fallen. Your soul lingers beside your body, awaiting a call back to life.");}
    // Sacred light clears the body's magical state before the soul rejoins it.
    void ClearFallenEffects(){Hero.ClearProtections();Hero.VitalityBonus=0;Held=Warming=null;BreakOrbConcentration();Pet=null;Fields.Clear();
        VitalityRemaining=FireWardRemaining=EvasionRemaining=FocusRemaining=WardRemaining=BalmRemaining=EnvenomRemaining=AfflictionRemaining=0;afflictionDamage=0;afflictionClock=0;InterruptHomecoming();CancelMove();Cooldown=0;Action="Fallen";HoldConversation(null);}
    // Called by the authoritative timer; checking the clock while fallen also
    // makes the rule robust if a timer pass is delayed.
    public void ResolveSoulDeadline(){if(AwaitingResurrection&&SoulSecondsRemaining<=.00001)Respawn();}
    /// <summary>
    /// Each tick removes 0.05 seconds, so the 600-second budget takes 12,000 ticks to run out.
    /// </summary>
    void TickSoul(){if(!AwaitingResurrection)return;soulSeconds=Math.Max(0,soulSeconds-.05);ResolveSoulDeadline();}
    // A fallen body may only chat, cancel movement, clear its target, respawn
    // or be raised by staff.
    public bool CanActWhileFallen(string command)=>Hero.Health>0||command is "GmResurrect" or "Respawn" or "Chat" or "PartyChat" or "CancelMove" or "ClearTarget";
    // Creatures first try a route whose footprint avoids squares where a fallen
    // soul lingers, then fall back to the ordinary route.
    List<Tile> SpiritAwareRoute(Region region,Creature mob,Func<Tile,bool> goal,Func<Tile,bool> open,int limit=1200){
        // Offline the only candidate soul is this world's own hero.
        var souls=(Shared?.Players??[this]).Where(p=>p.Depth==region.Depth&&p.AwaitingResurrection).Select(p=>p.Position).ToHashSet();
        if(souls.Count>0){
            // The soul-avoiding route counts only if it actually moves; a route of one tile or
            // none falls back to the ordinary route.
            var route=RegionRoute(region,mob.Position,goal,t=>open(t)&&!mob.Footprint(t).Any(souls.Contains),limit);
            if(route is not null&&route.Count>1)return route;
        }
        return RegionRoute(region,mob.Position,goal,open,limit);
    }
    /// <summary>
    /// The caster must be another player on the same depth, within four squares, with the body in
    /// sight and time still left on the soul.
    /// </summary>
    bool CanResurrect(CampaignWorld fallen)=>fallen!=null&&fallen!=this&&fallen.AwaitingResurrection&&fallen.SoulSecondsRemaining>0&&fallen.VisibleTo(this)&&fallen.Depth==Depth&&Distance(Position,fallen.Position)<=4&&Visible.Contains(fallen.Position)&&Sight(Position,fallen.Position,false);
    void ReturnSoul(bool preserveExperience){
        // Clearing the release time first ends AwaitingResurrection, so the deadline can no longer
        // trigger a respawn.
        SoulReleaseAt=default;soulSeconds=0;
        // A cleric's call preserves experience; Dawn's Reprieve levies the
        // death penalty.
        if(!preserveExperience){long xp=Hero.ApplyDeathPenalty(addScar:false);Log($"Dawn's Reprieve calls you back, but the crossing costs {xp:N0} experience.");}
        else Log("Sacred light calls you back. Your hard-won experience remains with you.");
        // A returned hero starts with a fraction of maximum health, but never less than 1, and
        // with no mana or endurance.
        ClearFallenEffects();Hero.Health=Math.Max(1,Hero.MaxHealth/10);Hero.Mana=0;Hero.Endurance=0;survivalClock=0;ManaRecoveryDelay=8;combatRemaining=Turn*2;Cooldown=Turn;Action="Returning to life";EffectKey="resurrection";EffectIcon="mend";EffectIsMagic=true;EffectFrom=EffectTo=Position;EffectRemaining=1.5;ReleaseSerial++;UpdateVision(true);
    }
    bool ResurrectPlayer(string name){
        // Select the soul before validating the caller's cast.
        var fallen=Shared?.Player(name);var resurrect=Catalog.Abilities.First(a=>a.Id=="cleric-resurrect");
        // Resurrect must be learned, meet its level and be currently held before any soul is
        // called.
        if(!CombatReady||Hero.Class!=Profession.Cleric||Hero.Level<resurrect.Level||!Hero.Learned.Contains(resurrect.Id)||Held?.Id!=resurrect.Id)return Fail("Prepare Resurrect before calling a fallen soul.");
        if(!CanResurrect(fallen))return Fail("Choose a lingering soul within four squares and within sight.");
        Held=null;SpendCombat("Resurrecting",1);fallen.ReturnSoul(true);Hero.PracticeSkill("Magic");
        Shared?.Support(this,fallen);Log("You call "+fallen.Hero.Name+" back to the living.");return true;
    }
    public bool UseResurrectionOrb(string name){if(Send("UseResurrectionOrb",name))return true;
        // Selection precedes the orb gate, matching rescue validation.
        var fallen=Shared?.Player(name);
        // The orb must be Dawn's Reprieve, equipped and fully warmed, with preparation left at
        // effectively zero.
        if(!CombatReady||WarmedOrb!="orb-dawns-reprieve"||EquippedOrb!=WarmedOrb||OrbPreparation>.00001)return Fail("Warm Dawn's Reprieve before calling a fallen soul.");
        if(!CanResurrect(fallen))return Fail("Choose a lingering soul within four squares and within sight.");
        // The orb itself falls away after restoring life.
        Hero.Gear["Orb"]=null;BreakOrbConcentration();
        SpendCombat("Calling a soul",1);
        // Unlike a priestly rescue, the orb's call costs the fallen experience.
        fallen.ReturnSoul(false);
        Log("Dawn's Reprieve shatters into light, returning "+fallen.Hero.Name+" to life.");return true;
    }
    // Materials each returning-weapon commission requires.
    static (string Item,int Amount)[] ReturningIngredients(string id)=>id switch{
        "return-hammer"=>[("black-ore",3),("orc-hide",5)],
        "return-axe"=>[("obsidian-egg",1),("black-ore",3)],
        "return-dagger"=>[("yttril",1),("adamantium",1)],
        "return-star"=>[("yttril",1),("black-ore",4)],
        _=>[]};
    /// <summary>
    /// Each material counts only up to its requirement, so surplus ore cannot make up for a missing
    /// hide.
    /// </summary>
    int ReturningProgress(string id)=>ReturningIngredients(id).Sum(p=>Math.Min(p.Amount,Hero.Bag.GetValueOrDefault(p.Item)));
    string CompleteReturningQuest(QuestDefinition quest){
        if(!QuestEligible(quest)||!AcceptedQuests.Contains(quest.Id)||CompletedQuests.Contains(quest.Id))return"This commission is not available.";
        var mirror=new Dictionary<string,int>(Hero.Bag);
        // Any single shortfall aborts before the real pack is touched.
        foreach(var (item,amount) in ReturningIngredients(quest.Id)){if(mirror.GetValueOrDefault(item)<amount)return"Bring all the promised materials.";Adventurer.Remove(mirror,item,amount);}
        // The reward must fit in the pack once the materials are taken.
        if(!Adventurer.Fits(mirror,quest.Reward,1,Hero.BagCapacity))return"Make room for your returning weapon.";
        // With space proven, write the mirrored pack back.
        Adventurer.Add(mirror,quest.Reward);
        // The real pack is replaced wholesale by the mirror only after the fit check has passed.
        Hero.Bag.Clear();foreach(var item in mirror)Hero.Bag.Add(item.Key,item.Value);
        // Returning commissions give experience but no coin, and their completion count is fixed
        // at one.
        Hero.GainExperience(quest.Experience);AcceptedQuests.Remove(quest.Id);CompletedQuests.Add(quest.Id);QuestCompletions[quest.Id]=1;
        return quest.Name+" completed. "+Catalog.Items[quest.Reward].Name+" is yours. Equip it in your Ranged slot.";
    }
    string RoyalProgress=>CompletedQuests.Contains("royal-oath")?"You have broken the gaoler's hold. Wear the Crownward Signet as a promise: our roads belong to those who travel them, not those who rule them. The queen has entered your name among the realm's sworn friends.":CompletedQuests.Contains("royal-chains")?"The prisoners' names are safe, but their gaoler remains. When you reach level nine, I will entrust you with the final oath. A named guardian demands preparation; no crown is worth a reckless death.":CompletedQuests.Contains("royal-road")?"Your reports have earned my trust. At level six, we will confront the camps and follow their chains beneath Asterfall. Until then, strengthen your equipment and speak with your teacher.":"Trust begins with listening. At level three, carry my eyes along the road to Willowcross. Return with the waystones' reports before seeking a soldier's work. Choose the quest topic to accept your commission.";
    string RoyalTopic(Resident npc,string topic)=>npc.Role=="king"?topic switch{
        "royal-duty"=>"My throne was carved from a watchtower's gate. My grandfather sat here only after the last refugee had crossed it. A crown is a duty to keep that gate open. Seraphine tends our supply rolls; Pip tells me the truths courtiers dare not speak. The guards protect petitioners as firmly as they protect me.",
        "royal-lands"=>"Asterfall is our refuge, not our whole kingdom. Willowcross is a small outpost on the eastern road. Beyond its passage lies Greywind March and the city of Thornwatch. We cannot defend those roads by filling every meadow with soldiers; travellers need room to learn and grow.",
        "royal-service"=>RoyalProgress,
        _=>null}:null;

    int NextLootId()=>Shared?.NextLootId()??++lootSerial;

    // Recomputes sight after online publishing flags change.
    public void RefreshOnlineVision()=>UpdateVision(true);
    internal void SharedDoorChanged(){DoorSerial++;UpdateVision(true);}
    public void SetOnlineRank(bool tester){
        // Online tools may be revoked after login; drop GM and guide modes at once.
        OnlineTester=tester;
        // Losing tester rank drops GM and guide modes at once, even mid-session.
        if(!tester){GameMasterMode=false;GuideMode=false;}
    }

    public void ApplyOnlinePermissions(bool tools, bool invulnerable,bool survey,bool pace){
        SetOnlineRank(tools);
        // Each missing permission only switches its feature off; granting it never switches one
        // on.
        if(!invulnerable)GameMasterMode=false;
        if(!survey)RevealMap=false;
        // Without the pace permission the turn length returns to two.
        if(!pace)Turn=2;
    }
    // Move a body to a free square near its arrival point when another player
    // already stands there.
    public void FindOnlineLanding(){if(AwaitingResurrection)return;Position=Map.TenthArrival(Position);Position=Map.IgnarethInnArrival(Position);Position=Map.NocturneArrival(Position);
      if(Shared is null||!Shared.Occupied(this,Depth,Position))return;
      // The search spirals outward in squares up to eight tiles away and takes the first open,
      // dry, unoccupied tile in row order; if none is found the position stays shared.
      var origin=Position;for(int r=1;r<=8;r++)for(int yy=origin.Y-r;yy<=origin.Y+r;yy++)for(int xx=origin.X-r;xx<=origin.X+r;xx++){var t=new Tile(xx,yy);if(Map.Open(t)&&Map.At(t)!=Ground.Water&&!Occupied(t)){Position=t;UpdateVision(true);return;}}
    }
    // Persisted exploration is restored by the server; snapshots do not leak it.
    public void RestoreExploration(Tile[][] explored){for(int i=0;i<Regions.Length;i++){Regions[i].Explored.Clear();if(i<explored.Length)Regions[i].Explored.UnionWith(explored[i]);}UpdateVision(true);}

    // Guide mode protects staff and makes creatures ignore them.
    public bool GuideMode{get;private set;}
    // Staff are shielded from damage until this time.
    public DateTimeOffset StaffImmunityUntil{get;private set;}
    public int StaffRank=>gmSkinRank;
    // Senior staff are protected from death.
    public bool StaffDeathProtected=>StaffRank>=25;
    public bool StaffProtected=>GameMasterMode||GuideMode||StaffImmunityUntil>DateTimeOffset.UtcNow;
    // Hidden staff are visible only to observers whose rank may see them.
    public bool VisibleTo(CampaignWorld observer)=>ReferenceEquals(this,observer)||!HiddenFromPlayers||StaffPolicy.CanSeeHidden(observer.StaffRank,StaffRank);
    public void ApplyGuidePermission(bool allowed){if(!allowed)GuideMode=false;}
    public bool ToggleGuideMode(){
        if(Send("ToggleGuideMode"))return true;
        // Guide mode needs both tester access and staff rank 25, and cannot toggle while fallen or
        // imprisoned.
        if(!TesterEnabled||StaffRank<25||Hero.Health<=0||Imprisoned)return Fail("Guide access is required.");
        GuideMode=!GuideMode;if(GuideMode){
            // Online, creature threat is cleared through the shared world; offline, every local
            // creature's GM threat is cleared directly.
            if(Shared is not null)Shared.ForgetGm(this);
            else foreach(var m in Regions.SelectMany(r=>r.Mobs))ClearGmThreat(m);
            combatRemaining=0;Cooldown=0;CancelMove();
        }
        Log(GuideMode?"GUIDE MODE ON: protected, ignored by creatures, and free of turn recovery.":"GUIDE MODE OFF.");return true;
    }
}
