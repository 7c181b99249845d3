using System;
using BrileTec.Shared.Diplomacy;

namespace BrileTec.Simulation.Diplomacy;

/// <summary>
/// Game-Master diplomacy overrides layered over the declared <see cref="DiplomacyRelations"/>,
/// stored in a flat symmetric byte matrix indexed by team pair.
/// </summary>
public sealed partial class DiplomacyMatrix
{
    private const int TeamCount = 6;
    private const int MonsterOrdinal = 5;

    // Stored relation per ordered team pair: 0 = inherit the declared relation,
    // otherwise (stored - 1) is a forced DiplomacyRelation. Symmetric writes keep the two
    // mirrored cells equal.
    private readonly byte[] _overrides = new byte[TeamCount * TeamCount];

    /// <summary>Number of overridden team pairs.</summary>
    public int OverrideCount { get; private set; }

    /// <summary>
    /// Simulation tick of the last applied override change, or -1 when none was applied.
    /// </summary>
    public int LastAppliedTick { get; private set; } = -1;

    public DiplomacyRelation Relate(DiplomacyTeam a, DiplomacyTeam b)
    {
        return TryGetOverride(a, b, out DiplomacyRelation forced)
            ? forced
            : DiplomacyRelations.Relate(a, b);
    }

    /// <summary>
    /// Forces <paramref name="relation"/> between two teams (symmetric), returning false
    /// when both are the same team, either is the monster team, or the value is undefined.
    /// </summary>
    public bool SetRelation(DiplomacyTeam a, DiplomacyTeam b, DiplomacyRelation relation, int tick)
    {
        if (!IsOverridable(a, b) || !Enum.IsDefined(relation))
        {
            return false;
        }

        // Stored as relation plus one so that 0 stays free to mean inherit; e.g. the relation with
        // value 2 is stored as 3.
        byte stored = (byte)((int)relation + 1);
        WriteSymmetric(a, b, stored);
        LastAppliedTick = tick;
        return true;
    }

    public bool ClearRelation(DiplomacyTeam a, DiplomacyTeam b, int tick)
    {
        // Clearing a pair that has no override returns false and leaves LastAppliedTick unchanged.
        if (!IsOverridable(a, b) || _overrides[Index(a, b)] == 0)
        {
            return false;
        }

        WriteSymmetric(a, b, 0);
        LastAppliedTick = tick;
        return true;
    }

    public void Clear()
    {
        Array.Clear(_overrides);
        OverrideCount = 0;
        LastAppliedTick = -1;
    }

    private void WriteSymmetric(DiplomacyTeam a, DiplomacyTeam b, byte stored)
    {
        int forward = Index(a, b);
        int reverse = Index(b, a);
        // Only the forward cell is read, relying on symmetric writes keeping both cells equal so
        // OverrideCount counts pairs, not cells.
        bool wasOverridden = _overrides[forward] != 0;
        _overrides[forward] = stored;
        _overrides[reverse] = stored;

        // Overwriting an existing override with a different relation leaves the count unchanged.
        if (stored != 0 && !wasOverridden)
        {
            OverrideCount++;
        }
        else if (stored == 0 && wasOverridden)
        {
            OverrideCount--;
        }
    }

    private static bool IsOverridable(DiplomacyTeam a, DiplomacyTeam b)
    {
        // Self-pairs and any monster pair are never writable, so their cells stay 0 and always
        // inherit.
        return a != b
               && a != DiplomacyTeam.Monster
               && b != DiplomacyTeam.Monster;
    }

    private static int Index(DiplomacyTeam a, DiplomacyTeam b)
    {
        return Ordinal(a) * TeamCount + Ordinal(b);
    }

    // Maps team values to contiguous matrix ordinals; the monster team takes the last slot.
    private static int Ordinal(DiplomacyTeam team)
    {
        return team switch
        {
            DiplomacyTeam.Kanokilo => 0,
            DiplomacyTeam.Azulian => 1,
            DiplomacyTeam.Volruda => 2,
            DiplomacyTeam.Jevil => 3,
            DiplomacyTeam.Ffa => 4,
            DiplomacyTeam.Monster => MonsterOrdinal,
            _ => 0
        };
    }
}
