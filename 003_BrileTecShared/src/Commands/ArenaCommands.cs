/*
 * Byte-serializable command structs cover arena wave-config proposals, votes and staff actions,
 * plus spawning, removing and role-binding bots. Proposals and staff actions share
 * ArenaConfigProposeCommand.WriteConfig and ReadConfig, which handle a block of nine floats and
 * pass it through ArenaWaveConfig.Clamp on both sides. A vote names a proposal by id only. The bot
 * commands carry an arena index or entity id, and spawn and bind also carry a role-pack string
 * that is normalized from null to empty. Every Deserialize reads its fields in exactly the order
 * its Serialize writes them, because the byte stream has no field tags.
 */
using System;
using CombatCore.Determinism;
using BrileTec.Shared.Wave;

namespace BrileTec.Shared.Commands
{
    /// <summary>
    /// Arena configuration proposal. Values are clamped on construction, serialization and
    /// deserialization, so malformed clients cannot introduce out-of-range multipliers.
    /// </summary>
    public struct ArenaConfigProposeCommand : IGameCommand
    {
        /// <summary>
        /// Nine 4-byte floats written by WriteConfig: 9 × 4 = 36. Adding, removing or retyping a
        /// multiplier changes this constant and the reported size of both commands that embed a
        /// config.
        /// </summary>
        internal const int ArenaConfigSerializedSize = 36;

        public ArenaConfigProposeCommand(int playerId, int arenaIndex, ArenaWaveConfig config)
        {
            PlayerId = playerId;
            ArenaIndex = arenaIndex;
            Config = ArenaWaveConfig.Clamp(config);
        }

        public int PlayerId { get; private set; }
        public int ArenaIndex { get; private set; }
        public ArenaWaveConfig Config { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, ArenaIndex);
            WriteConfig(buffer, ref offset, Config);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            ArenaIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Config = ReadConfig(buffer, ref offset);
        }

        /// <summary>
        /// 4 + 4 + 36 = 44 bytes: player id, arena index, then the config block.
        /// </summary>
        public int GetSerializedSize() => 4 + 4 + ArenaConfigSerializedSize;

        /// <summary>
        /// The config is clamped again here because a struct can exist without running its
        /// constructor, for example as default(ArenaConfigProposeCommand). The nine writes below
        /// fix the wire order of the multipliers.
        /// </summary>
        internal static void WriteConfig(Span<byte> buffer, ref int offset, ArenaWaveConfig config)
        {
            config = ArenaWaveConfig.Clamp(config);
            DeterministicSerializer.WriteSingle(buffer, ref offset, config.EnemyCountMultiplier);
            DeterministicSerializer.WriteSingle(buffer, ref offset, config.SpawnRateMultiplier);
            DeterministicSerializer.WriteSingle(buffer, ref offset, config.HealthMultiplier);
            DeterministicSerializer.WriteSingle(buffer, ref offset, config.DamageMultiplier);
            DeterministicSerializer.WriteSingle(buffer, ref offset, config.SpeedMultiplier);
            DeterministicSerializer.WriteSingle(buffer, ref offset, config.AttackSpeedMultiplier);
            DeterministicSerializer.WriteSingle(buffer, ref offset, config.CourageMultiplier);
            DeterministicSerializer.WriteSingle(buffer, ref offset, config.IntelligenceMultiplier);
            DeterministicSerializer.WriteSingle(buffer, ref offset, config.DiversityMultiplier);
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the nine reads fill the constructor parameters
        /// in stream order. That order must match both WriteConfig and the ArenaWaveConfig
        /// constructor, or values land in the wrong multiplier.
        /// </summary>
        internal static ArenaWaveConfig ReadConfig(ReadOnlySpan<byte> buffer, ref int offset)
        {
            return ArenaWaveConfig.Clamp(new ArenaWaveConfig(
                DeterministicSerializer.ReadSingle(buffer, ref offset),
                DeterministicSerializer.ReadSingle(buffer, ref offset),
                DeterministicSerializer.ReadSingle(buffer, ref offset),
                DeterministicSerializer.ReadSingle(buffer, ref offset),
                DeterministicSerializer.ReadSingle(buffer, ref offset),
                DeterministicSerializer.ReadSingle(buffer, ref offset),
                DeterministicSerializer.ReadSingle(buffer, ref offset),
                DeterministicSerializer.ReadSingle(buffer, ref offset),
                DeterministicSerializer.ReadSingle(buffer, ref offset)));
        }
    }

