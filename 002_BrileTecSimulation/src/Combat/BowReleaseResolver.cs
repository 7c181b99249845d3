/*
 * Computes the bow-release frame (bow center, unit launch direction, release tick) for player
 * shots, creature shots, skill arrows and salvos from simulation state. Each entry point works out
 * a draw fraction, aim, launch height, launch speed and target id, then passes them to
 * ResolveDirect. ResolveDirect applies aim tremor and places the nock and bow center. For players
 * it can pick a target automatically, and for creatures it adds seeded aim error. When a target
 * remains valid, it tilts the direction into the flatter ballistic arc through that target.
 * Presentation variants pass the current draw progress but still resolve at the release tick, so
 * tremor and creature error use the same keys as the authoritative shot.
 */
using System;
using System.Numerics;
using System.Linq;
using CombatCore;
using CombatCore.Determinism;
using CombatCore.Geometry;
using CombatCore.Status;
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Resolves the release position and direction of bow shots from authoritative state.
/// </summary>
public static class BowReleaseResolver
{
    /// <summary>
    /// Gravity shared by both arc solvers and by the trajectory used in the candidate clear-path
    /// check, so the solved direction and the checked flight use the same drop.
    /// </summary>
    internal const float OrdinaryArrowGravity = 18f;
    /// <summary>
    /// Fixed speed for skill arrows, salvos and the public Resolve entry; ordinary player and
    /// creature shots compute their own speed.
    /// </summary>
    internal const float SkillArrowLaunchSpeed = 37.95f;
    /// <summary>
    /// Horizontal distance from the shooter's position to the nock point, measured along the aim.
    /// </summary>
    internal const float BowNockForwardOffset = 0.24f;

    /// <summary>Launch speed for the player's current bow shot.</summary>
    internal static float PlayerLaunchSpeed(in AttackStateComponent phase)
    {
        // Ranged specs carry their own profile; otherwise the active bow style's profile applies.
        // Draw is windup ticks over the profile's max draw ticks, clamped to 0..1, so 9 of 18
        // gives 0.5.
        var profile = phase.CapturedSpec.IsRanged ? phase.CapturedSpec.RangedProfile : BowShotStyleCatalog.Get(phase.ActiveStyle);
        float draw = Math.Clamp(phase.WindupTicks / (float)profile.MaxDrawTicks, 0f, 1f);
        return PlayerLaunchSpeed(in phase, draw);
    }

    private static float PlayerLaunchSpeed(in AttackStateComponent phase, float draw)
    {
        var profile = phase.CapturedSpec.IsRanged ? phase.CapturedSpec.RangedProfile : BowShotStyleCatalog.Get(phase.ActiveStyle);
        // Full draw adds 30% before a constant 1.65 scale: a profile speed of 20 at draw 0.5 gives
        // 20 × 1.15 × 1.65 = 37.95.
        return profile.ProjectileSpeed * (1f + 0.3f * draw) * 1.65f;
    }

    internal static float CreatureLaunchSpeed(AttackStyleId style)
    {
        // Base 22 scaled by the bow mode's speed factor and the same 1.65; a factor of 1 gives
        // 36.3.
        return 22f * AiBowModeCatalog.Get(style).SpeedScale * 1.65f;
    }

    /// <summary>
    /// Salvo shots take their direction from ResolveDirect at skill arrow speed with no target,
    /// then replace the center with the shared projectile spawn position.
    /// </summary>
    internal static BowReleaseFrame ResolveSalvoLaunch(
        SimulationContext context, AIAgentState agent, Vector2 aim, float height, int tick)
    {
        // A near-zero aim falls back to +Z so normalization never divides by zero.
        aim = aim.LengthSquared() > 0.0001f ? Vector2.Normalize(aim) : Vector2.UnitY;
        var frame = ResolveDirect(
            context, agent.EntityId, DamageSourceKind.Creature,
            new Vector2(agent.X, agent.Z), aim, height, tick,
            SkillArrowLaunchSpeed);
        // This tremor only affects the aim used for the spawn position below; ResolveDirect
        // applies its own tremor to the direction with the same id, tick and 6-degree magnitude.
        if (StatusEffectSystem.ShakesAim(agent.StatusEffects, agent.StatusTiers))
            aim = AimTremor.Apply(aim, agent.EntityId, tick, 6f);
        // Direction and tick keep ResolveDirect's values; only Center is swapped for the spawn
        // point at launch height above local ground.
        return frame with
        {
            Center = ProjectileLaunchMath.ComputeSpawnPosition(
                agent.X, agent.Z, aim, height + BallisticFlight.Ground(context, agent.X, agent.Z)),
        };
    }

