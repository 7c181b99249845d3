/*
 * Int-backed shortcut slots: None = 0, then letter keys starting at Q = 1, then Space and
 * DoubleSpace last.
 */
namespace BrileTec.Shared.UI;

public enum SkillShortcut
{
    None,
    Q,
    E,
    R,
    T,
    Y,
    U,
    I,
    O,
    P,
    F,
    G,
    H,
    J,
    K,
    L,
    Z,
    X,
    C,
    V,
    B,
    N,
    M,
    Space,
    DoubleSpace
}
