using CombatCore.Damage;
using CombatCore.Determinism;
using System;
using System.Linq;
using BrileTec.Shared.Settlement;
using System.Collections.Generic;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Simulation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Buffs;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Settlement;

namespace BrileTec.Simulation.Combat
{
    /// <summary>
    /// <para>Platform: Aldeto 共通</para>
    /// <para>Process: Simulation Server — evaluates damage packets,
    /// critical hits, life-steal, and entity death.</para>
    /// <para>Contract: <see cref="Update"/> drains the
    /// damage queue, resolves status modifiers, and triggers death state.</para>
    /// </summary>
    public class DamageSystem
    {
    private readonly SimulationContext _context;
    private readonly SupportParticipationLedger _support;

        private const uint CriticalHitStreamTag = 3239517345u;
        private const int MaxDamageEventsPerTick = 4096;
        private const float BaseMeleeDamage = 25f;
	        
	        /// <summary>Priority 200 — write phase (damage resolution).</summary>
        public int Priority => 200;

        // ── Death Events ──

        /// <summary>Fires when a PlayerState transitions from alive to dead.</summary>
        public event Action<int, int>? EntityDied;

        /// <summary>Fires with the damage source attribution when a player transitions from alive to dead.</summary>
        internal event Action<int, int, DamageSourceKind>? PlayerDied;

        /// <summary>Fires after each individual damage event is resolved (dealt value, player).</summary>
        public event Action<int, int, float, bool>? DamageDealt;

        /// <summary>
        /// Fires after a packet resolves, including zero-damage invulnerability hits.
        /// </summary>
        public event Action<ResolvedDamageEvent>? DamageResolved;

        /// <summary>
        /// Fires for every combat event produced by this system.
        /// The network layer subscribes here for ALL clients — it does not
        /// know about individual players, segments, or distance.
        /// Subscribe once: WorldSimulation.DamageSystem.SimulationEventGenerated += YourNetworkCallback;
        /// </summary>
        public event Action<SimulationEventPayload>? SimulationEventGenerated;

        private readonly Queue<DamageRequest> _damageQueue = new();
        private readonly Queue<HealEvent> _healQueue = new();

        // Reusable read buffers — cleared then refilled each tick. Zero alloc.
        private readonly List<PlayerState> _playerReadBuffer = new();
        private readonly List<AIAgentState> _agentReadBuffer = new();

        // ── Constructor ──

        /// <summary>Initializes combat evaluation state.</summary>
        public DamageSystem(SimulationContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _support = new SupportParticipationLedger(context);
        }

        internal void GrantAreaProtection(ICombatEntity patient, PlayerState owner,
            int until, float reduction) =>
            _support.Protect(patient, owner, until, reduction);

        internal void ClearSupportParticipation() => _support.Clear();
        internal void WriteSupportState(System.IO.BinaryWriter writer) =>
            _support.WriteState(writer);
        
	        public void SetAISystem(AISystem aiSystem)
	        {
	            _aiSystem = aiSystem;
	        }
	
	        // ── Update ──

        /// <summary>
        /// Evaluates damage queue: computes resolved damage, applies status
        /// mods, triggers deaths. Then processes healing queue.
        /// </summary>
        public void Update(SimulationGameTime gameTime)
        {
            // The sequence restarts at zero each tick. Together with the tick number in the crit
            // seed, this keeps each roll unique within the tick and reproducible across runs.
            _damageSequence = 0;
            // Process damage events up to a per-tick budget. When the queue
            // reaches MaxDamageEventsPerTick the remaining events are dropped:
            // an exploding 1M-event queue is a bug, not work to simulate.
            int processed = 0;
            // Packets queued while the queue drains, such as thorns reflections, join the same
            // queue. They are processed this tick and count against the same budget.
            while (_damageQueue.Count > 0 && processed < MaxDamageEventsPerTick)
            {
                DamageRequest dmg = _damageQueue.Dequeue();
                ProcessDamage(dmg);
                processed++;
            }
            // Anything still queued after the budget is used up is dropped rather than carried
            // into the next tick. Only a warning records it.
            if (_damageQueue.Count > 0)
            {
                int discarded = _damageQueue.Count;
                _damageQueue.Clear();
                SimLogger.Warn($"DamageSystem discarded {discarded} queued event(s) after reaching the {MaxDamageEventsPerTick}-event safety cap at tick {_context.CurrentTick}.");
            }

            // Healing runs after all damage, so life-steal heals queued by this tick's hits land
            // in this same tick. A heal cannot save a target whose health already reached zero,
            // because dead targets are skipped.
            while (_healQueue.Count > 0)
            {
                HealEvent heal = _healQueue.Dequeue();
                ProcessHealing(heal);
            }

            // Deaths are detected last, after both queues have drained. As a result, a unit that
            // drops to zero and is healed in the same pass is still skipped by ProcessHealing,
            // since its Vitals already report it dead.
            CheckDeaths();
        }

