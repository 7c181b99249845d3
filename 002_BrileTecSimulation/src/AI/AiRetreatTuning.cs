namespace BrileTec.Simulation.AI;

/// <summary>
/// Fear/retreat locomotion: walk speed ratios must express an
/// obviously slower backpedal than approach walk, otherwise retreat reads as sprint.
/// Reference walk envelope is the player walk speed.
/// </summary>
internal static class AiRetreatTuning
{
    /// <summary>Backpedal displays at roughly half the forward walk rate for the same actor.</summary>
    public const float BackpedalSpeedFactor = 0.45f;

    /// <summary>Backpedal must stay under this fraction of the player walk speed.</summary>
    public const float MaxBackpedalWalkRatio = 0.22f;

    /// <summary>Upper bound of the expected authored run/walk comparison envelope.</summary>
    public const float MaxExpectedAuthoredMoveSpeed = 11f;

    /// <summary>
    /// Returns the smaller of 0.45 and the cap divided by walk speed. With player walk 5 and agent
    /// walk 4, the cap is 1.1 and 1.1 / 4 = 0.275, so the agent backpedals at 1.1. With agent walk
    /// 2 the ratio is 0.55, so 0.45 wins.
    /// </summary>
    public static float ResolveBackpedalScale(AIAgentState agent)
    {
        float walk = ActorLocomotionPolicy.WalkSpeed(agent);
        // The negated test also catches zero, negative and NaN walk speeds, which keeps the
        // division below from dividing by zero.
        if (!(walk > 0f)) return BackpedalSpeedFactor;
        float cap = AiSpeedEnvelope.PlayerWalkWorldSpeed() * MaxBackpedalWalkRatio;
        return MathF.Min(BackpedalSpeedFactor, cap / walk);
    }
}