    /// <summary>
    /// Carries only three ids and no config values: 3 × 4 = 12 bytes.
    /// </summary>
    public struct ArenaConfigVoteCommand : IGameCommand
    {
        public ArenaConfigVoteCommand(int playerId, int arenaIndex, int proposalId)
        {
            PlayerId = playerId;
            ArenaIndex = arenaIndex;
            ProposalId = proposalId;
        }

        public int PlayerId { get; private set; }
        public int ArenaIndex { get; private set; }
        public int ProposalId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, ArenaIndex);
            DeterministicSerializer.WriteInt32(buffer, ref offset, ProposalId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            ArenaIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
            ProposalId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize() => 12;
    }

    /// <summary>
    /// The layout is player, arena, one action byte, proposal id, then the shared 36-byte config
    /// block. The config block is written whatever the Action, so the size stays fixed.
    /// </summary>
    public struct ArenaConfigStaffActionCommand : IGameCommand
    {
        public ArenaConfigStaffActionCommand(int playerId, int arenaIndex, ArenaConfigStaffActionType action, int proposalId, ArenaWaveConfig config)
        {
            PlayerId = playerId;
            ArenaIndex = arenaIndex;
            Action = action;
            ProposalId = proposalId;
            Config = ArenaWaveConfig.Clamp(config);
        }

        public int PlayerId { get; private set; }
        public int ArenaIndex { get; private set; }
        public ArenaConfigStaffActionType Action { get; private set; }
        public int ProposalId { get; private set; }
        public ArenaWaveConfig Config { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, ArenaIndex);
            // Action travels as a single byte. On read, that byte is cast back to the enum without
            // checking that it names a defined member.
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
            DeterministicSerializer.WriteInt32(buffer, ref offset, ProposalId);
            // Reusing WriteConfig and ReadConfig gives the embedded block the same layout and
            // clamping as a proposal.
            ArenaConfigProposeCommand.WriteConfig(buffer, ref offset, Config);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            ArenaIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Action = (ArenaConfigStaffActionType)DeterministicSerializer.ReadByte(buffer, ref offset);
            ProposalId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Config = ArenaConfigProposeCommand.ReadConfig(buffer, ref offset);
        }

        /// <summary>
        /// 4 + 4 + 1 + 4 + 36 = 49 bytes.
        /// </summary>
        public int GetSerializedSize() => 4 + 4 + 1 + 4 + ArenaConfigProposeCommand.ArenaConfigSerializedSize;
    }

    public struct BotSpawnCommand : IGameCommand
    {
        /// <summary>
        /// A null role pack becomes empty here, and Deserialize does the same, so RolePackId is
        /// non-null after either path.
        /// </summary>
        public BotSpawnCommand(int arenaIndex, string rolePackId)
        {
            ArenaIndex = arenaIndex;
            RolePackId = rolePackId ?? string.Empty;
        }

        public int ArenaIndex { get; private set; }
        public string RolePackId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, ArenaIndex);
            DeterministicSerializer.WriteString(buffer, ref offset, RolePackId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            ArenaIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
            RolePackId = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        }

        /// <summary>
        /// The size grows with RolePackId, so it must be computed from the same value that
        /// Serialize writes.
        /// </summary>
        public int GetSerializedSize() => 4 + DeterministicSerializer.GetStringSize(RolePackId);
    }

    /// <summary>
    /// A single entity id, 4 bytes.
    /// </summary>
    public struct BotDespawnCommand : IGameCommand
    {
        public BotDespawnCommand(int entityId) => EntityId = entityId;
        public int EntityId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) => DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) => EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);

        public int GetSerializedSize() => 4;
    }

    /// <summary>
    /// Same shape as BotSpawnCommand, but the leading int is an entity id rather than an arena
    /// index.
    /// </summary>
    public struct BotBindRoleCommand : IGameCommand
    {
        public BotBindRoleCommand(int entityId, string rolePackId)
        {
            EntityId = entityId;
            RolePackId = rolePackId ?? string.Empty;
        }

        public int EntityId { get; private set; }
        public string RolePackId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteString(buffer, ref offset, RolePackId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            RolePackId = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        }

        public int GetSerializedSize() => 4 + DeterministicSerializer.GetStringSize(RolePackId);
    }

    /// <summary>
    /// The byte layout is identical to BotDespawnCommand. Only the struct type distinguishes the
    /// two commands.
    /// </summary>
    public struct BotUnbindRoleCommand : IGameCommand
    {
        public BotUnbindRoleCommand(int entityId) => EntityId = entityId;
        public int EntityId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) => DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) => EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);

        public int GetSerializedSize() => 4;
    }
}
