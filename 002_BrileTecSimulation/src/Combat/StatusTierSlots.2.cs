/*
 * Holds eight byte-sized tiers as separate fields of a value type, one per status-effect slot, so
 * copies and comparisons work by value. TierOf pairs the tiers with the effect component's slots
 * by index.
 */
using CombatCore.Status;

namespace BrileTec.Simulation.Combat;

public struct StatusTierSlots : IEquatable<StatusTierSlots>
{
    private byte _tier0, _tier1, _tier2, _tier3, _tier4, _tier5, _tier6, _tier7;

    public static StatusTierSlots Empty => default;
    /// <summary>
    /// Empty means every tier is zero, the same as default.
    /// </summary>
    public readonly bool IsEmpty =>
        (_tier0 | _tier1 | _tier2 | _tier3 | _tier4 | _tier5 | _tier6 | _tier7) == 0;

    /// <summary>
    /// Get and Set both throw IndexOutOfRangeException for indexes outside 0 to 7.
    /// </summary>
    public readonly byte Get(int index) => index switch
    {
        0 => _tier0, 1 => _tier1, 2 => _tier2, 3 => _tier3,
        4 => _tier4, 5 => _tier5, 6 => _tier6, 7 => _tier7,
        _ => throw new IndexOutOfRangeException($"Status tier index {index} out of range [0-7]"),
    };

    public void Set(int index, byte tier)
    {
        switch (index)
        {
            case 0: _tier0 = tier; break;
            case 1: _tier1 = tier; break;
            case 2: _tier2 = tier; break;
            case 3: _tier3 = tier; break;
            case 4: _tier4 = tier; break;
            case 5: _tier5 = tier; break;
            case 6: _tier6 = tier; break;
            case 7: _tier7 = tier; break;
            default: throw new IndexOutOfRangeException($"Status tier index {index} out of range [0-7]");
        }
    }

    /// <summary>
    /// Scans the eight effect slots in order and returns the tier at the first active slot of the
    /// requested type. If none matches, the result is 0, the same as an unset tier.
    /// </summary>
    public readonly byte TierOf(in StatusEffectComponent effects, StatusEffectType type)
    {
        for (var slot = 0; slot < 8; slot++)
        {
            var effect = effects.GetEffect(slot);
            if (effect.IsActive && effect.Type == type) return Get(slot);
        }
        return 0;
    }

    /// <summary>
    /// Equality and the hash cover all eight tiers, so equal values hash alike.
    /// </summary>
    public readonly bool Equals(StatusTierSlots other)
        => _tier0 == other._tier0 && _tier1 == other._tier1 && _tier2 == other._tier2
        && _tier3 == other._tier3 && _tier4 == other._tier4 && _tier5 == other._tier5
        && _tier6 == other._tier6 && _tier7 == other._tier7;
    public override readonly bool Equals(object? obj) => obj is StatusTierSlots other && Equals(other);
    public override readonly int GetHashCode()
        => HashCode.Combine(_tier0, _tier1, _tier2, _tier3, _tier4, _tier5, _tier6, _tier7);
    public static bool operator ==(StatusTierSlots left, StatusTierSlots right) => left.Equals(right);
    public static bool operator !=(StatusTierSlots left, StatusTierSlots right) => !left.Equals(right);
}
