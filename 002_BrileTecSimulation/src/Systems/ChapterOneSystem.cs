/*
 * Runs chapter one's scripted encounters on the multi-arena layout: Update is ticked, and
 * event-bus handlers react to NPC interactions, deaths, item pickups and equips. Update builds two
 * pumproom barrier walls on first use. It merges pump, infirmary and shortcut state from the
 * shared ChapterMechanisms bitmask, player scenario flags and interactions, then opens walls and
 * records encounters through QuestSystem. It next drives the Broodkeeper spawn-and-guards cycle
 * and the five-phase Redoubt sortie, which OnDeath advances and credits. A separate loadout lesson
 * snapshots each player's lesson-slot gear and marks later acquisitions, so only items gained
 * after quest acceptance complete the Loadout step. WriteState serialises the mutable state in a
 * fixed, sorted order.
 */
using System.Runtime.CompilerServices;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Shared.Items;
using BrileTec.Shared.Networking;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using System.IO;

namespace BrileTec.Simulation.Systems;

/// <summary>Chapter one encounters: pumproom mechanisms, the Broodkeeper, the Redoubt sortie and the loadout lesson.</summary>
public sealed class ChapterOneSystem
{
    /// <summary>
    /// Encounter ids passed to QuestSystem.RecordEncounter and QuestSystem.EncounterFlag.
    /// </summary>
    public const int Pump = 101, Infirmary = 102, Broodkeeper = 103, Redoubt = 104, Loadout = 105;
    public Action<GameMessageEvent>? Announce { get; set; }

    /// <summary>
    /// Arena values index layout.ArenaCenters and the admission catalog; mechanism values are
    /// single bits OR-ed into context.ChapterMechanisms.
    /// </summary>
    private const int PumproomsArena = 8, RedoubtArena = 2, NocturnalSectorArena = 4;
    private const int PumpMechanism = 1, InfirmaryMechanism = 2, ShortcutMechanism = 4;
    private const string ReliquaryFlag = "chapter1.reliquary";

    private readonly SimulationContext _context; private readonly QuestSystem _quests; private readonly TeleportSystem _travel; private readonly SnapshotSystem _snapshots;
    /// <summary>
    /// _pump and _infirmary only ever become true here; only Reset clears them.
    /// </summary>
    private bool _initialized, _deepOpen, _shortcutOpen, _pump, _infirmary;
    private WallSegment _deepWall, _shortcutWall;
    /// <summary>
    /// _broodId of 0 means no Broodkeeper is spawned; _nextBroodTick is the earliest tick a new one
    /// may spawn.
    /// </summary>
    private int _broodId, _broodWave, _nextBroodTick;
    private readonly HashSet<int> _enemies = [];
    private readonly List<int> _helpers = [];
    private readonly List<int> _broodAdds = [];
    /// <summary>
    /// Stores the PlayerState instance seen in the sortie, so a different instance under the same
    /// id later fails the ReferenceEquals checks and gets no credit.
    /// </summary>
    private readonly Dictionary<int, PlayerState> _participants = [];
    private sealed record PhaseContribution(PlayerState Player, HashSet<int> Phases);
    private readonly Dictionary<int, PhaseContribution> _contributedPhases = [];
    /// <summary>
    /// _phase is -1 when idle, 0 to 4 while waves run and 5 once complete; _emptySince is 0 while
    /// the redoubt has players, otherwise the tick it emptied.
    /// </summary>
    private int _phase = -1, _nextPhaseTick, _emptySince;
    public int ExpeditionPhase => _phase;
    /// <summary>
    /// True only while a sortie has started and at least one tracked wave enemy remains.
    /// </summary>
    public bool ExpeditionInCombat => _phase >= 0 && _enemies.Count != 0;
    private const int LoadoutQuestId = 58;
    private const string LoadoutBaselineFlag = "chapter1.loadout.baseline.v1";
    /// <summary>
    /// Bitmask of the equipment slots this lesson watches, tested against slot masks and item
    /// EquipSlots.
    /// </summary>
    private const EquipmentSlotMask LessonSlots = (EquipmentSlotMask)199;
    /// <summary>
    /// Holds a player between the acceptance milestone and delivery of LoadoutAcceptedEvent; while
    /// an entry is valid, item events for that player are ignored.
    /// </summary>
    private readonly Dictionary<int, (PlayerState Player, QuestProgressState Quest)> _pendingLoadoutAcceptances = [];
    private readonly record struct LoadoutAcceptedEvent(PlayerState Player, QuestProgressState Quest) : ISimulationEvent;

