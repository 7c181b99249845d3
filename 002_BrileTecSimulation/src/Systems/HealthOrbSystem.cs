/*
 * Drops health orbs for their owning player when enemies die, and turns each collected orb into a
 * heal split into timed pulses. TryDrop creates a world pickup and records it. Update expires
 * stale orbs, collects the rest for their owner through TryCollect, and queues due pulses on the
 * damage system. A generation counter, bumped by ResetAttempt, marks orbs and heals from earlier
 * attempts as stale. CaptureHealing exposes pending heals in pickup-id order.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Systems
{
    public sealed class HealthOrbSystem
    {
        /// <summary>
        /// One collected orb's pending heal: Amount is queued once per pulse, and Completed counts
        /// the pulses already queued.
        /// </summary>
        private sealed class Healing
        {
            internal required PlayerState Player;
            internal int PickupId;
            internal int CollectedTick;
            internal int Completed;
            internal int Generation;
            internal float Amount;
        }

        private readonly SimulationContext _context;
        private readonly Combat.DamageSystem _damage;
        private readonly int _rate;
        private int _generation;
        public HealthOrbDropPolicy Policy { get; }
        private readonly Dictionary<int, WorldHealthOrbState> _orbs = new();
        private readonly HashSet<int> _deaths = new();
        private readonly List<Healing> _healing = new();
        private readonly List<World.WorldPickupState> _pickups = new();

        public HealthOrbSystem(SimulationContext context, Combat.DamageSystem damage, int tickRate, HealthOrbDropPolicy? policy = null)
        {
            _context = context;
            _damage = damage;
            // Clamped to at least 1 so that seconds-to-ticks conversions never multiply by zero or
            // a negative rate.
            _rate = Math.Max(1, tickRate);
            Policy = policy ?? new HealthOrbDropPolicy(0.1f, 1.0f, 0.1f, 3.0f, 6, 2.0f, 1.2f, 30.0f);
            Policy.Validate();
        }
        public WorldHealthOrbState? TryDrop(PlayerState owner, int enemyId, uint encounterSeed, bool elite, Vector3 position)
        {
            // _deaths.Add runs only once the owner and position checks pass, and before the drop
            // roll, so an enemy that fails the roll still counts as handled for this attempt.
            if (!owner.IsAlive
                || !owner.IsSpawned
                || owner.ArenaIndex != 0
                || !ReferenceEquals(_context.GetPlayerIfExists(owner.PlayerId), owner)
                || !float.IsFinite(position.X)
                || !float.IsFinite(position.Y)
                || !float.IsFinite(position.Z)
                || !_deaths.Add(enemyId)
                || !Policy.ShouldDrop(encounterSeed, elite)) return null;
            int tick = _context.CurrentTick;
            int expire = tick + (int)MathF.Ceiling(Policy.LifetimeSeconds * _rate);
            // The seed sets the spot: its low 16 bits give the angle and the bits above them give
            // a radius from 1.4 to under 1.8. Example: seed 0x00034000 gives 16384/65536 = a
            // quarter turn, so theta = π/2, and radius = 1.4 + 3/1000 × 0.4 = 1.4012.
            float theta = (float)(encounterSeed % 65536u) / 65536.0f * MathF.PI * 2.0f;
            float radius = 1.4f + (float)((encounterSeed >> 16) % 1000u) / 1000.0f * 0.4f;
            // Up to eight tries, turning 45° each time around a full circle. A candidate must be a
            // valid spawn cell in sight of the death point. If none passes, or the grid or layout
            // is null, the orb stays at the death position.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                var candidate = position + new Vector3(MathF.Cos(theta) * radius, 0.0f, MathF.Sin(theta) * radius);
                var navigation = _context.NavigationGrid;
                if (navigation is not null
                    && navigation.IsValidSpawnPosition(candidate.X, candidate.Z)
                    && _context.ArenaLayout is not null
                    && World.WallCollisionHelper.HasLineOfSight(_context.ArenaLayout, position.X, position.Z, candidate.X, candidate.Z))
                {
                    position = candidate;
                    break;
                }
                theta += MathF.PI * 0.25f;
            }
            var lifecycle = World.WorldDropLifecycle.CreatureLoot(owner.PlayerId, expire, expire, tick + (int)MathF.Ceiling(Policy.SettleSeconds * _rate));
            var pickup = _context.CreateHealthOrbPickup(position, tick, Policy.CollectionRadius, lifecycle);
            var orb = new WorldHealthOrbState(pickup.PickupId, owner, _generation, expire);
            _orbs.Add(orb.PickupId, orb);
            return orb;
        }

        public bool TryCollect(PlayerState player, World.WorldPickupState pickup)
        {
            int tick = _context.CurrentTick;
            // At most 64 heals run at once. The orb must belong to this player, the player must be
            // the live registered instance and hurt, and the distance is compared squared against
            // the radius.
            if (_healing.Count >= 64
                || !pickup.IsHealthOrb
                || !_orbs.TryGetValue(pickup.PickupId, out var orb)
                || !ReferenceEquals(player, orb.Owner)
                || !ReferenceEquals(_context.GetPlayerIfExists(player.PlayerId), player)
                || !player.IsAlive
                || !player.IsSpawned
                || player.ArenaIndex != 0
                || !float.IsFinite(player.X)
                || !float.IsFinite(player.Y)
                || !float.IsFinite(player.Vitals.Health)
                || !float.IsFinite(player.Vitals.MaxHealth)
                || player.Vitals.MaxHealth <= 0.0f
                || player.Vitals.Health >= player.Vitals.MaxHealth
                || !pickup.CanCollect(player.PlayerId, tick)
                || Vector2.DistanceSquared(new Vector2(player.X, player.Y), new Vector2(pickup.Position.X, pickup.Position.Z)) > Policy.CollectionRadius * Policy.CollectionRadius)
                return false;
            // The orb is dropped from _orbs only after the world pickup is actually removed, so a
            // failed removal leaves it available to collect later.
            if (!_context.RemoveWorldPickup(pickup.PickupId, Snapshot.WorldObjectRemovalReason.Collected, player.PlayerId)) return false;
            _orbs.Remove(pickup.PickupId);
            // The per-pulse amount is fixed from max health at collection; for example, MaxHealth
            // 200 with HealFraction 0.3 and 6 pulses gives 10 per pulse.
            _healing.Add(new Healing
            {
                PickupId = pickup.PickupId,
                Player = player,
                CollectedTick = tick,
                Generation = _generation,
                Amount = player.Vitals.MaxHealth * Policy.HealFraction / Policy.Pulses,
            });
            return true;
        }

        public void Update()
        {
            int tick = _context.CurrentTick;
            _context.ReadWorldPickups(_pickups);
            // Orbs are checked only while their pickup is in the world list; expired, orphaned or
            // stale ones are removed, and the rest are offered to their owner.
            foreach (var pickup in _pickups)
                if (_orbs.TryGetValue(pickup.PickupId, out var orb))
                {
                    if (tick >= orb.ExpireTick
                        || !orb.Owner.IsAlive
                        || orb.Generation != _generation
                        || !ReferenceEquals(_context.GetPlayerIfExists(orb.Owner.PlayerId), orb.Owner))
                    {
                        _context.RemoveWorldPickup(pickup.PickupId, Snapshot.WorldObjectRemovalReason.Expired);
                        _orbs.Remove(pickup.PickupId);
                    }
                    else TryCollect(orb.Owner, pickup);
                }
            // Runs after collection, so a heal started this tick is evaluated at once; walking
            // backwards keeps indexes valid across RemoveAt.
            for (int i = _healing.Count - 1; i >= 0; i--)
            {
                var healing = _healing[i];
                // A heal from an older generation, for a dead player, or for a replaced player
                // instance is dropped along with its remaining pulses.
                if (healing.Generation != _generation || !healing.Player.IsAlive || !ReferenceEquals(_context.GetPlayerIfExists(healing.Player.PlayerId), healing.Player))
                {
                    _healing.RemoveAt(i);
                    continue;
                }
                // Pulse k is due at CollectedTick + ceil(k × HealSeconds × rate / Pulses). With 2
                // s, rate 20 and 6 pulses, that is +7, +14, +20 and so on up to +40. The loop
                // catches up on several pulses if ticks were skipped.
                while (healing.Completed < Policy.Pulses && tick >= healing.CollectedTick + (int)MathF.Ceiling((healing.Completed + 1) * Policy.HealSeconds * _rate / Policy.Pulses))
                {
                    _damage.QueueHealing(healing.Player.PlayerId, healing.Player.PlayerId, healing.Amount);
                    healing.Completed++;
                }
                if (healing.Completed == Policy.Pulses) _healing.RemoveAt(i);
            }
        }
        public void ResetAttempt()
        {
            // Removes every live orb from the world, then bumps the generation so that orb states
            // handed out earlier read as stale.
            foreach (var pickupId in _orbs.Keys) _context.RemoveWorldPickup(pickupId, Snapshot.WorldObjectRemovalReason.Expired);
            _orbs.Clear();
            _healing.Clear();
            _deaths.Clear();
            _generation++;
        }
        public IReadOnlyList<Snapshot.HealthOrbHealingSnapshot> CaptureHealing()
        {
            if (_healing.Count == 0)
                return Array.Empty<Snapshot.HealthOrbHealingSnapshot>();
            var snapshots = new Snapshot.HealthOrbHealingSnapshot[_healing.Count];
            for (var index = 0; index < snapshots.Length; index++)
            {
                var healing = _healing[index];
                snapshots[index] = new Snapshot.HealthOrbHealingSnapshot(
                    healing.PickupId,
                    healing.Player.PlayerId,
                    healing.CollectedTick,
                    healing.Completed,
                    Policy.Pulses,
                    (int)MathF.Ceiling(Policy.HealSeconds * _rate),
                    healing.Amount,
                    healing.Generation);
            }

            // Sorting by pickup id gives an order that does not depend on collection order.
            Array.Sort(
                snapshots,
                static (first, second) => first.PickupId.CompareTo(second.PickupId));
            return snapshots;
        }
    }
}
