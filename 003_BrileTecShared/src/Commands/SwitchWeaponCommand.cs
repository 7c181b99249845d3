/*
 * Requests a weapon switch for an entity, naming the preferred equipment slot; the slot enum
 * travels as an Int32 after the entity id.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>下行：切换武器（选 Weapon 槽或 OffHand 槽）。</summary>
public struct SwitchWeaponCommand : IGameCommand
{
    /// <summary>
    /// Omitting the slot argument sends EquipmentSlot.Weapon.
    /// </summary>
    public SwitchWeaponCommand(int entityId, UI.EquipmentSlot preferredSlot = UI.EquipmentSlot.Weapon)
    {
        EntityId = entityId;
        PreferredSlot = preferredSlot;
    }

    public int EntityId { get; private set; }
    public UI.EquipmentSlot PreferredSlot { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, (int)PreferredSlot);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // Any Int32 becomes an EquipmentSlot by cast, so values outside the enum pass through
        // unchanged.
        PreferredSlot = (UI.EquipmentSlot)DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    public int GetSerializedSize() => 8;
}
