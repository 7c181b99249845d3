/*
 * Converts a world-state snapshot to and from bytes. This part holds the layout constants and two
 * optional trailing sections, bow release frames and combat traits, along with the public entry
 * points that hand off to SerializeCore. Each section follows the same pattern. A size method
 * counts the exact bytes so the buffer can be sized first. A writer emits a little-endian magic
 * tag, a record count and fixed-layout records. A reader treats a missing magic as an absent
 * section and patches matching entries in already-decoded player, agent and projectile arrays
 * through `with` copies.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Numerics;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Combat;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;

namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// Binary serializer for <see cref="WorldStateSnapshot"/>.
/// </summary>
public static partial class WorldStateSnapshotSerializer
{
    /// <summary>
    /// The magic constants are 4-byte section tags, and the size constants are fixed byte counts. A
    /// bow frame record is 33 bytes: kind 1, id 4, center 12, direction 12, release tick 4. A
    /// combat record is 47 bytes before its injuries: kind 1, id 4, four trait bytes, effective
    /// agility 1, nine ints totalling 36, and an injury count byte 1.
    /// </summary>
    const int BowFrameMagic = 0x424F5731, BowFrameRecordSize = 33;
    const int CombatTraitsMagic = 0x43544231, CombatTraitsRecordSize = 47;
    const int HeaderSize = 9, PlayerBaseDataSize = 50, PlayerAttackPhaseDataSize = 65;
    /// <summary>
    /// Each header flag occupies its own bit of a single byte, so all eight together fill it
    /// exactly (1 through 128).
    /// </summary>
    const byte FlagHasArena = 1, FlagHasGrid = 2, FlagHasProjectiles = 4, FlagHasAttackPhaseData = 8;
    const byte FlagHasAgentPaths = 16, FlagHasWave = 32, FlagHasGameMessages = 64, FlagHasServerStats = 128;
    const int WaveDataSize = 69, TowerDataSize = 109, ProjectileDataSize = 54, TowerDebrisDataSize = 85;
    const int WorldPickupDataSize = 33, WorldPickupSectionMagic = 0x57495031;
    const int GoldDropSectionMagic = 0x474C4431, GoldDropDataSize = 32;
    const int GoldDropImpactSectionMagic = 0x474C4432, GoldDropImpactDataSize = 14;
    /// <summary>
    /// In the gold drop flags byte, bit 0 marks a humanoid source. Mask 6 selects bits 1 and 2 in
    /// place, and shifting right by 1 gives a purse tier from 0 to 3. For example, flags 5 decode
    /// as humanoid with tier (5 &amp; 6) &gt;&gt; 1 = 2.
    /// </summary>
    const byte GoldDropSourceIsHumanoidFlag = 1;
    const int GoldDropPurseTierShift = 1;
    const byte GoldDropPurseTierMask = 6;
    const int LootContainerSectionMagic = 0x574C4F31, LootContainerHeaderSize = 36, LootStackDataSize = 12;
    const int WorldObjectRemovalSectionMagic = 0x57524D31, WorldObjectRemovalDataSize = 18;
    const int BuildEnvironmentSectionV1Magic = 0x42455631, BuildEnvironmentSectionV2Magic = 0x42455632;
    const int BuildEnvironmentSectionV3Magic = 0x42455633, BuildEnvironmentSectionV4Magic = 0x42455634;
    const int BuildEnvironmentSectionV5Magic = 0x42455635;
    const int BuiltWallSegmentDataSize = 29;
    const int BuildStructureEnvironmentV2DataSize = 14, StaticWallEnvironmentV2DataSize = 18, BuildEnclosedAreaShadowV2DataSize = 32;
    const int BuildStructureEnvironmentDataSize = 11, StaticWallEnvironmentDataSize = 15;
    const int BuildEnclosedAreaOcclusionDataSize = 28, BuildSunShadowBlockerDataSize = 28;
    const int ArenaConfigApprovalSectionMagic = 0x41434631;
    const int AgentBehaviorSectionMagic = 0x41494231, AgentBehaviorRecordSize = 6;
    const int AgentRewardSectionMagic = 0x41475031, AgentRewardRecordSize = 5;
    const int SummonMetadataSectionMagic = 0x534D4E31;
    const int WavePresentationSectionMagic = 0x57565831;
    const byte WavePresentationSchemaVersion = 1, WavePresentationPayloadSize = 7;
    const int WavePresentationSectionSize = 13;
    const byte WavePresentationFlagAmbientOnly = 1, WavePresentationFlagLocalStartVote = 2, WavePresentationFlagLocalResetVote = 4;
    const int SummonMetadataRecordSize = 12;
    const int ArenaWaveConfigDataSize = 36, ArenaConfigProposalDataSize = 53;
    const int ArenaWallRolesSectionMagic = 0x41575231, ArenaDoorsSectionMagic = 0x41445231;
    const int SettlementTowerSectionMagic = 0x53475431, SettlementTowerDataSize = 17;
    const int ServerStatsDataSize = 45, MultiArenaMetadataVersion = 2;
    const int DeviceStateSectionMagic = 0x44565331, DeviceStateRecordSize = 13;
    const int DropPresentationMagic = 0x44504D31, DropPresentationFixedSize = 31;
    const int HealthOrbMagic = 0x484F4231;
    const int LastCartLegacyMagic = 0x4C435331, LastCartV2Magic = 0x3253434C, LastCartMagic = 0x3353434C, LastCartSize = 76;
    const int ActorPresentationMagic = 0x414C5031, ActorPresentationRecordSize = 10;
    const int ArenaObjectPlanSectionMagic = 0x414F5031, ArenaCoverPolicySectionMagic = 0x41435031;
    /// <summary>
    /// Returns the full bow frame section length, or 0 when no player, agent or projectile carries
    /// a frame. A result of 0 tells WriteBowFrames to emit nothing.
    /// </summary>
    static int BowFrameSize(WorldStateSnapshot snapshot)
    {
        int count = 0;
        foreach (PlayerSnapshot player in snapshot.Players)
        {
            count += player.BowFrame is not null ? 1 : 0;
        }

        foreach (AIAgentSnapshot agent in snapshot.Agents)
        {
            count += agent.BowFrame is not null ? 1 : 0;
        }

        foreach (ProjectileSnapshot projectile in snapshot.Projectiles)
        {
            count += projectile.BowFrame is not null ? 1 : 0;
        }

        // The 8 bytes are the magic plus the count. For example, two player frames and one
        // projectile frame give 8 + 3 * 33 = 107.
        return count == 0 ? 0 : 8 + count * BowFrameRecordSize;
    }
    /// <summary>
    /// Writes nothing when the size is 0, so the reader then finds no magic. The bytes written here
    /// must equal BowFrameSize exactly, because the buffer was sized from it.
    /// </summary>
    static void WriteBowFrames(Span<byte> data, ref int offset, WorldStateSnapshot snapshot)
    {
        int size = BowFrameSize(snapshot);
        if (size == 0)
        {
            return;
        }

        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), BowFrameMagic);
        // The record count is recovered from the size instead of being counted again. For example,
        // (107 - 8) / 33 = 3.
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset + 4, 4), (size - 8) / BowFrameRecordSize);
        offset += 8;
        // Owners are written with kind 0 for players, 1 for agents and 2 for projectiles.
        // ReadBowFrames uses the same kind codes to find each owner.
        foreach (PlayerSnapshot player in snapshot.Players)
        {
            if (player.BowFrame is { } frame)
            {
                WriteBowFrame(data, ref offset, 0, player.PlayerId, frame);
            }
        }

        foreach (AIAgentSnapshot agent in snapshot.Agents)
        {
            if (agent.BowFrame is { } frame)
            {
                WriteBowFrame(data, ref offset, 1, agent.EntityId, frame);
            }
        }

        foreach (ProjectileSnapshot projectile in snapshot.Projectiles)
        {
            if (projectile.BowFrame is { } frame)
            {
                WriteBowFrame(data, ref offset, 2, projectile.ProjectileId, frame);
            }
        }
    }
    /// <summary>
    /// An invalid frame throws InvalidDataException before any byte of its record is written.
    /// </summary>
    static void WriteBowFrame(Span<byte> data, ref int offset, byte kind, int id, BowReleaseFrame frame)
    {
        if (!frame.IsValid)
        {
            throw new InvalidDataException("Invalid bow release frame.");
        }

        data[offset++] = kind;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), id);
        offset += 4;
        WriteBowVector(data, ref offset, frame.Center);
        WriteBowVector(data, ref offset, frame.Direction);
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), frame.ReleaseTick);
        offset += 4;
    }
    static void WriteBowVector(Span<byte> data, ref int offset, Vector3 vector)
    {
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), vector.X);
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset + 4, 4), vector.Y);
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset + 8, 4), vector.Z);
        offset += 12;
    }
    /// <summary>
    /// Performs no bounds check of its own. It depends on ReadBowFrames having already confirmed
    /// that every counted record fits in the data.
    /// </summary>
    static Vector3 ReadBowVector(ReadOnlySpan<byte> data, ref int offset)
    {
        Vector3 vector = new(
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8, 4)));
        offset += 12;
        return vector;
    }
    /// <summary>
    /// Consumes the section only when its magic is at the current offset. Each decoded frame
    /// replaces the matching owner's array entry with a copy that carries the frame.
    /// </summary>
    static void ReadBowFrames(ReadOnlySpan<byte> data, ref int offset, PlayerSnapshot[] players, AIAgentSnapshot[] agents, ProjectileSnapshot[] projectiles)
    {
        // Fewer than 4 bytes left, or a different tag, means the section is absent. The method
        // then returns without moving the offset.
        if (data.Length - offset < 4 || BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) != BowFrameMagic)
        {
            return;
        }

        if (data.Length - offset < 8)
        {
            throw new InvalidDataException("Truncated bow frame header.");
        }

        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 4, 4));
        offset += 8;
        // The count must be non-negative, no larger than the number of possible owners, and small
        // enough that count * 33 bytes remain. The record reads below rely on that last check
        // instead of testing each field.
        if (count < 0 || count > players.Length + agents.Length + projectiles.Length || count > (data.Length - offset) / BowFrameRecordSize)
        {
            throw new InvalidDataException("Invalid bow frame count.");
        }

        // Tracks (kind, id) pairs so that a second frame for the same owner is rejected rather
        // than silently overwriting the first.
        HashSet<(byte Kind, int Id)> seen = [];
        for (int index = 0; index < count; index++)
        {
            byte kind = data[offset++];
            int id = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            Vector3 center = ReadBowVector(data, ref offset);
            Vector3 direction = ReadBowVector(data, ref offset);
            int releaseTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            BowReleaseFrame frame = new(center, direction, releaseTick);
            if (!frame.IsValid || !seen.Add((kind, id)))
            {
                throw new InvalidDataException("Invalid or duplicate bow frame.");
            }

            // A match continues the loop and skips the throw. An unknown kind, or an id with no
            // entry in its array, falls through to the exception. Array.FindIndex uses the first
            // entry with that id.
            int found;
            switch (kind)
            {
                case 0:
                    found = Array.FindIndex(players, p => p.PlayerId == id);
                    if (found >= 0) { players[found] = players[found] with { BowFrame = frame }; continue; }
                    break;
                case 1:
                    found = Array.FindIndex(agents, a => a.EntityId == id);
                    if (found >= 0) { agents[found] = agents[found] with { BowFrame = frame }; continue; }
                    break;
                case 2:
                    found = Array.FindIndex(projectiles, p => p.ProjectileId == id);
                    if (found >= 0) { projectiles[found] = projectiles[found] with { BowFrame = frame }; continue; }
                    break;
            }

            throw new InvalidDataException("Unknown bow frame owner.");
        }
    }
    /// <summary>
    /// Sums 47 bytes per actor with combat state plus 5 per injury (a limb byte and an expiry int),
    /// then adds the 8-byte header. It returns 0 when no actor has combat state.
    /// </summary>
    static int CombatTraitsSize(WorldStateSnapshot snapshot)
    {
        int size = 0;
        foreach (PlayerSnapshot player in snapshot.Players)
        {
            if (player.Combat is { } c)
            {
                size += CombatTraitsRecordSize + c.Injuries.Length * 5;
            }
        }

        foreach (AIAgentSnapshot agent in snapshot.Agents)
        {
            if (agent.Combat is { } c)
            {
                size += CombatTraitsRecordSize + c.Injuries.Length * 5;
            }
        }

        // For example, a player with two injuries and an agent with none give 47 + 10 + 47 = 104,
        // so the section is 112 bytes.
        return size == 0 ? 0 : size + 8;
    }
    /// <summary>
    /// The count must select the same actors CombatTraitsSize counted, players first with kind 0
    /// and then agents with kind 1, so the written length matches the reserved buffer.
    /// </summary>
    static void WriteCombatTraits(Span<byte> data, ref int offset, WorldStateSnapshot snapshot)
    {
        int count = snapshot.Players.Count(p => p.Combat is not null) + snapshot.Agents.Count(a => a.Combat is not null);
        if (count == 0)
        {
            return;
        }

        WriteCombatInt(data, ref offset, CombatTraitsMagic);
        WriteCombatInt(data, ref offset, count);
        foreach (PlayerSnapshot player in snapshot.Players)
        {
            if (player.Combat is { } c)
            {
                WriteCombatActor(data, ref offset, 0, player.PlayerId, c);
            }
        }

        foreach (AIAgentSnapshot agent in snapshot.Agents)
        {
            if (agent.Combat is { } c)
            {
                WriteCombatActor(data, ref offset, 1, agent.EntityId, c);
            }
        }
    }
    /// <summary>
    /// Mirrors WriteCombatTraits, and returns without consuming anything when the magic is absent.
    /// Unlike the bow reader, this one bounds the count only by the number of actors and checks
    /// remaining bytes record by record.
    /// </summary>
    static void ReadCombatTraits(ReadOnlySpan<byte> data, ref int o, PlayerSnapshot[] players, AIAgentSnapshot[] agents)
    {
        if (data.Length - o < 4 || BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4)) != CombatTraitsMagic)
        {
            return;
        }

        // The magic was already matched above, so this read only advances past it.
        ReadCombatInt(data, ref o);
        int count = ReadCombatInt(data, ref o);
        if (count < 0 || count > players.Length + agents.Length)
        {
            throw new InvalidDataException("Invalid combat actor count.");
        }

        HashSet<(byte Kind, int Id)> seen = [];
        for (int i = 0; i < count; i++)
        {
            // This check covers all 47 fixed bytes, including the trailing injury count byte, so
            // the single-byte reads below cannot run past the end. ReadCombatInt still checks each
            // int itself.
            if (data.Length - o < CombatTraitsRecordSize)
            {
                throw new InvalidDataException("Truncated combat actor.");
            }

            byte kind = data[o++];
            int id = ReadCombatInt(data, ref o);
            CreatureTraitProfile traits = new()
            {
                Strength = (TraitTier)data[o++],
                Defence = (TraitTier)data[o++],
                Agility = (TraitTier)data[o++],
                Magic = (TraitTier)data[o++]
            };
            // When all four trait bytes equal the default tier, Traits is stored as null instead
            // of as a profile.
            bool defaultTraits = traits.Strength == default(TraitTier) && traits.Defence == default(TraitTier) && traits.Agility == default(TraitTier) && traits.Magic == default(TraitTier);
            ActorCombatSnapshot combat = new()
            {
                Traits = defaultTraits ? null : traits,
                EffectiveAgility = (TraitTier)data[o++],
                Mana = BitConverter.Int32BitsToSingle(ReadCombatInt(data, ref o)),
                MaximumMana = BitConverter.Int32BitsToSingle(ReadCombatInt(data, ref o)),
                GuardUntilTick = ReadCombatInt(data, ref o),
                DodgeUntilTick = ReadCombatInt(data, ref o),
                StrengthStunImmuneUntilTick = ReadCombatInt(data, ref o),
                RestorationTick = ReadCombatInt(data, ref o),
                RestoredMask = (uint)ReadCombatInt(data, ref o),
                DeathMissingMask = (uint)ReadCombatInt(data, ref o),
                DisabledEquipmentLimbs = (uint)ReadCombatInt(data, ref o)
            };
            int injuryCount = data[o++];
            // The injury count is capped at SettlementTowerDataSize, the same limit ValidateCombat
            // applies. It is also capped by how many 5-byte injuries the remaining data can hold.
            if (injuryCount > SettlementTowerDataSize || injuryCount > (data.Length - o) / 5)
            {
                throw new InvalidDataException("Invalid injury count.");
            }

            // The builder's capacity equals injuryCount, and the loop adds exactly that many
            // items. This satisfies MoveToImmutable, which requires the count to match the
            // capacity.
            ImmutableArray<LimbInjury>.Builder injuries = ImmutableArray.CreateBuilder<LimbInjury>(injuryCount);
            for (int index = 0; index < injuryCount; index++)
            {
                injuries.Add(new LimbInjury((LimbId)data[o++], ReadCombatInt(data, ref o)));
            }

            combat = combat with { Injuries = injuries.MoveToImmutable() };
            // Validation runs before the duplicate check, so a malformed record is reported as
            // invalid state even when it also repeats an owner.
            ValidateCombat(combat);
            if (!seen.Add((kind, id)))
            {
                throw new InvalidDataException("Duplicate combat actor.");
            }

            if (kind == 0) { int found = Array.FindIndex(players, p => p.PlayerId == id); if (found >= 0) { players[found] = players[found] with { Combat = combat }; continue; } }
            if (kind == 1) { int found = Array.FindIndex(agents, a => a.EntityId == id); if (found >= 0) { agents[found] = agents[found] with { Combat = combat }; continue; } }
            throw new InvalidDataException("Unknown combat actor.");
        }
    }
    static void ValidateCombat(ActorCombatSnapshot c)
    {
        if (c.Traits is { IsValid: false } || c.EffectiveAgility is < TraitTier.I or > TraitTier.III || !float.IsFinite(c.Mana) || !float.IsFinite(c.MaximumMana) || c.Mana < 0f || c.Mana > c.MaximumMana || c.Injuries.IsDefault || c.Injuries.Length > SettlementTowerDataSize || (c.RestoredMask | c.DeathMissingMask | c.DisabledEquipmentLimbs) >> SettlementTowerDataSize != 0)
        {
            throw new InvalidDataException("Invalid combat state.");
        }

        // Each limb maps to one bit, and seen collects the bits already used. A zero bit, a
        // repeated limb or an expiry tick of 0 or less is rejected.
        uint seen = 0;
        foreach (LimbInjury injury in c.Injuries)
        {
            uint bit = LimbInjuryRules.Bit(injury.Limb);
            if (bit == 0 || (seen & bit) != 0 || injury.ExpiryTick <= 0)
            {
                throw new InvalidDataException("Invalid or duplicate injury.");
            }

            seen |= bit;
        }
    }
    /// <summary>
    /// Has no length check of its own. A buffer that is too short makes Slice throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    static void WriteCombatInt(Span<byte> data, ref int o, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(o, 4), value); o += 4;
    }
    /// <summary>
    /// Throws InvalidDataException when fewer than 4 bytes remain, which keeps truncated input
    /// within the same exception type as the other validation errors.
    /// </summary>
    static int ReadCombatInt(ReadOnlySpan<byte> data, ref int o)
    {
        if (data.Length - o < 4)
        {
            throw new InvalidDataException("Truncated combat state.");
        }

        int value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4));
        o += 4;
        return value;
    }

    /// <summary>
    /// This returns an array holding exactly the serialized bytes, using the Embedded
    /// object-plan mode.
    /// </summary>
    public static byte[] ToBytes(WorldStateSnapshot snapshot)
    {
        // The length SerializeCore reports is discarded here, since a non-pooled result already
        // has exactly that length.
        return SerializeCore(snapshot, usePool: false, out _, ObjectPlanTransportMode.Embedded, null, null, null);
    }

    /// <summary>
    /// Selects the object-plan transport mode explicitly. The receipts and state reference pass
    /// through to SerializeCore unchanged, and null means none was supplied.
    /// </summary>
    public static byte[] ToBytes(
        WorldStateSnapshot snapshot,
        ObjectPlanTransportMode mode,
        ObjectPlanReceipt? receipt = null,
        ObjectPlanStateReference? stateReference = null,
        ObjectPlanReceipt? layoutReceipt = null)
    {
        return SerializeCore(snapshot, usePool: false, out _, mode, receipt, stateReference, layoutReceipt);
    }

    /// <summary>
    /// Passes usePool: true and returns the serialized byte count through length. Callers should
    /// use that count rather than the returned array's Length.
    /// </summary>
    public static byte[] ToPooledBytes(WorldStateSnapshot snapshot, out int length)
    {
        return SerializeCore(snapshot, usePool: true, out length, ObjectPlanTransportMode.Embedded, null, null, null);
    }

    /// <summary>
    /// The pooled counterpart of the mode-selecting ToBytes overload. It takes the same optional
    /// receipts and reports the written byte count through length.
    /// </summary>
    public static byte[] ToPooledBytes(
        WorldStateSnapshot snapshot,
        out int length,
        ObjectPlanTransportMode mode,
        ObjectPlanReceipt? receipt = null,
        ObjectPlanStateReference? stateReference = null,
        ObjectPlanReceipt? layoutReceipt = null)
    {
        return SerializeCore(snapshot, usePool: true, out length, mode, receipt, stateReference, layoutReceipt);
    }
}