        // ── Public API (called by SkillSystem, CastingSystem, AI) ──

        /// <summary>Enqueues a damage packet for evaluation.</summary>
        public void QueueDamage(int targetId, int sourceId, float baseDamage,
            DamageType damageType, bool canCrit = true,
            DamageImpactProfile impactProfile = DamageImpactProfile.None)
        {
            QueueDamage(new DamageRequest(
                targetId,
                sourceId,
                baseDamage,
                damageType,
                ResolveDefaultScalingMode(damageType),
                canCrit,
                impactProfile: impactProfile));
        }

        internal void QueueDamage(int targetId, int sourceId, float baseDamage,
            DamageType damageType, DamageSourceKind sourceKind, bool canCrit = true,
            DamageImpactProfile impactProfile = DamageImpactProfile.None)
        {
            QueueDamage(new DamageRequest(
                targetId,
                sourceId,
                baseDamage,
                damageType,
                ResolveDefaultScalingMode(damageType),
                canCrit,
                impactProfile: impactProfile)
            {
                SourceKind = sourceKind
            });
        }

        /// <summary>Enqueues a typed damage request for evaluation.</summary>
        public void QueueDamage(DamageRequest request)
        {
            // A caller-supplied positive EventId is kept, so a re-queued or forwarded request
            // keeps its identity. Zero or a negative id gets the next id from a counter that only
            // ever increases.
            long eventId = request.EventId > 0L
                ? request.EventId
                : ++_nextDamageEventId;
            _damageQueue.Enqueue(request with { EventId = eventId });
        }

        /// <summary>Enqueues a healing event for evaluation.</summary>
        public void QueueHealing(int targetId, int sourceId, float amount,
            float sourceOutputMultiplier = 1f) =>
            _healQueue.Enqueue(new HealEvent
            {
                TargetId = targetId, SourceId = sourceId, Amount = amount,
                SourceOutputMultiplier = sourceOutputMultiplier
            });

        /// <summary>
        /// Publish a non-damage/non-health combat payload into the same outbound
        /// event stream used by damage, heal, and death notifications.
        /// </summary>
        public void EmitSimulationEvent(SimulationEventPayload payload) =>
            SimulationEventGenerated?.Invoke(payload);
        
	        // ── Private ──

        private static float ArmorHalfReductionConstant = 100f;

