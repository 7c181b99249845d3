// Stands in for SFML.Net (SFML.Window; the SFML 2.x .NET binding, not served by the package registry): the key
// and mouse button names. Reading the device is the host engine's job (GolgedarEngine's stand-in reports what it
// is fed, and nothing by default).
namespace SFML.Window;

public static class Keyboard
{
    /// <summary>Letters, then the number row in order (Num1 + 1 == Num2), then the named keys.</summary>
    public enum Key
    {
        Unknown = -1,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Num0, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9,
        Escape, LControl, LShift, LAlt, RControl, RShift, RAlt,
        Space, Enter, Backspace, Tab, Left, Right, Up, Down,
        LBracket, RBracket, Add, Subtract,
    }
}

public static class Mouse
{
    public enum Button
    {
        Left,
        Right,
        Middle,
    }
}
