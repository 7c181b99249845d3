namespace BrileTec.Simulation.Skills;

/// <summary>
/// Armed Earth Mending Circle state snapshotted at cast and consumed by the next ordinary ground attack.
/// </summary>
public readonly record struct SeismicChargeState(
    int SkillId,
    int EffectiveRank,
    int ExpiresAtTick,
    float RankedBonus,
    float Radius,
    float DamageOutputMultiplier)
{
    /// <summary>
    /// True while this immutable armed state is still inside its fixed consumption window.
    /// </summary>
    public bool IsArmed(int currentTick)
        => SkillId > 0 && currentTick < ExpiresAtTick;
}
