using BrileTec.Shared.Transfers;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Core;

/// <summary>
/// Re-resolves the binding registered by the exact inbound transition.
/// </summary>
public interface IPortableCombatImportAuthority
{
    /// <summary>
    /// Reports whether the binding is still the one registered for its transition.
    /// </summary>
    bool IsCurrent(PortableCombatImportBinding binding);
    /// <summary>
    /// Returns false when the binding cannot be resolved for the profile. Vitals are only
    /// meaningful on true.
    /// </summary>
    bool TryResolve(
        PortableCombatImportBinding binding,
        PortableCombatProfile profile,
        out PortableCombatImportVitals vitals);
}

/// <summary>
/// Durable recorded-admission interface implemented by the simulation.
/// </summary>
public interface IPortableCombatRecordedImportAuthority : IPortableCombatImportAuthority
{
    /// <summary>
    /// Consumes the precommit evidence for this binding and the exact command, and reports whether
    /// it was accepted.
    /// </summary>
    bool TryConsumePrecommit(
        PortableCombatJournalPrecommit evidence,
        PortableCombatImportBinding binding,
        ICommand exactCommand);
    /// <summary>
    /// Checks the evidence and binding without consuming anything.
    /// </summary>
    bool IsPrecommitCurrent(
        PortableCombatJournalPrecommit evidence,
        PortableCombatImportBinding binding);
}
