/*
 * Builds, for each actor with a current combat readout, a per-actor view of the world at the
 * snapshot tick. The view holds allied players and agents within 118 units that pass the occlusion
 * check, and for player actors also NPCs, pickups and towers, plus inventory and progression.
 * Capture first checks the snapshot against the context's current tick and scene epoch, then
 * refills reused player and agent buffers from the context. For each qualifying actor it gathers
 * the lists into Bounded collections that keep the 256 nearest entries sorted by squared distance,
 * then id. In duty-only mode, lists come back empty and flagged truncated unless the caller asks
 * for a full readout.
 */
using BrileTec.Shared.Diplomacy;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Simulation.Snapshot;

/// <summary>Authoritative actor-scoped target/world facts captured at simulation snapshot time.</summary>
public sealed class ActorWorldReadoutBuilder
{
    /// <summary>
    /// Shared result for early exits; the read-only wrapper means callers cannot add to the one
    /// instance that every empty capture returns.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, ActorWorldReadout> EmptyReadouts =
        new System.Collections.ObjectModel.ReadOnlyDictionary<int, ActorWorldReadout>(new Dictionary<int, ActorWorldReadout>());

    /// <summary>
    /// Visibility radius in world units; TryVisible compares squared distance against 118 × 118 =
    /// 13924, the same cutoff CombatReadoutBuilder writes as a literal.
    /// </summary>
    private const float VisibleLimit = 118f;

    private readonly SimulationContext _context;
    /// <summary>
    /// Reused buffers refilled by ReadPlayers and ReadAgents on each full capture, so two Capture
    /// calls on one builder share them.
    /// </summary>
    private readonly List<PlayerState> _players = new();
    private readonly List<AIAgentState> _agents = new();

    public ActorWorldReadoutBuilder(SimulationContext context) => _context = context;

