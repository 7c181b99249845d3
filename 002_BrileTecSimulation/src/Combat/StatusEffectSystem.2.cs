/*
 * Runs status effects each tick for players, AI agents and flammable towers. It counts down effect
 * durations, queues damage-over-time and healing through the damage system, clears expired slots,
 * and can pass a burn on to one nearby target. Update reads each entity list into a reusable
 * buffer and processes each live entity's eight-slot component in a local copy, which is then
 * written back. Burn spreads found during that pass are applied afterwards, and then the applied,
 * tick and expired events are raised in that order. A combustion record per burning entity is
 * shared by ApplyEffect, the tick loop and the spread logic; it lets each burning entity spread
 * only once and stops chains after three generations.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using CombatCore.Status;
using CombatCore.Damage;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Combat;

public sealed class StatusEffectSystem
{
    /// <summary>
    /// Provides the entity lists, spatial queries, arena water data and build-piece definitions
    /// used by every step below.
    /// </summary>
    private readonly SimulationContext _context;
    private readonly DamageSystem _damageSystem;
    private readonly List<StatusEffectAppliedEvent> _appliedEvents = new();
    private readonly List<StatusEffectExpiredEvent> _expiredEvents = new();
    private readonly List<StatusEffectTickEvent> _tickEvents = new();
    /// <summary>
    /// Combustion record keyed by entity id: when the burn ignited, its spread generation, and
    /// whether it has already spread; entries are removed whenever a burn ends or is extinguished.
    /// </summary>
    private readonly Dictionary<int, CombustionState> _combustion = new();
    /// <summary>
    /// Spreads found while entities are being processed are held here and applied only after all
    /// three entity loops, so a newly ignited target is not ticked in the same Update.
    /// </summary>
    private readonly List<PendingBurnSpread> _pendingBurnSpreads = [];
    /// <summary>
    /// Result buffers reused for every radius query so a spread search allocates no new lists.
    /// </summary>
    private readonly List<(int entityId, float distanceSq)> _nearbyPlayers = [];
    private readonly List<(int entityId, float distanceSq)> _nearbyAgents = [];
    private readonly List<(int entityId, float distanceSq)> _nearbyTowers = [];
    /// <summary>
    /// Read buffers reused across Updates and filled by the context before each entity loop.
    /// </summary>
    private readonly List<PlayerState> _playerReadBuffer = [];
    private readonly List<AIAgentState> _agentReadBuffer = [];
    private readonly List<TowerState> _towerReadBuffer = [];

    private const int MaxEffectSlots = 8;
    /// <summary>
    /// Uncapped damage-over-time effects and Nectarized healing fire only when CurrentTick is a
    /// multiple of this value, e.g. ticks 75 and 100 but not 80.
    /// </summary>
    internal const int DotTickInterval = 25;
    /// <summary>
    /// Used when a Burning application passes a duration of zero or less, and as the full duration
    /// of every spread burn.
    /// </summary>
    public const int BurnDurationTicks = 150;
    /// <summary>
    /// An entity must have burned for at least this many ticks before it can pass the burn on.
    /// </summary>
    internal const int BurnSpreadDelayTicks = 50;
    internal const float BurnSpreadRadius = 2.5f;
    /// <summary>
    /// A spread burn keeps this fraction of its source's magnitude, e.g. 10 becomes 6.5.
    /// </summary>
    internal const float BurnSpreadMagnitudeScale = 0.65f;
    /// <summary>
    /// A directly applied burn is generation 0 and each spread adds one, so entities at generation
    /// 3 never spread further.
    /// </summary>
    internal const int BurnMaxSpreadGeneration = 3;

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Reuses the burn duration constant, so the value is 150.
    /// </summary>
    public int Priority => BurnDurationTicks;

    public event Action<StatusEffectAppliedEvent>? EffectApplied;
    public event Action<StatusEffectExpiredEvent>? EffectExpired;
    public event Action<StatusEffectTickEvent>? EffectTicked;

    public StatusEffectSystem(SimulationContext context, DamageSystem damageSystem)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
    }

    public void Update(SimulationGameTime gameTime)
    {
        if (!IsActive)
            return;

        // The event and spread lists hold only this Update's results; clearing them here also
        // drops anything added since the previous Update.
        _appliedEvents.Clear();
        _expiredEvents.Clear();
        _tickEvents.Clear();
        _pendingBurnSpreads.Clear();
        int currentTick = _context.CurrentTick;
        bool isDoTTick = (currentTick % DotTickInterval) == 0;

        _context.ReadPlayers(_playerReadBuffer);
        foreach (var player in _playerReadBuffer)
        {
            if (player.IsAlive) ProcessStatusEntity(player, currentTick, isDoTTick);
        }

        _context.ReadAgents(_agentReadBuffer);
        foreach (var agent in _agentReadBuffer)
        {
            if (agent.IsAlive) ProcessStatusEntity(agent, currentTick, isDoTTick);
        }

        _context.ReadTowers(_towerReadBuffer);
        foreach (var tower in _towerReadBuffer)
        {
            // Towers whose build piece is not flammable are skipped entirely, so none of their
            // effects count down.
            if (tower.IsAlive && IsFlammable(tower)) ProcessStatusEntity(tower, currentTick, isDoTTick);
        }

        // Runs after all entities are processed, so each candidate check in ApplyBurnSpread sees
        // the state after this tick's expiries and extinguishes.
        foreach (PendingBurnSpread spread in _pendingBurnSpreads)
            ApplyBurnSpread(spread, currentTick);

        foreach (var evt in _appliedEvents)
        {
            EffectApplied?.Invoke(evt);
        }
        foreach (var evt in _tickEvents)
        {
            EffectTicked?.Invoke(evt);
        }
        foreach (var evt in _expiredEvents)
        {
            EffectExpired?.Invoke(evt);
        }
    }

    /// <summary>
    /// Reads the component into a local, changes it through ref, and assigns it back at the end;
    /// without the final assignment nothing done this tick would persist.
    /// </summary>
    private void ProcessStatusEntity(IStatusEffectEntity entity, int currentTick, bool isDoTTick)
    {
        StatusEffectComponent effects = entity.StatusEffects;
        // Standing in the lake removes every Burning slot before the tick runs, so an extinguished
        // burn deals no damage this tick and its combustion record is dropped.
        if (effects.HasEffect(StatusEffectType.Burning) && IsInWater(entity) && RemoveFromComponent(
                ref effects,
                StatusEffectType.Burning) > 0)
        {
            effects.LastMutatedTick = currentTick;
            _combustion.Remove(entity.EntityId);
            _damageSystem.EmitSimulationEvent(SimulationEventPayload.BurnExtinguished(entity.EntityId));
        }

        ProcessEntityEffects(entity, ref effects, currentTick, isDoTTick);
        entity.StatusEffects = effects;
    }

    private void ProcessEntityEffects(
        IStatusEffectEntity entity,
        ref StatusEffectComponent effects,
        int currentTick,
        bool isDoTTick)
    {
        // Each active slot is counted down, may deal damage or healing, may schedule a burn
        // spread, and is cleared once its remaining ticks reach zero.
        for (int i = 0; i < MaxEffectSlots; i++)
        {
            StatusEffectInstance inst = effects.GetEffect(i);
            if (inst.IsActive)
            {
                // The count goes down before expiry is checked, so an effect with 1 remaining tick
                // expires on the next processed tick after dealing its final damage.
                inst.RemainingTicks--;

                bool emitDamageForSlot = false;

                if (inst.Type.IsDamageOverTime())
                {
                    // A negative pulse count means no cap, and damage follows the global DoT
                    // rhythm; a count of zero means no pulses remain, so the slot does nothing
                    // until its duration ends.
                    if (inst.PeriodicPulsesRemaining < 0)
                    {
                        emitDamageForSlot = isDoTTick;
                    }
                    else if (inst.PeriodicPulsesRemaining > 0)
                    {
                        inst.PeriodicPulseCountdownTicks--;
                        if (inst.PeriodicPulseCountdownTicks <= 0)
                        {
                            emitDamageForSlot = true;
                            inst.PeriodicPulsesRemaining--;
                            // After each pulse the countdown is recomputed so the remaining pulses
                            // spread evenly over the remaining duration.
                            inst.PeriodicPulseCountdownTicks = ResolvePeriodicPulseCountdown(
                                inst.RemainingTicks,
                                inst.PeriodicPulsesRemaining);
                        }
                    }
                }

                if (emitDamageForSlot)
                {
                    // Damage scales with stacks, with zero treated as one, e.g. magnitude 4 with 3
                    // stacks queues 12.
                    float totalTickDamage = inst.Magnitude * Math.Max(1, inst.StackCount);
                    // Burning reports Burn damage and every other damage-over-time type reports
                    // Bleed.
                    DamageType eventType = inst.Type == StatusEffectType.Burning ? DamageType.Burn : DamageType.Bleed;

                    _damageSystem.QueueDamage(new DamageRequest(
                        entity.EntityId,
                        inst.SourceEntityId,
                        totalTickDamage,
                        eventType,
                        inst.ScalingMode,
                        false,
                        true,
                        true,
                        0L,
                        0L,
                        DamageImpactProfile.StatusTick,
                        inst.SourceOutputMultiplier,
                        inst.SourceSkillId));
                    _tickEvents.Add(new StatusEffectTickEvent(
                        entity.EntityId,
                        inst.Type,
                        totalTickDamage,
                        inst.RemainingTicks,
                        currentTick));
                }

                // Checked on every tick, not only damage ticks, so a spread can start as soon as
                // the delay passes.
                if (inst.Type == StatusEffectType.Burning)
                    TryScheduleBurnSpread(entity, inst, currentTick);

                // Nectarized healing ignores pulse counts and always follows the global DoT
                // rhythm, with the same stack scaling as damage.
                if (isDoTTick && inst.Type == StatusEffectType.Nectarized)
                {
                    float totalTickHealing = inst.Magnitude * Math.Max(1, inst.StackCount);
                    _damageSystem.QueueHealing(
                        entity.EntityId,
                        inst.SourceEntityId,
                        totalTickHealing,
                        inst.SourceOutputMultiplier);
                    _tickEvents.Add(new StatusEffectTickEvent(
                        entity.EntityId,
                        inst.Type,
                        totalTickHealing,
                        inst.RemainingTicks,
                        currentTick));
                }

                // On expiry the event is recorded, the slot is reset to Empty and the active count
                // is lowered; an expired burn also loses its combustion record.
                if (inst.RemainingTicks <= 0)
                {
                    StatusEffectType expiredType = inst.Type;
                    _expiredEvents.Add(new StatusEffectExpiredEvent(entity.EntityId, expiredType, currentTick));

                    inst = StatusEffectInstance.Empty;
                    effects.ActiveCount--;
                    effects.LastMutatedTick = currentTick;

                    if (expiredType == StatusEffectType.Burning)
                        _combustion.Remove(entity.EntityId);
                }

                // Writes back even when the slot was not cleared, so the lowered counters and
                // pulse state persist.
                effects.SetEffect(i, inst);
            }
        }
    }

    /// <summary>
    /// Returns true only when the target exists, carries status effects, passes the flammability
    /// check (non-towers always pass) and TryApply merged the effect or found a free slot.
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
        DamageScalingMode scalingMode = DamageScalingMode.Owner,
        float sourceOutputMultiplier = 1f,
        int periodicPulseCount = -1)
    {
        // A burn with no usable duration gets the default 150 ticks, and this value also appears
        // in the applied event.
        if (type == StatusEffectType.Burning && durationTicks <= 0)
            durationTicks = BurnDurationTicks;

        if (_context.TryGetCombatEntity(targetEntityId, out ICombatEntity? entity) &&
            entity is IStatusEffectEntity statusEntity &&
            IsFlammable(statusEntity))
        {
            StatusEffectComponent effects = statusEntity.StatusEffects;
            bool hadEffect = effects.HasEffect(type);

            if (TryApply(
                    ref effects,
                    sourceEntityId,
                    type,
                    durationTicks,
                    magnitude,
                    currentTick,
                    stackMode,
                    maxStacks,
                    sourceSkillId,
                    scalingMode,
                    sourceOutputMultiplier,
                    periodicPulseCount,
                    periodicPulseCountdownTicks: 0))
            {
                statusEntity.StatusEffects = effects;
                // A combustion record is created only for a fresh burn, so refreshing an existing
                // burn keeps its ignition tick, generation and spread flag.
                if (type == StatusEffectType.Burning && !hadEffect)
                    _combustion[targetEntityId] = new CombustionState(currentTick, 0, false);

                // The event reports the requested duration and magnitude, not the values that come
                // out of merging into an existing slot.
                _appliedEvents.Add(new StatusEffectAppliedEvent(
                    targetEntityId,
                    sourceEntityId,
                    type,
                    durationTicks,
                    magnitude,
                    currentTick));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// First merges into an existing slot of the same type; if there is none, it takes the lowest
    /// empty slot. It returns false only when all eight slots hold other active types.
    /// </summary>
    private static bool TryApply(
        ref StatusEffectComponent effects,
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
        int periodicPulseCountdownTicks)
    {
        for (int i = 0; i < MaxEffectSlots; i++)
        {
            StatusEffectInstance inst = effects.GetEffect(i);
            if (inst.IsActive && inst.Type == type)
            {
                bool isDotOrHot = type.IsDamageOverTime() || type == StatusEffectType.Nectarized;

                // Periodic (DoT/HoT) effects compare magnitude * sourceOutputMultiplier, so a stronger
                // reapplication replaces a weaker one and a tie lets the reapplication take ownership.
                // Non-periodic effects keep the larger magnitude.
                bool isStrongerPeriodic = !isDotOrHot ||
                                          ResolvePeriodicOutputStrength(magnitude, sourceOutputMultiplier) >=
                                          ResolvePeriodicOutputStrength(
                                              inst.Magnitude,
                                              inst.SourceOutputMultiplier);
                switch (stackMode)
                {
                    case StatusEffectStackMode.Stack:
                        // Adds one stack up to maxStacks, with both counts treated as at least
                        // one: 2 stacks and a cap of 3 become 3, and a further stack stays at 3.
                        inst.StackCount = Math.Min(
                            Math.Max(1, maxStacks),
                            Math.Max(1, inst.StackCount) + 1);
                        inst.RemainingTicks = Math.Max(inst.RemainingTicks, durationTicks);
                        inst.Magnitude = isDotOrHot
                            ? isStrongerPeriodic ? magnitude : inst.Magnitude
                            : Math.Max(inst.Magnitude, magnitude);
                        break;
                    case StatusEffectStackMode.Extend:
                        // Adds the durations in long arithmetic and caps the result at 65535, e.g.
                        // 100 remaining plus 150 gives 250.
                        inst.RemainingTicks = (int)Math.Min(
                            (long)inst.RemainingTicks + durationTicks,
                            ushort.MaxValue);
                        inst.Magnitude = isDotOrHot
                            ? isStrongerPeriodic ? magnitude : inst.Magnitude
                            : Math.Max(inst.Magnitude, magnitude);
                        break;
                    default:
                        // Refresh and any other mode keep whichever duration is longer rather than
                        // adding them.
                        inst.RemainingTicks = Math.Max(inst.RemainingTicks, durationTicks);
                        inst.Magnitude = isDotOrHot
                            ? isStrongerPeriodic ? magnitude : inst.Magnitude
                            : Math.Max(inst.Magnitude, magnitude);
                        break;
                }
                // Non-periodic effects always take the new source because isStrongerPeriodic is
                // true for them; periodic effects keep their owner when the new application is
                // weaker.
                if (isStrongerPeriodic)
                {
                    inst.SourceEntityId = sourceEntityId;
                    inst.SourceSkillId = sourceSkillId;
                    inst.ScalingMode = scalingMode;
                    inst.SourceOutputMultiplier = sourceOutputMultiplier;
                }

                // A pulse count of -1 leaves the existing pulse state alone; any other count
                // resets the pulses and spreads them over the merged remaining duration.
                if (periodicPulseCount >= 0)
                {
                    inst.PeriodicPulsesRemaining = periodicPulseCount;
                    inst.PeriodicPulseCountdownTicks = periodicPulseCountdownTicks > 0
                        ? periodicPulseCountdownTicks
                        : ResolvePeriodicPulseCountdown(inst.RemainingTicks, periodicPulseCount);
                }

                effects.SetEffect(i, inst);
                effects.LastMutatedTick = currentTick;
                return true;
            }
        }

        for (int i = 0; i < MaxEffectSlots; i++)
        {
            StatusEffectInstance inst = effects.GetEffect(i);
            if (!inst.IsActive)
            {
                // A new instance gets its values from Create and raises the active count, which
                // ProcessEntityEffects and RemoveFromComponent later lower.
                effects.SetEffect(
                    i,
                    StatusEffectInstance.Create(
                        type,
                        sourceEntityId,
                        durationTicks,
                        magnitude,
                        sourceSkillId,
                        scalingMode,
                        sourceOutputMultiplier,
                        periodicPulseCount,
                        periodicPulseCountdownTicks));
                effects.ActiveCount++;
                effects.LastMutatedTick = currentTick;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes every active slot of the type and returns how many were removed; no expired event is
    /// raised for them.
    /// </summary>
    public int RemoveEffect(
        int targetEntityId,
        StatusEffectType type,
        int removedByEntityId,
        int currentTick)
    {
        int removedCount = 0;
        if (_context.TryGetCombatEntity(targetEntityId, out ICombatEntity? entity) &&
            entity is IStatusEffectEntity statusEntity)
        {
            StatusEffectComponent effects = statusEntity.StatusEffects;
            removedCount = RemoveFromComponent(ref effects, type);
            if (removedCount > 0)
            {
                effects.LastMutatedTick = currentTick;
                statusEntity.StatusEffects = effects;
                if (type == StatusEffectType.Burning)
                    _combustion.Remove(targetEntityId);
            }
        }
        return removedCount;
    }

    /// <summary>
    /// Changes only slots and the active count; callers set LastMutatedTick when the count is
    /// positive.
    /// </summary>
    private int RemoveFromComponent(ref StatusEffectComponent effects, StatusEffectType type)
    {
        int removedCount = 0;
        for (int i = 0; i < MaxEffectSlots; i++)
        {
            StatusEffectInstance inst = effects.GetEffect(i);
            if (inst.IsActive && inst.Type == type)
            {
                effects.SetEffect(i, StatusEffectInstance.Empty);
                effects.ActiveCount--;
                removedCount++;
            }
        }

        return removedCount;
    }

    /// <summary>
    /// These return the live lists, which stay valid until the next Update clears them.
    /// </summary>
    public IReadOnlyList<StatusEffectAppliedEvent> GetAppliedEvents() => _appliedEvents;
    public IReadOnlyList<StatusEffectExpiredEvent> GetExpiredEvents() => _expiredEvents;
    public IReadOnlyList<StatusEffectTickEvent> GetTickEvents() => _tickEvents;

    private void TryScheduleBurnSpread(
        IStatusEffectEntity source,
        StatusEffectInstance burn,
        int currentTick)
    {
        // A burn without a record, such as one merged into a slot without going through
        // ApplyEffect's fresh-burn branch, is treated as igniting now, so the spread delay starts
        // from this tick.
        if (!_combustion.TryGetValue(source.EntityId, out CombustionState combustion))
        {
            combustion = new CombustionState(currentTick, 0, false);
            _combustion[source.EntityId] = combustion;
        }

        // Example: ignited at tick 100, the burn waits at tick 149 (49 ticks) and may spread from
        // tick 150.
        if (combustion.HasSpread ||
            combustion.Generation >= BurnMaxSpreadGeneration ||
            currentTick - combustion.IgnitedAtTick < BurnSpreadDelayTicks)
            return;

        if (!TryFindSpreadTarget(source, out IStatusEffectEntity? target))
            return;

        // The spread flag is set only when a target is found, so the search repeats every tick
        // until one appears or the burn ends.
        _combustion[source.EntityId] = combustion with { HasSpread = true };
        // The spread inherits owner, skill and scaling, with the scaled magnitude, the next
        // generation and a pulse count of at least one.
        _pendingBurnSpreads.Add(new PendingBurnSpread(
            target.EntityId,
            burn.SourceEntityId,
            MathF.Max(0f, burn.Magnitude * BurnSpreadMagnitudeScale),
            combustion.Generation + 1,
            burn.SourceSkillId,
            burn.ScalingMode,
            burn.SourceOutputMultiplier,
            Math.Max(1, StatusEffectDefinitions.BurnDotTickCount)));
    }

    /// <summary>
    /// Picks the single closest eligible entity among players, agents and towers within
    /// BurnSpreadRadius.
    /// </summary>
    private bool TryFindSpreadTarget(
        IStatusEffectEntity source,
        [NotNullWhen(true)] out IStatusEffectEntity? target)
    {
        IStatusEffectEntity? bestTarget = null;
        float bestDistanceSq = float.MaxValue;
        // Height is ignored; X and WorldZ are the horizontal plane used by the radius queries.
        Vector3 sourcePosition = new(source.X, 0f, source.WorldZ);
        _nearbyPlayers.Clear();
        _nearbyAgents.Clear();
        _nearbyTowers.Clear();
        _context.QueryPlayersInRadius(sourcePosition, BurnSpreadRadius, _nearbyPlayers);
        _context.QueryAgentsInRadius(sourcePosition, BurnSpreadRadius, _nearbyAgents);
        _context.QueryTowersInRadius(sourcePosition, BurnSpreadRadius, _nearbyTowers);

        foreach ((int entityId, float distanceSq) in _nearbyPlayers)
            Consider(_context.GetPlayerIfExists(entityId), distanceSq);
        foreach ((int entityId, float distanceSq) in _nearbyAgents)
            Consider(_context.GetAgentIfExists(entityId), distanceSq);
        foreach ((int entityId, float distanceSq) in _nearbyTowers)
            Consider(_context.GetTowerIfExists(entityId), distanceSq);

        target = bestTarget;
        return bestTarget is not null;

        void Consider(IStatusEffectEntity? candidate, float distanceSq)
        {
            // Uses a strict distance comparison, so on a tie the candidate found first wins:
            // players before agents, and agents before towers.
            if (candidate is null || candidate.EntityId == source.EntityId ||
                distanceSq >= bestDistanceSq || !candidate.IsAlive || !candidate.IsSpawned ||
                candidate.ArenaIndex != source.ArenaIndex || !IsFlammable(candidate) ||
                candidate.StatusEffects.HasEffect(StatusEffectType.Burning) || IsInWater(candidate))
                return;

            bestDistanceSq = distanceSq;
            bestTarget = candidate;
        }
    }

    /// <summary>
    /// Checks the target again because another spread this tick may already have ignited it; when
    /// two sources picked the same target, only the first burn lands.
    /// </summary>
    private void ApplyBurnSpread(PendingBurnSpread spread, int currentTick)
    {
        if (!_context.TryGetCombatEntity(spread.TargetEntityId, out ICombatEntity? entity) ||
            entity is not IStatusEffectEntity effectEntity ||
            effectEntity.StatusEffects.HasEffect(StatusEffectType.Burning) ||
            !IsFlammable(effectEntity) || IsInWater(effectEntity))
            return;

        // Spread burns always use Refresh with one stack and the full burn duration.
        StatusEffectComponent effects = effectEntity.StatusEffects;
        if (!TryApply(
                ref effects,
                spread.SourceEntityId,
                StatusEffectType.Burning,
                BurnDurationTicks,
                spread.Magnitude,
                currentTick,
                StatusEffectStackMode.Refresh,
                1,
                spread.SourceSkillId,
                spread.ScalingMode,
                spread.SourceOutputMultiplier,
                spread.PeriodicPulseCount,
                periodicPulseCountdownTicks: 0))
            return;

        effectEntity.StatusEffects = effects;
        // The target starts its own combustion record at the spread's generation, so it must wait
        // the full delay before spreading in turn.
        _combustion[effectEntity.EntityId] = new CombustionState(
            currentTick,
            spread.Generation,
            false);
        _appliedEvents.Add(new StatusEffectAppliedEvent(
            effectEntity.EntityId,
            spread.SourceEntityId,
            StatusEffectType.Burning,
            BurnDurationTicks,
            spread.Magnitude,
            currentTick));
    }

    private bool IsInWater(IStatusEffectEntity entity)
    {
        // An entity counts as in water only if its arena has a lake and its horizontal position
        // lies inside it.
        return WaterTerrainPlanner.TryResolveLakeForArena(_context.MultiArena, entity.ArenaIndex, out WaterZone lake) &&
               lake.Contains(entity.X, entity.WorldZ, entity.ArenaIndex);
    }

    private bool IsFlammable(IStatusEffectEntity entity)
    {
        // Towers are flammable only when their build template can be found and is marked
        // flammable; every other entity type counts as flammable.
        return entity is not TowerState tower ||
               (_context.GameData.TryGetBuildPiece(tower.BuildTemplateId, out BuildPieceDefinition piece) &&
                piece.IsFlammable);
    }

    private readonly record struct CombustionState(int IgnitedAtTick, int Generation, bool HasSpread);

    private readonly record struct PendingBurnSpread(
        int TargetEntityId,
        int SourceEntityId,
        float Magnitude,
        int Generation,
        int SourceSkillId,
        DamageScalingMode ScalingMode,
        float SourceOutputMultiplier,
        int PeriodicPulseCount);

    /// <summary>
    /// Ceiling division of the remaining ticks by the pulses left, never below one: 100 ticks over
    /// 3 pulses gives (100+2)/3 = 34. It returns 0 when no pulses remain.
    /// </summary>
    private static int ResolvePeriodicPulseCountdown(int remainingTicks, int pulsesRemaining)
    {
        if (pulsesRemaining <= 0)
            return 0;

        int safeRemaining = Math.Max(0, remainingTicks);
        return Math.Max(
            1,
            (safeRemaining + pulsesRemaining - 1) / pulsesRemaining);
    }

    /// <summary>
    /// Strength used to compare periodic reapplications, e.g. magnitude 5 with multiplier 1.2 gives
    /// 6; non-finite inputs give 0, and negatives are clamped to 0 before multiplying in double
    /// precision.
    /// </summary>
    private static double ResolvePeriodicOutputStrength(float magnitude, float sourceOutputMultiplier)
    {
        if (!float.IsFinite(magnitude) || !float.IsFinite(sourceOutputMultiplier))
            return 0;

        return (double)MathF.Max(0f, magnitude) * MathF.Max(0f, sourceOutputMultiplier);
    }
}
