namespace BrileTec.Shared.Combat;

/// <summary>
/// Server-sampled target tracking parameters for a casting/holding actor.
/// </summary>
public readonly record struct AgilityTracking(
    float Window,
    float DegreesPerSecond,
    float DeadbandDegrees,
    float ChargeWindow)
{
    /// <summary>
    /// These explicit init properties carry the positional values and can be changed with a `with`
    /// expression.
    /// </summary>
    public float Window { get; init; } = Window;
    public float DegreesPerSecond { get; init; } = DegreesPerSecond;
    public float DeadbandDegrees { get; init; } = DeadbandDegrees;
    public float ChargeWindow { get; init; } = ChargeWindow;
}
