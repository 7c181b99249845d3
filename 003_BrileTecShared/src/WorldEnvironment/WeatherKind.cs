/*
 * Byte codes for weather kinds, with Clear as the zero default.
 */
namespace BrileTec.Shared.WorldEnvironment;

public enum WeatherKind : byte
{
    Clear = 0, Cloudy = 1, Rain = 2, Snow = 3
}
