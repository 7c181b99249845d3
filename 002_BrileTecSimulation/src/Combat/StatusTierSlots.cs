using System;
using CombatCore.Status;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// 효과 타입별 강화 tier를 슬롯 고정 배열로 표현한다.
///
/// 용도: TakeDamageInput의 DebuffTiers/BuffTiers/DebuffPottableOwnerIds를
/// 힙 할당 Dictionary<StatusEffectType, T> 대신 스택에 두는 고정 슬롯 묶음.
/// StatusEffectComponent.MAX_STATUS_EFFECTS와 동일한 8슬롯.
/// </summary>
public struct StatusTierSlots : IEquatable<StatusTierSlots>
{
    // 슬롯 인덱스 = StatusEffectComponent.AddEffect가 쓰는 슬롯과 1:1 대응.
    // 8 * byte = 8바이트. 배열 할당 없음.
    private byte _tier0, _tier1, _tier2, _tier3, _tier4, _tier5, _tier6, _tier7;

    /// <summary>모든 슬롯이 0(없음)인 기본값.</summary>
    public static StatusTierSlots Empty => default;

    /// <summary>모든 슬롯이 0이면 true.</summary>
    public readonly bool IsEmpty => (_tier0 | _tier1 | _tier2 | _tier3 | _tier4 | _tier5 | _tier6 | _tier7) == 0;

    /// <summary>0..7. 범위 밖이면 IndexOutOfRangeException.</summary>
    public readonly byte Get(int index)
    {
        // The index must be 0..7 and matches the StatusEffectComponent slot; out-of-range values
        // throw instead of being clamped.
        return index switch
        {
            0 => _tier0,
            1 => _tier1,
            2 => _tier2,
            3 => _tier3,
            4 => _tier4,
            5 => _tier5,
            6 => _tier6,
            7 => _tier7,
            _ => throw new IndexOutOfRangeException($"Status tier index {index} out of range [0-7]")
        };
    }

    /// <summary>0..7. 범위 밖이면 IndexOutOfRangeException.</summary>
    public void Set(int index, byte tier)
    {
        // This is a mutable struct, so Set on a copy, such as one returned from a property, leaves
        // the original unchanged.
        switch (index)
        {
            case 0:
                _tier0 = tier;
                break;
            case 1:
                _tier1 = tier;
                break;
            case 2:
                _tier2 = tier;
                break;
            case 3:
                _tier3 = tier;
                break;
            case 4:
                _tier4 = tier;
                break;
            case 5:
                _tier5 = tier;
                break;
            case 6:
                _tier6 = tier;
                break;
            case 7:
                _tier7 = tier;
                break;
            default:
                throw new IndexOutOfRangeException($"Status tier index {index} out of range [0-7]");
        }
    }

    /// <summary>
    /// 주어진 컴포넌트에서 해당 효과 타입의 슬롯 인덱스를 찾아 tier를 반환한다.
    /// 없으면 0.
    /// </summary>
    /// <param name="effects">슬롯을 탐색할 원본 컴포넌트(readonly 맥락에서 사용 가능).</param>
    public readonly byte TierOf(in StatusEffectComponent effects, StatusEffectType type)
    {
        // Only the first active slot of the given type counts; inactive slots are skipped, so a
        // tier left in a freed slot is ignored.
        for (int i = 0; i < 8; i++)
        {
            var e = effects.GetEffect(i);
            if (e.IsActive && e.Type == type)
                return Get(i);
        }
        // Zero is both "no such effect" and the Empty value, so an absent effect and tier 0 read
        // the same.
        return 0;
    }

    // IEquatable<StatusTierSlots> + 동등성/해시코드
    public readonly bool Equals(StatusTierSlots other)
        => _tier0 == other._tier0 && _tier1 == other._tier1 && _tier2 == other._tier2 && _tier3 == other._tier3
        && _tier4 == other._tier4 && _tier5 == other._tier5 && _tier6 == other._tier6 && _tier7 == other._tier7;

    public override readonly bool Equals(object? obj) => obj is StatusTierSlots other && Equals(other);
    /// <summary>
    /// Hashes all eight slots, matching Equals.
    /// </summary>
    public override readonly int GetHashCode() => HashCode.Combine(_tier0, _tier1, _tier2, _tier3, _tier4, _tier5, _tier6, _tier7);
    public static bool operator ==(StatusTierSlots left, StatusTierSlots right) => left.Equals(right);
    public static bool operator !=(StatusTierSlots left, StatusTierSlots right) => !left.Equals(right);
}
