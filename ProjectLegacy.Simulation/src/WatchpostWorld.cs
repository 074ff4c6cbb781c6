/*
 * Simulates a small tile-based run in fixed 0.05-second ticks on a 24×18 grid, with a player, one
 * sentinel enemy, a gate, a secret door, two caches and droppable loot packs. Public Try methods
 * check a command, start a timed action through Begin and log a message. Advance then counts that
 * action down and resolves searches, interactions and warmed spells when it reaches zero, before
 * running the sentinel's state machine. Player and sentinel share one pace, TurnSeconds, which
 * sets action length, enemy step interval, attack wind-up and regeneration. Distance is Chebyshev,
 * routes come from Pathfinding, and Visible and Explored are refreshed after every tick and every
 * walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectLegacy.Simulation;

public sealed class WatchpostWorld
{
    /// <summary>
    /// Width and Height bound the grid, but InBounds also treats the outer ring of tiles as wall.
    /// </summary>
    public const double TickSeconds = .05; public const int Width = 24, Height = 18;
    /// <summary>
    /// Spawn and Camp are the same tile, so Revive returns the player to the starting square.
    /// </summary>
    public static readonly Tile Camp = new(4, 10), Spawn = Camp, EnemyHome = new(19, 8), Gate = new(11, 9), SecretDoor = new(5, 5), Cache = new(20, 6), HiddenCache = new(5, 3);
    /// <summary>
    /// accumulator holds leftover time below one tick, enemyClock counts toward the sentinel's next
    /// step, and lostTime counts how long a pursuing sentinel has gone without sight of the player.
    /// </summary>
    private double accumulator, enemyClock, lostTime;
    /// <summary>
    /// The pack chosen in TryInteract; ResolveInteraction removes it by reference, so a pile
    /// already taken is not paid out twice.
    /// </summary>
    private LootPile? pendingPile;
    /// <summary>
    /// Holds the spell being warmed, then the spell being released by TryCast.
    /// </summary>
    private Spell pendingSpell;
    /// <summary>
    /// Latches so the draft hint near the secret door is logged at most once.
    /// </summary>
    private bool noticedDraft;
    public List<LootPile> Loot { get; } = [];
    public int Gold { get; private set; }
    public bool VaultOpened { get; private set; }
    public bool HiddenCacheOpened { get; private set; }
    public bool ExpeditionComplete { get; private set; }
    public bool HasSigil => Bag.Contains("Watchpost sigil");
    /// <summary>
    /// One of "loot", "camp", "vault", "archive", "gate" or empty. Begin clears it, so callers set
    /// it after calling Begin.
    /// </summary>
    private string pendingInteraction = "";
    public bool TrySearch() { if (!Ready) return Fail("Wait until ready to search."); Begin(PlayerAction.Searching); Log("You study the stonework and listen for hollow spaces..."); return true; }
    /// <summary>
    /// The range check uses the player's position when the search finishes, not when it began.
    /// </summary>
    private void ResolveSearch() { if (!SecretOpen && Distance(Player.Position, SecretDoor) <= 2) { SecretOpen = true; Log("A loose keystone opens a forgotten archive passage to the north."); } else Log("You find no new passage nearby."); }
    public bool TryInteract()
    {
        if (!Ready) return Fail("Wait until ready to interact.");
        var pile = Loot.FirstOrDefault(p => Distance(p.Position, Player.Position) <= 1);
        // Priority is loot, camp, vault, archive, gate. An opened vault or archive drops out, so a
        // gate beside it can still be used.
        var what = pile is not null ? "loot" : Distance(Player.Position, Camp) <= 1 ? "camp" : Distance(Player.Position, Cache) <= 1 && !VaultOpened ? "vault" : Distance(Player.Position, HiddenCache) <= 1 && !HiddenCacheOpened ? "archive" : Distance(Player.Position, Gate) <= 1 ? "gate" : "";
        if (what == "") return Fail("Nothing to use nearby. Approach a camp, gate, cache, or dropped pack.");
        if (what == "vault" && EnemyHealth > 0) return Fail("The vault's seal holds while the sentinel lives.");
        // Checked again in ResolveInteraction, because the sentinel can step onto the gate while
        // the action runs.
        if (what == "gate" && (Player.Position == Gate || EnemyPosition == Gate)) return Fail("Step off the gate before closing it.");
        // Begin comes first because it resets pendingInteraction.
        Begin(PlayerAction.Interacting); pendingInteraction = what; pendingPile = pile;
        Log(what == "camp" ? "Resting at the wayfarer's camp..." : "You reach for the nearby object...");
        return true;
    }
    private void ResolveInteraction()
    {
        // Consumed and cleared so one resolution cannot run twice.
        var what = pendingInteraction; pendingInteraction = "";
        switch (what)
        {
            case "loot": if (pendingPile is not null && Loot.Remove(pendingPile)) { Bag.AddRange(pendingPile.Items); Gold += pendingPile.Coins; Log($"Recovered {pendingPile.Label}: {pendingPile.Items.Count} items, {pendingPile.Coins} coins."); } pendingPile = null; break;
            // Camp refills all three pools to 100 on every visit. Only the first visit with the
            // sigil completes the expedition.
            case "camp": PlayerHealth = 100; Mana = 100; Endurance = 100; if (HasSigil && !ExpeditionComplete) { ExpeditionComplete = true; Log("Expedition complete! The watchpost sigil is safe at camp."); } else Log("Camp restores your health, mana and endurance."); break;
            case "gate": if (Player.Position != Gate && EnemyPosition != Gate) { GateOpen = !GateOpen; Log(GateOpen ? "The iron gate swings open." : "The iron gate closes."); } else Log("The occupied gate cannot close."); break;
            case "vault": if (!VaultOpened) { VaultOpened = true; Bag.Add("Watchpost sigil"); Gold += 30; Log("You recover the watchpost sigil and 30 coins. Return to camp."); } break;
            case "archive": if (!HiddenCacheOpened) { HiddenCacheOpened = true; Bag.Add("Copper ward ring"); Bag.Add("Mana tonic"); Gold += 12; Log("Archive cache: copper ward ring, mana tonic, and 12 coins."); } break;
        }
    }
    private void DropPack()
    {
        // Bag contents and every equipped item are merged into one pile at the death tile together
        // with all coins, which leaves the bag, gear and gold empty.
        var pile = new List<string>(Bag); pile.AddRange(Gear.Values.OfType<string>()); Loot.Add(new(Player.Position, pile, Gold, "Lost pack")); Bag.Clear(); Gold = 0;
        foreach (var key in Gear.Keys.ToList()) Gear[key] = null;
        // Clears every pending action, spell, queued move and timer so nothing resolves while the
        // player is down.
        PreparedSpell = null; Action = PlayerAction.Ready; ActionRemaining = 0; Player.Cancel(); CancelMoveSelection(); pendingInteraction = ""; pendingPile = null; WardRemaining = 0; MeleeFlash = 0;
        Log("You have fallen. Your items and coins remain in a recoverable pack.");
    }
    public bool Revive()
    {
        if (PlayerHealth > 0) return Fail("You are still alive. Rest at camp instead.");
        // The player returns with 70 mana, not 100. A living sentinel is sent home and its clocks
        // reset, and the dropped pack stays where it fell.
        Player.Relocate(Camp); PlayerHealth = 100; Mana = 70; Endurance = 100; CancelMoveSelection(); if (EnemyHealth > 0) EnemyState = EnemyState.Returning; enemyClock = 0; lostTime = 0; UpdateVision();
        Log("You return at camp. Recover the marked pack to reclaim your gear."); return true;
    }
    public Movement Player { get; }
    public double TurnSeconds { get; private set; }
    /// <summary>
    /// Derived from elapsed time, so it jumps when the pace changes. Example: Elapsed 5.0 at 2.5 s
    /// gives turn 3.
    /// </summary>
    public long TurnNumber => (long)(Elapsed / TurnSeconds) + 1;
    public double Elapsed { get; private set; }
    public int PlayerHealth { get; private set; } = 100;
    public int EnemyHealth { get; private set; } = 100;
    public double Mana { get; private set; } = 100;
    public double Endurance { get; private set; } = 100;
    public PlayerAction Action { get; private set; } = PlayerAction.Ready;
    public double ActionRemaining { get; private set; }
    /// <summary>
    /// The 1e-8 tolerance absorbs floating error left by repeatedly subtracting 0.05.
    /// </summary>
    public bool Ready => PlayerHealth > 0 && ActionRemaining <= 1e-8;
    public Spell? PreparedSpell { get; private set; }
    public Spell? WarmingSpell => Action == PlayerAction.Warming ? pendingSpell : null;
    /// <summary>
    /// WarmSerial and BumpSerial only increase, once per warm and once per collision, so a change
    /// in value marks a new event.
    /// </summary>
    public int WarmSerial { get; private set; }
    public double WardRemaining { get; private set; }
    public EnemyState EnemyState { get; private set; } = EnemyState.Idle;
    public Tile AttackTile { get; private set; }
    /// <summary>
    /// attackTimer also runs during Recovering, but this property exposes it only during wind-up.
    /// </summary>
    public double AttackRemaining => EnemyState == EnemyState.WindingUp ? attackTimer : 0;
    private double attackTimer;
    public double SpellFlash { get; private set; }
    public Spell EffectSpell { get; private set; }
    public Tile EffectOrigin { get; private set; }
    public Tile EffectTarget { get; private set; }
    public double MeleeFlash { get; private set; }
    public int BumpSerial { get; private set; }
    public string LastMessage { get; private set; } = "";
    public List<string> Messages { get; } = [];
    public List<string> Bag { get; } = ["Oak wand", "Padded robe", "Mana tonic", "Iron sword", "Kite shield", "Cloth hood", "Leather gloves", "Travel boots"];
    /// <summary>
    /// Gear always holds these seven slot keys; null means the slot is empty.
    /// </summary>
    public Dictionary<string, string?> Gear { get; } = new() { ["Main hand"] = "Apprentice staff", ["Off hand"] = "Blue focus", ["Head"] = null, ["Chest"] = "Travel robe", ["Hands"] = null, ["Feet"] = null, ["Ring"] = null };
    public bool GateOpen { get; private set; }
    public bool SecretOpen { get; private set; }
    public Tile EnemyPosition { get; private set; } = EnemyHome;
    public HashSet<Tile> Visible { get; } = [];
    public HashSet<Tile> Explored { get; } = [];
    public WatchpostWorld(double turnSeconds = 2.5)
    {
        // Accepts the same three paces as TrySetPace.
        if (turnSeconds is not 2.0 and not 2.5 and not 3.0) throw new ArgumentOutOfRangeException(nameof(turnSeconds));
        TurnSeconds = turnSeconds;
        // The player may enter open tiles, except the tile of a living sentinel.
        Player = new(Spawn, tile => IsOpen(tile) && (EnemyHealth == 0 || tile != EnemyPosition), turnSeconds);
        Log("Find the watchpost sigil in the eastern vault. Bring it back to camp.");
        UpdateVision();
    }
    public bool TrySetPace(double seconds)
    {
        if (seconds is not 2.0 and not 2.5 and not 3.0) return Fail("Choose 2, 2.5 or 3 seconds.");
        // Pace changes only while ready and with the sentinel Idle or Dead, so no wind-up or chase
        // is mid-turn.
        if (!Ready || EnemyState is not EnemyState.Idle and not EnemyState.Dead) return Fail("Change pace when ready and out of combat.");
        // enemyClock restarts so the sentinel's next step is measured at the new pace.
        TurnSeconds = seconds; Player.SetPace(seconds); enemyClock = 0;
        Log($"Action pace: {seconds:0.0} seconds. Enemies use the same pace."); return true;
    }
    public void Advance(double seconds)
    {
        // Runs whole ticks and carries the remainder. Example: Advance(0.12) runs two ticks and
        // leaves 0.02 for the next call. The 1e-9 slack lets sums that fall just short of 0.05
        // still count.
        if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        accumulator += seconds;
        while (accumulator + 1e-9 >= TickSeconds)
        {
            accumulator -= TickSeconds; Elapsed += TickSeconds;
            // Order per tick: movement progress, player timers, any confirmed move once ready,
            // then the sentinel. While the player is down only the spell flash and vision update.
            if (PlayerHealth > 0) { Player.Advance(TickSeconds); TickPlayer(); if (Ready && MoveConfirmed) ExecuteSelectedMove(); TickEnemy(); }
            SpellFlash = Math.Max(0, SpellFlash - TickSeconds); UpdateVision();
        }
    }
    /// <summary>
    /// Walks the grid from the centre of the start tile to the target. nextX and nextY are the
    /// fractions of the segment at which the next column or row boundary is crossed. Example (0,0)
    /// to (2,1): deltaX 0.5, deltaY 1, start 0.25 and 0.5, giving (1,0), (1,1), (2,1).
    /// </summary>
    public bool HasSight(Tile from, Tile to, bool allowWallTarget = false)
    {
        int dx = to.X - from.X, dy = to.Y - from.Y, sx = Math.Sign(dx), sy = Math.Sign(dy);
        // A zero axis gets an infinite step, so the walk never moves along it.
        double deltaX = dx == 0 ? double.PositiveInfinity : 1d / Math.Abs(dx), deltaY = dy == 0 ? double.PositiveInfinity : 1d / Math.Abs(dy);
        double nextX = deltaX / 2, nextY = deltaY / 2; var tile = from;
        while (tile != to)
        {
            // When the line passes exactly through a corner, both side tiles must be open before
            // stepping diagonally, so sight cannot slip between two touching walls.
            if (Math.Abs(nextX - nextY) < 1e-9) { if (!IsOpen(tile with { X = tile.X + sx }) || !IsOpen(tile with { Y = tile.Y + sy })) return false; tile = new(tile.X + sx, tile.Y + sy); nextX += deltaX; nextY += deltaY; }
            else if (nextX < nextY) { tile = tile with { X = tile.X + sx }; nextX += deltaX; }
            else { tile = tile with { Y = tile.Y + sy }; nextY += deltaY; }
            // Each entered tile must be open. With allowWallTarget the final tile may be a wall,
            // which lets walls themselves be seen.
            if (!IsOpen(tile) && !(allowWallTarget && tile == to)) return false;
        }
        return true;
    }
    private void UpdateVision()
    {
        Visible.Clear();
        // Scans a 9-wide, 7-tall window around the player, clipped to the grid. Explored is never
        // cleared here, so it keeps every tile ever seen.
        for (int y = Player.Position.Y - 3; y <= Player.Position.Y + 3; y++)
        for (int x = Player.Position.X - 4; x <= Player.Position.X + 4; x++)
        {
            var tile = new Tile(x, y);
            if (x >= 0 && y >= 0 && x < Width && y < Height && HasSight(Player.Position, tile, true)) { Visible.Add(tile); Explored.Add(tile); }
        }
        if (!noticedDraft && !SecretOpen && Visible.Contains(SecretDoor) && Distance(Player.Position, SecretDoor) <= 2) { noticedDraft = true; Log("A cool draft slips through cracked northern stonework. Search [F]?"); }
    }
    private void TickEnemy()
    {
        // EnemyState is forced to Dead on every tick while health is zero.
        if (EnemyHealth == 0) { EnemyState = EnemyState.Dead; return; }
        int distance = Distance(EnemyPosition, Player.Position);
        // A wind-up lasts one TurnSeconds and then strikes. The early return keeps the sentinel in
        // place while winding up.
        if (EnemyState == EnemyState.WindingUp) { attackTimer -= TickSeconds; if (attackTimer <= 1e-8) ResolveEnemyHit(); return; }
        // Recovery also lasts one turn, then the chase resumes.
        if (EnemyState == EnemyState.Recovering) { attackTimer -= TickSeconds; if (attackTimer <= 1e-8) EnemyState = EnemyState.Pursuing; return; }
        if (EnemyState == EnemyState.Idle)
        {
            // An idle sentinel notices the player only within 5 tiles and with clear sight. Until
            // then it returns here and does not move.
            if (distance > 5 || !HasSight(EnemyPosition, Player.Position)) return;
            EnemyState = EnemyState.Pursuing; enemyClock = 0; lostTime = 0; Log("The ashbound sentinel notices you.");
        }
        if (EnemyState == EnemyState.Pursuing)
        {
            // Resets on sight and otherwise grows by one tick.
            lostTime = HasSight(EnemyPosition, Player.Position) ? 0 : lostTime + TickSeconds;
            // Leash: farther than 8 from the player, farther than 9 from home, out of sight for
            // four turns (10 s at a 2.5 s pace), or the player standing within one tile of camp.
            if (distance > 8 || Distance(EnemyPosition, EnemyHome) > 9 || lostTime >= TurnSeconds * 4 || Distance(Player.Position, Camp) <= 1)
            { EnemyState = EnemyState.Returning; Log("The sentinel withdraws toward its post."); }
            else if (distance == 1 && HasSight(EnemyPosition, Player.Position))
            { EnemyState = EnemyState.WindingUp; AttackTile = Player.Position; attackTimer = TurnSeconds; return; }
        }
        // Pursuing and Returning sentinels reach this point, but they step only once per
        // TurnSeconds.
        enemyClock += TickSeconds; if (enemyClock + 1e-8 < TurnSeconds) return; enemyClock = 0;
        // A chase aims at any tile next to the player and never routes through the player's tile.
        // A return aims at EnemyHome.
        var path = Pathfinding.Find(EnemyPosition, t => EnemyState == EnemyState.Returning ? t == EnemyHome : Distance(t, Player.Position) == 1, t => IsOpen(t) && t != Player.Position, 12 * 36);
        // path[0] is the current tile, so path[1] is a single step.
        if (path is not null && path.Count > 1) EnemyPosition = path[1];
        if (EnemyState == EnemyState.Returning && EnemyPosition == EnemyHome) EnemyState = EnemyState.Idle;
    }
    private bool Fail(string message) { Log(message); return false; }
    /// <summary>
    /// Keeps only the latest 60 messages.
    /// </summary>
    private void Log(string message) { LastMessage = message; Messages.Add(message); if (Messages.Count > 60) Messages.RemoveAt(0); }
    /// <summary>
    /// Every action lasts one full turn unless the caller extends ActionRemaining afterwards.
    /// </summary>
    private void Begin(PlayerAction action) { Action = action; ActionRemaining = TurnSeconds; pendingInteraction = ""; }
    private void TickPlayer()
    {
        // Per-tick gain is scaled by 1/TurnSeconds. At 2.5 s that is 0.03 mana and 0.1 endurance
        // per tick, so each turn restores 1.5 mana and 5 endurance whatever the pace.
        Mana = Math.Min(100, Mana + .07500000000000001 / TurnSeconds); Endurance = Math.Min(100, Endurance + .25 / TurnSeconds);
        WardRemaining = Math.Max(0, WardRemaining - TickSeconds); MeleeFlash = Math.Max(0, MeleeFlash - TickSeconds);
        if (ActionRemaining <= 0) return;
        ActionRemaining = Math.Max(0, ActionRemaining - TickSeconds);
        if (ActionRemaining > 1e-8) return;
        // Action is reset before resolving, so resolution code already sees the player as ready.
        ActionRemaining = 0; var action = Action; Action = PlayerAction.Ready;
        // A finished warm becomes PreparedSpell and is held until TryCast releases it or a hit
        // breaks it.
        if (action == PlayerAction.Warming) { PreparedSpell = pendingSpell; Log($"{SpellName(pendingSpell)} is warm. Hold it, move, or release [SPACE]."); }
        if (action == PlayerAction.Searching) ResolveSearch();
        if (action == PlayerAction.Interacting) ResolveInteraction();
    }
    public static bool IsOffensive(Spell spell) => spell is Spell.ArcBolt or Spell.MagicMissile;
    private void ResolveSpell()
    {
        // Effect data for drawing: Magic Missile flashes for 0.7 s and the other spells for 0.4 s.
        EffectSpell = pendingSpell; SpellFlash = pendingSpell == Spell.MagicMissile ? .7 : .4; EffectOrigin = Player.Position; EffectTarget = EnemyPosition;
        if (pendingSpell == Spell.Mend) { PlayerHealth = Math.Min(100, PlayerHealth + 30); Log("Mend restores up to 30 health."); return; }
        if (pendingSpell == Spell.Aegis) { WardRemaining = TurnSeconds * 8; Log("Aegis protects you for eight actions."); return; }
        // Offensive spells need a living sentinel that is both in Visible and in direct sight.
        if (EnemyHealth > 0 && HasSight(Player.Position, EnemyPosition) && Visible.Contains(EnemyPosition))
        {
            // Main-hand bonus: Oak wand 28, empty hand 18, anything else 24, plus 2 with Blue
            // focus. Magic Missile overrides this to a flat 20. Example: the starting staff with
            // the focus gives Arc Bolt 26.
            int damage = Gear["Main hand"] == "Oak wand" ? 28 : Gear["Main hand"] is null ? 18 : 24;
            if (Gear["Off hand"] == "Blue focus") damage += 2;
            if (pendingSpell == Spell.MagicMissile) damage = 20;
            DamageEnemy(damage, $"{SpellName(pendingSpell)} hits for {damage}.");
        }
        else Log("Arc Bolt fizzles. The target left your sight.");
    }
    private void DamageEnemy(int damage, string message)
    {
        // Does nothing once the sentinel is dead, so spoils are dropped only once.
        if (EnemyHealth == 0) return;
        EnemyHealth = Math.Max(0, EnemyHealth - damage); Log(message);
        if (EnemyHealth == 0) { EnemyState = EnemyState.Dead; Loot.Add(new(EnemyPosition, ["Mana tonic"], 18, "Sentinel spoils")); Log("The sentinel falls. Its spoils can be collected with [E]."); }
        else if (EnemyState is EnemyState.Idle or EnemyState.Returning) EnemyState = EnemyState.Pursuing;
    }
    private void ResolveEnemyHit()
    {
        // The strike lands only if the player is still on the targeted tile, adjacent and in
        // sight, so stepping away during the wind-up evades it.
        if (Player.Position == AttackTile && Distance(EnemyPosition, Player.Position) == 1 && HasSight(EnemyPosition, Player.Position))
        {
            // Base 20, minus 4 for Padded robe, 2 for Copper ward ring and 8 while Aegis is
            // active, then minus 3 for Kite shield. Example: all four give 3. The starting gear
            // takes the full 20.
            int damage = 20 - (Gear["Chest"] == "Padded robe" ? 4 : 0) - (Gear["Ring"] == "Copper ward ring" ? 2 : 0) - (WardRemaining > 0 ? 8 : 0);
            if (Gear["Off hand"] == "Kite shield") damage -= 3;
            PlayerHealth = Math.Max(0, PlayerHealth - damage); Log($"Sentinel strikes for {damage}.");
            // A held or warming spell is lost, and the mana already paid is not refunded.
            // Switching Action away from Warming means no spell is prepared when the timer ends.
            if (PreparedSpell.HasValue || Action == PlayerAction.Warming) { PreparedSpell = null; if (Action == PlayerAction.Warming) Action = PlayerAction.Interacting; Log("The hit breaks your spell. Warm it again."); }
            if (PlayerHealth == 0) DropPack();
        }
        else Log("You evade the sentinel's strike.");
        // Recovery follows both a hit and a miss.
        EnemyState = EnemyState.Recovering; attackTimer = TurnSeconds;
    }
    public static string SpellName(Spell spell) => spell == Spell.MagicMissile ? "Magic Missile" : spell == Spell.Mend ? "Mend" : spell == Spell.ArcBolt ? "Arc Bolt" : "Aegis";
    public static int ManaCost(Spell spell) => spell == Spell.MagicMissile ? 10 : spell == Spell.Mend ? 16 : spell == Spell.ArcBolt ? 12 : 14;
    /// <summary>
    /// The path may pass through unseen tiles, so it is walked one step at a time. A wall stops the
    /// walk at the last good tile and stuns; the sentinel's tile stops it without a stun. Endurance
    /// 6 is charged either way.
    /// </summary>
    public bool TryWalk(Tile destination)
    {
        if (!Ready) return Fail(PlayerHealth == 0 ? "You have fallen. Return to camp to recover your pack." : "Your current action is still resolving.");
        if (Endurance < 6) return Fail("Not enough endurance.");
        var path = MovementAttempt(destination);
        if (path.Count < 2) return Fail("Choose a different square within 3 steps.");
        var actual = Player.Position; bool collided = false, blocked = false;
        foreach (var step in path.Skip(1))
        {
            if (!Pathfinding.CanStep(actual, step, IsOpen)) { collided = true; break; }
            if (EnemyHealth > 0 && step == EnemyPosition) { blocked = true; break; }
            actual = step;
        }
        // For a collision Begin sets one turn, and the next line doubles it to two.
        Player.Relocate(actual); Endurance -= 6; Begin(collided ? PlayerAction.Stunned : PlayerAction.Walking);
        if (collided) { BumpSerial++; ActionRemaining = TurnSeconds * 2; Log("You collide with stonework! Move spent; next action stunned."); }
        else if (blocked) Log("An occupied square stops your movement.");
        CancelMoveSelection(); UpdateVision(); return true;
    }
    public bool TryWarm(Spell spell)
    {
        if (!Ready) return Fail("Wait for your current action before warming a spell.");
        int cost = ManaCost(spell);
        if (Mana < cost) return Fail("Not enough mana to warm that spell.");
        // Mana is paid when warming starts. Starting a new warm discards any spell already held.
        Mana -= cost; PreparedSpell = null; pendingSpell = spell; WarmSerial++; Begin(PlayerAction.Warming);
        Log($"Chanting {SpellName(spell)}. Warming uses one action."); return true;
    }
    public bool TryCast(Spell spell)
    {
        if (!Ready) return Fail("Wait for this action to finish, then release.");
        // Only the held spell can be released, and a failed check keeps it held.
        if (PreparedSpell != spell) return Fail($"Warm {SpellName(spell)} first [W]. Release it on your next action.");
        if (IsOffensive(spell) && (EnemyHealth == 0 || !Visible.Contains(EnemyPosition) || !HasSight(Player.Position, EnemyPosition)))
            return Fail("No visible living target. Your warmed spell is still held.");
        if (spell == Spell.Mend && PlayerHealth == 100) return Fail("Health is full. Mend remains held.");
        // The effect applies at once, and the Releasing action then occupies one turn.
        pendingSpell = spell; PreparedSpell = null; Begin(PlayerAction.Releasing); ResolveSpell(); return true;
    }
    public bool TryMelee()
    {
        if (!Ready) return Fail("Wait for an available action before attacking.");
        if (EnemyHealth == 0 || Distance(Player.Position, EnemyPosition) != 1 || !HasSight(Player.Position, EnemyPosition)) return Fail("Move beside the enemy before attacking with your main hand.");
        if (Endurance < 8) return Fail("Not enough endurance to attack.");
        // Melee damage: Iron sword 18, Apprentice staff 10, Oak wand 7, and anything else or an
        // empty hand 6.
        string weapon = Gear["Main hand"] ?? "fists"; int damage = weapon == "Iron sword" ? 18 : weapon == "Apprentice staff" ? 10 : weapon == "Oak wand" ? 7 : 6;
        Endurance -= 8; Begin(PlayerAction.Attacking); MeleeFlash = .3;
        DamageEnemy(damage, $"Your {weapon} hit for {damage}."); return true;
    }
    public bool UseBag(int index)
    {
        if (!Ready) return Fail("Wait until ready to change gear or use an item.");
        // A bad index returns false without logging.
        if (index < 0 || index >= Bag.Count) return false;
        string item = Bag[index]; if (item == "Watchpost sigil") return Fail("Bring the sigil back to camp and interact [E].");
        if (item == "Mana tonic") { if (Mana >= 100) return Fail("Mana is already full."); Mana = Math.Min(100, Mana + 35); Bag.RemoveAt(index); Log("Mana tonic restores up to 35 mana."); }
        else
        {
            // The slot is decided by item name, and unlisted items default to Chest.
            string slot = item is "Oak wand" or "Apprentice staff" or "Iron sword" ? "Main hand" : item is "Blue focus" or "Kite shield" ? "Off hand" : item == "Copper ward ring" ? "Ring" : item == "Cloth hood" ? "Head" : item == "Leather gloves" ? "Hands" : item == "Travel boots" ? "Feet" : "Chest";
            // A replaced item goes to the end of the bag, which shifts later indices.
            Bag.RemoveAt(index); var existing = Gear[slot]; if (existing is not null) Bag.Add(existing); Gear[slot] = item; Log($"Equipped {item}.");
        }
        // Any gear change or tonic use costs one turn.
        Begin(PlayerAction.Interacting); return true;
    }
    public bool Unequip(string slot)
    {
        if (!Ready) return Fail("Wait until ready to change gear.");
        // An unknown or empty slot returns false silently.
        if (!Gear.TryGetValue(slot, out string? item) || item is null) return false;
        Bag.Add(item); Gear[slot] = null; Begin(PlayerAction.Interacting); Log($"Returned {item} to your bag."); return true;
    }
    /// <summary>
    /// Recomputed on each read from current vision and positions.
    /// </summary>
    public IReadOnlyList<Tile> SelectedPath => SelectedDestination is { } destination ? MovementAttempt(destination) : [];
    public Tile? SelectedDestination { get; private set; }
    public bool MoveConfirmed { get; private set; }
    /// <summary>
    /// Returns an empty list for the current tile or anything more than 3 away. It tries an exact
    /// path when the target is visible and open, then a search of up to 3 steps that treats unseen
    /// tiles as open. As a last resort it returns a straight line, even through walls, so that
    /// TryWalk discovers the collision.
    /// </summary>
    public IReadOnlyList<Tile> MovementAttempt(Tile destination)
    {
        if (destination == Player.Position || Distance(destination, Player.Position) > 3) return [];
        if (Visible.Contains(destination) && IsOpen(destination)) { var exact = Player.FindPath(destination); if (exact is not null && exact.Count > 1) return exact; }
        var fastest = Pathfinding.Find(Player.Position, t => t == destination, tile => !Visible.Contains(tile) || IsOpen(tile) && (EnemyHealth == 0 || tile != EnemyPosition), maximumSteps: 3);
        if (fastest is not null && fastest.Count > 1) return fastest;
        var result = new List<Tile> { Player.Position }; var tile = Player.Position;
        // Steps diagonally until one axis matches. Example: (4,10) to (6,11) yields (5,11), then
        // (6,11).
        while (tile != destination) { tile = new(tile.X + Math.Sign(destination.X - tile.X), tile.Y + Math.Sign(destination.Y - tile.Y)); result.Add(tile); }
        return result;
    }
    /// <summary>
    /// A new selection always needs a fresh confirmation.
    /// </summary>
    public bool TrySelectMove(Tile tile) { if (PlayerHealth == 0) return Fail("Return to camp before choosing a move."); if (MovementAttempt(tile).Count < 2) return Fail("Choose a different square within 3 steps."); SelectedDestination = tile; MoveConfirmed = false; return true; }
    /// <summary>
    /// Executes now if the player is ready; otherwise Advance runs the move once the current action
    /// ends.
    /// </summary>
    public bool ConfirmSelectedMove() { if (SelectedDestination is null || PlayerHealth == 0) return false; MoveConfirmed = true; if (!Ready) { Log("Next move confirmed. It will execute when your action is ready."); return true; } return ExecuteSelectedMove(); }
    /// <summary>
    /// The selection is cleared before walking, so a failed walk is not retried.
    /// </summary>
    private bool ExecuteSelectedMove() { var destination = SelectedDestination; CancelMoveSelection(); return destination is { } tile && TryWalk(tile); }
    public void CancelMoveSelection() { SelectedDestination = null; MoveConfirmed = false; }
    /// <summary>
    /// Gate and secret door are floor tiles that block until opened.
    /// </summary>
    public bool IsOpen(Tile t) => IsFloor(t) && (t != Gate || GateOpen) && (t != SecretDoor || SecretOpen);
    /// <summary>
    /// Wall segments are column 11 at rows 3–14 (except the gate), column 17 at rows 4–12 (except
    /// row 9), rows 4 and 12 at columns 17–21, columns 3 and 7 at rows 1–5, and row 5 at columns
    /// 3–7 (except the secret door).
    /// </summary>
    public static bool IsFloor(Tile t) => InBounds(t) && !(t.X == 11 && t.Y is >= 3 and <= 14 && t != Gate) && !(t.X == 17 && t.Y is >= 4 and <= 12 && t.Y != 9) && !(t.Y is 4 or 12 && t.X is >= 17 and <= 21) && !(t.X is 3 or 7 && t.Y is >= 1 and <= 5) && !(t.Y == 5 && t.X is >= 3 and <= 7 && t != SecretDoor);
    /// <summary>
    /// Only X 1–22 and Y 1–16 count as in bounds.
    /// </summary>
    private static bool InBounds(Tile t) => t is { X: > 0 and < Width - 1, Y: > 0 and < Height - 1 };
    /// <summary>
    /// Chebyshev distance: a diagonal step counts as 1.
    /// </summary>
    public static int Distance(Tile a, Tile b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
}
