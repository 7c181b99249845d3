using System;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// 單次挪移（dash）的可調參數：方向→衝量速度（m/s）× 持續 tick。
///
/// 調校建議：
/// 1) 先用五名玩家 /list 比對「出招推力」，再調 <see cref="PlayerMeleeScale"/> 讓幅度進 0.2～0.8 m（10 tick）；
/// 2) 範例：長槍/劍近似 8～9 m/s × 10 tick（0.1 s）→ 約 0.8～0.9 m；
/// 3) 避免僅倍增 tick 長度而不提高 speed，否則 /list 數值幾乎不會變。
/// </summary>
public readonly struct AttackImpulseProfile
{
    public float Speed { get; }
    public int DurationTicks { get; }

    public AttackImpulseProfile(float speed, int durationTicks)
    {
        Speed = speed;
        DurationTicks = durationTicks;
    }

    /// <summary>
    /// Both speed and duration must be positive for the profile to push at all.
    /// </summary>
    public bool IsValid => Speed > 0f && DurationTicks > 0;

    /// <summary>玩家近戰打到玩家：較重、較長距推進</summary>
    public static AttackImpulseProfile PlayerMeleeVsPlayer => new(8.0f * 1.12f, 10);

    /// <summary>玩家近戰打到 AI</summary>
    public static AttackImpulseProfile PlayerMeleeVsAgent => new(8.0f * 1.22f, 10);

    /// <summary>
    /// 依武器判定幾何（<see cref="MeleeWeaponShape"/>）調整玩家打人推力：較寬刃面略強，狹刃略弱。
    /// </summary>
    public static AttackImpulseProfile ForPlayerMelee(in MeleeWeaponShape shape, bool vsPlayer)
    {
        var baseProfile = vsPlayer ? PlayerMeleeVsPlayer : PlayerMeleeVsAgent;
        // Width is measured against the sword, so a sword-width shape gives a factor of 1.
        var reference = MeleeWeaponShapes.Sword.Width;
        var widthFactor = reference > 0f ? shape.Width / reference : 1f;
        // The factor is held between 0.55 and 1.85; for example twice the sword's width against an
        // agent gives 9.76 × 1.85, about 18.06.
        var clamped = MathF.Max(0.55f, MathF.Min(1.85f, widthFactor));
        return new AttackImpulseProfile(
            baseProfile.Speed * clamped,
            baseProfile.DurationTicks);
    }

    /// <summary>
    /// 武器判定 × 攻擊型態出拳慣性倍率（<see cref="AttackStyle.ImpulseForwardScale"/> / <see cref="AttackStyle.ImpulseLateralScale"/>）。
    /// </summary>
    public static AttackImpulseProfile ForPlayerMelee(in MeleeWeaponShape shape, in AttackStyle style, bool vsPlayer)
    {
        var baseProfile = ForPlayerMelee(shape, vsPlayer);
        // The larger of the two style scales sets the speed; duration stays from the shape-based
        // profile.
        var styleScale = MathF.Max(style.ImpulseForwardScale, style.ImpulseLateralScale);
        return new AttackImpulseProfile(baseProfile.Speed * styleScale, baseProfile.DurationTicks);
    }

    /// <summary>
    /// 小怪近戰：明確短距（約 0.2～0.8 m）；distribution=12 下 speed×0.1。
    /// 舊值 28.1×0.1 會被運動夾限到約 1.2 m。
    /// </summary>
    public static AttackImpulseProfile AIMelee => new(2.8f, 10);

    /// <summary>
    /// 8 × 1.16 = 9.28 m/s for 10 ticks.
    /// </summary>
    public static AttackImpulseProfile TowerProjectile => new(8.0f * 1.16f, 10);

    public static AttackImpulseProfile ProjectileVsPlayer => new(2.8f, 10);
}
