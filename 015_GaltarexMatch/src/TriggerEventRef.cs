using System.Globalization;

namespace Galtarex.Match;

/// <summary>The kinds of match event a scenario trigger can answer.</summary>
public enum TriggerEventKind
{
    /// <summary>The top of the match (<c>start</c>).</summary>
    Start,

    /// <summary>A wave was cleared (<c>waveCleared:&lt;zero-based wave index&gt;</c>).</summary>
    WaveCleared,

    /// <summary>The creator fired a slot by hand (<c>creator:&lt;slot&gt;</c>).</summary>
    CreatorFire,
}

/// <summary>
/// A match event as a scenario's <c>on</c> field names it: a kind and its argument (the wave index
/// or the slot name; empty for <c>start</c>). Two references are the same event when both agree.
/// </summary>
public readonly record struct TriggerEventRef(TriggerEventKind Kind, string Argument)
{
    public static TriggerEventRef Start { get; } = new(TriggerEventKind.Start, string.Empty);

    public static TriggerEventRef WaveCleared(int waveIndex) =>
        new(TriggerEventKind.WaveCleared, waveIndex.ToString(CultureInfo.InvariantCulture));

    public static TriggerEventRef CreatorFire(string slot) => new(TriggerEventKind.CreatorFire, slot);

    /// <summary>
    /// Reads <c>start</c>, <c>waveCleared:N</c> or <c>creator:SLOT</c> (the kind in any case, the
    /// slot as written). Anything else is refused with the reason in <paramref name="error"/>.
    /// </summary>
    public static bool TryParse(string? text, out TriggerEventRef trigger, out string? error)
    {
        trigger = default;
        error = null;
        var value = text?.Trim() ?? string.Empty;
        var colon = value.IndexOf(':');
        var kind = colon < 0 ? value : value[..colon];
        var argument = colon < 0 ? string.Empty : value[(colon + 1)..].Trim();

        if (kind.Equals("start", StringComparison.OrdinalIgnoreCase) && colon < 0)
        {
            trigger = Start;
            return true;
        }

        if (kind.Equals("waveCleared", StringComparison.OrdinalIgnoreCase))
        {
            // The index is normalised, so "waveCleared:01" and WaveCleared(1) are the same event.
            if (int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                trigger = WaveCleared(index);
                return true;
            }

            error = $"'{value}': waveCleared needs a zero-based wave index";
            return false;
        }

        if (kind.Equals("creator", StringComparison.OrdinalIgnoreCase))
        {
            if (argument.Length > 0)
            {
                trigger = CreatorFire(argument);
                return true;
            }

            error = $"'{value}': creator needs a slot name";
            return false;
        }

        error = $"'{value}' is not a trigger event (start, waveCleared:N, creator:SLOT)";
        return false;
    }
}
