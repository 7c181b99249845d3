/*
 * Records a player placing a build piece in an arena at a given tick.
 */
namespace BrileTec.Shared.Events;

public readonly record struct BuildPiecePlacedEvent(
    int PlayerId,
    int BuildPieceTemplateId,
    int ArenaIndex,
    int Tick
) : ISimulationEvent;