    public ChapterOneSystem(SimulationContext context, QuestSystem quests, TeleportSystem travel, SnapshotSystem snapshots)
    {
        _context = context; _quests = quests; _travel = travel; _snapshots = snapshots;
        // Assigned rather than added, so this replaces whatever admission check the teleport
        // system held.
        travel.PassageAdmission = CanEnter;
        context.EventBus.Subscribe<NpcInteractionEvent>(OnInteraction);
        context.EventBus.Subscribe<EntityDiedEvent>(OnDeath);
        context.EventBus.Subscribe<ItemCollectedEvent>(OnItemCollected);
        context.EventBus.Subscribe<ItemEquippedEvent>(OnItemEquipped);
        context.EventBus.Subscribe<LoadoutAcceptedEvent>(OnLoadoutAccepted);
        quests.MilestoneReached += OnLoadoutQuestMilestone;
    }

    /// <summary>
    /// Destinations without a catalog rule are open. The redoubt is closed during a sortie fight
    /// and open when the world definition has settled overworld roads; otherwise the rule's quest
    /// must be active or completed.
    /// </summary>
    private bool CanEnter(PlayerState player, int destination)
    {
        var rule = ArenaAdmissionCatalog.For(destination); if (rule is null) return true;
        if (destination == RedoubtArena && ExpeditionInCombat) return false;
        if (destination == RedoubtArena && _context.WorldLab?.Definition.SettledOverworldRoads == true) return true;
        return player.Quests.Active.ContainsKey(rule.RequiredQuestId) || player.Quests.Completed.Contains(rule.RequiredQuestId);
    }

    public void Update()
    {
        // Nothing runs until a layout exists, so the walls are built on the first Update that has
        // one.
        var layout = _context.MultiArena; if (layout is null) return; int tick = _context.CurrentTick;
        if (!_initialized)
        {
            // Walls sit relative to the pumproom centre; with centre X = 100, the deep wall is at
            // X = 137.5 and the shortcut wall at X = 25, Z offset -20.
            _initialized = true; var center = layout.ArenaCenters[PumproomsArena];
            _deepWall = new WallSegment(new Stride.Core.Mathematics.Vector3(center.X + 37.5f, 3f, center.Z), new Stride.Core.Mathematics.Vector3(2.5f, 6, 7.5f));
            _shortcutWall = new WallSegment(new Stride.Core.Mathematics.Vector3(center.X - 75f, 3f, center.Z - 20f), new Stride.Core.Mathematics.Vector3(7.5f, 6, 2.5f));
            // Both walls start closed until their mechanisms are reached.
            ChangeBarrier(_deepWall, true); ChangeBarrier(_shortcutWall, true);
        }
        // OR-ing means a bit set elsewhere in the shared bitmask latches the local state on.
        _pump |= (_context.ChapterMechanisms & PumpMechanism) != 0;
        _infirmary |= (_context.ChapterMechanisms & InfirmaryMechanism) != 0;
        if (!_shortcutOpen && (_context.ChapterMechanisms & ShortcutMechanism) != 0) { _shortcutOpen = true; ChangeBarrier(_shortcutWall, false); }
        foreach (var player in _context.GetAllPlayers())
        {
            _quests.ReconcileLegacyProgress(player);
            if (_pump) _quests.RecordEncounter(player, Pump, tick);
            if (_infirmary) _quests.RecordEncounter(player, Infirmary, tick);
            // A flag held by any player latches the world state; players iterated before that
            // player are recorded on the next Update.
            _pump |= player.Scenario.Flags.Contains(QuestSystem.EncounterFlag(Pump));
            _infirmary |= player.Scenario.Flags.Contains(QuestSystem.EncounterFlag(Infirmary));
            if (!_shortcutOpen && player.Scenario.Flags.Contains(ReliquaryFlag)) { _shortcutOpen = true; ChangeBarrier(_shortcutWall, false); }
        }
        // The deep wall opens only once both pump and infirmary are reached, and the announcement
        // fires once because _deepOpen latches.
        if (!_deepOpen && _pump && _infirmary) { _deepOpen = true; ChangeBarrier(_deepWall, false); Announce?.Invoke(new(GameMessageType.Info, "story.firstWatch.sluicesOpen", 8, tick)); }
        // Writes the latched state back, so the shared bitmask never loses a bit this system has
        // seen.
        _context.ChapterMechanisms |= (_pump ? PumpMechanism : 0) | (_infirmary ? InfirmaryMechanism : 0) | (_shortcutOpen ? ShortcutMechanism : 0);
        UpdateBrood(tick); UpdateRedoubt(tick);
    }

