namespace Galtarex.Contracts;

/// <summary>
/// Turns elapsed wall time into whole fixed ticks. The remainder carries over to the next call, so
/// no time is lost between frames; a stall longer than a quarter second is not replayed in full,
/// and the ticks it would have cost are counted in <see cref="TicksDropped"/>.
/// </summary>
public sealed class MatchClock
{
    private readonly int _maxTicksPerAdvance;
    private double _carrySeconds;

    public MatchClock(int tickRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);
        TickRate = tickRate;
        _maxTicksPerAdvance = Math.Max(1, tickRate / 4);
    }

    public int TickRate { get; }

    /// <summary>Ticks a long stall would have run, skipped rather than run in a burst.</summary>
    public long TicksDropped { get; private set; }

    /// <summary>Adds <paramref name="elapsedSeconds"/> and returns how many whole ticks are due.</summary>
    public int Advance(float elapsedSeconds)
    {
        if (elapsedSeconds > 0 && float.IsFinite(elapsedSeconds))
            _carrySeconds += elapsedSeconds;
        var due = (long)(_carrySeconds * TickRate);
        _carrySeconds -= (double)due / TickRate;
        if (due <= _maxTicksPerAdvance)
            return (int)due;
        TicksDropped += due - _maxTicksPerAdvance;
        return _maxTicksPerAdvance;
    }

    /// <summary>A duration in ticks at <paramref name="tickRate"/>, rounded; negative reads as 0.</summary>
    public static int SecondsToTicks(float seconds, int tickRate) =>
        seconds <= 0 || !float.IsFinite(seconds) ? 0 : (int)MathF.Round(seconds * tickRate);
}
