/*
 * Holds the state that every connected player shares in one campaign: the regions, the joined
 * players, chat, parties, loot rolls, damage contributions and player trades. The constructor pads
 * the regions to forty and assigns loot and creature serials that continue after the highest
 * loaded ids. Advance is the main tick: it prunes parties and trades, sweeps expired loot once a
 * second, assigns each creature a player owner, and then advances every player's world. Parties,
 * invitations, rolls and trades are keyed by hero name, so most lookups go through Player, which
 * matches names case-insensitively against currently joined players. Trades and rolls are
 * re-validated on each tick and again before every trade action.
 */
using ProjectLegacy.Simulation.Online;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation.Campaign;
public sealed class SharedCampaign
{
    /// <summary>
    /// Last issued chat signal id; it is pre-incremented, so the first signal gets 1 and ids rise
    /// for the whole campaign rather than per recipient.
    /// </summary>
    private long chatSignalId;
    /// <summary>
    /// Per-recipient chat history; each list keeps only the 128 most recent signals.
    /// </summary>
    private readonly Dictionary<CampaignWorld, List<ChatSignal>> chatSignals = new();
    internal void SignalChat(CampaignWorld recipient, CampaignWorld sender, string kind, string body, string channel = "")
    {
        // A "say" from a hidden sender is dropped for every recipient, while other kinds still go
        // through.
        if (kind == "say" && sender.HiddenFromPlayers) return;
        if(!chatSignals.TryGetValue(recipient, out var signals)) chatSignals[recipient] = signals = [];
        signals.Add(new(++chatSignalId, kind, sender.Hero.Name, body, DateTimeOffset.UtcNow, channel));
        // Trims the oldest entries, so after a 130th signal the list drops its first two and keeps
        // 128.
        if (signals.Count > 128) signals.RemoveRange(0, signals.Count - 128);
        // Drops histories of recipients who are no longer in Players; the snapshot is needed
        // because the dictionary cannot be changed while its keys are enumerated.
        foreach(var stale in chatSignals.Keys.Where(p => !Players.Contains(p)).ToArray()) chatSignals.Remove(stale);
    }
    /// <summary>
    /// Returns a copy, so callers cannot alter the stored history; unknown recipients get an empty
    /// array.
    /// </summary>
    public ChatSignal[] ViewChatSignals(CampaignWorld w) => chatSignals.TryGetValue(w, out var s) ? s.ToArray() : [];
    public Queue<IgnarethFirstKill> IgnarethFirstKillNotices { get; } = [];
    public Region[] Regions { get; }
    public List<CampaignWorld> Players { get; } = [];
    internal readonly List<Fellowship> Parties = [];
    /// <summary>
    /// Pending party invitations keyed by the invited hero's name (case-insensitive), each holding
    /// the inviting leader's name and an expiry time; one invitee can hold only one invitation at a
    /// time.
    /// </summary>
    private readonly Dictionary<string, (string Leader, DateTimeOffset Until)> invitations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Damage contributions keyed by creature id, then by hero name, with summed damage plus one
    /// point per support action.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, double>> contributions = [];
    internal readonly List<FellowshipRoll> Rolls = [];
    private readonly List<PlayerTrade> trades = [];
    public Dictionary<string, Dictionary<string, int>> Containers { get; } = [];
    /// <summary>
    /// Lists the heroes who may share a first-kill notice: contributors still joined, on the given
    /// region depth and alive, sorted and de-duplicated. If any contributor is staff-protected, the
    /// whole list is empty; a creature with no recorded hits also yields an empty list.
    /// </summary>
    internal string[] IgnarethKillParticipants(Creature mob, int region)
    {
        var hits = contributions.GetValueOrDefault(mob.Id);
        if (hits == null) return [];
        var contributors = Players.Where(p => hits.ContainsKey(p.Hero.Name)).ToArray();
        return contributors.Any(p => p.StaffProtected)
            ? []
            : contributors.Where(p => p.Depth == region && p.Hero.Health > 0).Select(p => p.Hero.Name).Distinct().Order().ToArray();
    }
    /// <summary>
    /// The player currently assigned to each creature; Advance reassigns it and Owns lets a
    /// player's world check the assignment.
    /// </summary>
    private readonly Dictionary<Creature, CampaignWorld> owners = [];
    private int lootSerial;
    private DateTimeOffset nextLootSweep;
    private int creatureSerial;
    /// <summary>
    /// Fills in any regions missing below forty: passing three regions keeps them and adds
    /// Region(3) through Region(39); passing forty or more adds none, because the count is clamped
    /// at zero.
    /// </summary>
    public SharedCampaign(Region[] regions = null)
    { Regions = regions == null ? [..Enumerable.Range(0, 40).Select(i => new Region(i))] : [..regions, ..Enumerable.Range(regions.Length, System.Math.Max(0, 40 - regions.Length)).Select(i => new Region(i))];
        foreach(var region in Regions)
        {
            region.RefreshGmDecor();
            region.EnsureLocks();
        }
        // Every region gets the shared back-reference before any later refresh step runs.
        foreach(var region in Regions)
        {
            region.Shared=this;
            // These reads discard their values and remain only for whatever their property getters
            // do.
            _ = region.IgnarethHazards;
            _ = region.IceWalls;
            _ = region.IgnarethFirstKills;
            _ = region.IgnarethCache;
            // Loaded loot piles may carry no claim table, and later loot code writes into
            // ItemClaims directly.
            foreach(var pile in region.Loot) pile.ItemClaims??=new();
        }
        // Loot ids continue after the highest id seen among piles and the death-loot ids recorded
        // in creature and pile recovery traces; with nothing loaded the maximum defaults to 0, so
        // the first NextLootId returns 1.
        lootSerial=Math.Max(0,Regions.SelectMany(r=>r.Loot).Select(l=>l.Id)
            .Concat(Regions.SelectMany(r=>r.Mobs).SelectMany(m=>m.RecoveryTraces).Select(t=>t.DeathLootId))
            .Concat(Regions.SelectMany(r=>r.Loot).SelectMany(p=>p.RecoveryTraces).Select(t=>t.DeathLootId)).DefaultIfEmpty().Max());
        // Continue creature ids after the highest persisted id so new actors never reuse one.
        creatureSerial = Regions.SelectMany(r=>r.Mobs).Select(m=>m.Id).DefaultIfEmpty().Max();
        // The refresh passes run one kind at a time across all regions, so each pass sees every
        // region already handled by the passes before it.
        foreach(var region in Regions) region.RefreshAdventureEncounters();
        foreach(var region in Regions) region.RefreshUpdateNineContent();
        foreach(var region in Regions) region.RefreshUpdateTenContent();
        foreach(var region in Regions) region.RefreshIgnarethApproach();
        foreach(var mob in Regions.SelectMany(r => r.Mobs)) EncounterPressure.Refresh(mob);
        foreach(var region in Regions) region.RefreshWorldTheme();
        foreach(var region in Regions) region.RefreshRoostContent();
        foreach(var region in Regions) region.RefreshStillwaterContent();
        foreach(var region in Regions) region.RefreshPaleDescent();
        foreach(var region in Regions) region.RefreshNocturneEndgame();
        foreach(var region in Regions) region.RefreshFrostmerePopulation();
        HeraldResident.Ensure(Regions[0]);
        foreach(var region in Regions)
        {
            region.RefreshBossChronicle();
            region.EnsureWinterInscription();
            RecoverySettlements.Ensure(region);
            region.ApplyStaffResidents();
        }
        foreach(var creature in Regions.SelectMany(r => r.Mobs)) creature.RefreshNocturneProgression();
        // Each creature is repaired twice: once in its spawn region, flagged by whether it
        // currently sits there, and once in the region that hosts it.
        foreach(var host in Regions)
        foreach(var mob in host.Mobs)
        {
            Regions[mob.SpawnRegion].RepairTenthActor(mob, true, host.Depth == mob.SpawnRegion);
            host.RepairTenthActor(mob, false, true);
            mob.RefreshDungeonDurability();
        }
        // Miniboss durability is refreshed with all creatures from every region, not only the
        // region's own.
        var allCreatures = Regions.SelectMany(r => r.Mobs).ToArray();
        foreach(var region in Regions) region.RefreshMinibossDurability(allCreatures);
        foreach(var region in Regions) region.RefreshQuestSettings();
    }
    internal int NextLootId()=>++lootSerial;
    internal int NextCreatureId()=>++creatureSerial;
    public CampaignWorld Join(CharacterChoice choice, int seed=731)
    { var w=new CampaignWorld(choice,seed, regions:Regions){Shared=this}; Players.Add(w); w.FindOnlineLanding(); return w; }
    /// <summary>
    /// Party and trade upkeep runs before the tick, so stale invitations, rolls and trades are
    /// settled before any player advances.
    /// </summary>
    public void Advance(double seconds)
    {
        TickParties();
        TickTrades();
        var now=DateTimeOffset.UtcNow;
        if(now>=nextLootSweep)
        {
            LootLifetime.Sweep(Regions,now,Containers);
            nextLootSweep=now.AddSeconds(1);
        }
        // With nobody joined, only living creatures that are hurt or afflicted advance; the flag
        // tells recovery whether a living guard stands within one tile. Ownership and player
        // updates are skipped.
        if (Players.Count == 0)
        {
            foreach (var map in Regions)
                foreach (var creature in map.Mobs.Where(m => m.Alive && (m.Health < m.MaxHealth || CreatureRecovery.HasActiveAffliction(m))))
                    CreatureRecovery.AdvanceDeserted(creature, seconds, map.Guards.Any(guard => guard.Health > 0 && creature.DistanceTo(guard.Position) <= 1));
            return;
        }
        foreach(var map in Regions)
        foreach(var mob in map.Mobs)
        {
            // A creature keeps its owner only while that owner is joined, alive, on the same
            // depth, not staff-protected and the creature is actively pursuing, winding up,
            // casting or recovering.
            bool busy=owners.TryGetValue(mob,out var owner) && Players.Contains(owner) && owner.Depth==map.Depth && owner.Hero.Health>0 && !owner.StaffProtected && mob.State is Behavior.Pursuing or Behavior.WindingUp or Behavior.Casting or Behavior.Recovering;
            if(!busy)
            {
                // Otherwise the nearest eligible player on the creature's depth takes over;
                // failing that, the old owner if still eligible; then any living unprotected
                // player; and finally Players[0], which exists because the empty case returned
                // above.
                var next=Players.Where(p=>p.Depth==map.Depth&&p.Hero.Health>0&&!p.StaffProtected).OrderBy(p=>CampaignWorld.Distance(p.Position,mob.Position)).FirstOrDefault()
                    ?? (owner is not null && Players.Contains(owner) && !owner.StaffProtected && owner.Hero.Health>0 ? owner
                    : Players.FirstOrDefault(p=>!p.StaffProtected&&p.Hero.Health>0) ?? Players[0]);
                owners[mob]=next;
            }
        }
        // Iterates a snapshot, because a player's advance may change Players and a List cannot be
        // modified while it is enumerated.
        foreach(var player in Players.ToArray()) player.Advance(seconds);
    }
    /// <summary>
    /// Releases every creature a departing staff player owned and clears that creature's threat
    /// toward them; the next Advance hands it to another player.
    /// </summary>
    internal void ForgetGm(CampaignWorld gm)
    {
        foreach (var pair in owners.Where(p => p.Value == gm).ToArray())
        {
            CampaignWorld.ClearGmThreat(pair.Key);
            owners.Remove(pair.Key);
        }
    }
    internal bool Owns(CampaignWorld player, Creature mob) => owners.GetValueOrDefault(mob)==player;
    internal bool Occupied(CampaignWorld except, int depth, Tile tile)=>Players.Any(p=>p!=except&&p.Depth==depth&&p.Hero.Health>0&&p.Position==tile);
    internal bool PlayerAt(int depth, Tile tile)=>Players.Any(p=>p.Depth==depth&&p.Hero.Health>0&&p.Position==tile);
    internal void DoorChanged(int depth){ foreach(var player in Players.Where(p=>p.Depth==depth)) player.SharedDoorChanged(); }
    /// <summary>
    /// Adds the damage to this hero's running total for the creature, creating the creature's table
    /// on its first hit.
    /// </summary>
    internal void Contribution(CampaignWorld w, Creature mob, int damage)
    { if(!contributions.TryGetValue(mob.Id,out var hits)) contributions[mob.Id]=hits=new(); hits[w.Hero.Name]=hits.GetValueOrDefault(w.Hero.Name)+damage; }
    /// <summary>
    /// Gives the helper one contribution point on every creature that the supported ally has
    /// already hit, which can make a healer eligible for kill rewards.
    /// </summary>
    internal void Support(CampaignWorld helper, CampaignWorld ally)
    { foreach(var hits in contributions.Values.Where(h=>h.ContainsKey(ally.Hero.Name))) hits[helper.Hero.Name]=hits.GetValueOrDefault(helper.Hero.Name)+1; }
    internal Fellowship Party(CampaignWorld w)=>Parties.FirstOrDefault(g=>g.Members.Contains(w.Hero.Name));
    internal CampaignWorld Player(string name)=>Players.FirstOrDefault(p=>p.Hero.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Lists the invitees of this leader whose invitation has not expired, who are still joined and
    /// who have not joined any party meanwhile.
    /// </summary>
    public string[] PendingInvitations(CampaignWorld actor)=>invitations.Where(p=>p.Value.Leader==actor.Hero.Name&&p.Value.Until>DateTimeOffset.UtcNow&&Player(p.Key) is {} invited&&Party(invited)==null).Select(p=>p.Key).ToArray();
    internal void GroupMessage(Fellowship group, string text){ foreach(var n in group.Members) Player(n)?.ReceiveWorldMessage(text); }
    internal void TickParties()
    {
        // Invitations are dropped when expired or when either the invitee or the inviting leader
        // has left.
        foreach(var n in invitations.Where(p=>p.Value.Until<=DateTimeOffset.UtcNow||Player(p.Key)==null||Player(p.Value.Leader)==null).Select(p=>p.Key).ToArray()) invitations.Remove(n);
        foreach(var group in Parties.ToArray())
        {
            // Departed members are removed, and the same names are removed from the roll
            // electorates of this party so open rolls can still complete.
            group.Members.RemoveAll(n=>Player(n)==null);
            foreach(var r in Rolls.Where(r=>r.GroupId==group.Id)) r.Members=r.Members.Where(group.Members.Contains).ToArray();
            // A party left with one member dissolves; otherwise a missing leader is replaced by
            // the first remaining member.
            if(group.Members.Count<2) DissolveParty(group);
            else if(!group.Members.Contains(group.Leader)) group.Leader=group.Members[0];
        }
        // A roll ends when it times out or when every eligible member has voted.
        foreach(var roll in Rolls.ToArray()) if(roll.Until<=DateTimeOffset.UtcNow||roll.Members.All(roll.Votes.ContainsKey)) FinishRoll(roll);
        // Contributions are forgotten for ids that no longer match a living, damaged creature, so
        // a creature that heals to full health starts its tally again.
        foreach(var id in contributions.Keys.Where(id=>!Regions.Any(r=>r.Mobs.Any(m=>m.Id==id&&m.Alive&&m.Health<m.MaxHealth))).ToArray()) contributions.Remove(id);
    }
    /// <summary>
    /// Open rolls are settled immediately: members still in the party and online who had not passed
    /// become greed votes, everyone else passes. With one member left, that member wins every roll
    /// they had not passed on.
    /// </summary>
    private void DissolveParty(Fellowship group)
    {
        foreach(var roll in Rolls.Where(r=>r.GroupId==group.Id).ToArray())
        {
            var declined=roll.Votes.Where(v=>v.Value=="pass").Select(v=>v.Key).ToHashSet();
            roll.Votes.Clear();
            foreach(var n in roll.Members) roll.Votes[n]=group.Members.Contains(n)&&Player(n)!=null&&!declined.Contains(n)?"greed":"pass";
            FinishRoll(roll);
        }
        // The message goes out before the party is removed so the remaining members still receive
        // it.
        GroupMessage(group,"Your companions have departed. The fellowship disbands; new finds are yours alone.");
        Parties.Remove(group);
    }
    public void RefreshPartyMembership()=>TickParties();
    /// <summary>
    /// Handles one text party action and returns whether it succeeded; every failure sends the
    /// actor a message and returns false.
    /// </summary>
    internal bool PartyCommand(CampaignWorld actor, string action, string target)
    {
        bool Fail(string m){ actor.ReceiveWorldMessage(m); return false; }
        var group=Party(actor); var name=actor.Hero.Name;
        if(action=="invite")
        {
            if(actor.HiddenFromPlayers) return Fail("Become visible before inviting adventurers.");
            if(group!=null&&group.Leader!=name) return Fail("Only the leader may invite.");
            // Parties hold at most four members; a player with no party may always invite.
            if(group?.Members.Count>=4) return Fail("Your party already has four members.");
            var other=Player(target);
            // Targets on depth 21 are refused along with absent, hidden or self targets.
            if(other==null||other==actor||!other.VisibleTo(actor)||other.Depth==21) return Fail("That adventurer is unavailable.");
            if(Party(other)!=null) return Fail("That adventurer already belongs to a party.");
            if(invitations.TryGetValue(other.Hero.Name,out var pending)&&pending.Until>DateTimeOffset.UtcNow) return Fail(pending.Leader==name?"Invite Sent: wait for their response.":"That adventurer is considering another invitation.");
            // The invitation lasts sixty seconds and is keyed by the invitee, which is why a
            // second leader is refused while it is live.
            invitations[other.Hero.Name]=(name,DateTimeOffset.UtcNow.AddSeconds(60));
            other.ReceiveWorldMessage(name+" invites you to a party. Open Group to accept or decline.");
            actor.ReceiveWorldMessage("Invitation sent to "+other.Hero.Name+".");return true;
        }
        if(action=="cancel")
        {
            if(!invitations.TryGetValue(target,out var pending)||pending.Leader!=name)return Fail("There is no invitation from you to cancel.");
            invitations.Remove(target);return true;
        }
        if(action=="accept"||action=="decline")
        {
            // The invitation is removed whether it is accepted, declined or found expired, so it
            // can be answered only once.
            if(!invitations.Remove(name,out var inv)||inv.Until<DateTimeOffset.UtcNow)return Fail("That invitation has expired.");
            if(action=="decline")return true;
            // The accepting player must not be in another party, and the leader must still be
            // joined and visible to them.
            var leader=Player(inv.Leader); if(leader==null||!leader.VisibleTo(actor)||group!=null)return Fail("That party is unavailable.");
            group=Party(leader);
            // The leader may have handed over leadership or filled the party since inviting, so
            // both are checked again.
            if(group!=null&&(group.Leader!=leader.Hero.Name||group.Members.Count>=4)) return Fail("That party is full or its leader changed.");
            // The party is created only when the first invitation is accepted, with the leader as
            // its first member.
            if(group==null){group=new(){Leader=leader.Hero.Name,Members=[leader.Hero.Name]};Parties.Add(group);}
            group.Members.Add(name);GroupMessage(group,name+" joined the party.");return true;
        }
        if(group==null)return Fail("You are not in a party.");
        if(action is "loot-mode" or "coin-mode")
        {
            if(group.Leader!=name) return Fail("Only the fellowship leader may change the loot rules.");
            // Only the three listed loot rules and the two coin rules are accepted; anything else
            // fails.
            if(action=="loot-mode"){if(target is not("need-greed" or "round-robin" or "free-for-all")) return Fail("Choose a loot rule.");group.LootMode=target;}
            else{if(target is not("shared" or "collector")) return Fail("Choose a coin rule.");group.CoinMode=target;}
            // Changing rules does not touch claims or rolls already made on existing piles.
            GroupMessage(group,name+" changed the fellowship's "+(action=="loot-mode"?"loot rule to "+target.Replace('-',' '):"coins to "+(target=="shared"?"equal shares":"finder keeps"))+". Existing loot choices remain unchanged.");
            return true;
        }
        if(action=="leave"||action=="remove")
        {
            if(action=="remove"&&group.Leader!=name)return Fail("Only the leader may remove members.");
            var removing=action=="leave"?name:target;
            // Remove returns false for a name not in the party, which also covers a leader
            // removing a non-member.
            if(!group.Members.Remove(removing))return Fail("Choose a party member.");
            foreach(var r in Rolls.Where(r=>r.GroupId==group.Id)) r.Members=r.Members.Where(n=>n!=removing).ToArray();
            GroupMessage(group,removing+" left the party.");Player(removing)?.ReceiveWorldMessage("You left the party.");
            // A departing leader hands over to the first remaining member before the size check,
            // so a dissolving party still has a leader set.
            if(removing==group.Leader&&group.Members.Count>0)group.Leader=group.Members[0];
            if(group.Members.Count<2)DissolveParty(group);return true;
        }
        // Leadership passes only from the current leader to a name already in the party.
        if(action=="leader"&&group.Leader==name&&group.Members.Contains(target)){group.Leader=target;GroupMessage(group,target+" now leads the party.");return true;}
        return Fail("That party action is unavailable.");
    }
    /// <summary>
    /// Builds the actor's party view: members the actor cannot see are left out, a hidden leader is
    /// shown as an empty name, and rolls include those the actor votes in plus every roll of their
    /// current party.
    /// </summary>
    public PartyView ViewParty(CampaignWorld actor)
    {
        var group=Party(actor);
        var invite=invitations.TryGetValue(actor.Hero.Name,out var inv)&&inv.Until>DateTimeOffset.UtcNow?inv.Leader:"";
        var members=group?.Members.Select(Player).OfType<CampaignWorld>().Where(p=>p==actor||p.VisibleTo(actor)).Select(p=>new PartyMember(p.Hero.Name,p.Hero.Class,p.Hero.Level,p.Hero.Health,p.Hero.MaxHealth,(int)p.Hero.Mana,p.Hero.MaxMana,(int)p.Hero.Endurance,p.Hero.MaxEndurance,p.Depth,p.Position)).ToArray()??[];
        var visibleLeader=group!=null&&Player(group.Leader) is {}leader&&(leader.VisibleTo(actor)||leader==actor)?group.Leader:"";
        return new PartyView(visibleLeader,invite,members,[..Rolls.Where(r=>r.Members.Contains(actor.Hero.Name)||(group!=null&&r.GroupId==group.Id)).Select(r=>new PartyLootRoll(r.Id,r.Item,r.Until,r.Votes.GetValueOrDefault(actor.Hero.Name)??"",CanNeed(actor,r.Item),r.Members.Contains(actor.Hero.Name)))],group?.Id??"",PendingInvitations(actor),group?.LootMode??"need-greed",group?.CoinMode??"shared");
    }
    /// <summary>
    /// An item can be needed only if the hero meets its minimum level and its class list is null or
    /// includes the hero's class.
    /// </summary>
    private static bool CanNeed(CampaignWorld w,string id){var item=Catalog.Items[id];return w.Hero.Level>=item.MinimumLevel&&(item.Classes==null||item.Classes.Contains(w.Hero.Class));}
    internal bool Vote(CampaignWorld w,string id,string vote)
    {
        // Votes count only on live rolls that list this hero as a voter.
        var roll=Rolls.FirstOrDefault(r=>r.Id==id&&r.Members.Contains(w.Hero.Name)&&r.Until>DateTimeOffset.UtcNow);
        // Each member votes once and cannot change it; need is refused when the hero cannot use
        // the item.
        if(roll==null||roll.Votes.ContainsKey(w.Hero.Name)||vote is not("need"or"greed"or"pass")||vote=="need"&&!CanNeed(w,roll.Item))return false;
        roll.Votes[w.Hero.Name]=vote;return true;
    }
    /// <summary>
    /// Removes the roll first, then does nothing more if the pile or item is already gone. Need
    /// votes win over greed; with neither, the item's claim is cleared and anyone may take it.
    /// </summary>
    private void FinishRoll(FellowshipRoll roll)
    {
        var pile=Regions[roll.Depth].Loot.FirstOrDefault(p=>p.Id==roll.Pile);Rolls.Remove(roll);if(pile==null||!pile.Items.ContainsKey(roll.Item))return;
        var needers=roll.Members.Where(n=>Player(n)!=null&&roll.Votes.GetValueOrDefault(n)=="need").ToArray();if(needers.Length==0)needers=roll.Members.Where(n=>Player(n)!=null&&roll.Votes.GetValueOrDefault(n)=="greed").ToArray();
        if(needers.Length==0){pile.ItemClaims.Remove(roll.Item);return;}
        // The winner is drawn uniformly among the top voters, and the claim reserves the item for
        // them for two minutes.
        var winner=needers[Random.Shared.Next(needers.Length)];pile.ItemClaims[roll.Item]=winner;pile.ClaimsUntil=DateTimeOffset.UtcNow.AddMinutes(2);
        var w=Player(winner);
        // A winner on the same depth within eight tiles whose bag has room gets the item at once;
        // otherwise it stays reserved on the ground.
        if(w.Depth==roll.Depth&&CampaignWorld.Distance(w.Position,pile.Position)<=8&&Adventurer.Fits(w.Hero.Bag,roll.Item,1,w.Hero.BagCapacity))
        {
            RecoveryProvenance.TakenByPlayer(pile,roll.Depth,roll.Item,1);
            Adventurer.Remove(pile.Items,roll.Item,1);Adventurer.Add(w.Hero.Bag,roll.Item,1);pile.ItemClaims.Remove(roll.Item);
            w.RecordLoot(roll.Item,1,"wins and loots",roll.Members);
        }
        else
        {
            var text=LootJournal.Format(winner,roll.Item,1,"wins")+" Reserved on the ground for two minutes; not yet collected.";
            foreach(var n in roll.Members.Select(Player).OfType<CampaignWorld>())
            {
                // When the winner is hidden, only the winner is told.
                if(!w.HiddenFromPlayers||n==w) n.ReceiveWorldMessage(text);
            }
        }
    }
    /// <summary>
    /// Trading requires both players joined, distinct, visible, alive, out of combat, on one depth,
    /// within two tiles and each in the other's visible set.
    /// </summary>
    private bool TradeNearby(CampaignWorld a, CampaignWorld b)=>Players.Contains(a)&&Players.Contains(b)&&a!=b&&!a.HiddenFromPlayers&&!b.HiddenFromPlayers&&a.Hero.Health>0&&b.Hero.Health>0&&!a.InCombat&&!b.InCombat&&a.Depth==b.Depth&&CampaignWorld.Distance(a.Position,b.Position)<=2&&a.Visible.Contains(b.Position)&&b.Visible.Contains(a.Position);
    /// <summary>
    /// Shares a kill with the killer's party and returns true when it did; with no party the
    /// creature's contributions are cleared and false is returned. Only members on the same depth,
    /// alive and within eight tiles of the pile share.
    /// </summary>
    internal bool AwardParty(CampaignWorld killer, Creature mob, GroundLoot pile, int depth)
    {
        var group=Party(killer); if(group==null){contributions.Remove(mob.Id);return false;}
        var hits=contributions.GetValueOrDefault(mob.Id)??[];
        var members=group.Members.Select(Player).OfType<CampaignWorld>().Where(p=>p.Depth==depth&&p.Hero.Health>0&&CampaignWorld.Distance(p.Position,pile.Position)<=8).ToArray();
        if(members.Length==0) return false;
        var highest = members.Max(p => p.Hero.Level);
        // Experience goes only to contributors within five levels of the highest nearby member.
        var active=members.Where(p=>hits.ContainsKey(p.Hero.Name)&&p.Hero.Level>=highest-5).ToArray(); // level-eligible contributors
        foreach(var m in active)
        {
            // Each share is the kill experience times a 15% bonus per extra sharer, split evenly,
            // at least 1: a base of 100 with three sharers gives 100 × 1.3 / 3 = 43 each.
            int gain=Math.Max(1,(int)(ProgressionPacing.KillExperience(mob,m.Hero.Level)*(1+.15*(active.Length-1))/Math.Max(1,active.Length)));
            m.Hero.GainExperience(gain);m.RecordPartyKill(mob,depth);m.ReceiveWorldMessage(mob.Name+" defeated. Party share: "+gain+" XP.");
        }
        // In shared coin mode the pile's coins are split with the remainder going to the first
        // members: 10 coins among three gives 4, 3 and 3. Non-contributors present also receive a
        // share.
        if(group.CoinMode=="shared"){long coins=pile.Coins;pile.Coins=0;pile.PartyCoinsShared=coins;for(int i=0;i<members.Length;i++){long share=coins/members.Length+(i<coins%members.Length?1:0);members[i].Hero.Coins+=share;if(coins>0)members[i].ReceiveWorldMessage("Party coins: "+Money.Format(coins)+" shared automatically. Your share: "+Money.Format(share)+".");}}
        pile.ClaimsUntil=DateTimeOffset.UtcNow.AddMinutes(2);
        foreach(var item in pile.Items.Keys.ToArray())
        {
            // In need-greed mode only rare non-material items are rolled; other items fall through
            // to the turn-based claims below, as in round-robin.
            if(group.LootMode=="need-greed"&&Catalog.Items[item].Rare&&Catalog.Items[item].Slot!="Material")
            {
                var roll=new FellowshipRoll{GroupId=group.Id,Depth=depth,Pile=pile.Id,Item=item,Members=members.Select(p=>p.Hero.Name).ToArray(),Until=DateTimeOffset.UtcNow.AddSeconds(45)};
                // The "@roll" claim marks the item as reserved while the roll is open.
                Rolls.Add(roll);pile.ItemClaims[item]="@roll";
                GroupMessage(group,"Roll for "+Catalog.Items[item].Name+" — click the red LOOT tab above the world, then Need / Greed / Pass (45 seconds).");
            }
            else if(group.LootMode!="free-for-all") pile.ItemClaims[item]=members[group.LootTurn++%members.Length].Hero.Name;
        }
        // Contributions are cleared only once the kill has been shared; the early return above
        // keeps them.
        contributions.Remove(mob.Id);return true;
    }
    private PlayerTrade TradeFor(CampaignWorld w) => trades.FirstOrDefault(t => t.A == w || t.B == w);
    /// <summary>
    /// Summarises coins, bag capacity and bag contents in key order, so any change to a player's
    /// belongings changes the string.
    /// </summary>
    private static string TradeFingerprint(CampaignWorld w)
        => w.Hero.Coins + "/" + w.Hero.BagCapacity + "/" + string.Join(';',
            w.Hero.Bag.OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value));
    /// <summary>
    /// Cancels trades whose players are no longer eligible or whose time has run out. When either
    /// player's belongings changed, offers are cut down to what each still holds and acceptance is
    /// reset.
    /// </summary>
    internal void TickTrades()
    {
        foreach (var t in trades.ToArray())
        {
            if (!TradeNearby(t.A, t.B) || DateTimeOffset.UtcNow >= t.Until) { EndTrade(t, "Trade cancelled. Your belongings remain with you."); continue; }
            if (t.FingerprintA != TradeFingerprint(t.A) || t.FingerprintB != TradeFingerprint(t.B))
            {
                foreach (var (player, offer) in new[] { (t.A, t.ItemsA), (t.B, t.ItemsB) })
                    foreach (var id in offer.Keys.ToArray())
                    { offer[id] = Math.Min(offer[id], player.Hero.Bag.GetValueOrDefault(id)); if (offer[id] <= 0) offer.Remove(id); }
                t.CoinsA = Math.Min(t.CoinsA, t.A.Hero.Coins);
                t.CoinsB = Math.Min(t.CoinsB, t.B.Hero.Coins);
                ResetTrade(t);
            }
        }
    }
    private void EndTrade(PlayerTrade t, string message) { trades.Remove(t); t.A.ReceiveWorldMessage(message); t.B.ReceiveWorldMessage(message); }
    public void CancelPlayerTrade(CampaignWorld w) { if (TradeFor(w) is { } t) EndTrade(t, "Trade cancelled. Your belongings remain with you."); }
    /// <summary>
    /// Shows the trade from the viewer's side: the partner's name, then the viewer's items before
    /// the partner's, and likewise for coins and acceptance.
    /// </summary>
    public TradeView ViewTrade(CampaignWorld w)
    {
        TickTrades();
        var t = TradeFor(w);
        if (t == null) return null;
        bool side = t.A == w;
        return new(t.Id, t.Revision, (side ? t.B : t.A).Hero.Name,
            new(side ? t.ItemsA : t.ItemsB), new(side ? t.ItemsB : t.ItemsA),
            side ? t.CoinsA : t.CoinsB, side ? t.CoinsB : t.CoinsA,
            side ? t.AcceptedA : t.AcceptedB, side ? t.AcceptedB : t.AcceptedA, t.Until);
    }
    internal bool StartTrade(CampaignWorld w, string target, string item, int count, long coins = 0)
    {
        bool Fail(string text) { w.ReceiveWorldMessage(text); return false; }
        TickTrades();
        var o = Player(target);
        // The trade can start with only coins, because an empty item id skips the item check.
        if (o == null || !TradeNearby(w, o)) return Fail("Trade with a visible adventurer within two squares, outside combat.");
        if (TradeFor(w) != null || TradeFor(o) != null) return Fail("One of you already has a trade open.");
        // Bag-slot items cannot be traded, and the count must be positive and held in the bag.
        if (item.Length > 0 && !ValidTradeItem(w, item, count)) return Fail("Offer an available item from your pack. Backpacks cannot be traded.");
        if (coins < 0 || coins > w.Hero.Coins) return Fail("You do not have that many coins.");
        var t = new PlayerTrade { A = w, B = o, CoinsA = coins };
        if (item.Length > 0) t.ItemsA[item] = count;
        ResetTrade(t);
        trades.Add(t);
        o.ReceiveWorldMessage(w.Hero.Name + " offers to trade. Review the offer before accepting.");
        return true;
    }
    private static bool ValidTradeItem(CampaignWorld w, string item, int count)
        => count > 0 && Catalog.Items.TryGetValue(item, out var catalogued) && catalogued.Slot != "Bag" && w.Hero.Bag.GetValueOrDefault(item) >= count;
    /// <summary>
    /// Changes one side of a trade. The caller's id and revision must match the current ones, so an
    /// edit based on a stale view is refused; the money flag sets coins, a zero count withdraws an
    /// item, and any other count sets it.
    /// </summary>
    internal bool ChangeTrade(CampaignWorld w, string id, int revision, string item, int count, long coins, bool money)
    {
        bool Fail(string text) { w.ReceiveWorldMessage(text); return false; }
        TickTrades();
        var t = TradeFor(w);
        if (t == null || t.Id != id || t.Revision != revision) return Fail("The trade changed. Review the current offer.");
        bool side = t.A == w;
        var offer = side ? t.ItemsA : t.ItemsB;
        if (money)
        {
            if (coins < 0 || coins > w.Hero.Coins) return Fail("You do not have that many coins.");
            if (side) t.CoinsA = coins; else t.CoinsB = coins;
        }
        else if (count == 0) offer.Remove(item);
        else
        {
            if (!ValidTradeItem(w, item, count)) return Fail("That item or quantity is no longer available in your pack.");
            // An offer may list at most eight distinct items; changing an existing item's count is
            // allowed at the limit.
            if (!offer.ContainsKey(item) && offer.Count >= 8) return Fail("Offer at most eight different items per trade.");
            offer[item] = count;
        }
        ResetTrade(t);
        return true;
    }
    /// <summary>
    /// Adds coins on top of what is already offered, capped by the coins not yet committed, and
    /// passes the same revision because nothing has changed since the check.
    /// </summary>
    internal bool AddTradeMoney(CampaignWorld w, string id, int revision, long amount)
    {
        TickTrades();
        var t=TradeFor(w);
        if(t==null||t.Id!=id||t.Revision!=revision){ w.ReceiveWorldMessage("The trade changed. Review the current offer."); return false; }
        long committed=t.A==w?t.CoinsA:t.CoinsB;
        if(amount<=0||amount>w.Hero.Coins-committed){ w.ReceiveWorldMessage("You do not have that many unoffered coins."); return false; }
        return ChangeTrade(w,id,revision,"",0,committed+amount,true);
    }
    /// <summary>
    /// Every change clears both acceptances and bumps the revision, so both players must confirm
    /// the exact offer again; the fresh fingerprints stop TickTrades from treating this edit as an
    /// outside change.
    /// </summary>
    private void ResetTrade(PlayerTrade t)
    {
        t.AcceptedA = t.AcceptedB = false;
        ++t.Revision;
        t.FingerprintA = TradeFingerprint(t.A);
        t.FingerprintB = TradeFingerprint(t.B);
    }
    internal bool ConfirmTrade(CampaignWorld w, string id, int revision)
    {
        bool Fail(string text) { w.ReceiveWorldMessage(text); return false; }
        TickTrades();
        var t = TradeFor(w);
        if (t == null || t.Id != id || t.Revision != revision) return Fail("The trade changed. Review and confirm the current offer.");
        // An exchange where neither side offers anything cannot be accepted.
        if (t.ItemsA.Count + t.ItemsB.Count == 0 && t.CoinsA == 0 && t.CoinsB == 0) return Fail("Add an item or coins before accepting.");
        if (t.A == w) t.AcceptedA = true; else t.AcceptedB = true;
        // The first acceptance only records itself; the exchange runs when the second one arrives.
        if (!t.AcceptedA || !t.AcceptedB) return true;

        // Settle against copies of both packs so nothing changes unless the whole exchange fits.
        var bagA = new Dictionary<string, int>(t.A.Hero.Bag);
        var bagB = new Dictionary<string, int>(t.B.Hero.Bag);
        // The exchange fails if either side lacks the offered items or coins, a bag would exceed
        // its capacity, an item count would pass int.MaxValue, or a coin total would pass
        // long.MaxValue. The coin checks are rearranged so they cannot overflow themselves.
        if (!Remove(bagA, t.ItemsA) || !Remove(bagB, t.ItemsB)
            || !Add(bagA, t.ItemsB) || !Add(bagB, t.ItemsA)
            || Adventurer.UsedSlots(bagA) > t.A.Hero.BagCapacity || Adventurer.UsedSlots(bagB) > t.B.Hero.BagCapacity
            || t.A.Hero.Coins < t.CoinsA || t.B.Hero.Coins < t.CoinsB
            || t.A.Hero.Coins - t.CoinsA > long.MaxValue - t.CoinsB
            || t.B.Hero.Coins - t.CoinsB > long.MaxValue - t.CoinsA)
        {
            ResetTrade(t);
            t.A.ReceiveWorldMessage("Trade cannot complete: check pack space and available belongings.");
            t.B.ReceiveWorldMessage("Trade cannot complete: check pack space and available belongings.");
            return false;
        }
        // Bags are refilled in place from the settled copies, keeping the heroes' own dictionary
        // objects.
        t.A.Hero.Bag.Clear(); foreach (var p in bagA) t.A.Hero.Bag.Add(p.Key, p.Value);
        t.B.Hero.Bag.Clear(); foreach (var p in bagB) t.B.Hero.Bag.Add(p.Key, p.Value);
        t.A.Hero.Coins = t.A.Hero.Coins - t.CoinsA + t.CoinsB;
        t.B.Hero.Coins = t.B.Hero.Coins - t.CoinsB + t.CoinsA;
        var a = t.A == w ? t.A : t.B;
        var b = t.A == w ? t.B : t.A;
        // The completion message names the confirming player first.
        EndTrade(t, "Trade completed with " + a.Hero.Name + " and " + b.Hero.Name + ".");
        return true;
    }
    /// <summary>
    /// Takes every offered count out of the bag, failing at the first shortfall; the bag may
    /// already be partly changed by then, which is why ConfirmTrade passes a copy.
    /// </summary>
    internal static bool Remove(Dictionary<string, int> bag, Dictionary<string, int> offer)
    {
        foreach (var (id, count) in offer)
        {
            if (bag.GetValueOrDefault(id) < count) return false;
            Adventurer.Remove(bag, id, count);
        }
        return true;
    }
    internal static bool Add(Dictionary<string, int> bag, Dictionary<string, int> offer)
    {
        foreach (var (id, count) in offer)
        {
            // Fails before an addition would take a count past int.MaxValue.
            if (bag.GetValueOrDefault(id) > int.MaxValue - count) return false;
            Adventurer.Add(bag, id, count);
        }
        return true;
    }
    public event Action<CampaignWorld> PublicHostileCombat;
    /// <summary>
    /// Raising the event with no subscribers does nothing.
    /// </summary>
    internal void ReportHostileCombat(CampaignWorld player) { PublicHostileCombat?.Invoke(player); }
}
