/*
 * Runs player skill casting for the simulation: it validates and prepares hotbar casts, charges
 * resources, cooldowns and device charges, then either hands the cast to a channel or
 * charge-and-release subsystem or queues a pending cast, keyed by player id, that Update fires at
 * its execute tick through the effect registry built in the constructor. Each Update first
 * advances the enemy skill, area, aura refresh, storm link, meteor rain, supershock, laser
 * channel, summon, passive and dive-homing logic, then walks the queue to execute, cancel or
 * retire casts, putting back the attack timings a cast overwrote. Snapshot builders merge queued
 * casts with entries from those subsystems for clients. Cast ids come from one wrapping counter
 * that the area and enemy runtimes share. Loadout assignment and mastery training keep slot and
 * point rules on the player's skill loadout.
 */
using System.Numerics;
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Skills;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Items;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Physics;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills.Effects;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Skills;

public sealed partial class SkillSystem
{
    private readonly SimulationContext _context;
    private readonly GameDataCatalog _data;
    private readonly DamageSystem _damageSystem;
    private readonly StatsSystem _statsSystem;
    private readonly int _ticksPerSecond;
    private readonly SkillEffectContext _effectContext;
    private readonly StormLinkSystem _stormLinkSystem;
    private readonly MeteorRainSystem _meteorRainSystem;
    private readonly SupershockSystem _supershockSystem;
    private readonly LaserChannelSystem _laserChannelSystem;
    private readonly SummonSystem _summonSystem;
    private readonly SkillPassiveRuntime _passives;
    public EnemySkillRuntime EnemySkills { get; }
    /// <summary>
    /// Maps each effect type to the handler ExecuteSkill calls; an effect type with no entry here
    /// makes ExecuteSkill return without doing anything.
    /// </summary>
    private readonly Dictionary<SkillEffectType, ISkillEffect> _effects = new();
    /// <summary>
    /// At most one queued cast per player: TryCastSkill assigns by player id, so a new cast
    /// replaces any entry that player still has.
    /// </summary>
    private readonly Dictionary<int, PendingSkillCast> _pendingCasts = new();
    /// <summary>
    /// Collects keys during the queue walk in Update, because the dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private readonly List<int> _pendingRemoval = new();
    /// <summary>
    /// Reused on every snapshot build; the snapshot gets a ToArray copy, so clearing this list on
    /// the next build does not touch earlier snapshots.
    /// </summary>
    private readonly List<SkillCastStateEntrySnapshot> _castSnapshotScratch = new();
    private readonly List<PlayerState> _playerReadBuffer = new();
    private readonly List<int> _diveHomingRemovalScratch = new();
    internal const float LaserWidth = 1f;
    internal const float AreaImpulseSpeed = 5f;
    private int _nextCastId = 1; // 0 = "no cast"
    /// <summary>
    /// After execution a cast waits at most this long for its attack phase to return to Steady; at
    /// 20 ticks per second that is 60 ticks past ExecuteTick.
    /// </summary>
    private const int PostExecuteCleanupSeconds = 3;
    /// <summary>
    /// Aura stat effects are re-applied only on ticks divisible by this value, so at 25 that is
    /// ticks 0, 25, 50 and so on.
    /// </summary>
    internal const int AuraEffectRefreshIntervalTicks = 25;

    public SkillSystem(
        SimulationContext context,
        GameDataCatalog data,
        DamageSystem damageSystem,
        StatusEffectSystem statusEffectSystem,
        StatsSystem statsSystem,
        ProjectileSystem projectileSystem,
        EquipmentSystem equipmentSystem,
        int ticksPerSecond,
        AttackSystem attackSystem = null)
    {
        // Four dependencies are null-checked; the other systems are passed straight to the
        // subsystems and the effect context.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
        _statsSystem = statsSystem ?? throw new ArgumentNullException(nameof(statsSystem));
        // Clamped to at least 1 for this class's own tick math; the subsystems built below receive
        // the raw ticksPerSecond.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
        _stormLinkSystem = new StormLinkSystem(context, damageSystem, statusEffectSystem, projectileSystem, ticksPerSecond);
        _passives = new SkillPassiveRuntime(context, data, damageSystem);
        _effectContext = new SkillEffectContext(context, data, damageSystem, statusEffectSystem, statsSystem, projectileSystem, equipmentSystem, ticksPerSecond, attackSystem);
        _meteorRainSystem = new MeteorRainSystem(context, _effectContext);
        _laserChannelSystem = new LaserChannelSystem(context, _effectContext);
        // AllocateCastId is passed as a delegate so enemy casts and area casts draw from the same
        // counter as player casts, which keeps cast ids from colliding in a snapshot.
        EnemySkills = new EnemySkillRuntime(context, damageSystem, statusEffectSystem, projectileSystem, _effectContext, AllocateCastId);
        _supershockSystem = new SupershockSystem(context, damageSystem, statusEffectSystem, projectileSystem, ticksPerSecond);
        _summonSystem = new SummonSystem(context, ticksPerSecond, damageSystem.EmitSimulationEvent);
        // Successful blinks run by the blink effect are reported to the passive runtime through
        // this callback.
        _effectContext.SuccessfulBlinkHandler = _passives.RecordSuccessfulBlink;
        _effectContext.Areas = new AreaSkillRuntime(_effectContext, AllocateCastId);
        _effectContext.Devices = new BasicDeviceRuntime(_effectContext);

        // Protective and healing areas use the same effect class, each with its own instance.
        _effects[SkillEffectType.ProtectiveArea] = new AreaSupportEffect();
        _effects[SkillEffectType.HealingArea] = new AreaSupportEffect();
        _effects[SkillEffectType.Explosion] = new ExplosionEffect();
        _effects[SkillEffectType.Arrow] = new ArrowEffect();
        _effects[SkillEffectType.Laser] = new LaserEffect();
        _effects[SkillEffectType.Speed] = new SpeedEffect();
        _effects[SkillEffectType.Aura] = new AuraEffect();
        _effects[SkillEffectType.WeaponSwap] = new WeaponSwapEffect();
        _effects[SkillEffectType.Taunt] = new TauntEffect();
        // MeleeStrike casts run the wide cleave effect.
        _effects[SkillEffectType.MeleeStrike] = new WideCleaveEffect();
        _effects[SkillEffectType.NextPlungeEmpower] = new NextPlungeEmpowerEffect();
        _effects[SkillEffectType.StormLink] = new StormLinkEffect(_stormLinkSystem);
        _effects[SkillEffectType.Blink] = new BlinkEffect();
        _effects[SkillEffectType.Charge] = new ChargeEffect();
        _effects[SkillEffectType.Remedy] = new RemedyEffect();
        _effects[SkillEffectType.TalonDive] = new TalonDiveEffect();
        _effects[SkillEffectType.MeteorRain] = new MeteorRainEffect(_meteorRainSystem);
        _effects[SkillEffectType.SummonUndead] = new SummonUndeadEffect(_summonSystem);
    }

