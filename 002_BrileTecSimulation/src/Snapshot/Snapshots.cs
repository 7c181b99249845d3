/*
 * Captures a player's state and server-wide counters as immutable values that can be read after a
 * simulation tick. PlayerSnapshot is a read-only struct with four shorter constructors, each of
 * which chains, directly or through one intermediate overload, into the single full constructor.
 * That full constructor is the only place fields are set and where values are normalised. It
 * replaces a null username, clamps equipment ids at zero and forces movement, danger and god-mode
 * flags off for dead players. PlayerSnapshot also acts as an IEntitySnapshot, mapping its X/Y
 * plane position onto world X/Z, while ServerStatsSnapshot is a sealed class that stores its
 * constructor arguments as given.
 */
using System;
using System.Text.Json;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Snapshot;

namespace BrileTec.Simulation.Snapshot
{
    /// <summary>
    /// Immutable snapshot of a player's state
    /// </summary>
    public readonly struct PlayerSnapshot : IEntitySnapshot
    {
        /// <summary>
        /// Also returned as IEntitySnapshot.EntityId, so it doubles as the entity id for code that
        /// reads snapshots through the interface.
        /// </summary>
        public int PlayerId { get; }
        public string Username { get; }
        public float X { get; }
        /// <summary>
        /// The IEntitySnapshot view reports this value as WorldZ, so Y here is the second axis of
        /// the ground plane.
        /// </summary>
        public float Y { get; }
        public float VelocityX { get; }
        public float VelocityY { get; }
        public bool IsAlive { get; }
        public bool IsRunning { get; }
        public bool IsInDanger { get; }
        public bool HasIncomingAttackWarning { get; }
        public float Health { get; }
        public float MaxHealth { get; }
        public int TeamId { get; }
        public int LastAttackTick { get; }
        /// <summary>
        /// LastAttackTick defaults to 0, but every constructor that omits this value sets it to -1.
        /// </summary>
        public int LastAttackCommitTick { get; }
        public float AttackDirX { get; }
        public float AttackDirY { get; }
        /// <summary>
        /// Any value other than AttackPhase.None makes IsAttacking true. Constructors without a
        /// phase argument set None with start tick 0 and a zero phase direction.
        /// </summary>
        public AttackPhase CurrentAttackPhase { get; }
        public int AttackPhaseStartTick { get; }
        public float AttackPhaseDirX { get; }
        public float AttackPhaseDirZ { get; }
        /// <summary>
        /// Constructors without explicit timings take windup, strike and recovery from
        /// AttackStateComponent.Default, so these carry real durations even when no attack is
        /// running.
        /// </summary>
        public int AttackWindupTicks { get; }
        public int AttackStrikeTicks { get; }
        public int AttackRecoveryTicks { get; }
        public int LockedTargetEntityId { get; }
        public CombatCore.Animation.CombatAnimationPreset ActiveAttackPreset { get; }
        /// <summary>Equipped main-hand item template id.</summary>
        public int EquippedWeaponTemplateId { get; }
        /// <summary>
        /// Like the main-hand id, this and the other slot ids are clamped to 0 or more by the full
        /// constructor. Overloads that omit them pass 0.
        /// </summary>
        public int EquippedOffhandTemplateId { get; }
        public int EquippedArmorTemplateId { get; }
        public int EquippedHelmetTemplateId { get; }
        public int EquippedBootsTemplateId { get; }
        public CombatCore.Attacks.WeaponStance WeaponStance { get; }
        public byte ActiveModifier { get; }
        public byte ActiveStyle { get; }
        public byte StaffRole { get; }
        public Shared.Diplomacy.DiplomacyTeam Team { get; }
        public Shared.Diplomacy.EngagementStance Stance { get; }
        public byte PartyColorSlot { get; }
        public bool GodModeActive { get; }
        public int Money { get; }
        /// <summary>Simulation ticks until respawn when dead (0 if alive).</summary>
        public int RespawnTicksRemaining { get; }
        /// <summary>Entity id of last damager (kill credit)</summary>
        public int KillerEntityId { get; }
        /// <summary>True while jumping / falling in the air.</summary>
        public bool IsAirborne { get; }
        /// <summary>Jump height while airborne (0 otherwise).</summary>
        public float JumpHeight { get; }
        /// <summary>Player is crouching</summary>
        public bool IsCrouching { get; }

        /// <summary>
        /// Shortest form: a living, stationary player at 100 of 100 health, team 0, attack tick 0
        /// and attack direction (0, 1). Everything else comes from the defaults of the overloads it
        /// chains through.
        /// </summary>
        public PlayerSnapshot(int playerId, string username, float x, float y)
            : this(playerId, username, x, y, 0f, 0f, true, 100f, 100f, 0, 0, 0f, 1f) { }

        /// <summary>
        /// Uses the same defaults as the shortest form but with caller-chosen velocity and alive
        /// flag. Passing isAlive false also clears the alive-gated flags in the full constructor.
        /// </summary>
        public PlayerSnapshot(int playerId, string username, float x, float y, float velX, float velY, bool isAlive)
            : this(playerId, username, x, y, velX, velY, isAlive, 100f, 100f, 0, 0, 0f, 1f) { }

        /// <summary>
        /// Chains positionally into the full constructor with no attack phase, default timings, the
        /// BasicChop preset, zero money, respawn, killer, target and equipment ids, and the default
        /// weapon stance. Because the arguments are positional, adding or reordering a parameter in
        /// the full constructor must be mirrored in this call.
        /// </summary>
        public PlayerSnapshot(int playerId, string username, float x, float y, float velX, float velY, bool isAlive, float health, float maxHealth, int teamId, int lastAttackTick, float attackDirX, float attackDirY, int lastAttackCommitTick = -1, bool isRunning = false, byte staffRole = 0, Shared.Diplomacy.DiplomacyTeam team = default, Shared.Diplomacy.EngagementStance stance = Shared.Diplomacy.EngagementStance.Friendly, bool isInDanger = false, byte partyColorSlot = 0, bool hasIncomingAttackWarning = false, bool isAirborne = false, float jumpHeight = 0f, bool godModeActive = false, bool isCrouching = false)
            : this(playerId, username, x, y, velX, velY, isAlive, health, maxHealth, teamId, lastAttackTick, attackDirX, attackDirY, AttackPhase.None, 0, 0f, 0f, AttackStateComponent.Default.WindupTicks, AttackStateComponent.Default.StrikeTicks, AttackStateComponent.Default.RecoveryTicks, 0, 0, 0, lastAttackCommitTick, 0, CombatCore.Animation.CombatAnimationPreset.BasicChop, 0, isRunning, 0, 0, staffRole, team, stance, isInDanger, partyColorSlot, hasIncomingAttackWarning, default, isAirborne, jumpHeight, godModeActive, 0, 0, 0, 0, isCrouching) { }

        /// <summary>
        /// Sets the attack-phase and economy fields but fixes the rest: commit tick -1, Friendly
        /// stance, default team and weapon stance, every flag false and all equipment ids 0.
        /// </summary>
        public PlayerSnapshot(int playerId, string username, float x, float y, float velX, float velY, bool isAlive, float health, float maxHealth, int teamId, int lastAttackTick, float attackDirX, float attackDirY, AttackPhase attackPhase, int attackPhaseStartTick, float attackPhaseDirX, float attackPhaseDirZ, int attackWindupTicks, int attackStrikeTicks, int attackRecoveryTicks, int money, int respawnTicksRemaining, int killerEntityId)
            : this(playerId, username, x, y, velX, velY, isAlive, health, maxHealth, teamId, lastAttackTick, attackDirX, attackDirY, attackPhase, attackPhaseStartTick, attackPhaseDirX, attackPhaseDirZ, attackWindupTicks, attackStrikeTicks, attackRecoveryTicks, money, respawnTicksRemaining, killerEntityId, -1, 0, CombatCore.Animation.CombatAnimationPreset.BasicChop, 0, false, 0, 0, 0, default, Shared.Diplomacy.EngagementStance.Friendly, false, 0, false, default, false, 0f, false, 0, 0, 0, 0, false) { }

        /// <summary>
        /// The only constructor that assigns fields. Every other overload ends here, so
        /// normalisation rules added in this body apply to all of them.
        /// </summary>
        public PlayerSnapshot(
            int playerId,
            string username,
            float x,
            float y,
            float velX,
            float velY,
            bool isAlive,
            float health,
            float maxHealth,
            int teamId,
            int lastAttackTick,
            float attackDirX,
            float attackDirY,
            AttackPhase attackPhase,
            int attackPhaseStartTick,
            float attackPhaseDirX,
            float attackPhaseDirZ,
            int attackWindupTicks,
            int attackStrikeTicks,
            int attackRecoveryTicks,
            int money = 0,
            int respawnTicksRemaining = 0,
            int killerEntityId = 0,
            int lastAttackCommitTick = -1,
            int lockedTargetEntityId = 0,
            CombatCore.Animation.CombatAnimationPreset activeAttackPreset = CombatCore.Animation.CombatAnimationPreset.BasicChop,
            int equippedWeaponTemplateId = 0,
            bool isRunning = false,
            byte activeModifier = 0,
            byte activeStyle = 0,
            byte staffRole = 0,
            Shared.Diplomacy.DiplomacyTeam team = default,
            Shared.Diplomacy.EngagementStance stance = Shared.Diplomacy.EngagementStance.Friendly,
            bool isInDanger = false,
            byte partyColorSlot = 0,
            bool hasIncomingAttackWarning = false,
            CombatCore.Attacks.WeaponStance weaponStance = default,
            bool isAirborne = false,
            float jumpHeight = 0f,
            bool godModeActive = false,
            int equippedOffhandTemplateId = 0,
            int equippedArmorTemplateId = 0,
            int equippedHelmetTemplateId = 0,
            int equippedBootsTemplateId = 0,
            bool isCrouching = false)
        {
            PlayerId = playerId;
            // A null username becomes an empty string, so readers never see null.
            Username = username ?? "";
            X = x;
            Y = y;
            VelocityX = velX;
            VelocityY = velY;
            IsAlive = isAlive;
            // Status flags are ANDed with isAlive, so for a dead player running, danger, incoming
            // warning, airborne, god mode and crouching read false whatever was passed.
            IsRunning = isAlive && isRunning;
            IsInDanger = isAlive && isInDanger;
            HasIncomingAttackWarning = isAlive && hasIncomingAttackWarning;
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
            // Negative ids are clamped to zero (for example, -5 is stored as 0), which matches the
            // value overloads pass when no item is given.
            EquippedWeaponTemplateId = Math.Max(0, equippedWeaponTemplateId);
            EquippedOffhandTemplateId = Math.Max(0, equippedOffhandTemplateId);
            EquippedArmorTemplateId = Math.Max(0, equippedArmorTemplateId);
            EquippedHelmetTemplateId = Math.Max(0, equippedHelmetTemplateId);
            EquippedBootsTemplateId = Math.Max(0, equippedBootsTemplateId);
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
            IsAirborne = isAlive && isAirborne;
            // The height is kept only when the player is both alive and airborne. For example,
            // alive with isAirborne false and jumpHeight 2.5 stores 0.
            JumpHeight = isAlive && isAirborne ? jumpHeight : 0f;
            GodModeActive = isAlive && godModeActive;
            IsCrouching = isAlive && isCrouching;
        }

        /// <summary>
        /// Fraction of max health, so 30 of 120 gives 0.25. A MaxHealth of 0 or less returns 0
        /// instead of dividing. Health above MaxHealth is not clamped, so the result can exceed 1.
        /// </summary>
        public float HealthPercent => MaxHealth > 0 ? Health / MaxHealth : 0f;
        public bool IsAttacking => CurrentAttackPhase != AttackPhase.None;

        /// <summary>
        /// Explicit interface members let generic entity code read the snapshot without adding
        /// public names, and the plane position Y is reported as WorldZ.
        /// </summary>
        int IEntitySnapshot.EntityId => PlayerId;
        float IEntitySnapshot.WorldX => X;
        float IEntitySnapshot.WorldZ => Y;
        float IEntitySnapshot.AttackPhaseDirX => AttackPhaseDirX;
        float IEntitySnapshot.AttackPhaseDirZ => AttackPhaseDirZ;
    }