        private void ProcessDamage(DamageRequest dmg)
        {
            // The kind is resolved once here so that credit, attribution and the reflection source
            // all see the same value.
            if (dmg.SourceKind == DamageSourceKind.Unspecified)
            {
                dmg = dmg with
                {
                    SourceKind = ResolveUnspecifiedSourceKind(dmg.SourceId)
                };
            }

            // Hits on missing or already-dead targets are dropped without any event. The crit
            // sequence does not advance for them.
            if (!_context.TryGetCombatEntity(dmg.TargetId, out ICombatEntity? targetEntity) ||
                targetEntity == null || !targetEntity.IsAlive || targetEntity.Vitals.IsDead) return;

            // The critical-hit stream is seeded from the tick, source, target and a per-tick
            // sequence number, so the same queue order replays the same rolls. Reordering how
            // packets are queued or processed changes which hits crit.
            DeterministicRandomStream criticalHitRng = _context.AuthoritativeRng.CreateScopedStream(
                CriticalHitStreamTag,
                _context.CurrentTick,
                dmg.SourceId,
                dmg.TargetId,
                _damageSequence++);
            float finalDmg = CalculateFinalDamage(dmg, targetEntity, criticalHitRng, out bool wasCritical);
            AIAgentState? supportSource = dmg.SourceKind == DamageSourceKind.Creature
                ? _context.GetAgentIfExists(dmg.SourceId)
                : null;
            // Support mitigation runs after stat mitigation, so it reduces the already-resolved
            // amount.
            finalDmg = _support.Mitigate(targetEntity, supportSource, finalDmg);
            float healthBeforeHit = targetEntity.Vitals.Health;

            targetEntity.Vitals = targetEntity.Vitals.ApplyDamage(finalDmg);
            // The injury is measured as actual health lost, not finalDmg, so overkill beyond the
            // remaining health is not recorded.
            _support.Injure(targetEntity, supportSource,
                MathF.Max(0f, healthBeforeHit - targetEntity.Vitals.Health));

            // Participation is recorded only when health actually fell, which means a hit absorbed
            // entirely by support mitigation earns no credit.
            if (targetEntity is AIAgentState damagedAgent && targetEntity.Vitals.Health < healthBeforeHit)
            {
                PlayerState? creditPlayer = ResolveCreditPlayer(dmg);
                if (creditPlayer != null && creditPlayer.IsSpawned)
                    (damagedAgent.PveParticipation ??= new PveParticipation())
                        .Record(creditPlayer, _context.CurrentTick);
            }

            // Track last damage source for death attribution.
            targetEntity.LastDamageSourceId = dmg.SourceId;
            if (targetEntity is PlayerState damagedPlayer)
            {
                // The kind is stored next to the source id so that CheckDeaths can trust it only
                // if the id still matches LastDamageSourceId at death.
                _lastPlayerDamageSources[damagedPlayer.PlayerId] =
                    (dmg.SourceId, dmg.SourceKind);
            }

            // F-2S: tower HP damage stamps the intentional regen-delay tick for ALL attackers
            // (players, creatures, towers). Excludes zero-damage reflect events (finalDmg > 0).
            // This intentionally includes non-player attackers — a structure under siege regains
            // its own HP slowly just like a player does. See
            // ANALYSIS-TOWER-MECHANICS-DEFERRED-FIXES-2026-07-22 for rationale.
            if (finalDmg > 0f && targetEntity is TowerState targetedTower)
            {
                // The tower timestamp is set before the hostile-hit check, so every positive hit
                // delays regeneration even when no event is emitted.
                targetedTower.LastDamageTick = _context.CurrentTick;
                // Sprint 21 structure-attacked event fires from the hit path rather than a separate
                // per-tower scan so the one-shot flag transitions exactly on the first damage.
                if (!targetedTower.IsUnderConstruction(_context.CurrentTick)
                    && targetedTower.SettlementId > 0
                    && dmg.SourceKind == DamageSourceKind.Player
                    && _context.GetPlayerIfExists(dmg.SourceId) is { } hostilePlayer
                    && _context.Settlements.TryResolveSettlerKey(dmg.SourceId, out string attackerKey)
                    && _context.Settlements.TryGetCharter(targetedTower.SettlementId, out SettlementCharter attackerCharter)
                    && attackerCharter.ResolveRole(attackerKey) == SettlementRole.Outsider
                    && _context.Settlements.RecordHostileHit(
                        targetedTower.SettlementId, attackerKey, _context.Settlements.WorldAgeTicks(_context.CurrentTick),
                        _context.CurrentTick, out bool firstHit, hostilePlayer.DisplayName) && firstHit)
                    SimulationEventGenerated?.Invoke(
                        SimulationEventPayload.StructureAttacked(
                            dmg.SourceId,
                            SimulationEntityId.EncodeTower(targetedTower.TowerId),
                            targetedTower.SettlementId));
            }

            // GodMode storyboard: a PvP blow suppresses the natural regen for 4 seconds.
            // PvE damage and self-inflicted hits do not break the GodMode fantasy.
            if (targetEntity is PlayerState godTarget && godTarget.GodModeActive &&
                ResolveDamageSourceEntity(dmg) is PlayerState godAttacker &&
                godAttacker.GodModeActive && godAttacker != godTarget)
            {
                // Each qualifying hit pushes the suppression window four seconds past the current
                // tick, rather than stacking onto the existing window.
                godTarget.GodRegenSuppressedUntilTick =
                    _context.CurrentTick + SimulationTiming.SecondsToTicks(4f);
            }

            // Combat marks the victim's tick so the idle detector treats them
            // as engaged — a party retreating from melee must not be pulled
            // home mid-fight.
            if (targetEntity is AIAgentState damagedEnemy)
            {
                damagedEnemy.LastInteractionTick = _context.CurrentTick;
                // Only creatures store impact direction. Player and tower victims are skipped
                // here.
                RecordImpactAttribution(damagedEnemy, dmg);
            }
            if (ResolveDamageSourceEntity(dmg) is AIAgentState attackingEnemy)
            {
                attackingEnemy.LastInteractionTick = _context.CurrentTick;
            }

            // Notify external systems (KnowledgeSystem, AI recovery, etc.)
            DamageDealt?.Invoke(dmg.TargetId, dmg.SourceId, finalDmg, wasCritical);
            // DamageResolved carries whether this hit left the target dead. The death events
            // themselves fire later, from CheckDeaths.
            DamageResolved?.Invoke(new ResolvedDamageEvent(
                dmg,
                finalDmg,
                wasCritical,
                targetEntity.Vitals.IsDead));

            // ── Simulation Event Output ──
            // Always produce the event — the network layer receives it for ALL
            // clients via SimulationEventGenerated and handles interest filtering
            // (distance gating, visibility rules) at the relay level.
            // The simulation has no knowledge of who is listening or where they are.
            SimulationEventPayload simEvent = SimulationEventPayload.DamageDealt(
                    dmg.SourceId, dmg.TargetId, finalDmg, wasCritical,
                    targetEntity.Vitals.IsDead, dmg.DamageType, dmg.ImpactProfile);
            SimulationEventGenerated?.Invoke(simEvent);

            // Fury objective (DESIGN-PROVOCATION-AND-FURY-2026-07-20 §C/E):
            // landing damage on a provoked player credits the hit back to the
            // specific PROVOKER (a minion hit credits its owner and the minion),
            // so those count kills even though the death-credit rule excludes
            // non-provokers. Damage the player dealt to others never credits.
            if (finalDmg > 0f && dmg.SourceId != dmg.TargetId)
            {
                PlayerState? hitPlayer = _context.GetPlayerIfExists(dmg.TargetId);
                if (hitPlayer != null)
                {
                    hitPlayer.LastAttackerId = dmg.SourceId;
                    hitPlayer.LastAttackedTick = _context.CurrentTick;
                }
                // A hit on a minion counts as provoking its owning player.
                PlayerState? provokedTarget = hitPlayer
                    ?? (targetEntity is AIAgentState hitMinion
                        && DiplomacyResolver.TryResolveMinionOwner(
                            _context, hitMinion, out PlayerState? minionOwner)
                        ? minionOwner : null);
                if (provokedTarget is not null)
                {
                    if (dmg.SourceKind == DamageSourceKind.Player)
                        provokedTarget.RecordProvoker(dmg.SourceId, _context.CurrentTick);
                    else if (ResolveDamageSourceEntity(dmg) is AIAgentState provokerMinion
                             && DiplomacyResolver.TryResolveMinionOwner(
                                 _context, provokerMinion, out PlayerState? provokerPlayer)
                             && provokerPlayer.PlayerId != provokedTarget.PlayerId)
                    {
                        // The minion and its owner are both recorded, so either one can later
                        // count as the provoker. Hits between a minion and its own owner are
                        // excluded.
                        provokedTarget.RecordProvoker(provokerMinion.EntityId, _context.CurrentTick);
                        provokedTarget.RecordProvoker(provokerPlayer.PlayerId, _context.CurrentTick);
                    }
                }
            }

            // Life-steal heal (target_life_steal)
            if (dmg.CanLifeSteal)
                ApplyLifeSteal(dmg.SourceId, finalDmg);
        }