    /// <summary>
    /// In duty-only mode an actor still gets its full readout when fullActorRequested says so.
    /// </summary>
    public IReadOnlyDictionary<int, ActorWorldReadout> Capture(WorldStateSnapshot snapshot, bool dutyOnly = false,
        Func<int, bool>? fullActorRequested = null)
    {
        // A snapshot from another tick, a missing arena layout or no combat readouts gives the
        // shared empty map; TryVisible and ArenaAt rely on ArenaLayout being non-null past this
        // point.
        if (_context.ArenaLayout is null || snapshot.Tick != _context.CurrentTick ||
            snapshot.CombatReadouts is not { Count: > 0 })
            return EmptyReadouts;
        var readouts = new Dictionary<int, ActorWorldReadout>();
        // Duty-only mode with no full-readout requests skips the player and agent lists entirely,
        // so the loops below see whatever the buffers held from the last full capture and must
        // not run in that mode.
        bool anyFull = !dutyOnly || fullActorRequested is not null;
        if (anyFull)
        {
            _context.ReadPlayers(_players);
            _context.ReadAgents(_agents);
        }
        // Left null when anyFull is false; fullActorRequested is then null too, so every actor
        // takes the duty-only branch below and the pickup loop that dereferences this map never
        // runs.
        var pickupsById = !anyFull
            ? null
            : _context.GetAllWorldPickups().ToDictionary(p => p.PickupId);
        foreach (var (id, combat) in snapshot.CombatReadouts)
        {
            // Skips entries whose key disagrees with their ActorId, or that were captured at
            // another tick or scene epoch, so a stale combat readout never yields a world readout.
            if (id != combat.ActorId || combat.Tick != snapshot.Tick ||
                combat.SceneEpoch != _context.CombatSceneEpoch)
                continue;
            // A matching player wins and the agent lookup happens only when none exists, so
            // exactly one of self and agent is non-null past the next check.
            PlayerState? self = _context.GetPlayerIfExists(combat.ActorId);
            AIAgentState? agent = self is null ? _context.GetAgentIfExists(combat.ActorId) : null;
            if (self is null && agent is null) continue;
            if (self?.IsSpawned != true && agent?.IsSpawned != true) continue;
            float origin_x = self?.X ?? agent!.X;
            // Players keep their ground-plane second coordinate in Y, agents in Z; both become
            // origin_z for the distance and visibility helpers.
            float origin_z = self?.Y ?? agent!.Z;
            int arenaIndex = self?.ArenaIndex ?? agent!.ArenaIndex;
            if (!float.IsFinite(origin_x) || !float.IsFinite(origin_z)) continue;
            // Duty-only actors keep arena index and progression but get empty lists with every
            // truncated flag set to true and a null inventory.
            if (dutyOnly && fullActorRequested?.Invoke(combat.ActorId) != true)
            {
                readouts.Add(combat.ActorId, new ActorWorldReadout(combat.ActorId, snapshot.Tick,
                    combat.SceneEpoch, arenaIndex, Array.Empty<CombatTargetReadout>(), true,
                    Array.Empty<VisibleNpc>(), true, Array.Empty<VisiblePickup>(), true,
                    Array.Empty<VisibleStructure>(), true, null,
                    self is null ? null : new PlayerProgressionReadout(self, _context.GameData)));
                continue;
            }
            var targets = new Bounded<CombatTargetReadout>();
            var npcs = new Bounded<VisibleNpc>();
            var pickups = new Bounded<VisiblePickup>();
            var structures = new Bounded<VisibleStructure>();
            foreach (var player in _players)
            {
                if (player.PlayerId == combat.ActorId || !player.IsSpawned || !player.IsAlive ||
                    player.ArenaIndex != arenaIndex)
                    continue;
                // For an agent actor, alliance goes through its resolved minion owner when it has
                // one; an unowned agent matches players only by equal TeamId.
                bool allied = self is not null
                    ? Allied(self, player)
                    : DiplomacyResolver.TryResolveMinionOwner(_context, agent!, out var owner)
                        ? Allied(owner, player) : agent!.TeamId == player.TeamId;
                if (allied && TryVisible(player.X, player.Y, false, out var distance))
                    targets.Add(player.PlayerId, SmallDistance(player.X, player.Y), new CombatTargetReadout(
                        player.PlayerId, distance, 0f));
            }
            foreach (var other in _agents)
            {
                if (other.EntityId == combat.ActorId || !other.IsSpawned || !other.IsAlive ||
                    other.ArenaIndex != arenaIndex)
                    continue;
                // A player actor tests agents through AlliedAgent directly; an agent actor uses
                // its owner if it resolves one, otherwise it lists only unowned agents on its own
                // team.
                PlayerState? minionOwner = self
                    ?? (DiplomacyResolver.TryResolveMinionOwner(_context, agent!, out var owner) ? owner : null);
                bool allied = minionOwner is not null
                    ? AlliedAgent(minionOwner, other)
                    : !DiplomacyResolver.TryResolveMinionOwner(_context, other, out _)
                      && agent!.TeamId == other.TeamId;
                if (allied && TryVisible(other.X, other.Z, false, out var distance))
                    targets.Add(other.EntityId, SmallDistance(other.X, other.Z),
                        new CombatTargetReadout(other.EntityId, distance, 0f));
            }
            // NPCs, pickups and towers are gathered only for player actors; agent actors get empty
            // arrays with truncated false.
            if (self is not null)
            {
                foreach (var npc in snapshot.Npcs)
                    if (npc.ArenaIndex == arenaIndex && TryVisible(npc.X, npc.Z, false, out var distance))
                        npcs.Add(npc.NpcId, SmallDistance(npc.X, npc.Z), new VisibleNpc(npc, distance));
                // Pickups use the centre-only visibility test and are filtered by the arena that
                // ArenaAt computes from their position, not by a stored index.
                foreach (var pickup in snapshot.WorldPickups)
                    if (TryVisible(pickup.Position.X, pickup.Position.Z, true, out var distance)
                        && ArenaAt(pickup.Position.X, pickup.Position.Z) == arenaIndex)
                    {
                        // Collectible needs the authoritative pickup for this id, CanCollect for
                        // this player at this tick and, for a health orb, ownership by this player
                        // with health below max; an owned orb seen at 100 of 100 health is listed
                        // but not collectible.
                        bool collectible = pickupsById!.TryGetValue(pickup.PickupId, out var authoritative)
                            && authoritative.CanCollect(self.PlayerId, snapshot.Tick)
                            && (!authoritative.IsHealthOrb
                                || (authoritative.OwnerPlayerId == self.PlayerId
                                    && self.Vitals.Health < self.Vitals.MaxHealth));
                        pickups.Add(pickup.PickupId, SmallDistance(pickup.Position.X, pickup.Position.Z),
                            new VisiblePickup(pickup, distance, collectible));
                    }
                foreach (var tower in snapshot.Towers)
                {
                    // Position, combat-target gating and visibility all come from the
                    // authoritative tower rather than the snapshot entry; towers failing the gate
                    // are not listed.
                    var authoritative = _context.GetTowerIfExists(tower.TowerId);
                    if (authoritative is null ||
                        !StructureAttackGate.IsCombatTarget(authoritative, snapshot.Tick, arenaIndex) ||
                        !TryVisible(authoritative.Position.X, authoritative.Position.Z, false, out var distance))
                        continue;
                    // Attackable is true only when TryResolveRejection finds no reason to reject
                    // this player's attack.
                    bool attackable = !StructureAttackGate.TryResolveRejection(
                        _context, self, authoritative, out _);
                    structures.Add(tower.TowerId, SmallDistance(authoritative.Position.X,
                        authoritative.Position.Z), new VisibleStructure(tower, distance, attackable));
                }
            }
            InventorySlot[]? inventory = null;
            if (self is not null)
            {
                // Sixty UI slots are allocated per capture for each player; agents carry a null
                // inventory.
                inventory = new InventorySlot[60];
                self.CopyInventoryToUiSlots(inventory);
            }
            readouts.Add(combat.ActorId, new ActorWorldReadout(combat.ActorId, snapshot.Tick,
                combat.SceneEpoch, arenaIndex, targets.Values, targets.Truncated,
                npcs.Values, npcs.Truncated, pickups.Values, pickups.Truncated,
                structures.Values, structures.Truncated, inventory,
                self is null ? null : new PlayerProgressionReadout(self, _context.GameData)));

            // Squared distance used only as the Bounded sort key; it is never square-rooted.
            float SmallDistance(float targetX, float targetZ) =>
                (targetX - origin_x) * (targetX - origin_x) + (targetZ - origin_z) * (targetZ - origin_z);

            // Rejects non-finite or beyond-118-unit targets before the occlusion query; small
            // picks the centre test, otherwise the footprint test with 0.55f. Distance is set even
            // when occlusion fails, but callers read it only on true.
            bool TryVisible(float targetX, float targetZ, bool small, out float distance)
            {
                distance = 0f;
                float dx = targetX - origin_x;
                float dz = targetZ - origin_z;
                float squared = dx * dx + dz * dz;
                if (!float.IsFinite(squared) || squared > VisibleLimit * VisibleLimit) return false;
                bool visible = small
                    ? VisibilityOcclusionPolicy.IsCenterVisible(
                        _context.ArenaLayout!, _context.MultiArena, origin_x, origin_z, targetX, targetZ)
                    : VisibilityOcclusionPolicy.IsFootprintVisible(
                        _context.ArenaLayout!, _context.MultiArena, origin_x, origin_z, targetX, targetZ, 0.55f);
                distance = MathF.Sqrt(squared);
                return visible;
            }
        }
        return new System.Collections.ObjectModel.ReadOnlyDictionary<int, ActorWorldReadout>(readouts);
    }

