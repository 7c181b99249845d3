namespace BrileTec.Simulation.WorldLab;

/// <summary>What last changed a WorldLab resident's state; counted per kind by the lab.</summary>
public enum WorldLabTransitionKind
{
    CommandCompleted,
    CommandInterrupted,
    Defeated,
    ObservedEffect,
    RecoveryConsumed,
    RecoveryHealed,
}
