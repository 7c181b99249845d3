/*
 * Runs the charge-and-release cycle of Supershock. TryStart stores a SupershockChargeState on the
 * player, with tuning resolved from three specialization ranks. TryRelease, or Update once the
 * full-charge tick is reached, calls Detonate, which clears that charge. Detonate hits damageable
 * agents and other players inside a radius that grows with charge, pushes other-team projectiles
 * outward, and may heal the caster and shorten the cooldown. A short release snapshot is kept for
 * each player, so AppendSnapshots can report both charging and just-released casts. The player,
 * agent and projectile lists are reused buffers, sorted by id before each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CombatCore.Damage;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;

namespace BrileTec.Simulation.Skills;

internal sealed class SupershockSystem
{
    private readonly SimulationContext _context;
    private readonly DamageSystem _damageSystem;
    private readonly StatusEffectSystem _statusEffectSystem;
    private readonly ProjectileSystem _projectileSystem;
    private readonly int _ticksPerSecond;
    private readonly List<PlayerState> _players = new();
    private readonly List<PlayerState> _targetPlayers = new();
    private readonly List<AIAgentState> _agents = new();
    private readonly List<ProjectileState> _projectiles = new();
    /// <summary>
    /// Keyed by caster player id. Each entry holds the released-slam snapshot until its EndTick
    /// passes.
    /// </summary>
    private readonly Dictionary<int, SkillCastStateEntrySnapshot> _releasePresentation = new();
    private readonly List<int> _removal = new();

    public SupershockSystem(SimulationContext context, DamageSystem damageSystem, StatusEffectSystem statusEffectSystem, ProjectileSystem projectileSystem, int ticksPerSecond)
    {
        _context = context;
        _damageSystem = damageSystem;
        _statusEffectSystem = statusEffectSystem;
        _projectileSystem = projectileSystem;
        // Ticks per second is floored at 1, so the tick conversions below never scale by zero.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
    }

    public bool TryStart(PlayerState player, SkillDefinition skill, int hotbarSlot, int castId, int currentTick, out string? error)
    {
        error = null;
        var spec = skill.Supershock;
        if (spec == null) { error = "Supershock tuning is unavailable."; return false; }
        // Each rank is the level of that skill id in the player's loadout, clamped to 0–4. It is 0
        // when the player has no state for that id.
        int shell = GetSpecializationRank(player, 2026);
        int yang = GetSpecializationRank(player, 2027);
        int grao = GetSpecializationRank(player, 2028);
        var tuning = ResolvedSupershockTuning.Resolve(spec, shell, yang, grao, player.GodModeActive, _ticksPerSecond);
        // Any existing charge is overwritten. The full-charge tick is fixed now from the resolved
        // tuning, and a negative base radius is stored as 0.
        player.SupershockCharge = new SupershockChargeState(true, skill.Id, hotbarSlot, castId, currentTick, currentTick + tuning.FullChargeTicks, Math.Max(0f, spec.BaseRadius), tuning);
        // Drops a lingering release snapshot, so a new charge is not reported alongside the
        // previous slam.
        _releasePresentation.Remove(player.PlayerId);
        return true;
    }

    public bool TryRelease(PlayerState player, int hotbarSlot, int currentTick, out string? error)
    {
        error = null;
        var charge = player.SupershockCharge;
        if (!charge.IsChanneling) { error = "Supershock is not charging."; return false; }
        // The release must come from the slot that started the charge, and that slot must still
        // hold the charging skill. Otherwise nothing changes and the charge keeps running.
        if (charge.HotbarSlot != hotbarSlot || player.SkillLoadout.Slots[hotbarSlot] != charge.SkillId)
        {
            error = "Release Supershock from its charging slot."; return false;
        }
        if (!_context.GameData.TryGetSkill(charge.SkillId, out var skill) || skill.Supershock == null)
        {
            // If the skill data is gone, the charge is cancelled rather than left channeling.
            Cancel(player); error = "Supershock tuning is unavailable."; return false;
        }
        Detonate(player, skill, charge, currentTick);
        return true;
    }

    public void Update(int currentTick)
    {
        _removal.Clear();
        // Expired entries are gathered into _removal first, because the dictionary cannot be
        // changed while it is being enumerated.
        foreach (var pair in _releasePresentation)
            if (currentTick > pair.Value.EndTick) _removal.Add(pair.Key);
        foreach (var id in _removal) _releasePresentation.Remove(id);
        _context.ReadPlayers(_players);
        // Sorting by player id makes detonations happen in a fixed order, whatever order
        // ReadPlayers returns.
        _players.Sort((left, right) => left.PlayerId.CompareTo(right.PlayerId));
        foreach (var player in _players)
        {
            var charge = player.SupershockCharge;
            if (!charge.IsChanneling) continue;
            // A dead or unspawned caster loses the charge without detonating.
            if (!player.IsAlive || !player.IsSpawned) { Cancel(player); continue; }
            // The detonation time is FullChargeTick, not currentTick, so charge, cooldown refund
            // and snapshot timing use the full-charge moment even if Update runs late. When the
            // skill data is missing, the charge is cancelled instead.
            if (currentTick >= charge.FullChargeTick && _context.GameData.TryGetSkill(charge.SkillId, out var skill) && skill.Supershock != null)
                Detonate(player, skill, charge, charge.FullChargeTick);
            else if (currentTick >= charge.FullChargeTick) Cancel(player);
        }
    }

    public void AppendSnapshots(List<SkillCastStateEntrySnapshot> casts, int currentTick)
    {
        _context.ReadPlayers(_players);
        _players.Sort((left, right) => left.PlayerId.CompareTo(right.PlayerId));
        foreach (var player in _players)
        {
            var charge = player.SupershockCharge;
            // Charging casts are appended first, in player-id order, then released slams in
            // caster-id order.
            if (charge.IsChanneling) casts.Add(BuildChargingSnapshot(player, charge, currentTick));
        }
        foreach (var snapshot in _releasePresentation.Values.OrderBy(x => x.CasterEntityId))
            if (currentTick <= snapshot.EndTick) casts.Add(snapshot);
    }

    public void Cancel(PlayerState player)
    {
        // Resetting to default clears IsChanneling, which is what every other method checks.
        player.SupershockCharge = default;
        _releasePresentation.Remove(player.PlayerId);
    }

    public void Clear()
    {
        _context.ReadPlayers(_players);
        foreach (var player in _players) player.SupershockCharge = default;
        _releasePresentation.Clear();
    }

    private void Detonate(PlayerState player, SkillDefinition skill, SupershockChargeState charge, int currentTick)
    {
        // q is the charge level at the detonation tick and drives radius, damage, stun, impulse
        // and the heal amount.
        float q = charge.GetCharge(currentTick);
        var spec = skill.Supershock!;
        var tuning = charge.Tuning;
        // The radius grows linearly with charge. With base 4, q 0.5 and multiplier 1: 4 × (0.8 +
        // 0.3) = 4.4.
        float radius = Math.Max(0f, spec.BaseRadius) * (0.8f + 0.6f * q) * tuning.RadiusMultiplier;
        // Each stat is clamped at zero and rounded up separately before the charge factor. Attack
        // 10 and magic 5 give 6 + 3 = 9, doubled to 18 at q 1.
        float raw = (MathF.Ceiling(0.6f * Math.Max(0f, player.CombatStats.Attack)) + MathF.Ceiling(0.6f * Math.Max(0f, player.CombatStats.MagicPower))) * (1f + q);
        float stun = spec.BaseStunSeconds + spec.FullChargeStunBonusSeconds * q + tuning.ExtraStunSeconds;
        // Stun is at least one tick. For example, 1.2 s at 20 ticks per second gives 24 ticks.
        int stunTicks = Math.Max(1, (int)MathF.Ceiling(stun * _ticksPerSecond));
        float magnitude = 5f + 7.5f * q;
        var impulse = new AttackImpulseProfile(magnitude, 10);
        var center = new Vector2(player.X, player.Y);
        // Distance tests compare squared lengths, so no square root is needed for each target.
        float radiusSq = radius * radius;
        _context.ReadAgents(_agents);
        _agents.Sort((left, right) => left.EntityId.CompareTo(right.EntityId));
        for (int i = 0; i < _agents.Count; i++)
        {
            var target = _agents[i];
            // Agents must be alive, in the caster's arena, and damageable by the caster under the
            // diplomacy rules.
            if (!target.IsAlive || target.ArenaIndex != player.ArenaIndex || !DiplomacyResolver.CanPlayerDamageAgent(_context, player, target, true, false)) continue;
            // Agents are placed on the ground plane by X and Z, while players use X and Y. Both
            // are measured from the caster's X and Y.
            var delta = new Vector2(target.X - center.X, target.Z - center.Y);
            if (delta.LengthSquared() > radiusSq) continue;
            QueueExplosionDamage(player, target.EntityId, skill.Id, raw);
            KnockbackUtility.ApplyToAgent(target, ResolveOutward(delta), impulse, currentTick);
            ApplyStunAndBurn(target.EntityId, player.PlayerId, skill.Id, raw, tuning, stunTicks, currentTick);
        }
        _context.ReadPlayers(_targetPlayers);
        _targetPlayers.Sort((left, right) => left.PlayerId.CompareTo(right.PlayerId));
        for (int i = 0; i < _targetPlayers.Count; i++)
        {
            var target = _targetPlayers[i];
            // Skips the caster itself, dead players, players in other arenas and players the
            // diplomacy rules protect.
            if (!target.IsAlive || target.PlayerId == player.PlayerId || target.ArenaIndex != player.ArenaIndex || !DiplomacyResolver.CanPlayerDamage(_context, player, target.PlayerId, target.Team, true, false)) continue;
            var delta = new Vector2(target.X - center.X, target.Y - center.Y);
            if (delta.LengthSquared() > radiusSq) continue;
            QueueExplosionDamage(player, target.PlayerId, skill.Id, raw);
            KnockbackUtility.ApplyToPlayer(target, ResolveOutward(delta), impulse, currentTick);
            ApplyStunAndBurn(target.PlayerId, player.PlayerId, skill.Id, raw, tuning, stunTicks, currentTick);
        }
        ApplyProjectileImpulse(player, center, radiusSq, magnitude);
        // Runs before the charge is reset, because it reads the charge's start tick and tuning.
        ApplyWamper(player, charge, q, currentTick);
        // The slam stays visible for 0.35 s, rounded up and at least one tick. At 30 ticks per
        // second that is ceil(10.5) = 11 ticks.
        int earlyEnd = currentTick + Math.Max(1, (int)MathF.Ceiling(0.35f * _ticksPerSecond));
        _releasePresentation[player.PlayerId] = new SkillCastStateEntrySnapshot(
            charge.CastId, player.PlayerId, player.TeamId, charge.SkillId, ResolveTheme(tuning.DominantPath), SkillTargetMode.SmartArea,
            SkillCastVisualState.ReleasedSlam, ResolveFlags(tuning), player.X, player.Y, 0f, 1f, radius, radius,
            charge.StartTick, currentTick, earlyEnd, 1);
        player.SupershockCharge = default;
    }

    private void ApplyStunAndBurn(int targetId, int sourceId, int skillId, float rawDamage, ResolvedSupershockTuning tuning, int stunTicks, int currentTick)
    {
        _statusEffectSystem.ApplyEffect(targetId, sourceId, CombatCore.Status.StatusEffectType.Stun, stunTicks, 1f, currentTick,
            CombatCore.Status.StatusEffectStackMode.Refresh, 1, skillId, DamageScalingMode.None, 1f, -1);
        // The burn is added only when the tuning has a positive RadiatPower rank and a positive
        // burn fraction.
        if (tuning.RadiatPowerRank <= 0 || tuning.BurnDamageFraction <= 0f) return;
        // The burn always lasts two seconds' worth of ticks. Its magnitude is half of raw ×
        // fraction, so raw 18 with fraction 0.5 gives 4.5.
        int burnTicks = 2 * _ticksPerSecond;
        _statusEffectSystem.ApplyEffect(targetId, sourceId, CombatCore.Status.StatusEffectType.ExpiringPeriodicDamage,
            burnTicks, rawDamage * tuning.BurnDamageFraction / 2f, currentTick, CombatCore.Status.StatusEffectStackMode.Refresh, 1,
            skillId, DamageScalingMode.None, 1f, 2);
    }

    private void QueueExplosionDamage(PlayerState player, int targetId, int skillId, float rawDamage)
    {
        // Queued as explosive damage with the Explosion impact profile and the player as source
        // kind. It is not applied immediately.
        _damageSystem.QueueDamage(new DamageRequest(targetId, player.PlayerId, rawDamage, CombatCore.Damage.DamageType.Explosive,
            DamageScalingMode.None, false, true, true, 0L, 0L, DamageImpactProfile.Explosion, 1f, skillId) { SourceKind = DamageSourceKind.Player });
    }

    private void ApplyProjectileImpulse(PlayerState source, Vector2 center, float radiusSq, float impulseSpeed)
    {
        _projectiles.Clear();
        // Active projectiles are copied into a buffer and sorted by id, so the changes below
        // happen in a fixed order.
        foreach (var projectile in _projectileSystem.ActiveProjectiles) _projectiles.Add(projectile);
        _projectiles.Sort((left, right) => left.ProjectileId.CompareTo(right.ProjectileId));
        foreach (var projectile in _projectiles)
        {
            // Projectiles on the caster's own team are left untouched.
            if (!projectile.IsActive || projectile.TeamId == source.TeamId) continue;
            var delta = new Vector2(projectile.Position.X - center.X, projectile.Position.Z - center.Y);
            if (delta.LengthSquared() > radiusSq) continue;
            var direction = ResolveOutward(delta);
            // The outward speed is at least the impulse magnitude and is clamped to 25. A slower
            // projectile is sped up and a faster one is capped.
            float speed = Math.Clamp(MathF.Max(projectile.Velocity.Length(), impulseSpeed), 0f, 25f);
            // Only the horizontal X and Z components point outward. The vertical component is
            // kept.
            projectile.Velocity = new System.Numerics.Vector3(direction.X * speed, projectile.Velocity.Y, direction.Y * speed);
            projectile.Speed = projectile.Velocity.Length();
            // Clearing the target and the homing strength stops a deflected projectile from
            // turning back toward its target.
            projectile.TargetEntityId = 0;
            projectile.HomingStrength = 0f;
        }
    }

    private void ApplyWamper(PlayerState player, SupershockChargeState charge, float q, int currentTick)
    {
        var tuning = charge.Tuning;
        if (tuning.WamperRank <= 0) return;
        // The benefit fraction scales linearly between the tuning's minimum and maximum by the
        // charge level.
        float fraction = tuning.WamperMinimumBenefit + (tuning.WamperMaximumBenefit - tuning.WamperMinimumBenefit) * q;
        _damageSystem.QueueHealing(player.PlayerId, player.PlayerId, player.Vitals.MaxHealth * fraction, 1f);
        var state = player.SkillLoadout.GetOrCreateState(charge.SkillId);
        int started = charge.StartTick;
        int originalWindow = Math.Max(0, state.CooldownUntilTick - started);
        // The remaining cooldown window, measured from charge start, is cut by the fraction but
        // never ends before the detonation tick. For example, start 100, cooldown until 400 and
        // fraction 0.25 give a window of 300, reduced by 75 to 325.
        state.CooldownUntilTick = Math.Max(currentTick, state.CooldownUntilTick - (int)MathF.Round(originalWindow * fraction));
        player.SkillLoadout.SetState(charge.SkillId, state);
    }

    private static SkillCastStateEntrySnapshot BuildChargingSnapshot(PlayerState player, SupershockChargeState charge, int currentTick)
    {
        float q = charge.GetCharge(currentTick);
        // Uses the same radius formula as Detonate, with the stored base radius, so the previewed
        // area matches the detonation at the same charge level.
        float radius = charge.BaseRadius * (0.8f + 0.6f * q) * charge.Tuning.RadiusMultiplier;
        return new SkillCastStateEntrySnapshot(charge.CastId, player.PlayerId, player.TeamId, charge.SkillId, ResolveTheme(charge.Tuning.DominantPath),
            SkillTargetMode.SmartArea, SkillCastVisualState.Charging, ResolveFlags(charge.Tuning), player.X, player.Y, 0f, 1f, radius, radius,
            charge.StartTick, charge.FullChargeTick, charge.FullChargeTick, 1);
    }

    private static SkillCastVisualFlags ResolveFlags(ResolvedSupershockTuning tuning)
    {
        var flags = SkillCastVisualFlags.HasRadius | SkillCastVisualFlags.ChargeProgress;
        // Each specialization rank above zero adds its own flag on top of the radius and
        // charge-progress flags.
        if (tuning.GrayBangRank > 0) flags |= SkillCastVisualFlags.BiggerRadius;
        if (tuning.RadiatPowerRank > 0) flags |= SkillCastVisualFlags.LargeChargeArea;
        if (tuning.WamperRank > 0) flags |= SkillCastVisualFlags.GrowingRadius;
        return flags;
    }

    private static SkillVisualTheme ResolveTheme(SupershockPath path) => path switch
    {
        SupershockPath.ShellBreaker => SkillVisualTheme.ShellBreaker,
        SupershockPath.YangsPower => SkillVisualTheme.YangsPower,
        SupershockPath.GraosPower => SkillVisualTheme.GraosPower,
        _ => SkillVisualTheme.Supershock,
    };

    /// <summary>
    /// For a target exactly at the centre, the normalized direction falls back to +X, which avoids
    /// normalizing a zero-length vector.
    /// </summary>
    private static Vector2 ResolveOutward(Vector2 delta) => delta.LengthSquared() > 0.000001f ? Vector2.Normalize(delta) : Vector2.UnitX;

    private static int GetSpecializationRank(PlayerState player, int skillId) =>
        player.SkillLoadout.SkillStates.TryGetValue(skillId, out var state) ? Math.Clamp(state.Level, 0, 4) : 0;
}
