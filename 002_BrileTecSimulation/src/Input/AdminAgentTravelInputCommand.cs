/*
 * Moves a staff member to where a resident or AI agent currently stands and reports the result as
 * a system chat message. Apply checks privilege first. It prefers a spawned, living player whose
 * ResidentKey matches over an agent, and it moves to an agent only when that agent is out of
 * battle (BattleId 0). The code returned by the teleport becomes the message text.
 */
using System.Linq;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Systems;
using GameAgent.Abstractions;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Staff-only teleport to a persistent AI resident's current arena position; the feedback
/// names what happened, using conversation metadata the client localises.
/// </summary>
public sealed record AdminAgentTravelInputCommand(int Tick, int PlayerId, string AgentKey, string MessageId) : ICommand
{
    public void Apply(SimulationContext context, TeleportSystem teleport, ChatSystem chat)
    {
        // This fallback code is kept when no target matches, when teleport is null, or when
        // TravelNearAgent returns null.
        string code = "agentTravel.unavailable";
        PlayerState? operator_ = context.GetPlayerIfExists(PlayerId);
        // Host operators pass whatever their role; anyone else needs StaffRole 2 or higher. A
        // player who does not exist lands in the denied branch.
        if (operator_ is not null && (operator_.IsHostOperator || operator_.StaffRole >= 2))
        {
            PlayerState? resident = context.GetAllPlayers().FirstOrDefault(p => p.ResidentKey == AgentKey && p.IsAlive && p.IsSpawned);
            AIAgentState? agent = context.GetAllAgents().FirstOrDefault(a => a.AgentKey == AgentKey && a.IsAlive && a.IsSpawned);
            if (resident is not null)
            {
                code = teleport?.TravelNearAgent(PlayerId, resident.ArenaIndex, resident.X, resident.Y) ?? code;
            }
            else if (agent is not null && agent.BattleId == 0)
            {
                // For agents, Z is passed where players pass Y as the second coordinate.
                code = teleport?.TravelNearAgent(PlayerId, agent.ArenaIndex, agent.X, agent.Z) ?? code;
            }
        }
        else
        {
            code = "agentTravel.denied";
        }

        // The message goes to PlayerId in the operator's arena, or arena 0 if no operator exists;
        // only agentTravel.arrived is marked Completed, and every other code is Refused.
        chat?.EmitServerPayload(new ChatMessagePayload(
            0, "", code, ChatChannel.System, operator_?.ArenaIndex ?? 0,
            new ConversationMetadata
            {
                Kind = ConversationMessageKind.SystemCode,
                MessageId = MessageId,
                Disposition = code == "agentTravel.arrived" ? ConversationDisposition.Completed : ConversationDisposition.Refused,
            }, PlayerId));
    }
}