    private void OnInteraction(NpcInteractionEvent evt)
    {
        // Interactions from missing, dead or unspawned players are ignored.
        var player = _context.GetPlayerIfExists(evt.PlayerId); if (player is null || !player.IsAlive || !player.IsSpawned) return;
        if (player.ArenaIndex == PumproomsArena)
        {
            // NPC 21 maps to Pump and 22 to Infirmary; only the interacting player is recorded
            // here, and Update's loop then records everyone else.
            if (evt.NpcId is 21 or 22) { int encounter = evt.NpcId == 21 ? Pump : Infirmary; _quests.RecordEncounter(player, encounter, evt.Tick); if (encounter == Pump) _pump = true; else _infirmary = true; }
            // NPC 23 marks the player with the reliquary flag, which also re-opens the shortcut
            // for the world after a Reset.
            if (evt.NpcId == 23) { player.Scenario.Flags.Add(ReliquaryFlag); if (!_shortcutOpen) { _shortcutOpen = true; ChangeBarrier(_shortcutWall, false); } }
        }
        // NPC 24 in the redoubt moves the player to the nocturnal sector; the travel result is
        // discarded.
        if (player.ArenaIndex == RedoubtArena && evt.NpcId == 24) _travel.TryTravel(player.PlayerId, NocturnalSectorArena, TravelOrigin.Scripted, 0, out _);
    }

    private void UpdateBrood(int tick)
    {
        var players = _context.GetAllPlayers().Where(p => p.IsSpawned && p.IsAlive && p.ArenaIndex == PumproomsArena).ToArray();
        // The boss cycle is inert until the deep wall opens and someone alive is in the pumproom.
        if (!_deepOpen || players.Length == 0) return;
        // A failed spawn leaves _broodId at 0, so the spawn is retried on the next Update.
        if (_broodId == 0 && tick >= _nextBroodTick) { _broodId = Spawn(67, PumproomsArena, 52.5f, 0)?.EntityId ?? 0; _broodWave = 0; }
        var brood = _context.GetAgentIfExists(_broodId);
        if (brood is null || !brood.IsAlive) return;
        // With MaxHealth 1000, the first guard wave comes at 650 health or less and the second at
        // 300 or less; health already at or below 300 triggers both waves on consecutive Updates.
        float threshold = _broodWave == 0 ? 0.65f : 0.30f;
        if (_broodWave >= 2 || brood.Vitals.Health > brood.Vitals.MaxHealth * threshold) return;
        _broodWave++; Announce?.Invoke(new(GameMessageType.Warning, "story.firstWatch.broodguards", 5, tick));
        // Two guards spawn 5 units either side of the centre line; they are tracked only so Reset
        // can remove them.
        foreach (float sx in new[] { -5f, 5f }) { var g = Spawn(66, PumproomsArena, 57.5f, sx); if (g is not null) _broodAdds.Add(g.EntityId); }
    }

