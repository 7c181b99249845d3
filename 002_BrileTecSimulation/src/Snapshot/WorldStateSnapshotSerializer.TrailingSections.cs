/*
 * Encodes and decodes the optional trailing sections of a world-state snapshot: per-player device
 * state, drop presentation metadata, health-orb healing rows and a cart-escort scene. Each writer
 * emits nothing when its data is empty. Otherwise it writes a four-byte little-endian tag, usually
 * followed by a count. Each reader first checks for that tag at the current offset. If the tag is
 * absent it returns without moving the offset, so a snapshot without that section still decodes.
 * Readers bound every count and validate every value before accepting it, and they throw on
 * truncated or inconsistent data. Writer and reader offsets must stay in step for the byte layouts
 * to round-trip.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Security.Cryptography;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;
using BrileTec.Simulation.Movement;
using Networking = BrileTec.Shared.Networking;
using BrileTec.Shared.Items;
using BrileTec.Shared.Identity;

namespace BrileTec.Simulation.Snapshot;

public static partial class WorldStateSnapshotSerializer
{
    /// <summary>
    /// A player gets a device record only if the normalized charge is below 2, recovery time is
    /// positive, or a device template is equipped. Players with none of these are left out, and the
    /// reader leaves their snapshots unchanged.
    /// </summary>
    private static bool HasDeviceState(in PlayerSnapshot player) =>
        Skills.DeviceChargePolicy.NormalizeCharge(player.DeviceCharge) < 2 ||
        player.DeviceRecoveryRemainingSeconds > 0 ||
        player.EquippedDeviceTemplateId > 0;
    private static int CountDeviceStates(WorldStateSnapshot snapshot)
    {
        var count = 0;
        for (var i = 0; i < snapshot.Players.Count; i++)
        {
            if (HasDeviceState(snapshot.Players[i]))
                count++;
        }

        return count;
    }

    /// <summary>
    /// The size is an 8-byte header (tag plus count) followed by one fixed-size record per
    /// qualifying player, or 0 when no player qualifies and the section is left out. For example, 3
    /// qualifying players give 8 + 3 * DeviceStateRecordSize.
    /// </summary>
    private static int DeviceStateSize(WorldStateSnapshot snapshot)
    {
        var count = CountDeviceStates(snapshot);
        return count == 0 ? 0 : 8 + count * DeviceStateRecordSize;
    }

    private static void WriteDeviceState(Span<byte> data, ref int offset, WorldStateSnapshot snapshot)
    {
        var count = CountDeviceStates(snapshot);
        if (count == 0)
            return;

        // Each record is the player id (4), the normalized charge as one byte, recovery seconds as
        // a float (4) and the device template id (4). Records follow the order of
        // snapshot.Players, which ReadDeviceState depends on.
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), DeviceStateSectionMagic);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), count);
        offset += 4;
        for (var i = 0; i < snapshot.Players.Count; i++)
        {
            var player = snapshot.Players[i];
            if (!HasDeviceState(player))
                continue;
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), player.PlayerId);
            offset += 4;
            data[offset++] = (byte)Skills.DeviceChargePolicy.NormalizeCharge(player.DeviceCharge);
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), player.DeviceRecoveryRemainingSeconds);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), player.EquippedDeviceTemplateId);
            offset += 4;
        }
    }

    private static void ReadDeviceState(ReadOnlySpan<byte> data, ref int offset, PlayerSnapshot[] players)
    {
        // With fewer than 8 bytes left or a different tag, the section is treated as absent and
        // the offset stays where it was.
        if (data.Length - offset < 8 ||
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) != DeviceStateSectionMagic)
        {
            return;
        }

        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 4, 4));
        offset += 8;
        // There can be no more records than players, since each record must match a distinct
        // player.
        if (count < 0 || count > players.Length)
            throw new InvalidDataException($"Invalid device state count: {count}.");
        if (data.Length - offset < count * DeviceStateRecordSize)
            throw new InvalidDataException("Snapshot payload truncated (device state records).");

        var search = 0;
        for (var record = 0; record < count; record++)
        {
            var playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var charge = Skills.DeviceChargePolicy.NormalizeCharge(data[offset++]);
            /// <summary>
            /// Recovery is normalized against the already normalized charge, so the stored pair is
            /// reconciled by the same policy used elsewhere.
            /// </summary>
            var recovery = Skills.DeviceChargePolicy.NormalizeRecovery(
                charge,
                BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)));
            offset += 4;
            var deviceTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            /// <summary>
            /// The player search resumes just after the previous match, so records must appear in
            /// the same relative order as the players array. For players with ids [5, 7, 9],
            /// records for 7 then 5 fail: the second search starts at index 2 and runs off the end.
            /// A repeated id fails the same way.
            /// </summary>
            var found = search;
            while (found < players.Length && players[found].PlayerId != playerId)
                found++;
            if (found == players.Length)
                throw new InvalidDataException($"Device state for unknown or out-of-order player {playerId}.");
            players[found] = WithDeviceState(players[found], charge, recovery, deviceTemplateId);
            search = found + 1;
        }
    }

    /// <summary>
    /// Builds a copy of the player snapshot with new device template, charge and recovery values.
    /// The arguments are passed by position, so their order must match the PlayerSnapshot
    /// constructor. BowFrame and Combat are set by initializer and are copied explicitly.
    /// </summary>
    private static PlayerSnapshot WithDeviceState(
        in PlayerSnapshot p,
        int charge,
        float recovery,
        int deviceTemplateId)
    {
        return new PlayerSnapshot(
            p.PlayerId,
            p.Username,
            p.X,
            p.Y,
            p.VelocityX,
            p.VelocityY,
            p.IsAlive,
            p.Health,
            p.MaxHealth,
            p.TeamId,
            p.LastAttackTick,
            p.AttackDirX,
            p.AttackDirY,
            p.CurrentAttackPhase,
            p.AttackPhaseStartTick,
            p.AttackPhaseDirX,
            p.AttackPhaseDirZ,
            p.AttackWindupTicks,
            p.AttackStrikeTicks,
            p.AttackRecoveryTicks,
            p.Money,
            p.RespawnTicksRemaining,
            p.KillerEntityId,
            p.LastAttackCommitTick,
            p.LockedTargetEntityId,
            p.ActiveAttackPreset,
            p.EquippedWeaponTemplateId,
            p.IsRunning,
            p.ActiveModifier,
            p.ActiveStyle,
            p.StaffRole,
            p.Team,
            p.Stance,
            p.IsInDanger,
            p.PartyColorSlot,
            p.HasIncomingAttackWarning,
            p.WeaponStance,
            p.IsAirborne,
            p.JumpHeight,
            p.GodModeActive,
            p.EquippedOffhandTemplateId,
            p.EquippedArmorTemplateId,
            p.EquippedHelmetTemplateId,
            p.EquippedBootsTemplateId,
            p.IsCrouching,
            deviceTemplateId)
        {
            BowFrame = p.BowFrame,
            Combat = p.Combat,
            DeviceCharge = charge,
            DeviceRecoveryRemainingSeconds = recovery
        };
    }

    /// <summary>
    /// Returns a byte size, not a record count. Each pickup or container with presentation adds the
    /// fixed part plus 4 bytes per eligible owner, and 8 header bytes are added when any record
    /// exists. For example, one pickup with 2 owners gives DropPresentationFixedSize + 8 + 8.
    /// </summary>
    private static int DropPresentationSize(WorldStateSnapshot snapshot)
    {
        var total = 0;
        foreach (var pickup in snapshot.WorldPickups)
            if (pickup.Presentation is { } meta)
                total += DropPresentationFixedSize + 4 * meta.EligiblePlayerIds.Count;
        foreach (var container in snapshot.LootContainers)
            if (container.Presentation is { } meta)
                total += DropPresentationFixedSize + 4 * meta.EligiblePlayerIds.Count;
        return total <= 0 ? 0 : total + 8;
    }

    private static void WriteDropPresentation(Span<byte> data, ref int offset, WorldStateSnapshot snapshot)
    {
        // The byte size is used only to decide whether the section exists. The record count
        // written in the header is counted separately below.
        var entryCount = DropPresentationSize(snapshot);
        if (entryCount == 0) return;
        var recordCount = 0;
        foreach (var pickup in snapshot.WorldPickups) if (pickup.Presentation != null) recordCount++;
        foreach (var container in snapshot.LootContainers) if (container.Presentation != null) recordCount++;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), DropPresentationMagic);
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset + 4, 4), recordCount);
        offset += 8;
        // All pickups are written before all containers, in list order. The kind byte is 0 for a
        // pickup and 1 for a container.
        foreach (var pickup in snapshot.WorldPickups)
            if (pickup.Presentation is { } presentation) WriteDropRecord(data, ref offset, pickup.PickupId, 0, presentation);
        foreach (var container in snapshot.LootContainers)
            if (container.Presentation is { } presentation) WriteDropRecord(data, ref offset, container.ContainerId, 1, presentation);
    }

    private static void WriteDropRecord(Span<byte> data, ref int offset, int id, byte kind, DropPresentationSnapshot m)
    {
        // The owner count is stored in one byte and the reader rejects more than 64, so larger
        // sets are refused here.
        if (m.EligiblePlayerIds.Count > 64) throw new ArgumentException("Too many drop owners.");
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), id); offset += 4;
        data[offset++] = kind; data[offset++] = (byte)m.Style;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), m.SourceEntityId); offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), m.OriginX); offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), m.OriginY); offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), m.OriginZ); offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), m.CollectibleAfterTick); offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), m.ExpireTick); offset += 4;
        data[offset++] = (byte)m.EligiblePlayerIds.Count;
        // Owner ids are written in enumeration order. The reader demands strictly ascending
        // positive ids, so the collection must already be sorted and free of duplicates.
        foreach (var owner in m.EligiblePlayerIds) { BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), owner); offset += 4; }
    }

    private static void ReadDropPresentation(
        ReadOnlySpan<byte> data,
        ref int offset,
        ref IReadOnlyList<WorldPickupSnapshot> pickupList,
        ref IReadOnlyList<LootContainerSnapshot> containerList)
    {
        if (data.Length - offset < 8 ||
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) != DropPresentationMagic)
            return;
        // The lists are copied into arrays so that matching entries can be replaced with updated
        // records. The ref parameters are pointed at these arrays once the tag is found.
        var pickups = pickupList.ToArray();
        var containers = containerList.ToArray();
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 4, 4)); offset += 8;
        // A count larger than the total number of pickups and containers cannot map to distinct
        // entries. Unlike the other readers, malformed input here throws ArgumentException.
        if (count < 0 || count > pickups.Length + containers.Length) throw new ArgumentException("Invalid drop count.");
        pickupList = pickups;
        containerList = containers;
        var seenDropIdentities = new HashSet<(byte Kind, int Id)>();
        for (var i = 0; i < count; i++)
        {
            if (data.Length - offset < DropPresentationFixedSize) throw new ArgumentException("Truncated drop record.");
            var id = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            var kind = data[offset++];
            var style = (WorldDropPresentation)data[offset++];
            var source = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            var x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)); offset += 4;
            var y = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)); offset += 4;
            var z = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)); offset += 4;
            var collectible = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            var expire = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            var ownerCount = data[offset++];
            // A record is rejected if any of these hold: a non-positive id or source; a negative
            // collect tick; an expire tick not after the collect tick; a repeated (kind, id) pair;
            // a kind other than 0 or 1; a style outside Auto..CarriedBag; a non-finite origin; or
            // an owner count of 0, above 64, or needing more bytes than remain.
            if (id <= 0 || source <= 0 || collectible < 0 || expire <= collectible ||
                !seenDropIdentities.Add((kind, id)) ||
                kind > 1 ||
                style is < WorldDropPresentation.Auto or > WorldDropPresentation.CarriedBag ||
                !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) || ownerCount == 0 ||
                ownerCount > 64 || ownerCount > (data.Length - offset) / 4)
                throw new ArgumentException("Invalid drop metadata.");
            var owners = new int[ownerCount];
            for (var owner = 0; owner < owners.Length; owner++)
            {
                owners[owner] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
                // Each owner id must be positive and greater than the one before, which rules out
                // duplicates.
                if (owners[owner] <= 0 || (owner > 0 && owners[owner] <= owners[owner - 1]))
                    throw new ArgumentException("Invalid drop owner order.");
            }
            // The record must refer to an entry already decoded in the matching list; metadata for
            // an unknown drop is an error.
            var exists = kind == 0
                ? Array.Exists(pickups, p => p.PickupId == id)
                : Array.Exists(containers, c => c.ContainerId == id);
            if (!exists)
                throw new ArgumentException("Unknown drop identity.");
            var meta = new DropPresentationSnapshot(style, source, x, y, z, collectible, expire, owners);
            if (kind == 0)
            {
                // Only the first entry with this id is updated, and the with-expression keeps
                // every other field of the entry.
                for (var j = 0; j < pickups.Length; j++)
                    if (pickups[j].PickupId == id)
                    {
                        pickups[j] = pickups[j] with { Presentation = meta };
                        break;
                    }
            }
            else
            {
                for (var j = 0; j < containers.Length; j++)
                    if (containers[j].ContainerId == id)
                    {
                        containers[j] = containers[j] with { Presentation = meta };
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// TotalPulses must be 1..60 and CompletedPulses must be below it, so a finished row cannot be
    /// stored. With 5 total pulses, completed may be 0 to 4. The duration must be 1..18000 ticks
    /// and the pulse amount finite and positive.
    /// </summary>
    private static void ValidateHealing(HealthOrbHealingSnapshot h)
    {
        if (h.PickupId <= 0 || h.PlayerId <= 0 || h.CollectedTick < 0 ||
            h.TotalPulses is < 1 or > 60 || h.CompletedPulses < 0 ||
            h.CompletedPulses >= h.TotalPulses || h.DurationTicks is < 1 or > 18000 ||
            !float.IsFinite(h.PulseAmount) || h.PulseAmount <= 0 || h.Generation < 0)
            throw new InvalidDataException("Invalid health orb pulse state.");
    }
    /// <summary>
    /// Each row is eight 4-byte fields, 32 bytes in all, and the read side uses the same offsets.
    /// An empty list writes no section at all.
    /// </summary>
    private static void WriteHealthOrbHealing(Span<byte> data, ref int offset,
        IReadOnlyList<HealthOrbHealingSnapshot> rows)
    {
        if (rows.Count == 0) return;
        if (rows.Count > 64) throw new InvalidDataException("Too many health orb contributions.");
        BinaryPrimitives.WriteInt32LittleEndian(data[offset..], HealthOrbMagic); offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(data[offset..], rows.Count); offset += 4;
        var seen = new HashSet<int>();
        foreach (var h in rows)
        {
            ValidateHealing(h);
            // Pickup ids must be unique across rows, and the reader enforces the same rule.
            if (!seen.Add(h.PickupId)) throw new InvalidDataException("Duplicate orb contribution.");
            BinaryPrimitives.WriteInt32LittleEndian(data[offset..], h.PickupId);
            BinaryPrimitives.WriteInt32LittleEndian(data[(offset + 4)..], h.PlayerId);
            BinaryPrimitives.WriteInt32LittleEndian(data[(offset + 8)..], h.CollectedTick);
            BinaryPrimitives.WriteInt32LittleEndian(data[(offset + 12)..], h.CompletedPulses);
            BinaryPrimitives.WriteInt32LittleEndian(data[(offset + 16)..], h.TotalPulses);
            BinaryPrimitives.WriteInt32LittleEndian(data[(offset + 20)..], h.DurationTicks);
            BinaryPrimitives.WriteSingleLittleEndian(data[(offset + 24)..], h.PulseAmount);
            BinaryPrimitives.WriteInt32LittleEndian(data[(offset + 28)..], h.Generation);
            offset += 32;
        }
    }
    private static IReadOnlyList<HealthOrbHealingSnapshot> ReadHealthOrbHealing(ReadOnlySpan<byte> data, ref int offset)
    {
        // With fewer than 4 bytes left, a remainder that matches the start of a fixed four-byte
        // prefix counts as a cut-off section and throws. Any other short remainder means no
        // section is present.
        if (data.Length - offset < 4)
        {
            ReadOnlySpan<byte> partial = [(byte)'1', (byte)'B', (byte)'O', (byte)'H'];
            if (data.Length > offset && data[offset..].SequenceEqual(partial[..(data.Length - offset)])) throw new InvalidDataException("Truncated orb state.");
            return Array.Empty<HealthOrbHealingSnapshot>();
        }
        if (BinaryPrimitives.ReadInt32LittleEndian(data[offset..]) != HealthOrbMagic) return Array.Empty<HealthOrbHealingSnapshot>();
        if (data.Length - offset < 8) throw new InvalidDataException("Truncated orb state.");
        var n = BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 4)..]); offset += 8;
        // A count of 0 is rejected because the writer never emits an empty section. The count is
        // capped at 64, and the payload must hold n * 32 bytes.
        if (n is < 1 or > 64 || data.Length - offset < checked(n * 32)) throw new InvalidDataException("Invalid orb state length.");
        var result = new HealthOrbHealingSnapshot[n]; var seen = new HashSet<int>();
        for (var i = 0; i < n; i++)
        {
            result[i] = new HealthOrbHealingSnapshot(
                BinaryPrimitives.ReadInt32LittleEndian(data[offset..]),
                BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 4)..]),
                BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 8)..]),
                BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 12)..]),
                BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 16)..]),
                BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 20)..]),
                BinaryPrimitives.ReadSingleLittleEndian(data[(offset + 24)..]),
                BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 28)..]));
            // Each row is checked against the writer's rules only after its 32 bytes have been
            // consumed.
            offset += 32; ValidateHealing(result[i]);
            if (!seen.Add(result[i].PickupId)) throw new InvalidDataException("Duplicate orb contribution.");
        }
        return result;
    }

    /// <summary>
    /// An agent needs presentation data if it is running, carries a weapon template, or has a loot
    /// bag.
    /// </summary>
    private static bool HasActorPresentation(AIAgentSnapshot agent) => agent.IsRunning || agent.CarriedWeaponTemplateId > 0 || agent.HasLootBag;

    /// <summary>
    /// The scene is validated before any byte is written. The layout is: tag (0..4), three ints
    /// (4..16), six floats (16..40), target kind, moving and completion flags and a zero pad
    /// (40..44), two escort entity ids (44..52), three phase bytes and a pad (52..56), defense
    /// phase, wait reason, endpoint count and a pad (56..60), then four endpoint floats (60..76).
    /// ReadLastCart indexes these exact offsets.
    /// </summary>
    private static void WriteLastCart(Span<byte> data, ref int offset, Networking.LastCartSceneSnapshot? scene)
    {
        if (scene is null) return;
        ValidateLastCart(scene);
        BinaryPrimitives.WriteInt32LittleEndian(data[offset..], LastCartMagic); offset += 4;
        foreach (var value in new[]
                 {
                     scene.Step, scene.CheckpointMask, scene.Push
                 })
        {
            BinaryPrimitives.WriteInt32LittleEndian(data[offset..], value); offset += 4;
        }
        foreach (var value in new[]
                 {
                     scene.CartPosition.X, scene.CartPosition.Y, scene.CartYaw,
                     scene.TravelDistance, scene.Target.X, scene.Target.Y
                 })
        {
            BinaryPrimitives.WriteSingleLittleEndian(data[offset..], value); offset += 4;
        }
        data[offset++] = (byte)scene.TargetKind;
        data[offset++] = scene.Moving ? (byte)1 : (byte)0;
        data[offset++] = scene.CompletionReady ? (byte)1 : (byte)0;
        data[offset++] = 0;
        BinaryPrimitives.WriteInt32LittleEndian(data[offset..], scene.NimEntityId); offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(data[offset..], scene.ElbaEntityId); offset += 4;
        data[offset++] = (byte)scene.NimPhase;
        data[offset++] = (byte)scene.ElbaPhase;
        data[offset++] = (byte)scene.CargoPhase;
        data[offset++] = 0;
        data[offset++] = (byte)scene.DefensePhase;
        data[offset++] = (byte)scene.WaitReason;
        data[offset++] = scene.EndpointsPlaced;
        data[offset++] = 0;
        foreach (var value in new[]
                 {
                     scene.EndpointA.X, scene.EndpointA.Y, scene.EndpointB.X, scene.EndpointB.Y
                 })
        {
            BinaryPrimitives.WriteSingleLittleEndian(data[offset..], value); offset += 4;
        }
    }

    private static Networking.LastCartSceneSnapshot? ReadLastCart(ReadOnlySpan<byte> data, ref int offset)
    {
        // Reaching the exact end of the data means no scene was written.
        if (data.Length == offset) return null;
        if (data.Length - offset < 4)
        {
            ReadOnlySpan<byte> version2 = [(byte)'L', (byte)'C', (byte)'S', (byte)'2'];
            ReadOnlySpan<byte> version1 = [(byte)'1', (byte)'S', (byte)'C', (byte)'L'];
            // A short remainder that matches the start of either fixed four-byte tag is reported
            // as truncation. Any other short remainder is treated as no scene.
            if (data[offset..].SequenceEqual(version2[..(data.Length - offset)]) ||
                data[offset..].SequenceEqual(version1[..(data.Length - offset)]))
            {
                throw new InvalidDataException("Truncated private road state.");
            }
            return null;
        }
        var magic = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        if (magic is not (LastCartMagic or LastCartV2Magic or LastCartLegacyMagic)) return null;
        // The tag selects the layout. The current layout uses LastCartSize, the older V2 layout is
        // 56 bytes and ends after the escort phases and their pad, and the legacy layout is 44
        // bytes and ends after the flag bytes.
        var size = magic == LastCartMagic ? LastCartSize : magic == LastCartV2Magic ? 56 : 44;
        if (data.Length - offset < size) throw new InvalidDataException("Truncated private road state.");
        var d = data.Slice(offset, size);
        // The constructor arguments are not in byte order: the moving flag at byte 41 comes before
        // the target vector read from 32..40, and the target kind at byte 40 comes after it.
        var result = new Networking.LastCartSceneSnapshot(BinaryPrimitives.ReadInt32LittleEndian(d[4..8]), BinaryPrimitives.ReadInt32LittleEndian(d[8..12]), BinaryPrimitives.ReadInt32LittleEndian(d[12..16]), new Vector2(BinaryPrimitives.ReadSingleLittleEndian(d[16..20]), BinaryPrimitives.ReadSingleLittleEndian(d[20..24])), BinaryPrimitives.ReadSingleLittleEndian(d[24..28]), BinaryPrimitives.ReadSingleLittleEndian(d[28..32]), d[41] == 1, new Vector2(BinaryPrimitives.ReadSingleLittleEndian(d[32..36]), BinaryPrimitives.ReadSingleLittleEndian(d[36..40])), (Networking.LastCartTargetKind)d[40], d[42] == 1);
        // Flag bytes must be exactly 0 or 1 and the pad byte must be zero; the V2 and current
        // layouts also check their own pad bytes below.
        if (d[41] > 1 || d[42] > 1 || d[43] != 0) throw new InvalidDataException("Invalid private road flags.");
        // The escort and cargo fields are read only from the V2 and current layouts. For legacy
        // data they are not assigned here and keep the values the constructor gives them.
        if (magic != LastCartLegacyMagic) { if (d[55] != 0) throw new InvalidDataException("Invalid private cargo flags."); result = result with { NimEntityId = BinaryPrimitives.ReadInt32LittleEndian(d[44..48]), ElbaEntityId = BinaryPrimitives.ReadInt32LittleEndian(d[48..52]), NimPhase = (Networking.LastCartEscortPhase)d[52], ElbaPhase = (Networking.LastCartEscortPhase)d[53], CargoPhase = (Networking.LastCartCargoPhase)d[54] }; }
        if (magic == LastCartMagic)
        {
            if (d[59] != 0) throw new InvalidDataException("Invalid private defense flags.");
            result = result with { DefensePhase = (Networking.LastCartDefensePhase)d[56], WaitReason = (Networking.LastCartWaitReason)d[57], EndpointsPlaced = d[58], EndpointA = new Vector2(BinaryPrimitives.ReadSingleLittleEndian(d[60..64]), BinaryPrimitives.ReadSingleLittleEndian(d[64..68])), EndpointB = new Vector2(BinaryPrimitives.ReadSingleLittleEndian(d[68..72]), BinaryPrimitives.ReadSingleLittleEndian(d[72..76])) };
        }
        // The offset moves past the scene only after the whole scene passes validation, so a
        // rejected scene throws without consuming bytes.
        ValidateLastCart(result);
        offset += size;
        return result;
    }

    private static void ValidateLastCart(Networking.LastCartSceneSnapshot scene)
    {
        // Step must be 0..10, the checkpoint mask 0..511 (nine bits) and push 0..3. A defense
        // phase other than None is allowed only at step 9. Endpoints may be placed with no defense
        // phase only at step 10. Escort ids must be both zero or both positive and different. A
        // Look target cannot be moving. Completion requires step 10, the mask at 511 with all nine
        // bits set, and a Complete target.
        if (scene.Step is < 0 or > 10 || scene.CheckpointMask is < 0 or > 511 || scene.Push is < 0 or > 3 ||
            !Enum.IsDefined(scene.TargetKind) || !Enum.IsDefined(scene.NimPhase) ||
            !Enum.IsDefined(scene.ElbaPhase) || !Enum.IsDefined(scene.DefensePhase) ||
            !Enum.IsDefined(scene.WaitReason) || scene.EndpointsPlaced > 2 || !ValidPoint(scene.EndpointA) || !ValidPoint(scene.EndpointB) ||
            (scene.DefensePhase != Networking.LastCartDefensePhase.None && scene.Step != 9) ||
            (scene.DefensePhase == Networking.LastCartDefensePhase.None && scene.Step != 10 && scene.EndpointsPlaced != 0) ||
            !Enum.IsDefined(scene.CargoPhase) || scene.NimEntityId < 0 || scene.ElbaEntityId < 0 ||
            (scene.NimEntityId == 0) != (scene.ElbaEntityId == 0) ||
            (scene.NimEntityId > 0 && scene.NimEntityId == scene.ElbaEntityId) ||
            !float.IsFinite(scene.CartYaw) ||
            !float.IsFinite(scene.TravelDistance) || scene.TravelDistance < 0 ||
            !ValidPoint(scene.CartPosition) || !ValidPoint(scene.Target) ||
            (scene.TargetKind == Networking.LastCartTargetKind.Look && scene.Moving) ||
            (scene.CompletionReady && (scene.Step != 10 || scene.CheckpointMask != 511 ||
                                       scene.TargetKind != Networking.LastCartTargetKind.Complete)))
        {
            throw new InvalidDataException("Invalid private road state.");
        }
    }

    /// <summary>
    /// A point is valid when both coordinates are finite and lie within -100..100. For example,
    /// (100, -100) passes and (100.5, 0) fails.
    /// </summary>
    private static bool ValidPoint(Vector2 point)
        => float.IsFinite(point.X) && float.IsFinite(point.Y) &&
           MathF.Abs(point.X) <= 100 && MathF.Abs(point.Y) <= 100;
}
