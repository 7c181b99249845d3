/*
 * Holds the settings for a seeded player workload, rejects out-of-range values in Validate, and
 * derives each actor's role and private seed from its index alone. EnemyReviewRequest is a plain
 * data record whose properties carry defaults and no checks.
 */
namespace BrileTec.Shared.Testing;

public sealed record PlayerWorkloadDefinition
{
    public int SchemaVersion { get; init; } = 1;
    public ulong Seed { get; init; } = 42;
    public int PlayerCount { get; init; } = 30;
    public string Scenario { get; init; } = "baseline";
    public int DisturbanceTick { get; init; } = 1000;
    public int RecoveryDeadlineTicks { get; init; } = 1500;
    public int ActiveWindowTicks { get; init; } = 500;

    public void Validate()
    {
        // Player count must be a multiple of five so roles come out even: with indexes 0..29,
        // RoleFor gives six actors to each of the five role values.
        if (SchemaVersion != 1 || Seed == 0 ||
            PlayerCount is < 0 or > 60 || PlayerCount % 5 != 0)
            throw new ArgumentException("A workload needs schema 1, a nonzero seed and 0..60 players in equal five-role groups.");
        if (Scenario is not ("baseline" or "scarcity" or "damage-recovery" or "hotspot"))
            throw new ArgumentException("Unknown player workload scenario.");
        if (DisturbanceTick is < 50 or > 10000 || RecoveryDeadlineTicks is < 50 or > 10000)
            throw new ArgumentException("Workload disturbance and recovery horizons must be 50..10000 ticks.");
        if (ActiveWindowTicks is < 100 or > 2500) throw new ArgumentException("The observed activity window must be 100..2500 ticks.");
    }

    /// <summary>
    /// Widening to long before Math.Abs keeps int.MinValue from overflowing; index -7 gives 7 % 5 =
    /// 2.
    /// </summary>
    public static PlayerWorkloadRole RoleFor(int index) => (PlayerWorkloadRole)(int)(Math.Abs((long)index) % 5);

    public static int ActorSeed(ulong seed, int index)
    {
        unchecked
        {
            // Adding one after the uint cast keeps index 0 from multiplying to zero, and index -1
            // becomes 4294967296 rather than wrapping; the xor-shift-multiply rounds then spread
            // seed and index across the whole value.
            var value = seed + 0x9E3779B97F4A7C15UL * ((uint)index + 1UL);
            value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
            value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
            // Masking with int.MaxValue clears the sign bit, so the result is never negative.
            return (int)((value ^ (value >> 31)) & int.MaxValue);
        }
    }
}

public sealed record EnemyReviewRequest
{
    public int SchemaVersion { get; init; } = 1;
    public int ContentSchemaVersion { get; init; }
    public string ContentHash { get; init; } = string.Empty;
    public string ReviewId { get; init; } = string.Empty;
    public string Mode { get; init; } = "combat";
    public ulong Seed { get; init; } = 42;
    public int MaxTicks { get; init; } = 3000;
    public IReadOnlyList<int> CreatureTemplateIds { get; init; } = [];
    public int ComparisonCreatureTemplateId { get; init; }
}