    private void UpdateRedoubt(int tick)
    {
        // The null-forgiving operator assumes the catalog has a rule for the redoubt.
        int redoubtGate = ArenaAdmissionCatalog.For(RedoubtArena)!.RequiredQuestId;
        // Without settled roads, every living player in the arena counts; with them, only holders
        // of the gate quest. Ordering by id makes humans[0] deterministic.
        var living = _context.GetAllPlayers().Where(p => p.IsSpawned && p.IsAlive && p.ArenaIndex == RedoubtArena && (_context.WorldLab?.Definition.SettledOverworldRoads != true || p.Quests.Active.ContainsKey(redoubtGate) || p.Quests.Completed.Contains(redoubtGate))).OrderBy(p => p.PlayerId).ToArray();
        // Participants accumulate across the sortie and are cleared only by ResetExpedition.
        foreach (var player in living) _participants[player.PlayerId] = player;
        // An enemy that vanished without dying resets the sortie.
        if (_enemies.Any(id => _context.GetAgentIfExists(id) is null)) ResetExpedition(tick);
        // An empty arena starts a timer; a started or finished sortie resets 750 ticks later
        // unless a helper still has a target. Returning here spawns no waves while empty.
        if (living.Length == 0) { if (_emptySince == 0) _emptySince = tick; if (_phase >= 0 && tick - _emptySince >= 750 && !AnyHelperFighting()) ResetExpedition(tick); return; }
        _emptySince = 0;
        // The first arrival starts phase 0, whose wave spawns 400 ticks later.
        if (_phase == -1) { _phase = 0; _nextPhaseTick = tick + 400; Announce?.Invoke(new(GameMessageType.Warning, "story.firstWatch.redoubt.start", 8, tick)); }
        // A wave spawns only after the previous one is fully dead and its delay has passed; phase
        // 5 stops spawning until a reset.
        if (_phase >= 5 || _enemies.Count > 0 || tick < _nextPhaseTick) return;
        // Helpers are re-balanced before each wave, using the current player count.
        AdjustHelpers(living);
        int[][] phases = [[62, 63, 63], [69, 62, 1], [64, 63, 69, 1], [62, 62, 69, 63], [68, 64, 69]];
        float z = _phase switch { 0 => 25f, 4 => -45f, _ => -15f }; var wave = phases[_phase];
        // Enemies are spaced 5 units apart around the centre: three sit at -5, 0 and 5, and four
        // at -7.5, -2.5, 2.5 and 7.5.
        for (int i = 0; i < wave.Length; i++) { var spawned = Spawn(wave[i], RedoubtArena, (i - (wave.Length - 1) / 2f) * 5f, z); if (spawned is not null) _enemies.Add(spawned.EntityId); }
        // If no enemy spawned, the same phase is retried 50 ticks later instead of stalling
        // forever.
        if (_enemies.Count == 0) _nextPhaseTick = tick + 50;
    }

    private void OnDeath(EntityDiedEvent evt)
    {
        var victim = _context.GetAgentIfExists(evt.EntityId);
        // Deaths of agents no longer retrievable are ignored, including for the brood and wave
        // bookkeeping below.
        if (victim is null) return;
        var chapterRecipients = PveRecipients(evt, victim);
        // Each resolved recipient gets the Broodkeeper encounter, and the boss respawns 15000
        // ticks after death; _broodWave is zeroed on the next spawn.
        if (evt.EntityId == _broodId) { foreach (int id in chapterRecipients) { var participant = _context.GetPlayerIfExists(id); if (participant is not null) _quests.RecordEncounter(participant, Broodkeeper, evt.Tick); } _broodId = 0; _nextBroodTick = evt.Tick + 15000; }
        // Only sortie wave enemies continue past this point.
        if (!_enemies.Remove(evt.EntityId)) return;
        // Credits the phase being fought; a record bound to a different PlayerState instance is
        // replaced, not extended.
        foreach (int id in chapterRecipients) { var player = _context.GetPlayerIfExists(id); if (player is null) continue; if (!_contributedPhases.TryGetValue(id, out var record) || !ReferenceEquals(record.Player, player)) _contributedPhases[id] = record = new(player, []); record.Phases.Add(_phase); }
        if (_enemies.Count != 0) return;
        // The phase advances only when its last enemy dies, and the next wave waits 600 ticks.
        _phase++; _nextPhaseTick = evt.Tick + 600;
        // Phase 5 announces completion, phase 4 the marshal wave, and phases 1 to 3 use numbered
        // assault keys.
        string key = _phase == 5 ? "story.firstWatch.redoubt.complete" : _phase == 4 ? "story.firstWatch.redoubt.marshal" : $"story.firstWatch.redoubt.assault.{_phase}";
        Announce?.Invoke(new(GameMessageType.Info, key, 8, evt.Tick));
        if (_phase != 5) return;
        // A liveness check alone would reward anyone standing there at the end.
        // Only players who actually fought this sortie's required Phase 4 may finish it.
        foreach (var participant in _participants)
            if (_context.GetPlayerIfExists(participant.Key) is var current && current is not null && ReferenceEquals(current, participant.Value)
                && current.ArenaIndex == RedoubtArena && _contributedPhases.TryGetValue(participant.Key, out var record)
                && ReferenceEquals(record.Player, current) && record.Phases.Contains(4))
                _quests.RecordEncounter(current, Redoubt, evt.Tick);
    }

