/*
 * Runs player melee swings and bow draws as a tick-driven phase machine kept on each player's
 * AttackPhase, and turns the end of each Strike phase into queued damage or a spawned arrow.
 * BeginPlayerAttack and BeginPlayerRangedAttack capture an AttackSpec when the attack is pressed,
 * HandleRangedRelease records how long the bow was held, and UpdatePlayerAttackAim steers the
 * cycle. All of them rely on Update being called once per simulation tick to move phases forward.
 * When a melee Strike closes, ApplyPlayerMeleeDamage tests birds, agents, players, towers and
 * breakable world objects against one slash shape and queues requests on the shared DamageSystem,
 * while FirePlayerRangedShot hands an arrow to the optional ProjectileSystem. AttackPhase is read
 * into a local, changed and written back, so after any helper that writes it, the code reads it
 * again.
 */
using System;
using System.Collections.Generic;
using CombatCore.Attacks;
using CombatCore.Animation;
using CombatCore.Equipment;
using CombatCore.Damage;
using BrileTec.Shared.Items;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Systems;
using System.Numerics;

namespace BrileTec.Simulation.Combat
{
    /// <summary>
    /// Simulation-only attack state machine.
    /// Handles player melee and bow attacks.
    /// Renderer draws from state only — no direct calls.
    /// </summary>
    public class AttackSystem
    {
        /// <summary>
        /// Supplies the current tick and read access to players, agents, towers, birds, game data
        /// and the arena layout; every entity scan below goes through it.
        /// </summary>
        private readonly SimulationContext _context;
        /// <summary>
        /// Hits, strike events and tower rejections are queued or emitted here instead of changing
        /// targets directly, so health changes follow DamageSystem's own processing.
        /// </summary>
        private readonly DamageSystem _damageSystem;
        private readonly IItemTemplateProvider _itemDb;

        // Reusable buffers for iteration
        private readonly List<PlayerState> _updatePlayerBuffer = new();

        // Pre-allocated lists to avoid GC allocations in loops
        private readonly List<PlayerState> _targetPlayerBuffer = new();
        /// <summary>
        /// Used by both TrySelectMeleeVisualTarget and ApplyPlayerMeleeDamage; neither calls the
        /// other while scanning, so one list can serve both without a read overwriting a scan in
        /// progress.
        /// </summary>
        private readonly List<AIAgentState> _agentReadBuffer = new();
        private readonly List<TowerState> _towerReadBuffer = new();
        /// <summary>
        /// Passed to StatsSystem.ResolvePlayerAttackCycleTicks to turn AttackSpeed into windup,
        /// strike and recovery tick counts; the constructor keeps it at 1 or more.
        /// </summary>
        private readonly int _tickRate;
        
        /// <summary>
        /// Optional; when null, bow cycles still draw, strike and recover, but FirePlayerRangedShot
        /// spawns nothing.
        /// </summary>
        private readonly ProjectileSystem? _projectileSystem;
        
        // Tunable ranged parameters
        private const float RangedShotSpeed = 18.0f; // Gravity-coupled launch speed
        private const int RangedShotLifetimeTicks = 40;

        public const float BowSpeedScaleAtTap = 1.0f;
        public const float BowSpeedScaleFullBonus = 0.30f;
        /// <summary>
        /// A BowPrecise draw stays open while the latest attack command is younger than this many
        /// ticks, so holding needs the command to keep arriving; a command received at tick 100
        /// holds the draw through tick 105.
        /// </summary>
        public const int BowPreciseHoldInputTicks = 6;
        // FastSplash splits ONE unchanged source hit into three staggered strikes along
        // the same direction. The extra strikes do not change melee timing, range or
        // speed, so the combo keeps its established rhythm and stays strictly an
        // area-only StyleModifier — never a replacement combo or a per-hit stat change.
        public const float FastSplashTotalDamageMultiplier = 1.2f;
        /// <summary>
        /// Extra strikes after the primary one; with the primary that makes three hits at 0.4 of
        /// the source hit each, which adds up to the 1.2 total multiplier.
        /// </summary>
        public const int FastSplashSubStrikeCount = 2;
        /// <summary>
        /// Ticks between consecutive FastSplash hits: a primary at tick T schedules sub-strikes at
        /// T+2 and T+4.
        /// </summary>
        public const int FastSplashSubStrikeTickGap = 2;
        /// <summary>
        /// Sub-strikes scale the width and length of the style shape without the FastSplash
        /// modifier; only the primary strike gets the modifier shape.
        /// </summary>
        public const float FastSplashSubStrikeAreaScale = 0.8f;
        /// <summary>Final share of the modified source hit carried by the primary strike (a third of 120%).</summary>
        public const float FastSplashPrimaryDamageScale = 0.4f;
        /// <summary>Final share carried by each staggered sub-strike (a third of 120%).</summary>
        public const float FastSplashSubStrikeDamageScale = 0.4f;
        // SlowAOE widens the unchanged weapon sweep into a heavy low-sweep spread while
        // giving up direct damage. Both the dealt and the taken directions keep
        // duration, cooldown, startup, commit, and recovery so the supplement is readable.
        public const float SlowAoeWidthMultiplier = 2.6f;
        public const float SlowAoeOffsetMultiplier = 0f;
        /// <summary>The low spread keeps about half the reach of a standard cone.</summary>
        public const float SlowAoeLengthMultiplier = 0.45f;
        /// <summary>
        /// Multiplies the extra damage scale only when the SlowAOE modifier resolves to Heavy for
        /// the active style; 40 weapon damage at style scale 1.0 then lands as 35.2.
        /// </summary>
        public const float SlowAoeDamageMultiplier = 0.88f;
        // Shortens the surviving heavy attack's strike window. Duration, cooldown,
        // recovery, and commit ratios stay intact.
        public const float SlowAoeStrikeTickMultiplier = 0.80f;
        /// <summary>
        /// Upper bound on how far the melee heading turns per tick during Strike; turning 90
        /// degrees (about 1.571 rad) takes ten ticks at this rate.
        /// </summary>
        internal const float StrikeReaimMaxRadiansPerTick = 0.157f;

        /// <summary>
        /// itemDb falls back to the context's templates, and a tickRate below 1 is raised to 1 so
        /// cycle-tick resolution never receives zero or a negative rate.
        /// </summary>
        public AttackSystem(SimulationContext context, DamageSystem damageSystem, IItemTemplateProvider? itemDb = null, int tickRate = 50, ProjectileSystem? projectileSystem = null)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
            _itemDb = itemDb ?? context.ItemTemplates;
            _tickRate = Math.Max(1, tickRate);
            _projectileSystem = projectileSystem;
        }

