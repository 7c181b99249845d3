// Stands in for Stride (Stride.Input): keyboard state. No input device is attached, so no key is ever pressed.
namespace Stride.Input;

public class InputManager
{
    internal InputManager()
    {
    }

    public bool IsKeyPressed(Keys key) => false;
}

public enum Keys
{
    F1 = 90,
    F4 = 93,
}
