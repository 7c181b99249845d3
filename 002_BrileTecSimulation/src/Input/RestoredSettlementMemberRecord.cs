namespace BrileTec.Simulation.Input;

/// <summary>A settlement member restored from saved state.</summary>
public sealed record RestoredSettlementMemberRecord(string MemberKey, byte Role)
{
    /// <summary>
    /// An optional label; records restored without it leave it null.
    /// </summary>
    public string? DisplayName { get; init; }
}