    public void Update(SimulationGameTime gameTime)
    {
        // Subsystems are advanced in a fixed order before the queue is touched, so effects queued
        // here see areas, auras and channels already updated for this tick.
        var tick = _context.CurrentTick;

        EnemySkills.Update(tick);
        _effectContext.Areas.Update(tick);
        RefreshActiveAuraStatusEffects(tick);
        _stormLinkSystem.Update(tick);
        _meteorRainSystem.Update(tick);
        _supershockSystem.Update(tick);
        _laserChannelSystem.Update(tick);
        _summonSystem.Update(tick);
        _passives.Update(tick);
        UpdateTalonDiveHoming();

        // The early return comes after the subsystem updates, so those run every tick even when
        // nothing is queued.
        if (_pendingCasts.Count == 0)
            return;

        _pendingRemoval.Clear();

        foreach (var kvp in _pendingCasts)
        {
            var cast = kvp.Value;
            var player = _context.GetPlayerIfExists(cast.PlayerId);
            // A missing or dead caster retires the cast; timings can only be put back when the
            // player still exists, and a cancel event goes out only when the effect never fired.
            if (player is null || !player.IsAlive)
            {
                if (player is not null)
                    RestoreAttackPhaseTimings(player, cast);
                if (!cast.Executed)
                    EmitCastCancelled(cast.PlayerId);
                _pendingRemoval.Add(kvp.Key);
                continue;
            }

            if (!cast.Executed)
            {
                SkillDefinition castSkill;
                // While an arrow cast winds up, the bow release frame is rebuilt every tick from
                // the current position, locked direction and cast ticks, so the draw tracks the
                // player; TryCastSkill clears this frame when a new cast starts.
                if (_data.TryGetSkill(cast.SkillId, out castSkill) && castSkill.EffectType == SkillEffectType.Arrow)
                {
                    player.LastBowFrame = BowReleaseResolver.SkillPresentation(
                        _context,
                        player.PlayerId,
                        DamageSourceKind.Player,
                        new Vector2(player.X, player.Y),
                        new Vector2(cast.LockedDirX, cast.LockedDirY),
                        ProjectileLaunchMath.ResolveHumanoidLaunchHeight(player.PlayerId, 0, player.JumpHeight, player.IsCrouching, ActorPresentationScale.Player(player.PlayerId, player.Appearance), player.CrouchRampFactor),
                        cast.ExecuteTick,
                        cast.StartTick,
                        tick,
                        cast.LockedTargetId,
                        cast.Tuning.Range);
                }

                // The cast fires on the first tick at or after ExecuteTick, so a tick that is
                // skipped still executes it later.
                if (tick >= cast.ExecuteTick)
                {
                    if (_data.TryGetSkill(cast.SkillId, out var skill))
                    {
                        // The weapon swap loadout is checked again at execution because equipment
                        // can change during the windup; failing it rejects and cancels the cast
                        // and restores timings.
                        if (skill.EffectType == SkillEffectType.WeaponSwap &&
                            !CanExecuteWeaponSwap(player, cast.TargetWeaponSlot))
                        {
                            RestoreAttackPhaseTimings(player, cast);
                            EmitCastRejected(cast.PlayerId, SkillCastRejectReason.MissingSecondaryWeapon);
                            EmitCastCancelled(cast.PlayerId);
                            _pendingRemoval.Add(kvp.Key);
                            continue;
                        }
                        // The commit tick is recorded before the effect runs, so code inside the
                        // effect reads this tick's value.
                        player.LastAttackCommitTick = tick;
                        ExecuteSkill(player, skill, cast, tick);
                    }
                    // Marked executed even when the skill id no longer resolves, so the entry goes
                    // to the cleanup branch and never fires twice.
                    cast.Executed = true;
                }
            }
            else
            {
                // An executed cast leaves once the attack returns to Steady, or by the time limit:
                // with ExecuteTick 100 at 20 ticks per second it is removed at tick 160.
                if (player.AttackPhase.CurrentPhase == AttackPhase.Steady)
                {
                    RestoreAttackPhaseTimings(player, cast);
                    _pendingRemoval.Add(kvp.Key);
                    continue;
                }

                if (tick >= cast.ExecuteTick +
                    PostExecuteCleanupSeconds * _ticksPerSecond)
                {
                    RestoreAttackPhaseTimings(player, cast);
                    _pendingRemoval.Add(kvp.Key);
                }
            }
        }

        // Removal is applied only after the enumeration has finished.
        for (var i = 0; i < _pendingRemoval.Count; i++)
            _pendingCasts.Remove(_pendingRemoval[i]);
    }

    public void EmitCastCancelled(int playerId)
    {
        // Non-positive player ids produce no event.
        if (playerId <= 0)
            return;

        _damageSystem.EmitSimulationEvent(SimulationEventPayload.SkillCastCancelled(playerId));
    }

    public void EmitCastRejected(int playerId, SkillCastRejectReason reason)
    {
        // No event is sent for a non-positive player id or for the None reason.
        if (playerId <= 0 || reason == SkillCastRejectReason.None)
            return;

        _damageSystem.EmitSimulationEvent(
            SimulationEventPayload.SkillCastRejected(playerId, reason));
    }

    private void UpdateTalonDiveHoming()
    {
        // Steers each plunging player toward the hostile their dive locked onto by writing the
        // plunge steer target every tick, so the dive follows a moving target.
        var activeDives = _effectContext.ActiveDivePlayerIds;
        if (activeDives.Count == 0)
            return;

        _diveHomingRemovalScratch.Clear();
        foreach (var playerId in activeDives)
        {
            var player = _context.GetPlayerIfExists(playerId);
            // A dive that ended, lost its lock or lost its player is dropped, and a player who
            // still exists gets the lock cleared and air control reset to 1.
            if (player is null
                || player.DiveLockTargetId <= 0
                || !player.IsAlive
                || !player.IsPlunging)
            {
                if (player is not null)
                {
                    player.DiveLockTargetId = 0;
                    player.DiveAirControlMultiplier = 1f;
                }
                _diveHomingRemovalScratch.Add(playerId);
                continue;
            }

            // When the locked id no longer resolves to a hostile position, the lock is cleared and
            // the dive leaves the homing set.
            if (!_effectContext.TryGetHostilePosition(player, player.DiveLockTargetId, out var point))
            {
                player.DiveLockTargetId = 0;
                _diveHomingRemovalScratch.Add(playerId);
                continue;
            }

            player.HasPlungeSteerTarget = true;
            player.PlungeSteerTargetX = point.X;
            player.PlungeSteerTargetY = point.Y;
        }
        // Ids are removed after the loop so the collection is not changed while being enumerated.
        foreach (var playerId in _diveHomingRemovalScratch)
            activeDives.Remove(playerId);
    }

    internal bool HasExecutedClassTechniqueSince(
        int playerId,
        int startTick,
        int[] classSkills)
    {
        // True only while the player's cast is still queued, has executed, started at or after
        // startTick, is in classSkills and belongs to the Warrior, Mage or Necromancer discipline;
        // once Update retires the cast this returns false.
        return _pendingCasts.TryGetValue(playerId, out var cast)
            && cast.Executed
            && cast.StartTick >= startTick
            && Array.IndexOf(classSkills, cast.SkillId) >= 0
            && _data.TryGetSkill(cast.SkillId, out var skill)
            && skill.Discipline is
                SkillDiscipline.Warrior or
                SkillDiscipline.Mage or
                SkillDiscipline.Necromancer;
    }

