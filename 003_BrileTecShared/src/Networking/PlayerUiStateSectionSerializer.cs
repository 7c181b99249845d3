/*
 * Converts a snapshot of per-player UI state to and from a little-endian binary payload whose
 * layout is fixed and described in the summary below. ToBytes works in two passes. The first pass
 * validates each player and turns the loose skill, progress and passive lists into fixed or sorted
 * arrays, while adding up the exact byte size. The second pass writes into a buffer of exactly
 * that size. FromBytes reads the same layout back, checking the remaining length before each read
 * and rejecting out-of-range values. A payload is accepted only if it is consumed to the last
 * byte.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CombatCore.Determinism;
using BrileTec.Shared.UI;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Serialises the PlayerUiState payload body.
///
/// Body layout:
///   int32 playerUiCount
///   per player:
///     int32  playerId
///     string classId
///     int32  level
///     int32  experience
///     int32  experienceToNextLevel
///     int32  skillPoints
///     float  mana
///     float  maxMana
///     float  energy
///     float  maxEnergy
///     float  stamina
///     float  maxStamina
///     int32  inventoryCount      (always 60)
///     per inventory slot (60 total, in slot order):
///       int32  itemTemplateId  (empty = 0)
///       int32  quantity      (empty = 0)
///     int32  equipmentCount      (always 9)
///     per equipment slot (in EquipmentSlot enum order):
///       int32  itemTemplateId      (empty = 0)
///       uint8  slotIndex           (0=Head,1=Chest,2=Legs,3=Hands,4=Feet,5=RightHand,6=LeftHand,7=Outfit,8=Mount)
///     int32  skillCount          (always 5)
///     per skill slot (5 total):
///       int32 skillId
///       int32 cooldownTicks
///       int32 cooldownMaxTicks
///     int32  activeAuraSkillId
///     int32  focusLockRemainingTicks
///     uint8  focusHudModeHint
///     uint8  focusRefillActive
///     int32  skillProgressCount
///     per skill progress:
///       int32 skillId
///       uint8 rank
///       uint8 masteryPoints
///       uint8 unlocked
///     int32  passiveSkillSlotCount   (always 2)
///     per passive slot:
///       int32 skillId
///       uint8 rank
///       int32 triggerCounter
///       int32 internalCooldownRemainingTicks
///       int32 armedRemainingTicks
///       int32 triggerFlashTick
///     float  learnedAttack
///     float  learnedDefense
///     float  learnedMagicPower
///
/// EquipmentSlot order:
///   0=Head,1=Chest,2=Legs,3=Hands,4=Feet,5=RightHand,6=LeftHand,7=Outfit,8=Mount
/// </summary>
public static class PlayerUiStateSectionSerializer
{
    /// <summary>
    /// Upper bound on skill progress entries per player, enforced the same way by the writer
    /// (throws before writing) and the reader (rejects the count before allocating).
    /// </summary>
    private const int MaxSkillProgressEntries = 256;
    /// <summary>
    /// Fixed number of passive slots; the writer pads to it and the reader requires exactly this
    /// count on the wire.
    /// </summary>
    private const int PassiveSlotCount = 2;

    // Smallest encoded player entry (class id string and skill progress entries excluded).
    private const int MinPlayerEntryBytes =
        4 + 16 + 24 + 4 + 60 * 8 + 4 + 9 * 5 + 4 + 5 * 12 + 4 + 4 + 1 + 1 + 4 + 4 + PassiveSlotCount * (4 + 1 + 16) + 12;

    /// <summary>
    /// Throws InvalidOperationException for caller-side violations such as wrong inventory or
    /// equipment counts, too many skill entries, invalid progress or passive entries, or non-finite
    /// learning stats. No bytes are produced in that case, because all validation happens before
    /// the buffer is allocated.
    /// </summary>
    public static byte[] ToBytes(PlayerUiStateSnapshot snapshot)
    {
        var players = snapshot?.Players ?? System.Array.Empty<PlayerUiStatePlayerSnapshot>();
        // A null snapshot, null player list or empty list all encode as a single zero count, which
        // FromBytes decodes to PlayerUiStateSnapshot.Empty.
        if (players.Count == 0)
        {
            var empty = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(empty, 0);
            return empty;
        }

        // Canonical skill arrays are always 5 entries. Long inputs are treated as
        // a protocol error instead of being silently truncated.
        var skillHotbars = new int[players.Count][];
        // Each canonical array is computed once in the sizing pass and reused in the writing pass,
        // so the bytes written always match the size that was counted.
        var skillLevels = new int[players.Count][];
        var skillCooldowns = new int[players.Count][];
        var skillProgress = new SkillProgressSnapshot[players.Count][];
        var passiveSlots = new PassiveSkillSlotSnapshot[players.Count][];

        var size = 4; // playerCount
        // Sizing and validation pass: it throws on the first bad player, naming its id.
        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            var invCount = player.Inventory?.Count ?? 0;
            var eqCount = player.Equipment?.Count ?? 0;
            // A hotbar, level or cooldown list with more than five entries throws here; shorter or
            // null lists become five entries padded with zeros.
            skillHotbars[i] = CanonicalizeSkillArray(player.SkillHotbar, player.PlayerId, "skill count");
            skillLevels[i] = CanonicalizeSkillArray(player.SkillLevels, player.PlayerId, "skill level count");
            skillCooldowns[i] = CanonicalizeSkillArray(player.SkillCooldownTicks, player.PlayerId, "skill cooldown count");
            skillProgress[i] = CanonicalizeSkillProgress(player.SkillProgress, player.PlayerId);
            passiveSlots[i] = CanonicalizePassiveSlots(player.PassiveSkillSlots, player.PlayerId);
            // A null inventory counts as 0 and so fails this check as well, which is why the
            // writing pass can read Inventory.Count without a null check.
            if (invCount != 60)
            {
                throw new InvalidOperationException(
                    $"PlayerUiState inventory count must be 60 (playerId={player.PlayerId}).");
            }
            if (eqCount != 9)
            {
                throw new InvalidOperationException(
                    $"PlayerUiState equipment count must be 9 (playerId={player.PlayerId}).");
            }
            // NaN or infinity here would be rejected by FromBytes, so it is refused on the writing
            // side instead.
            if (!float.IsFinite(player.LearningStats.Attack) ||
                !float.IsFinite(player.LearningStats.Defense) ||
                !float.IsFinite(player.LearningStats.MagicPower))
            {
                throw new InvalidOperationException(
                    $"PlayerUiState learning stats must be finite (playerId={player.PlayerId}).");
            }

            // Fixed per-player bytes total 713, matching MinPlayerEntryBytes; only the class id
            // string and 7 bytes per progress entry vary. For example, 3 progress entries give 713
            // + 21 + the string size.
            size += 4; // playerId
            size += CombatCore.Determinism.DeterministicSerializer.GetStringSize(player.ClassId);
            size += 16; // progression ints
            size += 24; // 6 floats
            size += 4;  // inventoryCount
            size += invCount * 8;
            size += 4;  // equipmentCount
            size += eqCount * 5;
            size += 4;  // skillCount
            size += 5 * 12;
            size += 4;  // activeAuraSkillId
            size += 4 + 1 + 1; // focusLockRemainingTicks + focus hint + refill flag
            // Each progress entry is 7 bytes: a 4-byte id plus three single bytes for rank,
            // mastery and unlocked.
            size += 4 + skillProgress[i].Length * 7;
            // Each passive slot is 21 bytes: a 4-byte id, a 1-byte rank, then four 4-byte
            // counters.
            size += 4 + PassiveSlotCount * (4 + 1 + 16);
            size += 12;
        }

        // The buffer is sized exactly, so any mismatch between the sizing pass and the writes
        // below would show up as a slice out of range.
        var bytes = new byte[size];
        var span = bytes.AsSpan();
        var offset = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), players.Count);
        offset += 4;

        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            // The sizing pass has already proved that both lists are non-null and hold exactly 60
            // and 9 entries.
            var invCount = player.Inventory.Count;
            var eqCount = player.Equipment.Count;
            var hotbar = skillHotbars[i];
            var levels = skillLevels[i];
            var cooldowns = skillCooldowns[i];
            var proficiency = skillProgress[i];
            var passive = passiveSlots[i];

            // The field order from here on must match FromBytes exactly, because there are no tags
            // or per-field lengths in the layout.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), player.PlayerId);
            offset += 4;
            CombatCore.Determinism.DeterministicSerializer.WriteString(span, ref offset, player.ClassId);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), player.Level);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), player.Experience);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), player.ExperienceToNextLevel);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), player.SkillPoints);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), player.Mana);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), player.MaxMana);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), player.Energy);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), player.MaxEnergy);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), player.Stamina);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), player.MaxStamina);
            offset += 4;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), invCount);
            offset += 4;
            // Inventory slot values are written as given; the reader rejects negative template ids
            // or quantities.
            for (var slot = 0; slot < invCount; slot++)
            {
                var s = player.Inventory[slot];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), s.ItemTemplateId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), s.Quantity);
                offset += 4;
            }

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), eqCount);
            offset += 4;
            for (var slot = 0; slot < eqCount; slot++)
            {
                var e = player.Equipment[slot];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), e.ItemTemplateId);
                offset += 4;
                // The byte written is the entry's position in the list, not a value taken from the
                // item, so list order must follow the EquipmentSlot enum.
                span[offset] = (byte)slot;
                offset += 1;
            }

            // The count is always the constant 5, because every skill array was padded to five
            // entries.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), 5);
            offset += 4;
            for (var i2 = 0; i2 < 5; i2++)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), hotbar[i2]);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), levels[i2]);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cooldowns[i2]);
                offset += 4;
            }

            // Negative aura ids and focus lock ticks are clamped to 0, so these fields never fail
            // the reader's non-negative checks.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), Math.Max(0, player.ActiveAuraSkillId));
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), Math.Max(0, player.FocusLockRemainingTicks));
            offset += 4;
            span[offset++] = player.FocusHudModeHint;
            span[offset++] = player.FocusRefillActive ? (byte)1 : (byte)0;
            // The progress array is already sorted by ascending id, which the reader requires.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), proficiency.Length);
            offset += 4;
            for (var i2 = 0; i2 < proficiency.Length; i2++)
            {
                var value = proficiency[i2];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), value.SkillId);
                offset += 4;
                // These casts cannot truncate, because CanonicalizeSkillProgress has limited rank
                // to 0–4 and mastery to 0–100.
                span[offset++] = (byte)value.Rank;
                span[offset++] = (byte)value.MasteryPoints;
                span[offset++] = value.Unlocked ? (byte)1 : (byte)0;
            }

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), PassiveSlotCount);
            offset += 4;
            for (var i2 = 0; i2 < PassiveSlotCount; i2++)
            {
                // There are always PassiveSlotCount entries here; slots the caller did not supply
                // are whatever the canonical array holds by default.
                var value = passive[i2];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), value.SkillId);
                offset += 4;
                // The passive rank was checked to be 0–4, so it fits in one byte.
                span[offset++] = (byte)value.Rank;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), value.TriggerCounter);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), value.InternalCooldownRemainingTicks);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), value.ArmedRemainingTicks);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), value.TriggerFlashTick);
                offset += 4;
            }

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), player.LearningStats.Attack);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), player.LearningStats.Defense);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), player.LearningStats.MagicPower);
            offset += 4;
        }

        return bytes;
    }

    /// <summary>
    /// Normalises one skill list to exactly five ints. For example, [7, 3] becomes [7, 3, 0, 0, 0]
    /// and null becomes five zeros, while six entries throw and name the field in the message.
    /// </summary>
    private static int[] CanonicalizeSkillArray(IReadOnlyList<int> values, int playerId, string fieldName)
    {
        var count = values?.Count ?? 0;
        if (count > 5)
        {
            throw new InvalidOperationException(
                $"PlayerUiState {fieldName} must be <= 5 (playerId={playerId}).");
        }

        var canonical = new int[5];
        if (values is null)
        {
            return canonical;
        }

        for (var index = 0; index < count; index++)
        {
            canonical[index] = values[index];
        }

        return canonical;
    }

    /// <summary>
    /// Returns the progress entries sorted by SkillId after checking each one. Null or empty input
    /// yields an empty array, which is written as a count of 0.
    /// </summary>
    private static SkillProgressSnapshot[] CanonicalizeSkillProgress(
        IReadOnlyList<SkillProgressSnapshot> values,
        int playerId)
    {
        if (values is null || values.Count == 0)
        {
            return System.Array.Empty<SkillProgressSnapshot>();
        }

        if (values.Count > MaxSkillProgressEntries)
        {
            throw new InvalidOperationException(
                $"PlayerUiState skill progress count exceeds {MaxSkillProgressEntries} (playerId={playerId}).");
        }

        // Sorting puts duplicates next to each other, so comparing each id with the previous one
        // is enough to find them. For example, ids [5, 2, 5] sort to [2, 5, 5] and the third entry
        // throws.
        var canonical = values.OrderBy(static value => value.SkillId).ToArray();
        var previousSkillId = 0;
        for (var index = 0; index < canonical.Length; index++)
        {
            var value = canonical[index];
            // Because previousSkillId starts at 0, the first id must also be positive.
            if (value.SkillId <= 0 || value.SkillId == previousSkillId)
            {
                throw new InvalidOperationException(
                    $"PlayerUiState skill progress ids must be positive and unique (playerId={playerId}).");
            }

            // Rank 0 must come with zero mastery and must not be unlocked, so (0, 10, false)
            // throws while (1, 10, false) passes.
            if (value.Rank < 0 || value.Rank > 4 ||
                (value.Rank == 0 && (value.MasteryPoints != 0 || value.Unlocked)))
            {
                throw new InvalidOperationException(
                    $"PlayerUiState skill progress rank is out of range (playerId={playerId}, skillId={value.SkillId}).");
            }

            if (value.MasteryPoints < 0 || value.MasteryPoints > 100)
            {
                throw new InvalidOperationException(
                    $"PlayerUiState skill Mastery is out of range (playerId={playerId}, skillId={value.SkillId}).");
            }

            previousSkillId = value.SkillId;
        }

        return canonical;
    }

    /// <summary>
    /// Produces exactly PassiveSlotCount entries and keeps the caller's slot order. Supplying more
    /// than that throws.
    /// </summary>
    private static PassiveSkillSlotSnapshot[] CanonicalizePassiveSlots(
        IReadOnlyList<PassiveSkillSlotSnapshot> values,
        int playerId)
    {
        var count = values?.Count ?? 0;
        if (count > PassiveSlotCount)
        {
            throw new InvalidOperationException(
                $"PlayerUiState passive slot count exceeds {PassiveSlotCount} (playerId={playerId}).");
        }

        var canonical = new PassiveSkillSlotSnapshot[PassiveSlotCount];
        for (var index = 0; index < count; index++)
        {
            var value = values[index];
            // These are the same range checks the reader applies, so any accepted slot will
            // decode.
            if (value.SkillId < 0 ||
                value.Rank < 0 ||
                value.Rank > 4 ||
                value.TriggerCounter < 0 ||
                value.InternalCooldownRemainingTicks < 0 ||
                value.ArmedRemainingTicks < 0 ||
                value.TriggerFlashTick < 0)
            {
                throw new InvalidOperationException(
                    $"PlayerUiState passive slot contains an out-of-range value (playerId={playerId}, slot={index}).");
            }

            // Only nonzero ids are checked against earlier slots, so two slots with id 0 are
            // allowed. For example, ids [4, 4] throw and [0, 0] pass.
            if (value.SkillId > 0)
            {
                for (var duplicate = 0; duplicate < index; duplicate++)
                {
                    if (canonical[duplicate].SkillId == value.SkillId)
                    {
                        throw new InvalidOperationException(
                            $"PlayerUiState passive slots cannot contain duplicates (playerId={playerId}).");
                    }
                }
            }

            canonical[index] = value;
        }

        return canonical;
    }

    /// <summary>
    /// Throws InvalidDataException for malformed input. Fixed counts must match exactly, inventory
    /// and equipment template ids must not be negative, progress ids must be strictly ascending,
    /// and the payload must have no bytes left over.
    /// </summary>
    public static PlayerUiStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        var offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, "playerCount");
        var playerCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        if (playerCount < 0)
        {
            throw new InvalidDataException("PlayerUiState payload has negative player count.");
        }

        // Each player needs at least 713 bytes, so a declared count is rejected before the array
        // is allocated. For example, a 1000-byte payload allows (1000 − 4) / 713 = 1 player, so a
        // count of 2 fails here.
        if (playerCount > (data.Length - offset) / MinPlayerEntryBytes)
        {
            throw new InvalidDataException("PlayerUiState payload player count exceeds payload length.");
        }

        // A zero count returns the shared Empty instance, matching what ToBytes writes for no
        // players; trailing bytes after it are rejected by the length check above.
        if (playerCount == 0)
        {
            return PlayerUiStateSnapshot.Empty;
        }

        var players = new PlayerUiStatePlayerSnapshot[playerCount];
        for (var i = 0; i < playerCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"playerId[{i}]");
            var playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;

            // A null string from the reader becomes an empty class id.
            var classId = CombatCore.Determinism.DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;

            ProtocolBinaryIO.EnsureRemaining(data, offset, 16, $"progression[{i}]");
            var level = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var experience = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var expToNext = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var skillPoints = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;

            ProtocolBinaryIO.EnsureRemaining(data, offset, 24, $"resources[{i}]");
            var mana = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var maxMana = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var energy = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var maxEnergy = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var stamina = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var maxStamina = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;

            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"inventoryCount[{i}]");
            var invCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // The wire count must be exactly 60, the same value the writer enforces.
            if (invCount != 60)
            {
                throw new InvalidDataException(
                    $"PlayerUiState inventory count must be 60 (playerId={playerId}).");
            }

            var inventory = new InventorySlot[invCount];
            for (var slot = 0; slot < invCount; slot++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, 8, $"inventorySlot[{i}:{slot}]");
                var templateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                var quantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                if (templateId < 0 || quantity < 0)
                {
                    throw new InvalidDataException(
                        $"PlayerUiState inventory slot contains negative values (playerId={playerId}, slot={slot}).");
                }

                // A slot is kept only if both its id and quantity are positive; a pair such as
                // (12, 0) or (0, 5) decodes as InventorySlot.Empty.
                inventory[slot] = templateId > 0 && quantity > 0
                    ? new InventorySlot(templateId, quantity)
                    : InventorySlot.Empty;
            }

            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"equipmentCount[{i}]");
            var eqCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            if (eqCount != 9)
            {
                throw new InvalidDataException(
                    $"PlayerUiState equipment count must be 9 (playerId={playerId}).");
            }

            var equipment = new EquippedItem[eqCount];
            for (var slot = 0; slot < eqCount; slot++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, 5, $"equipmentSlot[{i}:{slot}]");
                var templateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                var slotIndex = data[offset];
                offset += 1;
                if (templateId < 0)
                {
                    throw new InvalidDataException(
                        $"PlayerUiState equipment template cannot be negative (playerId={playerId}, slot={slot}).");
                }

                // The stored slot byte is only range-checked: each entry's EquipmentSlot comes
                // from its position in the list, which mirrors the writer emitting the position.
                if (slotIndex >= 9)
                {
                    throw new InvalidDataException(
                        $"PlayerUiState equipment slot index is out of range (playerId={playerId}, slot={slotIndex}).");
                }

                var equipSlot = (EquipmentSlot)slot;
                // A template id of 0 produces EquippedItem.EmptySlot for that position.
                equipment[slot] = templateId > 0
                    ? new EquippedItem(templateId, equipSlot)
                    : EquippedItem.EmptySlot(equipSlot);
            }

            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"skillCount[{i}]");
            var skillCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Hotbar, level and cooldown values are taken as read, with no range check.
            if (skillCount != 5)
            {
                throw new InvalidDataException(
                    $"PlayerUiState skill count must be 5 (playerId={playerId}).");
            }

            var skillHotbar = new int[skillCount];
            var skillLevels = new int[skillCount];
            var skillCooldowns = new int[skillCount];
            for (var slot = 0; slot < skillCount; slot++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, 12, $"skillSlot[{i}:{slot}]");
                skillHotbar[slot] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                skillLevels[slot] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                skillCooldowns[slot] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
            }

            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"activeAuraSkillId[{i}]");
            var activeAuraSkillId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            if (activeAuraSkillId < 0)
            {
                throw new InvalidDataException(
                    $"PlayerUiState active aura skill id cannot be negative (playerId={playerId}).");
            }

            // Six bytes: a 4-byte lock tick count, then the HUD hint byte and the refill flag
            // byte.
            ProtocolBinaryIO.EnsureRemaining(data, offset, 6, $"focusState[{i}]");
            var focusLockTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            if (focusLockTicks < 0)
            {
                throw new InvalidDataException(
                    $"PlayerUiState focus lock ticks cannot be negative (playerId={playerId}).");
            }

            var focusHint = data[offset++];
            // Any nonzero byte counts as true; the writer only ever emits 0 or 1.
            var focusRefill = data[offset++] != 0;

            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"skillProgressCount[{i}]");
            var progressCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // The count is checked against the cap before the array is allocated.
            if (progressCount is < 0 or > MaxSkillProgressEntries)
            {
                throw new InvalidDataException(
                    $"PlayerUiState skill progress count is out of range (playerId={playerId}).");
            }

            var skillProgress = new SkillProgressSnapshot[progressCount];
            var previousProgressSkillId = 0;
            for (var slot = 0; slot < progressCount; slot++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, 7, $"skillProgress[{i}:{slot}]");
                var skillId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                var rank = data[offset++];
                var masteryPoints = data[offset++];
                var unlocked = data[offset++] != 0;
                // A strictly increasing id rejects duplicates, unsorted entries and, since the
                // previous id starts at 0, non-positive ids. Rank and mastery are bytes, so only
                // their upper bounds need checking.
                if (skillId <= previousProgressSkillId ||
                    rank > 4 ||
                    masteryPoints > 100 ||
                    (rank == 0 && (masteryPoints != 0 || unlocked)))
                {
                    throw new InvalidDataException(
                        $"PlayerUiState skill progress entry is invalid or unsorted (playerId={playerId}, entry={slot}).");
                }

                skillProgress[slot] = new SkillProgressSnapshot(skillId, rank, masteryPoints, unlocked);
                previousProgressSkillId = skillId;
            }

            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"passiveSlotCount[{i}]");
            var passiveSlotCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Exactly two slots are required, because the writer always pads to that count.
            if (passiveSlotCount != PassiveSlotCount)
            {
                throw new InvalidDataException(
                    $"PlayerUiState passive slot count must be {PassiveSlotCount} (playerId={playerId}).");
            }

            var passiveSlots = new PassiveSkillSlotSnapshot[PassiveSlotCount];
            for (var slot = 0; slot < PassiveSlotCount; slot++)
            {
                // Twenty-one bytes per slot: a 4-byte id, a 1-byte rank and four 4-byte counters.
                ProtocolBinaryIO.EnsureRemaining(data, offset, 21, $"passiveSlot[{i}:{slot}]");
                var skillId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                var passiveRank = data[offset++];
                var triggerCounter = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                var internalCooldown = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                var armedTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                var flashTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                if (skillId < 0 ||
                    passiveRank > 4 ||
                    triggerCounter < 0 ||
                    internalCooldown < 0 ||
                    armedTicks < 0 ||
                    flashTick < 0)
                {
                    throw new InvalidDataException(
                        $"PlayerUiState passive slot contains an out-of-range value (playerId={playerId}, slot={slot}).");
                }

                // Same duplicate rule as the writer: only nonzero ids must be unique, and each is
                // compared against the slots already decoded.
                if (skillId > 0)
                {
                    for (var duplicate = 0; duplicate < slot; duplicate++)
                    {
                        if (passiveSlots[duplicate].SkillId == skillId)
                        {
                            throw new InvalidDataException(
                                $"PlayerUiState passive slots contain a duplicate skill (playerId={playerId}).");
                        }
                    }
                }

                passiveSlots[slot] = new PassiveSkillSlotSnapshot(
                    skillId, passiveRank, triggerCounter, internalCooldown, armedTicks, flashTick);
            }

            ProtocolBinaryIO.EnsureRemaining(data, offset, 12, $"learningStats[{i}]");
            var learnedAttack = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var learnedDefense = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var learnedMagicPower = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Non-finite values are rejected here just as the writer refuses to emit them.
            if (!float.IsFinite(learnedAttack) ||
                !float.IsFinite(learnedDefense) ||
                !float.IsFinite(learnedMagicPower))
            {
                throw new InvalidDataException($"PlayerUiState learning stats must be finite (playerId={playerId}).");
            }

            players[i] = new PlayerUiStatePlayerSnapshot(
                playerId,
                classId,
                level,
                experience,
                expToNext,
                skillPoints,
                mana,
                maxMana,
                energy,
                maxEnergy,
                stamina,
                maxStamina,
                inventory,
                equipment,
                skillHotbar,
                skillLevels,
                skillCooldowns,
                activeAuraSkillId,
                focusLockTicks,
                focusHint,
                focusRefill,
                skillProgress,
                passiveSlots,
                new SkillLearningStatsSnapshot(learnedAttack, learnedDefense, learnedMagicPower));
        }

        // An exact length match means that any extra bytes, or a layout mismatch that leaves bytes
        // over, fails the whole payload.
        if (offset != data.Length)
        {
            throw new InvalidDataException("PlayerUiState payload has trailing bytes.");
        }

        return new PlayerUiStateSnapshot(players);
    }
}
