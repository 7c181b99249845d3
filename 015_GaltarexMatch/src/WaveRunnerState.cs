namespace Galtarex.Match;

/// <summary>Where <see cref="WaveRunner"/> is: before the first wave, fighting one, resting after one, or done.</summary>
public enum WaveRunnerState
{
    NotStarted,
    Fighting,
    Breather,
    Finished,
}