    private int[] PveRecipients(EntityDiedEvent evt, AIAgentState victim)
        => PveParticipation.ResolveRecipients(_context, evt, victim);

    private void AdjustHelpers(PlayerState[] humans)
    {
        // Dead or missing helpers are pruned first; the target is 3 minus the players, so one
        // player gets 2 helpers and three or more get none.
        _helpers.RemoveAll(id => _context.GetAgentIfExists(id) is not { IsAlive: true }); int target = Math.Max(0, 3 - humans.Length);
        // Excess helpers are removed from the end of the list.
        while (_helpers.Count > target) { _context.RemoveAgent(_helpers[^1]); _helpers.RemoveAt(_helpers.Count - 1); }
        // Helpers spawn at x = -5, 5, 15 and are owned by the lowest-id player; living is
        // non-empty here because the empty case returned earlier.
        while (_helpers.Count < target) { var h = Spawn(69, RedoubtArena, -5f + _helpers.Count * 10f, 50f, humans[0]); if (h is null) break; _helpers.Add(h.EntityId); }
    }

    private AIAgentState? Spawn(int creatureId, int arena, float x, float z, PlayerState? owner = null)
    {
        // Returns null for an unknown creature id or a missing layout; callers treat null as a
        // failed spawn.
        if (!_context.GameData.TryGetCreature(creatureId, out var d) || _context.MultiArena is not { } layout) return null;
        var center = layout.ArenaCenters[arena]; var grid = _context.GetGridForArena(arena); var pos = new Stride.Core.Mathematics.Vector3(center.X + x, 0f, center.Z + z);
        // An invalid spawn point is moved to the nearest valid cell the grid finds with a search
        // argument of 4, and the spawn fails if there is none.
        if (grid is not null && !grid.IsValidSpawnPosition(pos.X, pos.Z))
        {
            var fallback = grid.FindNearestValidCell(pos.X, pos.Z, 4);
            if (fallback is null) return null;
            pos = new Stride.Core.Mathematics.Vector3(fallback.Value.Item1, 0f, fallback.Value.Item2);
        }
        // Helpers join the owner's team, fight aggressively and get a leash range of 80.
        var ai = ProgressionGateSystem.BuildGuardConfig(d, 50); if (owner is not null) ai = ai with { TeamId = owner.TeamId, BehaviorType = AIBehaviorType.Aggressive, LeashRange = 80f };
        // Helpers get 500 health whatever the creature data says.
        var maxHealth = owner is null ? d.MaxHealth : 500f;
        // The helper name depends on how many helpers exist at spawn time: the first is the
        // Spearhand and later ones are Shieldhands.
        var agent = _context.CreateAgent((System.Numerics.Vector3)pos, ai, owner is null ? d.Name : _helpers.Count == 0 ? "Watch Spearhand" : "Watch Shieldhand", arena, creatureId, d.Level, maxHealth);
        agent.IsWorldAnchored = true; agent.EquippedWeaponType = d.WeaponType; agent.Radius *= d.CollisionRadiusFactor;
        CreaturePersonalities.Stamp(agent, d.Class, d.Ai, d);
        CreatureLootPlanner.Assign(_context, agent);
        // The guard position is stored through a read-modify-write of State and equals the final
        // spawn point, including a fallback cell.
        var state = agent.State; state.GuardPosition = (System.Numerics.Vector3)pos; agent.State = state;
        // Helpers take the owner's squad orders, and a Free position mode becomes FollowOwner.
        if (owner is not null) { agent.IsExpeditionHelper = true; agent.OwnerPlayerId = owner.PlayerId; agent.TeamId = owner.TeamId; owner.SquadOrders.ApplyTo(agent); if (agent.SquadPositionMode == SquadPositionMode.Free) agent.SquadPositionMode = SquadPositionMode.FollowOwner; }
        return agent;
    }

