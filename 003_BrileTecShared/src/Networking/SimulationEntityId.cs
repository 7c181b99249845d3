/*
 * Packs tower and dressing ids into one int: the top two bits give the kind (10 for towers, 01 for
 * dressing) and the low 30 bits give the id, which must lie in 1 to 0x3FFFFFFF.
 */
using System;

namespace BrileTec.Shared.Networking;

public static class SimulationEntityId
{
    private const int KindMask = unchecked((int)0xC0000000);
    private const int TowerKind = unchecked((int)0x80000000);
    private const int DressingKind = 0x40000000;
    private const int PayloadMask = 0x3FFFFFFF;

    public static int EncodeTower(int towerId)
    {
        if (towerId <= 0 || towerId > PayloadMask)
            throw new ArgumentOutOfRangeException(nameof(towerId));
        // For example, towerId 5 encodes as 0x80000005, a negative int, which TryDecodeTower maps
        // back to 5.
        return TowerKind | towerId;
    }

    public static bool TryDecodeTower(int entityId, out int towerId)
    {
        // Kinds 00 and 11 match neither decoder and yield 0 with false.
        if ((entityId & KindMask) == TowerKind)
        {
            towerId = entityId & PayloadMask;
            return towerId > 0;
        }

        towerId = 0;
        return false;
    }

    public static int EncodeDressing(int dressingIndex)
    {
        if (dressingIndex <= 0 || dressingIndex > PayloadMask)
            throw new ArgumentOutOfRangeException(nameof(dressingIndex));
        return DressingKind | dressingIndex;
    }

    public static bool TryDecodeDressing(int entityId, out int dressingIndex)
    {
        if ((entityId & KindMask) == DressingKind)
        {
            dressingIndex = entityId & PayloadMask;
            return dressingIndex > 0;
        }

        dressingIndex = 0;
        return false;
    }
}
