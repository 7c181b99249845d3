/*
 * Value type that pairs an item template id with an equipment slot, where id 0 means the slot
 * holds nothing; equality compares both fields.
 */
namespace BrileTec.Shared.UI;

public readonly struct EquippedItem
{
    /// <summary>
    /// 아무 장비도 장착되지 않은 상태를 나타낸다.
    /// </summary>
    public static readonly EquippedItem Empty = new(0, EquipmentSlot.Weapon);

    public readonly int ItemTemplateId;
    public readonly EquipmentSlot Slot;

    /// <summary>
    /// Emptiness checks only the id, so EmptySlot of any slot reports IsEmpty, yet it equals Empty
    /// only when that slot is Weapon.
    /// </summary>
    public bool IsEmpty => ItemTemplateId == 0;

    public EquippedItem(int itemTemplateId, EquipmentSlot slot)
    {
        ItemTemplateId = itemTemplateId;
        Slot = slot;
    }

    /// <summary>팩토리 메서드 – 명시적 의도를 담아 생성한다.</summary>
    public static EquippedItem Create(int itemTemplateId, EquipmentSlot slot) => new(itemTemplateId, slot);

    /// <summary>지정된 슬롯이 비어 있음을 나타내는 인스턴스를 반환한다.</summary>
    public static EquippedItem EmptySlot(EquipmentSlot slot) => new(0, slot);

    public override string ToString() => IsEmpty ? $"{Slot}: Empty" : $"{Slot}: Item#{ItemTemplateId}";

    public bool Equals(EquippedItem other) => ItemTemplateId == other.ItemTemplateId && Slot == other.Slot;

    public override bool Equals(object? obj) => obj is EquippedItem other && Equals(other);

    /// <summary>
    /// Hashes the same two fields that Equals compares, so equal values always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ItemTemplateId, Slot);

    public static bool operator ==(EquippedItem left, EquippedItem right) => left.Equals(right);
    public static bool operator !=(EquippedItem left, EquippedItem right) => !left.Equals(right);
}
