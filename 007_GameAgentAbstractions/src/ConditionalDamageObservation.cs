namespace GameAgent.Abstractions;

/// <summary>The normal and critical damage values observed for a target, together with the
/// assumption under which they were read.</summary>
public sealed record ConditionalDamageObservation(
    int?   TargetId,
    float? Normal,
    float? Critical,
    string Assumption);
