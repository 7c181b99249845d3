/*
 * Extends the import authority with journal precommit evidence. One method checks that the
 * evidence is still current for a binding; another consumes it against the exact command.
 */
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Core
{
    public interface IPortableCombatRecordedImportAuthority : IPortableCombatImportAuthority
    {
        bool TryConsumePrecommit(PortableCombatJournalPrecommit evidence, PortableCombatImportBinding binding, ICommand exactCommand);
        bool IsPrecommitCurrent(PortableCombatJournalPrecommit evidence, PortableCombatImportBinding binding);
    }
}
