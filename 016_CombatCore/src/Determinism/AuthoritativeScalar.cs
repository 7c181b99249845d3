/*
 * Holds a number as whole thousandths, converting to and from float through the shared rounding
 * policy.
 */
namespace CombatCore.Determinism;

public readonly record struct AuthoritativeScalar(int Units)
{
    /// <summary>
    /// For example, 0.25f becomes 250 units, and ToSingle turns 250 back into 0.25f.
    /// </summary>
    public static AuthoritativeScalar FromFloat(float value) => new(DeterministicMathPolicy.ToAuthorityUnits(value));
    public float ToSingle() => DeterministicMathPolicy.FromAuthorityUnits(Units);
}
