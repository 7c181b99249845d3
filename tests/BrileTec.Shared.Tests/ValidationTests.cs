/*
 * Checks input sanitizing. A move of (3, 4), length 5, is scaled to unit length (0.6, 0.8) with a
 * warning. A NaN component is refused, and so is a PlaceTower at (60, 0) when the two trailing
 * arguments are 50 and 50.
 */
using BrileTec.Shared.Networking;
using BrileTec.Shared.Validation;

namespace BrileTec.Shared.Tests;

public class ValidationTests
{
    [Fact]
    public void TrySanitizeRescalesLongMovesAndRefusesBadInput()
    {
        Assert.True(InputValidator.TrySanitize(new InputCommandPayload(InputCommandType.Move, 1, 3f, 4f), 0f, 0f, out var x, out var y, out var warning));
        Assert.Equal((0.6f, 0.8f), (x, y));
        Assert.NotNull(warning);

        Assert.False(InputValidator.TrySanitize(new InputCommandPayload(InputCommandType.Move, 1, float.NaN, 0f), 0f, 0f, out _, out _, out _));
        Assert.False(InputValidator.TrySanitize(new InputCommandPayload(InputCommandType.PlaceTower, 1, 60f, 0f), 50f, 50f, out _, out _, out _));
    }
}