    private bool AnyHelperFighting() => _helpers.Any(id => _context.GetAgentIfExists(id) is { IsAlive: true } a && a.State.TargetEntityId != 0);
    /// <summary>
    /// Clears the sortie and its credit, leaves the brood alone, and lets a new sortie begin 400
    /// ticks after players return.
    /// </summary>
    private void ResetExpedition(int tick) { foreach (int id in _enemies.Concat(_helpers)) _context.RemoveAgent(id); _enemies.Clear(); _helpers.Clear(); _participants.Clear(); _contributedPhases.Clear(); _phase = -1; _nextPhaseTick = tick + 400; }
    /// <summary>
    /// Each barrier change also resets snapshot state for the arena session.
    /// </summary>
    private void ChangeBarrier(WallSegment wall, bool closed) { _context.SetChapterBarrier(PumproomsArena, wall, closed); _snapshots.ResetForArenaSession(); }
    public void Reset()
    {
        // Full reset, including the brood; clearing _initialized makes the next Update rebuild and
        // close both walls.
        ResetExpedition(_context.CurrentTick); if (_broodId != 0) _context.RemoveAgent(_broodId); foreach (int id in _broodAdds) _context.RemoveAgent(id);
        _broodAdds.Clear(); _broodId = 0; _broodWave = 0; _nextBroodTick = 0;
        _initialized = _deepOpen = _shortcutOpen = _pump = _infirmary = false;
    }

    internal void WriteState(BinaryWriter writer)
    {
        // Field order here is the serialised format, so any reader must consume values in exactly
        // this sequence.
        writer.Write(_context.ChapterMechanisms); writer.Write(_initialized); writer.Write(_deepOpen); writer.Write(_shortcutOpen); writer.Write(_pump); writer.Write(_infirmary);
        writer.Write(_phase); writer.Write(_nextPhaseTick); writer.Write(_emptySince);
        writer.Write(_broodId); writer.Write(_broodWave); writer.Write(_nextBroodTick);
        // Ids are sorted so that set and list iteration order does not change the written bytes.
        void WriteInts(IEnumerable<int> values) { var stable = values.OrderBy(id => id).ToArray(); writer.Write(stable.Length); foreach (int id in stable) writer.Write(id); }
        WriteInts(_enemies); WriteInts(_helpers); WriteInts(_broodAdds);
        // Only contribution records still bound to the current player for that id are written.
        var contributions = _contributedPhases.Where(p => _context.GetPlayerIfExists(p.Key) == p.Value.Player).OrderBy(p => p.Key).ToArray();
        writer.Write(contributions.Length); foreach (var contribution in contributions) { writer.Write(contribution.Key); WriteInts(contribution.Value.Phases); }
    }

    private void OnLoadoutQuestMilestone(int playerId, int questId, string milestone, int tick)
    {
        // Reacts only to quest 58 being accepted or granted while its lesson is active.
        if (questId != LoadoutQuestId || milestone is not ("Accepted" or "Granted")) return;
        var player = _context.GetPlayerIfExists(playerId);
        if (player is null || !HasActiveLoadoutLesson(player)) return;
        // The baseline is captured before publishing, so gear held at acceptance is marked initial
        // first.
        EnsureLoadoutBaseline(player);
        var quest = player.Quests.Active[LoadoutQuestId];
        _pendingLoadoutAcceptances[playerId] = (player, quest);
        // The entry stays pending until the bus delivers this event to OnLoadoutAccepted.
        _context.EventBus.Publish(new LoadoutAcceptedEvent(player, quest));
    }

    private void OnLoadoutAccepted(LoadoutAcceptedEvent evt)
    {
        // Clears the pending entry only for the same player and quest instances, so a stale event
        // leaves a newer entry in place.
        if (_pendingLoadoutAcceptances.TryGetValue(evt.Player.PlayerId, out var pending)
            && ReferenceEquals(pending.Player, evt.Player) && ReferenceEquals(pending.Quest, evt.Quest))
            _pendingLoadoutAcceptances.Remove(evt.Player.PlayerId);
    }

