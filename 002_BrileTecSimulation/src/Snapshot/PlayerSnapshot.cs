/*
 * Captures one player's state at a single moment as an immutable value that readers can also reach
 * through the IEntitySnapshot interface. The four shorter constructors each add defaults and
 * forward down a chain to the full constructor, which assigns every property. That constructor
 * normalises its input: a null username becomes empty, negative equipment template IDs are raised
 * to 0, and the status flags are ANDed with the alive flag so a dead player never reports them.
 * Bow frame, combat data and device values start at fixed defaults and can be replaced only
 * through init accessors.
 */
using CombatCore.Animation;
using CombatCore.Attacks;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Diplomacy;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// プレイヤー 1 人分の不変スナップショット。
/// 
/// <para>
/// 主な内容:
/// - プレイヤー ID + ユーザー名
/// - 位置 + 速度
/// - HP / MaxHP / 死亡状態
/// - 攻撃フェーズ・装備・外交状態
/// </para>
/// 
/// <para>
/// 走行・危険・被攻撃予告・空中・ゴッドモード・しゃがみの各フラグは
/// 生存中のみ true になる。
/// </para>
/// </summary>
public readonly struct PlayerSnapshot : IEntitySnapshot
{
    public int PlayerId { get; }
    /// <summary>
    /// BowFrame and Combat are init-only, and the full constructor resets them to default and null,
    /// so a caller who needs them sets them in an object initializer after construction.
    /// </summary>
    public BowReleaseFrame? BowFrame { get; init; }
    public ActorCombatSnapshot? Combat { get; init; }

    public string Username { get; }

    /// <summary>
    /// Y is reported to IEntitySnapshot as WorldZ, not as a vertical coordinate.
    /// </summary>
    public float X { get; }
    public float Y { get; }
    public float VelocityX { get; }
    public float VelocityY { get; }

    /// <summary>
    /// 利用者可読の生死フラグ。
    /// </summary>
    public bool IsAlive { get; }
    /// <summary>
    /// Each flag is stored as the given value ANDed with IsAlive, so for a dead player it is false
    /// whatever the caller passed.
    /// </summary>
    public bool IsRunning { get; }
    public bool IsInDanger { get; }
    public bool HasIncomingAttackWarning { get; }

    public float Health { get; }
    public float MaxHealth { get; }

    public int TeamId { get; }

    /// <summary>
    /// Every constructor that does not take LastAttackCommitTick explicitly sets it to -1, while
    /// the short constructors set LastAttackTick to 0.
    /// </summary>
    public int LastAttackTick { get; }
    public int LastAttackCommitTick { get; }
    public float AttackDirX { get; }
    public float AttackDirY { get; }

    /// <summary>
    /// Constructors that do not take these values start at Steady, with start tick 0, a zero
    /// direction and the durations from AttackStateComponent.Default.
    /// </summary>
    public AttackPhase CurrentAttackPhase { get; }
    public int AttackPhaseStartTick { get; }
    public float AttackPhaseDirX { get; }
    public float AttackPhaseDirZ { get; }
    public int AttackWindupTicks { get; }
    public int AttackStrikeTicks { get; }
    public int AttackRecoveryTicks { get; }

    /// <summary>攻撃開始時点のターゲット EntityId（0 = なし）。</summary>
    public int LockedTargetEntityId { get; }

    public CombatAnimationPreset ActiveAttackPreset { get; }
    /// <summary>
    /// The constructor raises each template ID to at least 0, so an input of -5 is stored as 0.
    /// </summary>
    public int EquippedWeaponTemplateId { get; }
    public int EquippedOffhandTemplateId { get; }
    public int EquippedArmorTemplateId { get; }
    public int EquippedHelmetTemplateId { get; }
    public int EquippedBootsTemplateId { get; }
    public int EquippedDeviceTemplateId { get; }
    /// <summary>
    /// DeviceCharge starts at 2 and DeviceRecoveryRemainingSeconds at 0; because both are
    /// init-only, these values hold unless an object initializer overrides them.
    /// </summary>
    public int DeviceCharge { get; init; }
    public float DeviceRecoveryRemainingSeconds { get; init; }
    public WeaponStance WeaponStance { get; }

    public byte ActiveModifier { get; }

    public byte ActiveStyle { get; }

    public byte StaffRole { get; }

    public DiplomacyTeam Team { get; }
    public EngagementStance Stance { get; }

    /// <summary>所属パーティーの色スロット。0 = なし。
    /// </summary>
    public byte PartyColorSlot { get; }
    public bool GodModeActive { get; }

    /// <summary>
    /// プレイヤー所持ゴールド。
    /// </summary>
    public int Money { get; }

    /// <summary>
    /// Only the two constructors that take money set these values; the shorter constructors leave
    /// them at 0.
    /// </summary>
    public int RespawnTicksRemaining { get; }
    public int KillerEntityId { get; }
    /// <summary>
    /// IsAirborne and IsCrouching follow the alive rule; JumpHeight is kept only while the player
    /// is both alive and airborne, otherwise it is 0.
    /// </summary>
    public bool IsAirborne { get; }
    public float JumpHeight { get; }
    public bool IsCrouching { get; }

    /// <summary>
    /// Produces an alive, motionless player at (x, y).
    /// </summary>
    public PlayerSnapshot(int playerId, string username, float x, float y)
        : this(playerId, username, x, y, 0f, 0f, true)
    {
    }

    /// <summary>
    /// Fills in health 100 of 100, team 0, last attack tick 0 and attack direction (0, 1) before
    /// forwarding.
    /// </summary>
    public PlayerSnapshot(int playerId, string username, float x, float y, float velX, float velY, bool isAlive)
        : this(playerId, username, x, y, velX, velY, isAlive, 100f, 100f, 0, 0, 0f, 1f)
    {
    }

    /// <summary>
    /// Keeps the player out of an attack: the phase is Steady, the durations come from
    /// AttackStateComponent.Default, and each optional flag is passed by name to the full
    /// constructor.
    /// </summary>
    public PlayerSnapshot(
        int playerId, string username, float x, float y, float velX, float velY, bool isAlive,
        float health, float maxHealth, int teamId, int lastAttackTick, float attackDirX, float attackDirY,
        int lastAttackCommitTick = -1, bool isRunning = false, byte staffRole = 0,
        DiplomacyTeam team = DiplomacyTeam.Neutral, EngagementStance stance = EngagementStance.Defensive,
        bool isInDanger = false, byte partyColorSlot = 0, bool hasIncomingAttackWarning = false,
        bool isAirborne = false, float jumpHeight = 0f, bool godModeActive = false, bool isCrouching = false)
        : this(playerId, username, x, y, velX, velY, isAlive, health, maxHealth, teamId, lastAttackTick, attackDirX, attackDirY,
            AttackPhase.Steady, 0, 0f, 0f,
            AttackStateComponent.Default.WindupTicks,
            AttackStateComponent.Default.StrikeTicks,
            AttackStateComponent.Default.RecoveryTicks,
            lastAttackCommitTick: lastAttackCommitTick,
            isRunning: isRunning,
            staffRole: staffRole,
            team: team,
            stance: stance,
            isInDanger: isInDanger,
            partyColorSlot: partyColorSlot,
            hasIncomingAttackWarning: hasIncomingAttackWarning,
            isAirborne: isAirborne,
            jumpHeight: jumpHeight,
            godModeActive: godModeActive,
            isCrouching: isCrouching)
    {
    }

    /// <summary>
    /// Positional overload for callers that supply money, respawn and killer data; it forwards with
    /// LastAttackCommitTick fixed at -1 and every later option at its default.
    /// </summary>
    public PlayerSnapshot(
        int playerId, string username, float x, float y, float velX, float velY, bool isAlive,
        float health, float maxHealth, int teamId, int lastAttackTick, float attackDirX, float attackDirY,
        AttackPhase attackPhase, int attackPhaseStartTick, float attackPhaseDirX, float attackPhaseDirZ,
        int attackWindupTicks, int attackStrikeTicks, int attackRecoveryTicks,
        int money, int respawnTicksRemaining, int killerEntityId)
        : this(playerId, username, x, y, velX, velY, isAlive, health, maxHealth, teamId, lastAttackTick, attackDirX, attackDirY,
            attackPhase, attackPhaseStartTick, attackPhaseDirX, attackPhaseDirZ,
            attackWindupTicks, attackStrikeTicks, attackRecoveryTicks,
            money, respawnTicksRemaining, killerEntityId,
            lastAttackCommitTick: -1)
    {
    }

    public PlayerSnapshot(
        int playerId, string username, float x, float y, float velX, float velY, bool isAlive,
        float health, float maxHealth, int teamId, int lastAttackTick, float attackDirX, float attackDirY,
        AttackPhase attackPhase, int attackPhaseStartTick, float attackPhaseDirX, float attackPhaseDirZ,
        int attackWindupTicks, int attackStrikeTicks, int attackRecoveryTicks,
        int money = 0, int respawnTicksRemaining = 0, int killerEntityId = 0,
        int lastAttackCommitTick = -1, int lockedTargetEntityId = 0,
        CombatAnimationPreset activeAttackPreset = CombatAnimationPreset.Default,
        int equippedWeaponTemplateId = 0, bool isRunning = false,
        byte activeModifier = 0, byte activeStyle = 0, byte staffRole = 0,
        DiplomacyTeam team = DiplomacyTeam.Neutral, EngagementStance stance = EngagementStance.Defensive,
        bool isInDanger = false, byte partyColorSlot = 0, bool hasIncomingAttackWarning = false,
        WeaponStance weaponStance = WeaponStance.Default,
        bool isAirborne = false, float jumpHeight = 0f, bool godModeActive = false,
        int equippedOffhandTemplateId = 0, int equippedArmorTemplateId = 0,
        int equippedHelmetTemplateId = 0, int equippedBootsTemplateId = 0,
        bool isCrouching = false, int equippedDeviceTemplateId = 0)
    {
        // Init-only members get defined values here; object initializers run after this body and
        // can replace them.
        BowFrame = default;
        Combat = null;
        DeviceRecoveryRemainingSeconds = 0f;
        DeviceCharge = 2;
        PlayerId = playerId;
        // Username is never null, because a null input is stored as an empty string.
        Username = username ?? "";
        X = x;
        Y = y;
        VelocityX = velX;
        VelocityY = velY;
        IsAlive = isAlive;
        // Non-short-circuit AND: isAlive false with isRunning true yields false.
        IsRunning = isAlive & isRunning;
        IsInDanger = isAlive & isInDanger;
        HasIncomingAttackWarning = isAlive & hasIncomingAttackWarning;
        Health = health;
        MaxHealth = maxHealth;
        TeamId = teamId;
        LastAttackTick = lastAttackTick;
        LastAttackCommitTick = lastAttackCommitTick;
        AttackDirX = attackDirX;
        AttackDirY = attackDirY;
        CurrentAttackPhase = attackPhase;
        AttackPhaseStartTick = attackPhaseStartTick;
        AttackPhaseDirX = attackPhaseDirX;
        AttackPhaseDirZ = attackPhaseDirZ;
        AttackWindupTicks = attackWindupTicks;
        AttackStrikeTicks = attackStrikeTicks;
        AttackRecoveryTicks = attackRecoveryTicks;
        LockedTargetEntityId = lockedTargetEntityId;
        ActiveAttackPreset = activeAttackPreset;
        // An input of -1 becomes 0; positive IDs pass through unchanged.
        EquippedWeaponTemplateId = System.Math.Max(0, equippedWeaponTemplateId);
        EquippedOffhandTemplateId = System.Math.Max(0, equippedOffhandTemplateId);
        EquippedArmorTemplateId = System.Math.Max(0, equippedArmorTemplateId);
        EquippedHelmetTemplateId = System.Math.Max(0, equippedHelmetTemplateId);
        EquippedBootsTemplateId = System.Math.Max(0, equippedBootsTemplateId);
        EquippedDeviceTemplateId = System.Math.Max(0, equippedDeviceTemplateId);
        Money = money;
        RespawnTicksRemaining = respawnTicksRemaining;
        KillerEntityId = killerEntityId;
        ActiveModifier = activeModifier;
        ActiveStyle = activeStyle;
        StaffRole = staffRole;
        Team = team;
        Stance = stance;
        PartyColorSlot = partyColorSlot;
        WeaponStance = weaponStance;
        IsAirborne = isAlive & isAirborne;
        // & binds tighter than ?:, so the height survives only when both flags are true; for
        // example, dead and airborne with 1.5 gives IsAirborne false and JumpHeight 0.
        JumpHeight = isAlive & isAirborne ? jumpHeight : 0f;
        GodModeActive = isAlive & godModeActive;
        IsCrouching = isAlive & isCrouching;
    }

    /// <summary>利用者表示用体力比。</summary>
    public float HealthPercent
        => MaxHealth <= 0f ? 0f : Health / MaxHealth;
    /// <summary>
    /// HealthPercent returns 0 when MaxHealth is 0 or negative and is not clamped otherwise, so 25
    /// of 100 gives 0.25 and 150 of 100 gives 1.5. IsAttacking is true for every phase other than
    /// Steady.
    /// </summary>
    public bool IsAttacking
        => CurrentAttackPhase != AttackPhase.Steady;

    /// <summary>
    /// These explicit interface members report the player ID as the entity ID and the planar Y as
    /// WorldZ, so code reading through IEntitySnapshot sees the X/Z plane.
    /// </summary>
    int IEntitySnapshot.EntityId => PlayerId;
    float IEntitySnapshot.WorldX => X;
    float IEntitySnapshot.WorldZ => Y;
    float IEntitySnapshot.AttackPhaseDirX => AttackPhaseDirX;
    float IEntitySnapshot.AttackPhaseDirZ => AttackPhaseDirZ;
}
