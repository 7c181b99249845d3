/*
 * Describes one skill review run and checks that its fields fall within allowed ranges before they
 * are used. Properties carry defaults (seed 42, all four ranks, the single layout and pattern,
 * 1000 ticks), so an initializer only has to set what differs. ValidateShape runs its checks in
 * order and throws ArgumentException at the first one that fails; it does not look at the content
 * hash, review id, schema versions or class affinity.
 */
namespace BrileTec.Shared.Testing;

/// <summary>A content-addressed request to run a skill on the neutral range.</summary>
public sealed record SkillReviewRequest
{
    public const int CurrentSchemaVersion = 1;
    public const int MaxTickBudget = 3000;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public int ContentSchemaVersion { get; init; }
    public string ContentHash { get; init; } = string.Empty;
    public string ReviewId { get; init; } = string.Empty;
    public ulong Seed { get; init; } = 42;
    public int SkillId { get; init; }
    public IReadOnlyList<int> Ranks { get; init; } = new[] { 1, 2, 3, 4 };
    public IReadOnlyList<string> Layouts { get; init; } = new[] { "single" };
    public string CastPattern { get; init; } = "single";
    public bool ClassAffinity { get; init; } = true;
    public int TierBonus { get; init; }
    public IReadOnlyList<SkillReviewInput>? Script { get; init; }
    public int MaxTicks { get; init; } = 1000;

    public static readonly IReadOnlyList<string> KnownLayouts =
        new[] { "single", "pack", "line", "wall", "moving" };
    public static readonly IReadOnlyList<string> KnownPatterns =
        new[] { "single", "sustain" };

    public void ValidateShape()
    {
        // A seed of 0 is refused and MaxTicks must lie in 1..3000: the default 1000 passes, 3001
        // throws.
        if (Seed == 0 || MaxTicks is < 1 or > MaxTickBudget)
            throw new ArgumentException(
                $"Review needs a nonzero seed and 1..{MaxTickBudget} ticks.");
        if (SkillId <= 0)
            throw new ArgumentException("Review needs a skill id.");
        if (TierBonus is < 0 or > 2)
            throw new ArgumentException("Tier bonus must be 0..2.");
        // A null Script skips this check; otherwise it allows at most 100 inputs, each tick within
        // 1..MaxTicks and each action exactly one of the three lowercase words. Comparing the
        // distinct tick count with the input count permits one input per tick: ticks 5 and 5 give
        // 1 against 2 and throw.
        if (Script is not null &&
            (Script.Count > 100 ||
             Script.Any(input => input.Tick < 1 || input.Tick > MaxTicks ||
                 input.Action is not ("press" or "release" or "recast")) ||
             Script.Select(input => input.Tick).Distinct().Count() != Script.Count))
            throw new ArgumentException(
                "Script requires distinct bounded ticks and press/release/recast actions.");
        // Ranks must be a non-empty subset of 1..4 with no repeats, so {2, 4} passes and {1, 1}
        // fails.
        if (Ranks is null || Ranks.Count is < 1 or > 4 ||
            Ranks.Any(rank => rank is < 1 or > 4) ||
            Ranks.Distinct().Count() != Ranks.Count)
            throw new ArgumentException("Review ranks must be 1..4 distinct values between 1 and 4.");
        // Layouts has no count cap, but being distinct and drawn from the five known names limits
        // it to five.
        if (Layouts is null || Layouts.Count < 1 ||
            Layouts.Any(layout => !KnownLayouts.Contains(layout)) ||
            Layouts.Distinct().Count() != Layouts.Count)
            throw new ArgumentException(
                "Review layouts must be distinct values from: " +
                string.Join(", ", KnownLayouts) + ".");
        // Matching is exact and case-sensitive, so "Sustain" is refused.
        if (!KnownPatterns.Contains(CastPattern))
            throw new ArgumentException(
                "Cast pattern must be one of: " + string.Join(", ", KnownPatterns) + ".");
    }
}

/// <summary>One named input on the fixed review clock.</summary>
public sealed record SkillReviewInput(int Tick, string Action);