    public static int ReleaseTick(in AttackStateComponent phase)
    {
        // While preparing, the windup is still ahead, so release is start + windup + strike; in
        // later phases only the strike remains. Example: start 100, windup 12, strike 3 gives 115
        // while preparing and 103 otherwise.
        return phase.CurrentPhase == AttackPhase.Preparing
            ? phase.PhaseStartTick + phase.WindupTicks + phase.StrikeTicks
            : phase.PhaseStartTick + phase.StrikeTicks;
    }

    public static BowReleaseFrame Resolve(
        SimulationContext context, int id, DamageSourceKind kind, Vector2 position,
        Vector2 aim, float height, int releaseTick, int targetId = 0, float fallbackRange = 14f)
    {
        // Public entry with no draw advance, always at skill arrow speed.
        return ResolveDirect(
            context, id, kind, position, aim, height, releaseTick,
            SkillArrowLaunchSpeed, targetId, fallbackRange);
    }

    internal static BowReleaseFrame ResolveDirect(
        SimulationContext context, int id, DamageSourceKind kind, Vector2 position,
        Vector2 aim, float height, int releaseTick, float launchSpeed,
        int targetId = 0, float fallbackRange = 14f, float drawAdvance = 0f)
    {
        // A non-finite or near-zero aim falls back to +Z.
        aim = float.IsFinite(aim.LengthSquared()) && aim.LengthSquared() > 0.0001f
            ? Vector2.Normalize(aim) : Vector2.UnitY;
        // The tremor check reads player status for players and agent status for creatures; a
        // missing entity leaves the aim unchanged.
        var player = kind == DamageSourceKind.Player ? context.GetPlayerIfExists(id) : null;
        if (player is { StatusEffects: var playerStatus } &&
            StatusEffectSystem.ShakesAim(in playerStatus, player.StatusTiers))
            aim = AimTremor.Apply(aim, id, releaseTick, 6f);
        else if (kind == DamageSourceKind.Creature && context.GetAgentIfExists(id) is { } tremorAgent &&
                 StatusEffectSystem.ShakesAim(tremorAgent.StatusEffects, tremorAgent.StatusTiers))
            aim = AimTremor.Apply(aim, id, releaseTick, 6f);
        // The nock sits 0.24 ahead of the shooter at launch height above the terrain; the
        // position's Y is the second ground-plane axis and becomes world Z.
        var nock = new Vector3(
            position.X + aim.X * BowNockForwardOffset,
            height + BallisticFlight.Ground(context, position.X, position.Y),
            position.Y + aim.Y * BowNockForwardOffset);
        // Draw advance moves the bow center up to 0.3 further out, so centerFromNock lies in
        // 0.85..1.15; draw 0.5 in ResolvePlayer gives 0.15 and 1.0.
        float drawBonus = Math.Clamp(drawAdvance, 0f, 0.3f);
        float centerFromNock = 0.85f + drawBonus;
        var center = nock + new Vector3(aim.X, 0f, aim.Y) * centerFromNock;

        // The auto-aim radius never drops below 2.
        float fallbackDistance = MathF.Max(2f, fallbackRange);
        var target = ResolveTarget(context, id, kind, targetId);
        // Only players get auto-aim when no valid explicit target exists: agents are scanned for
        // the nearest one within the radius that sits inside a narrow cone, is reachable by the
        // low arc and has a clear flight path.
        if (!target.HasValue && kind == DamageSourceKind.Player)
        {
            // Distances are compared squared; starting at the radius squared rejects anything
            // farther.
            float bestDistance = fallbackDistance * fallbackDistance;
            int bestId = int.MaxValue;
            foreach (var candidate in context.GetAllAgents())
            {
                // Candidates pass through ResolveTarget, so the same arena, life and diplomacy
                // rules apply as for an explicit target.
                var candidatePoint = ResolveTarget(context, id, kind, candidate.EntityId);
                if (!candidatePoint.HasValue) continue;
                var candidateTarget = candidatePoint.Value;
                var toTarget = new Vector2(candidateTarget.X - nock.X, candidateTarget.Z - nock.Z);
                float distanceSq = toTarget.LengthSquared();
                // Candidates on top of the nock (under 0.1 squared) or farther than the current
                // best are skipped.
                if (distanceSq < 0.01f || distanceSq > bestDistance) continue;
                // A cosine of 0.985 keeps candidates within about 10 degrees of the aim.
                if (Vector2.Dot(Vector2.Normalize(toTarget), aim) < 0.985f) continue;
                // At equal distance the lower entity id wins, so the choice does not depend on
                // agent enumeration order.
                if (distanceSq == bestDistance && candidate.EntityId >= bestId) continue;
                if (!TryResolveTargetLowArc(
                        nock, candidateTarget, aim, launchSpeed, centerFromNock,
                        out var candidateDirection, out float candidateTime)) continue;
                // Clearance is checked from the solved bow center along the solved direction, for
                // the solved flight time, with a 0.12 radius.
                var candidateStart = nock + candidateDirection * centerFromNock;
                if (!BallisticFlight.IsClear(
                        context,
                        new BallisticTrajectory(
                            candidateStart,
                            candidateDirection * launchSpeed,
                            OrdinaryArrowGravity),
                        candidateTime,
                        0.12f))
                    continue;
                // Tightening bestDistance means later candidates replace this one only if they are
                // closer or equally close with a lower id.
                bestDistance = distanceSq;
                bestId = candidate.EntityId;
                target = candidateTarget;
            }
        }
        if (target.HasValue)
        {
            var targetPoint = target.Value;
            var toTarget = new Vector2(targetPoint.X - nock.X, targetPoint.Z - nock.Z);
            // Any target, explicit or auto-picked, is dropped if it lies within 0.1 squared
            // horizontally or more than about 20 degrees off the aim (cosine 0.94); the shot then
            // flies flat along the aim.
            if (toTarget.LengthSquared() <= 0.01f ||
                Vector2.Dot(Vector2.Normalize(toTarget), aim) <= 0.94f)
                target = null;
        }

        // Only creatures get angular error, given in degrees, which rotates the aim in the ground
        // plane; players get 0, and cos 1, sin 0 leave the aim unchanged.
        float errorDegrees = kind == DamageSourceKind.Creature
            ? CreatureError(context, id, releaseTick) : 0f;
        float error = errorDegrees * (float)(Math.PI / 180.0);
        float cos = MathF.Cos(error);
        float sin = MathF.Sin(error);
        var localAim = new Vector2(
            aim.X * cos - aim.Y * sin,
            aim.X * sin + aim.Y * cos);
        var direction = new Vector3(localAim.X, 0f, localAim.Y);
        // The solve keeps the rotated azimuth and adds elevation; its result can be ignored
        // because on failure it leaves direction as the flat localAim.
        if (target.HasValue)
            TryResolveTargetLowArc(
                nock, target.Value, localAim, launchSpeed, centerFromNock, out direction, out _);
        // The center is recomputed from the final direction so it lies on the launch line.
        center = nock + direction * centerFromNock;
        return new BowReleaseFrame(center, direction, releaseTick);
    }

