/*
 * Runs continuous beams on the server. Start stores a LaserChannelState on the player and traces
 * it once, and Aim records the client's aim as a heartbeat. Update advances every channel each
 * tick in player-id order: it ends the channel on death, arena change, blocked attacks, release, a
 * missed heartbeat or lack of energy, turns it toward the aim, traces it with wall reflections and
 * queues damage on pulse ticks. End only stamps EndTick and the cooldown. The state stays on the
 * player for FadeTicks before Update drops it, and the snapshot and WriteState methods read the
 * same state.
 */
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Skills.Effects;
using BrileTec.Simulation.World;
using CombatCore.Damage;

namespace BrileTec.Simulation.Skills;

// Authoritative continuous beams. A character beam is replicated exactly as hit detection traces
// it.
internal sealed class LaserChannelSystem
{
    /// <summary>
    /// Tps converts seconds to simulation ticks at 50 per second. FadeTicks keeps an ended channel
    /// visible for 15 ticks, which is 0.3 s.
    /// </summary>
    private const int Tps = 50, FadeTicks = 15;
    private readonly SimulationContext _context;
    private readonly SkillEffectContext _effects;
    /// <summary>
    /// Update and each snapshot method refill this scratch list through ReadPlayers, so its
    /// contents are only valid within one call.
    /// </summary>
    private readonly List<PlayerState> _players = [];

    public LaserChannelSystem(SimulationContext context, SkillEffectContext effects)
    {
        _context = context;
        _effects = effects;
    }

