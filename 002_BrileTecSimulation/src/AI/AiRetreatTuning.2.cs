/*
 * Internal constants for AI retreat: a backpedal speed factor and an expected move-speed ceiling.
 */
namespace BrileTec.Simulation.AI;

internal static class AiRetreatTuning
{
    public const float BackpedalSpeedFactor = 0.45f;
    public const float MaxExpectedAuthoredMoveSpeed = 4.2f;
}