        /// <summary>
        /// Begin a player melee attack. Called from command handler.
        /// Sets attack state directly on PlayerState. Command must be queued through
        /// SimulationEngine for deterministic tick-based replay.
        /// </summary>
        public void BeginPlayerAttack(PlayerState player, Vector2 direction, AttackStyleId styleId = AttackStyleId.Slash)
        {
            // A blocked actor returns before anything, aim included, is changed.
            if (ActorLocomotionPolicy.BlocksAttack(player)) return;
            direction = NormalizeAttackDirection(direction);
            // Aim and facing are written even when the unarmed, both-legs-missing check below then
            // rejects the swing.
            UpdatePlayerAttackAim(player, direction);

            var phase = player.AttackPhase;

            var attackDir3D = new Vector3(direction.X, 0, direction.Y);
            // hasWeapon is false both when no active weapon resolves and when the lookup yields a
            // null template; it drives the leg check, the weapon type and the unarmed timing
            // below.
            var hasWeapon = PlayerMeleeLoadout.TryResolveActiveWeapon(player, _itemDb, out var template, out _)
                && template is not null;
            // Even unarmed, losing both legs withdraws the only melee output.
            if (!hasWeapon
                && player.Injuries.IsMissing(Shared.Combat.LimbId.LeftLeg)
                && player.Injuries.IsMissing(Shared.Combat.LimbId.RightLeg))
                return;

            // With no weapon, the None type drives the archetype, preset and shape lookups below.
            var weaponType = hasWeapon ? template!.WeaponType : WeaponType.None;

            // Plunge skips the style-slot mapping, the StatsSystem cycle timing and SharpenStrike;
            // its preset, style and captured spec are fixed to Plunge whatever the weapon.
            if (styleId == AttackStyleId.Plunge)
            {
                phase.BeginAttack(_context.CurrentTick, attackDir3D, 0, CombatAnimationPreset.Plunge, AttackStyleId.Plunge);
                phase.CapturedSpec = CaptureMeleeAttackSpec(player, template, weaponType, AttackStyleId.Plunge);
                player.AttackPhase = phase;
                UpdatePlayerMeleeVisualLock(player, direction);
                SimLogger.Event($"Player {player.PlayerId} JUMP PLUNGE at ({player.X:F1}, {player.Y:F1}) dir=({direction.X:F2}, {direction.Y:F2}) phase=Preparing");
                return;
            }

            var archetype = WeaponAttackArchetypes.Resolve(weaponType);
            // The requested style acts as a slot index into the weapon's style list, not as the
            // style itself; if the style at that slot is unsupported for the weapon, the
            // archetype's primary style is used.
            var styleIndex = (byte)styleId;
            var styleFromIndex = MeleeWeaponShapes.StyleAtIndex(weaponType, styleIndex);
            var resolvedStyleId = MeleeWeaponShapes.SupportsStyle(weaponType, styleFromIndex) ? styleFromIndex : archetype.PrimaryStyle;

            var preset = WeaponAttackArchetypes.ResolveAttackPreset(weaponType, resolvedStyleId);
            phase.BeginAttack(_context.CurrentTick, attackDir3D, 0, preset, resolvedStyleId);
            // The captured spec fixes shape, style and base damage for this cycle, since the
            // damage and shape lookups below prefer it over the live loadout.
            phase.CapturedSpec = CaptureMeleeAttackSpec(player, template, weaponType, resolvedStyleId);
            // !hasWeapon lets StatsSystem choose separate timing for bare hands; the three counts
            // overwrite whatever BeginAttack set.
            StatsSystem.ResolvePlayerAttackCycleTicks(
                player.CombatStats.AttackSpeed,
                !hasWeapon,
                _tickRate,
                out int windupTicks,
                out int strikeTicks,
                out int recoveryTicks);
            phase.WindupTicks = windupTicks;
            phase.StrikeTicks = strikeTicks;
            phase.RecoveryTicks = recoveryTicks;
            // Concentration (batdemon) shortens the swing itself, not just its hit
            // shape. Cancellation stays forbidden, so a focused opener remains a
            // deliberate pre-press.
            CreatureTraitRuntime.SharpenStrike(ref phase);
            player.AttackPhase = phase;
            // The visual lock runs after the phase is stored because it reads player.AttackPhase
            // to set the direction and the locked target.
            UpdatePlayerMeleeVisualLock(player, direction);
            SimLogger.Event($"Player {player.PlayerId} melee attack STARTED at ({player.X:F1}, {player.Y:F1}) dir=({direction.X:F2}, {direction.Y:F2}) weapon={weaponType} preset={preset} style={resolvedStyleId} phase=Preparing");
        }

        /// <summary>
        /// Begin a ranged draw. Un-nockable until a bow is wielded.
        /// </summary>
        public void BeginPlayerRangedAttack(PlayerState player, Vector2 direction, AttackStyleId styleId = AttackStyleId.Slash)
        {
            // A blocked actor, a missing template or any weapon type other than Bow returns before
            // aim or attack state changes.
            if (ActorLocomotionPolicy.BlocksAttack(player)) return;
            // draw is a bow capability, nothing else.
            if (!PlayerMeleeLoadout.TryResolveActiveWeapon(player, _itemDb, out var template, out _) || template?.WeaponType != WeaponType.Bow)
            {
                SimLogger.Event($"Player {player.PlayerId} ranged attack refused: active weapon is not a bow");
                return;
            }

            direction = NormalizeAttackDirection(direction);
            UpdatePlayerAttackAim(player, direction);

            var styleIndex = (byte)styleId;
            var styleFromIndex = MeleeWeaponShapes.StyleAtIndex(WeaponType.Bow, styleIndex);
            // The bow style comes from the same slot mapping as melee, but with no supported-style
            // check or fallback; the catalog resolves whatever style sits at that slot.
            var shotStyle = BowShotStyleCatalog.Get(styleFromIndex);
            var phase = player.AttackPhase;

            var attackDir3D = new Vector3(direction.X, 0, direction.Y);
            // Preset None keeps bow draws out of IsPlayerMeleePreset, so the melee visual lock,
            // melee damage and SlowAOE strike shortening all skip them; RangedShot routes the
            // cycle to the projectile path.
            phase.BeginAttack(_context.CurrentTick, attackDir3D, 0, CombatAnimationPreset.None, styleFromIndex);
            phase.CapturedSpec = CaptureRangedAttackSpec(player, template, shotStyle);
            phase.RangedShot = true;
            // Windup starts as the full draw length; HandleRangedRelease overwrites it with the
            // held time, and FirePlayerRangedShot reads it as the draw.
            phase.WindupTicks = phase.CapturedSpec.RangedProfile.MaxDrawTicks;
            phase.StrikeTicks = phase.CapturedSpec.RangedProfile.StrikeTicks;
            phase.RecoveryTicks = phase.CapturedSpec.RangedProfile.RecoveryTicks;

            player.AttackPhase = phase;

            SimLogger.Event($"Player {player.PlayerId} BOW DRAW started at ({player.X:F1}, {player.Y:F1}) dir=({direction.X:F2}, {direction.Y:F2}) style={styleFromIndex} maxDraw={shotStyle.MaxDrawTicks}t");
        }

        /// <summary>
        /// Handle release event from a bow during Drawing phase.
        /// </summary>
        public void HandleRangedRelease(PlayerState player, Vector2 direction)
        {
            var phase = player.AttackPhase;
            // Only a bow draw still in Preparing reacts; a release during Strike or Recovery, or
            // for a melee swing, does nothing.
            if (phase.CurrentPhase != AttackPhase.Preparing || !phase.RangedShot) return;

            UpdatePlayerAttackAim(player, direction);

            // Calculate actual draw time from phase start
            phase = player.AttackPhase; // Re-fetch updated direction
            // The captured profile is used when present, so a weapon swap mid-draw does not change
            // the draw limits.
            var profile = ResolveRangedProfile(in phase);
            var drawTime = _context.CurrentTick - phase.PhaseStartTick;
            // With MinDrawTicks 5 and MaxDrawTicks 30 and a draw started at tick 100, a release at
            // 112 gives 12, one at 102 is raised to 5 and one at 150 is cut to 30.
            var clampedDraw = Math.Clamp(drawTime, profile.MinDrawTicks, profile.MaxDrawTicks);

            // Update WindupTicks to actual draw time (used by FirePlayerRangedShot)
            phase.WindupTicks = clampedDraw;
            // The phase itself is not changed here; Update's phase step later ends the draw and
            // reads this value.
            player.AttackPhase = phase;
        }

        /// <summary>
        /// Updates the active player's melee aim without resetting the attack cycle.
        /// </summary>
        public void UpdatePlayerAttackAim(PlayerState player, Vector2 direction)
        {
            direction = NormalizeAttackDirection(direction);

            player.LastAttackDirX = direction.X;
            player.LastAttackDirY = direction.Y;
            // Yaw is measured from +Y toward +X: (0,1) gives 0 and (1,0) gives pi/2, the same
            // convention ResolveRateLimitedReaim uses.
            player.FacingYaw = MathF.Atan2(direction.X, direction.Y);

            var currentPhase = player.AttackPhase.CurrentPhase;

            // Steady and Recovery leave AttackDirection alone, so aiming after the strike only
            // updates the facing fields above.
            if (currentPhase is AttackPhase.Preparing or AttackPhase.Strike)
            {
                // Melee swings go through the visual lock, which sets the direction freely in
                // Preparing, turns it at a limited rate in Strike, and refreshes the locked
                // target.
                if (IsPlayerMeleePreset(player.AttackPhase.ActiveAttackPreset))
                {
                    UpdatePlayerMeleeVisualLock(player, direction);
                    return;
                }

                // Non-melee cycles such as bow draws take the new direction only while drawing;
                // once in Strike the shot direction stays fixed.
                if (currentPhase == AttackPhase.Preparing)
                {
                    var phase = player.AttackPhase;
                    phase.AttackDirection = new Vector3(direction.X, 0, direction.Y);
                    player.AttackPhase = phase;
                }
            }
        }

