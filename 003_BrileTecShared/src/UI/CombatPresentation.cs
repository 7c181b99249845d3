namespace BrileTec.Shared.UI
{
    /// <summary>
    /// Phase timing is carried as raw ticks; the readout holds no interpretation of the phase
    /// value.
    /// </summary>
    public readonly record struct CombatPhaseReadout(byte Phase, int StartTick, int WindupTicks, int StrikeTicks, int RecoveryTicks);
    public readonly record struct CombatTargetReadout(int EntityId, float Distance, float HealthRatio);
    /// <summary>UI-only projection of a target. It owns no targeting policy.</summary>
    public sealed record CombatTargetGeometryReadout(int EntityId, float Distance, float HealthRatio, float X, float Z, bool IsAttacking);
}