        /// <summary>Persists the directional input from the hit that opened this victim's global pass-through window.</summary>
        private void RecordImpactAttribution(AIAgentState victim, DamageRequest dmg)
        {
            victim.LastDamageImpactProfile = dmg.ImpactProfile;
            float sourceX = 0f;
            float sourceZ = 0f;
            float dx = 0f;
            float dz = 0f;
            // With no resolvable source position, dx and dz stay zero and the fallback angle below
            // is used.
            if (TryResolveSourceHorizontalPosition(dmg, out sourceX, out sourceZ))
            {
                dx = victim.X - sourceX;
                dz = victim.Z - sourceZ;
            }

            float length = MathF.Sqrt(dx * dx + dz * dz);
            // This threshold keeps the division below away from zero or near-zero lengths.
            if (length < 0.0001f)
            {
                // Coincident bodies have no natural source direction. Use a
                // victim-stable angle rather than an arbitrary axis so the whole
                // crowd does not collapse toward one artificial world axis.
                float golden = (uint)(victim.EntityId * -1640531535)
                    % 3600u;
                float angle = golden * 0.0017453294f;
                dx = MathF.Cos(angle);
                dz = MathF.Sin(angle);
                length = 1f;
            }
            // The stored direction always has unit length.
            victim.LastDamageImpactDirectionX = dx / length;
            victim.LastDamageImpactDirectionZ = dz / length;
        }

