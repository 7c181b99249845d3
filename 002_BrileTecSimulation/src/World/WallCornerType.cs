/*
 * Int-backed wall corner classification with explicit values, from None at 0 to Internal at 5.
 */
namespace BrileTec.Simulation.World;

// Mirrors CombatCore.Navigation.WallCornerType numerically.
public enum WallCornerType : int
{
    None          = 0,
    Convex        = 1,
    Concave       = 2,
    DiagonalPinch = 3,
    StraightEdge  = 4,
    Internal      = 5
}
