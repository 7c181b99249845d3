namespace BrileTec.Simulation.Systems;

/// <summary>
/// One gate's state: whether it currently stands open and how many seconds of its open window remain.
/// </summary>
/// <param name="GateId">Stable gate id, see <see cref="ProgressionGateDefinition.GateId"/>.</param>
/// <param name="IsOpen">True while the gate is open.</param>
/// <param name="RemainingOpenSeconds">Remaining open window in whole seconds.</param>
public readonly record struct ProgressionGateStateEntry(
    byte GateId,
    bool IsOpen,
    ushort RemainingOpenSeconds);