        private bool TryResolveSourceHorizontalPosition(DamageRequest damage,
            out float x, out float z)
        {
            ICombatEntity? source = ResolveDamageSourceEntity(damage);
            if (source is AIAgentState sourceAgent)
            {
                x = sourceAgent.X;
                z = sourceAgent.Z;
                return true;
            }
            if (source is PlayerState sourcePlayer)
            {
                x = sourcePlayer.X;
                z = sourcePlayer.Y;
                return true;
            }
            if (source is TowerState sourceTower)
            {
                x = sourceTower.Position.X;
                z = sourceTower.Position.Z;
                return true;
            }
            x = 0f;
            z = 0f;
            return false;
        }
        
        private DamageSourceKind ResolveUnspecifiedSourceKind(int sourceId)
        {
            // Encoded tower ids are checked first, so they are never looked up as players or
            // agents.
            if (SimulationEntityId.TryDecodeTower(sourceId, out _))
                return DamageSourceKind.Tower;

            bool playerExists = _context.GetPlayerIfExists(sourceId) is not null;
            bool agentExists = _context.GetAgentIfExists(sourceId) is not null;
            // An id that matches both a player and an agent, or neither, is ambiguous. It stays
            // Unspecified, and ResolveCreditPlayer then grants no credit for it.
            if (playerExists == agentExists) return DamageSourceKind.Unspecified;
            return agentExists ? DamageSourceKind.Creature : DamageSourceKind.Player;
        }

        /// <summary>
        /// Resolves real attacker participation that earns player PvE credit.
        /// Reflected damage, self-hits, and damage without an authoritative
        /// player/minion attacker cannot create credit. A recalled minion can
        /// still credit its owner when its own hit damaged the target earlier.
        /// </summary>
        private PlayerState? ResolveCreditPlayer(DamageRequest damage)
        {
            if (damage.SourceKind == DamageSourceKind.Unspecified) return null;

            ICombatEntity? sourceEntity = ResolveDamageSourceEntity(damage);
            return sourceEntity switch
            {
                PlayerState player => player,
                AIAgentState agent when DiplomacyResolver.TryResolveMinionOwner(
                    _context, agent, out PlayerState? owner) => owner,
                TowerState tower when tower.OwnerPlayerId > 0 =>
                    _context.GetPlayerIfExists(tower.OwnerPlayerId),
                _ => null
            };
        }

        /// <summary>
        /// Tower sources may arrive either encoded or as a raw tower id. Both forms resolve.
        /// </summary>
        private ICombatEntity? ResolveDamageSourceEntity(DamageRequest damage) =>
            damage.SourceKind switch
            {
                DamageSourceKind.Player => _context.GetPlayerIfExists(damage.SourceId),
                DamageSourceKind.Creature => _context.GetAgentIfExists(damage.SourceId),
                DamageSourceKind.Tower => SimulationEntityId.TryDecodeTower(damage.SourceId, out int towerId)
                    ? _context.GetTowerIfExists(towerId)
                    : _context.GetTowerIfExists(damage.SourceId),
                _ => _context.TryGetCombatEntity(damage.SourceId, out ICombatEntity? source) ? source : null
            };

