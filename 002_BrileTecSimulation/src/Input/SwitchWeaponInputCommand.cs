/*
 * Asks to switch weapons for the issuing player, naming the equipment slot preferred for the
 * switch.
 */
using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Input;

public sealed class SwitchWeaponInputCommand : PlayerOrderedInputCommand
{
    public EquipmentSlot PreferredSlot { get; }

    public SwitchWeaponInputCommand(int tick, int playerId, EquipmentSlot preferredSlot, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        PreferredSlot = preferredSlot;
    }
}
