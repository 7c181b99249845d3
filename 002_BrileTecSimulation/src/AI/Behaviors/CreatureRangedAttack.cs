/*
 * Handles bow attacks for creatures. It decides their attack style, rest time and line of fire,
 * and it spawns the arrows when a strike lands. A behavior's windup calls ResolveAttackStyle,
 * which picks the bow style, may arm a salvo through context.Salvo and stores the aim point in
 * agent.BallisticAim. When the Strike phase ends, TryFireArrowOnStrike reads that armed flag and
 * aim point. It fires either three fanned ballistic arrows or one flat shot, and clears the aim.
 * Once the attack is back to Steady, ResolveRestTicks sets the cooldown. Before a windup,
 * IsTargetWithinRange and HasClearArrowPath decide whether the creature may fire.
 */
using System;
using System.Numerics;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Geometry;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors
{
    /// <summary>
    /// Bow attacks (<see cref="WeaponType.RangedLauncher"/>) for creatures, shared by
    /// the camp and roaming behaviors.
    /// </summary>
    internal static class CreatureRangedAttack
    {
        /// <summary>
        /// Base arrow lifetime in ticks. It is multiplied by the bow mode's LifetimeScale and then
        /// passed through ResolveArrowFlightTicks to get the projectile's MaxLifetimeTicks.
        /// </summary>
        private const int CreatureArrowLifetimeTicks = 90;
        /// <summary>
        /// Floor for the engagement range, so a bow creature with a short AttackRange still fires
        /// from a distance; an AttackRange of 2 becomes 6.
        /// </summary>
        public const float MinimumRangedRange = 6f;

        /// <summary>
        /// Fraction of range a creature walks to before winding up.
        /// </summary>
        public const float StandoffFraction = 0.80f;

        /// <summary>
        /// Inner edge of the firing band, as a fraction of range.
        /// </summary>
        public const float MinRangeFraction = 0.4f;

        /// <summary>
        /// True only for bow weapons.
        /// </summary>
        public static bool IsRangedWeapon(WeaponType weapon)
            => weapon == WeaponType.RangedLauncher;

        /// <summary>
        /// Effective engagement range for a ranged AI: its attack range, but never
        /// less than <see cref="MinimumRangedRange"/>.
        /// </summary>
        public static float ResolveRangedRange(AIAgentState agent)
            => MathF.Max(agent.Agent.AttackRange, MinimumRangedRange);

        /// <summary>
        /// Planar range test that counts the target's radius.
        /// </summary>
        public static bool IsTargetWithinRange(
            AIAgentState agent, Vector3 targetPos, float targetRadius, float range)
        {
            // Compares squared planar distances so no square root is taken, and height difference
            // is ignored. Example: range 6 and radius 0.5 give a limit of 6.5; an offset of (6, 2)
            // gives 40 <= 42.25, so the target is in range.
            float dx = targetPos.X - agent.Position.X;
            float dz = targetPos.Z - agent.Position.Z;
            float limit = range + targetRadius;
            return dx * dx + dz * dz <= limit * limit;
        }

        /// <summary>
        /// Melee style for non-bow weapons; bow style for
        /// <see cref="WeaponType.RangedLauncher"/>, which also arms the salvo when
        /// the shot is taken from distance with a clear arc.
        /// </summary>
        public static AttackStyleId ResolveAttackStyle(
            AIAgentState agent, AIBehaviorContext context,
            Vector3 targetPosition, int currentTick)
        {
            // With standoff disabled, even bow creatures take the melee style.
            if (!context.EnableRangedStandoff || !IsRangedWeapon(agent.EquippedWeaponType))
            {
                return AIMeleeAnimationResolver.ResolveAttackStyle(agent, context.Simulation);
            }

            float dx = targetPosition.X - agent.Position.X;
            float dz = targetPosition.Z - agent.Position.Z;
            float distance = MathF.Sqrt(dx * dx + dz * dz);
            float range = ResolveRangedRange(agent);

            // A salvo needs the target at 70% of range or farther, plus a clear ballistic arc.
            // With range 10, a target at 8 qualifies and one at 6 does not.
            bool volley = context.EnableArcherSalvo
                && distance >= range * 0.7f
                && ArcherBallistics.HasClearArc(agent, context, targetPosition);

            // The aim point is kept only when the salvo is armed.
            agent.BallisticAim = context.Salvo.Arm(
                agent, context,
                distance: volley ? distance : 0f,
                rangedRange: range,
                currentTick)
                ? targetPosition
                : (Vector3?)null;

            // The style comes from distance and range alone, whether or not the salvo was armed.
            return AiBowModeCatalog.Select(distance, range).Style;
        }

        /// <summary>
        /// Rest ticks after a bow attack: the baseline cooldown times the active style's
        /// CooldownScale, times 1.75 after a salvo, rounded. Example: baseline 40, scale 1 and a
        /// salvo give 70. A baseline of zero or less gives 0, meaning no rest.
        /// </summary>
        public static int ResolveRestTicks(AIAgentState agent, AIBehaviorContext context)
        {
            int baselineCooldown = agent.Agent.AttackCooldownTicks;
            if (baselineCooldown <= 0)
            {
                return 0;
            }

            float cooldownScale = AiBowModeCatalog.Get(agent.AttackPhase.ActiveStyle).CooldownScale;
            if (context.Salvo.LastShotWasSalvo(agent.EntityId))
            {
                cooldownScale *= 1.75f;
            }

            // Keeps the rest at least 1 tick when a small scale would round it down to 0.
            return Math.Max(1, (int)MathF.Round(baselineCooldown * cooldownScale));
        }

        /// <summary>
        /// Can an arrow travel from the attacker to the target without passing
        /// through arena geometry? <paramref name="origin"/> defaults to where the
        /// attacker stands.
        /// </summary>
        public static bool HasClearArrowPath(
            AIAgentState agent, AIBehaviorContext context,
            Vector3 targetPosition, Vector3? origin = null)
        {
            ArenaLayout layout = context.Simulation.ArenaLayout;
            if (layout == null)
            {
                // With no arena layout there is no geometry to block, so the path counts as clear.
                return true;
            }

            Vector3 start = origin ?? agent.Position;
            Vector2 flat = new Vector2(targetPosition.X - start.X, targetPosition.Z - start.Z);
            float planarDistance = flat.Length();
            // Normalizes the planar direction. A target directly at the feet falls back to +Z so a
            // release can still be resolved.
            flat = planarDistance > 1e-6f ? flat / planarDistance : new Vector2(0f, 1f);
            float launchHeight = ProjectileLaunchMath.ResolveHumanoidLaunchHeight(
                agent.EntityId, agent.ArchetypeId, jumpHeight: 0f, isCrouching: false);

            // Same release the arrow itself would use.
            float launchSpeed = BowReleaseResolver.CreatureLaunchSpeed(agent.AttackPhase.ActiveStyle);
            // Resolves the release frame with the same launch speed, target and release tick as
            // the real shot, so this check matches the arrow that would fly.
            BowReleaseFrame release = BowReleaseResolver.ResolveDirect(
                context.Simulation, agent.EntityId, DamageSourceKind.Creature,
                new Vector2(start.X, start.Z), flat, launchHeight,
                BowReleaseResolver.ReleaseTick(agent.AttackPhase),
                launchSpeed, agent.State.TargetEntityId, planarDistance,
                0f);

            Vector2 flatRelease = new Vector2(release.Direction.X, release.Direction.Z);
            float flatSpeed = flatRelease.Length();
            float dx = release.Center.X - targetPosition.X;
            float dz = release.Center.Z - targetPosition.Z;
            float flightDistance = MathF.Sqrt(dx * dx + dz * dz);
            // Flight time is the planar distance from the release point to the target divided by
            // the horizontal speed. The 0.01 floor avoids dividing by zero for a near-vertical
            // release. Example: 20 / (40 × 1) = 0.5.
            float flightTime = flightDistance / (launchSpeed * MathF.Max(0.01f, flatSpeed));

            // Sweep from above the feet up to the release point, then along the flight.
            Vector3 feet = new Vector3(start.X, release.Nock.Y, start.Z);
            // First sweep runs from the body column at nock height out to the release point, with
            // no gravity, so a wall between the body and the bow hand counts as blocking.
            bool blocked = BallisticFlight.TrySweep(
                context.Simulation, feet, release.Center,
                radius: 0.14f, gravity: 0f, seconds: 0f,
                out _);

            // Then the flight itself is tested with gravity 18 and radius 0.14, the same values
            // the flat shot and the arrow's collision radius use.
            return !blocked
                && BallisticFlight.IsClear(
                    context.Simulation,
                    new BallisticTrajectory(release.Center, release.Direction * launchSpeed, 18f),
                    flightTime,
                    radius: 0.14f);
        }

        /// <summary>
        /// Launches a (possibly multi-arrow) volley when the strike phase lands
        /// on a ranged-weapon creature. Returns false so the caller can fall
        /// back to the melee damage path.
        /// </summary>
        public static bool TryFireArrowOnStrike(
            AIAgentState agent, AIBehaviorContext context,
            Vector3 targetPosition, int currentTick)
        {
            // Returning false lets the caller fall through to the melee damage path.
            if (!IsRangedWeapon(agent.EquippedWeaponType)
                || context.ProjectileSystem == null)
            {
                return false;
            }

            AttackStateComponent phase = agent.AttackPhase;
            AiBowMode bowMode = AiBowModeCatalog.Get(phase.ActiveStyle);
            float launchSpeed = BowReleaseResolver.CreatureLaunchSpeed(phase.ActiveStyle);

            Vector2 launchDir = new Vector2(
                phase.AttackDirection.X,
                phase.AttackDirection.Z);
            // Prefers the direction locked in at windup; if it is near zero, uses the line to the
            // target, and if that is also near zero, uses +Z.
            if (launchDir.LengthSquared() < 1e-6f)
            {
                launchDir = new Vector2(
                    targetPosition.X - agent.Position.X,
                    targetPosition.Z - agent.Position.Z);
            }
            launchDir = launchDir.LengthSquared() > 1e-6f
                ? Vector2.Normalize(launchDir)
                : new Vector2(0f, 1f);

            // Status effects that shake the aim throw the shot off line.
            if (StatusEffectSystem.ShakesAim(agent.StatusEffects, agent.StatusTiers))
            {
                // The tremor is seeded by entity id and tick, with a magnitude of 6.
                launchDir = AimTremor.Apply(launchDir, agent.EntityId, currentTick, 6f);
            }

            // Reads the salvo flag that ResolveAttackStyle armed during the windup.
            bool shouldVolley =
                context.Salvo.ConsumeArmed(agent.EntityId);

            // Aims the salvo at the point captured at windup and falls back to the current target
            // position; clearing it stops a later shot from reusing it.
            Vector3 salvoImpact = agent.BallisticAim ?? targetPosition;
            agent.BallisticAim = null; // single-use

            BallisticTrajectory throwFlight = default;
            float throwGravity = 0f;
            // Plans the arc for the first fan index; if no arc is found, the volley drops to one
            // flat shot.
            if (shouldVolley
                && !ArcherBallistics.TryPlan(
                    agent, context, salvoImpact, fanIndex: 0, out throwFlight,
                    out throwGravity, currentTick))
            {
                // No usable arc: fall back to a single flat shot.
                shouldVolley = false;
            }

            int arrowCount = shouldVolley ? 3 : 1;
            // Volley arrows each deal 55% of the damage. Example: 20 damage and DamageScale 1 give
            // three arrows of 11 (33 in total) against one arrow of 20.
            float wantedDamage =
                agent.Agent.AttackDamage
                * bowMode.DamageScale
                * (shouldVolley ? 0.55f : 1f);

            DamageType wantedDamageType = context.ResolveDamageType(agent);

            for (int i = 0; i < arrowCount; i++)
            {
                // Fan index i spreads the volley arrows; a single shot uses index 0.
                Vector2 shotDir = AiArcherSalvo.FanDirection(launchDir, i);

                Vector3 orbPos = ProjectileLaunchMath.ComputeSpawnPosition(
                    agent.Position.X, agent.Position.Z,
                    shotDir,
                    ProjectileLaunchMath.ResolveHumanoidLaunchHeight(
                        agent.EntityId, agent.ArchetypeId, 0.0f, isCrouching: false));

                // Starts as a straight projectile; both branches below then overwrite its flight.
                ProjectileState projectile = ProjectileState.CreateStraightProjectileFromDirection(
                    projectileId: 0,
                    sourceEntityId: agent.EntityId,
                    spawnPosition: orbPos,
                    direction: new System.Numerics.Vector3(shotDir.X, 0f, shotDir.Y),
                    speed: launchSpeed,
                    damage: wantedDamage,
                    teamId: agent.Agent.TeamId,
                    currentTick: currentTick);
                projectile.SourceKind = DamageSourceKind.Creature;
                // Prefers the target locked at windup and falls back to the current AI target.
                projectile.DeclaredTargetEntityId = phase.LockedTargetId > 0
                    ? phase.LockedTargetId
                    : agent.State.TargetEntityId;
                projectile.CollisionRadius = 0.14f;
                projectile.DamageType = wantedDamageType;
                projectile.MaxLifetimeTicks = ProjectileLaunchMath.ResolveArrowFlightTicks(
                    CreatureArrowLifetimeTicks * bowMode.LifetimeScale);

                if (shouldVolley)
                {
                    // All arrows of the volley share one ballistic arc.
                    ArcherBallistics.Configure(
                        projectile, agent, context, salvoImpact,
                        fanIndex: i, currentTick);
                    // The volley frame is the configured spawn position raised by the ground
                    // height at its x and z, pointing along the configured velocity.
                    projectile.BowFrame = new BowReleaseFrame(
                        projectile.Position
                            + new Vector3(0f, BallisticFlight.Ground(
                                context.Simulation,
                                projectile.Position.X,
                                projectile.Position.Z), 0f),
                        System.Numerics.Vector3.Normalize(projectile.Velocity),
                        currentTick);
                }
                else
                {
                    // Flat fire from the resolved bow release.
                    BowReleaseFrame shot = BowReleaseResolver.Creature(
                        context.Simulation, agent, currentTick);
                    // A flat shot takes position, direction and frame from the resolved creature
                    // release, with gravity 18 and a world-space launch.
                    projectile.Position = shot.Center;
                    projectile.Velocity = shot.Direction * launchSpeed;
                    projectile.BowFrame = shot;
                    projectile.Gravity = 18f;
                    projectile.WorldSpaceLaunch = true;
                    projectile.CruiseHeightY = null;
                    projectile.MuzzleSettleEndTick = 0;
                }

                // Only the first arrow's frame is recorded on the agent.
                if (i == 0)
                {
                    agent.LastBowFrame = projectile.BowFrame;
                }

                context.ProjectileSystem.SpawnProjectile(projectile);
                ++context.CombatStats.ArrowsFired;
                // Per-arrow counters by style; the salvo counter below is bumped once per volley.
                if (phase.ActiveStyle == AttackStyleId.BowPrecise)
                {
                    ++context.CombatStats.VolleyShots;
                }
                else if (phase.ActiveStyle == AttackStyleId.BowRapid)
                {
                    ++context.CombatStats.RapidShots;
                }
            }

            if (shouldVolley)
            {
                ++context.CombatStats.SalvoVolleys;
            }

            // One strike event per strike, however many arrows were spawned.
            context.DamageSystem.EmitSimulationEvent(
                SimulationEventPayload.AttackStrike(
                    agent.EntityId, phase.LockedTargetId, phase.ActiveAttackPreset,
                    0f, false, false));
            // True tells the caller the strike was handled as a shot, so no melee damage is
            // applied.
            return true;
        }
    }
}