    public SkillCastStateSnapshot BuildSkillCastStateSnapshot(int currentTick)
    {
        // Builds the client view of every cast: queued casts whose EndTick has not passed, then
        // entries appended by supershock, laser channels, enemy skills, areas, devices and
        // ballistic warnings.
        var snapshotEntries = _castSnapshotScratch;
        snapshotEntries.Clear();
        foreach (var kvp in _pendingCasts)
        {
            var cast = kvp.Value;
            if (currentTick > cast.EndTick)
                continue;

            // A queued cast shows as Casting before ExecuteTick and as Impact from that tick up to
            // and including EndTick.
            var visualState = currentTick < cast.ExecuteTick
                ? SkillCastVisualState.Casting
                : SkillCastVisualState.Impact;
            snapshotEntries.Add(new SkillCastStateEntrySnapshot(
                cast.CastId,
                cast.PlayerId,
                cast.TeamId,
                cast.SkillId,
                cast.Theme,
                cast.TargetMode,
                visualState,
                cast.VisualFlags,
                cast.TargetCenterX,
                cast.TargetCenterZ,
                cast.LockedDirX,
                cast.LockedDirY,
                cast.Tuning.Radius,
                cast.SnapshotRange,
                cast.StartTick,
                cast.ExecuteTick,
                cast.EndTick,
                (byte)cast.Tuning.EffectiveRank));
        }

        _supershockSystem.AppendSnapshots(snapshotEntries, currentTick);
        _laserChannelSystem.AppendSnapshots(snapshotEntries, currentTick);
        EnemySkills.AppendSnapshots(snapshotEntries, currentTick);
        _effectContext.Areas.AppendSnapshots(snapshotEntries);
        _effectContext.Devices.AppendSnapshots(snapshotEntries, currentTick);
        _effectContext.ProjectileSystem.AppendBallisticWarnings(snapshotEntries, currentTick);

        // An empty result returns the shared Empty snapshot instead of allocating a new one.
        return snapshotEntries.Count == 0
            ? SkillCastStateSnapshot.Empty
            : new SkillCastStateSnapshot(snapshotEntries.ToArray());
    }

    public BeamPathStateSnapshot BuildBeamPathStateSnapshot()
    {
        // Beam path state comes entirely from the laser channel subsystem.
        return _laserChannelSystem.BuildPathSnapshot();
    }

    public bool TryAssignSkill(PlayerState player, int hotbarSlot, int skillTemplateId, out string error)
    {
        // Checks run in order: player, slot range, clearing with id 0, known skill, not a
        // specialization, active and not enemy-only, unlocked, not in another slot; the first
        // failure sets the error text.
        error = null;
        if (player is null)
        {
            error = "Player missing.";
            return false;
        }

        if (hotbarSlot < 0 || hotbarSlot >= player.SkillLoadout.Slots.Length)
        {
            error = "Invalid hotbar slot.";
            return false;
        }

        // Template id 0 clears the slot without any further check.
        if (skillTemplateId == 0)
        {
            player.SkillLoadout.Slots[hotbarSlot] = 0;
            return true;
        }

        if (!_data.TryGetSkill(skillTemplateId, out var skill))
        {
            error = "Unknown skill.";
            return false;
        }
        if (skill.Kind == SkillKind.Specialization)
        {
            error = "Supershock paths cannot occupy hotbar slots.";
            return false;
        }

        if (skill.EnemyOnly || skill.Kind != SkillKind.Active)
        {
            error = "Passive skills use passive slots.";
            return false;
        }

        if (!player.SkillLoadout.SkillStates.ContainsKey(skillTemplateId))
        {
            error = "Skill is not unlocked.";
            return false;
        }

        // The same skill may not sit in two hotbar slots; assigning it again to the slot it
        // already occupies passes this check.
        for (var i = 0; i < player.SkillLoadout.Slots.Length; i++)
        {
            if (i != hotbarSlot && player.SkillLoadout.Slots[i] == skillTemplateId)
            {
                error = "Skill is already assigned.";
                return false;
            }
        }

        player.SkillLoadout.Slots[hotbarSlot] = skillTemplateId;
        return true;
    }

    public bool TryAssignPassiveSkill(PlayerState player, int passiveSlot, int skillTemplateId, out string error)
    {
        // Mirrors TryAssignSkill for passive slots, with one difference: god mode bypasses the
        // unlocked check.
        error = null;
        if (player is null)
        {
            error = "Player missing.";
            return false;
        }

        if (passiveSlot < 0 || passiveSlot >= player.SkillLoadout.PassiveSlots.Length)
        {
            error = "Invalid passive slot.";
            return false;
        }

        if (skillTemplateId == 0)
        {
            player.SkillLoadout.PassiveSlots[passiveSlot] = 0;
            return true;
        }

        if (!_data.TryGetSkill(skillTemplateId, out var skill))
        {
            error = "Unknown skill.";
            return false;
        }
        if (skill.Kind == SkillKind.Specialization)
        {
            error = "Supershock paths cannot occupy passive slots.";
            return false;
        }

        if (skill.Kind != SkillKind.Passive)
        {
            error = "Active skills use the hotbar.";
            return false;
        }

        // God mode can place a passive the player has not unlocked; ClearLockedPassiveAssignments
        // later removes such entries when god mode is off.
        if (!player.GodModeActive &&
            !player.SkillLoadout.SkillStates.ContainsKey(skillTemplateId))
        {
            error = "Read the matching skill manual first.";
            return false;
        }

        for (var i = 0; i < player.SkillLoadout.PassiveSlots.Length; i++)
        {
            if (i != passiveSlot && player.SkillLoadout.PassiveSlots[i] == skillTemplateId)
            {
                error = "Passive is already assigned.";
                return false;
            }
        }

        player.SkillLoadout.PassiveSlots[passiveSlot] = skillTemplateId;
        return true;
    }

    public void ClearLockedPassiveAssignments(PlayerState player)
    {
        // Empties each passive slot whose skill has no state in the loadout; nothing is changed
        // while god mode is active.
        if (player is null || player.GodModeActive)
            return;

        for (var slot = 0; slot < player.SkillLoadout.PassiveSlots.Length; slot++)
        {
            var skillId = player.SkillLoadout.PassiveSlots[slot];
            if (skillId == 0 || player.SkillLoadout.SkillStates.ContainsKey(skillId))
                continue;
            player.SkillLoadout.PassiveSlots[slot] = 0;
        }
    }

