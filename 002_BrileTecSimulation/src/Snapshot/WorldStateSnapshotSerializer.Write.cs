/*
 * Encodes a WorldStateSnapshot into one little-endian byte payload using two passes over the same
 * data. The first pass checks the transport mode, the receipts and the string lengths, then adds
 * up the exact byte count of every section that will be present. The second pass allocates a
 * buffer of that size, or rents one from the shared ArrayPool, and writes the sections in a fixed
 * order while advancing a single offset. Optional sections are announced either by a bit in the
 * leading flags byte or by an int32 magic value followed by a count. Each one is left out when it
 * has nothing to carry. The size sum and the write code must stay in step: a field added to one
 * pass but not the other shifts every later section or runs past the end of the buffer.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrileTec.Shared;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Wave;
using BrileTec.Shared.WorldObjects;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Snapshot;

public static partial class WorldStateSnapshotSerializer
{
    /// <summary>
    /// Returns the payload array and reports through payloadLength how many of its bytes are
    /// meaningful. When usePool is true the array comes from ArrayPool&lt;byte&gt;.Shared and can
    /// be longer than payloadLength, so callers must use payloadLength rather than the array
    /// length, and they hold the rented array once it is returned. Embedded mode carries object
    /// placements inline and accepts no receipts. Every other defined mode needs a base receipt and
    /// a live state reference, may append a static layout receipt, and leaves placements out of the
    /// arena section.
    /// </summary>
    private static byte[] SerializeCore(
        WorldStateSnapshot snapshot,
        bool usePool,
        out int payloadLength,
        ObjectPlanTransportMode mode,
        ObjectPlanReceipt? receipt,
        ObjectPlanStateReference? stateReference,
        ObjectPlanReceipt? layoutReceipt)
    {
        // Enum.IsDefined rejects numeric values cast to ObjectPlanTransportMode that match no
        // named member. An out-of-range mode therefore fails here, instead of being treated as a
        // transport mode by the inequality test below.
        if (!Enum.IsDefined(mode))
        {
            throw new ArgumentException("Unknown object plan transport mode.");
        }

        // Every defined mode other than Embedded counts as transport. This flag later decides two
        // things: whether object placements go inside the arena section, and whether the receipt
        // trailer is appended at the end of the payload.
        bool transport = mode != ObjectPlanTransportMode.Embedded;
        if (!transport)
        {
            // Embedded mode is the self-contained form, so any receipt or state reference is
            // rejected rather than silently dropped.
            if (receipt is not null || stateReference is not null || layoutReceipt is not null)
            {
                throw new ArgumentException("Canonical embedded snapshots cannot carry transport receipts.");
            }
        }
        else
        {
            // Both identities are written unconditionally in the transport trailer, so both must
            // be present. The static layout receipt stays optional.
            if (receipt is null || stateReference is null)
            {
                throw new ArgumentException(
                    "Transport snapshots require both base and live state identities.");
            }

            // All receipts are validated before any size is computed or any buffer is allocated. A
            // bad receipt therefore throws without having rented an array that would then need
            // returning.
            ObjectPlanReceiptSerializer.Validate(receipt);
            ObjectPlanStateReferenceSerializer.Validate(stateReference);
            if (layoutReceipt is not null)
            {
                WorldLayoutReceiptSerializer.Validate(layoutReceipt);
                // The layout receipt must describe the same revision as the object plan receipt.
                // For example, a layout at revision 12 paired with an object receipt at revision
                // 13 is refused.
                if (layoutReceipt.Revision != receipt.Revision)
                {
                    throw new ArgumentException(
                        "Static layout and object base generations disagree.");
                }
            }
        }

        // Player rows are later read by index from this list, so its Count fixes both the number
        // written into the header and the number of rows that follow.
        var players = snapshot.Players;
        int playerCount = players.Count;

        // Collect agent paths that carry at least one waypoint. Skip allocation when null or empty.
        bool hasAgentPathsExtension = true;
        // hasAgentPathsExtension is set to true above and never changes. As a result the player
        // attack-phase block, the three agent attack timing ints and FlagHasAttackPhaseData are
        // always part of the payload. The waypoint section itself depends on hasAgentPaths, not on
        // this flag.
        var agentPathsDict = snapshot.AgentPaths;
        List<KeyValuePair<int, System.Numerics.Vector3[]>>? hasAgentPathsEntries = null;
        bool hasAgentPaths = false;
        int agentPathsExtSize = 0;
        // Only entries with at least one waypoint are kept, and the kept list is reused during
        // writing so the count prefix matches the rows. Each entry costs 4 bytes of key, 4 bytes
        // of length and 12 bytes per waypoint. Example: a dictionary holding one 3-waypoint path
        // and one empty path yields 4 + 4 + 36 = 44 bytes, plus the 4-byte count, for 48 bytes and
        // an entry count of 1.
        if (agentPathsDict is not null && agentPathsDict.Count > 0)
        {
            hasAgentPathsEntries = new List<KeyValuePair<int, System.Numerics.Vector3[]>>(agentPathsDict.Count);
            foreach (var kv in agentPathsDict)
            {
                var value = kv.Value;
                // Null and empty arrays are dropped here, so the written section never contains a
                // zero-length path.
                if (value is null || value.Length == 0) continue;
                hasAgentPathsEntries.Add(kv);
                agentPathsExtSize += 4 + 4 + value.Length * 12;
            }
            // If every path was empty, the section and its count prefix are omitted and
            // FlagHasAgentPaths stays clear, even though the list was already allocated.
            if (hasAgentPathsEntries.Count > 0)
            {
                hasAgentPaths = true;
                agentPathsExtSize += 4; // entryCount prefix
            }
        }

        // Calculate total payload size
        // Flags byte + tick + player count, then the player rows
        int playerSectionSize = 0;
        // Each player row is 5 fixed bytes (the int32 id and one name-length byte), plus the UTF-8
        // name, plus PlayerBaseDataSize, plus the attack-phase block. The name is measured here
        // and measured again in the write loop.
        foreach (var player in players)
        {
            int nameByteCount = Utf8.GetByteCount(player.Username);
            // The name length is stored in a single byte, so anything above 255 UTF-8 bytes is
            // rejected. A 200-character name made of two-byte characters (400 bytes) throws even
            // though its character count is under 255.
            if (nameByteCount > byte.MaxValue)
            {
                throw new ArgumentException($"Player {player.PlayerId} username too long (max {byte.MaxValue} UTF-8 bytes)");
            }
            int attackPhaseSize = hasAgentPathsExtension ? PlayerAttackPhaseDataSize : 0;
            playerSectionSize += 5 + nameByteCount + PlayerBaseDataSize + attackPhaseSize;
        }
        // Player rows start at HeaderSize, after the flags byte at offset 0, the tick at offset 1
        // and the player count at offset 5.
        int size = HeaderSize + playerSectionSize;

        // Towers section
        var towers = snapshot.Towers;
        int towerCount = towers.Count;
        // Tower rows have no variable-length fields, so this section is a 4-byte count plus a
        // fixed size per tower. The count is present even when it is zero.
        int towerDataSize = towerCount * TowerDataSize;
        size += 4 + towerDataSize;

        // AIAgents section
        var agents = snapshot.Agents;
        int agentCount = agents.Count;
        int agentDataSize = 0;
        // An agent row is 88 bytes plus its name. That is 5 for the id and name length, 38 for
        // position, state, facing, target, team, health and the alive flag, 33 for attack phase,
        // combat and ownership fields, and 12 for the three attack timing ints. An agent whose
        // name is 5 UTF-8 bytes therefore occupies 93 bytes. Any change to the agent write loop
        // must change this sum.
        foreach (var agent in agents)
        {
            // A null DisplayName is encoded as an empty name: a zero length byte and no text. The
            // write loop applies the same substitution, so both passes agree.
            int nameByteCount = Utf8.GetByteCount(agent.DisplayName ?? string.Empty);
            if (nameByteCount > byte.MaxValue)
            {
                throw new ArgumentException($"Agent {agent.EntityId} name too long (max {byte.MaxValue} UTF-8 bytes)");
            }
            int attackTimingSize = hasAgentPathsExtension ? 12 : 0;
            agentDataSize += 5 + nameByteCount
                + 4 + 4 + 1 + 12 + 4 + 4 + 4 + 4 + 1
                + 1 + 4 + 4 + 4 + 4 + 4 + 1 + 1 + 1 + 4 + 4 + 1
                + attackTimingSize;
        }
        size += 4 + agentDataSize;

        // The behavior and reward sections each add an 8-byte magic-and-count header and exist
        // only when there is at least one agent. Both list every agent's id in the same order as
        // the agent section.
        int agentBehaviorSectionSize = agentCount > 0 ? 8 + agentCount * AgentBehaviorRecordSize : 0;
        size += agentBehaviorSectionSize;

        int agentRewardSectionSize = agentCount > 0 ? 8 + agentCount * AgentRewardRecordSize : 0;
        size += agentRewardSectionSize;

        // These size helpers pair with the Write calls at the end of the payload. Each pair must
        // agree, because the trailing writes are placed only by the running offset inside a buffer
        // sized from these sums.
        size += ActorPresentationSize(snapshot);

        size += DropPresentationSize(snapshot);

        size += BowFrameSize(snapshot);

        size += CombatTraitsSize(snapshot);

        size += DeviceStateSize(snapshot);

        // The last cart block has a fixed size and is counted only when a scene is present.
        // WriteLastCart later receives the same possibly-null value.
        if (snapshot.LastCartScene is not null)
            size += LastCartSize;

        int healthOrbContributionCount = snapshot.HealthOrbHealing.Count;
        // More than 64 healing contributions throws InvalidDataException. Up to 64 entries cost an
        // 8-byte header plus 32 bytes each, so 3 entries add 104 bytes and an empty list adds
        // nothing.
        if (healthOrbContributionCount > 64)
        {
            throw new InvalidDataException("Too many health orb contributions.");
        }

        if (healthOrbContributionCount > 0)
        {
            size += 8 + healthOrbContributionCount * 32;
        }

        // Summon expiry metadata — count only agents with active summons.
        int summonMetaCount = 0;
        // Agents whose SummonExpiryTick is zero or negative are not counted. The write loop uses
        // the same test, so the written count matches the number of rows.
        foreach (var agent in agents)
        {
            if (agent.SummonExpiryTick > 0) summonMetaCount++;
        }
        int summonMetaSize = summonMetaCount > 0
            ? 8 + summonMetaCount * SummonMetadataRecordSize
            : 0;
        size += summonMetaSize;

        // Wave presentation section (0 means skip encoding)
        var wave = snapshot.Wave;
        // The presentation section exists only when a wave is present and HasPresentationExtension
        // is set. The participation fields add 9 bytes (two int32 values and a flag byte) on top
        // of WavePresentationSectionSize.
        int waveDataSize = wave.HasValue
            ? (wave.Value.HasPresentationExtension
                ? WavePresentationSectionSize +
                  (wave.Value.HasParticipationExtension ? 9 : 0)
                : 0)
            : 0;
        size += waveDataSize;

        // Agent paths extension section (only when valid paths exist)
        size += agentPathsExtSize;

        // Projectiles section (0 projectiles means skip encoding)
        var projectiles = snapshot.Projectiles;
        int projectileCount = projectiles.Count;
        int projectileDataSize = projectileCount * ProjectileDataSize;
        // Unlike towers and agents, an empty projectile list writes no count at all. The reader
        // learns whether the section exists from FlagHasProjectiles.
        if (projectileCount > 0)
            size += 4 + projectileDataSize;

        var towerDebris = snapshot.TowerDebris;
        int towerDebrisCount = towerDebris.Count;
        int towerDebrisDataSize = towerDebrisCount * TowerDebrisDataSize;
        // Tower debris always writes its count, so zero debris still costs 4 bytes.
        size += 4 + towerDebrisDataSize;

        // Arena layout section (null means skip encoding)
        int arenaStaticSize = 0;
        // The arena size mirrors what WriteArenaLayout produces: counted lists at 24 bytes per
        // wall, cover prop, decorative wall and pillar, 12 bytes per spawn point, and fixed 8, 8
        // and 4 byte parts. Optional wall roles (1 byte each), doors (25 bytes each), cover
        // policies (1 byte per cover prop) and object placements each add 8 bytes when present.
        // The write call later advances the offset by this total, not by a count it returns.
        if (snapshot.ArenaLayout is not null)
        {
            var layout = snapshot.ArenaLayout;
            int roleSize = layout.HasWallRoles
                ? 8 + layout.WallRoles!.Count
                : 0;
            int doorSize = layout.Doors.Count > 0
                ? 8 + layout.Doors.Count * 25
                : 0;
            int coverSize = HasArenaCoverPolicies(layout)
                ? 8 + layout.CoverProps.Count
                : 0;
            // Object placements are embedded only in the non-transport form. Even then, a set
            // ObjectPlanHash with zero placements still produces the 8 bytes plus the encoded size
            // the serializer reports for an empty list.
            int objectPlacementSize = !transport && (layout.ObjectPlacements.Count > 0 ||
                                           !string.IsNullOrEmpty(layout.ObjectPlanHash))
                ? 8 +
                  ResolvedObjectPlanSectionSerializer.GetEncodedSize(
                      layout.ObjectPlacements)
                : 0;
            arenaStaticSize = 4 + layout.Walls.Count * 24
                + 8
                + 8
                + 4 + layout.SpawnPoints.Count * 12
                + 4 + layout.CoverProps.Count * 24
                + 4
                + 4 + layout.DecorativeWalls.Count * 24
                + 4 + layout.Pillars.Count * 24
                + roleSize
                + doorSize
                + coverSize
                + objectPlacementSize;
            size += arenaStaticSize;
        }

        // Walkability grid snapshot
        int gridSnapshotSize = 0;
        byte[]? gridSnapshotBytes = null;
        // ToBytes is called once and its array is kept. The length counted here is therefore
        // exactly the length copied into the payload later.
        if (snapshot.GridSnapshot is not null)
        {
            gridSnapshotBytes = snapshot.GridSnapshot.ToBytes();
            gridSnapshotSize = 4 + gridSnapshotBytes.Length; // 4-byte length prefix + core bytes
            size += gridSnapshotSize;
        }

        // Wave state section (only when a wave exists)
        bool hasWaveExtension = wave.HasValue;
        // The wave state block is fixed-size and is present whenever a wave value exists, whether
        // or not the presentation extension counted earlier applies.
        int waveExtSize = hasWaveExtension ? WaveDataSize : 0;
        size += waveExtSize;

        // Game messages section (0 messages means skip encoding)
        var gameMessages = snapshot.GameMessages;
        int gameMessageCount = gameMessages.Count;
        bool hasGameMessages = gameMessageCount > 0;
        int gameMessageSectionSize = 0;
        // Game messages start with a 4-byte count. Each record that follows holds a type byte, a
        // float duration, an int32 tick, a length byte and the text, so text is limited to 255
        // UTF-8 bytes.
        if (hasGameMessages)
        {
            gameMessageSectionSize = 4; // 4-byte count
            foreach (var msg in gameMessages)
            {
                int msgByteCount = Utf8.GetByteCount(msg.Message);
                if (msgByteCount > byte.MaxValue)
                    throw new ArgumentException(
                        $"Game message too long (max {byte.MaxValue} UTF-8 bytes): {msg.Message}");
                gameMessageSectionSize += ActorPresentationRecordSize + msgByteCount;
            }
            size += gameMessageSectionSize;
        }

        // Server stats section (null means skip encoding)
        bool hasServerStats = snapshot.ServerStats is not null;
        int serverStatsSize = hasServerStats ? ServerStatsDataSize : 0;
        size += serverStatsSize;

        // Multi-arena metadata section (absent for single-arena)
        bool hasMultiArena = snapshot.ArenaLayout is not null && snapshot.MultiArena is not null;
        int multiArenaMetaSize = 0;
        // Multi-arena metadata is written only alongside an arena layout, so a MultiArena value
        // without a layout is ignored. The size from GetMultiArenaMetadataSize is both the amount
        // reserved and the value written as the 4-byte length prefix.
        if (hasMultiArena)
        {
            multiArenaMetaSize = GetMultiArenaMetadataSize(snapshot.MultiArena!);
            size += 4 + multiArenaMetaSize; // 4-byte length prefix + META data
        }

        var worldPickups = snapshot.WorldPickups;
        int worldPickupCount = worldPickups.Count;
        // Each magic-tagged section from here on costs 8 bytes (magic and count) plus its records,
        // and is absent when its list is empty.
        if (worldPickupCount > 0)
        {
            size += 8 + worldPickupCount * WorldPickupDataSize;
        }

        var goldDrops = snapshot.GoldDrops;
        int goldDropCount = goldDrops.Count;
        // Gold drops feed two separate sections, the main records and the impact records, each
        // with its own 8-byte header. Both are emitted whenever there is at least one drop, though
        // they are written far apart in the payload.
        if (goldDropCount > 0)
        {
            size += 8 + goldDropCount * GoldDropDataSize;
            size += 8 + goldDropCount * GoldDropImpactDataSize;
        }

        int worldObjectRemovalCount = snapshot.WorldObjectRemovals.Count;
        if (worldObjectRemovalCount > 0)
        {
            size += 8 + worldObjectRemovalCount * WorldObjectRemovalDataSize;
        }

        var lootContainers = snapshot.LootContainers;
        int lootContainerCount = lootContainers.Count;
        // Loot containers vary in size because each carries its own item count and stacks. The
        // writes below use 36 bytes per container header and 12 per stack. Two containers holding
        // 1 and 4 items therefore take 8 + 72 + 60 = 140 bytes, provided LootContainerHeaderSize
        // and LootStackDataSize match those writes.
        if (lootContainerCount > 0)
        {
            size += 8;
            for (int i = 0; i < lootContainerCount; i++)
                size += LootContainerHeaderSize + lootContainers[i].Items.Count * LootStackDataSize;
        }

        var arenaApproval = snapshot.ArenaConfigApproval;
        // The approval section's size comes from GetArenaConfigApprovalSectionSize. It is written
        // by WriteArenaConfigApproval, which advances offset by reference.
        if (arenaApproval is not null)
            size += GetArenaConfigApprovalSectionSize(arenaApproval);

        // Settlement / gate-state section. Written only when the arena carries a
        // settlement or a tower holds a gate open, so arenas without either
        // keep their exact prior encoding.
        int settlementTowerCount = 0;
        // A tower qualifies for the settlement section if it has a nonzero StructureId, a nonzero
        // SettlementId or an open gate. The write loop repeats this exact test, so the rows and
        // the count agree. When no tower qualifies, the section is absent and nothing else in the
        // payload moves.
        for (int idx = 0; idx < towerCount; idx++)
        {
            var tower = snapshot.Towers[idx];
            if (tower.StructureId != 0L || tower.SettlementId != 0 || tower.GateOpen)
                settlementTowerCount++;
        }
        if (settlementTowerCount > 0)
            size += 8 + settlementTowerCount * SettlementTowerDataSize;

        // The transport trailer reserves 96 bytes for the object plan receipt and the state
        // reference together, and the layout receipt adds 52. These constants must equal the
        // totals returned by the three Write methods, which advance offset inside this reserved
        // space.
        if (transport)
        {
            size += 96;
        }
        // layoutReceipt can be non-null here only in transport mode, because embedded mode
        // rejected it at the start.
        if (layoutReceipt is not null)
        {
            size += 52;
        }

        // Rent exact-size buffer from pool
        payloadLength = size;
        // ArrayPool.Rent may return a longer array whose extra bytes are left over from earlier
        // use, and only the first payloadLength bytes are written. When usePool is false, a new
        // zeroed array of exactly size bytes is allocated instead.
        byte[] payload = usePool ? ArrayPool<byte>.Shared.Rent(size) : new byte[size];
        var span = payload.AsSpan();

        // Build flags byte
        byte flags = 0;
        // Flag bits mark the sections that carry no magic marker of their own: arena, grid, wave
        // state, agent paths, projectiles, game messages and server stats. FlagHasAttackPhaseData
        // is also set here, and always is, because hasAgentPathsExtension is true.
        if (snapshot.ArenaLayout is not null) flags |= FlagHasArena;
        if (snapshot.GridSnapshot is not null) flags |= FlagHasGrid;
        if (hasWaveExtension) flags |= FlagHasWave;
        if (hasAgentPathsExtension) flags |= FlagHasAttackPhaseData;
        if (hasAgentPaths) flags |= FlagHasAgentPaths;
        if (projectileCount > 0) flags |= FlagHasProjectiles;
        if (hasGameMessages) flags |= FlagHasGameMessages;
        if (hasServerStats) flags |= FlagHasServerStats;

        span[0] = flags;

        // The tick and player count sit at fixed positions right after the flags byte, so they can
        // be read before any variable-length data.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(1, 4), snapshot.Tick);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(5, 4), playerCount);

        int offset = HeaderSize;
        // Each row is written in the order the sizing loop assumed: id, length-prefixed name, the
        // base block, and the attack-phase block.
        for (int i = 0; i < playerCount; i++)
        {
            var playerSnapshot = players[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.PlayerId);
            offset += 4;

            var nameByteCount = Utf8.GetByteCount(playerSnapshot.Username);
            // The cast to byte cannot truncate, because names over 255 bytes were rejected during
            // sizing. The name is re-measured here rather than cached from the first pass.
            span[offset++] = (byte)nameByteCount;
            Utf8.GetBytes(playerSnapshot.Username.AsSpan(), span.Slice(offset, nameByteCount));
            offset += nameByteCount;

            // From this X position through the jump height byte the row holds 50 bytes: four
            // movement floats, the state byte, seven 4-byte fields and five single bytes.
            // PlayerBaseDataSize has to account for exactly this.
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.X);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.Y);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.VelocityX);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.VelocityY);
            offset += 4;

            // Bit 0 means alive. Bits 1 to 6 (running, in danger, incoming attack warning,
            // airborne, god mode, crouching) are set only for living players, so every dead player
            // encodes 0. A living player who is running and crouching encodes 1 | 2 | 64 = 67.
            byte stateFlags = (byte)(playerSnapshot.IsAlive ? 1 : 0);
            if (playerSnapshot.IsAlive && playerSnapshot.IsRunning) stateFlags |= (byte)(1 << 1);
            if (playerSnapshot.IsAlive && playerSnapshot.IsInDanger) stateFlags |= (byte)(1 << 2);
            if (playerSnapshot.IsAlive && playerSnapshot.HasIncomingAttackWarning) stateFlags |= (byte)(1 << 3);
            if (playerSnapshot.IsAlive && playerSnapshot.IsAirborne) stateFlags |= (byte)(1 << 4);
            if (playerSnapshot.IsAlive && playerSnapshot.GodModeActive) stateFlags |= (byte)(1 << 5);
            if (playerSnapshot.IsAlive && playerSnapshot.IsCrouching) stateFlags |= (byte)(1 << 6);
            span[offset++] = stateFlags;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.Health);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.MaxHealth);
            offset += 4;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.TeamId);
            offset += 4;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.LastAttackTick);
            offset += 4;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.LastAttackCommitTick);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.AttackDirX);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.AttackDirY);
            offset += 4;

            // Team and Stance are cast to byte, so only their low 8 bits are kept.
            span[offset++] = playerSnapshot.StaffRole;
            span[offset++] = (byte)playerSnapshot.Team;
            span[offset++] = (byte)playerSnapshot.Stance;
            span[offset++] = playerSnapshot.PartyColorSlot;

            // Jump height is sent in hundredths, rounded and clamped to one byte. For example,
            // 1.234 becomes 123; 3.0 would be 300 and is clamped to 255; a negative height becomes
            // 0.
            span[offset++] = (byte)Math.Clamp(
                (int)MathF.Round(playerSnapshot.JumpHeight * 100f), 0, 255);

            // This block always runs, because hasAgentPathsExtension is true. Its writes total 65
            // bytes: 25 for phase, start tick, two direction floats and three timings; 16 for
            // money, respawn, killer and locked target; 1 preset byte; 4 for the weapon id; 3
            // modifier, style and stance bytes; and 16 for the four remaining template ids.
            // PlayerAttackPhaseDataSize must match this.
            if (hasAgentPathsExtension)
            {
                span[offset++] = (byte)playerSnapshot.CurrentAttackPhase;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.AttackPhaseStartTick);
                offset += 4;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.AttackPhaseDirX);
                offset += 4;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), playerSnapshot.AttackPhaseDirZ);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.AttackWindupTicks);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.AttackStrikeTicks);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.AttackRecoveryTicks);
                offset += 4;

                // Money (int32)
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.Money);
                offset += 4;

                // RespawnTicksRemaining (int32)
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.RespawnTicksRemaining);
                offset += 4;

                // KillerEntityId (int32)
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.KillerEntityId);
                offset += 4;

                // LockedTargetEntityId (int32)
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.LockedTargetEntityId);
                offset += 4;

                span[offset++] = (byte)playerSnapshot.ActiveAttackPreset;

                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.EquippedWeaponTemplateId);
                offset += 4;
                span[offset++] = playerSnapshot.ActiveModifier;
                span[offset++] = playerSnapshot.ActiveStyle;
                span[offset++] = (byte)playerSnapshot.WeaponStance;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.EquippedOffhandTemplateId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.EquippedArmorTemplateId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.EquippedHelmetTemplateId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), playerSnapshot.EquippedBootsTemplateId);
                offset += 4;
            }
        }

        // Write towers section
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerCount);
        offset += 4;
        // The tower count is always written; this condition only guards the loop. Each row totals
        // 109 bytes: 52 for ids, position, turret direction, target, team, health values and
        // range, 2 single bytes, 32 for attack timing and target fields, a preset byte and 22 for
        // the build fields. TowerDataSize must equal this.
        if (towerCount > 0)
        {
            for (int i = 0; i < towerCount; i++)
        {
            var towerSnapshot = towers[i];

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.TowerId);
            offset += 4;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.OwnerPlayerId);
            offset += 4;

            // Position (Vector3: x, y, z as 3 floats)
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), towerSnapshot.Position.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), towerSnapshot.Position.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), towerSnapshot.Position.Z);
            offset += 12;

            // TurretDirection (Vector3: x, y, z as 3 floats)
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), towerSnapshot.TurretDirection.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), towerSnapshot.TurretDirection.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), towerSnapshot.TurretDirection.Z);
            offset += 12;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.CurrentTargetId);
            offset += 4;

            // TeamId (int32)
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.TeamId);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), towerSnapshot.Health);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), towerSnapshot.MaxHealth);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), towerSnapshot.AttackRange);
            offset += 4;

            span[offset++] = (byte)(towerSnapshot.IsAlive ? 1 : 0);

            span[offset++] = (byte)towerSnapshot.CurrentAttackPhase;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.LastAttackCommitTick);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.AttackPhaseStartTick);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), towerSnapshot.AttackDirX);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), towerSnapshot.AttackDirZ);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.AttackWindupTicks);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.AttackStrikeTicks);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.AttackRecoveryTicks);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.LockedTargetEntityId);
            offset += 4;
            span[offset++] = (byte)towerSnapshot.ActiveAttackPreset;

            // Build-system identification + state.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.BuildTemplateId);
            offset += 4;
            span[offset++] = (byte)towerSnapshot.BuildPieceKind;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.Rotation);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.BuildStartedTick);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerSnapshot.BuildCompleteTick);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), towerSnapshot.BuildProgress);
            offset += 4;
            span[offset++] = (byte)(towerSnapshot.IsUnderConstruction ? 1 : 0);
            }
        }

        // Write AI agents section (the count is always present, even when 0)
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentCount);
        offset += 4;
        // Agent rows follow the 88-plus-name layout counted during sizing. The three timing ints
        // at the end are written unconditionally, because hasAgentPathsExtension is true.
        for (int i = 0; i < agentCount; i++)
        {
            var agentSnapshot = agents[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.EntityId);
            offset += 4;

            string displayName = agentSnapshot.DisplayName ?? string.Empty;
            int nameByteCount = Utf8.GetByteCount(displayName);
            span[offset] = (byte)nameByteCount;
            offset++;
            Utf8.GetBytes(displayName.AsSpan(), span.Slice(offset, nameByteCount));
            offset += nameByteCount;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), agentSnapshot.X);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), agentSnapshot.Z);
            offset += 4;

            span[offset++] = (byte)agentSnapshot.CurrentState;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), agentSnapshot.FacingDirection.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), agentSnapshot.FacingDirection.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), agentSnapshot.FacingDirection.Z);
            offset += 12;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.TargetEntityId);
            offset += 4;

            // TeamId (int32)
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.TeamId);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), agentSnapshot.Health);
            offset += 4;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), agentSnapshot.MaxHealth);
            offset += 4;

            span[offset++] = (byte)(agentSnapshot.IsAlive ? 1 : 0);

            span[offset++] = (byte)agentSnapshot.CurrentAttackPhase;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.LastAttackCommitTick);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.AttackPhaseStartTick);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), agentSnapshot.AttackDirX);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), agentSnapshot.AttackDirZ);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.LockedTargetEntityId);
            offset += 4;
            span[offset++] = (byte)agentSnapshot.ActiveAttackPreset;
            span[offset++] = (byte)agentSnapshot.EquippedWeaponType;
            span[offset++] = agentSnapshot.ArchetypeId;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.CreatureTemplateId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.OwnerPlayerId);
            offset += 4;
            span[offset++] = (byte)(agentSnapshot.IsCompanion ? 1 : 0);

            if (hasAgentPathsExtension)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.AttackWindupTicks);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.AttackStrikeTicks);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentSnapshot.AttackRecoveryTicks);
                offset += 4;
            }
        }

        // Each debris row is 85 bytes: 13 for ids, arena index and part kind, 12 for position, 16
        // for the orientation quaternion, 12 each for linear velocity, angular velocity and scale,
        // and 8 for the spawn and expire ticks. TowerDebrisDataSize must match this.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), towerDebrisCount);
        offset += 4;
        for (int i = 0; i < towerDebrisCount; i++)
        {
            var debrisSnapshot = towerDebris[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), debrisSnapshot.DebrisId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), debrisSnapshot.SourceTowerId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), debrisSnapshot.ArenaIndex);
            offset += 4;
            span[offset++] = (byte)debrisSnapshot.PartKind;

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), debrisSnapshot.Position.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), debrisSnapshot.Position.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), debrisSnapshot.Position.Z);
            offset += 12;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), debrisSnapshot.Orientation.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), debrisSnapshot.Orientation.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), debrisSnapshot.Orientation.Z);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 12, 4), debrisSnapshot.Orientation.W);
            offset += 16;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), debrisSnapshot.LinearVelocity.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), debrisSnapshot.LinearVelocity.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), debrisSnapshot.LinearVelocity.Z);
            offset += 12;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), debrisSnapshot.AngularVelocity.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), debrisSnapshot.AngularVelocity.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), debrisSnapshot.AngularVelocity.Z);
            offset += 12;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), debrisSnapshot.Scale.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), debrisSnapshot.Scale.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), debrisSnapshot.Scale.Z);
            offset += 12;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), debrisSnapshot.SpawnTick);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), debrisSnapshot.ExpireTick);
            offset += 4;
        }

        // Write agent paths extension section — only when valid paths exist
        if (hasAgentPaths && hasAgentPathsEntries is not null)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), hasAgentPathsEntries.Count);
            offset += 4;
            foreach (var kv in hasAgentPathsEntries)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), kv.Key);
                offset += 4;
                var path = kv.Value;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), path.Length);
                offset += 4;
                for (int pi = 0; pi < path.Length; pi++)
                {
                    var wp = path[pi];
                    BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), wp.X);
                    BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), wp.Y);
                    BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), wp.Z);
                    offset += 12;
                }
            }
        }

        // Write projectiles section — skipped when there are none
        if (projectileCount > 0)
        {
            // Each projectile row is 54 bytes: three ids, position and velocity vectors, a type
            // byte, team, a source-kind byte, skill id, release tick and gravity.
            // ProjectileDataSize must equal this.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), projectileCount);
            offset += 4;
            for (int i = 0; i < projectileCount; i++)
        {
            var projectileSnapshot = projectiles[i];

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), projectileSnapshot.ProjectileId);
            offset += 4;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), projectileSnapshot.SourceEntityId);
            offset += 4;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), projectileSnapshot.TargetEntityId);
            offset += 4;

            // Position (Vector3: x, y, z as 3 floats)
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), projectileSnapshot.Position.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), projectileSnapshot.Position.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), projectileSnapshot.Position.Z);
            offset += 12;

            // Velocity (Vector3: x, y, z as 3 floats)
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), projectileSnapshot.Velocity.X);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), projectileSnapshot.Velocity.Y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), projectileSnapshot.Velocity.Z);
            offset += 12;

            span[offset] = (byte)projectileSnapshot.Type;
            offset++;

            // TeamId (int32)
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), projectileSnapshot.TeamId);
            offset += 4;

            span[offset++] = (byte)projectileSnapshot.SourceKind;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), projectileSnapshot.SourceSkillId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), projectileSnapshot.ReleaseTick);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), projectileSnapshot.Gravity);
            offset += 4;
        }
        }

        // Write arena layout section
        if (snapshot.ArenaLayout is not null)
        {
            // WriteArenaLayout receives the rest of the buffer and a flag that is true only in
            // embedded mode. The offset then moves by the precomputed arenaStaticSize. If that sum
            // and the written bytes differ, the grid and every later section land at the wrong
            // position.
            WriteArenaLayout(span.Slice(offset), snapshot.ArenaLayout, !transport);
            offset += arenaStaticSize;
        }

        // Write walkability grid snapshot core — after ArenaLayout
        if (gridSnapshotBytes is not null)
        {
            // The grid bytes are prefixed with their length, so they can be skipped or sliced
            // without knowing their internal layout.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), gridSnapshotBytes.Length);
            offset += 4;
            gridSnapshotBytes.AsSpan().CopyTo(span.Slice(offset, gridSnapshotBytes.Length));
            offset += gridSnapshotBytes.Length;
        }

        // Write wave section — per-tick countdown/timer fields
        if (hasWaveExtension)
        {
            // wave is known to have a value here, because hasWaveExtension equals wave.HasValue.
            // The block is 69 bytes: a state byte, eleven int32 and two float fields, then the
            // self-heal counter and two arena player counts. WaveDataSize must match this.
            var w = wave!.Value;
            span[offset++] = (byte)w.State;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.WaveNumber);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.EnemiesRemaining);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.EnemiesToSpawn);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.TotalEnemies);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.TicksInState);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.PlayerDeathsThisWave);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), w.ReinforcementRatio);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), w.ReinforcementPenaltyMultiplier);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.NextReinforcementTicks);
            offset += 4;
            // Wave vote state
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.ReinforcementCycles);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.StartVotes);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.StartVotesRequired);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.ResetVotes);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.ResetVotesRequired);
            offset += 4;
            // Self-heal anti-starve counter
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.SelfHealCorrections);
            offset += 4;
            // Tick-based waiting room exit counters
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.AlivePlayersInArena);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), w.SpawnedPlayersInArena);
            offset += 4;
        }

        // Write game messages section
        if (hasGameMessages)
        {
            // Each message takes 10 fixed bytes plus its text. The text is measured again for its
            // length byte; sizing already guaranteed the length fits in one byte.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), gameMessageCount);
            offset += 4;
            foreach (var msg in gameMessages)
            {
                int msgByteCount = Utf8.GetByteCount(msg.Message);
                span[offset++] = (byte)msg.MessageType;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), msg.DurationSeconds);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), msg.Tick);
                offset += 4;
                span[offset++] = (byte)msgByteCount;
                Utf8.GetBytes(msg.Message.AsSpan(), span.Slice(offset, msgByteCount));
                offset += msgByteCount;
            }
        }

        // Write server stats section
        if (hasServerStats)
        {
            // The stats block is 45 bytes: tick rate, a flags byte with bit 0 for physics and bit
            // 1 for AI, nine int32 counters and a float uptime. ServerStatsDataSize must match
            // this.
            var stats = snapshot.ServerStats!;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.TickRate);
            offset += 4;
            byte statsFlags = 0;
            if (stats.PhysicsEnabled) statsFlags |= 1 << 0;
            if (stats.AiEnabled) statsFlags |= 1 << 1;
            span[offset++] = statsFlags;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.ConnectedPlayers);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.AlivePlayers);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.TotalAgents);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.AliveAgents);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.TotalTowers);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.AliveTowers);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.ActiveProjectiles);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.CommandsProcessed);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), stats.SnapshotsSent);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), stats.UptimeSeconds);
            offset += 4;
        }

        // Write multi-arena metadata section
        if (hasMultiArena)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), multiArenaMetaSize);
            offset += 4;
            // The metadata is written into a slice exactly multiArenaMetaSize long. Any write past
            // that declared length throws instead of overlapping the next section.
            WriteMultiArenaMetadata(span.Slice(offset, multiArenaMetaSize), snapshot.MultiArena!);
            offset += multiArenaMetaSize;
        }

        // Pickup records are 33 bytes each: three ints, a position vector, spawn tick, collection
        // radius and one presentation-flags byte.
        if (worldPickupCount > 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), WorldPickupSectionMagic);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), worldPickupCount);
            offset += 4;
            for (int i = 0; i < worldPickupCount; i++)
            {
                var pickup = worldPickups[i];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), pickup.PickupId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), pickup.ItemTemplateId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), pickup.Quantity);
                offset += 4;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), pickup.Position.X);
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), pickup.Position.Y);
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), pickup.Position.Z);
                offset += 12;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), pickup.SpawnTick);
                offset += 4;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), pickup.CollectionRadius);
                offset += 4;
                span[offset++] = (byte)pickup.PresentationFlags;
            }
        }

        // Main gold records are 32 bytes each: id, position, amount, spawn tick, owner and
        // protection tick. The impact data for the same drops follows much later in its own
        // section.
        if (goldDropCount > 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), GoldDropSectionMagic);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), goldDropCount);
            offset += 4;
            for (int i = 0; i < goldDropCount; i++)
            {
                var gold = goldDrops[i];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), gold.GoldDropId);
                offset += 4;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), gold.Position.X);
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), gold.Position.Y);
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), gold.Position.Z);
                offset += 12;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), gold.Amount);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), gold.SpawnTick);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), gold.OwnerPlayerId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), gold.ProtectedUntilTick);
                offset += 4;
            }
        }

        // Write loot container section.
        if (lootContainerCount > 0)
        {
            // Each container writes its own item count before its stacks, so a reader can walk
            // containers that hold different numbers of items.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), LootContainerSectionMagic);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), lootContainerCount);
            offset += 4;
            for (int i = 0; i < lootContainerCount; i++)
            {
                var container = lootContainers[i];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), container.ContainerId);
                offset += 4;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), container.Position.X);
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 4, 4), container.Position.Y);
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset + 8, 4), container.Position.Z);
                offset += 12;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), container.SpawnTick);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), container.ExpireTick);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), container.OwnerPlayerId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), container.ProtectedUntilTick);
                offset += 4;

                var containerItems = container.Items;
                int containerItemsCount = containerItems.Count;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), containerItemsCount);
                offset += 4;
                for (int itemIndex = 0; itemIndex < containerItemsCount; itemIndex++)
                {
                    var item = containerItems[itemIndex];
                    BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), item.TemplateId);
                    offset += 4;
                    BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), item.Quantity);
                    offset += 4;
                    BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), item.Durability);
                    offset += 4;
                }
            }
        }

        // Removal records are 18 bytes each: a kind byte, object id, a reason byte, context entity
        // id, and the X and Z floats.
        if (worldObjectRemovalCount > 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(
                span.Slice(offset, 4),
                WorldObjectRemovalSectionMagic);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(
                span.Slice(offset, 4),
                worldObjectRemovalCount);
            offset += 4;
            for (int i = 0; i < worldObjectRemovalCount; i++)
            {
                var removal = snapshot.WorldObjectRemovals[i];
                span[offset++] = (byte)removal.Kind;
                BinaryPrimitives.WriteInt32LittleEndian(
                    span.Slice(offset, 4),
                    removal.ObjectId);
                offset += 4;
                span[offset++] = (byte)removal.Reason;
                BinaryPrimitives.WriteInt32LittleEndian(
                    span.Slice(offset, 4),
                    removal.ContextEntityId);
                offset += 4;
                BinaryPrimitives.WriteSingleLittleEndian(
                    span.Slice(offset, 4),
                    removal.X);
                offset += 4;
                BinaryPrimitives.WriteSingleLittleEndian(
                    span.Slice(offset, 4),
                    removal.Z);
                offset += 4;
            }
        }

        // WriteArenaConfigApproval receives the whole span and moves offset itself, so the
        // approval data is counted entirely by GetArenaConfigApprovalSectionSize.
        if (arenaApproval is not null)
            WriteArenaConfigApproval(span, ref offset, arenaApproval);

        // Write agent behavior classification section — one row per agent
        if (agentCount > 0)
        {
            // Behavior records are 6 bytes each (entity id, behavior type, pending ability), in
            // agent-section order.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), AgentBehaviorSectionMagic);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agentCount);
            offset += 4;
            for (int i = 0; i < agentCount; i++)
            {
                var agent = agents[i];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agent.EntityId);
                offset += 4;
                span[offset++] = (byte)agent.BehaviorType;
                span[offset++] = (byte)agent.PendingAbility;
            }
        }

        // Impact records repeat each gold drop id in the same order as the main gold section,
        // followed by the profile byte and the two direction floats.
        if (goldDropCount > 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), GoldDropImpactSectionMagic);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), goldDropCount);
            offset += 4;
            for (int i = 0; i < goldDropCount; i++)
            {
                var gold = goldDrops[i];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), gold.GoldDropId);
                offset += 4;
                span[offset++] = (byte)gold.ImpactProfile;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), gold.ImpactDirectionX);
                offset += 4;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), gold.ImpactDirectionZ);
                offset += 4;
                // Bit 0 marks a humanoid source and bits 1 and 2 hold the purse tier clamped to 3.
                // For example, a humanoid source with tier 2 gives 1 | 4 = 5, and tier 7 is
                // clamped to 3, giving 1 | 6 = 7.
                span[offset++] = (byte)((gold.SourceIsHumanoid ? 1 : 0) |
                    ((Math.Min(gold.GoldPurseTier, (byte)3) << 1) & 0x06));
            }
        }

        // Write settlement / gate-state section — only when something needs it.
        if (settlementTowerCount > 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(
                span.Slice(offset, 4),
                SettlementTowerSectionMagic);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(
                span.Slice(offset, 4),
                settlementTowerCount);
            offset += 4;
            // The loop walks every tower but skips those failing the same qualification test used
            // for counting. Each written row is 17 bytes: tower id, 64-bit structure id,
            // settlement id and a gate byte.
            for (int i = 0; i < towerCount; i++)
            {
                var tower = towers[i];
                if (tower.StructureId == 0L && tower.SettlementId == 0 && !tower.GateOpen) continue;
                BinaryPrimitives.WriteInt32LittleEndian(
                    span.Slice(offset, 4),
                    tower.TowerId);
                offset += 4;
                BinaryPrimitives.WriteInt64LittleEndian(
                    span.Slice(offset, 8),
                    tower.StructureId);
                offset += 8;
                BinaryPrimitives.WriteInt32LittleEndian(
                    span.Slice(offset, 4),
                    tower.SettlementId);
                offset += 4;
                span[offset++] = (byte)(tower.GateOpen ? 1 : 0);
            }
        }

        if (agentCount > 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(
                span.Slice(offset, 4),
                AgentRewardSectionMagic);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(
                span.Slice(offset, 4),
                agentCount);
            offset += 4;
            for (int i = 0; i < agentCount; i++)
            {
                var agent = agents[i];
                BinaryPrimitives.WriteInt32LittleEndian(
                    span.Slice(offset, 4),
                    agent.EntityId);
                offset += 4;
                // The purse tier is clamped to 3, the same ceiling used in the gold impact byte,
                // so tier 5 is sent as 3.
                span[offset++] = Math.Min(agent.GoldPurseTier, (byte)3);
            }
        }

        // Write summon metadata section — active summon expiry and lifetime
        if (summonMetaCount > 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), SummonMetadataSectionMagic);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), summonMetaCount);
            offset += 4;
            // Each row is 12 bytes (entity id, expiry tick, lifetime ticks), and only agents with
            // a positive expiry tick are written. That matches summonMetaCount.
            for (int i = 0; i < agentCount; i++)
            {
                var agent = agents[i];
                if (agent.SummonExpiryTick > 0)
                {
                    BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agent.EntityId);
                    offset += 4;
                    BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agent.SummonExpiryTick);
                    offset += 4;
                    BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), agent.SummonLifetimeTicks);
                    offset += 4;
                }
            }
        }

        if (wave.HasValue && wave.Value.HasPresentationExtension)
        {
            var presentation = wave.Value;
            BinaryPrimitives.WriteInt32LittleEndian(
                span.Slice(offset, 4),
                WavePresentationSectionMagic);
            offset += 4;
            // A constant 1 byte is followed by a length byte counting the bytes after it. The
            // length is 7 for the modifier, max waves, flags and int32 countdown, or 16 when the 9
            // participation bytes follow. Including the magic, the section totals 13 or 22 bytes.
            span[offset++] = 1;
            span[offset++] = (byte)(7 +
                (presentation.HasParticipationExtension
                    ? 9
                    : 0));
            span[offset++] = (byte)presentation.Modifier;
            // MaxWaves is clamped into a byte, so values above 255 are sent as 255 and negative
            // values as 0.
            span[offset++] = (byte)Math.Clamp(presentation.MaxWaves, 0, byte.MaxValue);
            // Bit 0 marks an ambient-only arena, bit 1 a start vote by the local player, and bit 2
            // a reset vote by the local player.
            byte presentationFlags = 0;
            if (presentation.IsAmbientOnlyArena)
                presentationFlags |= 1;
            if (presentation.LocalPlayerHasStartVote)
                presentationFlags |= 2;
            if (presentation.LocalPlayerHasResetVote)
                presentationFlags |= 4;
            span[offset++] = presentationFlags;
            BinaryPrimitives.WriteInt32LittleEndian(
                span.Slice(offset, 4),
                presentation.NextWaveCountdownTicks);
            offset += 4;
            if (presentation.HasParticipationExtension)
            {
                BinaryPrimitives.WriteInt32LittleEndian(
                    span.Slice(offset, 4),
                    presentation.EncounterId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(
                    span.Slice(offset, 4),
                    presentation.ParticipantCount);
                offset += 4;
                // Bit 0 means the local player is a participant and bit 1 means they can join, so
                // both together encode 3.
                span[offset++] = (byte)((presentation.LocalPlayerIsParticipant
                        ? 1
                        : 0) |
                    (presentation.LocalPlayerCanJoin
                        ? 2
                        : 0));
            }
        }

        // Trailing presentation and state sections.
        WriteActorPresentation(span, ref offset, snapshot);
        // These trailing helpers take offset by reference and each advances it past what it
        // writes. Their sizes were added by the matching size helpers and constants earlier,
        // including the 8 + 32 per entry counted for health orb healing.
        WriteDropPresentation(span, ref offset, snapshot);
        WriteBowFrames(span, ref offset, snapshot);
        WriteCombatTraits(span, ref offset, snapshot);
        WriteDeviceState(span, ref offset, snapshot);
        WriteLastCart(span, ref offset, snapshot.LastCartScene);
        WriteHealthOrbHealing(span, ref offset, snapshot.HealthOrbHealing);
        // The receipt trailer comes last and appears only in transport mode. Each Write returns
        // its byte count, and these counts fill the 96 or 148 bytes reserved during sizing.
        if (transport)
        {
            offset += ObjectPlanReceiptSerializer.Write(
                span.Slice(offset),
                receipt!);
            offset += ObjectPlanStateReferenceSerializer.Write(
                span.Slice(offset),
                stateReference!);
            if (layoutReceipt is not null)
            {
                offset += WorldLayoutReceiptSerializer.Write(
                    span.Slice(offset),
                    layoutReceipt);
            }
        }

        // The offset reached here is not compared with the computed size. payloadLength, set
        // during sizing, is the length callers rely on, including when a pooled array is longer.
        return payload;
    }
}
