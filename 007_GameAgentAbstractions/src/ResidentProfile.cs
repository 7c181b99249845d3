/*
 * Holds one resident's fixed settings: identity strings, class, persona, a home spot, activity
 * timing, a skill-spending switch and combat strategy, with defaults for everything except the
 * three required strings.
 */
namespace GameAgent.Abstractions;

/// <summary>
/// A stable identity for one independent game resident.
/// </summary>
public sealed record ResidentProfile
{
    public int Version { get; init; } = 1;
    public required string Key { get; init; }
    public required string Handle { get; init; }
    public required string Name { get; init; }
    public string ClassId { get; init; } = "Warrior";
    public string Persona { get; init; } =
        "An independent inhabitant who values survival and a home.";

    /// <summary>
    /// The home spot is an arena number plus an X/Z offset, all zero unless set.
    /// </summary>
    public int HomeArena { get; init; }
    public float HomeOffsetX { get; init; }
    public float HomeOffsetZ { get; init; }

    public int ActiveMinutes { get; init; } = 45;
    public int RestMinutes { get; init; } = 60;
    public bool AllowSkillSpending { get; init; } = true;

    public CombatStrategy Combat { get; init; } = new();
}
