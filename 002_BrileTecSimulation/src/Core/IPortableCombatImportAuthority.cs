/*
 * Reports whether a portable combat import binding is current, and tries to resolve vitals for a
 * binding and profile.
 */
using BrileTec.Shared.Transfers;

namespace BrileTec.Simulation.Core
{
    public interface IPortableCombatImportAuthority
    {
        bool IsCurrent(PortableCombatImportBinding binding);
        bool TryResolve(PortableCombatImportBinding binding, PortableCombatProfile profile, out PortableCombatImportVitals vitals);
    }
}
