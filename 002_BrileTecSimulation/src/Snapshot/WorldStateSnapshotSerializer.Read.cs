/*
 * Decodes a little-endian binary world-state payload into a WorldStateSnapshot, reading fields in
 * one fixed order with a single running offset. The first byte's flags decide which optional
 * blocks follow the mandatory player, tower, agent and tower-debris lists, and whether player and
 * agent records use the longer attack-phase layout. After those flagged blocks, trailing sections
 * are found by a leading 32-bit marker and probed in a fixed sequence; several of these probes are
 * handed the player, agent, tower, projectile or gold arrays built earlier, so those arrays must
 * already exist when the probes run. Counts and lengths are checked before reads and allocations,
 * and most bad input throws InvalidDataException. An optional final block supplies the object plan
 * receipts returned through the out parameters.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Numerics;
using System.Text;
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using BrileTec.Shared.AI;
using BrileTec.Shared.Diplomacy;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Wave;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Snapshot;

public static partial class WorldStateSnapshotSerializer
{
    /// <summary>
    /// Returns the decoded snapshot. The three out values are non-null only when the final
    /// object-transport block is present: receipt and stateReference always come together, and
    /// layoutReceipt is set only when 52 more bytes follow them. Throws InvalidDataException for
    /// short, truncated or inconsistent input. Bytes after the last recognised section are ignored
    /// when that block is absent.
    /// </summary>
    public static WorldStateSnapshot FromBytes(
        ReadOnlySpan<byte> data,
        out ObjectPlanReceipt? receipt,
        out ObjectPlanStateReference? stateReference,
        out ObjectPlanReceipt? layoutReceipt)
    {
        // All three out values start as null because C# requires them to be assigned on every
        // return path, and only the object-transport block at the very end ever sets them.
        receipt = null;
        stateReference = null;
        layoutReceipt = null;
        // The fixed header is the flags byte, the 4-byte tick and the 4-byte player count, 1 + 4 +
        // 4 = 9 bytes, which is the minimum the message reports. Without these bytes the counts
        // cannot be read.
        if (data.Length < HeaderSize)
            throw new InvalidDataException($"Snapshot payload too short: {data.Length} bytes, need at least 9.");

        // Each bit tested below turns on one optional block or layout. Bits that are not tested
        // here have no effect on decoding.
        byte flags = data[0];
        bool hasArena = (flags & FlagHasArena) != 0;
        bool hasNavGrid = (flags & FlagHasGrid) != 0;
        bool hasProjectiles = (flags & FlagHasProjectiles) != 0;
        // The attack-phase flag is the one switch that changes record layout rather than adding a
        // block: it lengthens every player record by the attack-phase block and every agent record
        // by 12 bytes of tick counts. Writer and reader must therefore agree on it for the whole
        // payload, not per record.
        bool isV3 = (flags & FlagHasAttackPhaseData) != 0;
        bool hasAgentPaths = (flags & FlagHasAgentPaths) != 0;
        bool hasWaveState = (flags & FlagHasWave) != 0;
        bool hasGameMessages = (flags & FlagHasGameMessages) != 0;
        bool hasServerStats = (flags & FlagHasServerStats) != 0;
        // offset is the single cursor shared by every read below. Each block advances it by
        // exactly the bytes it consumed, so one miscounted step shifts every field after it.
        int offset = 1;

        // Every multi-byte value is little-endian and is read through BinaryPrimitives, which
        // gives the same result on any host byte order.
        int tick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        int playerCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        // A negative count must be rejected before the size check below, because a negative
        // product would always be less than the bytes remaining and would pass that check.
        if (playerCount < 0) throw new InvalidDataException($"Invalid player count: {playerCount} (dataLen={data.Length}).");
        // Bound the count before allocating. Every player takes at least the 5-byte header (player id
        // + username length) plus the fixed body, even with an empty username. The long cast stops a huge
        // count from wrapping int and slipping past the test.
        if ((long)playerCount * (5 + PlayerBaseDataSize + (isV3 ? PlayerAttackPhaseDataSize : 0)) > data.Length - offset)
            throw new InvalidDataException("Snapshot payload truncated (player data).");

        // Allocation is safe to size from the count only because the bound above has already tied
        // it to the bytes actually present.
        var players = new PlayerSnapshot[playerCount];
        for (int i = 0; i < playerCount; i++)
        {
            // Usernames vary in length, so the bound above cannot cover them. Each record is checked
            // again: first its 5-byte header, then the id plus the fixed body.
            if (offset + 5 > data.Length)
                throw new InvalidDataException("Snapshot payload truncated (player header).");
            // Each player record begins with the id and a one-byte username length, then the
            // username bytes, then the fixed body.
            int playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // There is one length byte, so a username is 0–255 bytes.
            int usernameLength = data[offset];
            offset += 1;

            // pSize is the same fixed body size used in the bound above. Adding the username
            // length here keeps every read through jumpHeight, and through the whole V3 block when
            // present, inside data, so no later read in this iteration needs its own check.
            int pSize = PlayerBaseDataSize + (isV3 ? PlayerAttackPhaseDataSize : 0);
            if (offset + usernameLength + pSize > data.Length)
                throw new InvalidDataException("Snapshot payload truncated (player data).");
            // The username is taken straight from the span through NameInterner without a copy
            // into a separate buffer here; a zero length gives an empty slice.
            string username = NameInterner.GetOrAdd(data.Slice(offset, usernameLength));
            offset += usernameLength;
            // Position and velocity are four consecutive floats: x, y, then velocity x and
            // velocity y.
            float x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float y = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float velocityX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float velocityY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Bits 1–6 only count when bit 0 (alive) is set. With bit 0 clear, running, in danger,
            // incoming-attack warning, airborne, god mode and crouching all decode false, whatever
            // those bits hold.
            byte stateFlags = data[offset];
            bool isAlive = (stateFlags & 0x01) != 0;
            bool isRunning = isAlive && (stateFlags & 0x02) != 0;
            bool isInDanger = isAlive && (stateFlags & 0x04) != 0;
            bool hasIncomingAttackWarning = isAlive && (stateFlags & 0x08) != 0;
            bool isAirborne = isAlive && (stateFlags & 0x10) != 0;
            bool godModeActive = isAlive && (stateFlags & 0x20) != 0;
            bool isCrouching = isAlive && (stateFlags & 0x40) != 0;
            // The state-flags byte is consumed whether or not the player is alive, so the layout
            // does not change with the alive bit.
            offset++;
            float health = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float maxHealth = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            int teamId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int lastAttackTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int lastAttackCommitTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            float attackDirX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float attackDirY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Staff role, diplomacy team, stance, party colour slot and jump height take one byte
            // each. Casting a byte to an enum in C# does not validate it, so an unknown value
            // passes through as an undefined member instead of throwing.
            byte staffRole = data[offset];
            offset += 1;
            DiplomacyTeam diplomacyTeam = (DiplomacyTeam)data[offset]; offset += 1;
            EngagementStance stance = (EngagementStance)data[offset]; offset += 1;
            byte partyColorSlot = data[offset]; offset += 1;
            // Jump height travels as hundredths in one byte, so it ranges from 0 to 2.55. For
            // example, a stored 150 decodes to 1.5, and any finer precision is lost on the wire.
            float jumpHeight = data[offset] / 100f; offset += 1;
            // The V3 block holds attack-phase timing and direction, money, respawn and killer
            // data, the locked target, preset, weapon, modifier, style, weapon stance and four
            // more equipment template ids, in exactly this order.
            if (isV3)
            {
                // The attack phase is a single byte cast to AttackPhase; the three tick counts
                // that follow give the windup, strike and recovery lengths.
                var attackPhase = (AttackPhase)data[offset]; offset += 1;
                int attackPhaseStartTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                float attackPhaseDirX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)); offset += 4;
                float attackPhaseDirZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)); offset += 4;
                int attackWindupTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                int attackStrikeTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                int attackRecoveryTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                int money = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                int respawnTicksRemaining = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                int killerEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                int lockedTargetEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                var activeAttackPreset = (CombatAnimationPreset)data[offset]; offset += 1;
                int equippedWeaponTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                byte activeModifier = data[offset]; offset += 1;
                byte activeStyle = data[offset]; offset += 1;
                var weaponStance = (WeaponStance)data[offset]; offset += 1;
                int equippedOffhandTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                int equippedArmorTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                int equippedHelmetTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                int equippedBootsTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                // The final 0 fills a constructor argument that has no bytes in the player record.
                players[i] = new PlayerSnapshot(playerId, username, x, y, velocityX, velocityY, isAlive, health, maxHealth, teamId, lastAttackTick, attackDirX, attackDirY, attackPhase, attackPhaseStartTick, attackPhaseDirX, attackPhaseDirZ, attackWindupTicks, attackStrikeTicks, attackRecoveryTicks, money, respawnTicksRemaining, killerEntityId, lastAttackCommitTick, lockedTargetEntityId, activeAttackPreset, equippedWeaponTemplateId, isRunning, activeModifier, activeStyle, staffRole, diplomacyTeam, stance, isInDanger, partyColorSlot, hasIncomingAttackWarning, weaponStance, isAirborne, jumpHeight, godModeActive, equippedOffhandTemplateId, equippedArmorTemplateId, equippedHelmetTemplateId, equippedBootsTemplateId, isCrouching, 0);
            }
            else
            {
                // Without the flag the shorter PlayerSnapshot overload is used. No attack-phase,
                // money, respawn, preset or equipment bytes are read, so offset advances only past
                // the base body.
                players[i] = new PlayerSnapshot(playerId, username, x, y, velocityX, velocityY, isAlive, health, maxHealth, teamId, lastAttackTick, attackDirX, attackDirY, lastAttackCommitTick, isRunning, staffRole, diplomacyTeam, stance, isInDanger, partyColorSlot, hasIncomingAttackWarning, isAirborne, jumpHeight, godModeActive, isCrouching);
            }
        }

        // Each list count gets its own 4-byte check, because the preceding variable-length records
        // leave no fixed guarantee of what remains.
        if (offset + 4 > data.Length)
            throw new InvalidDataException("Snapshot payload truncated (tower count).");
        int towerCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // As with players, a negative tower count is rejected first so that it cannot slip past
        // the size bound as a negative product.
        if (towerCount < 0)
            throw new InvalidDataException($"Invalid tower count: {towerCount} (offset={offset}, dataLen={data.Length}).");
        // This rejects the payload before allocation when the count cannot fit in the bytes that
        // remain; the long cast keeps a huge count from wrapping.
        if ((long)towerCount * TowerDataSize > data.Length - offset)
            throw new InvalidDataException("Snapshot payload truncated (tower data).");

        var towers = new TowerSnapshot[towerCount];
        for (int i = 0; i < towerCount; i++)
        {
            // Tower records have no variable part, so this per-record check repeats what the bound
            // above already proved. It still keeps every read in the iteration inside data as long
            // as TowerDataSize covers the fields read below.
            if (offset + TowerDataSize > data.Length)
                throw new InvalidDataException("Snapshot payload truncated (tower data).");
            int towerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int ownerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            float towerPosX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            // The three components are read at offset, offset + 4 and offset + 8, then offset
            // advances by 12 in a single step. The same pattern recurs for every three-float
            // vector below.
            float towerPosY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
            float towerPosZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
            offset += 12;
            float turretDirX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            float turretDirY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
            float turretDirZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
            offset += 12;
            int currentTargetId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int teamId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            float health = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float maxHealth = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float attackRange = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Any non-zero byte decodes as true for the one-byte booleans in this record.
            bool isAlive = data[offset] != 0;
            offset += 1;
            var attackPhase = (AttackPhase)data[offset];
            offset += 1;
            int lastAttackCommitTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int attackPhaseStartTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            float attackDirX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float attackDirZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            int attackWindupTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            int attackStrikeTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            int attackRecoveryTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            int lockedTargetEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            // The preset, build piece kind and the build and rotation fields that follow describe
            // the tower as a build piece, including its construction window and progress.
            var activeAttackPreset = (CombatAnimationPreset)data[offset]; offset += 1;
            int buildTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            var buildPieceKind = (BuildPieceKind)data[offset]; offset += 1;
            int rotation = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            int buildStartedTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            int buildCompleteTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            float buildProgress = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)); offset += 4;
            bool isUnderConstruction = data[offset] != 0;
            offset += 1;
            // The fields read above total 109 bytes. The trailing 0L, 0 and false fill constructor
            // arguments that have no bytes in the tower record.
            towers[i] = new TowerSnapshot(towerId, ownerPlayerId, new Vector3(towerPosX, towerPosY, towerPosZ), new Vector3(turretDirX, turretDirY, turretDirZ), currentTargetId, teamId, health, maxHealth, attackRange, isAlive, attackPhase, attackPhaseStartTick, attackDirX, attackDirZ, attackWindupTicks, attackStrikeTicks, attackRecoveryTicks, lastAttackCommitTick, lockedTargetEntityId, activeAttackPreset, buildTemplateId, buildPieceKind, rotation, buildStartedTick, buildCompleteTick, buildProgress, isUnderConstruction, 0L, 0, false);
        }
        // The agent count sits directly after the last tower record, with no marker or padding
        // between them.
        if (offset + 4 > data.Length)
            throw new InvalidDataException("Snapshot payload truncated (agent count).");
        int agentCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // This is the same negative-count guard used for players and towers, for the same reason.
        if (agentCount < 0)
            throw new InvalidDataException($"Invalid agent count: {agentCount} (offset={offset}, dataLen={data.Length}).");
        // This is the minimum size per agent: a 5-byte header plus the fixed body, plus 12 in V3
        // for windup, strike and recovery ticks. These literals repeat the sizes in
        // agentRecordSize below, so change both together.
        if ((long)agentCount * (5 + 70 + (isV3 ? 12 : 0)) > data.Length - offset)
            throw new InvalidDataException("Snapshot payload truncated (agent data).");

        // The array is sized from a count that has already been bounded against the remaining
        // bytes by the check above.
        var agents = new AIAgentSnapshot[agentCount];
        for (int i = 0; i < agentCount; i++)
        {
            // The 5-byte header is the agent id and one name-length byte, checked first so both
            // can be read before the full record size is known.
            if (offset + 5 > data.Length)
                throw new InvalidDataException("Snapshot payload truncated (agent header).");
            int agentId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // One length byte limits an agent name to 0–255 bytes.
            int nameLen = data[offset];
            offset += 1;
            // agentRecordSize repeats the literals in the bound above. The per-record check adds
            // the name length, so the fixed body and the optional V3 ticks read below need no
            // further checks.
            int agentRecordSize = 70 + (isV3 ? 12 : 0);
            if (offset + nameLen + agentRecordSize > data.Length)
                throw new InvalidDataException("Snapshot payload truncated (agent data).");
            // Agent names go through the same NameInterner call as player usernames.
            string agentName = NameInterner.GetOrAdd(data.Slice(offset, nameLen));
            offset += nameLen;
            // Agents carry only x and z positions on the wire, unlike towers, which send a full
            // Vector3.
            float agentX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float agentZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            // The AI state byte is cast unchecked, like the other enum bytes in this method.
            var agentState = (AIState)data[offset];
            offset += 1;
            float facingX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            float facingY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
            float facingZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
            offset += 12;
            int agentTargetEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int agentTeamId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            float aHealth = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float aMaxHealth = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Alive, the attack phase, the preset, the weapon type, the archetype and the
            // companion flag are one byte each; the rest of the record is 4-byte values.
            bool aIsAlive = data[offset] != 0;
            offset += 1;
            var aPhase = (AttackPhase)data[offset];
            offset += 1;
            int aLastAttackCommitTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int aPhaseStartTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            float aDirX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float aDirZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            int aLockedTargetEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var aPreset = (CombatAnimationPreset)data[offset];
            offset += 1;
            var aWeaponType = (WeaponType)data[offset];
            offset += 1;
            byte aArchetypeId = data[offset];
            offset += 1;
            int aCreatureTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int aOwnerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Any non-zero byte decodes as true for the companion flag.
            bool aIsCompanion = data[offset] != 0;
            offset += 1;
            // With the V3 flag, each agent record carries its own windup, strike and recovery tick
            // counts as three more ints.
            if (isV3)
            {
                int aWindupTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int aStrikeTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int aRecoveryTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                // Behaviour type, special ability and the last three numeric arguments are fixed
                // here as Aggressive, None and zeros, because the agent record carries no bytes
                // for them. The agents array is passed to the section readers further down.
                agents[i] = new AIAgentSnapshot(agentId, agentName, agentX, agentZ, agentState, new Vector3(facingX, facingY, facingZ), agentTargetEntityId, agentTeamId, aHealth, aMaxHealth, aIsAlive, aPhase, aPhaseStartTick, aDirX, aDirZ, aWindupTicks, aStrikeTicks, aRecoveryTicks, aLastAttackCommitTick, aLockedTargetEntityId, aPreset, aWeaponType, aArchetypeId, aCreatureTemplateId, aOwnerPlayerId, aIsCompanion, AIBehaviorType.Aggressive, SpecialAbilityId.None, 0, 0, 0);
            }
            else
            {
                // Without the V3 ticks, every agent gets the windup, strike and recovery values
                // from AttackStateComponent.Default, so all agents in such a payload share one
                // attack timing.
                agents[i] = new AIAgentSnapshot(agentId, agentName, agentX, agentZ, agentState, new Vector3(facingX, facingY, facingZ), agentTargetEntityId, agentTeamId, aHealth, aMaxHealth, aIsAlive, aPhase, aPhaseStartTick, aDirX, aDirZ, AttackStateComponent.Default.WindupTicks, AttackStateComponent.Default.StrikeTicks, AttackStateComponent.Default.RecoveryTicks, aLastAttackCommitTick, aLockedTargetEntityId, aPreset, aWeaponType, aArchetypeId, aCreatureTemplateId, aOwnerPlayerId, aIsCompanion, AIBehaviorType.Aggressive, SpecialAbilityId.None, 0, 0, 0);
            }
        }

        // Tower debris is mandatory like the three lists before it, and its count always follows
        // the last agent record.
        if (offset + 4 > data.Length)
            throw new InvalidDataException("Snapshot payload truncated (tower debris count).");
        int towerDebrisCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // A negative debris count is rejected first, so it cannot pass the size bound as a
        // negative product.
        if (towerDebrisCount < 0)
            throw new InvalidDataException($"Invalid tower debris count: {towerDebrisCount}.");
        if ((long)towerDebrisCount * TowerDebrisDataSize > data.Length - offset)
            throw new InvalidDataException("Snapshot payload truncated (tower debris data).");
        var towerDebris = new TowerDebrisSnapshot[towerDebrisCount];
        for (int i = 0; i < towerDebrisCount; i++)
        {
            // Debris records are fixed-size, so this check only repeats the bound above. It still
            // keeps every read inside data as long as TowerDebrisDataSize covers the 85 bytes read
            // per record.
            if (offset + TowerDebrisDataSize > data.Length)
                throw new InvalidDataException("Snapshot payload truncated (tower debris data).");
            int debrisId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            int debrisTowerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            int debrisArenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            // The part kind is one byte. It is followed by a position, a four-float rotation, a
            // velocity, an angular velocity, one more three-float group, and the spawn and expire
            // ticks.
            var debrisPart = (TowerDebrisPartKind)data[offset]; offset += 1;
            float debrisX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            float debrisY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
            float debrisZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
            offset += 12;
            float debrisRX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            float debrisRY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
            float debrisRZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
            // The rotation is stored as four floats in x, y, z, w order, matching the Quaternion
            // constructor argument order.
            float debrisRW = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 12, 4));
            offset += 16;
            float debrisVX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            float debrisVY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
            float debrisVZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
            offset += 12;
            float debrisAvX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            float debrisAvY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
            float debrisAvZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
            offset += 12;
            float debrisSX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            float debrisSY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
            float debrisSZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
            offset += 12;
            // Spawn and expire ticks end the record, so a debris record is 85 bytes in total.
            int debrisSpawnTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            int debrisExpireTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            towerDebris[i] = new TowerDebrisSnapshot(debrisId, debrisTowerId, debrisArenaIndex, debrisPart, new Vector3(debrisX, debrisY, debrisZ), new Quaternion(debrisRX, debrisRY, debrisRZ, debrisRW), new Vector3(debrisVX, debrisVY, debrisVZ), new Vector3(debrisAvX, debrisAvY, debrisAvZ), new Vector3(debrisSX, debrisSY, debrisSZ), debrisSpawnTick, debrisExpireTick);
        }

        // This starts as an empty dictionary rather than null, so consumers get an empty map when
        // the path flag is clear.
        var agentPlannedPaths = new Dictionary<int, Vector3[]>(0);
        if (hasAgentPaths)
        {
            if (offset + 4 > data.Length)
                throw new InvalidDataException("Snapshot payload truncated (agent path count).");
            // Unlike the projectile block below, a path block that is flagged but lacks its count
            // throws instead of being skipped.
            int pathCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            if (pathCount < 0)
                throw new InvalidDataException($"Invalid agent path count.");
            // Each path needs at least 8 bytes, the agent id plus the waypoint count, so the count
            // is bounded by that before the dictionary is given its capacity.
            if ((long)pathCount * 8 > data.Length - offset)
                throw new InvalidDataException("Snapshot payload truncated (agent path header).");
            var paths = new Dictionary<int, Vector3[]>(pathCount);
            for (int i = 0; i < pathCount; i++)
            {
                // Paths vary in length, so each path header is checked again before its two ints
                // are read.
                if (offset + 8 > data.Length)
                    throw new InvalidDataException("Snapshot payload truncated (agent path header).");
                int pathAgentId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int wpCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                if (wpCount < 0)
                    throw new InvalidDataException($"Invalid agent path waypoint count.");
                // Waypoints are 12 bytes each; for example, 5 waypoints need 60 bytes. The long
                // product keeps a huge count from wrapping before the comparison, and passing it
                // covers every read in the inner loop.
                long wpBytes = (long)wpCount * 12;
                if (wpBytes > data.Length - offset)
                    throw new InvalidDataException("Snapshot payload truncated (agent path data).");
                var points = new Vector3[wpCount];
                for (int j = 0; j < wpCount; j++)
                {
                    float px = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    float py = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
                    float pz = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
                    offset += 12;
                    points[j] = new Vector3(px, py, pz);
                }
                // Assignment by index means that when an agent id repeats, the later path replaces
                // the earlier one without error.
                paths[pathAgentId] = points;
            }
            agentPlannedPaths = paths;
        }

        // This is the empty shared array when the block is absent, so callers never see null.
        var projectiles = Array.Empty<ProjectileSnapshot>();
        // The block is read only when more than four bytes remain after offset. Otherwise the flag
        // is ignored and no exception is raised.
        if (hasProjectiles && data.Length > offset + 4)
        {
            int projCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Only a positive count allocates. For any other count the empty array stays, with the
            // 4 count bytes already consumed.
            if (projCount > 0)
            {
                // The bound uses the long product so that a large count cannot wrap and pass.
                if ((long)projCount * ProjectileDataSize > data.Length - offset)
                    throw new InvalidDataException("Snapshot payload truncated (projectile data).");
                projectiles = new ProjectileSnapshot[projCount];
                for (int i = 0; i < projCount; i++)
                {
                    // Each projectile reads 54 bytes: three ids, position, velocity, a type byte,
                    // team, a source-kind byte, skill id, release tick and gravity.
                    if (offset + ProjectileDataSize > data.Length)
                        throw new InvalidDataException("Snapshot payload truncated (projectile data).");
                    int projId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    int projSourceEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    int projTargetId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    float posX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    float posY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
                    float posZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
                    offset += 12;
                    float velX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    float velY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
                    float velZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
                    offset += 12;
                    var projType = (ProjectileType)data[offset];
                    offset += 1;
                    int projTeamId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    // data[offset++] reads the source-kind byte and advances the cursor in one
                    // step.
                    var projSourceKind = (DamageSourceKind)data[offset++];
                    int projSourceSkillId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    int projReleaseTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    float projGravity = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    // Gravity must be finite and within 0 to 100 inclusive. For example, 9.81
                    // passes, while NaN, infinity, -1 or 150 rejects the whole snapshot.
                    if (!float.IsFinite(projGravity) || projGravity < 0f || projGravity > 100f)
                        throw new InvalidDataException("Invalid projectile gravity.");
                    projectiles[i] = new ProjectileSnapshot(projId, projSourceEntityId, projTargetId, new Vector3(posX, posY, posZ), new Vector3(velX, velY, velZ), projType, projTeamId, projSourceKind, projSourceSkillId, projReleaseTick, projGravity);
                }
            }
        }

        // The arena layout is parsed from a slice of everything after offset. ReadArenaLayout
        // reports how many bytes it used, and that count is the only thing that moves the cursor
        // past it.
        ArenaLayout? arenaLayout = null;
        if (hasArena && data.Length > offset)
        {
            arenaLayout = ReadArenaLayout(data.Slice(offset), out int arenaBytesRead);
            offset += arenaBytesRead;
        }

        NavigationGridSnapshot? navGrid = null;
        // The navigation grid is length-prefixed. It is read only when more than four bytes
        // remain, and a missing block is skipped rather than treated as an error.
        if (hasNavGrid && data.Length > offset + 4)
        {
            int navLen = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // When the declared length does not fit, the grid stays null. The 4 length bytes have
            // already been consumed, so offset now points at the bytes that were meant as grid
            // data.
            if (data.Length >= offset + navLen)
            {
                // The grid gets exactly navLen bytes, and offset skips exactly that many, whatever
                // the grid parser uses internally.
                navGrid = NavigationGridSnapshot.FromBytes(data.Slice(offset, navLen));
                offset += navLen;
            }
        }

        WaveSnapshot? waveState = null;
        // The wave block is fixed-size and is read only when WaveDataSize bytes remain. A short
        // block is skipped and leaves offset unchanged.
        if (hasWaveState && data.Length >= offset + WaveDataSize)
        {
            // The wave state byte comes first, then seventeen 4-byte values: thirteen counters,
            // two reinforcement floats and two further ints, in the order read below.
            var waveStateEnum = (WaveState)data[offset];
            offset++;
            int waveNumber = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int enemiesRemaining = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int enemiesToSpawn = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int totalEnemies = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int ticksInState = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int playerDeathsThisWave = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            float reinforcementRatio = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float reinforcementPenaltyMultiplier = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            int nextReinforcementTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int reinforcementCycles = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int startVotes = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int startVotesRequired = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int resetVotes = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int resetVotesRequired = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int selfHealCorrections = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int alivePlayersInArena = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int spawnedPlayersInArena = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // The arguments after spawnedPlayersInArena have no bytes in this block and are passed
            // as fixed defaults. The wave presentation section near the end may supply an updated
            // WaveSnapshot.
            waveState = new WaveSnapshot(waveStateEnum, waveNumber, enemiesRemaining, enemiesToSpawn, totalEnemies, ticksInState, playerDeathsThisWave, reinforcementRatio, reinforcementPenaltyMultiplier, nextReinforcementTicks, reinforcementCycles, startVotes, startVotesRequired, resetVotes, resetVotesRequired, selfHealCorrections, alivePlayersInArena, spawnedPlayersInArena, false, default, 0, -1, false, false, false, false, 0, 0, false, false);
        }

        // Game messages use the shared empty array when their flag is clear.
        var gameMessages = Array.Empty<GameMessageEvent>();
        if (hasGameMessages)
        {
            if (offset + 4 > data.Length)
                throw new InvalidDataException("Snapshot payload truncated (game message count).");
            // A flagged game-message block must at least hold its 4-byte count, or decoding
            // throws.
            int gmCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            if (gmCount < 0)
                throw new InvalidDataException("Snapshot payload invalid (game message count).");
            // ActorPresentationRecordSize serves as the minimum size per message here. Message
            // text varies in length, so it is checked again per record.
            if ((long)gmCount * ActorPresentationRecordSize > data.Length - offset)
                throw new InvalidDataException("Snapshot payload truncated (game message header).");
            var gm = new GameMessageEvent[gmCount];
            for (int i = 0; i < gmCount; i++)
            {
                if (offset + ActorPresentationRecordSize > data.Length)
                    throw new InvalidDataException("Snapshot payload truncated (game message header).");
                // Each message header is a type byte, a float duration in seconds, an int tick and
                // a one-byte text length, 10 bytes before the text.
                var gmType = (GameMessageType)data[offset++];
                var gmDurationSeconds = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                offset += 4;
                var gmTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                // One length byte limits message text to 255 bytes of UTF-8.
                var gmTextLen = data[offset++];
                if (offset + gmTextLen > data.Length)
                    throw new InvalidDataException("Snapshot payload truncated (game message text).");
                // A zero length skips decoding and uses string.Empty. Other lengths are decoded
                // through Utf8 from exactly the declared bytes.
                string gmText = gmTextLen > 0 ? Utf8.GetString(data.Slice(offset, gmTextLen)) : string.Empty;
                offset += gmTextLen;
                // The final 0 fills a GameMessageEvent argument that is not carried in this block.
                gm[i] = new GameMessageEvent(gmType, gmText, gmDurationSeconds, gmTick, 0);
            }
            gameMessages = gm;
        }

        ServerStatsSnapshot? serverStats = null;
        if (hasServerStats)
        {
            // The server stats block is fixed-size, so this single check covers all of its reads.
            if (offset + ServerStatsDataSize > data.Length)
                throw new InvalidDataException("Snapshot payload truncated (server stats).");
            // The block is the tick rate, a flags byte, nine ints of counts and a float uptime, 45
            // bytes read.
            int tickRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Bit 0 is physics enabled and bit 1 is AI enabled; the other bits are ignored.
            byte statsFlags = data[offset++];
            bool physicsEnabled = (statsFlags & 0x01) != 0;
            bool aiEnabled = (statsFlags & 0x02) != 0;
            int connectedPlayers = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int alivePlayers = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int totalAgents = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int aliveAgents = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int totalTowers = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int aliveTowers = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int activeProjectiles = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int commandsProcessed = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int snapshotsSent = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            float uptimeSeconds = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            // This is built only when the flag is set; otherwise serverStats stays null.
            serverStats = new ServerStatsSnapshot(tickRate, physicsEnabled, aiEnabled, connectedPlayers, alivePlayers, totalAgents, aliveAgents, totalTowers, aliveTowers, activeProjectiles, commandsProcessed, snapshotsSent, uptimeSeconds);
        }
        // The multi-arena metadata depends on the same arena flag as the first layout but comes
        // after server stats. A writer must keep that position.
        MultiArenaLayout? multiLayout = null;
        int remainingSnapshotBytes = data.Length - offset;
        if (hasArena && remainingSnapshotBytes >= 4)
        {
            // The length is peeked without advancing. offset moves only when the length is
            // positive and the whole body fits; otherwise these 4 bytes stay in place for the
            // marker probes that follow.
            int layoutLen = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            if (layoutLen > 0 && remainingSnapshotBytes >= 4 + layoutLen)
            {
                offset += 4;
                // The metadata parser sees only the declared layoutLen bytes, and offset skips
                // exactly that many.
                multiLayout = ReadMultiArenaMetadata(data.Slice(offset, layoutLen));
                offset += layoutLen;
            }
        }

        // From here on, sections are found by a leading marker value instead of a header flag, and
        // each one is optional.
        IReadOnlyList<WorldPickupSnapshot> worldPickups = Array.Empty<WorldPickupSnapshot>();
        remainingSnapshotBytes = data.Length - offset;
        // At least 8 bytes must remain, room for the marker and the count, before the marker is
        // compared. A section is recognised only when it starts exactly at offset.
        if (remainingSnapshotBytes >= 8 && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == WorldPickupSectionMagic)
        {
            offset += 4;
            int pickupCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // A negative pickup count is rejected before the size bound, as with every other count
            // here.
            if (pickupCount < 0)
                throw new InvalidDataException($"Invalid world pickup count: {pickupCount}.");
            // Each pickup is 33 bytes: three ints (12), position (12), spawn tick (4), collection
            // radius (4) and flags (1). The size is fixed, so this one check covers the whole loop.
            if ((long)pickupCount * WorldPickupDataSize > data.Length - offset)
                throw new InvalidDataException("Snapshot payload truncated (world pickup data).");
            // Pickup records have no variable part, so the reads in this loop need no per-record
            // check after the bound above.
            var pickups = new WorldPickupSnapshot[pickupCount];
            for (int i = 0; i < pickupCount; i++)
            {
                int pickupId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int pickupTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int pickupQuantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                float pickupX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                float pickupY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
                float pickupZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
                offset += 12;
                int pickupSpawnTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                float pickupCollectionRadius = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                offset += 4;
                // The flags byte carries the health orb, creature loot and announce-on-spawn bits
                // tested below.
                var presentationFlags = (WorldPickupPresentationFlags)data[offset];
                offset += 1;
                // A health orb must be template 0 with quantity 1, and must also carry the CreatureLoot
                // flag. Any other combination rejects the whole snapshot.
                if ((presentationFlags & WorldPickupPresentationFlags.HealthOrb) != 0 && (pickupTemplateId != 0 || pickupQuantity != 1 || (presentationFlags & WorldPickupPresentationFlags.CreatureLoot) == 0))
                    throw new InvalidDataException("Invalid health orb identity.");
                // AnnounceOnSpawn and CreatureLoot become constructor booleans, and HealthOrb is
                // set through the object initializer. Flag bits other than these three are not
                // read.
                pickups[i] = new WorldPickupSnapshot(pickupId, pickupTemplateId, pickupQuantity, new Vector3(pickupX, pickupY, pickupZ), pickupSpawnTick, pickupCollectionRadius, (presentationFlags & WorldPickupPresentationFlags.AnnounceOnSpawn) != 0, (presentationFlags & WorldPickupPresentationFlags.CreatureLoot) != 0)
                {
                    IsHealthOrb = (presentationFlags & WorldPickupPresentationFlags.HealthOrb) != 0
                };
            }
            worldPickups = pickups;
        }

        // goldDrops is the array exposed on the snapshot. goldDropSnapshots stays null unless this
        // section is present, and that nullable reference is what the gold drop impact reader
        // receives later.
        var goldDrops = Array.Empty<GoldDropSnapshot>();
        GoldDropSnapshot[]? goldDropSnapshots = null;
        remainingSnapshotBytes = data.Length - offset;
        if (remainingSnapshotBytes >= 8 && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == GoldDropSectionMagic)
        {
            offset += 4;
            int goldCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // A negative gold count is rejected before the size bound.
            if (goldCount < 0)
                throw new InvalidDataException($"Invalid gold drop count: {goldCount}.");
            // Each drop is 32 bytes: id 4, position 12, amount 4, spawn tick 4, then two ints (8).
            if ((long)goldCount * GoldDropDataSize > data.Length - offset)
                throw new InvalidDataException("Snapshot payload truncated (gold drop data).");
            var drops = new GoldDropSnapshot[goldCount];
            for (int i = 0; i < goldCount; i++)
            {
                int goldId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                float goldX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                float goldY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
                float goldZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
                offset += 12;
                int goldAmount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int goldSpawnTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int goldOwnerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int goldProtectedUntilTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                // The arguments after goldProtectedUntilTick have no bytes in this section and are
                // passed as fixed defaults.
                drops[i] = new GoldDropSnapshot(goldId, new Vector3(goldX, goldY, goldZ), goldAmount, goldSpawnTick, goldOwnerPlayerId, goldProtectedUntilTick, default, 0f, 0f, true, 0);
            }
            // Both variables point to the same array, so anything written into goldDropSnapshots
            // later also shows up in goldDrops.
            goldDropSnapshots = drops;
            goldDrops = drops;
        }

        IReadOnlyList<LootContainerSnapshot> lootContainers = Array.Empty<LootContainerSnapshot>();
        remainingSnapshotBytes = data.Length - offset;
        if (remainingSnapshotBytes >= 8 && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == LootContainerSectionMagic)
        {
            offset += 4;
            int containerCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // A negative container count is rejected before the size bound, as with every other
            // count here.
            if (containerCount < 0)
                throw new InvalidDataException($"Invalid loot container count: {containerCount}.");
            // The bound uses LootContainerHeaderSize per container. Stack bytes vary per
            // container, so each container's header and stacks are checked again inside the loop.
            if ((long)containerCount * LootContainerHeaderSize > data.Length - offset)
                throw new InvalidDataException("Snapshot payload truncated (loot container header).");
            var containers = new LootContainerSnapshot[containerCount];
            for (int i = 0; i < containerCount; i++)
            {
                if (offset + LootContainerHeaderSize > data.Length)
                    throw new InvalidDataException("Snapshot payload truncated (loot container header).");
                // A container header is an id, a position and five ints, the last being the stack
                // count: 36 bytes read before any stacks.
                int containerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                float containerX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                float containerY = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4));
                float containerZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4));
                offset += 12;
                int containerSpawnTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int containerExpireTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int containerOwnerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int containerProtectedUntilTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int stackCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                // A negative stack count is rejected before the stack size bound.
                if (stackCount < 0)
                    throw new InvalidDataException($"Invalid loot stack count: {stackCount}.");
                // Each stack is 12 bytes: template id, quantity and durability.
                if ((long)stackCount * LootStackDataSize > data.Length - offset)
                    throw new InvalidDataException("Snapshot payload truncated (loot stack data).");
                // Stacks are sized from a count that has already been bounded, and a zero count
                // gives an empty array attached to the container.
                var stacks = new LootStackSnapshot[stackCount];
                for (int s = 0; s < stackCount; s++)
                {
                    int templateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    int quantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    int durability = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    stacks[s] = new LootStackSnapshot(templateId, quantity, durability);
                }
                containers[i] = new LootContainerSnapshot(containerId, new Vector3(containerX, containerY, containerZ), containerSpawnTick, containerExpireTick, containerOwnerPlayerId, containerProtectedUntilTick, stacks);
            }
            // This replaces the empty default only when the section was found.
            lootContainers = containers;
        }
        var worldObjectRemovals = Array.Empty<WorldObjectRemovalSnapshot>();
        remainingSnapshotBytes = data.Length - offset;
        if (remainingSnapshotBytes >= 8 && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == WorldObjectRemovalSectionMagic)
        {
            offset += 4;
            int removalCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // A negative removal count is rejected before the size bound.
            if (removalCount < 0)
                throw new InvalidDataException($"Invalid world object removal count: {removalCount}.");
            // Each removal is 18 bytes: kind 1, id 4, reason 1, context id 4, then two floats (8).
            if ((long)removalCount * WorldObjectRemovalDataSize > data.Length - offset)
                throw new InvalidDataException("Snapshot payload truncated (world object removal data).");
            var removals = new WorldObjectRemovalSnapshot[removalCount];
            for (int i = 0; i < removalCount; i++)
            {
                // Kind and reason are one byte each, cast unchecked to their enums; the two floats
                // are x and z only.
                var kind = (WorldRemovableObjectKind)data[offset];
                offset++;
                int id = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                var reason = (WorldObjectRemovalReason)data[offset];
                offset++;
                int contextEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                float x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                offset += 4;
                float z = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                offset += 4;
                removals[i] = new WorldObjectRemovalSnapshot(kind, id, reason, contextEntityId, x, z);
            }
            worldObjectRemovals = removals;
        }
        // buildEnvironment defaults to BuildEnvironmentSnapshot.Empty, and buildEnvironmentPresent
        // records separately whether the section was found. This lets a present but empty section
        // be told apart from an absent one.
        BuildEnvironmentSnapshot buildEnvironment = BuildEnvironmentSnapshot.Empty;
        bool buildEnvironmentPresent = false;
        remainingSnapshotBytes = data.Length - offset;
        // Twelve bytes is the smallest section any version can have: marker, structure count and
        // occlusion count, 4 + 4 + 4.
        if (remainingSnapshotBytes >= 12)
        {
            int buildEnvironmentMagic = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            // Five markers identify five layouts of this section. Any other value leaves the
            // section unrecognised, and the bytes stay for the probes below.
            if (buildEnvironmentMagic == BuildEnvironmentSectionV1Magic
                || buildEnvironmentMagic == BuildEnvironmentSectionV2Magic
                || buildEnvironmentMagic == BuildEnvironmentSectionV3Magic
                || buildEnvironmentMagic == BuildEnvironmentSectionV4Magic
                || buildEnvironmentMagic == BuildEnvironmentSectionV5Magic)
            {
                buildEnvironmentPresent = true;
                offset += 4;
                // The versions differ as follows. V1 has structures and occlusion areas in the
                // legacy layout. V2 adds static walls. V3 adds an explicit line-of-sight byte and
                // drops the legacy float. V4 adds sun shadow blockers. V5 also adds built wall
                // segments.
                bool hasBuiltWallSegments = buildEnvironmentMagic == BuildEnvironmentSectionV5Magic;
                bool explicitStructureTransparencyPolicy = buildEnvironmentMagic == BuildEnvironmentSectionV3Magic
                    || buildEnvironmentMagic == BuildEnvironmentSectionV4Magic || hasBuiltWallSegments;
                bool explicitWallTransparencyPolicy = buildEnvironmentMagic == BuildEnvironmentSectionV4Magic || hasBuiltWallSegments;
                // All three record sizes switch on the structure policy alone, so V3, V4 and V5
                // share one record layout and V1 and V2 share the other.
                int structureRecordSize = explicitStructureTransparencyPolicy
                    ? BuildStructureEnvironmentDataSize : BuildStructureEnvironmentV2DataSize;
                int wallRecordSize = explicitStructureTransparencyPolicy
                    ? StaticWallEnvironmentDataSize : StaticWallEnvironmentV2DataSize;
                int occlusionRecordSize = explicitStructureTransparencyPolicy
                    ? BuildEnclosedAreaOcclusionDataSize : BuildEnclosedAreaShadowV2DataSize;
                // This count needs no separate check, because the 12-byte test above already
                // proved the marker and this count are present.
                int structureCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                // A negative structure count is rejected before the size bound.
                if (structureCount < 0)
                    throw new InvalidDataException($"Invalid build environment structure count: {structureCount}.");
                // The bound uses the size chosen for this version; the long product keeps a large
                // count from wrapping.
                if ((long)structureCount * structureRecordSize > data.Length - offset)
                    throw new InvalidDataException("Snapshot payload truncated (build environment structures).");
                var structures = new BuildStructureEnvironmentSnapshot[structureCount];
                for (int i = 0; i < structureCount; i++)
                {
                    int structureId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    var kind = (BuildStructureEnvironmentKind)data[offset];
                    offset++;
                    // Only bit 0 of the structure flags is used, becoming the boolean argument;
                    // other bits are dropped.
                    byte structureFlags = data[offset];
                    offset++;
                    float structureHeight = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    BuildEnvironmentLosMode losMode;
                    // In V3 and later, the line-of-sight mode is an explicit byte. Older versions
                    // carry a float in that position instead.
                    if (explicitStructureTransparencyPolicy)
                    {
                        losMode = (BuildEnvironmentLosMode)data[offset];
                        offset++;
                    }
                    else
                    {
                        // The legacy float is read and discarded only to advance past it. The mode
                        // then comes from the structure kind through ResolveLegacyLosMode.
                        _ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        losMode = ResolveLegacyLosMode(kind);
                    }
                    structures[i] = new BuildStructureEnvironmentSnapshot(
                        structureId, kind, (structureFlags & 1) != 0,
                        structureHeight, losMode);
                }

                var staticWalls = Array.Empty<StaticWallEnvironmentSnapshot>();
                // Static walls exist in every version except V1. This condition covers V2 and V3
                // directly, and V4 and V5 through explicitWallTransparencyPolicy.
                if ((buildEnvironmentMagic == BuildEnvironmentSectionV2Magic
                    || buildEnvironmentMagic == BuildEnvironmentSectionV3Magic) || explicitWallTransparencyPolicy)
                {
                    if (offset + 4 > data.Length)
                        throw new InvalidDataException("Snapshot payload truncated (static wall environment count).");
                    int wallCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    // A negative wall count is rejected before the size bound.
                    if (wallCount < 0)
                        throw new InvalidDataException($"Invalid static wall environment count: {wallCount}.");
                    // The size bound uses wallRecordSize, the per-wall size chosen for this
                    // section version.
                    if ((long)wallCount * wallRecordSize > data.Length - offset)
                        throw new InvalidDataException("Snapshot payload truncated (static wall environment records).");
                    staticWalls = new StaticWallEnvironmentSnapshot[wallCount];
                    for (int i = 0; i < wallCount; i++)
                    {
                        int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        int wallIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        var kind = (BuildStructureEnvironmentKind)data[offset];
                        offset++;
                        byte wallFlags = data[offset];
                        offset++;
                        float wallHeight = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        BuildEnvironmentLosMode losMode;
                        // Walls follow the structure policy flag, not the wall one. A V3 wall
                        // carries its line-of-sight byte, while a V2 wall uses the legacy float
                        // and ResolveLegacyLosMode.
                        if (explicitStructureTransparencyPolicy)
                        {
                            losMode = (BuildEnvironmentLosMode)data[offset];
                            offset++;
                        }
                        else
                        {
                            _ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                            offset += 4;
                            losMode = ResolveLegacyLosMode(kind);
                        }
                        // As with structures, only bit 0 of the wall flags is kept.
                        staticWalls[i] = new StaticWallEnvironmentSnapshot(
                            arenaIndex, wallIndex, kind,
                            (wallFlags & 1) != 0,
                            wallHeight, losMode);
                    }
                }

                // Every version has an occlusion area list, so its count is always required once
                // the section marker matched.
                if (offset + 4 > data.Length)
                    throw new InvalidDataException("Snapshot payload truncated (build environment occlusion count).");
                int areaCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                // A negative occlusion count is rejected before the size bound.
                if (areaCount < 0)
                    throw new InvalidDataException($"Invalid build environment occlusion count: {areaCount}.");
                // The size bound uses occlusionRecordSize, the per-area size chosen for this
                // section version.
                if ((long)areaCount * occlusionRecordSize > data.Length - offset)
                    throw new InvalidDataException("Snapshot payload truncated (build environment occlusions).");
                var areas = new BuildEnclosedAreaOcclusionSnapshot[areaCount];
                for (int i = 0; i < areaCount; i++)
                {
                    int areaId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    float centerX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    float centerZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    float sizeX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    float sizeZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    float strength = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    // Pre-V3 occlusion records carry one more float, which is read and discarded
                    // to keep the cursor aligned.
                    if (!explicitStructureTransparencyPolicy)
                    {
                        _ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                    }
                    // Centre and size are stored as separate x and z floats and combined into
                    // Vector2 values here.
                    areas[i] = new BuildEnclosedAreaOcclusionSnapshot(
                        areaId, arenaIndex, new Vector2(centerX, centerZ), new Vector2(sizeX, sizeZ), strength);
                }

                var sunBlockers = Array.Empty<BuildSunShadowBlockerSnapshot>();
                // Sun shadow blockers are present only in V4 and V5.
                if (explicitWallTransparencyPolicy)
                {
                    if (offset + 4 > data.Length)
                        throw new InvalidDataException("Snapshot payload truncated (build environment sun shadow blocker count).");
                    int blockerCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    if (blockerCount < 0)
                        throw new InvalidDataException($"Invalid build environment sun shadow blocker count: {blockerCount}.");
                    // Each blocker is 28 bytes: area id, arena index, centre, size and strength.
                    if ((long)blockerCount * BuildSunShadowBlockerDataSize > data.Length - offset)
                        throw new InvalidDataException($"Snapshot payload truncated (build environment sun shadow blockers, count={blockerCount}, offset={offset}, length={data.Length}).");
                    // Blockers share the occlusion area field order but never carry the legacy
                    // float.
                    sunBlockers = new BuildSunShadowBlockerSnapshot[blockerCount];
                    for (int i = 0; i < blockerCount; i++)
                    {
                        int areaId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        float centerX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        float centerZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        float sizeX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        float sizeZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        float strength = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        sunBlockers[i] = new BuildSunShadowBlockerSnapshot(
                            areaId, arenaIndex, new Vector2(centerX, centerZ), new Vector2(sizeX, sizeZ), strength);
                    }
                }

                var wallSegments = Array.Empty<BuiltWallSegmentSnapshot>();
                // Built wall segments are present only in V5.
                if (hasBuiltWallSegments)
                {
                    if (offset + 4 > data.Length)
                        throw new InvalidDataException("Snapshot payload truncated (built wall segment count).");
                    int segmentCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                    offset += 4;
                    // A negative segment count is rejected before the size bound.
                    if (segmentCount < 0)
                        throw new InvalidDataException($"Invalid built wall segment count: {segmentCount}.");
                    // The size bound uses BuiltWallSegmentDataSize per segment.
                    if ((long)segmentCount * BuiltWallSegmentDataSize > data.Length - offset)
                        throw new InvalidDataException("Snapshot payload truncated (built wall segments).");
                    wallSegments = new BuiltWallSegmentSnapshot[segmentCount];
                    for (int i = 0; i < segmentCount; i++)
                    {
                        int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        int segmentId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        float centerX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        float centerZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        float sizeX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        float sizeZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        // The style tier is one byte, followed by a float height scale.
                        byte styleTier = data[offset];
                        offset++;
                        float heightScale = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                        offset += 4;
                        wallSegments[i] = new BuiltWallSegmentSnapshot(
                            arenaIndex, segmentId, new Vector2(centerX, centerZ), new Vector2(sizeX, sizeZ), styleTier, heightScale);
                    }
                }

                // The last two constructor arguments have no bytes in this section and are passed
                // as null.
                buildEnvironment = new BuildEnvironmentSnapshot(
                    structures, staticWalls, areas, sunBlockers, wallSegments, null, null);
            }
        }

        // The arena config approval section stays null unless its marker is found.
        ArenaConfigApprovalSnapshot? arenaConfigApproval = null;
        remainingSnapshotBytes = data.Length - offset;
        if (remainingSnapshotBytes >= 8
            && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == ArenaConfigApprovalSectionMagic)
        {
            // ReadArenaConfigApproval takes the whole span and the offset by reference, so it
            // advances the shared cursor itself.
            arenaConfigApproval = ReadArenaConfigApproval(data, ref offset);
        }

        // The marker sections are probed once each, in this fixed order, and every probe looks
        // only at the current offset. A writer must emit them in the same order, because a section
        // in another position is not picked up by its probe.
        remainingSnapshotBytes = data.Length - offset;
        if (remainingSnapshotBytes >= 8
            && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == AgentBehaviorSectionMagic)
        {
            // The agent behaviour reader gets the agents array built above, together with the
            // shared cursor.
            ReadAgentBehaviorSection(data, ref offset, agents);
        }
        remainingSnapshotBytes = data.Length - offset;
        if (remainingSnapshotBytes >= 8
            && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == GoldDropImpactSectionMagic)
        {
            // goldDropSnapshots is null here when no gold drop section was found, and the impact
            // reader receives it in that state.
            ReadGoldDropImpactSection(data, ref offset, goldDropSnapshots);
        }
        remainingSnapshotBytes = data.Length - offset;
        if (remainingSnapshotBytes >= 8
            && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == SettlementTowerSectionMagic)
        {
            // The settlement tower reader gets the towers array decoded above, together with the
            // shared cursor.
            ReadSettlementTowerSection(data, ref offset, towers);
        }

        remainingSnapshotBytes = data.Length - offset;
        if (remainingSnapshotBytes >= 8
            && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == AgentRewardSectionMagic)
        {
            // The agent reward reader gets the same agents array as the behaviour reader.
            ReadAgentRewardSection(data, ref offset, agents);
        }
        remainingSnapshotBytes = data.Length - offset;
        if (remainingSnapshotBytes >= 8
            && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == SummonMetadataSectionMagic)
        {
            // The summon metadata reader also gets the agents array.
            ReadSummonMetadataSection(data, ref offset, agents);
        }

        remainingSnapshotBytes = data.Length - offset;
        // Wave presentation is probed only when a wave block was decoded, and only needs 6 bytes
        // remaining rather than the 8 the other probes require.
        if (waveState.HasValue && remainingSnapshotBytes >= 6
            && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) == WavePresentationSectionMagic)
        {
            // waveState is a nullable value, so the reader returns an updated value that replaces
            // it instead of changing it in place.
            waveState = ReadWavePresentationSection(data, ref offset, waveState.Value);
        }
        // These readers are called with no marker test here. Each receives the shared offset by
        // reference along with the arrays built above.
        ReadActorPresentation(data, ref offset, agents);

        // The pickup and loot container lists are passed by reference, so this reader can replace
        // either of them.
        ReadDropPresentation(data, ref offset, ref worldPickups, ref lootContainers);

        // Bow frames are handed the players, agents and projectiles; combat traits and device
        // state are handed the players and, for combat traits, the agents.
        ReadBowFrames(data, ref offset, players, agents, projectiles);
        ReadCombatTraits(data, ref offset, players, agents);
        ReadDeviceState(data, ref offset, players);
        // The last-cart and health-orb-healing results feed the snapshot constructor and its
        // initializer below.
        var lastCart = ReadLastCart(data, ref offset);
        var healthOrbHealing = ReadHealthOrbHealing(data, ref offset);
        // The object-transport block must be the last thing in the payload. Once its marker is
        // seen, the remaining length must be exactly 96 bytes, a 52-byte receipt plus a 44-byte
        // state reference, or 148 bytes with a 52-byte layout receipt.
        if (offset + 4 <= data.Length
            && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset)) == 0x4F505231)
        {
            const int receiptSize = 96;
            // Any other remaining length, shorter or longer, rejects the whole snapshot instead of
            // ignoring the extra bytes.
            if (data.Length - offset != receiptSize && data.Length - offset != receiptSize + 52)
                throw new InvalidDataException("Truncated or extended object transport identities.");
            // The receipt slice starts at the marker itself, so the marker is included in the 52
            // bytes passed to the receipt parser.
            receipt = ObjectPlanReceiptSerializer.FromBytes(data.Slice(offset, 52));
            offset += 52;
            stateReference = ObjectPlanStateReferenceSerializer.FromBytes(data.Slice(offset, 44));
            offset += 44;
            // Given the length test above, any bytes left here are exactly the 52-byte layout
            // receipt.
            if (offset < data.Length)
            {
                layoutReceipt = WorldLayoutReceiptSerializer.FromBytes(data.Slice(offset));
                // The layout receipt must carry the same Revision as the base receipt; a mismatch
                // rejects the snapshot.
                if (layoutReceipt.Revision != receipt.Revision)
                    throw new InvalidDataException("Static layout and object base generations disagree.");
                offset += 52;
            }
        }
        else if (offset + 4 <= data.Length
            && BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset)) == 0x4F485331)
        {
            // A second marker value marks a live-state identity, which is refused when it appears
            // without the base receipt block in front of it.
            throw new InvalidDataException("Object live state identity requires a base receipt.");
        }

        // Arguments passed as null, empty or default here have no section in this format. The
        // positional order must match the WorldStateSnapshot constructor exactly, and the health
        // orb healing value is set through the initializer.
        return new WorldStateSnapshot(lastCart, tick, players, towers, agents, projectiles, arenaLayout, navGrid, agentPlannedPaths, waveState, gameMessages, serverStats, multiLayout,
            null, null, null, towerDebris, null, null, null, null, worldPickups, null, null, goldDrops, lootContainers, buildEnvironment, arenaConfigApproval, buildEnvironmentPresent,
            null, null, null, worldObjectRemovals, null, null, null, null, null, null, null, null, null)
        {
            HealthOrbHealing = healthOrbHealing
        };
    }
}