        private float CalculateFinalDamage(DamageRequest dmg, ICombatEntity targetEntity,
            DeterministicRandomStream criticalHitRng, out bool wasCritical)
        {
            wasCritical = false;
            float dmgAmt = dmg.BaseDamage;

            // Use CombatStats from source and target
            ICombatEntity? sourceEntity = ResolveDamageSourceEntity(dmg);
            // A missing source uses Neutral stats, so damage from a despawned attacker still
            // resolves without an Attack bonus.
            CombatStatsComponent srcStats = sourceEntity != null ? sourceEntity.CombatStats : CombatStatsComponent.Neutral;
            CombatStatsComponent tgtStats = targetEntity != null ? targetEntity.CombatStats : CombatStatsComponent.Neutral;

            // Requests created with Default pick their scaling from the damage type, so
            // Unspecified damage gets no stat scaling.
            DamageScalingMode scalingMode = dmg.ScalingMode == DamageScalingMode.Default
                ? ResolveDefaultScalingMode(dmg.DamageType)
                : dmg.ScalingMode;

            // 1. Base damage scaling
            if (scalingMode != DamageScalingMode.None)
            {
                // Attack or MagicPower is added before the multipliers. For example, base 25 plus
                // Attack 15 with 20% amplification gives (25 + 15) × 1.2 = 48.
                dmgAmt += scalingMode == DamageScalingMode.Physical
                    ? srcStats.Attack
                    : srcStats.MagicPower;

                dmgAmt *= (1 + srcStats.DamageAmplification);
                dmgAmt *= ResolveStatusDamageDealtMultiplier(sourceEntity);
            }

            // NaN and infinite multipliers fall back to 1. Negative multipliers become zero, which
            // the floor at the end then raises to one.
            float sourceOutputMultiplier = float.IsFinite(dmg.SourceOutputMultiplier)
                ? MathF.Max(0f, dmg.SourceOutputMultiplier)
                : 1f;
            dmgAmt *= sourceOutputMultiplier;

            // 2. Critical Hit (Using SourceStats.CriticalChance)
            if (dmg.CanCrit && RollCritical(srcStats.CriticalChance, criticalHitRng))
            {
                // Crit is applied before mitigation, so resistance scales the critical amount too.
                dmgAmt *= srcStats.CriticalMultiplier;
                wasCritical = true;
            }

            // 3. Mitigation
            // Piercing from the source bypasses part of the target's relevant stat.
            float resistance;
            if (dmg.DamageType == DamageType.Physical)
            {
                // Penetration scales the defence stat before conversion. For example, Defense 200
                // with 50% penetration gives 100 armour, which is 0.5 resistance at a constant of
                // 100.
                resistance = ArmorToResistance(tgtStats.Defense * (1f - srcStats.ArmorPenetration));
            }
            else if (dmg.DamageType == DamageType.Magical)
            {
                resistance = ArmorToResistance(tgtStats.MagicResistance * (1f - srcStats.SpellPenetration));
            }
            else
            {
                // Other damage types use a direct resistance fraction, clamped to the range 0 to
                // 1, instead of the armour curve.
                resistance = DeterministicMathPolicy.Clamp01(tgtStats.GetResistance(dmg.DamageType));
            }
            dmgAmt *= (1f - resistance);

            // 3b. Flat damage reduction (relics such as Werfar's Spirit Heart).
            dmgAmt *= (1f - tgtStats.DamageReduction);

            // 3c. Active status effects — may amplify or reduce incoming damage (e.g. Vulnerable, Guard).
            if (targetEntity is IStatusEffectEntity statusTarget)
                dmgAmt *= statusTarget.StatusEffects.GetDamageTakenMultiplier();

            // 3c-fury. A player gathering a Supershock charge is a committed,
            // rooted target. Other actors keep full damage.
            if (targetEntity is PlayerState chargingTarget)
            {
                if (chargingTarget.SupershockCharge.IsChanneling)
                    dmgAmt *= 1f -
                        Math.Clamp(
                            chargingTarget.SupershockCharge.Tuning.ChannelDamageReduction,
                            0f,
                            0.95f);
            }

            // 3d. A GodMode player takes reduced damage from anything but
            // another GodMode player.
            if (targetEntity is PlayerState godModeTarget && godModeTarget.GodModeActive)
            {
                PlayerState? attackingPlayer = sourceEntity as PlayerState;
                if (attackingPlayer == null || !attackingPlayer.GodModeActive)
                    dmgAmt *= 0.33999997f;
            }

            // 4. Thorns — reflect a fraction of damage back to its source (fire_magic).
            if (dmg.CanReflect && tgtStats.Thorns > 0f && dmg.SourceId != dmg.TargetId)
            {
                // The reflected amount comes from damage after all mitigation but before the
                // one-point floor.
                float reflectedDmg = dmgAmt * tgtStats.Thorns;
                // The reflection swaps source and target, has no scaling, and passes false for
                // every flag. It keeps the origin event id of the first hit in a chain.
                QueueDamage(new DamageRequest(
                    dmg.SourceId,
                    dmg.TargetId,
                    reflectedDmg,
                    DamageType.Unspecified,
                    DamageScalingMode.None,
                    false,
                    false,
                    false,
                    0L,
                    dmg.OriginEventId > 0L ? dmg.OriginEventId : dmg.EventId)
                {
                                        SourceKind = targetEntity switch
                    {
                        PlayerState => DamageSourceKind.Player,
                        AIAgentState => DamageSourceKind.Creature,
                        TowerState => DamageSourceKind.Tower,
                        _ => DamageSourceKind.Unspecified
                    }
                });
            }

            // Every resolved hit deals at least one point, however high resistance or reduction
            // is. The result is then passed through AuthoritativeScalar so the value stays
            // deterministic.
            dmgAmt = AuthoritativeScalar.FromFloat(MathF.Max(1f, dmgAmt)).ToSingle();
            return dmgAmt;
        }

