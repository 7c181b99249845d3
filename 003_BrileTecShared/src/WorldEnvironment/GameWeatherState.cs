/*
 * Byte codes for day phases and weather chat command actions.
 */
namespace BrileTec.Shared.WorldEnvironment;

public enum DayPhase : byte
{
    Dawn = 0, Day = 1, Dusk = 2, Night = 3
}

public enum WeatherChatAction : byte
{
    Cycle = 0,
    Set = 1,
    Auto = 2,
    Usage = 3
}