    /// <summary>
    /// The same player counts as allied; otherwise the diplomacy relation of the two teams must be
    /// Allied.
    /// </summary>
    private bool Allied(PlayerState actor, PlayerState other) =>
        actor.PlayerId == other.PlayerId || _context.Diplomacy.Relate(actor.Team, other.Team) == DiplomacyRelation.Allied;

    /// <summary>
    /// An agent is allied to a player when it is that player's minion, when its resolved owner is
    /// allied to the player, or, lacking an owner, when team ids match.
    /// </summary>
    private bool AlliedAgent(PlayerState actor, AIAgentState other)
    {
        if (DiplomacyResolver.IsPlayerMinion(other) && other.OwnerPlayerId == actor.PlayerId)
            return true;
        return DiplomacyResolver.TryResolveMinionOwner(_context, other, out var owner)
            ? Allied(actor, owner)
            : actor.TeamId == other.TeamId;
    }

    /// <summary>
    /// With multiple arenas the index comes from the position; otherwise every point maps to the
    /// single layout's arena.
    /// </summary>
    private int ArenaAt(float x, float z) => _context.MultiArena?.GetArenaIndex(x, z) ?? _context.ArenaLayout!.ArenaIndex;

    /// <summary>
    /// Keeps at most 256 entries in ascending squared distance, then ascending id, by insertion
    /// from the tail.
    /// </summary>
    private sealed class Bounded<T>
    {
        private const int Limit = 256;
        private readonly List<(int Id, float Distance, T Value)> _items = new();
        public bool Truncated { get; private set; }
        /// <summary>
        /// Copies values out in sorted order on every access.
        /// </summary>
        public T[] Values => _items.Select(i => i.Value).ToArray();
        /// <summary>
        /// Walks back past entries that sort after the new one: with distances [4 (id 3), 4 (id 7),
        /// 9], adding id 5 at 4 stops at index 1, between ids 3 and 7. At 256 entries Truncated is
        /// set, a new item landing at index 256 is dropped, otherwise the farthest entry is removed
        /// first.
        /// </summary>
        public void Add(int id, float distanceSquared, T value)
        {
            int index = _items.Count;
            while (index > 0 && (_items[index - 1].Distance > distanceSquared ||
                (_items[index - 1].Distance == distanceSquared && _items[index - 1].Id > id)))
                index--;
            if (_items.Count == Limit)
            {
                Truncated = true;
                if (index == Limit) return;
                _items.RemoveAt(Limit - 1);
            }
            _items.Insert(index, (id, distanceSquared, value));
        }
    }
}
