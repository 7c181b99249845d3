/*
 * Derives four fixed personality traits for an actor from its id alone, by hashing the id with a
 * different salt per trait. The same actor id always yields the same four values, with no state
 * stored between calls.
 */
namespace BrileTec.Shared.AI;

public readonly record struct CombatPersonality(float Courage, float Loyalty, float Caution, float Aggression)
{
    public static CombatPersonality ForActor(int actorId)
    {
        return new CombatPersonality(
            Value(actorId, 1),
            Value(actorId, 2),
            Value(actorId, 3),
            Value(actorId, 4));
    }

    private static float Value(int actorId, uint salt)
    {
        uint value = unchecked((uint)actorId * 0x9E3779B1U + salt * 0x85EBCA77U);
        value ^= value >> 16;
        value *= 0xC2B2AE3DU;
        value ^= value >> 13;
        // Keeps only the low 16 bits and maps them linearly onto 0.85 to 1.15, so 0 gives 0.85 and
        // 65535 gives 1.15.
        return 0.85f + (value & 0xffffU) * (0.3f / 65535f);
    }
}
