using System.Numerics;

namespace BrileTec.Shared.AI;

/// <summary>The empty-safe playstyle vector used by the combat arbiter.</summary>
public readonly record struct CombatPersonality(
    float Courage,
    float Loyalty,
    float Caution,
    float Aggression)
{
    /// <summary>
    /// Deterministic: the same actor id always yields the same four traits, and each trait uses its
    /// own salt (1 to 4) so the traits differ from each other.
    /// </summary>
    public static CombatPersonality ForActor(int actorId) =>
        new(Value(actorId, 1), Value(actorId, 2), Value(actorId, 3), Value(actorId, 4));

    /// <summary>SplitMix32-style mixing makes twin characters diverge immediately.</summary>
    private static float Value(int actorId, uint salt)
    {
        // unchecked lets the multiply wrap, and negative actor ids are reinterpreted as uint
        // rather than rejected.
        uint value = unchecked((uint)actorId * 0x9E3779B1u + salt * 0x85EBCA77u);
        value ^= value >> 16;
        value *= 0xC2B2AE3Du;
        value ^= value >> 13;
        // The low 16 bits give 0..65535, and 65535 * 4.577707e-6 is about 0.3, so every trait lies
        // in roughly 0.85..1.15.
        return 0.85f + (value & 0xFFFFu) * 4.577707e-6f;
    }
}

/// <summary>Freshness and ownership labels travel with a proposal and are revalidated on application.</summary>
public readonly record struct CombatProposalStamp(
    int BattleId,
    int ActorId,
    int ControlOwnerId,
    int OrderRevision,
    int ObservationTick,
    int ExpiresAtTick)
{
    /// <summary>A proposal is valid only at the exact order and ownership revision it observed.</summary>
    public bool CanApply(int battleId, int actorId, int ownerId, int orderRevision, int currentTick) =>
        BattleId == battleId &&
        ActorId == actorId &&
        ControlOwnerId == ownerId &&
        OrderRevision == orderRevision &&
        ObservationTick >= 0 &&
        ObservationTick <= currentTick &&
        currentTick < ExpiresAtTick &&
        (long)ExpiresAtTick - ObservationTick <= 250;
}
