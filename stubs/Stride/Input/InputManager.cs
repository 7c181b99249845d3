// Stands in for Stride (Stride.Input): keyboard and mouse-wheel state. No input device is attached, so no key is ever
// pressed or held and the wheel never turns.
namespace Stride.Input;

public class InputManager
{
    internal InputManager()
    {
    }

    public bool IsKeyPressed(Keys key) => false;

    public bool IsKeyDown(Keys key) => false;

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
