namespace BrileTec.Simulation.World;

using BrileTec.Shared.Networking;
using BrileTec.Shared.WorldEnvironment;

/// <summary>The staff `weather` override held by the simulation.
///
/// The weather is a pure function of (<c>Override</c>, world age in ticks), so it needs no per-tick
/// recording. The cached <see cref="WorldEnvironmentView"/> is rebuilt only when the override is
/// replaced or the requested world age base differs from the cached one.</summary>
public sealed class WorldEnvironmentState
{
    private const int DayTicks = 72000;

    private WeatherOverride _override = WeatherOverride.None;
    private WorldEnvironmentView? _view;

    public WeatherOverride Override => _override;

    /// <summary>The weather right now (override over the timeline). <paramref name="worldAgeTicks"/> is the
    /// room's absolute age; the override's anchors are stored against it too, so it expires in place.</summary>
    public WeatherKind CurrentWeather(long worldAgeTicks) =>
        WeatherTimeline.At(worldAgeTicks, in _override);

    /// <summary>Apply a parsed <c>-weather</c> command, including the announcement text. The result tells
    /// whether the weather <em>changed</em> (a bare <c>-weather</c> reports the usage and changes nothing).</summary>
    public WeatherChangeResult Apply(in WeatherChatRequest request, long worldAgeTicks)
    {
        // This is read before any mutation, so Next steps from the weather in effect now, whether
        // it comes from an override or the timeline.
        WeatherKind before = CurrentWeather(worldAgeTicks);

        switch (request.Action)
        {
            case WeatherChatAction.Next:
            // Changed is always true here, even when the target equals the current weather.
            case WeatherChatAction.Override:
            {
                WeatherKind target = request.Action == WeatherChatAction.Next
                    ? WeatherChatCommand.Next(before)
                    : request.Weather;
                // The override is anchored at the current age and lasts one in-game day. For
                // example, at age 100000 it covers up to 172000 and then lapses without further
                // action.
                _override = new WeatherOverride(true, target, worldAgeTicks, worldAgeTicks + DayTicks);
                // The cached view embeds the old override and is keyed only on the age base, so it
                // must be dropped here or BuildView would keep serving it.
                _view = null;
                return new WeatherChangeResult(
                    true,
                    target,
                    $"Weather set to {WeatherChatCommand.DisplayName(target)} for one day. " +
                        "Type -weather auto to resume the natural cycle.");
            }
            case WeatherChatAction.Clear:
            {
                // Changed is true only when an override still covers this age; clearing an expired
                // or absent override reports no change.
                bool changes = _override.Covers(worldAgeTicks);
                _override = WeatherOverride.None;
                _view = null;
                // This is read after clearing, so it reports the natural timeline's weather.
                WeatherKind now = CurrentWeather(worldAgeTicks);
                return new WeatherChangeResult(
                    changes,
                    now,
                    $"Weather follows the natural cycle again (now {WeatherChatCommand.DisplayName(now)}).");
            }
            default:
                return new WeatherChangeResult(false, before, "Usage: -weather [clear|cloudy|rain|snow|auto]");
        }
    }

    /// <summary>The cached piggyback view — rebuilt only when the override has been replaced or the world age
    /// base differs from the cached one.</summary>
    public WorldEnvironmentView BuildView(long worldAgeBaseTicks)
    {
        WorldEnvironmentView? cached = _view;
        // Reuse depends only on the age base matching, so every override change must null _view.
        if (cached is not null && cached.WorldAgeBaseTicks == worldAgeBaseTicks)
        {
            return cached;
        }

        var view = new WorldEnvironmentView(worldAgeBaseTicks, DayTicks, _override);
        _view = view;
        return view;
    }
}

/// <summary>What a <c>-weather</c> command did, for the announcement line.</summary>
public readonly record struct WeatherChangeResult(bool Changed, WeatherKind Weather, string Message);
