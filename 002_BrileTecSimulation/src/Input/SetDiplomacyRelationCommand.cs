/*
 * Defines an ordered command that either sets or clears the diplomatic relation between two teams.
 * Its handler applies it through the simulation's diplomacy service.
 */
using BrileTec.Shared.Diplomacy;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Sets the relation between two diplomacy teams, or clears it when <see cref="Clear"/> is set.
/// </summary>
public sealed class SetDiplomacyRelationCommand : IOrderedCommand
{
    /// <inheritdoc />
    public int Tick { get; }
    public DiplomacyTeam TeamA { get; }
    public DiplomacyTeam TeamB { get; }
    public DiplomacyRelation Relation { get; }
    public bool Clear { get; }
    /// <inheritdoc />
    public int CommandId { get; }
    /// <summary>
    /// TeamA is shifted into the bits above the low 8 and TeamB fills the low 8. For example, teams
    /// 2 and 5 give (2 &lt;&lt; 8) | 5 = 517. The pair (5, 2) gives 1282, so order matters.
    /// </summary>
    public int SourceEntityId => ((int)TeamA << 8) | (int)TeamB;

    public SetDiplomacyRelationCommand(int tick, DiplomacyTeam teamA, DiplomacyTeam teamB,
        DiplomacyRelation relation, bool clear = false, int commandId = 0)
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
        var diplomacy = context.Context.Diplomacy;
        // Clear takes priority and Relation is ignored when clearing. Both branches stamp the
        // handler's current tick rather than command.Tick, and the service's return value is
        // discarded.
        _ = command.Clear
            ? diplomacy.ClearRelation(command.TeamA, command.TeamB, context.CurrentTick)
            : diplomacy.SetRelation(command.TeamA, command.TeamB, command.Relation, context.CurrentTick);
    }
}
