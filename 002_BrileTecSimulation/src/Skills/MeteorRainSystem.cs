/*
 * Runs meteor-rain skills: each caster has at most one rain that drops a fixed number of
 * area-damage impacts at a fixed tick interval around a target point. Begin builds the per-caster
 * state and fires the first impact at once; Update, called once per tick, fires later impacts and
 * drops rains whose caster is gone or whose expiry tick has passed. BuildSnapshot exports the live
 * rains in a stable order. Impact positions and rain shape come from MeteorRainGeometry, so any
 * code using the same inputs gets the same points.
 */
using System.Numerics;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills.Effects;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Skills;

internal sealed class MeteorRainSystem
{
    private readonly SimulationContext _context;
    private readonly SkillEffectContext _effectContext;
    /// <summary>
    /// Keyed by caster entity id, so a caster's new rain replaces their old one.
    /// </summary>
    private readonly Dictionary<int, RainState> _statesByCaster = new();
    /// <summary>
    /// Reused each Update so that removals do not allocate and happen after the dictionary has been
    /// enumerated.
    /// </summary>
    private readonly List<int> _removalBuffer = new();
    private int _nextInstanceId = 1;

    internal MeteorRainSystem(SimulationContext context, SkillEffectContext effectContext)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _effectContext = effectContext ?? throw new ArgumentNullException(nameof(effectContext));
    }

    internal void Begin(PlayerState caster, SkillDefinition skill, in SkillCastInfo cast, int currentTick)
    {
        // A skill without its own meteor settings falls back to a default spec.
        MeteorRainSpec spec = skill.MeteorRain ?? new MeteorRainSpec();
        (int impactCount, int intervalTicks, float impactRadius) = ResolveShape(spec, cast.Radius, _effectContext.TicksPerSecond);
        // ExpiryTick leaves one extra interval after the last impact. With tick 100, 5 impacts and
        // 10-tick intervals, impacts land at 100 to 140 and the rain expires at 160.
        RainState state = new()
        {
            InstanceId = AllocateInstanceId(),
            CasterEntityId = caster.PlayerId,
            Skill = skill,
            Tuning = cast.Tuning,
            CenterX = cast.TargetCenterX,
            CenterZ = cast.TargetCenterZ,
            SpreadRadius = MathF.Max(0.5f, cast.Radius),
            ImpactRadius = impactRadius,
            ImpactCount = impactCount,
            IntervalTicks = intervalTicks,
            ExpiryTick = currentTick + impactCount * intervalTicks + intervalTicks
        };
        // Overwrites any running rain for this caster without firing its remaining impacts.
        _statesByCaster[caster.PlayerId] = state;
        // The first impact lands on the cast tick, which also sets NextImpactTick for Update.
        EmitImpact(caster, state, currentTick);
    }

    internal void Update(int currentTick)
    {
        if (_statesByCaster.Count == 0)
            return;
        _removalBuffer.Clear();
        // Changing RainState inside the loop is allowed because it is a class held by reference;
        // only removing keys must wait until after the loop.
        foreach ((int casterEntityId, RainState state) in _statesByCaster)
        {
            PlayerState? caster = _context.GetPlayerIfExists(casterEntityId);
            // A dead, despawned or missing caster ends the rain at once, and any impacts not yet
            // fired are dropped.
            if (caster == null || !caster.IsAlive || !caster.IsSpawned || currentTick >= state.ExpiryTick)
            {
                _removalBuffer.Add(casterEntityId);
                continue;
            }
            if (state.ImpactsEmitted >= state.ImpactCount || currentTick < state.NextImpactTick)
                continue;
            // Uses the scheduled tick rather than currentTick so later impacts stay on the
            // original timing. At most one impact fires per Update call.
            EmitImpact(caster, state, state.NextImpactTick);
        }
        for (int index = 0; index < _removalBuffer.Count; index++)
            _statesByCaster.Remove(_removalBuffer[index]);
    }

    internal MeteorRainStateSnapshot BuildSnapshot()
    {
        if (_statesByCaster.Count == 0)
            return MeteorRainStateSnapshot.Empty;
        List<MeteorRainStateEntrySnapshot> entries = new(_statesByCaster.Count);
        foreach (RainState state in _statesByCaster.Values)
            entries.Add(new MeteorRainStateEntrySnapshot(state.InstanceId, state.CasterEntityId, state.Skill.Id,
                state.Tuning.EffectiveRank, state.LastImpactTick, state.LastImpactX, state.LastImpactZ,
                state.ImpactRadius, state.ExpiryTick));
        // Sorting by caster, then instance id, makes the snapshot order independent of dictionary
        // enumeration order.
        entries.Sort(static (left, right) =>
        {
            int result = left.CasterEntityId.CompareTo(right.CasterEntityId);
            return result == 0 ? left.InstanceId.CompareTo(right.InstanceId) : result;
        });
        return new MeteorRainStateSnapshot(entries);
    }

    internal void Clear()
    {
        _statesByCaster.Clear();
    }

    internal void Clear(int casterEntityId)
    {
        _statesByCaster.Remove(casterEntityId);
    }

    /// <summary>
    /// The impact point depends only on the instance id, the impact index and the rain's fixed
    /// shape, so rebuilding it from the same inputs gives the same point. Ground height is fixed at
    /// zero.
    /// </summary>
    private void EmitImpact(PlayerState caster, RainState state, int impactTick)
    {
        (float impactX, float impactZ) = ResolveImpactPoint(state.InstanceId, state.ImpactsEmitted,
            state.ImpactCount, state.CenterX, state.CenterZ, state.SpreadRadius);
        _effectContext.ApplyAreaDamage(caster, new Vector3(impactX, 0f, impactZ), state.ImpactRadius,
            state.Tuning.Power, state.Skill, state.Tuning, impactTick);
        state.ImpactsEmitted++;
        state.LastImpactTick = impactTick;
        state.LastImpactX = impactX;
        state.LastImpactZ = impactZ;
        state.NextImpactTick = impactTick + state.IntervalTicks;
    }

    internal static (float X, float Z) ResolveImpactPoint(
        int instanceId, int impactIndex, int impactCount, float centerX, float centerZ, float spreadRadius)
    {
        return MeteorRainGeometry.ResolveImpactPoint(
            instanceId, impactIndex, impactCount, centerX, centerZ, spreadRadius);
    }

    internal static (int ImpactCount, int IntervalTicks, float ImpactRadius) ResolveShape(
        MeteorRainSpec spec, float castRadius, int ticksPerSecond)
    {
        return MeteorRainGeometry.ResolveShape(spec, castRadius, ticksPerSecond);
    }

    private int AllocateInstanceId()
    {
        // The counter is passed by ref so the shared helper advances this system's own id
        // sequence.
        return SkillEffectContext.AllocateInstanceId(ref _nextInstanceId);
    }

    /// <summary>
    /// Mutable per-rain progress. NextImpactTick and the LastImpact fields are only meaningful
    /// after the first EmitImpact.
    /// </summary>
    private sealed class RainState
    {
        public required int InstanceId { get; init; }
        public required int CasterEntityId { get; init; }
        public required SkillDefinition Skill { get; init; }
        public required ResolvedSkillCastTuning Tuning { get; init; }
        public required float CenterX { get; init; }
        public required float CenterZ { get; init; }
        public required float SpreadRadius { get; init; }
        public required float ImpactRadius { get; init; }
        public required int ImpactCount { get; init; }
        public required int IntervalTicks { get; init; }
        public required int ExpiryTick { get; init; }
        public int NextImpactTick { get; set; }
        public int ImpactsEmitted { get; set; }
        public int LastImpactTick { get; set; }
        public float LastImpactX { get; set; }
        public float LastImpactZ { get; set; }
    }
}
