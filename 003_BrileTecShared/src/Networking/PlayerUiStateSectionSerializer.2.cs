/*
 * Converts a player UI state snapshot to a little-endian section payload and back, with both
 * directions enforcing the same rules. ToBytes works in two passes: the first validates each
 * player, normalizes the skill arrays, skill progress and passive slots into fixed or sorted
 * arrays, and sums the exact byte size; the second writes into a buffer of exactly that size,
 * reusing those normalized arrays. FromBytes reads the same field order, checks that enough bytes
 * remain before each group, and rejects out-of-range counts and values. It also rejects leftover
 * bytes, so any failure throws rather than returning a partly filled snapshot.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using CombatCore.Determinism;
using BrileTec.Shared.UI;

namespace BrileTec.Shared.Networking;

/// <summary>
/// PlayerUiState snapshot sectionのcanonical serializer。
/// </summary>
public static class PlayerUiStateSectionSerializer
{
    /// <summary>
    /// Cap on skill progress entries per player, applied when writing and again when reading a
    /// count from the payload.
    /// </summary>
    private const int MaxSkillProgressEntries = 256;
    /// <summary>
    /// Passive slot count is fixed on the wire: the writer always emits exactly this many slots and
    /// the reader requires it.
    /// </summary>
    private const int PassiveSlotCount = 2;

    /// <summary>PlayerUiStateSnapshotを現行sectionバイナリへ変換する。</summary>
    public static byte[] ToBytes(PlayerUiStateSnapshot snapshot)
    {
        // A null snapshot or a null player list is treated the same as an empty one.
        IReadOnlyList<PlayerUiStatePlayerSnapshot> players = snapshot?.Players ?? System.Array.Empty<PlayerUiStatePlayerSnapshot>();
        if (players.Count == 0)
        {
            // An empty section is only the 4-byte player count of zero; FromBytes maps it back to
            // PlayerUiStateSnapshot.Empty.
            byte[] empty = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(empty, 0);
            return empty;
        }

        // Normalized per-player data is kept from the sizing pass so the write pass emits exactly
        // what was validated and measured.
        var hotbars = new int[players.Count][];
        var skillLevels = new int[players.Count][];
        var skillCooldownTicks = new int[players.Count][];
        var skillProgress = new SkillProgressSnapshot[players.Count][];
        var passiveSlots = new PassiveSkillSlotSnapshot[players.Count][];
        // Starts with the 4-byte player count that precedes all player records.
        int totalBytes = sizeof(int);
        for (int i = 0; i < players.Count; i++)
        {
            PlayerUiStatePlayerSnapshot player = players[i];
            int inventoryCount = player.Inventory?.Count ?? 0;
            int equipmentCount = player.Equipment?.Count ?? 0;
            // Each of the three skill arrays becomes exactly 5 ints, so the write loop can index
            // slots 0 to 4 without bounds checks.
            hotbars[i] = CanonicalizeSkillArray(player.SkillHotbar, player.PlayerId, "skill count");
            skillLevels[i] = CanonicalizeSkillArray(player.SkillLevels, player.PlayerId, "skill level count");
            skillCooldownTicks[i] = CanonicalizeSkillArray(player.SkillCooldownTicks, player.PlayerId, "skill cooldown count");
            skillProgress[i] = CanonicalizeSkillProgress(player.SkillProgress, player.PlayerId);
            passiveSlots[i] = CanonicalizePassiveSlots(player.PassiveSkillSlots, player.PlayerId);
            // A null inventory counts as 0 and fails here, which is why the write pass can read
            // Inventory.Count without a null check; the same holds for Equipment.
            if (inventoryCount != 60)
            {
                throw new System.InvalidOperationException($"PlayerUiState inventory count must be 60 (playerId={player.PlayerId}).");
            }
            if (equipmentCount != 8)
            {
                throw new System.InvalidOperationException($"PlayerUiState equipment count must be 8 (playerId={player.PlayerId}).");
            }
            // Non-finite learning stats are refused here because FromBytes rejects them, so every
            // payload this method produces can be read back.
            if (!float.IsFinite(player.LearningStats.Attack) ||
                !float.IsFinite(player.LearningStats.Defense) ||
                !float.IsFinite(player.LearningStats.MagicPower))
            {
                throw new System.InvalidOperationException($"PlayerUiState learning stats must be finite (playerId={player.PlayerId}).");
            }
            // Per player the total is 708 bytes plus the class id string size plus 7 per progress
            // entry. For example, one player with 3 progress entries and a 10-byte string needs 4
            // + 708 + 10 + 21 = 743 bytes.
            totalBytes += sizeof(int); // player id
            totalBytes += DeterministicSerializer.GetStringSize(player.ClassId);
            totalBytes += sizeof(int) * 4; // level/xp/next/points
            totalBytes += sizeof(float) * 6; // resources
            totalBytes += sizeof(int); // inventory count
            totalBytes += inventoryCount * sizeof(int) * 2;
            totalBytes += sizeof(int); // equipment count
            // Each equipment entry is a 4-byte template id followed by a 1-byte slot index.
            totalBytes += equipmentCount * (sizeof(int) + 1);
            // One count int covers the hotbar, levels and cooldowns together, since the three
            // arrays are written interleaved per slot under a single count.
            totalBytes += sizeof(int) + hotbars[i].Length * sizeof(int); // hotbar
            totalBytes += skillLevels[i].Length * sizeof(int); // levels
            totalBytes += skillCooldownTicks[i].Length * sizeof(int); // cooldowns
            totalBytes += sizeof(int); // active aura
            totalBytes += sizeof(int); // focus lock ticks
            totalBytes += 2; // HUD mode + refill flag
            // Each progress entry is a 4-byte skill id plus three single bytes for rank, mastery
            // and the unlocked flag.
            totalBytes += sizeof(int) + skillProgress[i].Length * (sizeof(int) + 3); // skill progress
            // Each passive slot is a 4-byte skill id, a 1-byte rank and four 4-byte counters,
            // giving 21 bytes per slot.
            totalBytes += sizeof(int) + PassiveSlotCount * (sizeof(int) + 1 + (sizeof(int) * 4)); // passive slots
            totalBytes += sizeof(float) * 3; // learning stats
        }

        // The buffer matches the sum exactly; if a write is added without updating the sizing
        // pass, the span slice throws, and if sizing overcounts, zero bytes trail the payload and
        // FromBytes rejects it.
        byte[] bytes = new byte[totalBytes];
        Span<byte> span = bytes.AsSpan();
        int offset = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], players.Count);
        offset += sizeof(int);

        for (int i = 0; i < players.Count; i++)
        {
            PlayerUiStatePlayerSnapshot player = players[i];
            int inventoryCount = player.Inventory.Count;
            int equipmentCount = player.Equipment.Count;
            int[] hotbar = hotbars[i];
            int[] levels = skillLevels[i];
            int[] cooldowns = skillCooldownTicks[i];
            SkillProgressSnapshot[] progress = skillProgress[i];
            PassiveSkillSlotSnapshot[] passives = passiveSlots[i];
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], player.PlayerId);
            offset += sizeof(int);
            // WriteString advances offset itself by the size GetStringSize reported in the sizing
            // pass.
            DeterministicSerializer.WriteString(span, ref offset, player.ClassId);
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], player.Level);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], player.Experience);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], player.ExperienceToNextLevel);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], player.SkillPoints);
            offset += sizeof(int);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], player.Mana);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], player.MaxMana);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], player.Energy);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], player.MaxEnergy);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], player.Stamina);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], player.MaxStamina);
            offset += sizeof(float);
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], inventoryCount);
            offset += sizeof(int);
            // Inventory entries are written in list order as template id then quantity, with no
            // per-slot checks here.
            for (int slot = 0; slot < inventoryCount; slot++)
            {
                InventorySlot value = player.Inventory[slot];
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], value.ItemTemplateId);
                offset += sizeof(int);
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], value.Quantity);
                offset += sizeof(int);
            }

            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], equipmentCount);
            offset += sizeof(int);
            for (int slot = 0; slot < equipmentCount; slot++)
            {
                EquippedItem value = player.Equipment[slot];
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], value.ItemTemplateId);
                offset += sizeof(int);
                // The slot byte written is the entry's position in the list, not any slot value
                // stored on the item.
                span[offset++] = (byte)slot;
            }

            // The hotbar count is always written as 5, and each slot writes its hotbar id, level
            // and cooldown together, which is the order FromBytes reads them in.
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], 5);
            offset += sizeof(int);
            for (int slot = 0; slot < 5; slot++)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], hotbar[slot]);
                offset += sizeof(int);
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], levels[slot]);
                offset += sizeof(int);
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], cooldowns[slot]);
                offset += sizeof(int);
            }
            // Negative aura ids and negative focus lock ticks are written as 0, because the reader
            // rejects negative values for both.
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], System.Math.Max(0, player.ActiveAuraSkillId));
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], System.Math.Max(0, player.FocusLockRemainingTicks));
            offset += sizeof(int);
            // The HUD mode hint is copied as a raw byte; the refill flag is normalized to 0 or 1.
            span[offset++] = player.FocusHudModeHint;
            span[offset++] = player.FocusRefillActive ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], progress.Length);
            offset += sizeof(int);
            // Progress entries go out sorted by ascending skill id, as the reader requires.
            for (int i2 = 0; i2 < progress.Length; i2++)
            {
                SkillProgressSnapshot entry = progress[i2];
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], entry.SkillId);
                offset += sizeof(int);
                // These byte casts cannot truncate because CanonicalizeSkillProgress limited rank
                // to 0..4 and mastery to 0..100.
                span[offset++] = (byte)entry.Rank;
                span[offset++] = (byte)entry.MasteryPoints;
                span[offset++] = entry.Unlocked ? (byte)1 : (byte)0;
            }
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], PassiveSlotCount);
            offset += sizeof(int);
            // Both passive slots are always written; a slot not supplied by the caller keeps the
            // array's default element.
            for (int slot = 0; slot < PassiveSlotCount; slot++)
            {
                PassiveSkillSlotSnapshot value = passives[slot];
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], value.SkillId);
                offset += sizeof(int);
                // The rank fits in a byte because CanonicalizePassiveSlots limited it to 0..4.
                span[offset++] = (byte)value.Rank;
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], value.TriggerCounter);
                offset += sizeof(int);
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], value.InternalCooldownRemainingTicks);
                offset += sizeof(int);
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], value.ArmedRemainingTicks);
                offset += sizeof(int);
                BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], value.TriggerFlashTick);
                offset += sizeof(int);
            }
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], player.LearningStats.Attack);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], player.LearningStats.Defense);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], player.LearningStats.MagicPower);
            offset += sizeof(float);
        }

        return bytes;
    }

    /// <summary>
    /// Pads a skill array to exactly 5 entries with trailing zeros, so [11, 12] becomes [11, 12, 0,
    /// 0, 0]. Null gives all zeros, and more than 5 entries throws.
    /// </summary>
    private static int[] CanonicalizeSkillArray(IReadOnlyList<int>? values, int playerId, string fieldName)
    {
        int count = values?.Count ?? 0;
        if (count > 5)
        {
            throw new System.InvalidOperationException($"PlayerUiState {fieldName} must be <= 5 (playerId={playerId}).");
        }
        var canonical = new int[5];
        if (values is null)
        {
            return canonical;
        }
        for (int i = 0; i < count; i++)
        {
            canonical[i] = values[i];
        }
        return canonical;
    }

    /// <summary>
    /// Returns the entries sorted by skill id after checking the count limit, id uniqueness and the
    /// per-entry ranges. Null or empty input gives an empty array.
    /// </summary>
    private static SkillProgressSnapshot[] CanonicalizeSkillProgress(
        IReadOnlyList<SkillProgressSnapshot>? values,
        int playerId)
    {
        if (values is null || values.Count == 0) { return System.Array.Empty<SkillProgressSnapshot>(); }
        if (values.Count > MaxSkillProgressEntries)
        {
            throw new System.InvalidOperationException(
                $"PlayerUiState skill progress count exceeds {MaxSkillProgressEntries} (playerId={playerId}).");
        }
        // OrderBy makes the output independent of the caller's order, and it puts duplicate ids
        // next to each other for the loop below.
        SkillProgressSnapshot[] canonical = values.OrderBy(static value => value.SkillId).ToArray();
        // Starting at 0 makes the single comparison reject both non-positive ids and repeats; for
        // example, ids [7, 3, 7] sort to [3, 7, 7], and the third entry throws.
        int previousSkillId = 0;
        for (int i = 0; i < canonical.Length; i++)
        {
            SkillProgressSnapshot progress = canonical[i];
            if (progress.SkillId <= 0 || progress.SkillId == previousSkillId)
            {
                throw new System.InvalidOperationException(
                    $"PlayerUiState skill progress ids must be positive and unique (playerId={playerId}).");
            }
            // Rank must lie in 0..4, and a rank-0 skill must have no mastery and must not be
            // unlocked.
            if (progress.Rank is < 0 or > 4
                || (progress.Rank == 0 && (progress.MasteryPoints != 0 || progress.Unlocked)))
            {
                throw new System.InvalidOperationException(
                    $"PlayerUiState skill progress rank is out of range (playerId={playerId}, skillId={progress.SkillId}).");
            }
            if (progress.MasteryPoints is < 0 or > 100)
            {
                throw new System.InvalidOperationException(
                    $"PlayerUiState skill Mastery is out of range (playerId={playerId}, skillId={progress.SkillId}).");
            }
            previousSkillId = progress.SkillId;
        }
        return canonical;
    }

    /// <summary>
    /// Copies up to 2 passive slots into a 2-element array in their given positions, checking that
    /// every field is non-negative, that rank is in 0..4, and that skill ids are not repeated.
    /// </summary>
    private static PassiveSkillSlotSnapshot[] CanonicalizePassiveSlots(
        IReadOnlyList<PassiveSkillSlotSnapshot>? values,
        int playerId)
    {
        int count = values?.Count ?? 0;
        if (count > PassiveSlotCount)
        {
            throw new System.InvalidOperationException($"PlayerUiState passive slot count exceeds {PassiveSlotCount} (playerId={playerId}).");
        }
        var canonical = new PassiveSkillSlotSnapshot[PassiveSlotCount];
        for (int i = 0; i < count; i++)
        {
            PassiveSkillSlotSnapshot value = values![i];
            // Slot order is kept rather than sorted, so slot position carries meaning on the wire.
            if (value.SkillId < 0 || value.Rank is < 0 or > 4
                || value.TriggerCounter < 0 || value.InternalCooldownRemainingTicks < 0
                || value.ArmedRemainingTicks < 0 || value.TriggerFlashTick < 0)
            {
                throw new System.InvalidOperationException($"PlayerUiState passive slot contains an out-of-range value (playerId={playerId}, slot={i}).");
            }
            // Only positive skill ids are checked for repeats, so two empty slots with id 0 are
            // allowed.
            if (value.SkillId > 0)
            {
                for (int j = 0; j < i; j++)
                {
                    if (canonical[j].SkillId == value.SkillId)
                    {
                        throw new System.InvalidOperationException($"PlayerUiState passive slots cannot contain duplicates (playerId={playerId}).");
                    }
                }
            }
            canonical[i] = value;
        }
        return canonical;
    }

    /// <summary>payloadを検証付きでPlayerUiStateSnapshotへ逆変換する。壊れたpayloadは無効状態にしない。</summary>
    public static PlayerUiStateSnapshot FromBytes(System.ReadOnlySpan<byte> data)
    {
        // Every read below advances this cursor; the final check requires it to land exactly on
        // the end of the data.
        int offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "playerCount");
        int playerCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        // Negative counts fail here; zero returns the shared empty snapshot without reading
        // further.
        if (playerCount < 0)
        {
            throw new System.IO.InvalidDataException("PlayerUiState payload has negative player count.");
        }
        if (playerCount == 0)
        {
            return PlayerUiStateSnapshot.Empty;
        }

        // Each player record takes far more than one byte, so a count larger than the remaining
        // byte count cannot be valid. This check rejects a forged huge count before the array is
        // allocated.
        if (playerCount > data.Length - offset)
        {
            throw new System.IO.InvalidDataException("PlayerUiState payload player count exceeds payload size.");
        }
        var players = new PlayerUiStatePlayerSnapshot[playerCount];
        for (int p = 0; p < playerCount; p++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"playerId[{p}]");
            int playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            // A null string read back becomes an empty class id.
            string? classId = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 4, $"progression[{p}]");
            int level = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int experience = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int toNext = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int points = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(float) * 6, $"resources[{p}]");
            float mana = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            float maxMana = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            float energy = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            float maxEnergy = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            float stamina = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            float maxStamina = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);

            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"inventoryCount[{p}]");
            int invCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            // Inventory and equipment sizes must match the fixed 60 and 8 that ToBytes enforces.
            if (invCount != 60)
            {
                throw new System.IO.InvalidDataException($"PlayerUiState inventory count must be 60 (playerId={playerId}).");
            }
            var inv = new BrileTec.Shared.UI.InventorySlot[invCount];
            for (int i = 0; i < invCount; i++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 2, $"inventorySlot[{p}:{i}]");
                int itemTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                int quantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                // Negative values are rejected, while a zero id or zero quantity collapses to
                // InventorySlot.Empty, so the pair (5, 0) reads back as an empty slot.
                if (itemTemplateId < 0 || quantity < 0)
                {
                    throw new System.IO.InvalidDataException($"PlayerUiState inventory slot contains negative values (playerId={playerId}, slot={i}).");
                }
                inv[i] = itemTemplateId <= 0 || quantity <= 0
                    ? BrileTec.Shared.UI.InventorySlot.Empty
                    : new BrileTec.Shared.UI.InventorySlot(itemTemplateId, quantity);
            }

            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"equipmentCount[{p}]");
            int equipCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            if (equipCount != 8)
            {
                throw new System.IO.InvalidDataException($"PlayerUiState equipment count must be 8 (playerId={playerId}).");
            }
            var equipment = new BrileTec.Shared.UI.EquippedItem[equipCount];
            for (int i = 0; i < equipCount; i++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + 1, $"equipmentSlot[{p}:{i}]");
                int itemTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                byte slotIndex = data[offset++];
                if (itemTemplateId < 0)
                {
                    throw new System.IO.InvalidDataException($"PlayerUiState equipment template cannot be negative (playerId={playerId}, slot={i}).");
                }
                // The slot byte is only range-checked; the EquipmentSlot assigned comes from the
                // entry's position i, matching what ToBytes writes.
                if (slotIndex >= 8)
                {
                    throw new System.IO.InvalidDataException($"PlayerUiState equipment slot index is out of range (playerId={playerId}, slot={slotIndex}).");
                }
                BrileTec.Shared.UI.EquipmentSlot slot = (BrileTec.Shared.UI.EquipmentSlot)i;
                // A template id of 0 produces an empty slot that still records its position.
                equipment[i] = itemTemplateId > 0
                    ? new BrileTec.Shared.UI.EquippedItem(itemTemplateId, slot)
                    : BrileTec.Shared.UI.EquippedItem.EmptySlot(slot);
            }

            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"skillCount[{p}]");
            int skillCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            // The count must be exactly 5; the hotbar, level and cooldown values themselves are
            // taken as read without range checks.
            if (skillCount != 5)
            {
                throw new System.IO.InvalidDataException($"PlayerUiState skill count must be 5 (playerId={playerId}).");
            }
            var skillHotbar = new int[skillCount];
            var skillLevels = new int[skillCount];
            var skillCooldownTicks = new int[skillCount];
            for (int i = 0; i < skillCount; i++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 3, $"skillSlot[{p}:{i}]");
                skillHotbar[i] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                skillLevels[i] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                skillCooldownTicks[i] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
            }
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"activeAuraSkillId[{p}]");
            int activeAuraSkillId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            // Negative aura ids and focus ticks cannot come from ToBytes, which clamps them to 0,
            // so they are treated as corrupt data.
            if (activeAuraSkillId < 0) { throw new System.IO.InvalidDataException($"PlayerUiState active aura skill id cannot be negative (playerId={playerId})."); }
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + 2, $"focusState[{p}]");
            int focusLockRemainingTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))); offset += sizeof(int);
            if (focusLockRemainingTicks < 0)
            {
                throw new System.IO.InvalidDataException($"PlayerUiState focus lock ticks cannot be negative (playerId={playerId}).");
            }
            byte focusHudModeHint = data[offset++];
            // Any non-zero byte reads as true, although the writer only produces 0 or 1.
            bool focusRefillActive = data[offset++] != 0;
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"skillProgressCount[{p}]");
            int progressCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))); offset += sizeof(int);
            // The same 0..256 limit as the writer, checked before the array is allocated.
            if (progressCount is < 0 or > MaxSkillProgressEntries)
            {
                throw new System.IO.InvalidDataException($"PlayerUiState skill progress count is out of range (playerId={playerId}).");
            }
            var skillProgress = new SkillProgressSnapshot[progressCount];
            int previousProgressSkillId = 0;
            for (int i = 0; i < progressCount; i++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + 3, $"skillProgress[{p}:{i}]");
                int skillId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))); offset += sizeof(int);
                int rank = data[offset++];
                int mastery = data[offset++];
                bool unlocked = data[offset++] != 0;
                // Ids must be strictly increasing and positive, which matches the sorted, unique
                // order ToBytes writes. An unsorted or repeated id fails here, as does a rank or
                // mastery breaking the rules in CanonicalizeSkillProgress.
                if (skillId <= previousProgressSkillId
                    || rank is < 0 or > 4
                    || (rank == 0 && (mastery != 0 || unlocked))
                    || mastery is < 0 or > 100)
                {
                    throw new System.IO.InvalidDataException($"PlayerUiState skill progress entry is invalid or unsorted (playerId={playerId}, entry={i}).");
                }
                skillProgress[i] = new SkillProgressSnapshot(skillId, rank, mastery, unlocked);
                previousProgressSkillId = skillId;
            }
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"passiveSlotCount[{p}]");
            int passiveSlotCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))); offset += sizeof(int);
            // Exactly 2 slots are required, and their order is kept.
            if (passiveSlotCount != PassiveSlotCount) { throw new System.IO.InvalidDataException($"PlayerUiState passive slot count must be {PassiveSlotCount} (playerId={playerId})."); }
            var passiveSlots = new PassiveSkillSlotSnapshot[PassiveSlotCount];
            for (int i = 0; i < PassiveSlotCount; i++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + 1 + (sizeof(int) * 4), $"passiveSlot[{p}:{i}]");
                int skillId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))); offset += sizeof(int);
                int rank = data[offset++];
                int counter = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))); offset += sizeof(int);
                int cooldown = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))); offset += sizeof(int);
                int armed = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))); offset += sizeof(int);
                int flash = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))); offset += sizeof(int);
                // Same range and duplicate rules as CanonicalizePassiveSlots; zero ids may repeat.
                if (skillId < 0 || rank is < 0 or > 4
                    || counter < 0 || cooldown < 0 || armed < 0 || flash < 0)
                {
                    throw new System.IO.InvalidDataException($"PlayerUiState passive slot contains an out-of-range value (playerId={playerId}, slot={i}).");
                }
                if (skillId > 0)
                {
                    for (int j = 0; j < i; j++)
                    {
                        if (passiveSlots[j].SkillId == skillId)
                        {
                            throw new System.IO.InvalidDataException($"PlayerUiState passive slots contain a duplicate skill (playerId={playerId}).");
                        }
                    }
                }
                passiveSlots[i] = new PassiveSkillSlotSnapshot(skillId, rank, counter, cooldown, armed, flash);
            }
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(float) * 3, $"learningStats[{p}]");
            float learningAttack = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float))); offset += sizeof(float);
            float learningDefense = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float))); offset += sizeof(float);
            float learningMagicPower = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float))); offset += sizeof(float);
            // Learning stats must be finite, mirroring the check in ToBytes.
            if (!float.IsFinite(learningAttack) || !float.IsFinite(learningDefense) || !float.IsFinite(learningMagicPower))
            {
                throw new System.IO.InvalidDataException($"PlayerUiState learning stats must be finite (playerId={playerId}).");
            }
            // The snapshot is only built after every field of this player has passed its checks.
            players[p] = new PlayerUiStatePlayerSnapshot(
                playerId,
                classId,
                level,
                experience,
                toNext,
                points,
                mana,
                maxMana,
                energy,
                maxEnergy,
                stamina,
                maxStamina,
                inv,
                equipment,
                skillHotbar,
                skillLevels,
                skillCooldownTicks,
                activeAuraSkillId,
                focusLockRemainingTicks,
                focusHudModeHint,
                focusRefillActive,
                skillProgress,
                passiveSlots,
                new SkillLearningStatsSnapshot(learningAttack, learningDefense, learningMagicPower));
        }
        // The payload must be consumed exactly, so extra bytes after the last player are rejected
        // as corrupt.
        if (offset != data.Length)
        {
            throw new System.IO.InvalidDataException("PlayerUiState payload has trailing bytes.");
        }
        return new PlayerUiStateSnapshot(players);
    }
}
