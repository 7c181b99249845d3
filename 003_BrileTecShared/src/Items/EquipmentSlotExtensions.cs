using BrileTec.Shared.UI;

namespace BrileTec.Shared.Items;

/// <summary>Maps a single UI equipment slot to its bit in <see cref="EquipmentSlotMask"/>.</summary>
public static class EquipmentSlotExtensions
{
    /// <summary>Slot n is bit n (Weapon is 1, Device is 256); a value outside the mask gives None.</summary>
    public static EquipmentSlotMask ToMask(this EquipmentSlot slot) =>
        (int)slot is >= 0 and <= 8 ? (EquipmentSlotMask)(1 << (int)slot) : EquipmentSlotMask.None;
}
