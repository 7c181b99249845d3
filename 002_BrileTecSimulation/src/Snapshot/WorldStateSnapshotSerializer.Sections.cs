/*
 * Encodes and decodes pieces of the world-state snapshot as little-endian binary, through a shared
 * set of primitive readers and writers. Writers advance an offset into a span sized by the
 * matching size formula, and each reader consumes fields in exactly the writer's order. Optional
 * parts are tagged by a 4-byte magic value and found with PeekInt, so a reader must test for them
 * in the order the writer emits them. Counts are checked by ReadCount against the bytes left,
 * malformed input throws InvalidDataException, and decoded names pass through a bounded intern
 * table.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Wave;
using BrileTec.Shared.World;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;
using StrideVector2 = Stride.Core.Mathematics.Vector2;
using StrideVector3 = Stride.Core.Mathematics.Vector3;

namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// The section codecs the writer and reader parts share: arena layout, multi-arena metadata, arena
/// config approval, the per-entity follow-up sections and the combat actor records.
/// </summary>
public static partial class WorldStateSnapshotSerializer
{
    /// <summary>
    /// Bit flags for the one-byte cover policy record; a prop with both flags set writes 3.
    /// </summary>
    private const byte CoverPolicyLowJumpable = 1, CoverPolicyRounded = 2;
    /// <summary>
    /// Bit flags packed into the single approval flags byte, one bit each.
    /// </summary>
    private const byte ApprovalLocked = 1, ApprovalEvaluationTimer = 2, ApprovalCanPropose = 4,
        ApprovalCanVote = 8, ApprovalStaffActions = 16;

    /// <summary>
    /// No byte order mark is emitted, and invalid UTF-8 makes decoding throw instead of
    /// substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    // ---------------------------------------------------------------- arena layout

    /// <summary>True when any cover prop carries a jump or footprint policy worth sending.</summary>
    private static bool HasArenaCoverPolicies(ArenaLayout layout)
    {
        // Stops at the first prop with either flag, so an arena with no such props writes no cover
        // policy section at all.
        foreach (var cover in layout.CoverProps)
        {
            if (cover.IsLowJumpable || cover.IsRoundedFootprint)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Writes walls, bounds, spawns, cover, wall height, decorative walls and pillars, then the
    /// tagged wall-role, door and cover-policy sections, and (when asked) the resolved object
    /// plan. The byte count must match the size formula in SerializeCore.
    /// </summary>
    private static int WriteArenaLayout(Span<byte> data, ArenaLayout layout, bool includeObjectPlacements)
    {
        int offset = 0;
        // Each box list is a count followed by 24 bytes per box: the centre, then the size, three
        // floats each.
        WriteBoxes(data, ref offset, layout.Walls.Count, i => (layout.Walls[i].Center, layout.Walls[i].Size));
        // Only X and Y of each bounds vector are sent, which makes 16 bytes for both bounds.
        WriteFloat(data, ref offset, layout.MovementBounds.X);
        WriteFloat(data, ref offset, layout.MovementBounds.Y);
        WriteFloat(data, ref offset, layout.NavigationBounds.X);
        WriteFloat(data, ref offset, layout.NavigationBounds.Y);
        // Spawn points are a count followed by 12 bytes each.
        WriteInt(data, ref offset, layout.SpawnPoints.Count);
        foreach (var spawn in layout.SpawnPoints)
            WriteVector(data, ref offset, spawn);
        WriteBoxes(data, ref offset, layout.CoverProps.Count, i => (layout.CoverProps[i].Center, layout.CoverProps[i].Size));
        WriteFloat(data, ref offset, layout.WallHeight);
        WriteBoxes(data, ref offset, layout.DecorativeWalls.Count, i => (layout.DecorativeWalls[i].Center, layout.DecorativeWalls[i].Size));
        WriteBoxes(data, ref offset, layout.Pillars.Count, i => (layout.Pillars[i].Center, layout.Pillars[i].Size));
        // Each optional section is the magic int, then a count, then its records; the reader
        // recognises a section only by its magic.
        if (layout.HasWallRoles)
        {
            WriteInt(data, ref offset, ArenaWallRolesSectionMagic);
            WriteInt(data, ref offset, layout.WallRoles.Count);
            foreach (var role in layout.WallRoles)
                data[offset++] = (byte)role;
        }
        if (layout.Doors.Count > 0)
        {
            WriteInt(data, ref offset, ArenaDoorsSectionMagic);
            WriteInt(data, ref offset, layout.Doors.Count);
            foreach (var door in layout.Doors)
            {
                WriteVector(data, ref offset, door.Center);
                WriteVector(data, ref offset, door.Size);
                // Each door is 25 bytes: two vectors and a one-byte axis flag, which matches the
                // record size the reader checks.
                data[offset++] = door.SpansX ? (byte)1 : (byte)0;
            }
        }
        if (HasArenaCoverPolicies(layout))
        {
            WriteInt(data, ref offset, ArenaCoverPolicySectionMagic);
            // The count repeats CoverProps.Count because the reader rejects any other count.
            WriteInt(data, ref offset, layout.CoverProps.Count);
            foreach (var cover in layout.CoverProps)
                data[offset++] = (byte)((cover.IsLowJumpable ? CoverPolicyLowJumpable : 0) | (cover.IsRoundedFootprint ? CoverPolicyRounded : 0));
        }
        // The plan is written only when asked for and when placements or a non-empty plan hash
        // exist.
        if (includeObjectPlacements && (layout.ObjectPlacements.Count > 0 || !string.IsNullOrEmpty(layout.ObjectPlanHash)))
        {
            WriteInt(data, ref offset, ArenaObjectPlanSectionMagic);
            // The plan is length-prefixed so a reader can slice it out exactly; the writer's
            // return value then advances the offset.
            int length = ResolvedObjectPlanSectionSerializer.GetEncodedSize(layout.ObjectPlacements);
            WriteInt(data, ref offset, length);
            offset += ResolvedObjectPlanSectionSerializer.Write(data.Slice(offset, length), layout.ObjectPlacements, layout.ObjectPlanHash);
        }
        return offset;
    }

    /// <summary>Reads what WriteArenaLayout wrote and reports the bytes it used.</summary>
    private static ArenaLayout ReadArenaLayout(ReadOnlySpan<byte> data, out int bytesRead)
    {
        int offset = 0;
        var walls = ReadBoxes(data, ref offset);
        // C# evaluates arguments left to right, so the first float read becomes X.
        var movement = new StrideVector2(ReadFloat(data, ref offset), ReadFloat(data, ref offset));
        var navigation = new StrideVector2(ReadFloat(data, ref offset), ReadFloat(data, ref offset));
        // 12 is the size of one spawn vector, so a count larger than the remaining bytes can hold
        // is rejected before the array is allocated.
        int spawnCount = ReadCount(data, ref offset, 12, "arena spawn");
        var spawns = new StrideVector3[spawnCount];
        for (int i = 0; i < spawnCount; i++)
            spawns[i] = ReadVector(data, ref offset);
        var cover = ReadBoxes(data, ref offset);
        float wallHeight = ReadFloat(data, ref offset);
        // The layout is built only after all the required fields have been read, so a truncated
        // header throws before anything is added.
        var layout = new ArenaLayout { MovementBounds = movement, NavigationBounds = navigation, WallHeight = wallHeight };
        foreach (var (center, size) in walls)
            layout.Walls.Add(new WallSegment(center, size));
        layout.SpawnPoints.AddRange(spawns);
        foreach (var (center, size) in cover)
            layout.CoverProps.Add(new CoverProp(center, size));
        foreach (var (center, size) in ReadBoxes(data, ref offset))
            layout.DecorativeWalls.Add(new WallSegment(center, size));
        foreach (var (center, size) in ReadBoxes(data, ref offset))
            layout.Pillars.Add(new CoverProp(center, size));

        // PeekInt returns 0 when fewer than 4 bytes remain, so a layout that ends here reads as
        // having no optional sections.
        if (PeekInt(data, offset) == ArenaWallRolesSectionMagic)
        {
            offset += 4;
            int count = ReadCount(data, ref offset, 1, "arena wall role");
            for (int i = 0; i < count; i++)
                layout.WallRoles.Add((ArenaWallRole)data[offset++]);
        }
        if (PeekInt(data, offset) == ArenaDoorsSectionMagic)
        {
            offset += 4;
            int count = ReadCount(data, ref offset, 25, "arena door");
            for (int i = 0; i < count; i++)
            {
                var center = ReadVector(data, ref offset);
                var size = ReadVector(data, ref offset);
                layout.Doors.Add(new DoorDefinition(center, size, data[offset++] != 0));
            }
        }
        if (PeekInt(data, offset) == ArenaCoverPolicySectionMagic)
        {
            offset += 4;
            int count = ReadCount(data, ref offset, 1, "arena cover policy");
            // Policies are matched to props by position, so their count must equal the number of
            // cover props already read.
            if (count != layout.CoverProps.Count)
                throw new InvalidDataException("Arena cover policy count mismatch.");
            for (int i = 0; i < count; i++)
            {
                byte policy = data[offset++];
                // Each prop is read, changed and stored back into the list, so the flags land on
                // the stored element.
                var prop = layout.CoverProps[i];
                prop.IsLowJumpable = (policy & CoverPolicyLowJumpable) != 0;
                prop.IsRoundedFootprint = (policy & CoverPolicyRounded) != 0;
                layout.CoverProps[i] = prop;
            }
        }
        if (PeekInt(data, offset) == ArenaObjectPlanSectionMagic)
        {
            offset += 4;
            // A record size of 1 checks that every byte of the declared plan length is present
            // before the slice is taken.
            int length = ReadCount(data, ref offset, 1, "arena object plan");
            layout.ObjectPlacements.AddRange(ResolvedObjectPlanSectionSerializer.FromBytes(data.Slice(offset, length), out string planHash));
            layout.ObjectPlanHash = planHash;
            // Advancing by the declared length skips any plan bytes that FromBytes did not
            // consume.
            offset += length;
        }
        // The caller uses bytesRead to find the next part of the payload, since the layout has no
        // length prefix.
        bytesRead = offset;
        return layout;
    }

    // ---------------------------------------------------------------- multi-arena metadata

    /// <summary>
    /// Version and arena count, then per arena its centre, size and theme, the world bounds, and
    /// the teleport pads.
    /// </summary>
    private static int GetMultiArenaMetadataSize(MultiArenaLayout multiArena)
        => 4 + 4 + WorldArenaIndices.Count * 17 + 16 + 4 + multiArena.TeleportPads.Count * 24;

    /// <summary>
    /// The byte count is 28, plus 17 per arena, plus 24 per pad, as in GetMultiArenaMetadataSize;
    /// with 2 pads the pad block adds 48 bytes.
    /// </summary>
    private static void WriteMultiArenaMetadata(Span<byte> data, MultiArenaLayout multiArena)
    {
        int offset = 0;
        WriteInt(data, ref offset, MultiArenaMetadataVersion);
        WriteInt(data, ref offset, WorldArenaIndices.Count);
        for (int i = 0; i < WorldArenaIndices.Count; i++)
        {
            // Each arena record is 17 bytes: a 12-byte centre, a 4-byte size and a one-byte theme.
            WriteVector(data, ref offset, multiArena.ArenaCenters[i]);
            WriteFloat(data, ref offset, multiArena.ArenaSizes[i]);
            data[offset++] = (byte)multiArena.ArenaThemes[i];
        }
        WriteFloat(data, ref offset, multiArena.WorldMovementBounds.X);
        WriteFloat(data, ref offset, multiArena.WorldMovementBounds.Y);
        WriteFloat(data, ref offset, multiArena.WorldNavigationBounds.X);
        WriteFloat(data, ref offset, multiArena.WorldNavigationBounds.Y);
        WriteInt(data, ref offset, multiArena.TeleportPads.Count);
        foreach (var pad in multiArena.TeleportPads)
        {
            // Each pad is 24 bytes; its edge is not sent, because the reader infers it from the
            // arena centre.
            WriteVector(data, ref offset, pad.Position);
            WriteInt(data, ref offset, pad.ArenaIndex);
            WriteFloat(data, ref offset, pad.Radius);
            WriteInt(data, ref offset, pad.TerminalId);
        }
    }

    /// <summary>Arena layouts are not on the wire, so the read layout holds only the metadata.</summary>
    private static MultiArenaLayout ReadMultiArenaMetadata(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        // Any other version stops decoding rather than misreading the later fields.
        if (ReadInt(data, ref offset) != MultiArenaMetadataVersion)
            throw new InvalidDataException("Unsupported multi-arena metadata version.");
        int arenaCount = ReadInt(data, ref offset);
        // Only the fixed arena count is accepted, so the loop below indexes the arena arrays with
        // the same count the writer used.
        if (arenaCount != WorldArenaIndices.Count)
            throw new InvalidDataException("Invalid multi-arena count.");
        var multiArena = new MultiArenaLayout();
        for (int i = 0; i < arenaCount; i++)
        {
            multiArena.ArenaCenters[i] = ReadVector(data, ref offset);
            multiArena.ArenaSizes[i] = ReadFloat(data, ref offset);
            multiArena.ArenaThemes[i] = (ArenaTheme)data[offset++];
        }
        multiArena.WorldMovementBounds = new StrideVector2(ReadFloat(data, ref offset), ReadFloat(data, ref offset));
        multiArena.WorldNavigationBounds = new StrideVector2(ReadFloat(data, ref offset), ReadFloat(data, ref offset));
        // A pad record is 24 bytes: position, arena index, radius and terminal id.
        int padCount = ReadCount(data, ref offset, 24, "teleport pad");
        for (int i = 0; i < padCount; i++)
        {
            var position = ReadVector(data, ref offset);
            int arena = ReadInt(data, ref offset);
            // The arena index is checked before it indexes ArenaCenters below.
            if (!WorldArenaIndices.IsValid(arena))
                throw new InvalidDataException("Unknown teleport arena.");
            float radius = ReadFloat(data, ref offset);
            int terminal = ReadInt(data, ref offset);
            var edge = MultiArenaLayout.InferPadEdge(multiArena.ArenaCenters[arena], position);
            multiArena.TeleportPads.Add(new TeleportPad(position, arena, edge, radius, terminal));
        }
        // The span must hold exactly this section; any bytes left over are rejected.
        if (offset != data.Length)
            throw new InvalidDataException("Multi-arena metadata has trailing bytes.");
        return multiArena;
    }

    // ---------------------------------------------------------------- arena config approval

    private static int GetArenaConfigApprovalSectionSize(ArenaConfigApprovalSnapshot approval)
        => 4 + 4 + ArenaWaveConfigDataSize + 4 + 4 + 1 + 16 + 4
            + approval.Proposals.Count * ArenaConfigProposalDataSize + 4 + approval.VotedProposalIds.Count * 4;

    /// <summary>
    /// The written length is 8 bytes for the magic and arena index, one wave config, 8 for the two
    /// multipliers, 1 flag byte and 16 for four ints. Then come a 4-byte count with its proposals,
    /// and a 4-byte count with 4 bytes per voted id.
    /// </summary>
    private static void WriteArenaConfigApproval(Span<byte> data, ref int offset, ArenaConfigApprovalSnapshot approval)
    {
        WriteInt(data, ref offset, ArenaConfigApprovalSectionMagic);
        WriteInt(data, ref offset, approval.ArenaIndex);
        WriteWaveConfig(data, ref offset, approval.ActiveConfig);
        WriteFloat(data, ref offset, approval.DifficultyMultiplier);
        WriteFloat(data, ref offset, approval.RewardMultiplier);
        // Five booleans share one byte; for example, locked with a vote right writes 1 | 8 = 9.
        data[offset++] = (byte)((approval.IsLocked ? ApprovalLocked : 0) | (approval.HasEvaluationTimer ? ApprovalEvaluationTimer : 0)
            | (approval.CanPropose ? ApprovalCanPropose : 0) | (approval.CanVote ? ApprovalCanVote : 0)
            | (approval.CanUseStaffActions ? ApprovalStaffActions : 0));
        WriteInt(data, ref offset, approval.LockRemainingTicks);
        WriteInt(data, ref offset, approval.EvaluationRemainingTicks);
        WriteInt(data, ref offset, approval.RequiredVotes);
        WriteInt(data, ref offset, approval.PreviousApprovedVotes);
        WriteInt(data, ref offset, approval.Proposals.Count);
        foreach (var proposal in approval.Proposals)
        {
            WriteInt(data, ref offset, proposal.ProposalId);
            WriteInt(data, ref offset, proposal.CreatorPlayerId);
            WriteInt(data, ref offset, proposal.CreatedTick);
            WriteWaveConfig(data, ref offset, proposal.Config);
            WriteInt(data, ref offset, proposal.VoteCount);
            // The last byte of each proposal records whether the local player voted for it.
            data[offset++] = proposal.VotedByLocalPlayer ? (byte)1 : (byte)0;
        }
        WriteInt(data, ref offset, approval.VotedProposalIds.Count);
        foreach (int id in approval.VotedProposalIds)
            WriteInt(data, ref offset, id);
    }

    private static ArenaConfigApprovalSnapshot ReadArenaConfigApproval(ReadOnlySpan<byte> data, ref int offset)
    {
        // Unlike the per-entity readers, this section checks its magic itself.
        if (ReadInt(data, ref offset) != ArenaConfigApprovalSectionMagic)
            throw new InvalidDataException("Arena config approval section expected.");
        int arenaIndex = ReadInt(data, ref offset);
        var active = ReadWaveConfig(data, ref offset);
        float difficulty = ReadFloat(data, ref offset);
        float reward = ReadFloat(data, ref offset);
        // The flag byte is read with an indexer, so its presence is checked first to throw
        // InvalidDataException on a truncated payload.
        RequireBytes(data, offset, 1, "arena config approval flags");
        byte flags = data[offset++];
        int lockRemaining = ReadInt(data, ref offset);
        int evaluationRemaining = ReadInt(data, ref offset);
        int required = ReadInt(data, ref offset);
        int previous = ReadInt(data, ref offset);
        // The proposal count is checked at ArenaConfigProposalDataSize bytes per proposal before
        // the array is allocated.
        int proposalCount = ReadCount(data, ref offset, ArenaConfigProposalDataSize, "arena config proposal");
        var proposals = new ArenaConfigProposalSnapshot[proposalCount];
        for (int i = 0; i < proposalCount; i++)
        {
            int id = ReadInt(data, ref offset);
            int creator = ReadInt(data, ref offset);
            int created = ReadInt(data, ref offset);
            var config = ReadWaveConfig(data, ref offset);
            int votes = ReadInt(data, ref offset);
            proposals[i] = new ArenaConfigProposalSnapshot(id, creator, created, config, votes, data[offset++] != 0);
        }
        int votedCount = ReadCount(data, ref offset, 4, "arena config vote");
        var voted = new int[votedCount];
        for (int i = 0; i < votedCount; i++)
            voted[i] = ReadInt(data, ref offset);
        // Each flag bit is tested separately, in the same bit positions the writer used.
        return new ArenaConfigApprovalSnapshot(arenaIndex, active, difficulty, reward,
            (flags & ApprovalLocked) != 0, lockRemaining, (flags & ApprovalEvaluationTimer) != 0, evaluationRemaining,
            required, previous, (flags & ApprovalCanPropose) != 0, (flags & ApprovalCanVote) != 0,
            (flags & ApprovalStaffActions) != 0, proposals, voted);
    }

    /// <summary>
    /// Nine floats, 36 bytes, in the order ReadWaveConfig passes them to the constructor.
    /// </summary>
    private static void WriteWaveConfig(Span<byte> data, ref int offset, ArenaWaveConfig config)
    {
        WriteFloat(data, ref offset, config.EnemyCountMultiplier);
        WriteFloat(data, ref offset, config.SpawnRateMultiplier);
        WriteFloat(data, ref offset, config.HealthMultiplier);
        WriteFloat(data, ref offset, config.DamageMultiplier);
        WriteFloat(data, ref offset, config.SpeedMultiplier);
        WriteFloat(data, ref offset, config.AttackSpeedMultiplier);
        WriteFloat(data, ref offset, config.CourageMultiplier);
        WriteFloat(data, ref offset, config.IntelligenceMultiplier);
        WriteFloat(data, ref offset, config.DiversityMultiplier);
    }

    /// <summary>
    /// Relies on left-to-right argument evaluation to map each float to its constructor parameter
    /// in writer order.
    /// </summary>
    private static ArenaWaveConfig ReadWaveConfig(ReadOnlySpan<byte> data, ref int offset)
        => new(ReadFloat(data, ref offset), ReadFloat(data, ref offset), ReadFloat(data, ref offset),
            ReadFloat(data, ref offset), ReadFloat(data, ref offset), ReadFloat(data, ref offset),
            ReadFloat(data, ref offset), ReadFloat(data, ref offset), ReadFloat(data, ref offset));

    // ---------------------------------------------------------------- per-entity follow-up sections

    /// <summary>Behaviour type and pending ability per agent, matched by entity id.</summary>
    private static void ReadAgentBehaviorSection(ReadOnlySpan<byte> data, ref int offset, AIAgentSnapshot[] agents)
    {
        // Skips the 4-byte section magic without checking it.
        offset += 4;
        int count = ReadCount(data, ref offset, AgentBehaviorRecordSize, "agent behavior");
        for (int i = 0; i < count; i++)
        {
            int id = ReadInt(data, ref offset);
            var behavior = (AIBehaviorType)data[offset++];
            var ability = (SpecialAbilityId)data[offset++];
            // Unmatched ids are ignored, but their bytes are still consumed, so the offset stays
            // aligned; each lookup scans the whole array.
            int index = Array.FindIndex(agents, a => a.EntityId == id);
            // WithReplicatedTraits takes all five traits, so the ones this section does not carry
            // are copied from the current entry.
            if (index >= 0)
                agents[index] = agents[index].WithReplicatedTraits(behavior, ability, agents[index].GoldPurseTier,
                    agents[index].SummonExpiryTick, agents[index].SummonLifetimeTicks);
        }
    }

    /// <summary>Gold purse tier per agent (0 to 3).</summary>
    private static void ReadAgentRewardSection(ReadOnlySpan<byte> data, ref int offset, AIAgentSnapshot[] agents)
    {
        offset += 4;
        int count = ReadCount(data, ref offset, AgentRewardRecordSize, "agent reward");
        for (int i = 0; i < count; i++)
        {
            int id = ReadInt(data, ref offset);
            // Unlike the behaviour section, only the tier changes here.
            byte tier = data[offset++];
            int index = Array.FindIndex(agents, a => a.EntityId == id);
            if (index >= 0)
                agents[index] = agents[index].WithReplicatedTraits(agents[index].BehaviorType, agents[index].PendingAbility,
                    tier, agents[index].SummonExpiryTick, agents[index].SummonLifetimeTicks);
        }
    }

    /// <summary>Expiry tick and lifetime of every agent that is an active summon.</summary>
    private static void ReadSummonMetadataSection(ReadOnlySpan<byte> data, ref int offset, AIAgentSnapshot[] agents)
    {
        offset += 4;
        int count = ReadCount(data, ref offset, SummonMetadataRecordSize, "summon metadata");
        for (int i = 0; i < count; i++)
        {
            int id = ReadInt(data, ref offset);
            // Both values are ticks, read as 4-byte ints.
            int expiry = ReadInt(data, ref offset);
            int lifetime = ReadInt(data, ref offset);
            int index = Array.FindIndex(agents, a => a.EntityId == id);
            if (index >= 0)
                agents[index] = agents[index].WithReplicatedTraits(agents[index].BehaviorType, agents[index].PendingAbility,
                    agents[index].GoldPurseTier, expiry, lifetime);
        }
    }

    /// <summary>
    /// Impact profile, direction, humanoid source and purse tier per gold drop; records for drops
    /// the payload did not carry are skipped.
    /// </summary>
    private static void ReadGoldDropImpactSection(ReadOnlySpan<byte> data, ref int offset, GoldDropSnapshot[]? drops)
    {
        offset += 4;
        int count = ReadCount(data, ref offset, GoldDropImpactDataSize, "gold drop impact");
        for (int i = 0; i < count; i++)
        {
            int id = ReadInt(data, ref offset);
            var profile = (CombatCore.Damage.DamageImpactProfile)data[offset++];
            float directionX = ReadFloat(data, ref offset);
            float directionZ = ReadFloat(data, ref offset);
            // All fields are read before the null check, so the offset moves past the record even
            // when there are no drops to update.
            byte bits = data[offset++];
            if (drops is null)
                continue;
            int index = Array.FindIndex(drops, d => d.GoldDropId == id);
            // The purse tier sits in the bits under GoldDropPurseTierMask and is shifted down by
            // GoldDropPurseTierShift; the humanoid flag is a separate bit.
            if (index >= 0)
                drops[index] = drops[index] with
                {
                    ImpactProfile = profile,
                    ImpactDirectionX = directionX,
                    ImpactDirectionZ = directionZ,
                    SourceIsHumanoid = (bits & GoldDropSourceIsHumanoidFlag) != 0,
                    GoldPurseTier = (byte)((bits & GoldDropPurseTierMask) >> GoldDropPurseTierShift),
                };
        }
    }

    /// <summary>Structure id, settlement and gate state of the towers that have any of them.</summary>
    private static void ReadSettlementTowerSection(ReadOnlySpan<byte> data, ref int offset, TowerSnapshot[] towers)
    {
        offset += 4;
        int count = ReadCount(data, ref offset, SettlementTowerDataSize, "settlement tower");
        for (int i = 0; i < count; i++)
        {
            int id = ReadInt(data, ref offset);
            RequireBytes(data, offset, 8, "settlement tower structure");
            // The structure id is a 64-bit little-endian value, so it is read directly after its
            // own length check.
            long structureId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
            offset += 8;
            int settlementId = ReadInt(data, ref offset);
            bool gateOpen = data[offset++] != 0;
            int index = Array.FindIndex(towers, t => t.TowerId == id);
            // Settlement identity is applied only to towers already in the array.
            if (index >= 0)
                towers[index] = towers[index].WithSettlementIdentity(structureId, settlementId, gateOpen);
        }
    }

    /// <summary>
    /// Modifier, wave cap, vote flags and countdown, plus the participation extension when the
    /// length byte says it is there.
    /// </summary>
    private static WaveSnapshot ReadWavePresentationSection(ReadOnlySpan<byte> data, ref int offset, WaveSnapshot wave)
    {
        offset += 4;
        RequireBytes(data, offset, 2, "wave presentation header");
        // The header is one schema byte and one length byte; an unknown schema stops decoding.
        if (data[offset++] != WavePresentationSchemaVersion)
            throw new InvalidDataException("Unsupported wave presentation schema.");
        int length = data[offset++];
        // Only two lengths are valid: the base payload, or the base plus 9 bytes for the
        // participation extension (two ints and a flag byte).
        if (length != WavePresentationPayloadSize && length != WavePresentationPayloadSize + 9)
            throw new InvalidDataException("Invalid wave presentation length.");
        // The whole declared length is checked once, so the reads below cannot run past the
        // payload.
        RequireBytes(data, offset, length, "wave presentation");
        var modifier = (WaveModifier)data[offset++];
        int maxWaves = data[offset++];
        byte flags = data[offset++];
        int countdown = ReadInt(data, ref offset);
        // The with expression copies the incoming wave and marks the presentation fields as
        // present.
        wave = wave with
        {
            HasPresentationExtension = true,
            Modifier = modifier,
            MaxWaves = maxWaves,
            IsAmbientOnlyArena = (flags & WavePresentationFlagAmbientOnly) != 0,
            LocalPlayerHasStartVote = (flags & WavePresentationFlagLocalStartVote) != 0,
            LocalPlayerHasResetVote = (flags & WavePresentationFlagLocalResetVote) != 0,
            NextWaveCountdownTicks = countdown,
        };
        if (length > WavePresentationPayloadSize)
        {
            int encounter = ReadInt(data, ref offset);
            int participants = ReadInt(data, ref offset);
            // Bit 1 is participant membership, and bit 2 is permission to join.
            byte participation = data[offset++];
            wave = wave with
            {
                HasParticipationExtension = true,
                EncounterId = encounter,
                ParticipantCount = participants,
                LocalPlayerIsParticipant = (participation & 1) != 0,
                LocalPlayerCanJoin = (participation & 2) != 0,
            };
        }
        return wave;
    }

    /// <summary>
    /// Records from before the line-of-sight byte existed: a closed enclosure is seen from above,
    /// a partial one as a wall, anything else as nothing.
    /// </summary>
    private static BuildEnvironmentLosMode ResolveLegacyLosMode(BuildStructureEnvironmentKind kind) => kind switch
    {
        BuildStructureEnvironmentKind.ClosedEnclosure => BuildEnvironmentLosMode.Ceiling,
        BuildStructureEnvironmentKind.PartialEnclosure => BuildEnvironmentLosMode.Wall,
        _ => BuildEnvironmentLosMode.None,
    };

    // ---------------------------------------------------------------- combat actors

    /// <summary>One combat record, in the field order ReadCombatTraits reads.</summary>
    private static void WriteCombatActor(Span<byte> data, ref int offset, byte kind, int id, ActorCombatSnapshot combat)
    {
        // Strength, defence, agility and magic are written as single bytes, 0 when Traits is null;
        // the mana values travel as their float bit patterns through WriteCombatInt.
        data[offset++] = kind;
        WriteCombatInt(data, ref offset, id);
        data[offset++] = (byte)(combat.Traits?.Strength ?? 0);
        data[offset++] = (byte)(combat.Traits?.Defence ?? 0);
        data[offset++] = (byte)(combat.Traits?.Agility ?? 0);
        data[offset++] = (byte)(combat.Traits?.Magic ?? 0);
        data[offset++] = (byte)combat.EffectiveAgility;
        WriteCombatInt(data, ref offset, BitConverter.SingleToInt32Bits(combat.Mana));
        WriteCombatInt(data, ref offset, BitConverter.SingleToInt32Bits(combat.MaximumMana));
        WriteCombatInt(data, ref offset, combat.GuardUntilTick);
        WriteCombatInt(data, ref offset, combat.DodgeUntilTick);
        WriteCombatInt(data, ref offset, combat.StrengthStunImmuneUntilTick);
        WriteCombatInt(data, ref offset, combat.RestorationTick);
        WriteCombatInt(data, ref offset, (int)combat.RestoredMask);
        WriteCombatInt(data, ref offset, (int)combat.DeathMissingMask);
        WriteCombatInt(data, ref offset, (int)combat.DisabledEquipmentLimbs);
        // A one-byte injury count, then a limb byte and an expiry tick per injury.
        data[offset++] = (byte)combat.Injuries.Length;
        foreach (var injury in combat.Injuries)
        {
            data[offset++] = (byte)injury.Limb;
            WriteCombatInt(data, ref offset, injury.ExpiryTick);
        }
    }

    // ---------------------------------------------------------------- primitives

    /// <summary>
    /// Decoded names are shared: every snapshot repeats the same player and agent names, so one
    /// string per distinct name is kept.
    /// </summary>
    private static class NameInterner
    {
        /// <summary>
        /// Caps the table; once it holds 4096 names, new names are returned unshared and are not
        /// stored.
        /// </summary>
        private const int MaximumNames = 4096;
        private static readonly ConcurrentDictionary<string, string> Names = new(StringComparer.Ordinal);

        public static string GetOrAdd(ReadOnlySpan<byte> utf8)
        {
            // An empty span returns string.Empty without touching the table.
            if (utf8.IsEmpty)
                return string.Empty;
            string name = Utf8.GetString(utf8);
            // A known name returns the stored instance, and the decoded copy is dropped.
            if (Names.TryGetValue(name, out var shared))
                return shared;
            // GetOrAdd returns the first stored instance if another thread adds the same name at
            // the same moment.
            return Names.Count < MaximumNames ? Names.GetOrAdd(name, name) : name;
        }
    }

    /// <summary>
    /// All primitives use little-endian order; Slice throws when fewer than 4 bytes remain.
    /// </summary>
    private static void WriteInt(Span<byte> data, ref int offset, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), value);
        offset += 4;
    }

    private static void WriteFloat(Span<byte> data, ref int offset, float value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), value);
        offset += 4;
    }

    private static void WriteVector(Span<byte> data, ref int offset, StrideVector3 value)
    {
        WriteFloat(data, ref offset, value.X);
        WriteFloat(data, ref offset, value.Y);
        WriteFloat(data, ref offset, value.Z);
    }

    /// <summary>
    /// The delegate maps an index to a box, so one writer serves walls, cover, decorative walls and
    /// pillars.
    /// </summary>
    private static void WriteBoxes(Span<byte> data, ref int offset, int count, Func<int, (StrideVector3 Center, StrideVector3 Size)> box)
    {
        WriteInt(data, ref offset, count);
        for (int i = 0; i < count; i++)
        {
            var (center, size) = box(i);
            WriteVector(data, ref offset, center);
            WriteVector(data, ref offset, size);
        }
    }

    private static void RequireBytes(ReadOnlySpan<byte> data, int offset, int count, string name)
    {
        // Comparing count with the remaining length avoids the overflow that offset + count could
        // cause.
        if (offset < 0 || count < 0 || count > data.Length - offset)
            throw new InvalidDataException($"Snapshot payload truncated ({name}).");
    }

    /// <summary>
    /// Returns 0 when fewer than 4 bytes remain, without moving the offset.
    /// </summary>
    private static int PeekInt(ReadOnlySpan<byte> data, int offset)
        => data.Length - offset < 4 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));

    private static int ReadInt(ReadOnlySpan<byte> data, ref int offset)
    {
        RequireBytes(data, offset, 4, "int");
        int value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        return value;
    }

    private static float ReadFloat(ReadOnlySpan<byte> data, ref int offset)
    {
        RequireBytes(data, offset, 4, "float");
        float value = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
        offset += 4;
        return value;
    }

    private static StrideVector3 ReadVector(ReadOnlySpan<byte> data, ref int offset)
        => new(ReadFloat(data, ref offset), ReadFloat(data, ref offset), ReadFloat(data, ref offset));

    /// <summary>A count that the remaining bytes can hold at the given record size.</summary>
    private static int ReadCount(ReadOnlySpan<byte> data, ref int offset, int recordSize, string name)
    {
        int count = ReadInt(data, ref offset);
        // Widening to long keeps the product from overflowing: a count of 200,000,000 at 24 bytes
        // is 4.8 billion, past the int range, and is still rejected here. With 10 bytes left, a
        // count of 1 at 24 bytes also throws.
        if (count < 0 || (long)count * recordSize > data.Length - offset)
            throw new InvalidDataException($"Invalid {name} count: {count}.");
        return count;
    }

    private static List<(StrideVector3 Center, StrideVector3 Size)> ReadBoxes(ReadOnlySpan<byte> data, ref int offset)
    {
        // Each box is 24 bytes, two vectors.
        int count = ReadCount(data, ref offset, 24, "arena box");
        var boxes = new List<(StrideVector3, StrideVector3)>(count);
        for (int i = 0; i < count; i++)
            boxes.Add((ReadVector(data, ref offset), ReadVector(data, ref offset)));
        return boxes;
    }
}
