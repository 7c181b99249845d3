/*
 * Ordered player input that wraps a squad command payload; tick, player id and command id, which
 * defaults to zero, go to the base.
 */
using BrileTec.Shared.Commands;

namespace BrileTec.Simulation.Input
{
    public sealed class PlayerSquadInputCommand : PlayerOrderedInputCommand
    {
        public PlayerSquadCommand Payload { get; }

        public PlayerSquadInputCommand(
            int tick,
            int playerId,
            PlayerSquadCommand payload,
            int commandId = 0)
            : base(tick, playerId, commandId)
        {
            Payload = payload;
        }
    }
}
