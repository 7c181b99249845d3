/*
 * Runs player active skills on the simulation tick. Each cast waits in a pending table keyed by
 * player id until its execute tick, then goes to the effect object registered for its effect type,
 * together with a shared effect context. Update first advances the owned subsystems (enemy skills,
 * areas, storm links, meteor rain, supershock, summons, passives), refreshes auras and steers
 * dives. It then walks the pending casts to execute, cancel or retire them, restoring the
 * attack-phase timings each cast saved. The class also validates hotbar and passive assignment and
 * training, builds client cast snapshots, and clears transient state; the attack system is
 * attached after construction through SetAttackSystem.
 */
using System.Numerics;
using System.IO;
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Skills;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.Networking;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Skills.Effects;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// Authoritative active-skill runtime.
/// Active skills use the same cast windup as combat attacks and enter recovery on cast.
/// </summary>
public sealed class SkillSystem
{
    private readonly SimulationContext _context;
    private readonly GameDataCatalog _data;
    private readonly DamageSystem _damageSystem;
    private readonly StatsSystem _statsSystem;
    /// <summary>
    /// Converts PostExecuteCleanupSeconds into ticks; the constructor clamps it to at least 1, so
    /// the cleanup deadline is always later than the execute tick.
    /// </summary>
    private readonly int _ticksPerSecond;
    private readonly SkillEffectContext _effectContext;
    private readonly StormLinkSystem _stormLinkSystem;
    private readonly MeteorRainSystem _meteorRainSystem;
    private readonly SupershockSystem _supershockSystem;
    private readonly SummonSystem _summonSystem;
    private readonly SkillPassiveRuntime _passives;
    /// <summary>
    /// Line width passed to the target search in ResolveLineHit for Laser skills.
    /// </summary>
    internal const float LaserWidth = 1f;
    internal const float AreaImpulseSpeed = 5f;
    /// <summary>
    /// An executed cast whose attack phase never returns to Idle is dropped this long after its
    /// execute tick; at 20 ticks per second, a cast executing at tick 100 is removed at tick 160.
    /// </summary>
    private const int PostExecuteCleanupSeconds = 3;
    /// <summary>
    /// Aura refresh runs only on ticks divisible by this value, e.g. ticks 0, 25 and 50.
    /// </summary>
    internal const int AuraEffectRefreshIntervalTicks = 25;
    public EnemySkillRuntime EnemySkills { get; }
    /// <summary>
    /// Effect type to handler; a cast whose type has no entry here (for example Supershock)
    /// executes with no effect.
    /// </summary>
    private readonly Dictionary<SkillEffectType, ISkillEffect> _effects = new();
    /// <summary>
    /// Keyed by player id, so each player holds at most one pending cast; the per-player clear
    /// removes by PlayerId.
    /// </summary>
    private readonly Dictionary<int, PendingSkillCast> _pendingCasts = new();
    /// <summary>
    /// Reused list of keys collected during the Update loop and removed after it, so the dictionary
    /// is not changed while being enumerated.
    /// </summary>
    private readonly List<int> _pendingRemoval = new();
    /// <summary>
    /// Reused buffer for the aura refresh, so no new list is needed on each refresh.
    /// </summary>
    private readonly List<PlayerState> _playerReadBuffer = new();
    /// <summary>
    /// Same pattern for the active-dive set: ids are gathered here and removed only after
    /// enumeration ends.
    /// </summary>
    private readonly List<int> _diveHomingRemovalScratch = new();
    /// <summary>
    /// Starts at 1; AllocateCastId wraps it before it can overflow.
    /// </summary>
    private int _nextCastId = 1;

