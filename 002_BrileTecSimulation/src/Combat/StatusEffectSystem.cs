/*
 * Runs timed status effects on players, AI agents and towers each simulation tick. It counts down
 * durations, turns damage over time and regeneration into damage and healing requests queued on
 * the DamageSystem, expires effects and spreads some effect families to nearby entities.
 * ApplyEffect and contagion both merge into an entity's fixed effect slots through TryApply. A
 * side table of origins, keyed by entity object, records who is responsible for each periodic
 * effect, so that later ticks can end effects whose source, owner session or diplomacy no longer
 * holds. Update ticks every entity first, then applies the contagions queued during that pass,
 * then raises the applied, tick and expired events. WriteState serialises the live origins and
 * contagion counters in sorted order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Numerics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.World;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using CombatCore.Status;
using CombatCore.Damage;

namespace BrileTec.Simulation.Combat;

public sealed class StatusEffectSystem
{
    private readonly SimulationContext _context;
    private readonly DamageSystem _damageSystem;
    /// <summary>
    /// Number of entries at the head of _appliedEvents that the last Update passed to
    /// EffectApplied. The next Update removes exactly that many, so events queued between updates
    /// or inside the callbacks survive until they are dispatched.
    /// </summary>
    private int _dispatchedAppliedCount;
    /// <summary>
    /// When false, Update returns before doing anything. Effects freeze, origins are not pruned and
    /// the event lists keep their last contents.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public event Action<StatusEffectAppliedEvent>? EffectApplied;
    public event Action<StatusEffectExpiredEvent>? EffectExpired;
    public event Action<StatusEffectTickEvent>? EffectTicked;

    private readonly List<StatusEffectAppliedEvent> _appliedEvents = new();
    private readonly List<StatusEffectExpiredEvent> _expiredEvents = new();
    private readonly List<StatusEffectTickEvent> _tickEvents = new();
    /// <summary>
    /// For each carrier and family, this holds the tick from which the next spread delay is counted
    /// and how many targets that carrier has infected. The entry is removed when that family's
    /// effect leaves the carrier.
    /// </summary>
    private readonly Dictionary<(int EntityId, StatusFamily Family), ContagionState> _contagion = new();
    /// <summary>
    /// Holds the spreads chosen during the current entity pass. They are applied after every entity
    /// is processed and cleared at the start of the next Update. The list is also checked so that
    /// two carriers do not pick the same target for the same type in one pass.
    /// </summary>
    private readonly List<PendingContagion> _pendingContagions = new();
    /// <summary>
    /// Keyed by object identity, not entity id. A different object that reuses an id is a separate
    /// key and never inherits the earlier responsibility records.
    /// </summary>
    private readonly Dictionary<IStatusEffectEntity, Dictionary<StatusEffectType, AppliedOrigin>> _origins = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Reusable buffers for radius queries and entity reads, refilled on each use instead of being
    /// allocated per call.
    /// </summary>
    private readonly List<(int EntityId, float DistanceSq)> _nearbyPlayers = new();
    private readonly List<(int EntityId, float DistanceSq)> _nearbyAgents = new();
    private readonly List<(int EntityId, float DistanceSq)> _nearbyTowers = new();
    private readonly List<PlayerState> _playerReadBuffer = new();
    private readonly List<AIAgentState> _agentReadBuffer = new();
    private readonly List<TowerState> _towerReadBuffer = new();

    /// <summary>
    /// Cadence for damage pulses that have no fixed pulse count and for regeneration. Such effects
    /// fire only on ticks where CurrentTick % 25 == 0, so at ticks 100 and 125 but not at 110.
    /// </summary>
    internal const int DotTickInterval = 25;
    /// <summary>
    /// Duration that ApplyEffect substitutes when Burning is requested with a zero or negative
    /// duration.
    /// </summary>
    public const int BurnDurationTicks = 150;
    /// <summary>
    /// Radius around a carrier, in the same units as entity X and WorldZ, that is searched for
    /// contagion targets.
    /// </summary>
    internal const float ContagionRadius = 1.2f;
    /// <summary>
    /// Minimum ticks between a carrier first being seen with a spreading effect, or its last
    /// infection, and its next infection.
    /// </summary>
    internal const int ContagionDelayTicks = 25;
    /// <summary>
    /// A spread copy carries this fraction of the carrier's magnitude, so 10 becomes 6.5.
    /// </summary>
    internal const float ContagionMagnitudeScale = 0.65f;
    /// <summary>
    /// Cap on infections per carrier and family. After two, that carrier spreads no more until its
    /// state entry is removed.
    /// </summary>
    internal const int ContagionTargetsPerCarrier = 2;

    /// <summary>
    /// Records who is held responsible for a periodic effect on one target: the source id and kind,
    /// the body object resolved at application, and the player sessions and settlement keys on both
    /// sides. It also holds the token of a registered hostile incident, or 0 when none was
    /// registered.
    /// </summary>
    private sealed record AppliedOrigin(
        int SourceEntityId,
        DamageSourceKind SourceKind,
        ICombatEntity? SourceBody,
        PlayerState? ResponsibleSession,
        string? ResponsibleKey,
        PlayerState? TargetOwnerSession,
        string? TargetOwnerKey,
        long IncidentToken);

    private readonly record struct ContagionState(int CarriedSinceTick, int Infections);

    /// <summary>
    /// A spread decided during the entity pass. It holds everything TryApply needs, plus the
    /// carrier id for the contagion event and the carrier's origin so that responsibility passes on
    /// to the new target.
    /// </summary>
    private readonly record struct PendingContagion(
        int TargetEntityId,
        int SourceEntityId,
        StatusEffectType Type,
        float Magnitude,
        int DurationTicks,
        int SourceSkillId,
        DamageScalingMode ScalingMode,
        float SourceOutputMultiplier,
        int PeriodicPulseCount,
        int CarrierEntityId,
        AppliedOrigin? Origin);

    public StatusEffectSystem(SimulationContext context, DamageSystem damageSystem)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
        // Registers this system with the DamageSystem, so the link between the two exists as soon
        // as this constructor returns.
        damageSystem.SetTraitStatusSystem(this);
    }
    public void Update(SimulationGameTime gameTime)
    {
        if (!IsActive) return;

        // Runs before any effect ticks. Records for entities that left, or that no longer carry
        // their effect, are released with their incident tokens resolved before this tick's
        // liveness checks use them.
        PruneDepartedTargets();
        // Drop only the already dispatched prefix; entries appended while the
        // callbacks ran stay pending for the next update.
        if (_dispatchedAppliedCount > 0)
            _appliedEvents.RemoveRange(0, _dispatchedAppliedCount);
        _dispatchedAppliedCount = 0;
        // The tick and expired lists hold only one update's events, so anything read through the
        // getters is gone after this point.
        _expiredEvents.Clear();
        _tickEvents.Clear();
        _pendingContagions.Clear();

        var currentTick = _context.CurrentTick;
        bool isDoTTick = currentTick % DotTickInterval == 0;

        // Entities are processed in the order players, agents, towers. Dead ones are skipped
        // entirely, so their effects neither count down nor expire here.
        _context.ReadPlayers(_playerReadBuffer);
        foreach (var player in _playerReadBuffer)
        {
            if (!player.IsAlive) continue;
            ProcessStatusEntity(player, currentTick, isDoTTick);
        }

        _context.ReadAgents(_agentReadBuffer);
        foreach (var agent in _agentReadBuffer)
        {
            if (!agent.IsAlive) continue;
            ProcessStatusEntity(agent, currentTick, isDoTTick);
        }

        _context.ReadTowers(_towerReadBuffer);
        foreach (var tower in _towerReadBuffer)
        {
            if (!tower.IsAlive) continue;
            ProcessStatusEntity(tower, currentTick, isDoTTick);
        }

        // Spreads are applied only after every entity has ticked, so a newly infected target does
        // not tick or spread again in the same update.
        foreach (var spread in _pendingContagions)
            ApplyContagion(spread, currentTick);

        // The count is captured before any handler runs. An ApplyEffect called from inside an
        // EffectApplied handler appends after this count, so it is dispatched next update instead
        // of being removed unseen.
        int appliedEventCount = _appliedEvents.Count;
        for (int i = 0; i < appliedEventCount; i++) EffectApplied?.Invoke(_appliedEvents[i]);
        _dispatchedAppliedCount = appliedEventCount;
        // Dispatch order is applied events, then ticks, then expirations.
        foreach (var e in _tickEvents) EffectTicked?.Invoke(e);
        foreach (var e in _expiredEvents) EffectExpired?.Invoke(e);
    }

    /// <summary>
    /// Reads the component and tier slots into locals, lets each step change them through ref, and
    /// assigns both back to the entity once at the end.
    /// </summary>
    private void ProcessStatusEntity(IStatusEffectEntity entity, int currentTick, bool isDoTTick)
    {
        var effects = entity.StatusEffects;
        var tiers = entity.StatusTiers;
        // Burning on an entity standing in its arena's lake is removed before ticking, and no
        // expired event is raised. The burn contagion state is dropped here. Its origin record is
        // released by PruneDepartedTargets on the next update, because the effect is gone by then.
        if (effects.HasEffect(StatusEffectType.Burning) && IsInWater(entity) &&
            RemoveFromComponent(ref effects, ref tiers, StatusEffectType.Burning) > 0)
        {
            effects.LastMutatedTick = currentTick;
            _contagion.Remove((entity.EntityId, StatusFamily.Burn));
            _damageSystem.EmitSimulationEvent(SimulationEventPayload.BurnExtinguished(entity.EntityId));
        }
        ProcessEntityEffects(entity, ref effects, ref tiers, currentTick, isDoTTick);
        entity.StatusEffects = effects;
        entity.StatusTiers = tiers;
    }

    /// <summary>
    /// Walks every slot once per tick. Each active effect either counts down and may pulse, heal or
    /// schedule a spread, or is forced to zero remaining ticks. Any slot that reaches zero is
    /// emptied in the same pass.
    /// </summary>
    private void ProcessEntityEffects(
        IStatusEffectEntity entity,
        ref StatusEffectComponent effects,
        ref StatusTierSlots tiers,
        int currentTick,
        bool isDoTTick)
    {
        for (int i = 0; i < StatusEffectComponent.MaxEffects; i++)
        {
            var effect = effects.GetEffect(i);
            if (!effect.IsActive) continue;
            var origin = GetOrigin(entity, effect.Type);
            // An effect with no origin record, or whose source kind could not be resolved, deals
            // its damage and healing with source id 0.
            bool detachedFromPlayer = origin is null || origin.SourceKind == DamageSourceKind.Unspecified;
            // Id used for the wave participation check. Effects without an origin that are neither
            // damage over time nor regeneration keep their own source id. Periodic effects fall
            // back to 0 when detached, just as their damage does.
            int authorityEntityId = origin is null && !effect.Type.IsDamageOverTime() && effect.Type != StatusEffectType.Regeneration
                ? effect.SourceEntityId
                : detachedFromPlayer ? 0 : effect.SourceEntityId;
            // Stale responsibility ends the effect at once: zero remaining ticks sends it through
            // the expiry block below in this same tick.
            if (origin is not null && !IsOriginLive(origin))
            {
                effect.RemainingTicks = 0;
            }
            else if (!_context.WaveParticipation.Allows(_context, authorityEntityId, entity.EntityId, DamageSourceKind.Unspecified))
            {
                // The effect also expires at once when wave participation no longer lets the
                // authority id affect this entity.
                effect.RemainingTicks = 0;
            }
            else
            {
                effect.RemainingTicks--;
                bool periodicPulse = false;
                if (effect.Type.IsDamageOverTime())
                {
                    // A negative pulse count means pulses follow the shared 25-tick cadence
                    // instead of a fixed count.
                    if (effect.PeriodicPulsesRemaining < 0)
                    {
                        periodicPulse = isDoTTick;
                    }
                    else if (effect.PeriodicPulsesRemaining > 0)
                    {
                        // A positive count runs a per-effect countdown. On reaching zero it
                        // pulses, spends one pulse and spaces the next one over the remaining
                        // ticks. With zero pulses left, no more damage is dealt, but the effect
                        // stays until its duration ends.
                        effect.PeriodicPulseCountdownTicks--;
                        if (effect.PeriodicPulseCountdownTicks <= 0)
                        {
                            periodicPulse = true;
                            effect.PeriodicPulsesRemaining--;
                            effect.PeriodicPulseCountdownTicks =
                                ResolvePeriodicPulseCountdown(effect.RemainingTicks, effect.PeriodicPulsesRemaining);
                        }
                    }
                }
                if (periodicPulse)
                {
                    // Damage scales linearly with stacks, and an unset stack count counts as one:
                    // magnitude 4 with 2 stacks deals 8.
                    float damage = effect.Magnitude * Math.Max(1, effect.StackCount);
                    DamageType damageType = effect.Type == StatusEffectType.Burning ? DamageType.Fire : DamageType.Magic;
                    StatusFamily family = StatusFamilyCatalog.Resolve(effect.Type);
                    // Families with a bite at this slot's tier add a share of the target's max
                    // health, clamped between 1 and three times the base damage. For example, base
                    // 8 with max health 500 and a 5% share gives 25, which is clamped to 24.
                    if (StatusFamilyCatalog.HasBite(family, tiers.Get(i)) && entity is ICombatEntity biteTarget)
                        damage += Math.Clamp(
                            biteTarget.Vitals.MaxHealth * StatusFamilyCatalog.BitePercent(family),
                            1f,
                            Math.Max(1f, damage * 3f));
                    // The request carries the sessions and settlement keys captured in the origin
                    // when the effect was applied, not values looked up now.
                    _damageSystem.QueueDamage(new DamageRequest(
                        entity.EntityId,
                        detachedFromPlayer ? 0 : effect.SourceEntityId,
                        damage,
                        damageType,
                        effect.ScalingMode,
                        false,
                        true,
                        true,
                        0L,
                        0L,
                        DamageImpactProfile.StatusTick,
                        effect.SourceOutputMultiplier,
                        effect.SourceSkillId)
                    {
                        SourceCaptured = true,
                        SourceKind = origin?.SourceKind ?? DamageSourceKind.Unspecified,
                        RequiresPlayerSession = origin?.ResponsibleSession is not null,
                        ResponsiblePlayerSession = origin?.ResponsibleSession,
                        ResponsiblePrincipalKey = origin?.ResponsibleKey,
                        OriginalTargetOwnerSession = origin?.TargetOwnerSession,
                        OriginalTargetPrincipalKey = origin?.TargetOwnerKey
                    });
                    // The tick event reports the amount queued, bite included.
                    _tickEvents.Add(new StatusEffectTickEvent(entity.EntityId, effect.Type, damage, effect.RemainingTicks, currentTick));
                }
                // Called for every surviving effect on every tick, not only on pulses.
                // TryScheduleContagion itself filters by family, tier, delay and infection cap.
                TryScheduleContagion(entity, effect, tiers.Get(i), currentTick);
                // Regeneration ignores pulse counts and heals on each shared 25-tick step, scaled
                // by stacks in the same way as damage.
                if (isDoTTick && effect.Type == StatusEffectType.Regeneration)
                {
                    var healing = effect.Magnitude * Math.Max(1, effect.StackCount);
                    _damageSystem.QueueHealing(
                        entity.EntityId,
                        detachedFromPlayer ? 0 : effect.SourceEntityId,
                        healing,
                        effect.SourceOutputMultiplier,
                        origin?.SourceKind ?? DamageSourceKind.Unspecified);
                    _tickEvents.Add(new StatusEffectTickEvent(entity.EntityId, effect.Type, healing, effect.RemainingTicks, currentTick));
                }
            }
            // Covers both natural expiry and the forced expiries above.
            if (effect.RemainingTicks <= 0)
            {
                var expiredType = effect.Type;
                // Releasing the origin before clearing the slot resolves its hostile-incident
                // token.
                ReleaseOrigin(entity, expiredType);
                _expiredEvents.Add(new StatusEffectExpiredEvent(entity.EntityId, expiredType, currentTick));
                effect = StatusEffectInstance.Empty;
                effects.ActiveCount--;
                effects.LastMutatedTick = currentTick;
                tiers.Set(i, 0);

                // Dropping the contagion entry means a later re-application of the family starts
                // with a fresh delay and infection count.
                var family = StatusFamilyCatalog.Resolve(expiredType);
                if (family != StatusFamily.None)
                    _contagion.Remove((entity.EntityId, family));
            }

            // Written back for every active slot, so the reduced remaining ticks and pulse state
            // persist even when nothing expired.
            effects.SetEffect(i, effect);
        }
    }

    /// <summary>
    /// Returns true when the effect was added or merged. It returns false when wave participation
    /// forbids it, when the target is not a status-capable combat entity, when Burning meets a
    /// non-flammable target, or when every slot holds another type. The applied event is only
    /// queued here and is raised on the next Update.
    /// </summary>
    public bool ApplyEffect(
        int targetEntityId,
        int sourceEntityId,
        StatusEffectType type,
        int durationTicks,
        float magnitude,
        int currentTick,
        StatusEffectStackMode stackMode = StatusEffectStackMode.Refresh,
        int maxStacks = 1,
        int sourceSkillId = 0,
        DamageScalingMode scalingMode = DamageScalingMode.MagicPower,
        float sourceOutputMultiplier = 1f,
        int periodicPulseCount = -1,
        int tier = 0,
        DamageSourceKind sourceKind = DamageSourceKind.Unspecified,
        PlayerState? responsiblePlayerSession = null)
    {
        if (!_context.WaveParticipation.Allows(_context, sourceEntityId, targetEntityId, DamageSourceKind.Unspecified))
            return false;
        // Zero or negative duration means the default 150 ticks for Burning only; other types keep
        // the value given.
        if (type == StatusEffectType.Burning && durationTicks <= 0)
            durationTicks = BurnDurationTicks;
        if (_context.TryGetCombatEntity(targetEntityId, out var target) &&
            target is IStatusEffectEntity statusTarget &&
            (type != StatusEffectType.Burning || IsFlammable(statusTarget)))
        {
            var effects = statusTarget.StatusEffects;
            var tiers = statusTarget.StatusTiers;
            // Passing a countdown of 0 lets TryApply derive the first pulse spacing from the
            // duration.
            if (TryApply(ref effects, ref tiers,
                sourceEntityId, type, durationTicks, magnitude,
                currentTick, stackMode, maxStacks,
                sourceSkillId, scalingMode, sourceOutputMultiplier, periodicPulseCount, 0,
                tier,
                out bool outputSourceChanged))
            {
                statusTarget.StatusEffects = effects;
                statusTarget.StatusTiers = tiers;
                // Origins are recorded only for damage over time and regeneration, and only when
                // this application took over the effect's source. A weaker re-application
                // therefore leaves the earlier source responsible.
                if (outputSourceChanged && (type.IsDamageOverTime() || type == StatusEffectType.Regeneration))
                    SetOrigin(statusTarget, type, CreateOrigin(
                        statusTarget, type, sourceEntityId, sourceKind, responsiblePlayerSession));
                // The event reports the requested duration and magnitude, not the merged values
                // now stored in the slot.
                _appliedEvents.Add(new StatusEffectAppliedEvent(
                    targetEntityId, sourceEntityId, type, durationTicks, magnitude, currentTick));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Merges into the first active slot of the same type, or else takes the first empty slot. It
    /// returns false only when the type is absent and all slots are in use. outputSourceChanged
    /// tells the caller whether the new source now owns the effect.
    /// </summary>
    private static bool TryApply(
        ref StatusEffectComponent effects,
        ref StatusTierSlots tiers,
        int sourceEntityId,
        StatusEffectType type,
        int durationTicks,
        float magnitude,
        int currentTick,
        StatusEffectStackMode stackMode,
        int maxStacks,
        int sourceSkillId,
        DamageScalingMode scalingMode,
        float sourceOutputMultiplier,
        int periodicPulseCount,
        int periodicPulseCountdownTicks,
        int tier,
        out bool outputSourceChanged)
    {
        outputSourceChanged = false;
        for (int i = 0; i < StatusEffectComponent.MaxEffects; i++)
        {
            var existing = effects.GetEffect(i);
            if (existing.IsActive && existing.Type == type)
            {
                bool isPeriodic = type.IsDamageOverTime() || type == StatusEffectType.Regeneration;
                // For periodic effects, the new application wins when its magnitude times output
                // multiplier is at least the existing product, so ties go to the newcomer.
                // Non-periodic effects always count as stronger, so their source fields are always
                // replaced.
                bool strongerOutput = !isPeriodic
                    || ResolvePeriodicOutputStrength(magnitude, sourceOutputMultiplier)
                        >= ResolvePeriodicOutputStrength(
                            existing.Magnitude,
                            existing.SourceOutputMultiplier);
                switch (stackMode)
                {
                    // Adds one stack up to maxStacks, which is treated as at least 1: 3 stacks
                    // with maxStacks 3 stays at 3. The duration keeps the longer of the two.
                    case StatusEffectStackMode.Stackable:
                        existing.StackCount = Math.Min(
                            Math.Max(1, maxStacks),
                            Math.Max(1, existing.StackCount) + 1);
                        existing.RemainingTicks = Math.Max(existing.RemainingTicks, durationTicks);
                        existing.Magnitude = isPeriodic
                            ? (strongerOutput ? magnitude : existing.Magnitude)
                            : Math.Max(existing.Magnitude, magnitude);
                        break;
                    // Adds the two durations, summed as long so they cannot wrap, then caps the
                    // result at 65535: 60000 plus 10000 gives 65535.
                    case StatusEffectStackMode.Extend:
                        existing.RemainingTicks = (int)Math.Min(
                            existing.RemainingTicks + (long)durationTicks,
                            ushort.MaxValue);
                        existing.Magnitude = isPeriodic
                            ? (strongerOutput ? magnitude : existing.Magnitude)
                            : Math.Max(existing.Magnitude, magnitude);
                        break;
                    // Refresh and any other mode only keep the longer duration and never add the
                    // two.
                    default:
                        existing.RemainingTicks = Math.Max(existing.RemainingTicks, durationTicks);
                        // Periodic effects take the winner's magnitude even when it is smaller. An
                        // existing 10 at multiplier 1 (strength 10) loses to 8 at multiplier 1.5
                        // (strength 12), leaving magnitude 8. Non-periodic effects keep the larger
                        // magnitude.
                        existing.Magnitude = isPeriodic
                            ? (strongerOutput ? magnitude : existing.Magnitude)
                            : Math.Max(existing.Magnitude, magnitude);
                        break;
                }
                if (strongerOutput)
                {
                    existing.SourceEntityId = sourceEntityId;
                    existing.SourceSkillId = sourceSkillId;
                    existing.ScalingMode = scalingMode;
                    existing.SourceOutputMultiplier = sourceOutputMultiplier;
                }
                // A non-negative pulse count restarts the fixed pulse schedule from the merged
                // remaining duration. A count of -1 keeps whatever schedule the slot already had.
                if (periodicPulseCount >= 0)
                {
                    existing.PeriodicPulsesRemaining = periodicPulseCount;
                    existing.PeriodicPulseCountdownTicks = periodicPulseCountdownTicks > 0
                        ? periodicPulseCountdownTicks
                        : ResolvePeriodicPulseCountdown(existing.RemainingTicks, periodicPulseCount);
                }
                effects.SetEffect(i, existing);
                // The tier is clamped to 0..3 and is never lowered by a merge.
                tiers.Set(i, (byte)Math.Max(
                    tiers.Get(i), System.Math.Clamp(tier, 0, 3)));
                effects.LastMutatedTick = currentTick;
                outputSourceChanged = strongerOutput;
                return true;
            }
        }
        for (int i = 0; i < StatusEffectComponent.MaxEffects; i++)
        {
            if (!effects.GetEffect(i).IsActive)
            {
                // A fresh application always counts as a source change, so the caller records an
                // origin for it.
                effects.SetEffect(i, StatusEffectInstance.Create(
                    type, sourceEntityId, durationTicks, magnitude,
                    sourceSkillId, scalingMode, sourceOutputMultiplier,
                    periodicPulseCount, periodicPulseCountdownTicks));
                tiers.Set(i, (byte)System.Math.Clamp(tier, 0, 3));
                effects.ActiveCount++;
                effects.LastMutatedTick = currentTick;
                outputSourceChanged = true;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Clears every slot holding the type and returns how many were cleared, or 0 if the target is
    /// missing or does not carry the type. Unlike expiry, no expired event is raised. The origin
    /// and contagion state are released only when something was removed.
    /// </summary>
    public int RemoveEffect(int targetEntityId, StatusEffectType type, int removedByEntityId, int currentTick)
    {
        int count = 0;
        if (_context.TryGetCombatEntity(targetEntityId, out var target) &&
            target is IStatusEffectEntity statusTarget)
        {
            var effects = statusTarget.StatusEffects;
            var tiers = statusTarget.StatusTiers;
            count = RemoveFromComponent(ref effects, ref tiers, type);
            if (count > 0)
            {
                ReleaseOrigin(statusTarget, type);
                effects.LastMutatedTick = currentTick;
                statusTarget.StatusEffects = effects;
                statusTarget.StatusTiers = tiers;
                var family = StatusFamilyCatalog.Resolve(type);
                if (family != StatusFamily.None) _contagion.Remove((targetEntityId, family));
            }
        }
        return count;
    }

    /// <summary>
    /// Leaves LastMutatedTick alone; both callers set it when the count is positive.
    /// </summary>
    private int RemoveFromComponent(ref StatusEffectComponent effects, ref StatusTierSlots tiers, StatusEffectType type)
    {
        int count = 0;
        for (int i = 0; i < StatusEffectComponent.MaxEffects; i++)
        {
            var eff = effects.GetEffect(i);
            if (eff.IsActive && eff.Type == type)
            {
                effects.SetEffect(i, StatusEffectInstance.Empty);
                tiers.Set(i, 0);
                effects.ActiveCount--;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// These rule checks read only the given component and tiers, so they need no system instance.
    /// </summary>
    public static bool BlocksRunAndJump(in StatusEffectComponent effects, in StatusTierSlots tiers) =>
        CarriesFamilyRule(in effects, in tiers, StatusFamily.Poison);

    public static bool ShakesAim(in StatusEffectComponent effects, in StatusTierSlots tiers) =>
        CarriesFamilyRule(in effects, in tiers, StatusFamily.Burn);

    /// <summary>
    /// True when any active slot holding the family's effect type has a tier that meets that
    /// family's rule in the catalog.
    /// </summary>
    private static bool CarriesFamilyRule(
        in StatusEffectComponent effects,
        in StatusTierSlots tiers,
        StatusFamily family)
    {
        StatusEffectType type = StatusFamilyCatalog.ToEffectType(family);
        for (int slot = 0; slot < StatusEffectComponent.MaxEffects; slot++)
        {
            StatusEffectInstance instance = effects.GetEffect(slot);
            if (!instance.IsActive || instance.Type != type) continue;
            int rank = tiers.Get(slot);
            // Poison is tested with the run-and-jump rule; every other family is tested with the
            // aim-shake rule.
            if (family == StatusFamily.Poison
                ? StatusFamilyCatalog.BlocksRunAndJump(family, rank)
                : StatusFamilyCatalog.ShakesAim(family, rank))
                return true;
        }
        return false;
    }

    /// <summary>
    /// These return the live lists, not copies. The tick and expired lists are refilled on each
    /// Update, and the applied list can also hold events queued since the last dispatch.
    /// </summary>
    public IReadOnlyList<StatusEffectAppliedEvent> GetAppliedEvents() => _appliedEvents;
    public IReadOnlyList<StatusEffectExpiredEvent> GetExpiredEvents() => _expiredEvents;
    public IReadOnlyList<StatusEffectTickEvent> GetTickEvents() => _tickEvents;

    /// <summary>
    /// A carrier first seen at tick 100 can infect at 125 at the earliest. It can then infect again
    /// no earlier than 25 ticks after that infection, and never a third time while its state entry
    /// lives.
    /// </summary>
    private void TryScheduleContagion(
        IStatusEffectEntity source,
        StatusEffectInstance effect,
        int tier,
        int currentTick)
    {
        StatusFamily family = StatusFamilyCatalog.Resolve(effect.Type);
        if (!StatusFamilyCatalog.Spreads(family, tier)) return;
        var key = (source.EntityId, family);
        // The first sighting only starts the clock, so no spread can happen on this tick.
        if (!_contagion.TryGetValue(key, out var state))
        {
            state = new ContagionState(currentTick, 0);
            _contagion[key] = state;
        }
        if (state.Infections >= ContagionTargetsPerCarrier ||
            currentTick - state.CarriedSinceTick < ContagionDelayTicks)
            return;
        var origin = GetOrigin(source, effect.Type);
        if (!TryFindContagionTarget(source, effect, origin, out var target)) return;
        // The infection is counted as soon as a target is chosen, even if ApplyContagion later
        // finds that target no longer eligible.
        _contagion[key] = state with { Infections = state.Infections + 1, CarriedSinceTick = currentTick };
        // The spread duration ignores the carrier's remaining time. It is the family's base
        // seconds times the catalog factor for tier 3, times 50, rounded, and at least 1 tick.
        int spreadDuration = Math.Max(
            1,
            (int)MathF.Round(
                StatusFamilyCatalog.BaseDurationSeconds(family) *
                StatusFamilyCatalog.DurationFactor(3, false) * 50f));
        // The spread keeps the original source id and the carrier's origin, so damage stays
        // attributed to whoever applied the first effect. The pulse count is one per 25 ticks of
        // duration, so 300 ticks gives 12 pulses.
        _pendingContagions.Add(new PendingContagion(
            target.EntityId,
            effect.SourceEntityId,
            effect.Type,
            MathF.Max(0f, effect.Magnitude * ContagionMagnitudeScale),
            spreadDuration,
            effect.SourceSkillId,
            effect.ScalingMode,
            effect.SourceOutputMultiplier,
            Math.Max(1, spreadDuration / DotTickInterval),
            source.EntityId,
            origin));
    }

    /// <summary>
    /// Picks the nearest eligible player, agent or tower within ContagionRadius of the carrier on
    /// the ground plane, with the height set to 0. Ties in distance go to the lower entity id, so
    /// the choice does not depend on query order.
    /// </summary>
    private bool TryFindContagionTarget(
        IStatusEffectEntity source,
        StatusEffectInstance effect,
        AppliedOrigin? origin,
        [NotNullWhen(true)] out IStatusEffectEntity? target)
    {
        IStatusEffectEntity? bestTarget = null;
        float bestDistanceSq = float.MaxValue;

        void Consider(IStatusEffectEntity? candidate, float distanceSq)
        {
            // Skips the carrier itself, dead or unspawned entities, other arenas and entities
            // already carrying the type. For Burning it also skips non-flammable or wet targets.
            // It further skips targets already queued for this type in this update and entities
            // the source may not harm under diplomacy.
            if (candidate == null || candidate.EntityId == source.EntityId || !candidate.IsAlive ||
                !candidate.IsSpawned || candidate.ArenaIndex != source.ArenaIndex ||
                candidate.StatusEffects.HasEffect(effect.Type) ||
                (effect.Type == StatusEffectType.Burning && (!IsFlammable(candidate) || IsInWater(candidate))) ||
                _pendingContagions.Any(p => p.TargetEntityId == candidate.EntityId && p.Type == effect.Type) ||
                (origin != null ? !CanOriginAfflict(origin, candidate) : !CanSourceAfflict(effect.SourceEntityId, candidate)))
                return;
            // A candidate replaces the current best only if it is strictly closer, or equally
            // close with a lower id.
            if (distanceSq > bestDistanceSq ||
                (distanceSq == bestDistanceSq && bestTarget != null && candidate.EntityId >= bestTarget.EntityId))
                return;
            bestDistanceSq = distanceSq;
            bestTarget = candidate;
        }

        Vector3 center = new(source.X, 0f, source.WorldZ);
        // The shared buffers are emptied so that only this carrier's surroundings are considered.
        _nearbyPlayers.Clear();
        _nearbyAgents.Clear();
        _nearbyTowers.Clear();
        _context.QueryPlayersInRadius(center, ContagionRadius, _nearbyPlayers);
        _context.QueryAgentsInRadius(center, ContagionRadius, _nearbyAgents);
        _context.QueryTowersInRadius(center, ContagionRadius, _nearbyTowers);
        foreach (var (entityId, distanceSq) in _nearbyPlayers) Consider(_context.GetPlayerIfExists(entityId), distanceSq);
        foreach (var (entityId, distanceSq) in _nearbyAgents) Consider(_context.GetAgentIfExists(entityId), distanceSq);
        foreach (var (entityId, distanceSq) in _nearbyTowers) Consider(_context.GetTowerIfExists(entityId), distanceSq);
        target = bestTarget;
        return bestTarget != null;
    }

    /// <summary>
    /// Used only when the effect has no origin record. A player source may hit agents it can damage
    /// and other players allowed by diplomacy, but never itself and never towers. An agent source
    /// defers to the agent-versus-entity rule. Any other source, or a departed one, afflicts
    /// nothing.
    /// </summary>
    private bool CanSourceAfflict(int sourceEntityId, IStatusEffectEntity candidate)
    {
        if (_context.GetPlayerIfExists(sourceEntityId) is { } sourcePlayer)
        {
            return candidate switch
            {
                AIAgentState agent => DiplomacyResolver.CanPlayerDamageAgent(_context, sourcePlayer, agent),
                PlayerState player => player.PlayerId != sourcePlayer.PlayerId &&
                    DiplomacyResolver.CanPlayerDamage(_context, sourcePlayer, player.PlayerId, player.Team),
                _ => false
            };
        }
        return _context.GetAgentIfExists(sourceEntityId) is { } sourceAgent &&
            DiplomacyResolver.CanAgentDamageEntity(_context, sourceAgent, candidate.EntityId);
    }

    private AppliedOrigin? GetOrigin(IStatusEffectEntity target, StatusEffectType type) =>
        _origins.TryGetValue(target, out var entries) && entries.TryGetValue(type, out var origin)
            ? origin : null;

    /// <summary>
    /// Releases any earlier record for the type first. This resolves its incident token and keeps
    /// Dictionary.Add from throwing on a duplicate key.
    /// </summary>
    private void SetOrigin(
        IStatusEffectEntity target,
        StatusEffectType type,
        AppliedOrigin origin)
    {
        ReleaseOrigin(target, type);
        if (!_origins.TryGetValue(target, out var entries)) _origins.Add(target, entries = new());
        entries.Add(type, origin);
    }

    private void ReleaseOrigin(IStatusEffectEntity target, StatusEffectType type)
    {
        // When this removes the target's last type, the inner map is dropped too, so the outer map
        // holds only entities that still have records.
        if (_origins.TryGetValue(target, out var entries) && entries.Remove(type, out var origin))
        {
            _context.PendingHostileIncidents.Resolve(origin.IncidentToken);
            if (entries.Count == 0) _origins.Remove(target);
        }
    }

    /// <summary>
    /// Snapshots the keys with ToArray because ReleaseOrigin removes entries from both maps during
    /// the loop. A target counts as present only if the context still maps its id to this very
    /// object. For absent targets every record is released; for present targets, only the types
    /// they no longer carry.
    /// </summary>
    private void PruneDepartedTargets()
    {
        foreach (var target in _origins.Keys.ToArray())
        {
            bool targetAlive = _context.TryGetCombatEntity(target.EntityId, out var liveEntity) &&
                ReferenceEquals(liveEntity, target);
            foreach (var type in _origins[target].Keys.ToArray())
            {
                if (targetAlive && target.StatusEffects.HasEffect(type)) continue;
                ReleaseOrigin(target, type);
            }
        }
    }

    /// <summary>
    /// With a known source kind, the source must still resolve by kind and id to the same object
    /// captured at application, so a source that was replaced fails. With a responsible session,
    /// that session must still be the registered player for its id, and a minion source must still
    /// resolve to that same owner. An origin with neither check is live.
    /// </summary>
    private bool IsOriginLive(AppliedOrigin origin)
    {
        if (origin.SourceKind != DamageSourceKind.Unspecified &&
            (origin.SourceBody is null || ResolveSourceBody(origin.SourceKind, origin.SourceEntityId) != origin.SourceBody))
            return false;
        var responsiblePlayer = origin.ResponsibleSession;
        if (responsiblePlayer is null) return true;
        return ReferenceEquals(_context.GetPlayerIfExists(responsiblePlayer.PlayerId), responsiblePlayer)
            && (origin.SourceBody is not AIAgentState sourceAgent
                || (!DiplomacyResolver.IsPlayerMinion(sourceAgent)
                    || (DiplomacyResolver.TryResolveMinionOwner(_context, sourceAgent, out var idOwner)
                        && ReferenceEquals(idOwner, responsiblePlayer))));
    }

    /// <summary>
    /// Tower sources may carry an encoded id, which is decoded when possible; otherwise the raw id
    /// is used as the tower id. Other kinds give null.
    /// </summary>
    private ICombatEntity? ResolveSourceBody(DamageSourceKind kind, int id) => kind switch
    {
        DamageSourceKind.Player => _context.GetPlayerIfExists(id),
        DamageSourceKind.Creature => _context.GetAgentIfExists(id),
        DamageSourceKind.Tower => SimulationEntityId.TryDecodeTower(id, out int towerId)
            ? _context.GetTowerIfExists(towerId) : _context.GetTowerIfExists(id),
        _ => null,
    };

    /// <summary>
    /// An encoded tower id settles the kind at once. Otherwise the id must match exactly one of the
    /// player, agent and tower registries. Matching none, or more than one (for example an id
    /// present as both player and agent), returns Unspecified.
    /// </summary>
    private DamageSourceKind ResolveStatusSourceKind(int id)
    {
        if (SimulationEntityId.TryDecodeTower(id, out _)) return DamageSourceKind.Tower;
        bool isPlayer = _context.GetPlayerIfExists(id) != null;
        bool isAgent = _context.GetAgentIfExists(id) != null;
        bool isTower = _context.GetTowerIfExists(id) != null;
        return (isPlayer ? 1 : 0) + (isAgent ? 1 : 0) + (isTower ? 1 : 0) != 1
            ? DamageSourceKind.Unspecified
            : isPlayer ? DamageSourceKind.Player
            : isAgent ? DamageSourceKind.Creature
            : isTower ? DamageSourceKind.Tower
            : DamageSourceKind.Unspecified;
    }

    /// <summary>
    /// Only player and agent bodies can afflict, and only players and agents can be afflicted. A
    /// tower on either side, or an origin that is no longer live, yields false.
    /// </summary>
    private bool CanOriginAfflict(AppliedOrigin origin, IStatusEffectEntity target) =>
        IsOriginLive(origin) && origin.SourceBody switch
        {
            PlayerState player when target is PlayerState ally =>
                player.PlayerId != ally.PlayerId && DiplomacyResolver.CanPlayerDamage(
                    _context, player, ally.PlayerId, ally.Team),
            PlayerState player when target is AIAgentState agent =>
                DiplomacyResolver.CanPlayerDamageAgent(_context, player, agent),
            AIAgentState agent when target is PlayerState player =>
                DiplomacyResolver.CanAgentDamagePlayer(_context, agent, player),
            AIAgentState agent when target is AIAgentState otherAgent =>
                DiplomacyResolver.AreAgentsOpposed(_context, agent, otherAgent),
            _ => false,
        };

    /// <summary>
    /// Resolves the source kind and body when they are not given. It then finds the responsible
    /// player (the given session, the body itself, or a minion's owner) and the target's owner in
    /// the same way, and looks up settlement keys for both.
    /// </summary>
    private AppliedOrigin CreateOrigin(
        IStatusEffectEntity target,
        StatusEffectType type,
        int sourceEntityId,
        DamageSourceKind sourceKind,
        PlayerState? capturedResponsible,
        ICombatEntity? capturedSource = null)
    {
        if (sourceKind == DamageSourceKind.Unspecified)
            sourceKind = ResolveStatusSourceKind(sourceEntityId);
        ICombatEntity? sourceBody = capturedSource
            ?? ResolveSourceBody(sourceKind, sourceEntityId);
        var sourcePlayer = capturedResponsible ?? sourceBody as PlayerState
            ?? (sourceBody as AIAgentState is { } sourceAgent
                && DiplomacyResolver.TryResolveMinionOwner(
                    _context, sourceAgent, out var sourceOwner)
                    ? sourceOwner : null);
        // A responsible player who is no longer registered under its id is dropped, so the record
        // never refers to a departed session.
        if (sourcePlayer is not null
            && !ReferenceEquals(
                _context.GetPlayerIfExists(sourcePlayer.PlayerId), sourcePlayer))
            sourcePlayer = null;
        var targetPlayer = target as PlayerState
            ?? (target as AIAgentState is { } targetAgent
                && DiplomacyResolver.TryResolveMinionOwner(
                    _context, targetAgent, out var targetOwner)
                    ? targetOwner : null);
        var responsibleKey = sourcePlayer is not null
            && _context.Settlements.TryResolveSettlerKey(sourcePlayer.PlayerId, out var responsible)
            ? responsible : null;
        var ownerKey = targetPlayer is not null
            && _context.Settlements.TryResolveSettlerKey(targetPlayer.PlayerId, out var owner)
            ? owner : null;
        var origin = new AppliedOrigin(
            sourceEntityId,
            sourceKind,
            sourceBody,
            sourcePlayer,
            responsibleKey,
            targetPlayer,
            ownerKey,
            0L);
        // A hostile incident is registered only for damage over time between two different
        // players, directly or through minions, when the source can currently afflict the target.
        // The registered request is a nominal 1 true damage, and its token is kept so that
        // ReleaseOrigin can resolve it later. Otherwise the token stays 0.
        if (type.IsDamageOverTime() && sourcePlayer is not null && targetPlayer is not null &&
            sourceBody is not null && !ReferenceEquals(sourcePlayer, targetPlayer) &&
            CanOriginAfflict(origin, target))
        {
            var sealedHostilityRequest = new DamageRequest(
                target.EntityId,
                sourceEntityId,
                1f,
                DamageType.True,
                DamageScalingMode.Neutral,
                true,
                true,
                true,
                0L,
                0L,
                default(DamageImpactProfile),
                1f,
                0)
            {
                SourceKind = sourceKind,
                SourceCaptured = true,
                RequiresPlayerSession = true,
                ResponsiblePlayerSession = sourcePlayer,
                ResponsiblePrincipalKey = responsibleKey,
                OriginalTargetOwnerSession = targetPlayer,
                OriginalTargetPrincipalKey = ownerKey,
            };
            origin = origin with
            {
                IncidentToken = _context.PendingHostileIncidents.Register(
                    _context, sealedHostilityRequest, sourceBody, target)
            };
        }
        return origin;
    }

    /// <summary>
    /// Resolves every outstanding incident token before dropping all origin and contagion records.
    /// The effects themselves stay on the entities, and the event lists are left as they are.
    /// </summary>
    internal void ClearSessionState()
    {
        foreach (var entries in _origins.Values)
        foreach (var origin in entries.Values)
            _context.PendingHostileIncidents.Resolve(origin.IncidentToken);
        _origins.Clear();
        _contagion.Clear();
        _pendingContagions.Clear();
    }

    /// <summary>
    /// Checks the target again, because scheduling looked at state during the entity pass. Spreads
    /// always apply with Refresh, one stack and tier 2.
    /// </summary>
    private void ApplyContagion(PendingContagion spread, int currentTick)
    {
        if (!_context.TryGetCombatEntity(spread.TargetEntityId, out var target) ||
            target is not IStatusEffectEntity statusTarget ||
            statusTarget.StatusEffects.HasEffect(spread.Type) ||
            (spread.Type == StatusEffectType.Burning && (!IsFlammable(statusTarget) || IsInWater(statusTarget))))
            return;
        var effects = statusTarget.StatusEffects;
        var tiers = statusTarget.StatusTiers;
        if (!TryApply(ref effects, ref tiers, spread.SourceEntityId, spread.Type, spread.DurationTicks,
            spread.Magnitude, currentTick, StatusEffectStackMode.Refresh, 1,
            spread.SourceSkillId, spread.ScalingMode, spread.SourceOutputMultiplier,
            spread.PeriodicPulseCount, 0, 2, out bool outputSourceChanged)) return;
        statusTarget.StatusEffects = effects;
        statusTarget.StatusTiers = tiers;
        // The new origin reuses the carrier origin's kind, session and body object, so
        // responsibility and liveness follow the original source rather than the carrier.
        if (outputSourceChanged)
            SetOrigin(statusTarget, spread.Type, CreateOrigin(
                statusTarget, spread.Type, spread.SourceEntityId,
                spread.Origin?.SourceKind ?? DamageSourceKind.Unspecified,
                spread.Origin?.ResponsibleSession, spread.Origin?.SourceBody));
        // The event value carries the effect type as a number.
        _damageSystem.EmitSimulationEvent(new SimulationEventPayload(
            SimulationEventType.StatusContagion,
            spread.CarrierEntityId,
            statusTarget.EntityId,
            (float)(byte)spread.Type));
        // Added before Update takes its dispatch count, so spread applications are raised in the
        // same update.
        _appliedEvents.Add(new StatusEffectAppliedEvent(
            statusTarget.EntityId, spread.SourceEntityId, spread.Type,
            spread.DurationTicks, spread.Magnitude, currentTick));
    }

    /// <summary>
    /// True only if the entity's arena has a lake and the entity's X and WorldZ fall inside it.
    /// </summary>
    private bool IsInWater(IStatusEffectEntity entity) =>
        WaterTerrainPlanner.TryResolveLakeForArena(_context.MultiArena, entity.ArenaIndex,
            out WaterZone lake) && lake.Contains(entity.X, entity.WorldZ, entity.ArenaIndex);

    /// <summary>
    /// Non-tower entities can always burn. A tower burns only if its build template is found and
    /// marked flammable, so an unknown template counts as non-flammable.
    /// </summary>
    private bool IsFlammable(IStatusEffectEntity entity) =>
        entity is not TowerState tower || (_context.GameData.TryGetBuildPiece(tower.BuildTemplateId, out var def) && def!.IsFlammable);

    private static int ResolvePeriodicPulseCountdown(int remainingTicks, int pulsesRemaining) =>
        StatusFamilyCatalog.NextPulseCountdown(remainingTicks, pulsesRemaining);

    /// <summary>
    /// Strength used to compare periodic applications, computed in double. NaN or infinite inputs
    /// count as 0, and negative inputs are raised to 0.
    /// </summary>
    private static double ResolvePeriodicOutputStrength(float magnitude, float sourceOutputMultiplier)
    {
        if (!float.IsFinite(magnitude) || !float.IsFinite(sourceOutputMultiplier))
            return 0d;
        return (double)MathF.Max(0f, magnitude) * MathF.Max(0f, sourceOutputMultiplier);
    }

    /// <summary>
    /// Writes entries in entity id order, then by type or family, so the same state always produces
    /// the same bytes. Each record starts with a string tag followed by its fields. Origins are
    /// written only when the target is still the registered object, still carries the type, and the
    /// origin is live. Session objects and source bodies are not written; only ids, kinds, keys and
    /// the token are.
    /// </summary>
    public void WriteState(BinaryWriter writer)
    {
        foreach (var (target, entries) in _origins
            .OrderBy(entry => entry.Key.EntityId))
        {
            if (!_context.TryGetCombatEntity(target.EntityId, out var live) ||
                !ReferenceEquals(live, target)) continue;
            foreach (var (type, origin) in entries.OrderBy(entry => entry.Key))
            {
                if (!target.StatusEffects.HasEffect(type) || !IsOriginLive(origin)) continue;
                writer.Write("status-origin");
                writer.Write(target.EntityId);
                writer.Write((byte)type);
                writer.Write(origin.SourceEntityId);
                writer.Write((byte)origin.SourceKind);
                // A missing settlement key is written as an empty string.
                writer.Write(origin.ResponsibleKey ?? string.Empty);
                writer.Write(origin.TargetOwnerKey ?? string.Empty);
                writer.Write(origin.IncidentToken);
            }
        }
        // Contagion counters are written only for living entities that still meet the family's
        // rule at their current tier, as checked by CarriesFamilyRule.
        foreach (var ((entityId, family), state) in _contagion
            .OrderBy(entry => entry.Key.EntityId)
            .ThenBy(entry => entry.Key.Family))
        {
            if (!_context.TryGetCombatEntity(entityId, out var live) ||
                live is not IStatusEffectEntity statusEntity || !live.IsAlive) continue;
            var effects = statusEntity.StatusEffects;
            var tiers = statusEntity.StatusTiers;
            if (!CarriesFamilyRule(in effects, in tiers, family)) continue;
            writer.Write("contagion");
            writer.Write(entityId);
            writer.Write((byte)family);
            writer.Write(state.CarriedSinceTick);
            writer.Write(state.Infections);
        }
    }
}
