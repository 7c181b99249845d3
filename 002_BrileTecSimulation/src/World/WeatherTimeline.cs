/*
 * Keeps a world's weather state: an optional override laid over the natural WeatherTimeline,
 * changed through chat requests, plus a cached environment view. Apply reads the weather in
 * effect, then does one of three things. It clears the override for auto, reports usage, or
 * installs a 72000-tick override for a chosen or cycled weather. Each override change drops the
 * cached view, so the next BuildView rebuilds it from the new override.
 */
using System;
using BrileTec.Shared.Networking;
using BrileTec.Shared.WorldEnvironment;

namespace BrileTec.Simulation.World
{
    public readonly record struct WeatherChangeResult(bool Changed, WeatherKind Weather, string Message);

    public sealed class WorldEnvironmentState
    {
        public WeatherOverride Override => _override;

        public WeatherKind CurrentWeather(long worldAgeTicks) =>
            WeatherTimeline.At(worldAgeTicks, _override);

        public WeatherChangeResult Apply(in WeatherChatRequest request, long worldAgeTicks)
        {
            WeatherKind previous = CurrentWeather(worldAgeTicks);
            switch (request.Action)
            {
                case WeatherChatAction.Auto:
                    // For auto, Changed is true only when an override was in effect at this tick,
                    // so clearing an absent or expired override reads as no change.
                    bool hadOverride = _override.Covers(worldAgeTicks);
                    _override = WeatherOverride.None;
                    _view = null;
                    WeatherKind natural = CurrentWeather(worldAgeTicks);
                    return new WeatherChangeResult(
                        hadOverride,
                        natural,
                        "Weather follows the natural cycle again (now "
                        + WeatherChatCommand.DisplayName(natural) + ").");
                case WeatherChatAction.Usage:
                    return new WeatherChangeResult(
                        false,
                        previous,
                        "Usage: -weather [clear|cloudy|rain|snow|auto]");
                default:
                    // Cycle advances from the weather currently in effect, override included, so a
                    // second cycle request advances from the first one's result.
                    WeatherKind target = request.Action == WeatherChatAction.Cycle
                        ? WeatherChatCommand.Next(previous)
                        : request.Weather;
                    // The override starts at the current tick and ends 72000 ticks later, the span
                    // the message calls one day; set at tick 1000, it ends at tick 73000.
                    _override = new WeatherOverride(
                        true,
                        target,
                        worldAgeTicks,
                        worldAgeTicks + 72000L);
                    _view = null;
                    return new WeatherChangeResult(
                        true,
                        target,
                        "Weather set to " + WeatherChatCommand.DisplayName(target)
                        + " for one day. Type -weather auto to resume the natural cycle.");
            }
        }

        private WeatherOverride _override = WeatherOverride.None;
        private WorldEnvironmentView? _view;

        public WorldEnvironmentView BuildView(long worldAgeBaseTicks)
        {
            // One cached view serves every call until the base tick or the override changes.
            WorldEnvironmentView? view = _view;
            if (view is not null && view.WorldAgeBaseTicks == worldAgeBaseTicks)
            {
                return view;
            }
            // The view is built from the override as it stands now, which is why Apply must clear
            // _view whenever it replaces the override.
            return _view = new WorldEnvironmentView(
                worldAgeBaseTicks,
                72000,
                _override);
        }
    }
}
