/*
 * Packs an entity kind into the top two bits of an int and a positive payload into the low 30
 * bits. Towers use kind bits 10 and dressings use 01, so both share one id space with plain ids.
 * Encoding rejects payloads outside 1..0x3FFFFFFF, and decoding checks the kind bits and succeeds
 * only when the payload is nonzero.
 */
using System;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Runtime domain decoded from stable entity IDs carried across simulation
/// events and authoritative snapshots.
/// </summary>
public static class SimulationEntityId
{
    private const int KindMask = unchecked((int)0xC0000000);
    private const int TowerKind = unchecked((int)0x80000000);
    private const int DressingKind = unchecked((int)0x40000000);
    private const int PayloadMask = 0x3FFFFFFF;

    public static int EncodeTower(int towerId)
    {
        if (towerId <= 0 || towerId > PayloadMask)
        {
            throw new ArgumentOutOfRangeException(nameof(towerId));
        }

        // For example, EncodeTower(5) gives 0x80000005, which is negative as an int.
        return TowerKind | towerId;
    }

    public static bool TryDecodeTower(int entityId, out int towerId)
    {
        if ((entityId & KindMask) == TowerKind)
        {
            towerId = entityId & PayloadMask;
            // An id with tower bits but a zero payload, such as int.MinValue, is rejected here.
            return towerId > 0;
        }

        towerId = 0;
        return false;
    }

    public static int EncodeDressing(int dressingIndex)
    {
        if (dressingIndex <= 0 || dressingIndex > PayloadMask)
        {
            throw new ArgumentOutOfRangeException(nameof(dressingIndex));
        }

        return DressingKind | dressingIndex;
    }

    public static bool TryDecodeDressing(int entityId, out int dressingIndex)
    {
        if ((entityId & KindMask) == DressingKind)
        {
            dressingIndex = entityId & PayloadMask;
            // Same rule as for towers: the bits 0x40000000 on their own decode as a failure.
            return dressingIndex > 0;
        }

        dressingIndex = 0;
        return false;
    }
}
