using BrileTec.Shared.GameData;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Player input: a bounded rider/modifier request composed with an already queued or chained
/// basic attack. It selects only the next primary attack's style.
/// </summary>
public sealed class MeleeAttackModifierCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public AttackModifierId Modifier { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    /// <summary>
    /// The modifier only affects the style of the next primary attack, so sending it with no attack
    /// queued or chained has nothing to apply to.
    /// </summary>
    public MeleeAttackModifierCommand(int tick, int playerId, AttackModifierId modifier, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        Modifier = modifier;
        CommandId = commandId;
    }
}
