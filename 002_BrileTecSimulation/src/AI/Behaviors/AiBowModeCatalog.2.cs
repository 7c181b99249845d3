using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>敵アーチャーの 複数モード弓 カタログ (Normal/Volley/Rapid) と 距離選択。</summary>
internal static class AiBowModeCatalog
{
    /// <summary>
    /// All multipliers are 1, so this is the baseline the other modes scale from.
    /// </summary>
    public static readonly AiBowMode Normal =
        new(AttackStyleId.BowShot, 1f, 1f, 1f, 1f, 1f);

    public static readonly AiBowMode Volley =
        new(AttackStyleId.BowPrecise,
            1.5f, 1.25f, 1.2f,
            0.8f, 1.5f);

    /// <summary>
    /// Rapid trades range for a 0.6 cooldown and a 0.6 MP cost.
    /// </summary>
    public static readonly AiBowMode Rapid =
        new(AttackStyleId.BowRapid, 1f, 1f,
            0.6f, 0.7f, 0.6f);

    /// <summary>VolleyRange 倍率 (距離>range で Volley に切替)。</summary>
    public const float VolleyRangeScale = 1.5f;
    /// <summary>距離が range の **半分未満** (近接) で Rapid。</summary>
    public const float RapidRangeFraction = 0.5f;

    /// <summary>距離/射程から 敵弓モードを AI が決定。</summary>
    public static AiBowMode Select(float distance, float rangedRange)
    {
        // The checks are strict, so a distance exactly at the range gets Normal. With range 10,
        // anything above 10 gets Volley, below 5 gets Rapid, and 5 to 10 gets Normal. With range
        // 0, any positive distance gets Volley.
        if (distance > rangedRange) return Volley;       // 遠い → 遠撃ち
        if (distance < rangedRange * RapidRangeFraction) return Rapid; // 近い → 連射
        return Normal;
    }

    /// <summary>直接切替要求 (強制モード) を AiBowMode に変換。</summary>
    public static AiBowMode Get(AttackStyleId style) => style switch
    {
        AttackStyleId.BowPrecise => Volley,
        AttackStyleId.BowRapid => Rapid,
        _ => Normal
    };
}