    /// <summary>
    /// Complete server statistics snapshot for monitoring
    /// </summary>
    public sealed class ServerStatsSnapshot
    {
        public int TickRate { get; }
        public bool PhysicsEnabled { get; }
        public bool AiEnabled { get; }
        public int ConnectedPlayers { get; }
        public int AlivePlayers { get; }
        public int TotalAgents { get; }
        public int AliveAgents { get; }
        public int TotalTowers { get; }
        public int AliveTowers { get; }
        public int ActiveProjectiles { get; }
        public int CommandsProcessed { get; }
        public int SnapshotsSent { get; }
        public float UptimeSeconds { get; }

        /// <summary>
        /// Stores every argument unchanged with no validation. Alive counts are not checked against
        /// their totals, and negative values pass through.
        /// </summary>
        public ServerStatsSnapshot(
            int tickRate,
            bool physicsEnabled,
            bool aiEnabled,
            int connectedPlayers,
            int alivePlayers,
            int totalAgents,
            int aliveAgents,
            int totalTowers,
            int aliveTowers,
            int activeProjectiles,
            int commandsProcessed,
            int snapshotsSent,
            float uptimeSeconds)
        {
            TickRate = tickRate;
            PhysicsEnabled = physicsEnabled;
            AiEnabled = aiEnabled;
            ConnectedPlayers = connectedPlayers;
            AlivePlayers = alivePlayers;
            TotalAgents = totalAgents;
            AliveAgents = aliveAgents;
            TotalTowers = totalTowers;
            AliveTowers = aliveTowers;
            ActiveProjectiles = activeProjectiles;
            CommandsProcessed = commandsProcessed;
            SnapshotsSent = snapshotsSent;
            UptimeSeconds = uptimeSeconds;
        }
    }
}
