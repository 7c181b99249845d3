/*
 * Immutable value pairing a preferred and fallback clip name with a duration in seconds; as a
 * record struct, two choices with equal fields compare equal.
 */
namespace Galtarex.Game.Animation;

public readonly record struct ClipChoice(string Preferred, string Fallback, float DurationSeconds);