        /// <summary>
        /// Main tick method. Advances all active player attack state machines.
        /// </summary>
        public void Update(SimulationGameTime gameTime)
        {
            var currentTick = _context.CurrentTick;

            // Use ReadPlayers to get a stable, contiguous snapshot of all players
            _context.ReadPlayers(_updatePlayerBuffer);

            // Dead players are not advanced at all, so their pending sub-strikes and phases wait
            // until they are alive again.
            foreach (var player in _updatePlayerBuffer)
            {
                if (!player.IsAlive) continue;

                // Accumulate sustained player movement while a bow is drawn; the
                // release drains part of the draw bonus by it.
                if (player.AttackPhase.RangedShot && player.AttackPhase.CurrentPhase == AttackPhase.Preparing)
                {
                    float speedSq = player.VelocityX * player.VelocityX + player.VelocityY * player.VelocityY;
                    // Movement counts once squared speed exceeds 0.25, that is speed above 0.5;
                    // the counter stops at short.MaxValue instead of wrapping.
                    if (speedSq > 0.25f && player.AttackPhase.DrawMoveTicks < short.MaxValue)
                    {
                        var phase = player.AttackPhase;
                        phase.DrawMoveTicks++;
                        player.AttackPhase = phase;
                    }
                }

                var preStrikePhase = player.AttackPhase;
                // Sub-strikes fire only on the exact scheduled tick, and before the phase step
                // below, so the phase step sees the lowered count and can end Recovery on the same
                // tick as the last hit. Example: a primary at T leaves 2 due at T+2; T+2 fires and
                // leaves 1 due at T+4; T+4 fires and sets NextSubStrikeTick to 0.
                if (preStrikePhase.SubStrikesRemaining > 0 && preStrikePhase.NextSubStrikeTick == currentTick)
                {
                    ApplyPlayerMeleeDamage(player, currentTick,
                        preStrikePhase.SubStrikeAreaScale,
                        FastSplashSubStrikeDamageScale,
                        isSubStrike: true);
                    // Each sub-strike emits its own strike event with the locked target and
                    // preset, but without an applied value or skill flags.
                    _damageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                        player.PlayerId,
                        preStrikePhase.LockedTargetId,
                        preStrikePhase.ActiveAttackPreset));

                    // Read again because ApplyPlayerMeleeDamage may have written AttackPhase;
                    // writing back the local from before the hit would undo that.
                    preStrikePhase = player.AttackPhase;
                    preStrikePhase.SubStrikesRemaining--;
                    preStrikePhase.NextSubStrikeTick = preStrikePhase.SubStrikesRemaining > 0
                        ? currentTick + FastSplashSubStrikeTickGap
                        : 0;
                    player.AttackPhase = preStrikePhase;
                }

                if (player.AttackPhase.CurrentPhase == AttackPhase.Steady) continue;

