/*
 * Keeps a roster of players and an arena index for each numbered encounter, and maps enemies to
 * encounters, so that it can decide whether two combat parties may engage. Begin issues an id,
 * Join and Leave edit its roster, TrackEnemy tags enemies, and End or Clear remove state.
 * TryResolveEngagement only rules when at least one side is a tracked enemy, and Allows turns that
 * ruling into a plain yes or no.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Spawning
{
    public sealed class WaveParticipationRegistry
    {
        /// <summary>
        /// Maps encounter id to the ids of joined players; Join and Leave ignore encounters that
        /// are not present.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _participants = new();
        /// <summary>
        /// Maps enemy id to encounter id; End leaves these entries in place, so only Clear removes
        /// them.
        /// </summary>
        private readonly Dictionary<int, int> _enemies = new();
        private readonly Dictionary<int, int> _arenas = new();
        private int _nextId;
        public int Begin(int arena = 0)
        {
            // Pre-increment makes the first id 1, and checked throws OverflowException instead of
            // wrapping past int.MaxValue.
            var id = checked(++_nextId);
            _participants.Add(id, new HashSet<int>());
            _arenas.Add(id, arena);
            return id;
        }
        public void Join(int encounter, int player)
        {
            if (_participants.TryGetValue(encounter, out var players)) players.Add(player);
        }
        public void Leave(int encounter, int player)
        {
            if (_participants.TryGetValue(encounter, out var players)) players.Remove(player);
        }
        public void End(int encounter)
        {
            _participants.Remove(encounter);
            _arenas.Remove(encounter);
        }
        /// <summary>
        /// A later call for the same enemy overwrites its encounter.
        /// </summary>
        public void TrackEnemy(int encounter, int enemy) => _enemies[enemy] = encounter;
        public bool Contains(int encounter, int player) => _participants.TryGetValue(encounter, out var players) && players.Contains(player);
        public void Clear()
        {
            _participants.Clear();
            _enemies.Clear();
            _arenas.Clear();
        }
        public bool TryResolveEngagement(
            SimulationContext context,
            int source,
            int target,
            out bool allowed,
            Combat.DamageSourceKind sourceKind = Combat.DamageSourceKind.Unspecified,
            Combat.DamageSourceKind targetKind = Combat.DamageSourceKind.Unspecified)
        {
            var sourceEncounter = 0;
            var targetEncounter = 0;
            // Only unspecified or creature kinds are looked up as wave enemies, so a player or
            // tower id that equals an enemy id is not taken for one.
            var sourceWave = Combat.DamageSourceKind.Unspecified == sourceKind || Combat.DamageSourceKind.Creature == sourceKind;
            var targetWave = Combat.DamageSourceKind.Unspecified == targetKind || Combat.DamageSourceKind.Creature == targetKind;
            var sourceEnemy = sourceWave && _enemies.TryGetValue(source, out sourceEncounter);
            var targetEnemy = targetWave && _enemies.TryGetValue(target, out targetEncounter);
            allowed = true;
            if (!sourceEnemy && !targetEnemy) return false;
            // Two tracked enemies are never allowed to engage each other, whatever their
            // encounters.
            if (sourceEnemy && targetEnemy) { allowed = false; return true; }
            var encounter = sourceEnemy ? sourceEncounter : targetEncounter;
            var otherId = sourceEnemy ? target : source;
            var ownerId = 0;
            var otherKind = sourceEnemy ? targetKind : sourceKind;
            context.TryGetCombatEntity(otherId, out var other);
            // A known kind replaces the generic lookup with the typed one; tower ids are decoded
            // first when they are encoded.
            other = otherKind switch
            {
                Combat.DamageSourceKind.Player => context.GetPlayerIfExists(otherId),
                Combat.DamageSourceKind.Creature => context.GetAgentIfExists(otherId),
                Combat.DamageSourceKind.Tower => context.GetTowerIfExists(SimulationEntityId.TryDecodeTower(otherId, out var towerId) ? towerId : otherId),
                _ => other,
            };
            if (other is not null)
                ownerId = other switch
                {
                    PlayerState owner => owner.PlayerId,
                    AI.AIAgentState agent => agent.OwnerPlayerId,
                    Building.TowerState tower => tower.OwnerPlayerId,
                    _ => 0,
                };
            var player = context.GetPlayerIfExists(ownerId);
            // Example: enemy 7 is tracked to encounter 1 in arena 2. A tower owned by spawned
            // player 5, who joined encounter 1 and stands in arena 2, is allowed. The same player
            // in arena 0, or after End, is refused.
            allowed = ownerId > 0 && player is not null && player.IsSpawned && Contains(encounter, ownerId) && _arenas.TryGetValue(encounter, out var arena) && player.ArenaIndex == arena;
            return true;
        }
        /// <summary>
        /// True when no tracked enemy is involved; the target kind stays Unspecified, so the target
        /// is always checked against the enemy table.
        /// </summary>
        public bool Allows(
            SimulationContext context,
            int source,
            int target,
            Combat.DamageSourceKind sourceKind = Combat.DamageSourceKind.Unspecified) =>
            !TryResolveEngagement(context, source, target, out var allowed, sourceKind) || allowed;
    }
}
