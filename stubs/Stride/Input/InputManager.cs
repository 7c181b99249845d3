// Stands in for Stride (Stride.Input): keyboard and mouse-wheel state. No input device is attached: a key is pressed only
// when the terminal window of a game running its own loop (Stride.Games.TerminalWindow) presses it, for one frame, in
// which it is both pressed and down; the wheel never turns.
namespace Stride.Input;

public class InputManager
{
    internal InputManager()
    {
    }

    /// <summary>The key pressed this frame, if any.</summary>
    internal Keys? PressedKey { get; set; }

    public bool IsKeyPressed(Keys key) => PressedKey == key;

    public bool IsKeyDown(Keys key) => PressedKey == key;

    public float MouseWheelDelta => 0f;
}

public enum Keys
{
    Home = 22,
    A = 44,
    D = 47,
    S = 62,
    W = 66,
    F1 = 90,
    F4 = 93,
}
