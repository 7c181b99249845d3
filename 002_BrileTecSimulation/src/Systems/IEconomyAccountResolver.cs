/*
 * Debits, credits and existence checks on economy accounts, each reporting its result as a bool.
 */
namespace BrileTec.Simulation.Systems
{
    public interface IEconomyAccountResolver
    {
        bool TryDebit(EconomyAccountRef account, int amount);
        bool TryCredit(EconomyAccountRef account, int amount);
        bool AccountExists(EconomyAccountRef account);
    }
}