    private bool IsLoadoutAcceptancePending(PlayerState player)
    {
        // A pending entry counts only while the same player instance still has the same active
        // quest object; otherwise it is stale and dropped.
        if (!_pendingLoadoutAcceptances.TryGetValue(player.PlayerId, out var pending)) return false;
        if (ReferenceEquals(pending.Player, player)
            && player.Quests.Active.TryGetValue(LoadoutQuestId, out var active) && ReferenceEquals(pending.Quest, active))
            return true;
        _pendingLoadoutAcceptances.Remove(player.PlayerId); return false;
    }

    private void OnItemCollected(ItemCollectedEvent evt)
    {
        if (evt.Quantity <= 0) return; // Removals are not acquisitions.
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || !HasActiveLoadoutLesson(player) || IsLoadoutAcceptancePending(player) || !IsLessonItem(evt.ItemTemplateId)
            // The chapter-one starter gear may be equipped at character creation; its
            // birth snapshot is *not* foreign work and must never count as this lesson.
            || player.Scenario.Flags.Contains(InitialLoadoutFlag(evt.ItemTemplateId))) return;
        // Marks the template as acquired during the lesson, which OnItemEquipped requires.
        player.Scenario.Flags.Add(AcquiredLoadoutFlag(evt.ItemTemplateId));
    }

    private void OnItemEquipped(ItemEquippedEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || !HasActiveLoadoutLesson(player) || IsLoadoutAcceptancePending(player)) return;
        // A first equip can itself create the baseline, using the event to see what the slot held
        // before.
        EnsureLoadoutBaseline(player, evt);
        // Only lesson-slot changes belong to this lesson.
        if ((evt.Slot.ToMask() & LessonSlots) == 0 || evt.ItemTemplateId == evt.ReplacedTemplateId
            || !IsLessonItem(evt.ItemTemplateId) || player.Scenario.Flags.Contains(InitialLoadoutFlag(evt.ItemTemplateId))
            // A catalogue-valid item acquired before this quest is ordinary progress. Only
            // an acceptance-time or later acquisition marker can satisfy the Loadout step.
            || !player.Scenario.Flags.Contains(AcquiredLoadoutFlag(evt.ItemTemplateId))) return;
        // Reached only for a lesson-slot item that changed, is not baseline gear and was acquired
        // during the lesson.
        _quests.RecordEncounter(player, Loadout, evt.Tick);
    }

    private void EnsureLoadoutBaseline(PlayerState player, ItemEquippedEvent? equipped = null)
    {
        // The baseline is taken once per player; later calls return because the flag is already
        // present.
        if (!player.Scenario.Flags.Add(LoadoutBaselineFlag)) return;
        // With no slot array, the baseline flag is still set, but no initial items are recorded.
        if (player.EquipmentState.Slots is null) return;
        for (int i = 0; i < player.EquipmentState.Slots.Length; i++)
            if ((((EquipmentSlot)i).ToMask() & LessonSlots) != 0)
            {
                // For the slot being equipped, the replaced template is used so the baseline
                // reflects the slot before this change.
                int templateId = equipped is { Slot: var slot } e && i == (int)slot ? e.ReplacedTemplateId : player.EquipmentState.Slots[i].TemplateId;
                // Template ids of 0 or below count as empty slots and are skipped.
                if (templateId > 0) player.Scenario.Flags.Add(InitialLoadoutFlag(templateId));
            }
    }

    private bool IsLessonItem(int templateId)
        => _context.ItemTemplates.TryGet(templateId, out var item) && (item.EquipSlots & LessonSlots) != 0;

    private static bool HasActiveLoadoutLesson(PlayerState player)
        => player.Quests.Active.TryGetValue(LoadoutQuestId, out var quest)
           && quest.State == QuestLifecycleState.Active;

    /// <summary>
    /// Template 310 yields "chapter1.loadout.initial.310" here and "chapter1.loadout.310" below.
    /// </summary>
    private static string InitialLoadoutFlag(int templateId) => $"chapter1.loadout.initial.{templateId}";
    private static string AcquiredLoadoutFlag(int templateId) => $"chapter1.loadout.{templateId}";
}
