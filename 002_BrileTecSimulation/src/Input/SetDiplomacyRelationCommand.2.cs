/*
 * Sets or clears the diplomatic relation between two teams in the simulation's diplomacy matrix,
 * at the tick the command runs. The handler calls ClearRelation when Clear is true and SetRelation
 * otherwise, and it discards the returned value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Numerics;
using System.Runtime.CompilerServices;
using BrileTec.Shared.Diplomacy;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Input;

public sealed class SetDiplomacyRelationCommand : IOrderedCommand
{
    public int Tick { get; }
    /// <summary>
    /// Packs both teams into one source id as (TeamA &lt;&lt; 8) | TeamB, so TeamA 2 and TeamB 3
    /// give 515.
    /// </summary>
    public int SourceEntityId => (int)TeamA << 8 | (int)TeamB;
    public DiplomacyTeam TeamA { get; }
    public DiplomacyTeam TeamB { get; }
    public DiplomacyRelation Relation { get; }
    public bool Clear { get; }
    public int CommandId { get; }

    public SetDiplomacyRelationCommand(int tick, DiplomacyTeam teamA, DiplomacyTeam teamB, DiplomacyRelation relation, bool clear = false, int commandId = 0)
    {
        Tick = tick;
        TeamA = teamA;
        TeamB = teamB;
        Relation = relation;
        Clear = clear;
        CommandId = commandId;
    }
}

internal sealed class SetDiplomacyRelationCommandHandler : ISimulationCommandHandler<SetDiplomacyRelationCommand>
{
    public void Apply(SetDiplomacyRelationCommand command, SimulationCommandContext context)
    {
        DiplomacyMatrix matrix = context.Context.Diplomacy;
        // Relation is ignored when clearing; the context's current tick, not the command's Tick,
        // is passed to the matrix.
        _ = command.Clear
            ? matrix.ClearRelation(command.TeamA, command.TeamB, context.CurrentTick)
            : matrix.SetRelation(command.TeamA, command.TeamB, command.Relation, context.CurrentTick);
    }
}
