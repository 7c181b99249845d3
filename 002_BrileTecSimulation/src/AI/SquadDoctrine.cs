using System;

namespace BrileTec.Simulation.AI;

/// <summary>
/// 지휘관 명령이 건드리는 교리 두 값 — 후퇴 HP 배율과 포위 경향.
/// 두 값은 <see cref="MinScale"/>~<see cref="MaxScale"/> 범위를 쓰고, NaN은 중립값(1)으로 본다.
/// </summary>
public readonly record struct SquadDoctrine(float RetreatHpScale, float SurroundBias)
{
    public const float MinScale = 0.5f;
    public const float MaxScale = 1.5f;

    public static readonly SquadDoctrine Neutral = new(1.0f, 1.0f);

    public SquadDoctrine Clamped() => new(Clamp(RetreatHpScale), Clamp(SurroundBias));

    public bool IsValid() => InRange(RetreatHpScale) && InRange(SurroundBias);

    /// <summary>
    /// NaN maps to the neutral 1 because Math.Clamp would pass NaN through; otherwise 2.0 becomes
    /// 1.5 and 0.2 becomes 0.5.
    /// </summary>
    private static float Clamp(float v) => float.IsNaN(v) ? 1f : Math.Clamp(v, MinScale, MaxScale);
    private static bool InRange(float v) => !float.IsNaN(v) && v is >= MinScale and <= MaxScale;
}
