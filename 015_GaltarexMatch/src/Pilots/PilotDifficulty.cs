namespace Galtarex.Match.Pilots;

/// <summary>
/// How sharp a bot pilot is: how often it looks again (a slower pilot keeps its last decision
/// longer) and whether it uses its class's skills or only its basic attack.
/// </summary>
public sealed record PilotDifficulty(string Name, int ThinkEveryTicks, bool CastsSkills)
{
    public static PilotDifficulty Easy { get; } = new("easy", 15, false);
    public static PilotDifficulty Normal { get; } = new("normal", 8, true);
    public static PilotDifficulty Hard { get; } = new("hard", 4, true);

    /// <summary>easy, normal or hard (any case); any other name reads as normal.</summary>
    public static PilotDifficulty FromName(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "easy" => Easy,
        "hard" => Hard,
        _ => Normal,
    };
}
