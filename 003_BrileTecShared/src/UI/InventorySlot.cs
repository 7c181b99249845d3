/*
 * Immutable value for one inventory slot: an item template id plus a quantity, where template id 0
 * means empty whatever the quantity. Modifiers return new copies instead of changing the slot.
 */
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.UI
{
    public readonly struct InventorySlot
    {
        public static readonly InventorySlot Empty = new InventorySlot(0, 0);

        public readonly int ItemTemplateId;
        public readonly int Quantity;

        /// <summary>
        /// Only the template id is checked, so a quantity of zero with a nonzero id still counts as
        /// occupied.
        /// </summary>
        public bool IsEmpty => ItemTemplateId == 0;

        public InventorySlot(int itemTemplateId, int quantity = 1)
        {
            ItemTemplateId = itemTemplateId;
            Quantity = quantity;
        }

        public static InventorySlot Create(int itemTemplateId, int quantity = 1)
        {
            return new InventorySlot(itemTemplateId, quantity);
        }

        public InventorySlot WithQuantity(int quantity)
        {
            return new InventorySlot(ItemTemplateId, quantity);
        }

        public InventorySlot AddQuantity(int amount)
        {
            // Keeps the template id, so adding to Empty yields a slot that is still empty but has
            // a nonzero quantity.
            return new InventorySlot(ItemTemplateId, Quantity + amount);
        }

        public override string ToString()
        {
            return IsEmpty ? "Empty" : $"Item#{ItemTemplateId} x{Quantity}";
        }

        /// <summary>
        /// Both fields are compared, so Empty and new InventorySlot(0, 5) are unequal even though
        /// both report IsEmpty.
        /// </summary>
        public bool Equals(InventorySlot other) => ItemTemplateId == other.ItemTemplateId && Quantity == other.Quantity;
        public override bool Equals(object? obj) => obj is InventorySlot other && Equals(other);
        public override int GetHashCode() => System.HashCode.Combine(ItemTemplateId, Quantity);
        public static bool operator ==(InventorySlot left, InventorySlot right) => left.Equals(right);
        public static bool operator !=(InventorySlot left, InventorySlot right) => !left.Equals(right);
    }
}
