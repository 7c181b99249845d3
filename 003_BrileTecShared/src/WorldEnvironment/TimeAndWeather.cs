/*
 * Byte enums for the phase of the day, the kind of weather, and the weather chat actions.
 */
namespace BrileTec.Shared.WorldEnvironment;

public enum DayPhase : byte
{
    Dawn,
    Day,
    Dusk,
    Night
}

public enum WeatherKind : byte
{
    Clear,
    Cloudy,
    Rain,
    Snow
}

public enum WeatherChatAction : byte
{
    Cycle,
    Set,
    Auto,
    Usage
}
