using System.Numerics;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Per-entity control-mode override: the owning session, the control
/// mode, an optional destination (<see cref="DestX"/>, <see cref="DestZ"/>),
/// an optional target entity and the tick at which the override expires.
/// </summary>
public readonly record struct AgentControlOverride(
    string OwnerSessionId,
    AgentControlMode Mode,
    float DestX,
    float DestZ,
    int TargetEntityId,
    int ExpiresAtTick);