                ProcessPlayerAttackPhase(player, currentTick);
            }
        }

        /// <summary>
        /// Drives a single player's attack state forward one tick.
        /// Preparing -> Strike -> Recovery -> None transitions.
        /// Applies melee damage and fires ranged projectiles when the Strike phase ends.
        /// </summary>
        private void ProcessPlayerAttackPhase(PlayerState player, int currentTick)
        {
            var phase = player.AttackPhase;
            // Each Preparing tick reruns the melee lock with the last stored aim, so the locked
            // target follows moving targets even without new aim input.
            if (phase.CurrentPhase == AttackPhase.Preparing && IsPlayerMeleePreset(phase.ActiveAttackPreset))
            {
                UpdatePlayerMeleeVisualLock(player, NormalizeAttackDirection(new Vector2(player.LastAttackDirX, player.LastAttackDirY)));
                phase = player.AttackPhase;
            }

            // A precise bow shot keeps drawing while its attack input is still held.
            if (phase.CurrentPhase == AttackPhase.Preparing && phase.RangedShot)
            {
                var drawProfile = ResolveRangedProfile(in phase);
                // The hold applies only to the BowPrecise profile and only when the last command
                // was also for the bow's BowPrecise slot; a received tick of 0 counts as no
                // command. Returning skips ShouldTransition, so the draw cannot end while the hold
                // continues.
                if (drawProfile.Id == AttackStyleId.BowPrecise
                    && player.LastAttackCommandReceivedTick > 0
                    && currentTick - player.LastAttackCommandReceivedTick < BowPreciseHoldInputTicks
                    && MeleeWeaponShapes.StyleAtIndex(WeaponType.Bow, player.LastAttackCommandStyleIndex) == AttackStyleId.BowPrecise)
                    return;
            }

            // A multi-strike sequence owns the attack until its final staggered strike.
            if (phase.CurrentPhase == AttackPhase.Recovery && phase.SubStrikesRemaining > 0)
                return;

            // Pending sub-strikes, checked just above, keep Recovery open so the cycle cannot
            // reach Steady and clear the modifier before the last staggered hit. Nothing below
            // runs unless ShouldTransition reports that this tick ends the current phase.
            if (!phase.ShouldTransition(currentTick)) return;

            var previousPhase = phase.CurrentPhase;
            var previousPreset = phase.ActiveAttackPreset;

            // A heavy low modifier shortens the strike window without
            // changing recovery or cooldown.
            if (previousPhase == AttackPhase.Preparing
                && phase.ActiveModifier == AttackModifierId.SlowAOE
                && IsPlayerMeleePreset(previousPreset))
            {
                // 10 strike ticks become 8, 3 become round(2.4) = 2, and 1 becomes round(0.8) = 1
                // and is raised to the floor of 2. The change is made before the transition so the
                // new Strike phase uses it.
                var slowStrikeTicks = Math.Max(2, (int)MathF.Round(
                    phase.StrikeTicks * SlowAoeStrikeTickMultiplier));
                phase.StrikeTicks = slowStrikeTicks;
            }

            phase.TransitionToNextPhase(currentTick);
            // Stored before damage so ApplyPlayerMeleeDamage and FirePlayerRangedShot read the
            // state after the transition, and FastSplash can write its sub-strike schedule onto
            // it.
            player.AttackPhase = phase;

            // SuppressMeleeStrike lets a melee cycle finish without dealing damage, setting the
            // commit tick or emitting a strike event.
            if (previousPhase == AttackPhase.Strike && IsPlayerMeleePreset(previousPreset) && !phase.SuppressMeleeStrike)
            {
                // Melee: damage lands when the Strike window closes
                player.LastAttackCommitTick = currentTick;
                // The FastSplash primary carries only 0.4 of the source damage and schedules the
                // two sub-strikes that carry the rest; every other melee strike uses full area and
                // damage.
                var applied = phase.ActiveModifier == AttackModifierId.FastSplash
                    ? ApplyPlayerMeleeDamage(player, currentTick,
                        areaScale: 1.0f,
                        extraDamageScale: FastSplashPrimaryDamageScale,
                        isSubStrike: false)
                    : ApplyPlayerMeleeDamage(player, currentTick);
                // Only a Plunge carries a source skill id; the event's last two flags report
                // whether a skill drove it and whether that skill is a precision dive.
                var sourceSkillId = previousPreset == CombatAnimationPreset.Plunge
                    ? phase.PlungeSourceSkillId
                    : 0;
                // applied is the plunge reach edge returned by ApplyPlayerMeleeDamage, and 0 for
                // every other style.
                _damageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                    player.PlayerId,
                    phase.LockedTargetId,
                    previousPreset,
                    applied,
                    sourceSkillId > 0,
                    sourceSkillId > 0 && IsPrecisionDiveSkill(sourceSkillId)));
            }

            if (previousPhase == AttackPhase.Strike && phase.RangedShot)
            {
                // Ranged: projectile SPAWN replaces melee damage window.
                // The projectile system performs the hit testing and damage resolution.
                FirePlayerRangedShot(player, currentTick);
            }

            // ActiveModifier is cleared here and by the next BeginAttack. A modifier set for this
            // attack lasts the whole cycle, including the time spent on sub-strikes.
            if (phase.CurrentPhase == AttackPhase.Steady)
            {
                // Attack complete: record the finish tick
                player.LastAttackTick = currentTick;

                // Clear transient slow-AoE state at cycle end
                phase = player.AttackPhase;
                // Clearing waits for Steady, so a modifier chosen for this swing governs its
                // strike shortening, its primary shape and all its sub-strikes.
                phase.ActiveModifier = AttackModifierId.None;
                player.AttackPhase = phase;
            }
        }

        /// <summary>Melee damage applied to deterministically selected primary-mode targets with full primary area and the normal melee impulse.
        /// Normal ground-object structures in the same directional arc may also take one dedicated breakable-mode hit.</summary>
        private float ApplyPlayerMeleeDamage(PlayerState attacker, int currentTick)
            => ApplyPlayerMeleeDamage(attacker, currentTick, 1f, 1f, false);

        /// <summary>Applies the source hit's already-resolved component scales
        /// directly. A sub-strike never multiplies the primary area again.</summary>
        private float ApplyPlayerMeleeDamage(
            PlayerState attacker,
            int currentTick,
            float areaScale,
            float extraDamageScale,
            bool isSubStrike) {
            // Above the airborne hit height only a Plunge lands; returning 0 here also means a
            // FastSplash primary schedules no sub-strikes.
            if (attacker.IsAirborne && attacker.AttackPhase.ActiveStyle != AttackStyleId.Plunge
                && attacker.JumpHeight > PlayerJumpTuning.AirborneMeleeMaxHitHeight)
                return 0f;

            // The stored 3D direction keeps the ground plane in X and Z, so those become the 2D X
            // and Y here.
            var braveDirection = new Vector2(
                attacker.AttackPhase.AttackDirection.X,
                attacker.AttackPhase.AttackDirection.Z);
            var direction = NormalizeAttackDirection(braveDirection);
            var origin = new Vector2(attacker.X, attacker.Y);
            var hitCount = 0;

            // Shape and style come from the captured melee spec when there is one, otherwise from
            // the current weapon.
            var (shape, style) = ResolveAttackerMeleeShapeAndStyle(attacker);
            var activeModifier = attacker.AttackPhase.ActiveModifier;
            // Only the primary strike applies the modifier shape; sub-strikes get only areaScale.
            // FastSplash maps to Precise and SlowAOE to Heavy, and ResolveModifierForStyle may
            // change that for the style in use, so the Heavy damage cut applies only if Heavy is
            // what remains.
            if (!isSubStrike
                && activeModifier != AttackModifierId.None)
            {
                var modifier = activeModifier switch
                {
                    AttackModifierId.FastSplash => StyleModifierId.Precise,
                    AttackModifierId.SlowAOE => StyleModifierId.Heavy,
                    _ => StyleModifierId.None
                };
                var resolvedModifier = MeleeWeaponShape.ResolveModifierForStyle(
                    modifier,
                    style.Id);
                shape = MeleeWeaponShape.ApplyModifier(shape, resolvedModifier);
                if (resolvedModifier == StyleModifierId.Heavy)
                    extraDamageScale *= SlowAoeDamageMultiplier;
            }
            // The tolerance skips the default 1.0 scale; a sub-strike at 0.8 shrinks width and
            // length but keeps the offset.
            if (MathF.Abs(areaScale - 1f) > 0.0001f)
            {
                shape.Width *= areaScale;
                shape.Length *= areaScale;
            }
            // God mode grows length, width and offset by 30% after the area scale, so a length of
            // 2.0 becomes 2.6.
            if (attacker.GodModeActive)
            {
                const float GodModeRangeBonus = 0.3f;
                float growth = 1.0f + GodModeRangeBonus;
                shape.Length *= growth;
                shape.Width *= growth;
                shape.Offset *= growth;
            }

            // Extends length so the far edge reaches the override radius, and never shortens it.
            // Offset 0.5, length 1.5 and width 1.0 give an edge of 2.5; an override of 3.0 adds
            // 0.5, making length 2.0.
            if (style.Id == AttackStyleId.Plunge && attacker.AttackPhase.PlungeRadiusOverride > 0f)
            {
                float naturalEdge = shape.Offset + shape.Length + shape.Width * 0.5f;
                float extendedEdge = MathF.Max(naturalEdge, attacker.AttackPhase.PlungeRadiusOverride);
                shape.Length += extendedEdge - naturalEdge;
            }
            // Returned to the caller as the plunge's outer reach after all scaling; every other
            // style returns 0.
            float lowSpreadAnchor = style.Id == AttackStyleId.Plunge
                ? shape.Offset + shape.Length + shape.Width * 0.5f
                : 0f;
            // Non-plunge strikes are centred on the attacker; a plunge's centre comes from
            // MeleeGeometry using the last physical step, the velocity, and either the steer input
            // or the raw movement input.
            var impactCenter = style.Id == AttackStyleId.Plunge
                // The plunge impact follows the attacker's travel, steer target,
                // or movement input.
                ? MeleeGeometry.ResolvePlungeImpactCenter(
                    origin,
                    MeleeGeometry.ResolvePlungeMotionVector(
                        new Vector2(
                            attacker.LastPhysicalDeltaX,
                            attacker.LastPhysicalDeltaY),
                        new Vector2(
                            attacker.VelocityX,
                            attacker.VelocityY),
                        attacker.HasPlungeSteerTarget
                            ? (Vector2)PhysicsMovementSystem.ResolvePlungeSteerInput(attacker)
                            : new Vector2(attacker.InputX, attacker.InputY)),
                    shape)
                : origin;

            // For FastSplash with weapon damage 40 and style scale 1.0, the primary and each of
            // the two sub-strikes deal 16, 48 in all, which is 1.2 times 40. Crouch and plunge
            // multipliers apply on top.
            var baseDamage = ResolveAttackerMeleeDamage(attacker) * style.DamageScale * extraDamageScale;
            // A crouched attacker strikes harder (PlayerCrouchTuning.DamageBonus).
            // Barehanded is the deliberate exception: crouching just hunkers in to
            // work the pincers, so its strike damage holds still.
            baseDamage *= ResolveCrouchDamageMultiplier(attacker);
            if (style.Id == AttackStyleId.Plunge)
                baseDamage *= attacker.AttackPhase.PlungeDamageMultiplier;
            // The impulse built with false is applied to agents and the one built with true to
            // players below, so the two kinds of target can be pushed differently by one swing.
            var attackerPushImpulse = AttackImpulseProfile.ForPlayerMelee(shape, style, false);
            var playerHitImpulse = AttackImpulseProfile.ForPlayerMelee(shape, style, true);
            var impactProfile = ResolveMeleeImpactProfile(style.Id, activeModifier);
            var sourceSkillId = style.Id == AttackStyleId.Plunge
                ? attacker.AttackPhase.PlungeSourceSkillId
                : 0;
            // The skill output multiplier counts only for a skill-driven plunge; a NaN or infinite
            // value falls back to 1 and a negative one is raised to 0.
            var sourceOutputMultiplier = sourceSkillId > 0
                && float.IsFinite(attacker.AttackPhase.PlungeSkillOutputMultiplier)
                    ? MathF.Max(0f, attacker.AttackPhase.PlungeSkillOutputMultiplier)
                    : 1f;

            var slowAoe = activeModifier == AttackModifierId.SlowAOE
                || style.Id == AttackStyleId.Plunge;

            // Every melee strike startles birds, even when nothing is hit. Birds are tested at a
            // height built from ground, jump height and a fixed offset, must lie within a fixed
            // vertical band of it, and use a fixed small radius in the capsule test.
            var birds = _context.Birds;
            if (birds != null)
            {
                float birdGround = BirdWildlifeSystem.Ground(_context, attacker.ArenaIndex, attacker.X, attacker.Y)
                                   + attacker.JumpHeight + 1.65f;
                birds.Startle(new Vector3(attacker.X, birdGround, attacker.Y), 12f, attacker.ArenaIndex);
                foreach (var bird in birds.Birds)
                {
                    if (!bird.IsAlive || bird.ArenaIndex != attacker.ArenaIndex) continue;
                    if (MathF.Abs(bird.Position.Y - birdGround) > 0.84f) continue;
                    if (!MeleeGeometry.IsTargetInSlashCapsule(
                        impactCenter,
                        direction,
                        new Vector2(bird.Position.X, bird.Position.Z),
                        0.19f,
                        shape))
                        continue;
                    hitCount++;
                    // Bird hits turn off reactive combat effects and apply no knockback.
                    QueueMeleeDamage(bird.EntityId, allowReactiveCombatEffects: false);
                }
            }

            _context.ReadAgents(_agentReadBuffer);
            foreach (var agent in _agentReadBuffer)
            {
                if (!agent.IsAlive || agent.ArenaIndex != attacker.ArenaIndex) continue;
                // Agents in another arena or ruled out by diplomacy are never hit or pushed.
                if (!DiplomacyResolver.CanPlayerDamageAgent(_context, attacker, agent)) continue;

                var targetPos = new Vector2(agent.X, agent.Z);

                if (MeleeGeometry.IsTargetInSlashCapsule(impactCenter, direction, targetPos, agent.Radius, shape))
                {
                    hitCount++;
                    QueueMeleeDamage(agent.EntityId);

                    // Direction from impact center to target
                    var dir = (targetPos - impactCenter);
                    // Knockback points away from the impact centre, not the attacker, so a
                    // displaced plunge centre pushes targets out from where it lands.
                    KnockbackUtility.ApplyToAgent(agent, dir, attackerPushImpulse, currentTick);
                }
            }

            // A different buffer from the one Update is enumerating, so reading players here does
            // not overwrite the list the outer loop is walking.
            _context.ReadPlayers(_targetPlayerBuffer);
            foreach (var target in _targetPlayerBuffer)
            {
                if (target.PlayerId == attacker.PlayerId) continue; // Skip self
                if (!target.IsAlive) continue;
                if (!DiplomacyResolver.CanPlayerDamage(_context, attacker, target.PlayerId, target.Team)) continue;

                // V1: ensure player target is in the same arena
                if (target.ArenaIndex != attacker.ArenaIndex) continue;

                var targetPos = new Vector2(target.X, target.Y);

                if (MeleeGeometry.IsTargetInSlashCapsule(impactCenter, direction, targetPos, target.Radius, shape))
                {
                    hitCount++;
                    QueueMeleeDamage(target.PlayerId);

                    var dir = (targetPos - impactCenter);
                    KnockbackUtility.ApplyToPlayer(target, dir, playerHitImpulse, currentTick);
                }
            }

            // Resolved once per strike; a value of 0 or less stops both tower and world-object
            // damage, though tower rejection events are still emitted.
            var structureDamageScale = PlayerMeleeLoadout.ResolveStructureDamageScale(attacker, _itemDb);
            _context.ReadTowers(_towerReadBuffer);
            {
                foreach (var tower in _towerReadBuffer)
                {
                    if (!StructureAttackGate.IsCombatTarget(tower, currentTick, attacker.ArenaIndex)) continue;
                    var targetPosition = new Vector2(tower.Position.X, tower.Position.Z);
                    if (!MeleeGeometry.IsTargetInSlashCapsule(
                        impactCenter,
                        direction,
                        targetPosition,
                        tower.Radius,
                        shape))
                        continue;
                    // A tower inside the shape that the gate refuses produces a rejection event
                    // and no damage; this runs before the structure-scale check.
                    if (StructureAttackGate.TryResolveRejection(
                        _context,
                        attacker,
                        tower,
                        out var rejectReason))
                    {
                        StructureAttackGate.EmitRejection(
                            _damageSystem,
                            attacker.PlayerId,
                            tower.TowerId,
                            rejectReason);
                        continue;
                    }
                    if (structureDamageScale <= 0f) continue;
                    hitCount++;
                    // Tower ids are encoded into the shared entity id space, and the hit is scaled
                    // by the structure factor without reactive effects.
                    QueueMeleeDamage(
                        SimulationEntityId.EncodeTower(tower.TowerId),
                        allowReactiveCombatEffects: false,
                        damageScale: structureDamageScale);
                }
            }

            var layout = _context.ArenaLayout;
            var structureHit = default(Shared.WorldObjects.ObjectColliderHit);
            // World-object hits need an arena layout and a positive structure scale. The blade is
            // modelled as a segment from the shape offset to offset plus length, at the attacker's
            // support height plus jump height.
            if (layout is not null && structureDamageScale > 0f) {
                float supportY = WorldObjectGround.Sample(
                    _context.MultiArena,
                    attacker.ArenaIndex,
                    impactCenter.X,
                    impactCenter.Y)
                    + attacker.JumpHeight;
                var strikeStart = new Vector3(
                    impactCenter.X + direction.X * shape.Offset,
                    supportY,
                    impactCenter.Y + direction.Y * shape.Offset);
                var strikeEnd = strikeStart + new Vector3(
                    direction.X * shape.Length,
                    0f,
                    direction.Y * shape.Length);
                // Structure damage rounds up and is capped at 1,000,000: base 16 at scale 0.5 and
                // multiplier 1 gives 8, while 16.1 at scale 1 gives 17.
                int structureDamage = (int)Math.Clamp(
                    MathF.Ceiling(baseDamage * structureDamageScale * sourceOutputMultiplier),
                    0f,
                    1_000_000f);
                for (int i = 0; i < layout.ObjectPlacements.Count; i++) {
                    var placement = layout.ObjectPlacements[i];
                    // Skips placements that cannot break, are already broken or belong to another
                    // arena.
                    if (!placement.Breakable
                        || placement.State == Shared.WorldObjects.ObjectIntactState.Broken
                        || placement.ArenaIndex != attacker.ArenaIndex) continue;
                    foreach (var body in placement.Components) {
                        // Each component is swept as solid and not jumpable, with half the shape
                        // width as the radius, so its own Solid and Jumpable flags do not exclude
                        // it.
                        if (!Shared.WorldObjects.ObjectColliderMath.SweepMovement(
                            body with { Solid = true, Jumpable = false },
                            strikeStart,
                            strikeEnd,
                            shape.Width * 0.5f,
                            3f,
                            out structureHit)) continue;
                        // A wall between the impact centre and the hit point blocks this
                        // component, and the loop moves on to the next one.
                        if (WallCollisionHelper.TryIntersectAnyWall(
                                layout, impactCenter.X, impactCenter.Y,
                                structureHit.Position.X, structureHit.Position.Z,
                                0f, out _, out _, out _, 0f)) continue;
                        // At most one component per placement takes damage per strike; a failed
                        // damage call also stops further components of that placement.
                        if (!_context.DamageWorldObject(placement.Id, structureDamage)) break;
                        hitCount++;
                        break;
                    }
                }
            }

            // Scheduling follows the primary hit and only the primary, so sub-strikes never
            // schedule more sub-strikes.
            if (!isSubStrike && activeModifier == AttackModifierId.FastSplash)
            {
                // Queue the remaining near-equal strikes in this direction.
                var phase = attacker.AttackPhase;
                phase.SubStrikesRemaining = FastSplashSubStrikeCount;
                phase.SubStrikeAreaScale = FastSplashSubStrikeAreaScale;
                phase.NextSubStrikeTick = currentTick + FastSplashSubStrikeTickGap;
                attacker.AttackPhase = phase;
            }

            return lowSpreadAnchor;

            // Uses the enclosing strike's baseDamage, impactProfile and plunge skill values;
            // damageScale lets towers reuse the same amount scaled by the structure factor.
            void QueueMeleeDamage(
                int targetId,
                bool allowReactiveCombatEffects = true,
                float damageScale = 1.0f)
            {
                // Ordinary hits use the basic request; a skill-driven plunge builds a full request
                // carrying the skill id and output multiplier.
                if (sourceSkillId <= 0)
                {
                    _damageSystem.QueueDamage(CreateBasicMeleeDamageRequest(
                        attacker.PlayerId,
                        targetId,
                        baseDamage * damageScale,
                        impactProfile,
                        allowReactiveCombatEffects));
                    return;
                }
                _damageSystem.QueueDamage(new DamageRequest(
                    targetId,
                    attacker.PlayerId,
                    baseDamage * damageScale,
                    DamageType.Physical,
                    DamageScalingMode.PhysicalArmor,
                    true,
                    allowReactiveCombatEffects,
                    allowReactiveCombatEffects,
                    0L,
                    0L,
                    impactProfile,
                    sourceOutputMultiplier,
                    sourceSkillId)
                { SourceKind = DamageSourceKind.Player });
            }
        }

        /// <summary>Fires a deterministic player ranged projectile using the attacker's actual Drawn time. The command is first queued through
        /// SimulationEngine for tick-based replay determinism; this method only runs inside the simulation tick.</summary>
        private void FirePlayerRangedShot(PlayerState player, int currentTick)
        {
            // Without a projectile system the cycle still advances, but no arrow, commit tick or
            // strike event is produced.
            if (_projectileSystem == null) return;

            var phase = player.AttackPhase;
            // Arrows follow the melee damage rules: captured damage, else the weapon Attack stat,
            // else 25, times the crouch multiplier.
            var baseDamage = ResolveAttackerMeleeDamage(player)
                * ResolveCrouchDamageMultiplier(player);

            // phase.WindupTicks holds the draw time: the full draw set by
            // BeginPlayerRangedAttack, or the clamped hold from HandleRangedRelease.
            var rangedStyle = ResolveRangedProfile(in phase);
            // With MaxDrawTicks 30, DamageScaleAtTap 1.0, DamageScaleAtFull 1.5, MovingDrainFactor
            // 0.4 and an early-release limit below 0.5, a 15-tick hold gives ratio 0.5 and an
            // interpolated 1.25; 15 moving ticks out of 15 give a speed factor of 0.6, so the
            // bonus is 0.25 x 0.6 = 0.15 and the damage scale 1.15.
            float drawRatio = Math.Clamp((float)phase.WindupTicks / rangedStyle.MaxDrawTicks, 0f, 1f);
            // Below the style's early-release limit the whole bonus is dropped, so the damage
            // scale equals DamageScaleAtTap whatever the movement.
            bool isEarlyRelease = drawRatio < rangedStyle.EarlyReleaseLimit;

            // Moving while drawing drains part of the draw bonus.
            float baseSpeedFactor = 1.0f - (rangedStyle.MovingDrainFactor *
                                            Math.Clamp((float)phase.DrawMoveTicks / Math.Max(1, phase.WindupTicks), 0f, 1f));
            float speedScalePercentage = rangedStyle.DamageScaleAtTap + (rangedStyle.DamageScaleAtFull - rangedStyle.DamageScaleAtTap) * drawRatio;

            // An early release keeps only the tap damage.
            float velocityBonus = isEarlyRelease ? 0f : (speedScalePercentage - rangedStyle.DamageScaleAtTap) * baseSpeedFactor;
            float damageScale = rangedStyle.DamageScaleAtTap + velocityBonus;

            // Launch speed, release position and direction come from BowReleaseResolver; the arrow
            // starts at the release frame centre, not at the player's position.
            float launchSpeed = BowReleaseResolver.PlayerLaunchSpeed(in phase);
            var releaseFrame = BowReleaseResolver.Player(_context, player, currentTick);
            var handoffCenter = releaseFrame.Center;

            _context.Birds?.Startle(handoffCenter, 12f, player.ArenaIndex);
            var launchVelocity = releaseFrame.Direction * launchSpeed;

            var projectile = ProjectileState.CreateStraightProjectileFromVelocity(
                0,
                player.PlayerId,
                handoffCenter,
                launchVelocity,
                baseDamage * damageScale,
                player.TeamId,
                currentTick);
            projectile.SourceKind = DamageSourceKind.Player;
            // A locked target wins over the player's selected target as the declared target; 0
            // counts as none.
            projectile.DeclaredTargetEntityId = phase.LockedTargetId > 0
                ? phase.LockedTargetId
                : player.SelectedTargetId;
            projectile.BowFrame = releaseFrame;
            // The Gravity field takes RangedShotSpeed, so changing that constant changes the
            // arrow's gravity value, not its launch speed.
            projectile.Gravity = RangedShotSpeed;
            projectile.WorldSpaceLaunch = true;
            player.LastBowFrame = releaseFrame;
            // Arrow: smaller hitbox
            projectile.CollisionRadius = 0.12f;
            projectile.DamageType = DamageType.Physical;
            // StickBias takes the draw ratio, clamped between 0 and 1.
            projectile.StickBias = drawRatio;
            projectile.CruiseHeightY = null;
            projectile.MuzzleSettleEndTick = 0;
            // Expire once the arrow has covered the selected style's range at its launch speed.
            projectile.MaxLifetimeTicks = Math.Max(1, (int)MathF.Ceiling(
                rangedStyle.ProjectileSpeed * rangedStyle.LifetimeTicks / launchSpeed));

            // The lifetime set above keeps the range fixed: ProjectileSpeed 20 and 40 lifetime
            // ticks at a launch speed of 25 give 32 ticks; a faster launch shortens the lifetime,
            // never below 1.
            _projectileSystem.SpawnProjectile(projectile);
            player.LastAttackCommitTick = currentTick;
            // A bow shot's strike event names no target or preset and sends 0 as the applied
            // value.
            _damageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                player.PlayerId,
                0,
                CombatAnimationPreset.None,
                0f,
                false,
                false));
        }

        /// <summary>Resolves primary melee geometry from the active outfit weapon type.</summary>
        private MeleeWeaponShape ResolveAttackerMeleeShape(PlayerState attacker)
        {
            var (shape, _) = ResolveAttackerMeleeShapeAndStyle(attacker);
            return shape;
        }

        /// <summary>
        /// A captured melee spec wins; without one, shape and style are resolved from the current
        /// loadout.
        /// </summary>
        private (MeleeWeaponShape Shape, AttackStyle Style) ResolveAttackerMeleeShapeAndStyle(PlayerState attacker)
        {
            var captured = attacker.AttackPhase.CapturedSpec;
            if (captured.IsMelee)
                return (captured.MeleeShape, captured.MeleeStyle);

            if (!PlayerMeleeLoadout.TryResolveActiveWeapon(attacker, _itemDb, out var template, out _)
                || template is null)
            {
                // A missing weapon or a null template uses the default shape with the active style
                // applied and no blade scaling.
                var handsStyle = AttackStyleCatalog.Get(attacker.AttackPhase.ActiveStyle);
                var handsBase = MeleeWeaponShapes.Default;
                return (handsStyle.ApplyTo(in handsBase), handsStyle);
            }
            var weaponType = template.WeaponType;
            var styleId = attacker.AttackPhase.ActiveStyle;
            // Plunge is exempt from the supported-style check; any other unsupported style falls
            // back to the weapon's default primary style.
            if (styleId != AttackStyleId.Plunge && !MeleeWeaponShapes.SupportsStyle(weaponType, styleId))
                styleId = MeleeWeaponShapes.DefaultPrimaryStyle(weaponType);
            var (baseShape, style) = MeleeWeaponShapes.ResolveWithStyle(weaponType, styleId);
            var visual = template.Visual;
            var styled = style.ApplyTo(in baseShape);
            // Blade length and width scales from the template's visual data resize the hit shape.
            MeleeWeaponShape shape = styled.WithScale(visual.BladeLengthScale, visual.BladeWidthScale);
            return (shape, style);
        }

        /// <summary>Resolves configured weapon damage from active template Attack stat.</summary>
        private float ResolveAttackerMeleeDamage(PlayerState attacker)
        {
            // Any captured spec, melee or ranged, supplies damage; otherwise the live Attack stat
            // is used, and a missing weapon or a stat of 0 or less gives 25.
            var captured = attacker.AttackPhase.CapturedSpec;
            if (captured.IsCaptured)
                return captured.BaseWeaponDamage;

            // Active weapon is chosen by Equipment>ItemUsage; attack stat scales strikes.
            if (PlayerMeleeLoadout.TryResolveActiveWeapon(attacker, _itemDb, out var template, out _)
                && template is not null
                && template.TryGetStatValue("Attack", out int attackStat)
                && attackStat > 0)
            {
                return attackStat;
            }

            return 25f;
        }

        /// <summary>Creates the ordinary source-hit request used for matched unarmed players and intent dummies.</summary>
        private static DamageRequest CreateBasicMeleeDamageRequest(
            int sourceId,
            int targetId,
            float damage,
            DamageImpactProfile impactProfile = default,
            bool allowReactiveCombatEffects = true)
            => new(
                targetId,
                sourceId,
                damage,
                DamageType.Physical,
                DamageScalingMode.PhysicalArmor,
                ImpactProfile: impactProfile) { SourceKind = DamageSourceKind.Player };

        /// <summary>
        /// Evaluates one normal melee hit for display at a validated weapon target.
        /// The inputs and final DamageSystem outcome are identical; only random selection is fixed true or false.
        /// </summary>
        public bool TryEvaluateNormalMeleeDamage(
            PlayerState player,
            int targetId,
            out DamageResolution normal,
            out DamageResolution critical)
        {
            // Both outputs stay default whenever the method returns false.
            normal = critical = default;
            PlayerMeleeLoadout.TryResolveActiveWeapon(
                player,
                _itemDb,
                out var activeTemplate,
                out _);
            // Knockback stance and a template whose weapon type is None are refused; a player with
            // no active template at all is still evaluated as unarmed.
            if (player.WeaponStance == WeaponStance.Knockback
                || (activeTemplate is not null
                    && activeTemplate.WeaponType == WeaponType.None))
                return false;
            var weaponType = activeTemplate?.WeaponType ?? WeaponType.None;
            // Always previews the weapon's first style slot, whatever style the player used last.
            var styleId = MeleeWeaponShapes.StyleAtIndex(weaponType, 0);
            var spec = CaptureMeleeAttackSpec(player, activeTemplate, weaponType, styleId);
            // A fresh spec is captured for the current loadout, so the preview reflects the
            // current weapon and stance.
            var crouchMultiplier = player.IsCrouching
                && spec.AllowsCrouchDamageBonus
                    ? 1f + PlayerCrouchTuning.DamageBonus
                    : 1f;
            float baseAmount = spec.BaseWeaponDamage * spec.MeleeStyle.DamageScale * crouchMultiplier;
            var request = CreateBasicMeleeDamageRequest(player.PlayerId, targetId, baseAmount);
            // No preview if DamageSystem cannot capture inputs for this pair. The same inputs are
            // then evaluated twice, forced non-critical and forced critical, so both outcomes can
            // be shown.
            if (!_damageSystem.TryCaptureDamageInputs(request, out var inputs))
                return false;
            normal = DamageEvaluation.EvaluateDamage(in inputs, criticalOutcome: false);
            critical = DamageEvaluation.EvaluateDamage(in inputs, criticalOutcome: true);
            return true;
        }

        /// <summary>A crouched attacker swings harder: PlayerCrouchTuning.DamageBonus on
        /// top of the captured melee damage. Barehanded is the deliberate
        /// exception — crouching just hunkers in to work the pincers, so their
        /// strike damage holds still. Re-evaluated from the current stance each
        /// hit, so only a committed strike carries the bonus.</summary>
        private float ResolveCrouchDamageMultiplier(PlayerState attacker)
        {
            if (!attacker.IsCrouching)
                return 1f;
            var captured = attacker.AttackPhase.CapturedSpec;
            // With a captured spec, its crouch eligibility from when the attack was pressed
            // decides; without one the current weapon is checked, and only a template whose weapon
            // type is None loses the bonus, while no template at all keeps it.
            if (captured.IsCaptured)
                return captured.AllowsCrouchDamageBonus
                    ? 1f + PlayerCrouchTuning.DamageBonus
                    : 1f;
            if (PlayerMeleeLoadout.TryResolveActiveWeapon(attacker, _itemDb, out var activeTemplate, out _)
                && activeTemplate is not null
                && activeTemplate.WeaponType == WeaponType.None)
                return 1f;
            return 1f + PlayerCrouchTuning.DamageBonus;
        }

        /// <summary>
        /// Captures all fields that shape the current melee cycle. Later UI,
        /// hot-slot, equipment, or registry changes only influence the next cycle.
        /// </summary>
        private AttackSpec CaptureMeleeAttackSpec(
            PlayerState player,
            ItemTemplate? template,
            WeaponType weaponType,
            AttackStyleId styleId)
        {
            var style = AttackStyleCatalog.Get(styleId);
            // A null template uses the default shape with no blade scaling; otherwise the weapon
            // type's shape is styled and then scaled by the template's visual blade sizes.
            var base0 = template is null
                ? MeleeWeaponShapes.Default
                : MeleeWeaponShapes.Resolve(weaponType);
            var styled = style.ApplyTo(in base0);
            MeleeWeaponShape shape = template is null
                ? styled
                : styled.WithScale(
                    template.Visual.BladeLengthScale,
                    template.Visual.BladeWidthScale);
            // The capture tick and the equipment's LastMutatedTick are stored with the template
            // id, 0 when there is no template.
            return new AttackSpec(
                AttackSpecKind.Melee,
                _context.CurrentTick,
                player.EquipmentState.LastMutatedTick,
                template?.TemplateId ?? 0,
                weaponType,
                shape,
                style,
                ResolveTemplateBaseWeaponDamage(template),
                default(BowShotStyle),
                AllowsCrouchDamageBonus(template));
        }

        private AttackSpec CaptureRangedAttackSpec(
            PlayerState player,
            ItemTemplate? template,
            BowShotStyle profile)
        {
            // Melee shape and style are left default; a ranged spec carries the bow profile, base
            // damage and crouch eligibility.
            return new AttackSpec(
                AttackSpecKind.Ranged,
                _context.CurrentTick,
                player.EquipmentState.LastMutatedTick,
                template?.TemplateId ?? 0,
                template?.WeaponType ?? WeaponType.None,
                default,
                default,
                ResolveTemplateBaseWeaponDamage(template),
                profile,
                AllowsCrouchDamageBonus(template));
        }

        /// <summary>
        /// Numeric attack stat is read from the same template object used for range, damage, and VFX.
        /// Query-only ItemUsage slot values resolve here without registry initialization.
        /// </summary>
        private static float ResolveTemplateBaseWeaponDamage(ItemTemplate? template)
        {
            // Unarmed ATK is 25.
            return template is not null
                && template.TryGetStatValue("Attack", out int attack)
                && attack > 0
                ? attack
                : 25f;
        }

        private static bool AllowsCrouchDamageBonus(ItemTemplate? template)
        {
            // True for no template and for any weapon type other than None; false only for a
            // template whose weapon type is None.
            return template is null
                || template.WeaponType != WeaponType.None;
        }

        private static BowShotStyle ResolveRangedProfile(in AttackStateComponent phase)
        {
            // Falls back to the catalog entry for the active style when the cycle holds no ranged
            // capture.
            return phase.CapturedSpec.IsRanged
                ? phase.CapturedSpec.RangedProfile
                : BowShotStyleCatalog.Get(phase.ActiveStyle);
        }

        /// <summary>Exact precision-dive family. Only dedicated utility/combat
        /// SkillDefinitions can request downward-precision feel feedback.</summary>
        private bool IsPrecisionDiveSkill(int skillId)
        {
            // An unknown id, or any effect type other than TalonDive, returns false.
            return skillId > 0
                && _context.GameData.TryGetSkill(skillId, out var definition)
                && definition.EffectType
                    == Shared.GameData.SkillEffectType.TalonDive;
        }

        /// <summary>
        /// Pure plunge eligibility — weapon class only, no velocity/range/target
        /// check. A cheap, display-only query.
        /// </summary>
        public bool PlungeWeaponEligible(PlayerState? player)
        {
            // Requires a non-null player in Weapon stance holding an active spear, hammer or
            // halberd.
            if (player is null || player.WeaponStance != WeaponStance.Weapon) return false;

            if (!PlayerMeleeLoadout.TryResolveActiveWeapon(player, _itemDb, out var template, out _)
                || template is null) return false;

            var weaponType = template.WeaponType;
            return weaponType is WeaponType.Spear or WeaponType.Hammer
                or WeaponType.Halberd;
        }

        /// <summary>Intermediate melee heading only; attack commits and authored preset locks pass exact vectors to their full-rate owners.</summary>
        internal static Vector2 ResolveRateLimitedReaim(
            Vector2 current,
            Vector2 target,
            float maxRadiansPerTick)
        {
            // Near-zero vectors are handled first: with no usable current heading the target is
            // taken at once, and with neither the heading becomes (0,1).
            bool currentTooShort = current.LengthSquared() < 0.0001f;
            bool targetTooShort = target.LengthSquared() < 0.0001f;
            if (currentTooShort)
                return targetTooShort ? new Vector2(0, 1) : NormalizeAttackDirection(target);
            if (targetTooShort)
                return NormalizeAttackDirection(current);

            current = NormalizeAttackDirection(current);
            target = NormalizeAttackDirection(target);
            float currentAngle = MathF.Atan2(current.X, current.Y);
            float targetAngle = MathF.Atan2(target.X, target.Y);
            // Wrapping takes the shorter way round: from angle 3.0 to -3.0 the raw delta of -6.0
            // wraps to about 0.28, so the heading crosses pi instead of turning the long way.
            float angleDelta = WrapAngle(targetAngle - currentAngle);
            float clampedDelta = Math.Clamp(
                angleDelta,
                -maxRadiansPerTick,
                maxRadiansPerTick);
            // With the strike limit 0.157, turning from (0,1) toward (1,0) clamps the 1.571 delta
            // to 0.157, giving about (0.156, 0.988).
            float nextAngle = currentAngle + clampedDelta;
            return new Vector2(MathF.Sin(nextAngle), MathF.Cos(nextAngle));
        }

        private static float WrapAngle(float radians)
        {
            // The remainder keeps the sign of its input, so afterwards the value lies strictly
            // between -2pi and 2pi and one correction brings it into -pi to pi.
            radians %= MathF.PI * 2.0f;
            if (radians > MathF.PI) radians -= MathF.PI * 2.0f;
            else if (radians < -MathF.PI) radians += MathF.PI * 2.0f;
            return radians;
        }

        private static Vector2 NormalizeAttackDirection(Vector2 direction)
        {
            return MeleeGeometry.NormalizeDirection(direction);
        }

        private static bool IsPlayerMeleePreset(CombatAnimationPreset preset)
        {
            // The last six are the presets WeaponAttackArchetypes gives weapon and unarmed swings;
            // a bow draw starts with None and never counts.
            return preset is CombatAnimationPreset.Overhead
                or CombatAnimationPreset.Slash
                or CombatAnimationPreset.LungeStab
                or CombatAnimationPreset.TripleThrust
                or CombatAnimationPreset.Plunge
                or CombatAnimationPreset.Hit1
                or CombatAnimationPreset.Hit2
                or CombatAnimationPreset.Hit3
                or CombatAnimationPreset.Hit4
                or CombatAnimationPreset.Blast
                or CombatAnimationPreset.Thrust;
        }

        /// <summary>Resolves the neutral simulation profile. An explicit heavy pressure choice wins;
        /// Plunge remains a separate descending-area action. Spear-style thrusts pierce.</summary>
        internal static DamageImpactProfile ResolveMeleeImpactProfile(AttackStyleId style, AttackModifierId modifier)
        {
            // SlowAOE or Plunge yields Heavy before the style is checked, so a heavy thrust is
            // Heavy rather than Pierce.
            if (modifier == AttackModifierId.SlowAOE || style == AttackStyleId.Plunge)
                return DamageImpactProfile.Heavy;
            return style == AttackStyleId.Thrust || style is AttackStyleId.Lunge or AttackStyleId.Skewer
                ? DamageImpactProfile.Pierce
                : DamageImpactProfile.Standard;
        }

        private void UpdatePlayerMeleeVisualLock(PlayerState player, Vector2 fallbackDirection)
        {
            // A near-zero aim falls back to the cycle's stored direction.
            fallbackDirection = NormalizeAttackDirection(fallbackDirection);
            if (fallbackDirection.LengthSquared() < 0.0001f)
            {
                var capturedDirection = player.AttackPhase.AttackDirection;
                fallbackDirection = NormalizeAttackDirection(new Vector2(capturedDirection.X, capturedDirection.Z));
            }
            var phase = player.AttackPhase;

            // In Preparing the heading jumps straight to the aim; in Strike it turns toward it by
            // at most StrikeReaimMaxRadiansPerTick per call; in other phases the direction is
            // unchanged while the locked target still updates.
            if (phase.CurrentPhase == AttackPhase.Preparing)
            {
                phase.AttackDirection = new Vector3(fallbackDirection.X, 0, fallbackDirection.Y);
            }
            else if (phase.CurrentPhase == AttackPhase.Strike)
            {
                var previousStrikeDirection = new Vector2(
                    phase.AttackDirection.X,
                    phase.AttackDirection.Z);
                var rateLimitedDirection = ResolveRateLimitedReaim(
                    previousStrikeDirection,
                    fallbackDirection,
                    StrikeReaimMaxRadiansPerTick);
                phase.AttackDirection = new Vector3(
                    rateLimitedDirection.X,
                    0,
                    rateLimitedDirection.Y);
            }

            // The target search uses the aim, not the rate-limited strike heading; finding no
            // candidate sets the lock to 0.
            if (!TrySelectMeleeVisualTarget(player, fallbackDirection, out var nearestTargetId, out var nearestTargetDir))
            {
                phase.LockedTargetId = 0;
                player.AttackPhase = phase;
                return;
            }

            phase.LockedTargetId = nearestTargetId;
            player.AttackPhase = phase;
        }

        private bool TrySelectMeleeVisualTarget(PlayerState attacker, Vector2 direction, out int targetId, out Vector2 targetDirection)
        {
            targetId = 0;
            targetDirection = direction;

            var attackerPos = new Vector2(attacker.X, attacker.Y);
            var bestDistanceSq = float.MaxValue;
            // Selection uses the attacker's position and the shape without plunge displacement,
            // modifiers or god-mode growth, so the locked target can differ from what the strike
            // actually hits.
            var shape = ResolveAttackerMeleeShape(attacker);

            _context.ReadAgents(_agentReadBuffer);
            foreach (var agent in _agentReadBuffer)
            {
                if (!agent.IsAlive || agent.ArenaIndex != attacker.ArenaIndex) continue;
                if (!DiplomacyResolver.CanPlayerDamageAgent(_context, attacker, agent)) continue;

                var targetPos = new Vector2(agent.X, agent.Z);
                if (!MeleeGeometry.IsTargetInSlashCapsule(
                    attackerPos,
                    direction,
                    targetPos,
                    agent.Radius,
                    shape))
                    continue;

                TrySelectNearestTarget(
                    agent.EntityId,
                    attackerPos,
                    targetPos,
                    ref bestDistanceSq,
                    ref targetId,
                    ref targetDirection);
            }

            _context.ReadPlayers(_targetPlayerBuffer);
            foreach (var target in _targetPlayerBuffer)
            {
                if (target.PlayerId == attacker.PlayerId) continue;
                if (!target.IsAlive || target.ArenaIndex != attacker.ArenaIndex) continue;
                // Teammates are skipped unless both attacker and target have the god-mode bypass
                // active; this team rule is separate from the DiplomacyResolver check that gates
                // damage.
                if (target.TeamId == attacker.TeamId
                    && (!GodModeBypass.IsActive(attacker) || !GodModeBypass.IsActive(target)))
                    continue;

                var targetPos = new Vector2(target.X, target.Y);
                if (!MeleeGeometry.IsTargetInSlashCapsule(
                    attackerPos,
                    direction,
                    targetPos,
                    target.Radius,
                    shape))
                    continue;

                TrySelectNearestTarget(
                    target.PlayerId,
                    attackerPos,
                    targetPos,
                    ref bestDistanceSq,
                    ref targetId,
                    ref targetDirection);
            }

            return targetId != 0;
        }

        private static void TrySelectNearestTarget(
            int candidateId,
            Vector2 attackerPos,
            Vector2 targetPos,
            ref float bestDistanceSq,
            ref int targetId,
            ref Vector2 targetDirection)
        {
            // Distances within 0.0001 count as a tie, and ties go to the lower id, so the choice
            // does not depend on scan order. A target with id 7 at 4.0 is replaced by id 3 at
            // 4.00005, but id 9 at 4.00005 would not replace it.
            var distanceSq = Vector2.DistanceSquared(attackerPos, targetPos);
            if (distanceSq > bestDistanceSq + 0.0001f)
                return;

            if (distanceSq >= bestDistanceSq - 0.0001f
                && targetId != 0
                && candidateId >= targetId)
            {
                return;
            }

            // The direction is normalized unless the target sits on the attacker, in which case
            // the raw near-zero offset is kept.
            var dir = targetPos - attackerPos;
            if (dir.LengthSquared() > 0.0001f)
                dir = Vector2.Normalize(dir);

            bestDistanceSq = distanceSq;
            targetId = candidateId;
            targetDirection = dir;
        }
    }
}