    /// <summary>
    /// Builds the skill subsystems in dependency order: the effect context must exist before meteor
    /// rain, enemy skills and areas, which all receive it. AllocateCastId is handed to both
    /// EnemySkillRuntime and AreaSkillRuntime, so player casts, enemy casts and areas draw ids from
    /// one counter.
    /// </summary>
    public SkillSystem(
        SimulationContext context,
        GameDataCatalog data,
        DamageSystem damageSystem,
        StatusEffectSystem statusEffectSystem,
        StatsSystem statsSystem,
        ProjectileSystem projectileSystem,
        EquipmentSystem equipmentSystem,
        int ticksPerSecond)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
        _statsSystem = statsSystem ?? throw new ArgumentNullException(nameof(statsSystem));
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
        _stormLinkSystem = new StormLinkSystem(context, damageSystem, statusEffectSystem, projectileSystem, ticksPerSecond);
        _passives = new(context, data, damageSystem);
        _effectContext = new SkillEffectContext(
            context,
            data,
            damageSystem,
            statusEffectSystem,
            statsSystem,
            projectileSystem,
            equipmentSystem,
            ticksPerSecond);
        _meteorRainSystem = new MeteorRainSystem(context, _effectContext);
        EnemySkills = new EnemySkillRuntime(
            context,
            damageSystem,
            statusEffectSystem,
            projectileSystem,
            _effectContext,
            AllocateCastId);
        _supershockSystem = new SupershockSystem(
            context,
            damageSystem,
            statusEffectSystem,
            projectileSystem,
            ticksPerSecond);
        _summonSystem = new SummonSystem(context, ticksPerSecond);
        // Lets blink effects report a successful blink to the passive runtime.
        _effectContext.SuccessfulBlinkHandler = _passives.RecordSuccessfulBlink;
        // Assigned after the context is built because AreaSkillRuntime itself takes the context.
        _effectContext.Areas = new AreaSkillRuntime(_effectContext, AllocateCastId);
        // Both support-area types map to separate AreaSupportEffect instances.
        _effects[SkillEffectType.AreaSupportDamageRatio] = new AreaSupportEffect();
        _effects[SkillEffectType.AreaGuardRatio] = new AreaSupportEffect();
        _effects[SkillEffectType.Explosion] = new ExplosionEffect();
        _effects[SkillEffectType.Arrow] = new ArrowEffect();
        _effects[SkillEffectType.Laser] = new LaserEffect();
        _effects[SkillEffectType.Speed] = new SpeedEffect();
        _effects[SkillEffectType.Aura] = new AuraEffect();
        _effects[SkillEffectType.WeaponSwap] = new WeaponSwapEffect();
        _effects[SkillEffectType.Taunt] = new TauntEffect();
        _effects[SkillEffectType.WideCleave] = new WideCleaveEffect();
        _effects[SkillEffectType.NextPlungeEmpower] = new NextPlungeEmpowerEffect();
        _effects[SkillEffectType.StormLink] = new StormLinkEffect(_stormLinkSystem);
        _effects[SkillEffectType.Blink] = new BlinkEffect();
        _effects[SkillEffectType.TalonDive] = new TalonDiveEffect();
        _effects[SkillEffectType.MeteorRain] = new MeteorRainEffect(_meteorRainSystem);
        _effects[SkillEffectType.SummonUndead] = new SummonUndeadEffect(_summonSystem);
    }

    public void SetAttackSystem(AttackSystem attackSystem)
    {
        _effectContext.AttackSystem = attackSystem;
    }

    /// <summary>
    /// Subsystems advance before pending casts are processed. So a cast executing this tick creates
    /// its effects after they have already updated, and those effects are first ticked on the next
    /// Update.
    /// </summary>
    public void Update(SimulationGameTime gameTime)
    {
        int currentTick = _context.CurrentTick;
        EnemySkills.Update(currentTick);
        _effectContext.Areas.Update(currentTick);
        RefreshActiveAuraStatusEffects(currentTick);
        _stormLinkSystem.Update(currentTick);
        _meteorRainSystem.Update(currentTick);
        _supershockSystem.Update(currentTick);
        _summonSystem.Update(currentTick);
        _passives.Update(currentTick);
        UpdateTalonDiveHoming();

        if (_pendingCasts.Count == 0)
        {
            return;
        }

        _pendingRemoval.Clear();
        foreach (var pair in _pendingCasts)
        {
            var cast = pair.Value;
            var player = _context.GetPlayerIfExists(cast.PlayerId);
            // The player is gone or dead. Timings are restored only if the player object still
            // exists, and a cancel event is emitted only when the effect never ran.
            if (player == null || !player.IsAlive)
            {
                if (player != null)
                {
                    RestoreAttackPhaseTimings(player, cast);
                }
                if (!cast.Executed)
                {
                    EmitCastCancelled(cast.PlayerId);
                }
                _pendingRemoval.Add(pair.Key);
                continue;
            }

            // A cast executes once, on the first tick at or after ExecuteTick.
            if (!cast.Executed)
            {
                if (currentTick >= cast.ExecuteTick)
                {
                    if (_data.TryGetSkill(cast.SkillId, out var skill))
                    {
                        // The weapon-swap loadout is checked at the execute tick. If the loadout
                        // changed during windup, the cast is rejected with SkillUnavailable,
                        // cancelled, and its timings are restored.
                        if (skill.EffectType == SkillEffectType.WeaponSwap &&
                            !CanExecuteWeaponSwap(player, cast.TargetWeaponSlot))
                        {
                            RestoreAttackPhaseTimings(player, cast);
                            EmitCastRejected(cast.PlayerId, SkillCastRejectReason.SkillUnavailable);
                            EmitCastCancelled(cast.PlayerId);
                            _pendingRemoval.Add(pair.Key);
                            continue;
                        }
                        // Records the commit tick before the effect runs.
                        player.LastAttackCommitTick = currentTick;
                        ExecuteSkill(player, skill, cast, currentTick);
                    }
                    // Marked executed even when the skill id is no longer in the catalog. Such a
                    // cast then only waits for cleanup.
                    cast.Executed = true;
                }
            }
            else
            {
                // After execution the cast is kept only to restore timings, either once the attack
                // phase is Idle or at the cleanup deadline, whichever comes first.
                if (player.AttackPhase.CurrentPhase == AttackExecutionPhase.Idle)
                {
                    RestoreAttackPhaseTimings(player, cast);
                    _pendingRemoval.Add(pair.Key);
                    continue;
                }

                if (currentTick >= cast.ExecuteTick + PostExecuteCleanupSeconds * _ticksPerSecond)
                {
                    RestoreAttackPhaseTimings(player, cast);
                    _pendingRemoval.Add(pair.Key);
                }
            }
        }

        for (int i = 0; i < _pendingRemoval.Count; i++)
        {
            _pendingCasts.Remove(_pendingRemoval[i]);
        }
    }

    /// <summary>
    /// Non-positive player ids emit nothing.
    /// </summary>
    public void EmitCastCancelled(int playerId)
    {
        if (playerId <= 0)
        {
            return;
        }

        _damageSystem.EmitSimulationEvent(SimulationEventPayload.SkillCastCancelled(playerId));
    }

    /// <summary>
    /// Non-positive ids and the None reason emit nothing.
    /// </summary>
    public void EmitCastRejected(int playerId, SkillCastRejectReason reason)
    {
        if (playerId <= 0 || reason == SkillCastRejectReason.None)
        {
            return;
        }

        _damageSystem.EmitSimulationEvent(SimulationEventPayload.SkillCastRejected(playerId, reason));
    }

    /// <summary>
    /// Each tick, moves the plunge steer target of every diving player onto the current position of
    /// that player's lock target, so the plunge follows a moving target. A player leaves the set
    /// when missing, dead, no longer plunging, without a lock target, or when the hostile position
    /// can't be resolved. Lock and air-control multiplier are reset for any player that still
    /// exists in the first case; only the lock is cleared in the last.
    /// </summary>
    private void UpdateTalonDiveHoming()
    {
        HashSet<int> activeDivePlayerIds = _effectContext.ActiveDivePlayerIds;
        if (activeDivePlayerIds.Count == 0)
        {
            return;
        }

        _diveHomingRemovalScratch.Clear();
        foreach (int playerId in activeDivePlayerIds)
        {
            var player = _context.GetPlayerIfExists(playerId);
            if (player == null || player.DiveLockTargetId <= 0 || !player.IsAlive || !player.IsPlunging)
            {
                if (player != null)
                {
                    player.DiveLockTargetId = 0;
                    player.DiveAirControlMultiplier = 1f;
                }

                _diveHomingRemovalScratch.Add(playerId);
                continue;
            }

            if (!_effectContext.TryGetHostilePosition(player, player.DiveLockTargetId, out var targetPosition))
            {
                player.DiveLockTargetId = 0;
                _diveHomingRemovalScratch.Add(playerId);
                continue;
            }

            player.HasPlungeSteerTarget = true;
            player.PlungeSteerTargetX = targetPosition.X;
            player.PlungeSteerTargetY = targetPosition.Y;
        }

        foreach (int playerId in _diveHomingRemovalScratch)
        {
            activeDivePlayerIds.Remove(playerId);
        }
    }

    /// <summary>
    /// Snapshot of visible casts. Pending player casts are skipped once past EndTick, even while
    /// still in the table for cleanup; the rest are Pending before ExecuteTick and Executed from it
    /// on. Supershock, enemy and area entries are then appended. When there are no entries, the
    /// shared Empty snapshot is returned instead of a new one.
    /// </summary>
    public SkillCastStateSnapshot BuildSkillCastStateSnapshot(int currentTick)
    {
        var casts = new List<SkillCastStateEntrySnapshot>(_pendingCasts.Count + 2);
        foreach (var pair in _pendingCasts)
        {
            PendingSkillCast cast = pair.Value;
            if (currentTick > cast.EndTick)
            {
                continue;
            }

            SkillCastVisualState state = currentTick < cast.ExecuteTick
                ? SkillCastVisualState.Pending
                : SkillCastVisualState.Executed;
            casts.Add(new SkillCastStateEntrySnapshot(
                cast.CastId,
                cast.PlayerId,
                cast.TeamId,
                cast.SkillId,
                cast.Theme,
                cast.TargetMode,
                state,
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

        _supershockSystem.AppendSnapshots(casts, currentTick);
        EnemySkills.AppendSnapshots(casts, currentTick);
        _effectContext.Areas.AppendSnapshots(casts);

        return casts.Count == 0 ? SkillCastStateSnapshot.Empty : new SkillCastStateSnapshot(casts);
    }

    /// <summary>
    /// Checks run in order and return the first failure as the error text. Template 0 clears the
    /// slot. Only unlocked, non-enemy Active skills pass, and no skill may occupy two slots.
    /// Re-assigning a skill to its own slot is allowed: skill 7 in slot 2 can be set to slot 2
    /// again, but not to slot 3.
    /// </summary>
    public bool TryAssignSkill(PlayerState player, int hotbarSlot, int skillTemplateId, out string error)
    {
        error = null;
        if (player == null)
        {
            error = "Player missing.";
            return false;
        }
        if (hotbarSlot < 0 || hotbarSlot >= player.SkillLoadout.Slots.Length)
        {
            error = "Invalid hotbar slot.";
            return false;
        }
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
        if (skill.Kind == SkillKind.Supershock)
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
        for (int i = 0; i < player.SkillLoadout.Slots.Length; i++)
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

    /// <summary>
    /// Mirrors hotbar assignment for Passive skills, except that god mode skips the unlock check.
    /// </summary>
    public bool TryAssignPassiveSkill(PlayerState player, int passiveSlot, int skillTemplateId, out string error)
    {
        error = null;
        if (player == null) { error = "Player missing."; return false; }
        if (passiveSlot < 0 || passiveSlot >= player.SkillLoadout.PassiveSlots.Length) { error = "Invalid passive slot."; return false; }
        if (skillTemplateId == 0)
        {
            player.SkillLoadout.PassiveSlots[passiveSlot] = 0;
            return true;
        }
        if (!_data.TryGetSkill(skillTemplateId, out var skill)) { error = "Unknown skill."; return false; }
        if (skill.Kind == SkillKind.Supershock) { error = "Supershock paths cannot occupy passive slots."; return false; }
        if (skill.Kind != SkillKind.Passive) { error = "Active skills use the hotbar."; return false; }
        if (!player.GodModeActive && !player.SkillLoadout.SkillStates.ContainsKey(skillTemplateId)) { error = "Read the matching skill manual first."; return false; }
        for (int i = 0; i < player.SkillLoadout.PassiveSlots.Length; i++)
        {
            if (i != passiveSlot && player.SkillLoadout.PassiveSlots[i] == skillTemplateId) { error = "Passive is already assigned."; return false; }
        }
        player.SkillLoadout.PassiveSlots[passiveSlot] = skillTemplateId;
        return true;
    }

    /// <summary>
    /// Outside god mode, empties any passive slot whose skill is not unlocked. This clears
    /// assignments that only the god-mode bypass in TryAssignPassiveSkill permits.
    /// </summary>
    public void ClearLockedPassiveAssignments(PlayerState player)
    {
        if (player == null || player.GodModeActive) return;
        for (int i = 0; i < player.SkillLoadout.PassiveSlots.Length; i++)
        {
            int templateId = player.SkillLoadout.PassiveSlots[i];
            if (templateId != 0 && !player.SkillLoadout.SkillStates.ContainsKey(templateId))
                player.SkillLoadout.PassiveSlots[i] = 0;
        }
    }

    /// <summary>
    /// Spends Training Points. Supershock paths cost a flat 10 points per rank, up to rank 4, and
    /// their mastery is set to the next rank's threshold. Other skills gain up to 10 mastery per
    /// call, capped at 100. Training is refused in god mode, without a class, or for enemy-only or
    /// unknown skills.
    /// </summary>
    public bool TryUpgradeSkill(PlayerState player, int skillTemplateId, out string error)
    {
        error = null;
        if (player == null) { error = "Player missing."; return false; }
        if (player.GodModeActive)
        {
            error = "Training is disabled in God Mode.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(player.Progression.ClassId)) { error = "Choose a class before training."; return false; }
        if (!_data.TryGetSkill(skillTemplateId, out var skill) || skill.EnemyOnly)
        {
            error = "Unknown skill.";
            return false;
        }
        if (skill.Kind == SkillKind.Supershock)
        {
            // With no stored state, TryGetValue leaves a default state, which counts as rank 0.
            bool hasSupershockState = player.SkillLoadout.SkillStates.TryGetValue(skillTemplateId, out var supershockState);
            int currentRank = hasSupershockState ? Math.Clamp(supershockState.Level, 0, 4) : 0;
            if (currentRank >= 4)
            {
                error = skill.Name + " is already at maximum rank.";
                return false;
            }
            if (player.Progression.SkillPoints < 10)
            {
                error = "Training this path requires 10 Training Points.";
                return false;
            }
            int nextRank = currentRank + 1;
            supershockState.MasteryPoints = SkillProgressionCurve.GetMasteryThreshold(nextRank);
            player.SkillLoadout.SetState(skillTemplateId, supershockState);
            player.Progression.SkillPoints -= 10;
            return true;
        }
        if (player.Progression.SkillPoints <= 0) { error = "No Training Points."; return false; }
        bool hasState = player.SkillLoadout.SkillStates.TryGetValue(skillTemplateId, out var state);
        // A passive must already have state, which reading its manual provides; an active skill's
        // state is created on first training.
        if (skill.Kind == SkillKind.Passive && !hasState) { error = "Read the matching skill manual first."; return false; }
        if (!hasState) state = player.SkillLoadout.GetOrCreateState(skillTemplateId);
        if (state.MasteryPoints >= 100) { error = "Skill is already at maximum Mastery."; return false; }
        // Spend the smallest of 10, the points held, and the mastery still missing. Mastery 95
        // with 30 points spends 5, leaving 100 mastery and 25 points; mastery 40 with 3 points
        // spends 3.
        int spendable = Math.Min(10, Math.Min(player.Progression.SkillPoints, 100 - state.MasteryPoints));
        state.MasteryPoints += spendable;
        player.SkillLoadout.SetState(skillTemplateId, state);
        player.Progression.SkillPoints -= spendable;
        // Training the running aura recalculates stats at once; the aura status effect itself
        // picks up the new rank at the next periodic refresh.
        if (player.AuraActive && player.ActiveAuraSkillId == skillTemplateId)
            _statsSystem.RecalculatePlayerStats(player, _context.CurrentTick);
        return true;
    }

    /// <summary>
    /// Forwards to the overload with an extra out value, which is discarded here.
    /// </summary>
    public bool TryCastSkill(PlayerState player, int hotbarSlot, float targetX, float targetY, int currentTick, out string error)
        => TryCastSkill(player, hotbarSlot, targetX, targetY, currentTick, out error, out _);

    /// <summary>
    /// Gates a supershock slot by channel state. A release request is accepted only while charging,
    /// and a start request only while not charging. Either then goes through the normal cast path.
    /// </summary>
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
        if (player == null || hotbarSlot < 0 || hotbarSlot >= player.SkillLoadout.Slots.Length)
        {
            error = "Player or hotbar slot is unavailable.";
            return false;
        }

        int skillTemplateId = player.SkillLoadout.Slots[hotbarSlot];
        if (!_data.TryGetSkill(skillTemplateId, out var skill) || skill.EffectType != SkillEffectType.Supershock)
        {
            error = "Supershock is not assigned to that slot.";
            return false;
        }

        if (releaseRequested != player.SupershockCharge.IsChanneling)
        {
            error = releaseRequested
                ? "Supershock is not currently charging."
                : "Supershock is already charging.";
            return false;
        }

        return TryCastSkill(player, hotbarSlot, targetX, targetY, currentTick, out error);
    }

    /// <summary>
    /// Builds the cast info from values frozen when the cast was queued, not from the player's
    /// current aim. After the effect runs, damaging, non-enemy Active skills of the Super
    /// discipline are also reported to passives at their impact point.
    /// </summary>
    private void ExecuteSkill(
        PlayerState player,
        SkillDefinition skill,
        PendingSkillCast cast,
        int currentTick)
    {
        if (!_effects.TryGetValue(skill.EffectType, out var effect))
        {
            return;
        }

        var info = new SkillCastInfo(
            cast.TargetCenterX,
            cast.TargetCenterZ,
            cast.LockedDirX,
            cast.LockedDirY,
            cast.LockedTargetId,
            cast.Tuning,
            cast.ContinuationTuning,
            cast.AnimationPreset,
            cast.TargetWeaponSlot);
        effect.Execute(player, skill, in info, currentTick, _effectContext);
        if (!skill.EnemyOnly && skill.Kind == SkillKind.Active && skill.Discipline == SkillDiscipline.Super && skill.Damage > 0f)
        {
            Vector2 impact = ResolvePassiveImpactPoint(player, skill, cast);
            _passives.RecordDamagingSkill(player, skill, impact.X, impact.Y, currentTick);
        }
    }
    public StormLinkStateSnapshot BuildStormLinkStateSnapshot() => _stormLinkSystem.BuildSnapshot();
    public MeteorRainStateSnapshot BuildMeteorRainStateSnapshot() => _meteorRainSystem.BuildSnapshot();
    public PassiveSkillSlotSnapshot BuildPassiveSkillSlotSnapshot(PlayerState player, int slot, int currentTick) => _passives.BuildSlotSnapshot(player, slot, currentTick);

    /// <summary>
    /// Per-player reset; a null player throws. Any pending cast is removed with its timings
    /// restored, and a cancel event is sent if it had not executed. Storm link, meteor rain,
    /// supershock, passive and dive state for the player are also cleared.
    /// </summary>
    public void ClearTransientState(PlayerState player)
    {
        ArgumentNullException.ThrowIfNull(player);
        if (_pendingCasts.Remove(player.PlayerId, out var cast))
        {
            RestoreAttackPhaseTimings(player, cast);
            if (!cast.Executed)
            {
                EmitCastCancelled(player.PlayerId);
            }
        }

        _stormLinkSystem.Clear(player.PlayerId);
        _meteorRainSystem.Clear(player.PlayerId);
        _supershockSystem.Cancel(player);
        _passives.ClearTransientState(player.PlayerId);
        player.SeismicCharge = default;
        player.DiveLockTargetId = 0;
        player.DiveAirControlMultiplier = 1f;
        _effectContext.ActiveDivePlayerIds.Remove(player.PlayerId);
    }

    /// <summary>
    /// Global reset of every runtime. Unlike the per-player overload, it drops pending casts
    /// without restoring attack timings or emitting cancel events.
    /// </summary>
    public void ClearTransientState()
    {
        EnemySkills.Clear();
        _effectContext.Areas.Clear();
        _effectContext.DamageSystem.ClearSupportParticipation();
        _pendingCasts.Clear();
        _pendingRemoval.Clear();
        _stormLinkSystem.Clear();
        _meteorRainSystem.Clear();
        _supershockSystem.Clear();
        _summonSystem.Clear();
        _passives.Clear();
        _effectContext.ActiveDivePlayerIds.Clear();
    }

    internal void WriteAreaState(BinaryWriter writer) => _effectContext.Areas.WriteState(writer);
    /// <summary>
    /// Issues ids from 1 upward. When the counter reaches int.MaxValue it restarts at 1 first, so
    /// MaxValue is never issued. After handing out MaxValue-1, the next call returns 1.
    /// </summary>
    private int AllocateCastId()
    {
        if (_nextCastId == int.MaxValue)
        {
            _nextCastId = 1;
        }

        return _nextCastId++;
    }

    /// <summary>
    /// Flags combine: an Ultimate-category Explosion carries both Ultimate and Offensive.
    /// </summary>
    private static SkillCastVisualFlags ResolveVisualFlags(
        SkillDefinition skill,
        SkillCategory category)
    {
        SkillCastVisualFlags flags = SkillCastVisualFlags.None;
        if (category == SkillCategory.Ultimate)
        {
            flags |= SkillCastVisualFlags.Ultimate;
        }

        if (skill.EffectType == SkillEffectType.Explosion ||
            skill.EffectType == SkillEffectType.Arrow ||
            skill.EffectType == SkillEffectType.Laser ||
            skill.EffectType == SkillEffectType.StormLink)
        {
            flags |= SkillCastVisualFlags.Offensive;
        }

        return flags;
    }
    /// <summary>
    /// Every AuraEffectRefreshIntervalTicks ticks, reapplies the aura status effect for each living
    /// player with an active Aura skill. Tuning is resolved from the current rank, so training
    /// takes effect at the next refresh. Players whose aura skill id is unknown or not an Aura
    /// skill are skipped.
    /// </summary>
    private void RefreshActiveAuraStatusEffects(int currentTick)
    {
        if (currentTick % AuraEffectRefreshIntervalTicks != 0) return;
        _context.ReadPlayers(_playerReadBuffer);
        foreach (var player in _playerReadBuffer)
        {
            if (!player.IsAlive || !player.AuraActive || player.ActiveAuraSkillId <= 0 || !_data.TryGetSkill(player.ActiveAuraSkillId, out var skill) || skill.EffectType != SkillEffectType.Aura) continue;
            int rank = player.SkillLoadout.GetSkillLevel(skill.Id);
            var tuning = ResolvedSkillCastTuning.Resolve(skill, rank, player.GodModeActive, player.Progression.ClassId, false);
            _effectContext.ApplyAuraStatusEffect(player, skill, tuning, currentTick);
        }
    }

    /// <summary>
    /// None always passes; any other requirement fails if no active weapon resolves. Melee needs a
    /// non-Primary stance and a weapon that is neither None nor Bow. Bow needs Primary stance with
    /// a Bow.
    /// </summary>
    private static bool MeetsWeaponRequirement(PlayerState player, SkillWeaponRequirement requirement)
    {
        if (requirement == SkillWeaponRequirement.None)
        {
            return true;
        }

        if (!PlayerMeleeLoadout.TryResolveActiveWeapon(player, ItemTemplateDatabase.Shared, out var weapon, out _))
        {
            return false;
        }

        return weapon is not null && requirement switch
        {
            SkillWeaponRequirement.MeleeActiveWeapon => player.WeaponStance != WeaponStance.Primary
                && weapon.WeaponType is not (WeaponType.None or WeaponType.Bow),
            SkillWeaponRequirement.BowAnySlot => player.WeaponStance == WeaponStance.Primary && weapon.WeaponType == WeaponType.Bow,
            _ => false
        };
    }

    /// <summary>
    /// For Cone skills the point lies SnapshotRange along the locked direction from the player's
    /// position at execute time: player (10,5), direction (0,1), range 4 gives (10,9). A negative
    /// range is clamped to 0, giving the player's own position. Other modes use the stored target
    /// center.
    /// </summary>
    private static Vector2 ResolvePassiveImpactPoint(
        PlayerState player,
        SkillDefinition skill,
        PendingSkillCast cast)
    {
        if (skill.TargetMode == SkillTargetMode.Cone)
        {
            float distance = MathF.Max(0f, cast.SnapshotRange);
            return new Vector2(
                player.X + cast.LockedDirX * distance,
                player.Y + cast.LockedDirY * distance);
        }

        return new Vector2(cast.TargetCenterX, cast.TargetCenterZ);
    }

    /// <summary>
    /// Both weapon slots must form the required swap loadout. Swapping to the secondary slot also
    /// needs that secondary to be valid on its own.
    /// </summary>
    private bool CanExecuteWeaponSwap(PlayerState player, EquipmentSlot targetWeaponSlot)
    {
        var equipmentState = player.EquipmentState;
        int primaryTemplateId = equipmentState.GetSlot(EquipmentSlot.PrimaryWeapon).TemplateId;
        int secondaryTemplateId = equipmentState.GetSlot(EquipmentSlot.SecondaryWeapon).TemplateId;
        if (!WeaponSwapLoadoutRules.HasRequiredLoadout(
            ItemTemplateDatabase.Shared,
            primaryTemplateId,
            secondaryTemplateId))
        {
            return false;
        }

        return targetWeaponSlot != EquipmentSlot.SecondaryWeapon ||
            WeaponSwapLoadoutRules.IsValidSecondary(
                ItemTemplateDatabase.Shared,
                secondaryTemplateId);
    }

    /// <summary>
    /// Clamps the aimed point to range around the player and maps plane Y to Z in the result. From
    /// origin (0,0), target (6,8) with range 5: distance 10, so delta is scaled by 0.5 to (3,4).
    /// Non-finite or near-zero offsets, or a non-positive range, return the player's own position.
    /// </summary>
    private static Vector3 ResolveTargetPoint(PlayerState player, float targetX, float targetY, float range)
    {
        Vector2 origin = new(player.X, player.Y);
        Vector2 target = new(targetX, targetY);
        Vector2 delta = target - origin;
        if (!float.IsFinite(delta.X) || !float.IsFinite(delta.Y) || delta.LengthSquared() <= 0.0001f || range <= 0f)
        {
            return new Vector3(origin.X, 0f, origin.Y);
        }

        float distance = delta.Length();
        if (distance > range)
        {
            delta *= range / distance;
        }

        return new Vector3(origin.X + delta.X, 0f, origin.Y + delta.Y);
    }

    internal static Vector2 ResolveTargetDirection(PlayerState player, SkillDefinition skill, float targetX, float targetY)
    {
        Vector2 origin = new(player.X, player.Y);
        Vector2 target = new(targetX, targetY);
        Vector2 delta = target - origin;

        // A target directly over the player falls back to the player's last
        // attack direction rather than being treated as an invalid direction.
        if (!IsUsableDirection(delta))
        {
            delta = new Vector2(player.LastAttackDirX, player.LastAttackDirY);
        }

        // If the last attack direction is also zero or non-finite, +Y is used, so the normalized
        // result is always a unit vector.
        if (!IsUsableDirection(delta))
        {
            delta = Vector2.UnitY;
        }

        return Vector2.Normalize(delta);
    }

    /// <summary>
    /// Squared length of at least 0.0001 means a length of at least 0.01.
    /// </summary>
    private static bool IsUsableDirection(Vector2 direction)
        => float.IsFinite(direction.X)
        && float.IsFinite(direction.Y)
        && direction.LengthSquared() >= 0.0001f;

    /// <summary>
    /// Only Laser searches for a hit along the line, with range at least 1 and LaserWidth. Other
    /// types report no target (id 0) and the range clamped to zero or more.
    /// </summary>
    private LineHitResult ResolveLineHit(PlayerState player, SkillDefinition skill, Vector2 direction, float range)
    {
        return skill.EffectType == SkillEffectType.Laser
            ? _effectContext.FindLineTarget(player, direction, Math.Max(1f, range), LaserWidth)
            : new LineHitResult(0, Math.Max(0f, range));
    }

    /// <summary>
    /// An explicit preset on the skill wins. Next, an Arrow skill cast with a bow in Primary stance
    /// uses FocusBeam. Otherwise the effect type picks the preset, and unlisted types fall back to
    /// CastThrust.
    /// </summary>
    private static CombatAnimationPreset ResolveAnimationPreset(SkillDefinition skill, PlayerState player)
    {
        if (skill.AnimationPreset is { } effectivePreset)
        {
            return effectivePreset;
        }

        if (skill.EffectType == SkillEffectType.Arrow && IsBowDrawPresentationEligible(player))
        {
            return CombatAnimationPreset.FocusBeam;
        }

        return skill.EffectType switch
        {
            SkillEffectType.Explosion => CombatAnimationPreset.CastBurst,
            SkillEffectType.Arrow => CombatAnimationPreset.QuickJab,
            SkillEffectType.Laser => CombatAnimationPreset.FocusBeam,
            SkillEffectType.Speed => CombatAnimationPreset.QuickJab,
            SkillEffectType.Aura => CombatAnimationPreset.FocusBeam,
            SkillEffectType.WeaponSwap => CombatAnimationPreset.QuickJab,
            SkillEffectType.Taunt => CombatAnimationPreset.FocusBeam,
            _ => CombatAnimationPreset.CastThrust,
        };
    }

    /// <summary>
    /// Canonical presentation gate for the bow-draw preset: Primary stance while wielding a Bow.
    /// </summary>
    internal static bool IsBowDrawPresentationEligible(PlayerState? player)
        => player is not null
            && player.WeaponStance == WeaponStance.Primary
            && PlayerMeleeLoadout.TryResolveActiveWeapon(player, null, out var w, out _)
            && w is not null
            && w.WeaponType == WeaponType.Bow;

    /// <summary>
    /// Shortest prepare time: windup capped by the strike duration, never below 1. Windup 8 with
    /// strike 3 gives 3; windup 0 with strike 0 gives 1.
    /// </summary>
    private static int ResolveMinimalInstantPrepareTicks(
        AttackStateComponent phase) =>
        Math.Max(1, Math.Min(phase.WindupTicks, Math.Max(1, phase.StrikeTicks)));

    /// <summary>
    /// Same rule for recovery: recovery 10 with strike 2 gives 2.
    /// </summary>
    private static int ResolveMinimalInstantRecoveryTicks(
        AttackStateComponent phase) =>
        Math.Max(1, Math.Min(phase.RecoveryTicks, Math.Max(1, phase.StrikeTicks)));

    /// <summary>
    /// Writes the windup, strike and recovery durations saved with the cast back onto the player.
    /// The phase is read, changed and stored back through the AttackPhase property. Every path that
    /// removes a pending cast calls this.
    /// </summary>
    private static void RestoreAttackPhaseTimings(PlayerState player, PendingSkillCast cast)
    {
        var phase = player.AttackPhase;
        phase.WindupTicks = cast.OriginalWindupTicks;
        phase.StrikeTicks = cast.OriginalStrikeTicks;
        phase.RecoveryTicks = cast.OriginalRecoveryTicks;
        player.AttackPhase = phase;
    }

    /// <summary>
    /// Cast data fixed when the cast is queued; Executed is the only field changed afterwards, by
    /// Update.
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
        public int OriginalWindupTicks { get; init; }
        public int OriginalStrikeTicks { get; init; }
        public int OriginalRecoveryTicks { get; init; }
        public EquipmentSlot TargetWeaponSlot { get; init; }
        public CombatAnimationPreset AnimationPreset { get; init; }
        public bool Executed { get; set; }
    }
}