        /// <summary>
        /// The constant is static, so a new value affects every DamageSystem instance and takes
        /// effect from the next hit.
        /// </summary>
        internal static void SetArmorHalfReductionConstant(float value)
        {
            ArmorHalfReductionConstant = value;
        }

        /// <summary>
        /// This curve approaches but never reaches full resistance. At a constant of 100, armour
        /// 100 gives 0.5 and armour 300 gives 0.75, while zero or negative armour gives none.
        /// </summary>
        private static float ArmorToResistance(float armor) =>
            armor <= 0f ? 0f : armor / (armor + ArmorHalfReductionConstant);

        // Plunge days 21-23 — much sharper than Attack's old 1.5; the falling +
        // Z stats alone no longer carry a plunge. Ceiling is 1 + this (1.5× at
        // default), proven clear at Aldeto's level width. Server-authoritative,
        // so a tuning change needs no client update.
        private static float PlungeSpeedDamageBonusMax = 0.5f;

        /// <summary>Tuning seam, same pattern as the armor half-reduction: set from
        /// CharacterDamageConfig at composition and read by the plunge melee skills.</summary>
        internal static void SetPlungeSpeedDamageBonusMax(float value)
            => PlungeSpeedDamageBonusMax = value;

        /// <summary>Impact-speed damage multiplier from the emergence factor t ∈ [0,1].</summary>
        public static float ResolvePlungeSpeedDamageMultiplier(float t)
            => 1f + PlungeSpeedDamageBonusMax * Math.Clamp(t, 0f, 1f);

        /// <summary>
        /// The chance is clamped, so values at or below 0 never crit and values of 1 or above
        /// always do.
        /// </summary>
        private static bool RollCritical(float critChance, DeterministicRandomStream criticalHitRng)
        {
            return criticalHitRng.NextFloat() < DeterministicMathPolicy.Clamp01(critChance);
        }

        private static float ResolveStatusDamageDealtMultiplier(ICombatEntity? sourceEntity) =>
            sourceEntity switch
            {
                PlayerState player => player.StatusEffects.GetDamageDealtMultiplier(),
                AIAgentState enemy => enemy.StatusEffects.GetDamageDealtMultiplier(),
                _ => 1f
            };

        private static DamageScalingMode ResolveDefaultScalingMode(DamageType damageType) =>
            damageType switch
            {
                DamageType.Physical => DamageScalingMode.Physical,
                DamageType.Unspecified => DamageScalingMode.None,
                _ => DamageScalingMode.Magical
            };

        private readonly Dictionary<int, (int SourceId, DamageSourceKind SourceKind)> _lastPlayerDamageSources = new();
        private int _damageSequence;
        private long _nextDamageEventId;
        private BrileTec.Simulation.AI.AISystem? _aiSystem;

        private void ApplyLifeSteal(int sourceId, float damageDealt)
        {
            if (_context.TryGetCombatEntity(sourceId, out ICombatEntity? source) && source!.CombatStats.LifeStealPercent > 0f)
            {
                // LifeStealPercent is a percentage. For example, 200 damage at 10 heals 20, queued
                // as a self-heal.
                float healAmount = damageDealt * (source.CombatStats.LifeStealPercent / 100f);
                QueueHealing(sourceId, sourceId, healAmount);
            }
        }