    public bool TryUpgradeSkill(PlayerState player, int skillTemplateId, out string error)
    {
        // Spends Training Points to raise a skill; specializations go by whole ranks at a flat
        // cost, and other skills gain mastery points.
        error = null;
        if (player is null)
        {
            error = "Player missing.";
            return false;
        }

        if (player.GodModeActive)
        {
            error = "Training is disabled in God Mode.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(player.Progression.ClassId))
        {
            error = "Choose a class before training.";
            return false;
        }

        if (!_data.TryGetSkill(skillTemplateId, out var skill) || skill.EnemyOnly)
        {
            error = "Unknown skill.";
            return false;
        }

        // Specialization ranks run 0 to 4 and each step costs 10 points; going from rank 2 to 3
        // sets mastery to the rank-3 threshold and deducts 10.
        if (skill.Kind == SkillKind.Specialization)
        {
            var existed = player.SkillLoadout.SkillStates.TryGetValue(
                skillTemplateId,
                out var existingState);
            // A missing state counts as rank 0; a stored level outside 0..4 is clamped before the
            // maximum-rank check.
            var currentRank = existed ? Math.Clamp(existingState.Level, 0, 4) : 0;
            if (currentRank >= 4)
            {
                error = $"{skill.Name} is already at maximum rank.";
                return false;
            }
            if (player.Progression.SkillPoints < 10)
            {
                error = "Training this path requires 10 Training Points.";
                return false;
            }
            var targetRank = currentRank + 1;
            existingState.MasteryPoints = SkillProgressionCurve.GetMasteryThreshold(targetRank);
            player.SkillLoadout.SetState(skillTemplateId, existingState);
            player.Progression.SkillPoints -= 10;
            return true;
        }

        if (player.Progression.SkillPoints <= 0)
        {
            error = "No Training Points.";
            return false;
        }

        var hasState = player.SkillLoadout.SkillStates.TryGetValue(skillTemplateId, out var state);
        // Passives need an existing state, created by reading the matching manual; an active skill
        // gets its state created on its first training.
        if (skill.Kind == SkillKind.Passive && !hasState)
        {
            error = "Read the matching skill manual first.";
            return false;
        }
        if (!hasState)
            state = player.SkillLoadout.GetOrCreateState(skillTemplateId);

        if (state.MasteryPoints >= 100)
        {
            error = "Skill is already at maximum Mastery.";
            return false;
        }

        // Spends up to 10 points, limited by points held and mastery left below 100; with mastery
        // 95 and 7 points it spends 5, reaching 100 with 2 points left.
        var spend = Math.Min(10,
            Math.Min(player.Progression.SkillPoints,
            100 - state.MasteryPoints));
        state.MasteryPoints += spend;
        player.SkillLoadout.SetState(skillTemplateId, state);
        player.Progression.SkillPoints -= spend;

        // Training the aura that is currently active recalculates stats at once, so the new
        // mastery applies without waiting for the next aura refresh.
        if (player.AuraActive && player.ActiveAuraSkillId == skillTemplateId)
            _statsSystem.RecalculatePlayerStats(player, _context.CurrentTick);
        return true;
    }

    public bool TryCastSkill(PlayerState player, int hotbarSlot, float targetX, float targetY, int currentTick, out string error)
    {
        // Convenience overload that drops the reject reason.
        return TryCastSkill(player, hotbarSlot, targetX, targetY, currentTick, out error, out _);
    }

    public bool TryCastSupershockTransition(
        PlayerState player,
        int hotbarSlot,
        bool releaseRequested,
        float targetX,
        float targetY,
        int currentTick,
        out string error)
    {
        error = null;
        // Validates a supershock press or release before the normal cast path handles it.
        if (player is null || hotbarSlot < 0 ||
            hotbarSlot >= player.SkillLoadout.Slots.Length)
        {
            error = "Player or hotbar slot is unavailable.";
            return false;
        }
        var skillId = player.SkillLoadout.Slots[hotbarSlot];
        if (!_data.TryGetSkill(skillId, out var skill) ||
            skill.EffectType != SkillEffectType.Supershock)
        {
            error = "Supershock is not assigned to that slot.";
            return false;
        }
        // A release must arrive while charging and a press while not charging; any mismatch is
        // rejected with a message matching the request.
        if (releaseRequested != player.SupershockCharge.IsChanneling)
        {
            error = releaseRequested
                ? "Supershock is not currently charging."
                : "Supershock is already charging.";
            return false;
        }
        // TryCastSkill then tells start from release through the prepared cast's release flag.
        return TryCastSkill(player, hotbarSlot, targetX, targetY, currentTick, out error);
    }

    /// <summary>
    /// Side-effect-free prediction of a hotbar cast.
    /// </summary>
    public SkillActionReadout EvaluateCast(
        PlayerState player,
        int hotbarSlot,
        int currentTick,
        float? targetX = null,
        float? targetY = null)
    {
        // Predicts hotbar readiness and cost for display. A target counts as given only when both
        // coordinates are finite; without one the player's own position is used and the
        // continuation argument is false.
        ArgumentNullException.ThrowIfNull(player);

        var continuation = targetX.HasValue
            && targetY.HasValue
            && float.IsFinite(targetX.Value)
            && float.IsFinite(targetY.Value);
        var ready = TryPrepareSkillCast(player, hotbarSlot,
            continuation ? targetX.Value : player.X,
            continuation ? targetY.Value : player.Y,
            currentTick, false, out var prepared, out var reason,
            out var rejectReason, continuation);
        // The skill id is read separately, because a failed preparation still needs to report the
        // slot's skill; an out-of-range slot reads as id 0.
        var skillId = hotbarSlot >= 0 && hotbarSlot < player.SkillLoadout.Slots.Length
            ? player.SkillLoadout.Slots[hotbarSlot]
            : 0;

        // An unknown or empty slot yields a Blocked readout carrying the preparation's reason and
        // no cost or cooldown data.
        if (!_data.TryGetSkill(skillId, out var skill))
        {
            return new SkillActionReadout(
                currentTick, hotbarSlot, skillId,
                ActionReadiness.Blocked, reason,
                null, null, null, null, null, null, null);
        }
        // A ready release of a non-channel skill must also pass the supershock release check,
        // which can replace the reason.
        if (ready && prepared.IsRelease && skill.Channel is null)
            ready = _supershockSystem.CanRelease(player, hotbarSlot, out reason);
        player.SkillLoadout.SkillStates.TryGetValue(skillId, out var state);
        // Tuning is resolved the way a fresh cast would be, in the player's current execution
        // form; Basic form gets no status tier bonus.
        var form = DeviceChargePolicy.ExecutionForm(player);
        skill = SkillBasicFormDefinition.Resolve(skill, form);
        var tuning = ResolvedSkillCastTuning.Resolve(
            skill,
            DeviceChargePolicy.EffectiveRank(player, state.Level),
            player.GodModeActive,
            player.Progression.ClassId,
            player.StaffRole >= (byte)BrileTec.Shared.Identity.StaffRole.Admin,
            form == SkillExecutionForm.Basic
                ? 0
                : _statsSystem.ResolveStatusTierBonus(
                    player, StatusFamilyCatalog.Resolve(skill.StatusEffect)))
            with
        { ExecutionForm = form };
        // The cooldown and range shown follow the cast that would actually happen: prepared tuning
        // for a ready fresh cast, the active beam's tuning when releasing the beam in this slot,
        // or storm link recast tuning.
        var isRelease = prepared.IsRelease;
        var continuationTuning = tuning;
        if (ready && !isRelease)
            continuationTuning = prepared.Tuning;
        if (isRelease &&
            player.LaserChannel is { IsActive: true } continuedBeam &&
            continuedBeam.Slot == hotbarSlot)
            continuationTuning = continuedBeam.Tuning;
        var isStormContinuation = ready &&
            prepared.StormLinkCastMode == StormLinkCastMode.Recast;
        if (isStormContinuation &&
            _stormLinkSystem.TryGetRecastTuning(player, skill, currentTick, out var stormTuning))
            continuationTuning = stormTuning;
        // God mode and releases cost nothing; otherwise supply is how many casts current Energy
        // covers, e.g. 45 Energy at cost 20 gives 2.
        var cost = player.GodModeActive || isRelease ? 0f : ResolveResourceCost(player, skill);
        var costFree = cost <= 0f;
        var supply = costFree
            ? (int?)null
            : (int)Math.Clamp(Math.Floor(player.Resources.Energy / cost), 0d, int.MaxValue);
        // A ready non-self skill with no target supplied reports TargetRequired instead of Ready,
        // with its own message.
        var targetPending = ready &&
            !isRelease &&
            skill.TargetMode != SkillTargetMode.Self &&
            !continuation;

        return new SkillActionReadout(
            currentTick,
            hotbarSlot,
            skillId,
            !ready ? ActionReadiness.Blocked :
                targetPending ? ActionReadiness.TargetRequired : ActionReadiness.Ready,
            targetPending
                ? "A target point or direction is required."
                : reason,
            cost,
            supply,
            costFree,
            isRelease || isStormContinuation ? currentTick : state.CooldownUntilTick,
            isRelease || isStormContinuation
                ? 0
                : _effectContext.SecondsToTicks(continuationTuning.CooldownSeconds),
            continuationTuning.Range,
            skill.TargetMode);
    }

    private static SkillBlockers ResolveSkillBlockers(
        PlayerState player,
        SkillDefinition skill,
        BrileTec.Simulation.Skills.SkillRuntimeState state,
        float cost,
        int tick,
        bool continuation)
    {
        // God mode and continuations are never blocked; otherwise every failing condition adds its
        // own flag, so several can be reported together.
        if (player.GodModeActive || continuation)
            return SkillBlockers.None;
        var blockers = SkillBlockers.None;
        // A skill the device policy disallows reports Thread when the player has a loom and Loom
        // when not.
        if (!DeviceChargePolicy.CanUse(skill, player))
            blockers |= DeviceChargePolicy.HasLoom(player)
                ? SkillBlockers.Thread
                : SkillBlockers.Loom;
        if (state.CooldownUntilTick > tick)
            blockers |= SkillBlockers.Cooldown;
        if (player.Resources.Energy < cost)
            blockers |= SkillBlockers.Resource;
        // ManaLock applies only in Basic form, to a skill with mana cost and no energy cost, while
        // ManaBlockSeconds is positive, which TryCastSkill sets to 1 after an energy skill.
        if (DeviceChargePolicy.ExecutionForm(player) == SkillExecutionForm.Basic &&
            skill.EnergyCost <= 0f && skill.ManaCost > 0f &&
            player.Resources.ManaBlockSeconds > 0f)
            blockers |= SkillBlockers.ManaLock;
        return blockers;
    }

    /// <summary>
    /// Energy cost is a percentage of maximum Energy, so EnergyCost 25 with MaxEnergy 200 costs 50;
    /// skills without energy cost use ManaCost as a flat amount.
    /// </summary>
    private static float ResolveResourceCost(PlayerState player, SkillDefinition skill) =>
        skill.EnergyCost > 0f
            ? player.Resources.MaxEnergy * (skill.EnergyCost / 100f)
            : skill.ManaCost;

    public bool TryCastSkill(
        PlayerState player,
        int hotbarSlot,
        float targetX,
        float targetY,
        int currentTick,
        out string error,
        out SkillCastRejectReason rejectReason)
    {
        // Preparation does all validation; when it fails, nothing on the player has been changed
        // yet by this method.
        if (!TryPrepareSkillCast(
                player,
                hotbarSlot,
                targetX,
                targetY,
                currentTick,
                true,
                out var prepared,
                out error,
                out rejectReason,
                true))
            return false;

        // A release either marks the running beam released, which leaves the channel subsystem to
        // end it, or goes to the supershock release.
        if (prepared.IsRelease)
        {
            if (prepared.Skill.Channel is not null && player.LaserChannel is { } releasedBeam)
            {
                releasedBeam.Released = true;
                return true;
            }
            return _supershockSystem.TryRelease(
                player, hotbarSlot, currentTick, out error);
        }
        // Any running channel ends before a new cast begins.
        LaserChannelSystem.End(player, currentTick);

        var skill = prepared.Skill;
        var skillId = skill.Id;
        var state = prepared.State;
        var tuning = prepared.Tuning;
        var continuationTuning = prepared.ContinuationTuning;
        var cost = prepared.Cost;
        var energySkill = prepared.EnergySkill;
        var godMode = prepared.GodMode;
        var resources = player.Resources;
        var lockedTargetPoint = prepared.LockedTargetPoint;
        var talonDiveTargetId = prepared.TalonDiveTargetId;
        var stormLinkCastMode = prepared.StormLinkCastMode;
        var targetWeaponSlot = prepared.TargetWeaponSlot;
        // Shadow ambush is consumed only by casts that are not storm recasts; a multiplier above 1
        // scales Power.
        if (stormLinkCastMode != StormLinkCastMode.Recast)
        {
            var ambushMultiplier = _passives.ConsumeShadowAmbush(
                player, skill, currentTick);
            if (ambushMultiplier > 1f)
                tuning = tuning with
                {
                    Power = tuning.Power * ambushMultiplier
                };
        }
        // The recast is committed before any resources are charged, so an expired recast returns
        // false having spent nothing.
        if (stormLinkCastMode == StormLinkCastMode.Recast &&
            !_stormLinkSystem.TryCommitRecast(player, skill, currentTick, out tuning))
        {
            error = "Storm Link recast expired.";
            return false;
        }
        if (stormLinkCastMode == StormLinkCastMode.Recast)
            continuationTuning = tuning;

        // God mode refills both pools instead of charging.
        if (godMode)
        {
            resources.Mana = resources.MaxMana;
            resources.Energy = resources.MaxEnergy;
        }
        else
        {
            // Cost is taken from Energy, floored at 0; energy skills also set a 1-second mana
            // block, which ResolveSkillBlockers reads as ManaLock.
            resources.Energy = MathF.Max(0f, resources.Energy - cost);
            if (energySkill)
                resources.ManaBlockSeconds = 1f;
        }

        // The edited resources are written back to the player, and any bow frame from an earlier
        // cast is dropped.
        player.Resources = resources;
        player.LastBowFrame = null;
        // Cooldown starts at cast time, not execution; at tick 1000 with 50 cooldown ticks the
        // skill is ready at 1050. Storm recasts and channels skip this step.
        if (stormLinkCastMode != StormLinkCastMode.Recast &&
            skill.Channel is null)
        {
            var cooldownTicks = _effectContext.SecondsToTicks(tuning.CooldownSeconds);
            state.CooldownUntilTick = currentTick + cooldownTicks;
            player.SkillLoadout.SetState(skillId, state);
        }

        // Channel skills start their beam and return without a queued cast, so Update never
        // executes them.
        if (skill.Channel is not null)
        {
            _laserChannelSystem.Start(
                player,
                skill,
                tuning,
                hotbarSlot,
                AllocateCastId(),
                currentTick,
                ResolveTargetDirection(player, skill, targetX, targetY));
            // Channels spend a device charge only in Woven form.
            if (tuning.ExecutionForm == SkillExecutionForm.Woven)
                SpendDeviceCharge(player, currentTick);
            return true;
        }
        // Supershock starts its charge in its own subsystem; the device charge is spent only when
        // the start succeeds.
        if (skill.EffectType == SkillEffectType.Supershock)
        {
            var startedSupershock = _supershockSystem.TryStart(
                player, skill, hotbarSlot, AllocateCastId(), currentTick,
                out error);
            if (startedSupershock)
                SpendDeviceCharge(player, currentTick);
            return startedSupershock;
        }

        // Attack timings are taken before they are overwritten, so the queued cast can put them
        // back later.
        var attackState = player.AttackPhase;
        var prepareTicks = _effectContext.SecondsToTicks(skill.CastTimeSeconds);
        // An instant skill winds up for the shorter of windup and strike, at least 1 tick; windup
        // 8 and strike 3 give 3. Recovery shortens the same way.
        if (prepareTicks <= 0)
            prepareTicks = ResolveMinimalInstantPrepareTicks(attackState);
        var recoveryTicks = skill.CastTimeSeconds > 0f
            ? Math.Max(1, attackState.RecoveryTicks)
            : ResolveMinimalInstantRecoveryTicks(attackState);
        var strikeTicks = Math.Max(1, attackState.StrikeTicks);
        var direction = ResolveTargetDirection(player, skill, targetX, targetY);
        // Only non-channel lasers search for a line target; every other skill gets entity 0 and
        // its range as the projected distance.
        var lineHit = ResolveLineHit(player, skill, direction, tuning.Range);
        // Talon dive locks the target chosen in preparation; other skills lock whatever the line
        // search hit.
        var lockedTargetId = skill.EffectType == SkillEffectType.TalonDive
            ? talonDiveTargetId
            : lineHit.EntityId;
        var animationPreset = ResolveAnimationPreset(skill, player);
        // Facing is set from the cast direction with Atan2(x, y), so direction (0, 1) gives yaw 0.
        player.LastAttackDirX = direction.X;
        player.LastAttackDirY = direction.Y;
        player.FacingYaw = MathF.Atan2(direction.X, direction.Y);

        // The player's attack phase is restarted with the skill's timings and preset; Update
        // restores the saved timings when the cast leaves the queue.
        var updatedAttackState = player.AttackPhase;
        updatedAttackState.WindupTicks = prepareTicks;
        updatedAttackState.StrikeTicks = strikeTicks;
        updatedAttackState.RecoveryTicks = recoveryTicks;
        updatedAttackState.BeginAttack(
            currentTick,
            new Vector3(direction.X, 0f, direction.Y),
            lockedTargetId,
            animationPreset,
            AttackStyleId.Slash);
        updatedAttackState.SuppressMeleeStrike = true;
        player.AttackPhase = updatedAttackState;

        // Execution lands after the windup; the end tick adds the larger of recovery and 0.30
        // seconds, e.g. tick 1000 with windup 3 and recovery 10 gives execute 1003 and end 1013 at
        // 20 ticks per second.
        var executeTick = currentTick + prepareTicks;
        var endTick = executeTick +
                      Math.Max(_effectContext.SecondsToTicks(0.30f), recoveryTicks);
        // ResolveVisualFlags adds Area for area skills (the wire flags are one byte, all used).
        // The device flag is added on top.
        var category = SkillClassification.Classify(skill);
        var visualFlags = ResolveVisualFlags(skill, category);
        if (tuning.ExecutionForm == SkillExecutionForm.Basic)
            visualFlags |= SkillCastVisualFlags.BasicForm;
        // Writing by player id replaces any earlier queued cast of this player.
        _pendingCasts[player.PlayerId] = new PendingSkillCast
        {
            CastId = AllocateCastId(),
            PlayerId = player.PlayerId,
            SkillId = skillId,
            TeamId = player.TeamId,
            TargetX = targetX,
            TargetY = targetY,
            TargetCenterX = lockedTargetPoint.X,
            TargetCenterZ = lockedTargetPoint.Z,
            LockedDirX = direction.X,
            LockedDirY = direction.Y,
            LockedTargetId = lockedTargetId,
            StartTick = currentTick,
            ExecuteTick = executeTick,
            EndTick = endTick,
            Tuning = tuning,
            ContinuationTuning = continuationTuning,
            SnapshotRange = skill.EffectType == SkillEffectType.Laser
                ? lineHit.ProjectedDistance
                : skill.EffectType == SkillEffectType.Blink
                    ? Vector2.Distance(new Vector2(player.X, player.Y),
                        new Vector2(lockedTargetPoint.X, lockedTargetPoint.Z))
                    : tuning.Range,
            Theme = ContentVisualTags.ResolveSkillTheme(skill.VisualTheme, skill.DamageType),
            TargetMode = skill.TargetMode,
            VisualFlags = visualFlags,
            OriginalWindupTicks = attackState.WindupTicks,
            OriginalStrikeTicks = attackState.StrikeTicks,
            OriginalRecoveryTicks = attackState.RecoveryTicks,
            TargetWeaponSlot = targetWeaponSlot,
            AnimationPreset = animationPreset
        };
        // Woven-form casts spend a charge only when the policy requests it for this skill state.
        if (tuning.ExecutionForm == SkillExecutionForm.Woven &&
            DeviceChargePolicy.ShouldSpend(skill, state))
            SpendDeviceCharge(player, currentTick);

        return true;
    }

    private void SpendDeviceCharge(PlayerState player, int currentTick)
    {
        // Stats are recalculated only when a charge was actually spent and an aura is active.
        if (DeviceChargePolicy.Spend(player) && player.AuraActive)
            _statsSystem.RecalculatePlayerStats(player, currentTick);
    }

    private void ExecuteSkill(
        PlayerState player,
        SkillDefinition skill,
        PendingSkillCast cast,
        int currentTick)
    {
        // Runs the registered effect for a cast whose execute tick arrived; an effect type with no
        // handler does nothing.
        if (!_effects.TryGetValue(skill.EffectType, out var effect))
            return;

        var castInfo = new SkillCastInfo(
            cast.TargetCenterX,
            cast.TargetCenterZ,
            cast.LockedDirX,
            cast.LockedDirY,
            cast.LockedTargetId,
            cast.Tuning,
            cast.ContinuationTuning,
            cast.AnimationPreset,
            cast.TargetWeaponSlot);

        // The skill is resolved into the form stored at cast time, so execution matches the form
        // that was charged even if the player's form has since changed.
        skill = SkillBasicFormDefinition.Resolve(
            skill, cast.Tuning.ExecutionForm);
        effect.Execute(player, skill, castInfo, currentTick, _effectContext);
        // Damaging active Assassin skills outside Basic form report an impact point to the passive
        // runtime.
        if (cast.Tuning.ExecutionForm != SkillExecutionForm.Basic &&
            !skill.EnemyOnly &&
            skill.Kind == SkillKind.Active &&
            skill.Discipline == SkillDiscipline.Assassin &&
            skill.Damage > 0f)
        {
            var impact = ResolvePassiveImpactPoint(player, skill, cast);
            _passives.RecordDamagingSkill(
                player, skill, impact.X, impact.Y, currentTick);
        }
    }

    public StormLinkStateSnapshot BuildStormLinkStateSnapshot()
    {
        // Storm link, meteor rain and passive slot snapshots come straight from their runtimes.
        return _stormLinkSystem.BuildSnapshot();
    }

    public MeteorRainStateSnapshot BuildMeteorRainStateSnapshot()
    {
        return _meteorRainSystem.BuildSnapshot();
    }

    public PassiveSkillSlotSnapshot BuildPassiveSkillSlotSnapshot(
        PlayerState player,
        int slot,
        int currentTick)
    {
        return _passives.BuildSlotSnapshot(player, slot, currentTick);
    }

    public void ClearTransientState(PlayerState player)
    {
        // Removes one player's queued cast, restoring timings and sending a cancel if it had not
        // fired, then clears that player's storm link, meteor rain, supershock, channel, passive,
        // seismic and dive state.
        ArgumentNullException.ThrowIfNull(player);
        if (_pendingCasts.Remove(player.PlayerId, out var pendingCast))
        {
            RestoreAttackPhaseTimings(player, pendingCast);
            if (!pendingCast.Executed)
                EmitCastCancelled(player.PlayerId);
        }
        _stormLinkSystem.Clear(player.PlayerId);
        _meteorRainSystem.Clear(player.PlayerId);
        _supershockSystem.Cancel(player);
        LaserChannelSystem.End(player, _context.CurrentTick);
        player.LaserChannel = null;
        _passives.ClearTransientState(player.PlayerId);
        player.SeismicCharge = default;
        player.DiveLockTargetId = 0;
        player.DiveAirControlMultiplier = 1f;
        _effectContext.ActiveDivePlayerIds.Remove(player.PlayerId);
    }

    public void ClearTransientState()
    {
        // Resets every runtime, the queue and all players' channels without restoring attack
        // timings or sending cancel events.
        EnemySkills.Clear();
        _effectContext.Areas.Clear();
        _effectContext.Devices.Clear();
        _effectContext.DamageSystem.ClearSupportParticipation();
        _pendingCasts.Clear();
        _pendingRemoval.Clear();
        _stormLinkSystem.Clear();
        _meteorRainSystem.Clear();
        _supershockSystem.Clear();
        _context.ReadPlayers(_playerReadBuffer);
        foreach (var player in _playerReadBuffer)
            player.LaserChannel = null;
        _summonSystem.Clear();
        _passives.Clear();
        _effectContext.ActiveDivePlayerIds.Clear();
    }

    internal void WriteAreaState(System.IO.BinaryWriter writer)
    {
        // Area state is written before laser channel state, and any reader must use the same
        // order.
        _effectContext.Areas.WriteState(writer);
        _laserChannelSystem.WriteState(writer);
    }

    public bool UpdateChannelAim(
        PlayerState player, float directionX, float directionZ, int tick) =>
        LaserChannelSystem.Aim(player, directionX, directionZ, tick);

    private int AllocateCastId()
    {
        // Ids count up from 1 and wrap back to 1 on reaching int.MaxValue, so 0, which means no
        // cast, is never handed out.
        if (_nextCastId == int.MaxValue)
            _nextCastId = 1;
        return _nextCastId++;
    }

    private static SkillCastVisualFlags ResolveVisualFlags(
        SkillDefinition skill,
        SkillCategory category)
    {
        // Area-category skills are the only ones flagged here; TryCastSkill adds the Basic form
        // flag on top.
        var flags = SkillCastVisualFlags.None;
        if (category == SkillCategory.Area)
            flags |= SkillCastVisualFlags.Area;
        return flags;
    }

    /// <summary>
    /// Re-applies active aura stat effects on a fixed interval.
    /// </summary>
    private void RefreshActiveAuraStatusEffects(int currentTick)
    {
        // Check every 25 ticks.
        if (currentTick % AuraEffectRefreshIntervalTicks != 0)
            return;

        // Tuning here is resolved without the status tier bonus and staff arguments the cast path
        // passes; players who are dead, have no aura, hold a non-aura skill or cannot use the
        // device are skipped.
        _context.ReadPlayers(_playerReadBuffer);
        foreach (var player in _playerReadBuffer)
        {
            if (!player.IsAlive || !player.AuraActive ||
                player.ActiveAuraSkillId <= 0)
                continue;

            if (!_data.TryGetSkill(player.ActiveAuraSkillId, out var skill))
                continue;

            if (skill.EffectType != SkillEffectType.Aura)
                continue;

            if (!DeviceChargePolicy.CanUse(skill, player))
                continue;
            var form = DeviceChargePolicy.ExecutionForm(player);
            skill = SkillBasicFormDefinition.Resolve(skill, form);

            var tuning = ResolvedSkillCastTuning.Resolve(
                skill,
                DeviceChargePolicy.EffectiveRank(player,
                    player.SkillLoadout.GetSkillLevel(skill.Id)),
                player.GodModeActive,
                player.Progression.ClassId) with
            { ExecutionForm = form };
            _effectContext.ApplyAuraStatusEffect(player, skill, tuning, currentTick);
        }
    }

    private bool MeetsWeaponRequirement(
        PlayerState player,
        SkillWeaponRequirement requirement)
    {
        // With no requirement it returns true; otherwise an active weapon template is needed, and
        // any requirement value not listed returns false.
        if (requirement == SkillWeaponRequirement.None)
            return true;
        if (!PlayerMeleeLoadout.TryResolveActiveWeapon(
            player, _context.ItemTemplates,
            out var template, out _) || template is null)
            return false;
        // Melee needs a non-ranged stance and a weapon that is neither None nor Bow; Ranged needs
        // ranged stance and a Bow.
        return requirement switch
        {
            SkillWeaponRequirement.Melee =>
                player.WeaponStance != WeaponStance.Ranged &&
                template.WeaponType is not (WeaponType.None or WeaponType.Bow),
            SkillWeaponRequirement.Ranged =>
                player.WeaponStance == WeaponStance.Ranged &&
                template.WeaponType == WeaponType.Bow,
            _ => false
        };
    }

    private static Vector2 ResolvePassiveImpactPoint(
        PlayerState player,
        SkillDefinition skill,
        PendingSkillCast cast)
    {
        // Direction skills project along the locked direction by the snapshot range: player (10,
        // 5), direction (1, 0), range 8 gives (18, 5). Others use the locked target center.
        if (skill.TargetMode == SkillTargetMode.Direction)
        {
            var rangeDistance = MathF.Max(0f, cast.SnapshotRange);
            return new Vector2(
                player.X + cast.LockedDirX * rangeDistance,
                player.Y + cast.LockedDirY * rangeDistance);
        }
        return new Vector2(cast.TargetCenterX, cast.TargetCenterZ);
    }

    private bool CanExecuteWeaponSwap(
        PlayerState player,
        EquipmentSlot targetWeaponSlot)
    {
        var equipment = player.EquipmentState;
        var mainHandTemplateId =
            equipment.GetSlot(EquipmentSlot.Weapon).TemplateId;
        var offHandTemplateId =
            equipment.GetSlot(EquipmentSlot.Offhand).TemplateId;
        // The main and off hand must form the required swap loadout; a swap to the off hand also
        // needs that item to be a valid secondary.
        if (!WeaponSwapLoadoutRules.HasRequiredLoadout(
                _context.ItemTemplates,
                mainHandTemplateId,
                offHandTemplateId))
            return false;
        return targetWeaponSlot != EquipmentSlot.Offhand ||
               WeaponSwapLoadoutRules.IsValidSecondary(
                   _context.ItemTemplates, offHandTemplateId);
    }

    private static Vector3 ResolveTargetPoint(PlayerState player, float targetX, float targetY, float range)
    {
        var origin = new Vector2(player.X, player.Y);
        var offset = new Vector2(targetX, targetY) - origin;

        // Non-finite offsets, targets within 0.01 units of the player, or a non-positive range
        // return the player's own position.
        if (!float.IsFinite(offset.X) || !float.IsFinite(offset.Y) || offset.LengthSquared() <= 0.0001f || range <= 0f)
            return new Vector3(origin.X, 0f, origin.Y);

        // Far targets are pulled back onto the range circle: from (0, 0) toward (6, 8) with range
        // 5, distance 10 scales by 0.5 to (3, 0, 4), with Y stored in Z.
        var distance = offset.Length();
        if (distance > range)
            offset *= range / distance;

        var clamped = origin + offset;
        return new Vector3(clamped.X, 0f, clamped.Y);
    }

    internal static Vector2 ResolveTargetDirection(
        PlayerState player,
        SkillDefinition skill,
        float targetX,
        float targetY)
    {
        // Falls back from the aimed direction to the last attack direction and then to (0, 1), so
        // the result is always a unit vector.
        var origin = new Vector2(player.X, player.Y);
        var target = new Vector2(targetX, targetY);
        var delta = target - origin;
        if (!IsUsableDirection(delta))
            delta = new Vector2(player.LastAttackDirX, player.LastAttackDirY);
        if (!IsUsableDirection(delta))
            delta = new Vector2(0f, 1f);

        return Vector2.Normalize(delta);
    }

    private static bool IsUsableDirection(Vector2 direction)
    {
        // A squared length of 0.0001 means anything shorter than 0.01 units counts as no
        // direction.
        return float.IsFinite(direction.X)
               && float.IsFinite(direction.Y)
               && direction.LengthSquared() >= 0.0001f;
    }

    private LineHitResult ResolveLineHit(
        PlayerState player,
        SkillDefinition skill,
        Vector2 direction,
        float range)
    {
        // Channeled lasers and non-lasers return entity 0; the line search uses a range of at
        // least 1 and the fixed laser width.
        if (skill.EffectType != SkillEffectType.Laser ||
            skill.Channel is not null)
            return new LineHitResult(0, MathF.Max(0f, range));

        return _effectContext.FindLineTarget(
            player,
            direction,
            MathF.Max(1f, range),
            LaserWidth);
    }

    private static CombatAnimationPreset ResolveAnimationPreset(SkillDefinition skill, PlayerState player)
    {
        // An explicit preset on the skill wins; an arrow drawn from a ranged bow uses Channel
        // instead of BowDraw.
        if (skill.AnimationPreset.HasValue)
            return skill.AnimationPreset.Value;

        if (skill.EffectType == SkillEffectType.Arrow && IsBowDrawPresentationEligible(player))
            return CombatAnimationPreset.Channel;

        return skill.EffectType switch
        {
            SkillEffectType.Explosion => CombatAnimationPreset.Cast,
            SkillEffectType.Arrow => CombatAnimationPreset.BowDraw,
            SkillEffectType.Laser => CombatAnimationPreset.Channel,
            SkillEffectType.Speed => CombatAnimationPreset.BowDraw,
            SkillEffectType.Aura => CombatAnimationPreset.Channel,
            SkillEffectType.WeaponSwap => CombatAnimationPreset.BowDraw,
            SkillEffectType.Taunt => CombatAnimationPreset.Channel,
            _ => CombatAnimationPreset.Attack,
        };
    }

    /// <summary>
    /// Ranged stance with a Bow <see cref="ItemTemplate.WeaponType"/>.
    /// </summary>
    internal static bool IsBowDrawPresentationEligible(PlayerState? player)
    {
        // Requires ranged stance and an active weapon template of type Bow, resolved here without
        // an item database.
        if (player is null || player.WeaponStance != WeaponStance.Ranged)
            return false;
        if (!PlayerMeleeLoadout.TryResolveActiveWeapon(player, itemDb: null, out var template, out _))
            return false;
        return template is not null && template.WeaponType == WeaponType.Bow;
    }

    private static int ResolveMinimalInstantPrepareTicks(AttackStateComponent phase)
    {
        // Both helpers return at least 1 tick and never more than the strike ticks (or 1 when
        // strike is 0).
        return Math.Max(1, Math.Min(phase.WindupTicks, Math.Max(1, phase.StrikeTicks)));
    }

    private static int ResolveMinimalInstantRecoveryTicks(AttackStateComponent phase)
    {
        return Math.Max(1, Math.Min(phase.RecoveryTicks, Math.Max(1, phase.StrikeTicks)));
    }

    private static void RestoreAttackPhaseTimings(PlayerState player, PendingSkillCast cast)
    {
        // Puts back the windup, strike and recovery captured when the cast was queued.
        var attackPhase = player.AttackPhase;
        attackPhase.WindupTicks = cast.OriginalWindupTicks;
        attackPhase.StrikeTicks = cast.OriginalStrikeTicks;
        attackPhase.RecoveryTicks = cast.OriginalRecoveryTicks;
        player.AttackPhase = attackPhase;
    }

    /// <summary>
    /// Queued cast data fixed at cast time; only Executed changes afterwards, which moves the entry
    /// from the firing branch to the cleanup branch in Update.
    /// </summary>
    private sealed class PendingSkillCast
    {
        public int CastId { get; init; }
        public int PlayerId { get; init; }
        public int SkillId { get; init; }
        public int TeamId { get; init; }
        public float TargetX { get; init; }
        public float TargetY { get; init; }
        public float TargetCenterX { get; init; }
        public float TargetCenterZ { get; init; }
        public float LockedDirX { get; init; }
        public float LockedDirY { get; init; }
        public int LockedTargetId { get; init; }
        public int StartTick { get; init; }
        public int ExecuteTick { get; init; }
        public int EndTick { get; init; }
        public ResolvedSkillCastTuning Tuning { get; init; }
        public ResolvedSkillCastTuning ContinuationTuning { get; init; }
        public float SnapshotRange { get; init; }
        public SkillVisualTheme Theme { get; init; }
        public SkillTargetMode TargetMode { get; init; }
        public SkillCastVisualFlags VisualFlags { get; init; }
        /// <summary>
        /// Attack timings from before the cast overwrote them, restored when the cast leaves the
        /// queue.
        /// </summary>
        public int OriginalWindupTicks { get; init; }
        public int OriginalStrikeTicks { get; init; }
        public int OriginalRecoveryTicks { get; init; }
        public EquipmentSlot TargetWeaponSlot { get; init; }
        public CombatAnimationPreset AnimationPreset { get; init; }
        public bool Executed { get; set; }
    }

    /// <summary>
    /// Result of cast preparation carried into TryCastSkill; IsRelease marks a channel or
    /// supershock release, which skips charging and queuing.
    /// </summary>
    private readonly record struct PreparedSkillCast(
        SkillDefinition Skill,
        BrileTec.Simulation.Skills.SkillRuntimeState State,
        ResolvedSkillCastTuning Tuning,
        ResolvedSkillCastTuning ContinuationTuning,
        float Cost,
        bool EnergySkill,
        bool GodMode,
        Vector3 LockedTargetPoint,
        int TalonDiveTargetId,
        StormLinkCastMode StormLinkCastMode,
        EquipmentSlot TargetWeaponSlot,
        bool IsRelease = false);
}