    /// <summary>
    /// Solves from the nock, then refines the horizontal distance up to 12 times. Each pass uses
    /// the bow-center-to-target distance plus the offset's horizontal span, which equals the
    /// current distance when the target lies on the aim line. The loop stops once the change is
    /// under 1e-6; after 12 passes the last solution is accepted.
    /// </summary>
    private static bool TryResolveTargetLowArc(
        Vector3 nock, Vector3 target, Vector2 aim, float launchSpeed,
        float centerFromNock, out Vector3 direction, out float flightSeconds)
    {
        float distance = Vector2.Distance(new Vector2(nock.X, nock.Z), new Vector2(target.X, target.Z));
        if (!TryResolveNockLowArc(aim, distance, target.Y - nock.Y, launchSpeed, centerFromNock,
                out direction, out flightSeconds))
            return false;
        for (int i = 0; i < 12; i++)
        {
            var bowCenter = nock + (direction * centerFromNock);
            float center = Vector2.Distance(new Vector2(bowCenter.X, bowCenter.Z), new Vector2(target.X, target.Z));
            float next = center + centerFromNock * new Vector2(direction.X, direction.Z).Length();
            if (MathF.Abs(next - distance) < 0.000001f)
                return true;
            distance = next;
            if (!TryResolveNockLowArc(aim, distance, target.Y - nock.Y, launchSpeed, centerFromNock,
                    out direction, out flightSeconds))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Finds the flatter direction along which an arrow, starting centerFromNock along that
    /// direction from the nock, reaches a point distance ahead along the aim and heightDelta above;
    /// flightSeconds is measured from the bow center.
    /// </summary>
    internal static bool TryResolveNockLowArc(
        Vector2 aim, float distance, float heightDelta, float launchSpeed,
        float centerFromNock, out Vector3 direction, out float flightSeconds)
    {
        aim = float.IsFinite(aim.LengthSquared()) && aim.LengthSquared() > 1e-8f
            ? Vector2.Normalize(aim) : Vector2.UnitY;
        direction = new Vector3(aim.X, 0f, aim.Y);
        flightSeconds = 0f;
        // Invalid input returns false with a flat aim direction and zero time, which callers keep
        // as their fallback.
        if (!float.IsFinite(distance) || distance < 0.001f || !float.IsFinite(heightDelta) ||
            !float.IsFinite(launchSpeed) || launchSpeed <= 0f || !float.IsFinite(centerFromNock) ||
            centerFromNock < 0f)
            return false;
        // With no offset the closed-form low arc applies, and the time is the horizontal distance
        // over the horizontal speed.
        if (centerFromNock == 0f)
        {
            if (!TryResolveLowArc(aim, distance, heightDelta, launchSpeed, out direction)) return false;
            flightSeconds = distance / (launchSpeed * new Vector2(direction.X, direction.Z).Length());
            return true;
        }

        // Solve the passage of the bow center through the target: center(t) = offset + v t and
        // y(t) = heightDelta + 0.5 g t². Eliminating the direction gives a quartic in t.
        const double gravity = OrdinaryArrowGravity;
        double speed = launchSpeed, offset = centerFromNock, horizontal = distance, height = heightDelta;
        // constant is the quartic's value at t = 0: squared distance to the target minus the
        // squared offset. If it is not positive, the target lies inside the offset sphere and no
        // forward flight reaches it.
        double constant = horizontal * horizontal + height * height - offset * offset;
        if (constant <= 0d) return false;
        double square = gravity * height - speed * speed;
        double Function(double t) => 0.25 * gravity * gravity * t * t * t * t +
            square * t * t - 2d * offset * speed * t + constant;
        double Derivative(double t) => gravity * gravity * t * t * t + 2d * square * t - 2d * offset * speed;
        // The bracket starts above a vertical shot's rise-and-fall time plus the fall time over
        // |height|, then doubles up to 32 times until the derivative is positive.
        double high = Math.Max(1d, 2d * speed / gravity + Math.Sqrt(2d * Math.Abs(height) / gravity));
        for (int i = 0; i < 32 && Derivative(high) <= 0d; i++) high *= 2d;
        if (!double.IsFinite(high) || Derivative(high) <= 0d) return false;
        double low = 0d;
        // At 0 the derivative equals −2·offset·speed, which is negative, so bisecting it brackets
        // the point where the quartic stops falling, its minimum.
        for (int i = 0; i < 48; i++)
        {
            double mid = (low + high) * 0.5;
            if (Derivative(mid) < 0d) low = mid;
            else high = mid;
        }
        double upper = (low + high) * 0.5;
        // A positive minimum means the quartic never reaches zero, so the target is out of range
        // at this speed.
        if (Function(upper) > 0d) return false;
        low = 0d; high = upper;
        // The quartic is positive at 0 and not positive at upper, so bisection finds its first
        // root, the shortest flight, which is the low arc.
        for (int i = 0; i < 48; i++)
        {
            double mid = (low + high) * 0.5;
            if (Function(mid) > 0d) low = mid;
            else high = mid;
        }
        double t = (low + high) * 0.5;
        // axial is the distance along the launch line at time t; dividing the target's horizontal
        // offset and its gravity-compensated height by it gives the direction components.
        double axial = offset + speed * t;
        direction = Vector3.Normalize(new Vector3(
            (float)(aim.X * horizontal / axial),
            (float)((height + 0.5 * gravity * t * t) / axial),
            (float)(aim.Y * horizontal / axial)));
        flightSeconds = (float)t;
        return float.IsFinite(direction.LengthSquared()) && float.IsFinite(flightSeconds);
    }

    /// <summary>
    /// Solves the flatter launch direction that reaches the given distance and height at the launch speed.
    /// </summary>
    internal static bool TryResolveLowArc(
        Vector2 aim,
        float distance,
        float heightDelta,
        float launchSpeed,
        out Vector3 direction)
    {
        aim = float.IsFinite(aim.LengthSquared()) && aim.LengthSquared() > 1e-8f
            ? Vector2.Normalize(aim)
            : Vector2.UnitY;
        direction = new Vector3(aim.X, 0f, aim.Y);
        if (!float.IsFinite(distance) || distance < 0.001f ||
            !float.IsFinite(heightDelta) || !float.IsFinite(launchSpeed) || launchSpeed <= 0f)
            return false;
        // Uses the rationalized low-angle formula tan θ = (g x² + 2 y v²) / (x (v² + √(v⁴ − g(g x²
        // + 2 y v²)))). Example: v 37.95, x 20, y 0 gives 7200 / (20 × 2834.7) ≈ 0.127, about 7
        // degrees.
        double squaredSpeed = (double)launchSpeed * launchSpeed;
        double penetration = squaredSpeed * squaredSpeed -
                             OrdinaryArrowGravity * (OrdinaryArrowGravity * distance * distance +
                                                     2d * heightDelta * squaredSpeed);
        // A negative discriminant means the point is out of reach at this speed.
        if (penetration < 0d || !double.IsFinite(penetration)) return false;
        double tangent = (OrdinaryArrowGravity * distance * distance + 2d * heightDelta * squaredSpeed) /
                         (distance * (squaredSpeed + Math.Sqrt(penetration)));
        // Converts the slope to a unit vector: the horizontal part along the aim is scaled by cos
        // θ and the vertical part by sin θ.
        double inverseSlope = 1d / Math.Sqrt(1d + tangent * tangent);
        direction = new Vector3(
            (float)(aim.X * inverseSlope),
            (float)(tangent * inverseSlope),
            (float)(aim.Y * inverseSlope));
        return float.IsFinite(direction.LengthSquared());
    }


    /// <summary>
    /// Authoritative player shot, with draw taken from the completed windup.
    /// </summary>
    public static BowReleaseFrame Player(SimulationContext context, PlayerState player, int tick)
    {
        var phase = player.AttackPhase;
        var profile = phase.CapturedSpec.IsRanged ? phase.CapturedSpec.RangedProfile : BowShotStyleCatalog.Get(phase.ActiveStyle);
        float draw = Math.Clamp(phase.WindupTicks / (float)profile.MaxDrawTicks, 0f, 1f);
        return ResolvePlayer(context, player, tick, draw);
    }

    internal static BowReleaseFrame PlayerPresentation(
        SimulationContext context, PlayerState player, int currentTick)
    {
        var phase = player.AttackPhase;
        // Past the preparing phase the shot is fixed, so presentation returns the authoritative
        // frame.
        if (phase.CurrentPhase != AttackPhase.Preparing)
            return Player(context, player, ReleaseTick(in phase));
        var profile = phase.CapturedSpec.IsRanged ? phase.CapturedSpec.RangedProfile : BowShotStyleCatalog.Get(phase.ActiveStyle);
        // While drawing, progress is elapsed ticks over max draw, clamped; the frame still uses
        // the release tick, so the tick-keyed tremor matches the eventual shot.
        float actual = (float)Math.Clamp(currentTick - phase.PhaseStartTick, 0, profile.MaxDrawTicks) / profile.MaxDrawTicks;
        return ResolvePlayer(context, player, ReleaseTick(in phase), actual);
    }

    private static BowReleaseFrame ResolvePlayer(
        SimulationContext context, PlayerState player, int tick, float draw)
    {
        var phase = player.AttackPhase;
        var profile = phase.CapturedSpec.IsRanged ? phase.CapturedSpec.RangedProfile : BowShotStyleCatalog.Get(phase.ActiveStyle);
        // mobility drops by MovingDrainFactor times the share of windup ticks spent moving; the
        // divisor is at least 1.
        float mobility = 1f - profile.MovingDrainFactor * Math.Clamp(
            phase.DrawMoveTicks / (float)Math.Max(1, phase.WindupTicks), 0f, 1f);
        // Full draw cuts the spread by 60%.
        float spread = profile.SpreadRadians * (1f - 0.6f * draw);
        // The precise style at or past its early release limit, with no movement during the draw
        // and no aim shake, fires with no spread.
        if (profile.Id == AttackStyleId.BowPrecise && draw >= profile.EarlyReleaseLimit &&
            mobility >= 0.999f && !StatusEffectSystem.ShakesAim(player.StatusEffects, player.StatusTiers))
            spread = 0f;
        // The stream is keyed by player and attack sequence rather than by tick, tying the scatter
        // draw to the shot.
        var random = context.AuthoritativeRng.CreateScopedStream(
            0xB0A70001U, 0, player.PlayerId, phase.AttackSequence, 0);
        // Uniform scatter in [−spread, spread] radians rotates the aim in the ground plane.
        float scatter = (random.NextFloat() * 2f - 1f) * spread;
        var aim = new Vector2(phase.AttackDirection.X, phase.AttackDirection.Z);
        aim = new Vector2(aim.X * MathF.Cos(scatter) - aim.Y * MathF.Sin(scatter),
            aim.X * MathF.Sin(scatter) + aim.Y * MathF.Cos(scatter));
        // The locked target wins over the selected one; drawAdvance 0.3·(1 − draw) moves the bow
        // center out when the draw is short.
        return ResolveDirect(
            context, player.PlayerId, DamageSourceKind.Player, new Vector2(player.X, player.Y), aim,
            ProjectileLaunchMath.ResolveHumanoidLaunchHeight(
                player.PlayerId, 0, player.JumpHeight, player.IsCrouching,
                ActorPresentationScale.Player(player.PlayerId, player.Appearance),
                player.CrouchRampFactor),
            tick, PlayerLaunchSpeed(in phase, draw), phase.LockedTargetId > 0 ? phase.LockedTargetId : player.SelectedTargetId,
            fallbackRange: 14f, drawAdvance: 0.3f * (1f - draw));
    }

    public static BowReleaseFrame Creature(SimulationContext context, AIAgentState agent, int tick)
    {
        // Authoritative creature shots count as fully drawn, so they get no draw advance.
        return ResolveCreature(context, agent, tick, 1f);
    }

    internal static BowReleaseFrame CreaturePresentation(
        SimulationContext context, AIAgentState agent, int currentTick)
    {
        var phase = agent.AttackPhase;
        float actual = phase.CurrentPhase == AttackPhase.Preparing
            ? Math.Clamp((currentTick - phase.PhaseStartTick) / (float)Math.Max(1, phase.WindupTicks), 0f, 1f)
            : 1f;
        var cast = agent.EnemySkills?.Pending;
        // A pending arrow skill's progress from its start tick to its hit tick overrides
        // attack-phase progress.
        if (cast is not null && cast.EffectType == SkillEffectType.Arrow)
            actual = Math.Clamp((currentTick - cast.StartTick) / (float)Math.Max(1, cast.HitTick - cast.StartTick), 0f, 1f);
        return ResolveCreature(context, agent, ReleaseTick(in phase), actual);
    }

    internal static BowReleaseFrame SkillPresentation(
        SimulationContext context, int id, DamageSourceKind kind, Vector2 position,
        Vector2 aim, float height, int releaseTick, int startTick, int currentTick,
        int targetId, float range)
    {
        // Progress from start to release, clamped to 0..1, with a divisor of at least 1.
        float actual = Math.Clamp(
            (currentTick - startTick) / (float)Math.Max(1, releaseTick - startTick), 0f, 1f);
        return ResolveDirect(
            context, id, kind, position, aim, height, releaseTick, SkillArrowLaunchSpeed,
            targetId, range, 0.3f * (1f - actual));
    }

    private static BowReleaseFrame ResolveCreature(
        SimulationContext context, AIAgentState agent, int tick, float draw)
    {
        var pending = agent.EnemySkills?.Pending;
        // Pending arrow skills come first: their direction, target, range and hit tick drive the
        // shot at skill speed.
        if (pending is not null && pending.EffectType == SkillEffectType.Arrow)
        {
            return ResolveDirect(context, agent.EntityId, DamageSourceKind.Creature,
                new Vector2(agent.X, agent.Z), pending.Direction,
                ProjectileLaunchMath.ResolveHumanoidLaunchHeight(
                    agent.EntityId, agent.ArchetypeId, 0f, false),
                pending.HitTick, SkillArrowLaunchSpeed, pending.TargetId,
                pending.Tuning.Range, 0.3f * (1f - draw));
        }
        // Next, a ballistic aim with a successful plan yields the plan's velocity direction, with
        // its origin pushed forward by the draw advance.
        if (agent.BallisticAim is { } modifierAim)
        {
            if (ArcherBallistics.TryPlan(agent, context, modifierAim, 0,
                    out var ballistic, out _, tick))
            {
                var ballisticDirection = Vector3.Normalize(ballistic.InitialVelocity);
                return new BowReleaseFrame(
                    ballistic.Origin + ballisticDirection * (0.3f * (1f - draw)),
                    ballisticDirection, tick);
            }
        }
        // Otherwise the attack direction, locked target and attack range are used at the style's
        // creature speed.
        return ResolveDirect(
            context, agent.EntityId, DamageSourceKind.Creature,
            new Vector2(agent.X, agent.Z),
            new Vector2(
                agent.AttackPhase.AttackDirection.X,
                agent.AttackPhase.AttackDirection.Z),
            ProjectileLaunchMath.ResolveHumanoidLaunchHeight(
                agent.EntityId, agent.ArchetypeId, 0f, false),
            tick, CreatureLaunchSpeed(agent.AttackPhase.ActiveStyle),
            agent.AttackPhase.LockedTargetId,
            agent.Agent.AttackRange,
            0.3f * (1f - draw));
    }

    private static float CreatureError(SimulationContext context, int id, int tick)
    {
        var cached = context.GetAgentIfExists(id);
        // The error is cached per agent per tick, so repeated calls within one tick, authoritative
        // or presentation, reuse the value.
        if (cached?.CachedBowErrorTick == tick) return cached.CachedBowErrorDegrees;
        var random = context.AuthoritativeRng.CreateScopedStream(0xB0A7F001U, tick, id, (int)CombatCore.Attacks.WeaponType.Bow, 0);
        float value = BowReleaseFrame.ResolveAimErrorDegrees(random.NextFloat());
        // Unknown ids get no cache entry, so the value is drawn again on each call.
        if (cached is not null)
        {
            cached.CachedBowErrorTick = tick;
            cached.CachedBowErrorDegrees = value;
        }
        return value;
    }

    private static Vector3? ResolveTarget(SimulationContext context, int sourceId, DamageSourceKind kind, int targetId)
    {
        // Non-positive ids mean no target.
        if (targetId <= 0) return null;
        var player = kind == DamageSourceKind.Player ? context.GetPlayerIfExists(sourceId) : null;
        var agent = kind == DamageSourceKind.Creature ? context.GetAgentIfExists(sourceId) : null;
        // The arena comes from whichever source exists; with neither found it is −1, and every
        // diplomacy clause below fails.
        int arena = player?.ArenaIndex ?? agent?.ArenaIndex ?? -1;
        // Agents are checked before players, so an id that resolves to a live, hostile agent never
        // falls through to the player lookup.
        var target = context.GetAgentIfExists(targetId);
        // Agent targets are aimed at 55% of their height above the ground.
        if (target is { IsAlive: true, IsSpawned: true } && target.ArenaIndex == arena &&
            ((agent is not null && DiplomacyResolver.AreAgentsOpposed(context, agent, target)) ||
             (player is not null && DiplomacyResolver.CanPlayerDamageAgent(context, player, target))))
            return new Vector3(target.X, BallisticFlight.Ground(context, target.X, target.Z) + target.Height * 0.55f, target.Z);
        var playerTarget = context.GetPlayerIfExists(targetId);
        // Player targets are aimed at jump height plus 3 × (0.55 − 0.2·crouch): 1.65 standing,
        // 1.05 fully crouched. Self-targeting is excluded, and Y serves as the player's
        // ground-plane axis.
        if (playerTarget is { IsAlive: true } && playerTarget.ArenaIndex == arena &&
            ((agent is not null && DiplomacyResolver.CanAgentDamagePlayer(context, agent, playerTarget)) ||
             (player is not null && player.PlayerId != playerTarget.PlayerId &&
              DiplomacyResolver.CanPlayerDamage(context, player, playerTarget.PlayerId, playerTarget.Team))))
            return new Vector3(playerTarget.X,
                BallisticFlight.Ground(context, playerTarget.X, playerTarget.Y) + playerTarget.JumpHeight +
                3f * (0.55f - 0.2f * Math.Clamp(playerTarget.CrouchRampFactor, 0f, 1f)), playerTarget.Y);
        return null;
    }
}
