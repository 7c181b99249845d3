/*
 * Runs player melee swings and bow shots tick by tick. The two begin methods start an attack on
 * the player's attack state, capture a weapon spec (shape, style, base damage, bow profile) and
 * set the phase lengths. Update then advances the phases of every living player. When a melee
 * Strike phase ends, the swing volume is tested against agents, other players and towers in the
 * attacker's arena, and damage requests are queued with the DamageSystem. When a ranged Strike
 * phase ends, an arrow is built from the draw fraction and handed to the ProjectileSystem. Aim
 * calls during Preparing and Strike rewrite the attack direction and pick the nearest in-volume
 * target as a visual lock, and each edit to the attack state is written back through
 * player.AttackPhase.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Combat
{
    public class AttackSystem
    {
        private readonly SimulationContext _context;
        private readonly DamageSystem _damageSystem;
        private readonly IItemTemplateProvider _itemDb;
        /// <summary>
        /// Feeds the stats-based windup, strike and recovery split in BeginPlayerAttack.
        /// </summary>
        private readonly int _tickRate;
        /// <summary>
        /// Stays null until SetProjectileSystem is called; FirePlayerRangedShot returns without
        /// spawning anything while it is null.
        /// </summary>
        private ProjectileSystem? _projectileSystem;

        private const float RangedShotSpeed = 18f;
        private const int RangedShotLifetimeTicks = 40;
        public const float BowSpeedScaleAtTap = 1f;
        public const float BowSpeedScaleFullBonus = 0.3f;
        public const int BowPreciseHoldInputTicks = 6;
        public const float FastSplashTotalDamageMultiplier = 1.2f;
        public const int FastSplashSubStrikeCount = 2;
        public const int FastSplashSubStrikeTickGap = 2;
        public const float FastSplashSubStrikeAreaScale = 0.8f;
        /// <summary>
        /// The total multiplier is spread evenly over the primary hit and its sub-strikes: 1.2 / (1
        /// + 2) = 0.4 per hit, and three hits of 0.4 add back up to 1.2.
        /// </summary>
        public const float FastSplashPrimaryDamageScale = FastSplashTotalDamageMultiplier / (1f + FastSplashSubStrikeCount);
        public const float FastSplashSubStrikeDamageScale = FastSplashPrimaryDamageScale;
        public const float SlowAoeWidthMultiplier = 2.6f;
        public const float SlowAoeOffsetMultiplier = 0f;
        public const float SlowAoeLengthMultiplier = 0.45f;
        public const float SlowAoeDamageMultiplier = 0.88f;
        /// <summary>
        /// Scales the strike window after a SlowAOE windup, e.g. 10 strike ticks become round(8.0)
        /// = 8, with a floor of 2 applied where it is used.
        /// </summary>
        public const float SlowAoeStrikeTickMultiplier = 0.8f;
        /// <summary>
        /// About 9 degrees per tick, so a 90-degree turn during a Strike phase takes about ten
        /// ticks to catch up.
        /// </summary>
        internal const float StrikeReaimMaxRadiansPerTick = 0.157f;

        public int Priority => 1;

        /// <summary>
        /// Update iterates this list while the damage and targeting helpers refill the other
        /// buffers through ReadPlayers and ReadAgents, so this one must stay separate or the loop
        /// would see its contents replaced.
        /// </summary>
        private readonly List<PlayerState> _updatePlayerBuffer = new List<PlayerState>();
        private readonly List<PlayerState> _targetPlayerBuffer = new List<PlayerState>();
        private readonly List<AIAgentState> _agentReadBuffer = new List<AIAgentState>();
        private readonly List<TowerState> _towerReadBuffer = new List<TowerState>();

        /// <summary>
        /// A tick rate below 1 is raised to 1 (e.g. 0 becomes 1), and a missing item provider falls
        /// back to the shared template database.
        /// </summary>
        public AttackSystem(SimulationContext context, DamageSystem damageSystem, IItemTemplateProvider? itemDb = null, int tickRate = 50)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
            _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
            _tickRate = Math.Max(1, tickRate);
        }

        public void SetProjectileSystem(ProjectileSystem projectileSystem)
        {
            _projectileSystem = projectileSystem;
        }

        /// <summary>
        /// Starts a melee swing: the aim is normalised and applied, the style is resolved against
        /// the active weapon, a spec is captured so later damage uses the weapon as it was at swing
        /// start, and phase lengths come from attack speed.
        /// </summary>
        public void BeginPlayerAttack(PlayerState player, Vector2 direction, AttackStyleId styleId = AttackStyleId.Slash)
        {
            direction = NormalizeAttackDirection(direction);
            UpdatePlayerAttackAim(player, direction);
            var attack = player.AttackPhase;
            var direction3d = new Vector3(direction.X, 0, direction.Y);
            // With no resolvable weapon, the weapon type falls back to its default value and the
            // missing-weapon flag is later passed to the cycle-timing resolver.
            bool hasMeleeWeapon = PlayerMeleeLoadout.TryResolveActiveWeapon(player, _itemDb, out var template, out _) && template != null;
            var weaponType = hasMeleeWeapon ? template.WeaponType : default(CombatCore.Attacks.WeaponType);
            // A plunge skips style resolution and the stats-based cycle timing and uses the lunge
            // preset directly.
            if (styleId == AttackStyleId.Plunge)
            {
                attack.BeginAttack(
                    _context.CurrentTick,
                    direction3d,
                    windupTicks: 0,
                    activeAttackPreset: CombatAnimationPreset.GenericLunge,
                    activeStyle: AttackStyleId.Plunge);
                attack.CapturedSpec = CaptureMeleeAttackSpec(player, template, weaponType, AttackStyleId.Plunge);
                player.AttackPhase = attack;
                // Runs after the attack is stored, so the visual lock reads the new Preparing
                // phase and writes its direction and locked target onto it.
                UpdatePlayerMeleeVisualLock(player, direction);
                SimLogger.Event($"Player {player.PlayerId} JUMP PLUNGE at ({player.X:F1}, {player.Y:F1}) dir=({direction.X:F2}, {direction.Y:F2}) phase=Preparing");
                return;
            }

            var archetype = WeaponAttackArchetypes.Resolve(weaponType);
            // The style enum value is reused as an index into the weapon's style list; if the
            // style at that index is not supported by the weapon, the archetype's primary style is
            // used instead.
            byte styleIndex = (byte)styleId;
            AttackStyleId requestedStyle = MeleeWeaponShapes.StyleAtIndex(weaponType, styleIndex);
            AttackStyleId resolvedStyle = MeleeWeaponShapes.SupportsStyle(weaponType, requestedStyle)
                ? requestedStyle : archetype.PrimaryStyle;
            CombatAnimationPreset preset = WeaponAttackArchetypes.ResolveAttackPreset(weaponType, resolvedStyle);

            attack.BeginAttack(
                _context.CurrentTick,
                direction3d,
                windupTicks: 0,
                activeAttackPreset: preset,
                activeStyle: resolvedStyle);
            attack.CapturedSpec = CaptureMeleeAttackSpec(player, template, weaponType, resolvedStyle);
            // Splits one attack cycle into windup, strike and recovery ticks from attack speed and
            // the tick rate; these replace whatever lengths BeginAttack left.
            StatsSystem.ResolvePlayerAttackCycleTicks(
                player.CombatStats.AttackSpeed,
                !hasMeleeWeapon,
                _tickRate,
                out int windup,
                out int strike,
                out int recovery);
            attack.WindupTicks = windup;
            attack.StrikeTicks = strike;
            attack.RecoveryTicks = recovery;
            player.AttackPhase = attack;
            UpdatePlayerMeleeVisualLock(player, direction);

            SimLogger.Event($"Player {player.PlayerId} melee attack STARTED at ({player.X:F1}, {player.Y:F1}) dir=({direction.X:F2}, {direction.Y:F2}) weapon={weaponType} preset={preset} style={resolvedStyle} phase=Preparing");
        }

        /// <summary>
        /// Starts a bow draw. Windup is first set to the profile's maximum draw, and
        /// HandleRangedRelease later replaces it with the ticks actually drawn.
        /// </summary>
        public void BeginPlayerRangedAttack(PlayerState player, Vector2 direction, AttackStyleId styleId = AttackStyleId.Slash)
        {
            // The request is refused with only a log line when the active weapon is missing or is
            // not a bow, and the attack state is left untouched.
            if (!PlayerMeleeLoadout.TryResolveActiveWeapon(player, _itemDb, out var template, out _)
                || template == null
                || template.WeaponType != CombatCore.Attacks.WeaponType.Bow)
            {
                SimLogger.Event($"Player {player.PlayerId} ranged attack refused: active weapon is not a bow");
                return;
            }

            direction = NormalizeAttackDirection(direction);
            UpdatePlayerAttackAim(player, direction);

            byte styleIndex = (byte)styleId;
            AttackStyleId requestedStyle = MeleeWeaponShapes.StyleAtIndex(CombatCore.Attacks.WeaponType.Bow, styleIndex);

            // The profile is captured into the spec, so later reads through ResolveRangedProfile
            // see the profile chosen at draw start.
            var profile = BowShotStyleCatalog.Get(requestedStyle);

            var attack = player.AttackPhase;
            var direction3d = new Vector3(direction.X, 0, direction.Y);
            attack.BeginAttack(
                _context.CurrentTick,
                direction3d,
                windupTicks: 0,
                activeAttackPreset: CombatAnimationPreset.BowDrawLoose,
                activeStyle: requestedStyle);
            attack.CapturedSpec = CaptureRangedAttackSpec(player, template, profile);
            attack.RangedShot = true;
            // With windup equal to the full draw, an unreleased draw runs to its maximum before
            // striking.
            attack.WindupTicks = attack.CapturedSpec.RangedProfile.MaxDrawTicks;
            attack.StrikeTicks = attack.CapturedSpec.RangedProfile.StrikeTicks;
            attack.RecoveryTicks = attack.CapturedSpec.RangedProfile.RecoveryTicks;
            player.AttackPhase = attack;

            SimLogger.Event($"Player {player.PlayerId} BOW DRAW started at ({player.X:F1}, {player.Y:F1}) dir=({direction.X:F2}, {direction.Y:F2}) style={requestedStyle} maxDraw={profile.MaxDrawTicks}t");
        }

        /// <summary>
        /// Ends a draw early by setting windup to the ticks drawn so far; this is ignored unless a
        /// ranged attack is still in Preparing.
        /// </summary>
        public void HandleRangedRelease(PlayerState player, Vector2 direction)
        {
            var attack = player.AttackPhase;
            if (attack.CurrentPhase != AttackPhase.Preparing || !attack.RangedShot) return;

            UpdatePlayerAttackAim(player, direction);
            // Re-read because UpdatePlayerAttackAim writes player.AttackPhase, and the stale local
            // copy would otherwise undo the new direction.
            attack = player.AttackPhase;
            BowShotStyle profile = ResolveRangedProfile(in attack);

            // Example: a draw that started at tick 100 and is released at tick 102, with a minimum
            // of 4 and a maximum of 30, gets windup 4; a release at tick 140 is capped at 30.
            int drawnTicks = _context.CurrentTick - attack.PhaseStartTick;
            int actualDrawTicks = Math.Clamp(drawnTicks, profile.MinDrawTicks, profile.MaxDrawTicks);
            attack.WindupTicks = actualDrawTicks;
            player.AttackPhase = attack;
        }

        /// <summary>
        /// Records the last attack direction and the facing yaw on every call, then steers the
        /// attack only while it is in Preparing or Strike. For example, direction (1, 0) gives a
        /// yaw of π/2.
        /// </summary>
        public void UpdatePlayerAttackAim(PlayerState player, Vector2 direction)
        {
            direction = NormalizeAttackDirection(direction);
            player.LastAttackDirX = direction.X;
            player.LastAttackDirY = direction.Y;
            // Blade yaw in the shared presentation convention: dir = (sin yaw, cos yaw).
            player.FacingYaw = MathF.Atan2(direction.X, direction.Y);

            // Outside Preparing and Strike only the facing changes, so a new aim cannot alter an
            // attack in Recovery or an idle player.
            AttackPhase currentPhase = player.AttackPhase.CurrentPhase;
            if (currentPhase != AttackPhase.Preparing && currentPhase != AttackPhase.Strike)
                return;

            // Melee presets go through the visual lock, which sets the direction in Preparing and
            // rate-limits it in Strike; other presets, such as the bow draw, take the new
            // direction only during Preparing.
            if (IsPlayerMeleePreset(player.AttackPhase.ActiveAttackPreset))
            {
                UpdatePlayerMeleeVisualLock(player, direction);
            }
            else if (currentPhase == AttackPhase.Preparing)
            {
                var attack = player.AttackPhase;
                attack.AttackDirection = new Vector3(direction.X, 0, direction.Y);
                player.AttackPhase = attack;
            }
        }

        /// <summary>
        /// For each living player in turn, this counts ticks spent moving while drawing, fires any
        /// due FastSplash sub-strike, and then advances the attack phase.
        /// </summary>
        public void Update(SimulationGameTime gameTime)
        {
            int currentTick = _context.CurrentTick;
            _context.ReadPlayers(_updatePlayerBuffer);
            foreach (var player in _updatePlayerBuffer)
            {
                if (player.IsAlive)
                {
                    if (player.AttackPhase.RangedShot && player.AttackPhase.CurrentPhase == AttackPhase.Preparing)
                    {
                        // The threshold of 0.25 on squared speed means any speed above 0.5 counts
                        // as moving; the counter stops at short.MaxValue so it cannot overflow.
                        float moveSq = player.VelocityX * player.VelocityX + player.VelocityY * player.VelocityY;
                        if (moveSq > 0.25f && player.AttackPhase.DrawMoveTicks < short.MaxValue)
                        {
                            var phase = player.AttackPhase;
                            phase.DrawMoveTicks++;
                            player.AttackPhase = phase;
                        }
                    }

                    var attackPhase = player.AttackPhase;
                    // Sub-strikes are matched on the exact tick, so one is fired only when Update
                    // runs on that tick.
                    if (attackPhase.SubStrikesRemaining > 0 && attackPhase.NextSubStrikeTick == currentTick)
                    {
                        // Sub-strikes use the reduced area scale and the per-hit FastSplash damage
                        // scale, and skip modifier reshaping.
                        ApplyPlayerMeleeDamage(player, currentTick, attackPhase.SubStrikeAreaScale, FastSplashSubStrikeDamageScale, isSubStrike: true);
                        _damageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                            player.PlayerId, attackPhase.LockedTargetId, attackPhase.ActiveAttackPreset, 0f, false));
                        // Re-read because ApplyPlayerMeleeDamage may have written
                        // player.AttackPhase during the hit.
                        attackPhase = player.AttackPhase;
                        attackPhase.SubStrikesRemaining--;
                        // Example: a primary hit at tick 100 schedules sub-strikes at 102 and 104;
                        // after the one at 104 the count reaches 0 and the next tick is reset to
                        // 0.
                        attackPhase.NextSubStrikeTick = attackPhase.SubStrikesRemaining > 0
                            ? currentTick + FastSplashSubStrikeTickGap : 0;
                        player.AttackPhase = attackPhase;
                    }

                    if (player.AttackPhase.CurrentPhase != AttackPhase.None)
                    {
                        ProcessPlayerAttackPhase(player, currentTick);
                    }
                }
            }
        }

        // Sub-intent: player input — aim handling, phase processing, melee/ranged attack execution, loadout resolution.
        private void ProcessPlayerAttackPhase(PlayerState player, int currentTick)
        {
            // Each Preparing tick of a melee swing re-runs the visual lock from the last stored
            // aim, so a target moving into or out of the volume updates the lock.
            var attack = player.AttackPhase;
            if (attack.CurrentPhase == AttackPhase.Preparing && IsPlayerMeleePreset(attack.ActiveAttackPreset))
            {
                UpdatePlayerMeleeVisualLock(player, NormalizeAttackDirection(new Vector2(player.LastAttackDirX, player.LastAttackDirY)));
                attack = player.AttackPhase;
            }

            // A precise bow shot holds its draw while precise-style attack commands keep arriving.
            // Example: a command at tick 100 holds the phase through tick 105; at tick 106 the gap
            // of 6 is no longer below the limit and the phase may advance.
            if (attack.CurrentPhase == AttackPhase.Preparing && attack.RangedShot)
            {
                BowShotStyle profileBeforeRelease = ResolveRangedProfile(in attack);
                if (profileBeforeRelease.Id == AttackStyleId.BowPrecise
                    && player.LastAttackCommandReceivedTick > 0
                    && currentTick - player.LastAttackCommandReceivedTick < BowPreciseHoldInputTicks
                    && MeleeWeaponShapes.StyleAtIndex(CombatCore.Attacks.WeaponType.Bow, player.LastAttackCommandStyleIndex) == AttackStyleId.BowPrecise)
                {
                    return;
                }
            }

            // Recovery cannot end while FastSplash sub-strikes are pending; Update fires them
            // before this method runs, so the tick of the last sub-strike can also close the
            // recovery.
            if (attack.CurrentPhase == AttackPhase.Recovery && attack.SubStrikesRemaining > 0)
                return;

            if (attack.ShouldTransition(currentTick))
            {
                // The phase and preset are saved before the transition, so the checks below act on
                // the phase that just ended.
                AttackPhase completedPhase = attack.CurrentPhase;
                CombatAnimationPreset completedPreset = attack.ActiveAttackPreset;
                // Melee Slow AOE shortens the strike window that follows the windup.
                if (completedPhase == AttackPhase.Preparing
                    && attack.ActiveModifier == AttackModifierId.SlowAOE
                    && IsPlayerMeleePreset(completedPreset))
                {
                    // Example: 10 strike ticks become 8, and 2 strike ticks would round to 2 (1.6
                    // rounds up), with 2 as the minimum either way.
                    int shortenedStrike = Math.Max(
                        2,
                        (int)MathF.Round(attack.StrikeTicks * SlowAoeStrikeTickMultiplier));
                    attack.StrikeTicks = shortenedStrike;
                }

                attack.TransitionToNextPhase(currentTick);
                player.AttackPhase = attack;

                // Melee damage lands when the Strike phase ends, not when it begins, and a swing
                // with SuppressMeleeStrike set deals none.
                if (completedPhase == AttackPhase.Strike && IsPlayerMeleePreset(completedPreset) && !attack.SuppressMeleeStrike)
                {
                    // This swing's strike just fired: stamp the commit tick.
                    player.LastAttackCommitTick = currentTick;
                    float strikeOriginY;
                    // FastSplash's primary hit uses the per-hit share of the total; the same call
                    // schedules the two sub-strikes.
                    if (attack.ActiveModifier == AttackModifierId.FastSplash)
                    {
                        strikeOriginY = ApplyPlayerMeleeDamage(player, currentTick,
                            areaScale: 1f, extraDamageScale: FastSplashPrimaryDamageScale, isSubStrike: false);
                    }
                    else
                    {
                        strikeOriginY = ApplyPlayerMeleeDamage(player, currentTick);
                    }
                    // Commit event at the strike onset; the hit volume itself is resolved on this tick.
                    bool isPlungeCommit = completedPreset == CombatAnimationPreset.GenericLunge && attack.PlungeSourceSkillId > 0;
                    // The strike origin returned by the damage pass is carried on the event; a
                    // plunge counts as a skill plunge only when it uses the lunge preset and has a
                    // source skill id.
                    _damageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                        player.PlayerId, attack.LockedTargetId, completedPreset, strikeOriginY,
                        isPlunge: isPlungeCommit, isPrecisionDive: isPlungeCommit && IsPrecisionDiveSkill(attack.PlungeSourceSkillId)));
                }

                // A ranged shot also leaves its Strike phase before the arrow is spawned.
                if (completedPhase == AttackPhase.Strike && attack.RangedShot)
                {
                    FirePlayerRangedShot(player, currentTick);
                }

                // Back to None means the cycle has finished; LastAttackTick marks this point, and
                // the local copy is re-read so the per-swing modifier is cleared on the current
                // state.
                if (attack.CurrentPhase == AttackPhase.None)
                {
                    player.LastAttackTick = currentTick;
                    attack = player.AttackPhase;
                    // Modifier is per-swing: clear it once the swing completes.
                    attack.ActiveModifier = AttackModifierId.None;
                    player.AttackPhase = attack;
                }
            }
        }

        /// <summary>
        /// Plain swing with full area and no extra scale.
        /// </summary>
        private float ApplyPlayerMeleeDamage(PlayerState attacker, int currentTick)
        {
            return ApplyPlayerMeleeDamage(attacker, currentTick, areaScale: 1f, extraDamageScale: 1f, isSubStrike: false);
        }

        /// <summary>
        /// Builds the swing's hit volume in order: captured shape, modifier reshaping, area scale,
        /// god-mode boost, plunge reach. It then computes damage once, queues a request for each
        /// target inside the volume and returns the forward reach for a plunge, or 0 otherwise.
        /// </summary>
        private float ApplyPlayerMeleeDamage(PlayerState attacker, int currentTick, float areaScale, float extraDamageScale, bool isSubStrike)
        {
            // While airborne above the melee hit height, a non-plunge swing has no hittable volume.
            if (attacker.IsAirborne
                && attacker.AttackPhase.ActiveStyle != AttackStyleId.Plunge
                && attacker.JumpHeight > PlayerJumpTuning.AirborneMeleeMaxHitHeight)
            {
                // Returning here also skips the FastSplash sub-strike scheduling at the end, so an
                // airborne swing above the height limit sets up no follow-up hits.
                return 0f;
            }

            var attackerPos = new Vector2(attacker.X, attacker.Y);
            var attackDirRaw = new Vector2(attacker.AttackPhase.AttackDirection.X, attacker.AttackPhase.AttackDirection.Z);
            var attackDir = NormalizeAttackDirection(attackDirRaw);
            // Comes from the captured spec when one was taken at swing start, so switching weapons
            // mid-swing does not change the volume.
            var (shape, style) = ResolveAttackerMeleeShapeAndStyle(attacker);

            // --- Banked modifier --- reshapes the resolved volume; skipped on sub-strikes.
            AttackModifierId activeModifier = attacker.AttackPhase.ActiveModifier;
            // The modifier's id is converted to the behaviour byte the shape code expects, and the
            // shape resolves whether that style accepts it.
            if (!isSubStrike && activeModifier != AttackModifierId.None)
            {
                byte modifierByte = activeModifier switch
                {
                    AttackModifierId.FastSplash => (byte)AttackModifierBehaviors.FastSplash,
                    AttackModifierId.SlowAOE => (byte)AttackModifierBehaviors.SlowAOE,
                    _ => (byte)AttackModifierBehaviors.None
                };
                byte resolvedModifier = MeleeWeaponShape.ResolveModifierForStyle(modifierByte, style.Id);
                shape = MeleeWeaponShape.ApplyModifier(shape, resolvedModifier);
                // Only a modifier that resolves to SlowAOE for this style cuts damage, e.g. a 1.0
                // scale becomes 0.88.
                if (resolvedModifier == AttackModifierBehaviors.SlowAOE)
                {
                    extraDamageScale *= SlowAoeDamageMultiplier;
                }
            }

            // A tolerance is used so that an area scale of exactly 1 leaves the shape unchanged;
            // the sub-strike value 0.8 shrinks both width and length by 20%.
            if (Math.Abs(areaScale - 1f) > 0.0001f)
            {
                MeleeWeaponShape scaledShape = shape;
                scaledShape.Width = shape.Width * areaScale;
                scaledShape.Length = shape.Length * areaScale;
                shape = scaledShape;
            }

            // --- God-mode reach boost --- a larger hit volume, consumed by all hit checks below.
            if (attacker.GodModeActive)
            {
                const float godModeReachMultiplier = 1.3f;
                MeleeWeaponShape boosted = shape;
                boosted.Length = shape.Length * godModeReachMultiplier;
                boosted.Width = shape.Width * godModeReachMultiplier;
                boosted.Offset = shape.Offset * godModeReachMultiplier;
                shape = boosted;
            }

            // --- Plunge reach override --- the forward reach is Offset + Length + Width/2; grow `Length`
            // until that reach equals the plunge radius override.
            if (style.Id == AttackStyleId.Plunge && attacker.AttackPhase.PlungeRadiusOverride > 0f)
            {
                // Example: Offset 0.5, Length 1.5 and Width 1 give a reach of 2.5; an override of
                // 3.2 raises Length to 2.2, and an override of 2 leaves the shape unchanged
                // because the larger reach is kept.
                float baseReach = shape.Offset + shape.Length + shape.Width * 0.5f;
                float desiredReach = MathF.Max(baseReach, attacker.AttackPhase.PlungeRadiusOverride);
                MeleeWeaponShape extended = shape;
                extended.Length = shape.Length + (desiredReach - baseReach);
                shape = extended;
            }

            // Uses the final shape, so god-mode and the plunge override both count toward the
            // reported reach.
            float commitOriginY = style.Id == AttackStyleId.Plunge ? shape.Offset + shape.Length + shape.Width * 0.5f : 0f;

            Vector2 resolvedAttackDir = attackDir;

            // Reach is measured from the current position; a plunge blends rider motion into the contact centre.
            Vector2 contactCenter = style.Id == AttackStyleId.Plunge
                ? MeleeGeometry.ResolvePlungeImpactCenter(
                    attackerPos,
                    MeleeGeometry.ResolvePlungeMotionVector(
                        new Vector2(attacker.LastPhysicalDeltaX, attacker.LastPhysicalDeltaY),
                        new Vector2(attacker.VelocityX, attacker.VelocityY),
                        attacker.HasPlungeSteerTarget ? (Vector2)PhysicsMovementSystem.ResolvePlungeSteerInput(attacker) : new Vector2(attacker.InputX, attacker.InputY)),
                    shape)
                : attackerPos;
            // Uses the captured base damage if there is one, otherwise the weapon's Attack stat,
            // otherwise 25.
            float weaponDamage = ResolveAttackerMeleeDamage(attacker);
            // Example: 40 base damage × 1.1 style scale × 0.4 FastSplash share × a crouch
            // multiplier gives the amount sent in each request before armor.
            float outgoingDamage = weaponDamage * style.DamageScale * extraDamageScale * ResolveCrouchDamageMultiplier(attacker);
            // Plunge applies its own damage multiplier.
            if (style.Id == AttackStyleId.Plunge)
            {
                outgoingDamage *= attacker.AttackPhase.PlungeDamageMultiplier;
            }
            // Agents receive the normal knockback profile; other players receive the power-impact
            // profile.
            AttackImpulseProfile impulse = AttackImpulseProfile.ForPlayerMelee(shape, style, isPowerImpact: false);
            AttackImpulseProfile towerImpulse = AttackImpulseProfile.ForPlayerMelee(shape, style, isPowerImpact: true);
            DamageImpactProfile impactProfile = ResolveMeleeImpactProfile(style.Id, activeModifier);
            int sourceSkillId = style.Id == AttackStyleId.Plunge ? attacker.AttackPhase.PlungeSourceSkillId : 0;
            // The skill multiplier applies only to skill-sourced plunges; a non-finite value falls
            // back to 1, and a negative one is clamped to 0.
            float sourceOutputMultiplier = sourceSkillId > 0
                && float.IsFinite(attacker.AttackPhase.PlungeSkillOutputMultiplier)
                ? MathF.Max(0f, attacker.AttackPhase.PlungeSkillOutputMultiplier)
                : 1f;

            // SlowAOE swings and plunges are passed to the diplomacy checks as exempt from the
            // friendly skill exclusion.
            bool bypassesFriendlySkillExclusion = activeModifier == AttackModifierId.SlowAOE
                || style.Id == AttackStyleId.Plunge;

            _context.ReadAgents(_agentReadBuffer);
            foreach (var agent in _agentReadBuffer)
            {
                // Dead agents and agents in other arenas are skipped before the diplomacy check.
                if (!agent.IsAlive || agent.ArenaIndex != attacker.ArenaIndex) continue;
                if (!DiplomacyResolver.CanPlayerDamageAgent(_context, attacker, agent, allowFriendlyFire: false, bypassesFriendlySkillExclusion))
                    continue;

                var targetPos = new Vector2(agent.X, agent.Z);
                if (MeleeGeometry.IsTargetInSlashCapsule(contactCenter, resolvedAttackDir, targetPos, agent.Radius, shape))
                {
                    QueuePlayerMeleeDamage(agent.EntityId, allowReactiveCombatEffects: true);

                    // The push is aimed away from the contact centre, so a plunge pushes targets
                    // outward from its impact point rather than from the attacker.
                    var pushDir = targetPos - contactCenter;
                    KnockbackUtility.ApplyToAgent(agent, pushDir, impulse, currentTick);
                }
            }

            _context.ReadPlayers(_targetPlayerBuffer);
            foreach (var target in _targetPlayerBuffer)
            {
                // The attacker never hits itself; friendly fire is disabled in the check, and
                // targets in other arenas are skipped.
                if (target.PlayerId == attacker.PlayerId) continue;
                if (!target.IsAlive) continue;
                if (!DiplomacyResolver.CanPlayerDamage(_context, attacker, target.PlayerId, target.Team, allowFriendlyFire: false, bypassesFriendlySkillExclusion)) continue;
                if (target.ArenaIndex != attacker.ArenaIndex) continue;

                var targetPos = new Vector2(target.X, target.Y);
                if (MeleeGeometry.IsTargetInSlashCapsule(contactCenter, resolvedAttackDir, targetPos, target.Radius, shape))
                {
                    QueuePlayerMeleeDamage(target.PlayerId, allowReactiveCombatEffects: true);

                    var pushDir = targetPos - contactCenter;
                    KnockbackUtility.ApplyToPlayer(target, pushDir, towerImpulse, currentTick);
                }
            }

            _context.ReadTowers(_towerReadBuffer);
            foreach (var tower in _towerReadBuffer)
            {
                // The gate filters out towers that are not valid combat targets on this tick or in
                // this arena.
                if (!StructureAttackGate.IsCombatTarget(tower, currentTick, attacker.ArenaIndex)) continue;

                var targetPos = new Vector2(tower.Position.X, tower.Position.Z);
                if (MeleeGeometry.IsTargetInSlashCapsule(contactCenter, resolvedAttackDir, targetPos, tower.Radius, shape))
                {
                    // A structure that refuses damage reports the rejection instead of taking the hit.
                    if (StructureAttackGate.TryResolveRejection(
                        _context, attacker, tower, out var structureReject))
                    {
                        StructureAttackGate.EmitRejection(
                            _damageSystem, attacker.PlayerId, tower.TowerId, structureReject);
                        continue;
                    }
                    // Tower ids are encoded into the shared entity id space; towers are queued
                    // without knockback or hit stagger.
                    int structureTargetId = SimulationEntityId.EncodeTower(tower.TowerId);
                    QueuePlayerMeleeDamage(structureTargetId, allowReactiveCombatEffects: false);
                }
            }


            // Only a primary FastSplash hit arms the two sub-strikes, two ticks apart, so
            // sub-strikes never schedule more sub-strikes.
            if (!isSubStrike && activeModifier == AttackModifierId.FastSplash)
            {
                var phase = attacker.AttackPhase;
                phase.SubStrikesRemaining = FastSplashSubStrikeCount;
                phase.SubStrikeAreaScale = FastSplashSubStrikeAreaScale;
                phase.NextSubStrikeTick = currentTick + FastSplashSubStrikeTickGap;
                attacker.AttackPhase = phase;
            }

            return commitOriginY;

            // Captures the damage, impact profile and skill data from the enclosing pass, so every
            // target hit by one swing gets the same request apart from its id and reaction flags.
            void QueuePlayerMeleeDamage(int targetId, bool allowReactiveCombatEffects)
            {
                // A request without a skill id omits the skill multiplier and source fields.
                if (sourceSkillId <= 0)
                {
                    _damageSystem.QueueDamage(new DamageRequest(
                        targetId,
                        attacker.PlayerId,
                        damage: outgoingDamage,
                        type: DamageType.Physical,
                        scalingMode: DamageScalingMode.ArmorScaled,
                        canInterrupt: true,
                        canKnockback: allowReactiveCombatEffects,
                        applyHitStagger: allowReactiveCombatEffects,
                        hitStaggerTicks: 0L,
                        knockbackTimestamp: 0,
                        impactProfile: impactProfile)
                    {
                        SourceKind = DamageSourceKind.Player
                    });
                    return;
                }

                // A skill-sourced plunge carries its output multiplier and skill id.
                _damageSystem.QueueDamage(new DamageRequest(
                    targetId,
                    attacker.PlayerId,
                    damage: outgoingDamage,
                    type: DamageType.Physical,
                    scalingMode: DamageScalingMode.ArmorScaled,
                    canInterrupt: true,
                    canKnockback: allowReactiveCombatEffects,
                    applyHitStagger: allowReactiveCombatEffects,
                    hitStaggerTicks: 0L,
                    knockbackTimestamp: 0,
                    impactProfile: impactProfile,
                    skillOutputMultiplier: sourceOutputMultiplier,
                    sourceSkillId: sourceSkillId)
                {
                    SourceKind = DamageSourceKind.Player
                });
            }
        }

        /// <summary>
        /// Builds one arrow from the finished draw, spawns it, and stamps the commit tick. Without
        /// a projectile system nothing fires and no commit event is sent.
        /// </summary>
        private void FirePlayerRangedShot(PlayerState player, int currentTick)
        {
            if (_projectileSystem == null) return;

            var attackComponent = player.AttackPhase;
            var dir = NormalizeAttackDirection(new Vector2(attackComponent.AttackDirection.X, attackComponent.AttackDirection.Z));

            float baseWeaponDamage = ResolveAttackerMeleeDamage(player);
            float exposureMul = ResolveCrouchDamageMultiplier(player);
            BowShotStyle profile = ResolveRangedProfile(in attackComponent);
            // Example: a windup of 15 against a maximum draw of 30 gives a draw fraction of 0.5.
            float drawFraction = Math.Clamp((float)attackComponent.WindupTicks / profile.MaxDrawTicks, 0f, 1f);
            bool earlyRelease = drawFraction >= profile.EarlyReleaseLimit;
            // Moving while drawing reduces the draw bonus. Example: a drain factor of 0.5 with 6
            // moving ticks out of 15 windup ticks gives 1 − 0.5 × 0.4 = 0.8.
            float drainMove = 1f - profile.MovingDrainFactor * Math.Clamp((float)attackComponent.DrawMoveTicks / Math.Max(1, attackComponent.WindupTicks), 0f, 1f);

            float damageScaleAtDraw = profile.DamageScaleAtTap + (profile.DamageScaleAtFull - profile.DamageScaleAtTap) * drawFraction;
            // The bonus above tap damage applies only once the draw fraction reaches
            // EarlyReleaseLimit. Example: tap 1, full 2 and fraction 0.5 give 1.5 at draw; with a
            // drain of 0.8 the bonus is 0.4, and the arrow carries base × crouch × 1.4.
            float bonusDamage = earlyRelease ? (damageScaleAtDraw - profile.DamageScaleAtTap) * drainMove : 0f;
            float finalDamage = baseWeaponDamage * exposureMul * (profile.DamageScaleAtTap + bonusDamage);

            // Example: a draw fraction of 0.5 speeds the arrow up by 15% and narrows the spread to
            // 70% of the profile's value.
            float finalSpeed = profile.ProjectileSpeed * (1f + BowSpeedScaleFullBonus * drawFraction);
            float finalSpread = profile.SpreadRadians * (1f - 0.6f * drawFraction);
            // A precise shot past the bonus threshold with essentially no drain from movement
            // flies with zero spread.
            if (profile.Id == AttackStyleId.BowPrecise && earlyRelease && drainMove >= 0.999f)
            {
                finalSpread = 0;
            }

            if (finalSpread > 0)
            {
                // The offset is drawn from the authoritative random stream scoped by tick and
                // player, so the same shot gets the same deviation wherever the simulation is run.
                var stream = _context.AuthoritativeRng.CreateScopedStream(
                    2963734529u, currentTick, player.PlayerId, attackType: 0, actionIndex: 0);
                float offset = (stream.NextFloat() * 2f - 1f) * finalSpread;
                float sin = MathF.Sin(offset);
                float cos = MathF.Cos(offset);
                // Rotates the aim by an offset drawn uniformly from −spread to +spread using the
                // standard 2D rotation.
                dir = new Vector2(dir.X * cos - dir.Y * sin, dir.X * sin + dir.Y * cos);
            }

            float launchHeight = ProjectileLaunchMath.ResolvePlayerLaunchHeight(player.JumpHeight, player.IsCrouching);
            var pos = ProjectileLaunchMath.ComputeSpawnPosition(player.X, player.Y, dir, launchHeight);
            var velocity = ProjectileLaunchMath.ComputeVelocity(dir, finalSpeed, launchHeight, 1.15f) * 1.3f;
            // Id 0 is passed in; the spawned arrow takes the player's team and the damage already
            // reduced by draw and movement.
            var proj = ProjectileState.CreateStraightProjectileFromVelocity(
                id: 0, ownerId: player.PlayerId, position: pos, velocity: velocity,
                damage: finalDamage, teamId: player.TeamId, currentTick: currentTick);
            proj.SourceKind = DamageSourceKind.Player;
            proj.CollisionRadius = 0.12f;
            proj.DamageType = CombatCore.Damage.DamageType.Physical;
            // A fuller draw sets a higher stick bias, from 0 for a tap to 1 at full draw.
            proj.StickBias = drawFraction;
            proj.CruiseHeightY = 1.15f;
            proj.MuzzleSettleEndTick = currentTick + ProjectileLaunchMath.ResolveMuzzleSettleTicks(launchHeight, 50, 1.3f);
            // Flight time is scaled by base speed over final speed, which keeps the range about
            // the same. Example: speed 20, lifetime 40 and a final speed of 23 give about 34.8
            // ticks before rounding by the helper.
            proj.MaxLifetimeTicks = ProjectileLaunchMath.ResolveArrowFlightTicks(
                profile.ProjectileSpeed * profile.LifetimeTicks / finalSpeed);

            _projectileSystem.SpawnProjectile(proj);

            // Stamp the commit tick at the moment the shot leaves the hand.
            player.LastAttackCommitTick = currentTick;

            // The projectile is the hit event, so the commit event fires on release.
            _damageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                player.PlayerId, 0, CombatAnimationPreset.BowDrawLoose, 0f, isPlunge: false));
        }

        // Sub-intent: swing-spec capture and loadout resolution.
        private MeleeWeaponShape ResolveAttackerMeleeShape(PlayerState attacker)
        {
            MeleeWeaponShape shape = ResolveAttackerMeleeShapeAndStyle(attacker).Shape;
            return shape;
        }

        /// <summary>
        /// Prefers the spec captured at swing start; without one, it re-resolves from the current
        /// weapon, or from the default shape when no weapon resolves.
        /// </summary>
        private (MeleeWeaponShape Shape, AttackStyle Style) ResolveAttackerMeleeShapeAndStyle(PlayerState attacker)
        {
            AttackSpec spec = attacker.AttackPhase.CapturedSpec;
            if (spec.IsMelee)
            {
                return (spec.MeleeShape, spec.MeleeStyle);
            }

            if (!PlayerMeleeLoadout.TryResolveActiveWeapon(attacker, _itemDb, out var template, out _)
                || template == null)
            {
                var style = AttackStyleCatalog.Get(attacker.AttackPhase.ActiveStyle);
                MeleeWeaponShape fallbackCompositeShape = MeleeWeaponShapes.Default;
                return (style.ApplyTo(fallbackCompositeShape), style);
            }

            AttackStyleId requestedStyle = attacker.AttackPhase.ActiveStyle;
            // Plunge is kept even if the weapon does not list it; any other unsupported style
            // falls back to the weapon's default primary style.
            if (requestedStyle != AttackStyleId.Plunge && !MeleeWeaponShapes.SupportsStyle(template.WeaponType, requestedStyle))
            {
                requestedStyle = MeleeWeaponShapes.DefaultPrimaryStyle(template.WeaponType);
            }

            var (baseShape, resolvedStyle) = MeleeWeaponShapes.ResolveWithStyle(template.WeaponType, requestedStyle);
            var visual = template.Visual;
            MeleeWeaponShape compositeShape = resolvedStyle.ApplyTo(baseShape);
            // Blade scales from the weapon's visuals stretch the composed shape, as in
            // CaptureMeleeAttackSpec.
            MeleeWeaponShape composedShape = compositeShape.WithScale(visual.BladeLengthScale, visual.BladeWidthScale);
            return (composedShape, resolvedStyle);
        }

        /// <summary>
        /// Same fallback chain as ResolveTemplateBaseWeaponDamage, except that a captured spec
        /// wins, so a weapon swap after capture does not change the damage.
        /// </summary>
        private float ResolveAttackerMeleeDamage(PlayerState attacker)
        {
            AttackSpec spec = attacker.AttackPhase.CapturedSpec;
            if (spec.IsCaptured)
            {
                return spec.BaseWeaponDamage;
            }

            if (PlayerMeleeLoadout.TryResolveActiveWeapon(attacker, _itemDb, out var template, out _)
                && template != null
                && template.TryGetStatValue("Attack", out var attackValue)
                && attackValue > 0)
            {
                return attackValue;
            }

            return 25f;
        }

        /// <summary>
        /// Crouching gives the crouch bonus unless the weapon is a shield; a captured spec decides
        /// this from the weapon held at capture time.
        /// </summary>
        private float ResolveCrouchDamageMultiplier(PlayerState attacker)
        {
            if (!attacker.IsCrouching) return 1f;

            AttackSpec spec = attacker.AttackPhase.CapturedSpec;
            if (spec.IsCaptured)
            {
                return spec.AllowsCrouchDamageBonus ? 1f + PlayerCrouchTuning.DamageBonus : 1f;
            }

            // Fallback when no attack spec was captured.
            if (PlayerMeleeLoadout.TryResolveActiveWeapon(attacker, _itemDb, out var template, out _)
                && template != null
                && template.Visual.ShapeKind == WeaponShapeKind.Shield)
            {
                return 1f;
            }

            return 1f + PlayerCrouchTuning.DamageBonus;
        }

        /// <summary>
        /// Freezes the shape, style, base damage and crouch eligibility at swing start, together
        /// with the equipment mutation tick at that moment. Without a template, the default shape
        /// with the style applied is used and the damage falls back to 25.
        /// </summary>
        private AttackSpec CaptureMeleeAttackSpec(PlayerState player, ItemTemplate? template, CombatCore.Attacks.WeaponType weaponType, AttackStyleId styleId)
        {
            var style = AttackStyleCatalog.Get(styleId);
            MeleeWeaponShape shape;
            if (template == null)
            {
                var fallbackBase = MeleeWeaponShapes.Default;
                MeleeWeaponShape fallbackComposite = style.ApplyTo(fallbackBase);
                shape = fallbackComposite;
            }
            else
            {
                var baseShape = MeleeWeaponShapes.Resolve(weaponType);
                MeleeWeaponShape compositeShape = style.ApplyTo(baseShape);
                shape = compositeShape.WithScale(template.Visual.BladeLengthScale, template.Visual.BladeWidthScale);
            }

            return new AttackSpec(
                AttackSpecKind.Melee,
                _context.CurrentTick,
                player.EquipmentState.LastMutatedTick,
                template?.TemplateId ?? 0,
                weaponType,
                shape,
                style,
                ResolveTemplateBaseWeaponDamage(template),
                default,
                AllowsCrouchDamageBonus(template));
        }

        /// <summary>
        /// A ranged spec carries no melee shape or style; it carries only the bow profile, the base
        /// damage and the crouch flag.
        /// </summary>
        private AttackSpec CaptureRangedAttackSpec(PlayerState player, ItemTemplate? template, BowShotStyle profile)
        {
            return new AttackSpec(
                AttackSpecKind.Ranged,
                _context.CurrentTick,
                player.EquipmentState.LastMutatedTick,
                template?.TemplateId ?? 0,
                template?.WeaponType ?? default(CombatCore.Attacks.WeaponType),
                default,
                default,
                ResolveTemplateBaseWeaponDamage(template),
                profile,
                AllowsCrouchDamageBonus(template));
        }

        /// <summary>
        /// A missing template, a missing Attack stat or a non-positive Attack value all give 25.
        /// </summary>
        private static float ResolveTemplateBaseWeaponDamage(ItemTemplate? template)
        {
            return template != null
                && template.TryGetStatValue("Attack", out var attackValue)
                && attackValue > 0
                ? attackValue
                : 25f;
        }

        /// <summary>
        /// Only shield-shaped weapons lose the crouch bonus; unarmed attacks keep it.
        /// </summary>
        private static bool AllowsCrouchDamageBonus(ItemTemplate? template)
        {
            return template == null || template.Visual.ShapeKind != WeaponShapeKind.Shield;
        }

        /// <summary>
        /// Prefers the profile captured at draw start and otherwise looks up the catalog by the
        /// active style.
        /// </summary>
        private static BowShotStyle ResolveRangedProfile(in AttackStateComponent phase)
        {
            return phase.CapturedSpec.IsRanged
                ? phase.CapturedSpec.RangedProfile
                : BowShotStyleCatalog.Get(phase.ActiveStyle);
        }

        /// <summary>
        /// Looks the skill up in game data; ids of 0 or below and unknown skills are not treated as
        /// a precision dive.
        /// </summary>
        private bool IsPrecisionDiveSkill(int skillId)
        {
            return skillId > 0
                && _context.GameData.TryGetSkill(skillId, out var definition)
                && definition.EffectType == BrileTec.Shared.GameData.SkillEffectType.PrecisionDive;
        }

        /// <summary>
        /// Only swords, spears and shields held in the main stance can plunge; a null player or an
        /// unresolvable weapon gives false.
        /// </summary>
        public bool PlungeWeaponEligible(PlayerState player)
        {
            if (player == null || player.WeaponStance != WeaponStance.Main)
            {
                return false;
            }

            if (!PlayerMeleeLoadout.TryResolveActiveWeapon(player, _itemDb, out var template, out _) || template == null)
            {
                return false;
            }

            return template.WeaponType switch
            {
                CombatCore.Attacks.WeaponType.Sword => true,
                CombatCore.Attacks.WeaponType.Spear => true,
                CombatCore.Attacks.WeaponType.Shield => true,
                _ => false
            };
        }

        /// <summary>
        /// Turns current toward target by at most maxRadiansPerTick along the shorter way. Example:
        /// from (0, 1) toward (1, 0) at 0.157 rad gives about (0.156, 0.988). If current is
        /// degenerate it snaps to target, or to (0, 1) when both are degenerate.
        /// </summary>
        internal static Vector2 ResolveRateLimitedReaim(Vector2 current, Vector2 target, float maxRadiansPerTick)
        {
            bool currentInvalid = current.LengthSquared() < 0.0001f;
            bool targetInvalid = target.LengthSquared() < 0.0001f;
            if (currentInvalid)
            {
                return targetInvalid ? new Vector2(0, 1) : NormalizeAttackDirection(target);
            }

            if (targetInvalid)
            {
                return NormalizeAttackDirection(current);
            }

            current = NormalizeAttackDirection(current);
            target = NormalizeAttackDirection(target);

            float currentAngle = MathF.Atan2(current.X, current.Y);
            float targetAngle = MathF.Atan2(target.X, target.Y);
            // Wrapping makes the turn take the shorter side, e.g. a raw delta of 5 rad becomes
            // about −1.28 rad.
            float angleDelta = WrapAngle(targetAngle - currentAngle);
            float clampedDelta = Math.Clamp(angleDelta, -maxRadiansPerTick, maxRadiansPerTick);
            float newAngle = currentAngle + clampedDelta;
            return new Vector2(MathF.Sin(newAngle), MathF.Cos(newAngle));
        }

        /// <summary>
        /// C# % keeps the dividend's sign, so one correction after it brings the result into [−π,
        /// π]. Example: −4 rad becomes about 2.28.
        /// </summary>
        private static float WrapAngle(float radians)
        {
            radians %= MathF.PI * 2;
            if (radians > MathF.PI) radians -= MathF.PI * 2;
            else if (radians < -MathF.PI) radians += MathF.PI * 2;
            return radians;
        }

        private static Vector2 NormalizeAttackDirection(Vector2 direction)
        {
            return MeleeGeometry.NormalizeDirection(direction);
        }

        /// <summary>
        /// These presets count as player melee; the bow draw preset is not among them.
        /// </summary>
        private static bool IsPlayerMeleePreset(CombatAnimationPreset preset)
        {
            return preset == CombatAnimationPreset.GenericSlash
                || preset == CombatAnimationPreset.GenericSweepCross
                || preset == CombatAnimationPreset.ThrustTwoHanded
                || preset == CombatAnimationPreset.RaisedChopTwoHanded
                || preset == CombatAnimationPreset.GenericLunge;
        }

        /// <summary>
        /// SlowAOE and plunge hits count as area impacts, the three thrust-type styles as thrusts,
        /// and everything else as cuts.
        /// </summary>
        internal static DamageImpactProfile ResolveMeleeImpactProfile(AttackStyleId style, AttackModifierId modifier)
        {
            if (modifier == AttackModifierId.SlowAOE || style == AttackStyleId.Plunge)
            {
                return DamageImpactProfile.AreaImpact;
            }

            bool thrustOrLunge = style == AttackStyleId.Thrust || style == AttackStyleId.ForwardThrust || style == AttackStyleId.Lunge;
            return thrustOrLunge ? DamageImpactProfile.Thrust : DamageImpactProfile.Cut;
        }

        /// <summary>
        /// Steers the stored direction (set directly in Preparing, rate-limited in Strike), then
        /// locks the nearest target inside the volume, or clears the lock when none is found.
        /// </summary>
        private void UpdatePlayerMeleeVisualLock(PlayerState player, Vector2 fallbackDirection)
        {
            fallbackDirection = NormalizeAttackDirection(fallbackDirection);
            // A zero aim falls back to the attack's current direction.
            if (fallbackDirection.LengthSquared() < 0.0001f)
            {
                fallbackDirection = NormalizeAttackDirection(new Vector2(player.AttackPhase.AttackDirection.X, player.AttackPhase.AttackDirection.Z));
            }

            AttackStateComponent attack = player.AttackPhase;
            if (attack.CurrentPhase == AttackPhase.Preparing)
            {
                attack.AttackDirection = new Vector3(fallbackDirection.X, 0, fallbackDirection.Y);
            }
            else if (attack.CurrentPhase == AttackPhase.Strike)
            {
                var current = new Vector2(attack.AttackDirection.X, attack.AttackDirection.Z);
                var continuousReaim = ResolveRateLimitedReaim(current, fallbackDirection, StrikeReaimMaxRadiansPerTick);
                attack.AttackDirection = new Vector3(continuousReaim.X, 0, continuousReaim.Y);
            }

            // The lock test uses the given aim, not the rate-limited direction, so in Strike the
            // locked target can lead the blade's actual direction.
            if (!TrySelectMeleeVisualTarget(player, fallbackDirection, out int targetId, out Vector2 targetDirection))
            {
                attack.LockedTargetId = 0;
                player.AttackPhase = attack;
                return;
            }

            attack.LockedTargetId = targetId;
            player.AttackPhase = attack;
        }

        /// <summary>
        /// Tests the swing volume from the attacker's position, not a plunge impact centre. Allied
        /// players are skipped unless both sides have god-mode active, and the nearest target wins.
        /// </summary>
        private bool TrySelectMeleeVisualTarget(PlayerState attacker, Vector2 direction, out int targetId, out Vector2 targetDirection)
        {
            targetId = 0;
            targetDirection = direction;
            var attackerPos = new Vector2(attacker.X, attacker.Y);
            float bestDistanceSq = float.MaxValue;
            MeleeWeaponShape shape = ResolveAttackerMeleeShape(attacker);

            _context.ReadAgents(_agentReadBuffer);
            foreach (var agent in _agentReadBuffer)
            {
                if (!agent.IsAlive || agent.ArenaIndex != attacker.ArenaIndex) continue;
                if (!DiplomacyResolver.CanPlayerDamageAgent(_context, attacker, agent, allowFriendlyFire: false, bypassesFriendlySkillExclusion: false)) continue;

                var targetPos = new Vector2(agent.X, agent.Z);
                if (MeleeGeometry.IsTargetInSlashCapsule(attackerPos, direction, targetPos, agent.Radius, shape))
                {
                    TrySelectNearestTarget(agent.EntityId, attackerPos, targetPos, ref bestDistanceSq, ref targetId, ref targetDirection);
                }
            }

            _context.ReadPlayers(_targetPlayerBuffer);
            foreach (var target in _targetPlayerBuffer)
            {
                if (target.PlayerId == attacker.PlayerId) continue;
                if (!target.IsAlive || target.ArenaIndex != attacker.ArenaIndex) continue;
                // Other players on the attacker's team are skipped unless god-mode is active on
                // both of them.
                if (target.TeamId == attacker.TeamId
                    && !(GodModeBypass.IsActive(attacker) && GodModeBypass.IsActive(target))) continue;

                var targetPos = new Vector2(target.X, target.Y);
                if (MeleeGeometry.IsTargetInSlashCapsule(attackerPos, direction, targetPos, target.Radius, shape))
                {
                    TrySelectNearestTarget(target.PlayerId, attackerPos, targetPos, ref bestDistanceSq, ref targetId, ref targetDirection);
                }
            }

            return targetId != 0;
        }

        /// <summary>
        /// Keeps the closer candidate, and within 0.0001 breaks ties toward the lower id. Example:
        /// best 4.0 with id 12; a candidate at 4.00005 with id 7 replaces it, and one with id 15
        /// does not.
        /// </summary>
        private static void TrySelectNearestTarget(
            int candidateId,
            Vector2 attackerPos,
            Vector2 targetPos,
            ref float bestDistanceSq,
            ref int targetId,
            ref Vector2 targetDirection)
        {
            float distanceSq = Vector2.DistanceSquared(attackerPos, targetPos);
            if (distanceSq > bestDistanceSq + 0.0001f) return;
            if (distanceSq >= bestDistanceSq - 0.0001f && targetId != 0 && candidateId >= targetId) return;

            var dir = targetPos - attackerPos;
            // A target exactly on the attacker's position keeps a zero direction instead of being
            // normalised.
            if (dir.LengthSquared() > 0.0001f) dir = Vector2.Normalize(dir);
            bestDistanceSq = distanceSq;
            targetId = candidateId;
            targetDirection = dir;
        }
    }
}
