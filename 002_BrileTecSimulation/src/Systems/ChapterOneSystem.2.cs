/*
 * Runs a scripted chapter across two arenas: mechanism flags in arena 8 open walls, a respawning
 * boss there calls adds at health thresholds, and a five-wave defence in arena 2 advances as wave
 * enemies die. Update reads the mechanism bits kept on the context and the flags stored on
 * players, merges them into this instance's booleans, opens walls, then runs the boss and defence
 * steps. The interaction, death and item handlers change the same fields between updates.
 * WriteState serializes that state in a fixed order, with id sets sorted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Systems;

public sealed class ChapterOneSystem
{
    /// <summary>
    /// Encounter ids passed to QuestSystem.RecordEncounter; Pump and Infirmary also go through
    /// QuestSystem.EncounterFlag to read progress kept on players.
    /// </summary>
    public const int Pump = 101, Infirmary = 102, Broodkeeper = 103, Redoubt = 104, Loadout = 105;
    public Action<GameMessageEvent> Announce { get; set; }

    private readonly SimulationContext _context;
    private readonly QuestSystem _quests;
    private readonly TeleportSystem _travel;
    private readonly SnapshotSystem _snapshots;
    /// <summary>
    /// Entity ids of the current defence wave; OnDeath removes them, and emptying the set advances
    /// _phase.
    /// </summary>
    private readonly HashSet<int> _enemies = new();
    /// <summary>
    /// Ordered list, because AdjustHelpers removes surplus helpers from the end.
    /// </summary>
    private readonly List<int> _helpers = new();
    /// <summary>
    /// Every player seen alive in arena 2 since the last reset, kept with the state object seen, so
    /// phase 5 can check that the same object is still registered.
    /// </summary>
    private readonly Dictionary<int, PlayerState> _participants = new();
    /// <summary>
    /// Per player, the wave phases in which they were a reward recipient for a wave enemy's death.
    /// </summary>
    private readonly Dictionary<int, HashSet<int>> _contributedPhases = new();
    private readonly List<int> _broodAdds = new();
    /// <summary>
    /// _phase is -1 before the defence starts, 0 to 4 while a wave is pending or active, and 5 once
    /// finished; _emptySince 0 means the timer is not running.
    /// </summary>
    private int _phase = -1, _broodId, _broodWave, _nextPhaseTick, _nextBroodTick, _emptySince;
    private bool _initialized, _deepOpen, _shortcutOpen, _pump, _infirmary;
    private WallSegment _deepWall, _shortcutWall;
    public int ExpeditionPhase => _phase;
    public bool ExpeditionInCombat => _phase >= 0 && _enemies.Count > 0;
    public ChapterOneSystem(SimulationContext context, QuestSystem quests, TeleportSystem travel,
        SnapshotSystem snapshots)
    { _context = context; _quests = quests; _travel = travel; _snapshots = snapshots;
        // Every call to CanEnter runs through the teleport system's admission hook.
        travel.PassageAdmission = CanEnter;
        context.EventBus.Subscribe<NpcInteractionEvent>(OnInteraction, 25);
        context.EventBus.Subscribe<EntityDiedEvent>(OnDeath, 25);
        context.EventBus.Subscribe<ItemCollectedEvent>(OnItemCollected, 25); }
    /// <summary>
    /// Only destination 2 is gated. The player must be in arena 4, no wave may be alive, and quest
    /// 62 must be active or completed; a qualified player is still refused while _enemies is
    /// non-empty.
    /// </summary>
    private bool CanEnter(PlayerState player, int destination) => destination != 2 ||
        (player.ArenaIndex == 4 && !ExpeditionInCombat && (player.Quests.Active.ContainsKey(62) || player.Quests.Completed.Contains(62)));

    public void Update()
    {
        var layout = _context.MultiArena; if (layout == null) return; var tick = _context.CurrentTick;
        // Runs once per Reset: both walls are placed relative to the centre of arena 8 and closed.
        if (!_initialized) { _initialized = true; var c = layout.ArenaCenters[8];
            _deepWall = new WallSegment(new(c.X + 37.5f, 3, c.Z), new(2.5f, 6, 7.5f));
            _shortcutWall = new WallSegment(new(c.X - 75, 3, c.Z - 20), new(7.5f, 6, 2.5f));
            ChangeBarrier(_deepWall, true); ChangeBarrier(_shortcutWall, true); }
        // Bit 1 is the pump, bit 2 the infirmary and bit 4 the shortcut; |= keeps each flag set
        // until Reset, so a context value of 3 sets both sluices.
        _pump |= (_context.ChapterMechanisms & 1) != 0; _infirmary |= (_context.ChapterMechanisms & 2) != 0;
        if (!_shortcutOpen && (_context.ChapterMechanisms & 4) != 0) { _shortcutOpen = true; ChangeBarrier(_shortcutWall, false); }
        // Shared flags are recorded on every player, and any player's stored encounter flag raises
        // the shared flag. A flag raised by a later player in this loop reaches earlier players
        // only on the next Update.
        foreach (var player in _context.GetAllPlayers())
        {
            _quests.ReconcileLegacyProgress(player);
            if (_pump) _quests.RecordEncounter(player, Pump, tick);
            if (_infirmary) _quests.RecordEncounter(player, Infirmary, tick);
            _pump |= player.Scenario.Flags.Contains(QuestSystem.EncounterFlag(Pump));
            _infirmary |= player.Scenario.Flags.Contains(QuestSystem.EncounterFlag(Infirmary));
            if (!_shortcutOpen && player.Scenario.Flags.Contains("chapter1.reliquary"))
            {
                _shortcutOpen = true; ChangeBarrier(_shortcutWall, false);
            }
            // Loadout counts once quest 58 is active and any equipped item has a loadout flag left
            // by OnItemCollected.
            if (player.Quests.Active.ContainsKey(58) && player.Equipment.Any(s =>
                player.Scenario.Flags.Contains($"chapter1.loadout.{s.ItemTemplateId}"))) _quests.RecordEncounter(player, Loadout, tick);
        }
        // Opens the deep wall and makes the announcement only once, because _deepOpen blocks every
        // later pass.
        if (!_deepOpen && _pump && _infirmary)
        {
            _deepOpen = true; ChangeBarrier(_deepWall, false);
            Announce?.Invoke(new(GameMessageType.ServerAnnouncement,
                "Both sluices are restored. The passage from the Cistern to the Brood Hall is open.", 8f, tick, 0));
        }
        // Writes the flags back as bits; the OR never clears a bit, so Reset leaves them and the
        // next Update reopens the same walls.
        _context.ChapterMechanisms |= (_pump ? 1 : 0) | (_infirmary ? 2 : 0) | (_shortcutOpen ? 4 : 0);
        UpdateBrood(tick); UpdateRedoubt(tick);
    }

    private void OnItemCollected(ItemCollectedEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        // Only equippable items picked up while quest 58 is active are remembered, one flag per
        // template id.
        if (player != null && player.Quests.Active.ContainsKey(58) &&
            ItemTemplateDatabase.Shared.TryGet(evt.ItemTemplateId, out var template) && template.IsEquippable)
            player.Scenario.Flags.Add($"chapter1.loadout.{evt.ItemTemplateId}");
    }

    private void OnInteraction(NpcInteractionEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player == null || !player.IsAlive || !player.IsSpawned) return;
        if (player.ArenaIndex == 8)
        {
            if (evt.NpcId is 21 or 22)
            {
                var phase = evt.NpcId == 21 ? Pump : Infirmary;
                _quests.RecordEncounter(player, phase, evt.Tick);
                if (phase == Pump) _pump = true; else _infirmary = true;
            }
            if (evt.NpcId == 23)
            {
                player.Scenario.Flags.Add("chapter1.reliquary");
                if (!_shortcutOpen) { _shortcutOpen = true; ChangeBarrier(_shortcutWall, false); }
            }
        }
        // Separate from the arena 8 branch: NPC 24 in arena 2 requests travel to arena 4.
        if (player.ArenaIndex == 2 && evt.NpcId == 24) _travel.TryTeleport(player.PlayerId, 4);
    }

    private void UpdateBrood(int tick)
    {
        var players = _context.GetAllPlayers().Where(p => p.IsSpawned && p.IsAlive && p.ArenaIndex == 8).ToArray();
        // The boss runs only after the deep wall opens and while some live, spawned player is in
        // arena 8.
        if (!_deepOpen || players.Length == 0) return;
        // When the spawn fails _broodId stays 0, so the spawn is tried again on the next tick.
        if (_broodId == 0 && tick >= _nextBroodTick) { _broodId = Spawn(67, 8, 52.5f, 0f)?.EntityId ?? 0; _broodWave = 0; }
        var broodkeeper = _context.GetAgentIfExists(_broodId);
        if (broodkeeper == null || !broodkeeper.IsAlive) return;
        // At most two add waves, at 65% and then 30% health. With MaxHealth 1000, the first comes
        // at 650 or below, the second at 300 or below; a drop straight to 200 fires one wave this
        // tick and the other on the next.
        var threshold = _broodWave == 0 ? .65f : .30f;
        if (_broodWave >= 2 || broodkeeper.Vitals.Health > broodkeeper.Vitals.MaxHealth * threshold) return;
        _broodWave++;
        Announce?.Invoke(new(GameMessageType.BossPhase, "The Broodkeeper calls two Broodguards from the side nests!", 5f, tick, 0));
        // The adds are tracked only so that Reset can remove them.
        foreach (var z in new[] { -5f, 5f }) { var adds = Spawn(66, 8, 57.5f, z); if (adds != null) _broodAdds.Add(adds.EntityId); }
    }

    private void UpdateRedoubt(int tick)
    {
        var players = _context.GetAllPlayers()
            .Where(p => p.IsSpawned && p.IsAlive && p.ArenaIndex == 2)
            .OrderBy(p => p.PlayerId).ToArray();
        foreach (var player in players) _participants[player.PlayerId] = player;
        // A wave enemy that no longer exists resets the whole defence.
        if (_enemies.Any(id => _context.GetAgentIfExists(id) == null)) ResetExpedition(tick);
        if (players.Length == 0)
        {
            if (_emptySince == 0) _emptySince = tick;
            // After 750 ticks with nobody in arena 2 and no helper holding a target, the defence
            // resets.
            if (_phase >= 0 && tick - _emptySince >= 750 && !AnyHelperFighting()) ResetExpedition(tick);
            return;
        }
        _emptySince = 0;
        // The first arrival starts phase 0, with the first wave 400 ticks later.
        if (_phase == -1) { _phase = 0; _nextPhaseTick = tick + 400; Announce?.Invoke(new(GameMessageType.BossPhase,
            "Hold Until Dawn: break the outer position. The Warden's helpers join before the assault.", 8f, tick, 0)); }
        // A new wave comes only after the last one is cleared, its delay has passed and phases
        // remain.
        if (_phase >= 5 || _enemies.Count > 0 || tick < _nextPhaseTick) return;
        AdjustHelpers(players);
        var waves = new[] { new[] { 62, 63, 63 }, new[] { 69, 62, 1 }, new[] { 64, 63, 69, 1 },
            new[] { 62, 62, 69, 63 }, new[] { 68, 64, 69 } };
        // Phase 0 spawns at z 25, phase 4 at z -45, and the phases between at z -15.
        var centerZ = _phase == 0 ? 25f : _phase == 4 ? -45f : -15f;
        var wave = waves[_phase];
        for (var i = 0; i < wave.Length; i++)
        {
            // Centres the row on the arena centre, 5 apart: three enemies go to x -5, 0 and 5, and
            // four go to -7.5, -2.5, 2.5 and 7.5.
            var enemy = Spawn(wave[i], 2, (i - (wave.Length - 1) * .5f) * 5f, centerZ);
            if (enemy != null) _enemies.Add(enemy.EntityId);
        }
        // If no enemy could be placed, retry shortly instead of waiting forever.
        if (_enemies.Count == 0) _nextPhaseTick = tick + 50;
    }

    private void OnDeath(EntityDiedEvent evt)
    {
        var victim = _context.GetAgentIfExists(evt.EntityId); if (victim == null) return;
        var recipients = PveRecipients(evt, victim);
        if (evt.EntityId == _broodId)
        {
            foreach (var playerId in recipients) { var winner = _context.GetPlayerIfExists(playerId); if (winner != null) _quests.RecordEncounter(winner, Broodkeeper, evt.Tick); }
            // The boss respawns 15000 ticks after its death; _broodWave resets when it spawns
            // again.
            _broodId = 0; _nextBroodTick = evt.Tick + 15000;
        }
        // Deaths outside the current wave stop here.
        if (!_enemies.Remove(evt.EntityId)) return;
        foreach (var playerId in recipients) { if (!_contributedPhases.TryGetValue(playerId, out var phases)) _contributedPhases[playerId] = phases = new(); phases.Add(_phase); }
        if (_enemies.Count != 0) return;
        // Each later wave comes 600 ticks after the last kill.
        _phase++; _nextPhaseTick = evt.Tick + 600;
        Announce?.Invoke(new(GameMessageType.ServerAnnouncement, _phase == 5
            ? "Frostwatch is relieved. Speak to the Return Steward at the entrance."
            : _phase == 4 ? "The Redoubt Marshal approaches in 12 seconds. Regroup at the relief position."
            : $"Assault {_phase} approaches in 12 seconds. Allies may join now.", 8f, evt.Tick, 0));
        if (_phase != 5) return;
        // Redoubt goes only to participants whose state object is still registered, who are still
        // in arena 2 and who earned credit in phase 4.
        foreach (var participant in _participants)
        {
            if (_context.GetPlayerIfExists(participant.Key) != participant.Value ||
                participant.Value.ArenaIndex != 2 || !_contributedPhases.TryGetValue(participant.Key, out var phases) ||
                !phases.Contains(4)) continue;
            var winner = participant.Value;
            _quests.RecordEncounter(winner, Redoubt, evt.Tick);
        }
    }

    private int[] PveRecipients(EntityDiedEvent evt, AIAgentState victim)
    {
        return Combat.PveParticipation.ResolveRecipients(_context, evt, victim);
    }

    private void AdjustHelpers(PlayerState[] humans)
    {
        _helpers.RemoveAll(id => _context.GetAgentIfExists(id) is not { IsAlive: true });
        // One human gets two helpers; three or more get none.
        var desired = Math.Max(0, 3 - humans.Length);
        while (_helpers.Count > desired) { _context.RemoveAgent(_helpers[^1]); _helpers.RemoveAt(_helpers.Count - 1); }
        while (_helpers.Count < desired)
        {
            // Helpers spawn at x -5 and 5, z 50, owned by the player with the lowest id; the
            // caller has already checked that humans is non-empty.
            var helper = Spawn(69, 2, -5f + _helpers.Count * 10f, 50f, humans[0]);
            // On a failed spawn the shortfall is left until the next wave.
            if (helper == null) break;
            _helpers.Add(helper.EntityId);
        }
    }

    private AIAgentState Spawn(int creatureId, int arena, float x, float z, PlayerState owner = null)
    {
        if (!_context.GameData.TryGetCreature(creatureId, out var c) || _context.MultiArena is not { } layout)
            return null;
        var center = layout.ArenaCenters[arena]; var grid = _context.GetGridForArena(arena);
        var requested = new Vector3(center.X + x, 0, center.Z + z);
        // An invalid spot snaps to the nearest valid cell; with none, no agent is made.
        if (grid != null && !grid.IsValidSpawnPosition(requested.X, requested.Z)) {
            var cell = grid.FindNearestValidCell(requested.X, requested.Z);
            if (!cell.HasValue) return null;
            requested = new(cell.Value.Item1, 0, cell.Value.Item2); }
        // Owned helpers take the owner's team, Defend behaviour and leash 80.
        var config = ProgressionGateSystem.BuildGuardConfig(c); if (owner != null) { config.TeamId = owner.TeamId; config.BehaviorType = AIBehaviorType.Defend; config.LeashRange = 80; }
        // The first helper is named Spearhand and later ones Shieldhand; helpers get 500 health
        // instead of the creature's.
        var a = _context.CreateAgent(requested, config, owner == null ? c.Name : _helpers.Count == 0 ? "Warden Spearhand" : "Warden Shieldhand", arena, creatureId, c.Level,
            owner == null ? c.MaxHealth : 500);
        a.IsWorldAnchored = true;
        a.EquippedWeaponType = c.WeaponType;
        a.Radius *= c.CollisionRadiusFactor;
        CreaturePersonalities.Stamp(a, c.Class, c.Ai);
        // The guard position is set to the final, possibly snapped, spawn point.
        var state = a.State; state.GuardPosition = requested; a.State = state;
        if (owner != null)
        {
            a.IsExpeditionHelper = true;
            a.OwnerPlayerId = owner.PlayerId; a.TeamId = owner.TeamId; owner.SquadOrders.ApplyTo(a);
        }
        return a;
    }

    private bool AnyHelperFighting() => _helpers.Any(id => _context.GetAgentIfExists(id) is
        { IsAlive: true, State.TargetEntityId: not 0 });
    private void ResetExpedition(int tick)
    {
        // Removes both wave enemies and helpers; the next start waits 400 ticks.
        foreach (var id in _enemies.Concat(_helpers)) _context.RemoveAgent(id);
        _enemies.Clear(); _helpers.Clear(); _participants.Clear(); _contributedPhases.Clear(); _phase = -1; _nextPhaseTick = tick + 400;
    }
    /// <summary>
    /// Each wall change also resets snapshots for the arena session.
    /// </summary>
    private void ChangeBarrier(WallSegment wall, bool closed) { _context.SetChapterBarrier(8, wall, closed); _snapshots.ResetForArenaSession(); }
    /// <summary>
    /// Clears everything, so the next Update rebuilds the walls; ChapterMechanisms is left
    /// untouched.
    /// </summary>
    public void Reset() { ResetExpedition(_context.CurrentTick); if (_broodId != 0) _context.RemoveAgent(_broodId);
        foreach (var id in _broodAdds) _context.RemoveAgent(id); _broodAdds.Clear();
        _broodId = 0; _broodWave = 0; _nextBroodTick = 0; _initialized = _deepOpen = _shortcutOpen = _pump = _infirmary = false; }

    internal void WriteState(BinaryWriter writer)
    {
        void WriteIds(IEnumerable<int> values)
        {
            // Sorting makes the output the same for the same set, whatever the order of insertion.
            var ids = values.OrderBy(id => id).ToArray();
            writer.Write(ids.Length);
            foreach (var id in ids) writer.Write(id);
        }
        // The write order is the layout; Announce and _participants are not written.
        writer.Write(_context.ChapterMechanisms);
        writer.Write(_initialized); writer.Write(_deepOpen); writer.Write(_shortcutOpen);
        writer.Write(_pump); writer.Write(_infirmary);
        writer.Write(_phase); writer.Write(_nextPhaseTick); writer.Write(_emptySince);
        writer.Write(_broodId); writer.Write(_broodWave); writer.Write(_nextBroodTick);
        WriteIds(_enemies); WriteIds(_helpers); WriteIds(_broodAdds);
        writer.Write(_contributedPhases.Count);
        foreach (var row in _contributedPhases.OrderBy(p => p.Key)) { writer.Write(row.Key); WriteIds(row.Value); }
    }
}