    public void Start(PlayerState player, SkillDefinition skill, ResolvedSkillCastTuning tuning, int slot, int castId, int tick, Vector2 direction)
    {
        var channel = skill.Channel;
        // MinimumEndTick is at least one tick after start: MinimumSeconds 0.5 gives ceil(25) = 25
        // ticks, and 0 still gives 1. NextPulseTick equals the start tick, so the first Update
        // pulse can deal damage at once.
        player.LaserChannel = new LaserChannelState
        {
            Skill = skill,
            Tuning = tuning,
            Slot = slot,
            CastId = castId,
            ArenaIndex = player.ArenaIndex,
            StartTick = tick,
            MinimumEndTick = tick + Math.Max(1, (int)MathF.Ceiling(channel.MinimumSeconds * Tps)),
            LastHeartbeatTick = tick,
            NextPulseTick = tick,
            Aim = direction,
            Direction = direction,
            Target = new Vector2(player.X, player.Y) + direction * tuning.Range,
            Length = tuning.Range
        };
        // Tracing here fills Path, Target and Length before any Update runs, so snapshots taken in
        // between already show the beam. The hit result is ignored, so Start deals no damage.
        Trace(player, player.LaserChannel, direction);
        player.LastAttackCommitTick = tick;
        _effects.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(player.PlayerId, 0,
            CombatCore.Animation.CombatAnimationPreset.Chronostorm, 0f, false, false));
    }

    /// <summary>
    /// Rejects aims of zero or non-finite length and stores the unit vector, so (3, 4) becomes
    /// (0.6, 0.8). A successful aim also refreshes the heartbeat that Update checks against
    /// HeartbeatTimeoutTicks.
    /// </summary>
    public static bool Aim(PlayerState player, float x, float z, int tick)
    {
        LaserChannelState? channel = player.LaserChannel;
        if (channel == null || !channel.IsActive || channel.Released)
        {
            return false;
        }

        var aim = new Vector2(x, z);
        float length2 = aim.LengthSquared();
        if (!float.IsFinite(length2) || length2 < 0.000001f)
        {
            return false;
        }

        channel.Aim = aim / MathF.Sqrt(length2);
        channel.LastHeartbeatTick = tick;
        return true;
    }

    public static void End(PlayerState player, int tick)
    {
        LaserChannelState? channel = player.LaserChannel;
        if (channel == null || !channel.IsActive)
        {
            return;
        }

        // Ending only stamps EndTick. The channel object stays on the player until Update clears
        // it after the fade window.
        channel.EndTick = tick;
        if (player.SkillLoadout.SkillStates.TryGetValue(channel.Skill.Id, out BrileTec.Simulation.Skills.SkillRuntimeState activeState))
        {
            // The cooldown runs from the end of the channel: CooldownSeconds 2 ending at tick 300
            // gives 300 + 100 = 400. If the skill has no runtime state, no cooldown is set.
            activeState.CooldownUntilTick = tick + (int)MathF.Ceiling(channel.Tuning.CooldownSeconds * Tps);
            player.SkillLoadout.SetState(channel.Skill.Id, activeState);
        }
    }

    public void Update(int tick)
    {
        _context.ReadPlayers(_players);
        // Sorting by player id makes energy drain and queued damage happen in the same order,
        // whatever order ReadPlayers returns.
        _players.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
        foreach (PlayerState player in _players)
        {
            LaserChannelState? channel = player.LaserChannel;
            if (channel == null)
            {
                continue;
            }

            if (!channel.IsActive)
            {
                // An ended channel is dropped once its fade has passed, so an EndTick of 100 is
                // cleared at tick 116.
                if (tick > channel.EndTick + FadeTicks)
                {
                    player.LaserChannel = null;
                }

                continue;
            }

            ChannelSpec spec = channel.Skill.Channel;
            var blocked = player.StatusEffects;
            // These checks end the channel at once, even before MinimumEndTick.
            if (!player.IsAlive || player.ArenaIndex != channel.ArenaIndex || blocked.IsAttackBlocked())
            {
                End(player, tick);
                continue;
            }

            // Until MinimumEndTick, release, heartbeat timeouts and energy are all ignored, and no
            // energy is drained.
            if (tick >= channel.MinimumEndTick)
            {
                // The per-tick drain is the per-second cost divided by Tps, with negative costs
                // treated as zero. At 20 energy per second the drain is 0.4 per tick, and without
                // god mode the channel ends once energy is below that.
                float drain = MathF.Max(0f, spec.EnergyPerSecond) / Tps;
                if (channel.Released || tick - channel.LastHeartbeatTick > spec.HeartbeatTimeoutTicks
                    || !player.GodModeActive && player.Resources.Energy < drain)
                {
                    End(player, tick);
                    continue;
                }

                if (!player.GodModeActive)
                {
                    ResourcePoolComponent resources = player.Resources;
                    resources.Energy -= drain;
                    player.Resources = resources;
                }
            }

            // Turn at a fixed angular speed toward the latest normalized aim. This is an authored
            // latency filter, not prediction: no target ever adjusts the beam.
            float current = MathF.Atan2(channel.Direction.Y, channel.Direction.X);
            float desired = MathF.Atan2(channel.Aim.Y, channel.Aim.X);
            // IEEERemainder wraps the difference into [-π, π] so the beam turns the short way:
            // from 170° toward -170°, the raw -340° becomes +20°. A rate of 360 degrees per second
            // allows 7.2° per tick.
            float delta = MathF.IEEERemainder(desired - current, MathF.PI * 2f);
            float maximumTurn = spec.TurnRateDegreesPerSecond * MathF.PI / 180f / Tps;
            float next = current + Math.Clamp(delta, -maximumTurn, maximumTurn);
            channel.Direction = new Vector2(MathF.Cos(next), MathF.Sin(next));

            // A status that shakes the aim adds tremor to the traced direction.
            Vector2 travelDirection = channel.Direction;
            var shakeCondition = player.StatusEffects;
            StatusTierSlots shakeTiers = player.StatusTiers;
            if (StatusEffectSystem.ShakesAim(in shakeCondition, in shakeTiers))
            {
                // Tremor only changes the traced and reported direction. channel.Direction keeps
                // the heading without tremor, so the next turn starts from there.
                travelDirection = BrileTec.Shared.Combat.AimTremor.Apply(travelDirection, player.PlayerId, tick, 6f);
            }

            int trace = Trace(player, channel, travelDirection);
            player.LastAttackDirX = travelDirection.X;
            player.LastAttackDirY = travelDirection.Y;
            // Yaw uses Atan2(X, Y) and is measured from the Y axis, unlike the Atan2(Y, X) angles
            // used for turning.
            player.FacingYaw = MathF.Atan2(travelDirection.X, travelDirection.Y);
            // The beam is traced and the facing updated every tick, but damage is applied only on
            // pulse ticks.
            if (tick < channel.NextPulseTick)
            {
                continue;
            }

            // TickSeconds 0.2 gives a 10-tick interval, and an interval that rounds to 0 is raised
            // to 1.
            int interval = Math.Max(1, (int)MathF.Round(spec.TickSeconds * Tps));
            // The next pulse is scheduled from the previous pulse rather than from the current
            // tick, so pulses stay on a fixed grid. A pulse that hits nothing is still used up.
            channel.NextPulseTick += interval;
            if (trace == 0)
            {
                continue;
            }

            bool tower = SimulationEntityId.TryDecodeTower(trace, out _);
            // The output multiplier is scaled by the pulse length in seconds, 10 / 50 = 0.2 for a
            // 10-tick interval, so damage per second does not depend on the pulse rate. The two
            // positional flags after CanCrit are false when the target decodes as a tower and true
            // otherwise.
            _effects.DamageSystem.QueueDamage(new DamageRequest(
                trace, player.PlayerId, channel.Tuning.Power, channel.Skill.DamageType, DamageScalingMode.IntervalWeapon,
                CanCrit: true, !tower, !tower, 0, 0,
                DamageImpactProfile.Chronostorm, channel.Tuning.DamageOutputMultiplier * interval / Tps, channel.Skill.Id) { SourceKind = DamageSourceKind.Player });
        }
    }

    /// <summary>
    /// Rebuilds channel.Path, Length and Target from scratch and returns the first entity the beam
    /// reaches, or 0. Ranks 1 to 4 map to indexes 0 to 3, and reflections are capped at 2, so a
    /// path has at most three segments.
    /// </summary>
    private int Trace(PlayerState player, LaserChannelState channel, Vector2 direction)
    {
        ChannelSpec spec = channel.Skill.Channel;
        // The reflection budget depends on rank; a skill without one stays a straight beam.
        int rank = Math.Clamp(channel.Tuning.EffectiveRank - 1, 0, 3);
        int maxReflections;
        if (spec.MaxReflectionsByRank is { } reflectionsByRank && rank < reflectionsByRank.Length)
        {
            maxReflections = Math.Clamp(reflectionsByRank[rank], 0, 2);
        }
        else
        {
            maxReflections = 0;
        }

        float remaining = channel.Tuning.Range;
        float diameter = spec.BeamWidthByRank[rank];
        Vector2 start = new(player.X, player.Y);
        WallSpatialIndex? walls = _context.ArenaLayout?.WallIndex;
        channel.Path.Clear();
        channel.Length = 0f;
        for (int bounce = 0; bounce <= maxReflections; bounce++)
        {
            Vector2 unlimitedEnd = start + direction * remaining;
            WallRayHit wall = default;
            // With no arena layout there are no walls, and the beam runs to its full remaining
            // range. The entity search is limited to the wall distance, so targets behind the wall
            // are not found.
            bool wallHit = walls?.TryRaycastContact(start.X, start.Y, unlimitedEnd.X, unlimitedEnd.Y, out wall) == true;
            float wallDistance = wallHit ? MathF.Min(remaining, Vector2.Distance(start, wall.Point)) : remaining;
            LineHitResult target = _effects.FindLineTarget(
                player,
                start,
                direction,
                wallDistance,
                diameter,
                ref channel.StructureRejectionReported);
            // An entity wins only when it is strictly nearer than the wall. The segment then ends
            // at that entity and the trace stops.
            bool targetFirst = target.EntityId != 0 && (!wallHit || target.ProjectedDistance < wallDistance);
            Vector2 end = targetFirst
                ? start + direction * target.ProjectedDistance
                : wallHit ? wall.Point : unlimitedEnd;
            BeamContactKind contact = targetFirst
                ? BeamContactKind.Entity
                : wallHit ? BeamContactKind.Wall : BeamContactKind.RangeEnd;
            // The wall normal and wall id are recorded only when a wall ended the segment;
            // otherwise they are zero and -1.
            channel.Path.Add(new BeamPathSegmentSnapshot(start, end, contact,
                wallHit && !targetFirst ? wall.Normal : Vector2.Zero,
                targetFirst ? target.EntityId : 0, wallHit && !targetFirst ? wall.WallId : -1));
            float segment = Vector2.Distance(start, end);
            channel.Length += segment;
            // Range is shared across bounces: a 20-unit beam that meets a wall at 8 continues for
            // 12 after reflecting.
            remaining = MathF.Max(0f, remaining - segment);
            channel.Target = end;
            if (targetFirst)
            {
                return target.EntityId;
            }

            // The trace stops at the range end, at the reflection budget, when almost no range is
            // left, on a near-zero segment that would repeat in place, or when the ray began
            // inside a wall.
            if (!wallHit || bounce == maxReflections || remaining <= 0.001f
                || segment <= 0.001f || wall.StartedInside)
            {
                break;
            }

            // Each successive wall reflects the beam for the rest of its travel. This preserves a
            // path because every segment starts exactly where the previous one terminated.
            Vector2 normal = wall.Normal;
            // A normal with squared length under 0.5 gives no usable reflection, so the beam ends
            // at the wall.
            if (normal.LengthSquared() < 0.5f)
            {
                break;
            }

            direction = Vector2.Reflect(direction, normal);
            start = end;
        }

        return 0;
    }

    /// <summary>
    /// Publishes the traced path of each active channel in player-id order. Ended channels are left
    /// out, even while they fade.
    /// </summary>
    public BeamPathStateSnapshot BuildPathSnapshot()
    {
        _context.ReadPlayers(_players);
        _players.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
        List<BeamPathEntrySnapshot> entries = [];
        foreach (PlayerState player in _players)
        {
            LaserChannelState? channel = player.LaserChannel;
            if (channel == null || !channel.IsActive || channel.Path.Count == 0)
            {
                continue;
            }

            entries.Add(new BeamPathEntrySnapshot(
                channel.CastId,
                (IReadOnlyList<BeamPathSegmentSnapshot>)channel.Path.ToArray()));
        }

        // With no entries, the shared Empty instance is returned.
        return entries.Count == 0 ? BeamPathStateSnapshot.Empty : new BeamPathStateSnapshot(entries);
    }

    /// <summary>
    /// Adds one visual entry per channel that is active or still fading. The reported direction is
    /// that of the first path segment, which includes any tremor, and falls back to Direction while
    /// the path is empty.
    /// </summary>
    public void AppendSnapshots(List<SkillCastStateEntrySnapshot> casts, int tick)
    {
        _context.ReadPlayers(_players);
        foreach (PlayerState player in _players)
        {
            LaserChannelState? channel = player.LaserChannel;
            if (channel == null || !channel.IsActive && tick > channel.EndTick + FadeTicks)
            {
                continue;
            }

            Vector2 direction = channel.Path.Count > 0
                ? channel.Path[0].End - channel.Path[0].Start : channel.Direction;
            if (direction.LengthSquared() > 0.000001f)
            {
                direction = Vector2.Normalize(direction);
            }

            // An active beam reports an end tick FadeTicks ahead of the current tick, so the
            // visual lasts as long as updates arrive. An ended beam reports its fixed fade end.
            casts.Add(new SkillCastStateEntrySnapshot(
                channel.CastId, player.PlayerId, player.TeamId, channel.Skill.Id,
                ContentVisualTags.ResolveSkillTheme(channel.Skill.VisualTheme, channel.Skill.DamageType),
                channel.Skill.TargetMode,
                channel.IsActive ? SkillCastVisualState.Casting : SkillCastVisualState.Impact,
                SkillCastVisualFlags.Channel, channel.Target.X, channel.Target.Y, direction.X, direction.Y,
                channel.Skill.Channel.BeamWidthByRank[channel.Tuning.EffectiveRank - 1], channel.Length,
                channel.StartTick, channel.StartTick, channel.IsActive ? tick + FadeTicks : channel.EndTick + FadeTicks,
                (byte)channel.Tuning.EffectiveRank));
        }
    }

    /// <summary>
    /// Writes each active channel in player-id order as a tagged record with a fixed field
    /// sequence, then the segment count and the segments. A reader must consume exactly this
    /// sequence, and fading channels are not written.
    /// </summary>
    public void WriteState(BinaryWriter writer)
    {
        _context.ReadPlayers(_players);
        _players.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
        foreach (PlayerState player in _players)
        {
            LaserChannelState? c = player.LaserChannel;
            if (c == null || !c.IsActive)
            {
                continue;
            }

            writer.Write("laser-channel");
            writer.Write(player.PlayerId);
            writer.Write(c.CastId);
            writer.Write(c.Skill.Id);
            writer.Write(c.Slot);
            writer.Write(c.ArenaIndex);
            writer.Write(c.StartTick);
            writer.Write(c.MinimumEndTick);
            writer.Write(c.LastHeartbeatTick);
            writer.Write(c.NextPulseTick);
            writer.Write(c.Released);
            writer.Write(c.Aim.X);
            writer.Write(c.Aim.Y);
            writer.Write(c.Direction.X);
            writer.Write(c.Direction.Y);
            writer.Write(c.Tuning.EffectiveRank);
            writer.Write(c.Tuning.Power);
            writer.Write(c.Tuning.Range);
            writer.Write(c.Tuning.DamageOutputMultiplier);
            writer.Write(c.Tuning.CooldownSeconds);
            writer.Write(c.Path.Count);
            foreach (BeamPathSegmentSnapshot segment in c.Path)
            {
                writer.Write(segment.Start.X);
                writer.Write(segment.Start.Y);
                writer.Write(segment.End.X);
                writer.Write(segment.End.Y);
                writer.Write((byte)segment.Contact);
                writer.Write(segment.Normal.X);
                writer.Write(segment.Normal.Y);
                writer.Write(segment.TargetEntityId);
                writer.Write(segment.WallId);
            }
        }
    }
}
