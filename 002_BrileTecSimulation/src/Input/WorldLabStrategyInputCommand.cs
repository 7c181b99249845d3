using BrileTec.Simulation.WorldLab;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Deterministic server command that carries the sampled strategy decision for
/// one clan at one world boundary.
/// </summary>
/// <param name="BoundaryTick">The world boundary this strategy answers.</param>
/// <param name="ClanId">The clan being governed.</param>
/// <param name="Priority">The sampled strategic priority.</param>
/// <param name="Reason">The trigger the review was sampled for.</param>
/// <param name="ModelAssisted">Whether a local model shaped the choice.</param>
public sealed record WorldLabStrategyInputCommand(
    int Tick,
    int BoundaryTick,
    int ClanId,
    WorldLabPriority Priority,
    string Reason,
    bool ModelAssisted = false)
    : IOrderedCommand
{
    /// <summary>
    /// Source entity 0 marks a server-issued command rather than a player's.
    /// </summary>
    public int SourceEntityId => 0;

    /// <summary>
    /// The clan id acts as the command id, so within one tick each clan has a distinct id for
    /// ordering.
    /// </summary>
    public int CommandId => ClanId;
}