        private void ProcessHealing(HealEvent heal)
        {
            if (!_context.TryGetCombatEntity(heal.TargetId, out ICombatEntity? targetEntity) ||
                targetEntity == null || !targetEntity.IsAlive || targetEntity.Vitals.IsDead) return;

            float healthBeforeHeal = targetEntity.Vitals.Health;
            // This uses the same sanitising rule as the damage output multiplier.
            float sourceOutputMultiplier = float.IsFinite(heal.SourceOutputMultiplier)
                ? MathF.Max(0f, heal.SourceOutputMultiplier)
                : 1f;
            targetEntity.Vitals = targetEntity.Vitals.Heal(
                heal.Amount * sourceOutputMultiplier);
            // Only health actually gained counts, so overheal at full health returns early with no
            // event and no support credit.
            float effectiveHeal = MathF.Max(
                0f,
                targetEntity.Vitals.Health - healthBeforeHeal);
            if (effectiveHeal <= 0f) return;
            PlayerState? allyCaster = _context.GetPlayerIfExists(heal.SourceId);
            // A running heal beam is not a guarantee after melee closes in or
            // the AI reclassifies. Spend no new allied gauge on hostile HP.
            if (allyCaster is not null &&
                !AreaSkillRuntime.IsFriendly(_context, allyCaster, targetEntity))
                allyCaster = null;
            _support.Heal(targetEntity, allyCaster, effectiveHeal);

            SimulationEventPayload healEvt = SimulationEventPayload.EntityHealed(heal.SourceId, heal.TargetId, effectiveHeal);
            SimulationEventGenerated?.Invoke(healEvt);
        }

        private void CheckDeaths()
        {
            // Reuse buffer — Clear() keeps the List's internal array (no alloc).
            _context.ReadPlayers(_playerReadBuffer);
            foreach (PlayerState player in _playerReadBuffer)
            {
                if (player.Vitals.IsDead && player.IsAlive)
                {
                    player.IsAlive = false;
                    // The alive flag flips first, so a later tick never reports the same death
                    // again.
                    _support.Forget(player.EntityId);
                    player.ClearInteractionContext();
                    int killerId = player.LastDamageSourceId;
                    // If the stored kind belongs to an older attacker, the kind is re-derived from
                    // the killer id. Remove also clears the entry so the next life starts empty.
                    DamageSourceKind killerKind =
                        _lastPlayerDamageSources.Remove(player.PlayerId, out (int SourceId, DamageSourceKind SourceKind) damageSource) &&
                        damageSource.SourceId == killerId
                            ? damageSource.SourceKind
                            : ResolveUnspecifiedSourceKind(killerId);
                    PlayerDied?.Invoke(player.PlayerId, killerId, killerKind);
                    EntityDied?.Invoke(player.PlayerId, killerId);
                    _context.EventBus.Publish(new EntityDiedEvent(
                        player.PlayerId, _context.CurrentTick, killerId));

                    // Network event — always emitted; network layer filters by interest.
                    SimulationEventPayload evt = SimulationEventPayload.EntityDied(player.PlayerId, killerId);
                    SimulationEventGenerated?.Invoke(evt);
                }
            }

            _context.ReadAgents(_agentReadBuffer);
            foreach (AIAgentState agent in _agentReadBuffer)
            {
                if (agent.Vitals.IsDead && agent.IsAlive)
                {
                    agent.IsAlive = false;
                    _support.Forget(agent.EntityId);
                    // Agent deaths register with the context. Player deaths do not.
                    _context.RegisterAgentDeath();
                    int killerId = agent.LastDamageSourceId;
                    EntityDied?.Invoke(agent.EntityId, killerId);
                    int[] credited = agent.PveParticipation?.Resolve(
                        _context, agent, _context.CurrentTick) ?? Array.Empty<int>();
                    // The killer is removed from the assist list but remains in PlayerCreditIds.
                    _context.EventBus.Publish(new EntityDiedEvent(agent.EntityId, _context.CurrentTick, killerId,
                        credited.Where(id => id != killerId).ToArray())
                    { PlayerCreditIds = credited });
                    // Participation is cleared after resolving, so a reused agent starts with no
                    // credit.
                    agent.PveParticipation = null;
                    _aiSystem?.ClearAgentPath(agent.EntityId);

                    // Network event — always emitted; network layer filters by interest.
                    SimulationEventPayload evt = SimulationEventPayload.EntityDied(agent.EntityId, killerId);
                    SimulationEventGenerated?.Invoke(evt);
                }
            }
        }

        // ── Nested Types ──

        private struct HealEvent
        {
            public int TargetId;
            public int SourceId;
            public float Amount;
            public float SourceOutputMultiplier;
        }
    }
}
