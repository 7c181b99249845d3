/*
 * Lets a spawned player who already has a class set a character appearance. The handler unpacks
 * the packed value and stores it, or sends an AppearanceRejected notice. Sending the same
 * appearance again is accepted, but replacing one that is already set is refused.
 */
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Shared.Events;
using BrileTec.Shared.Identity;

namespace BrileTec.Simulation.Input;

public sealed class SetAppearanceInputCommand : PlayerOrderedInputCommand
{
    public SetAppearanceInputCommand(int tick, int playerId, long appearancePacked, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        AppearancePacked = appearancePacked;
    }

    public long AppearancePacked { get; }
}

internal sealed class SetAppearanceInputCommandHandler : ISimulationCommandHandler<SetAppearanceInputCommand>
{
    public void Apply(SetAppearanceInputCommand command, SimulationCommandContext context)
    {
        PlayerState? player = context.Context.GetPlayerIfExists(command.PlayerId);
        // Rejects a player who is missing or unspawned or has no class, a value that fails to
        // unpack or unpacks as unset, and any value that differs from an appearance already set.
        if (player is not { IsSpawned: true }
            || string.IsNullOrEmpty(player.Progression.ClassId)
            || !CharacterAppearancePolicy.TryUnpack(command.AppearancePacked, out CharacterAppearance appearance)
            || !appearance.IsSet
            || (player.Appearance.IsSet && player.Appearance != appearance))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.AppearanceRejected, "classSelect.appearance.rejected", GameMessageType.Info);
            return;
        }

        player.Appearance = appearance;
    }
}
