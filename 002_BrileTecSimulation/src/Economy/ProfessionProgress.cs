/*
 * Immutable snapshot of a character's profession level and experience, with the tick it was last
 * updated.
 */
namespace BrileTec.Simulation.Economy;

public readonly record struct ProfessionProgress(int CharacterId, ProfessionType Profession, int Level, int Experience, int LastUpdatedTick);

public enum ProfessionType : byte
{
    Alchemy = 0,
    Cooking = 1,
    Carpentry = 2,
    Tailoring = 3,
    Engineering = 4
}
