namespace BrileTec.Simulation;

/// <summary>
/// Movement scalars for new/default <see cref="PlayerState"/> instances.
/// </summary>
internal static class PlayerMovementTuning
{
    /// <summary>Default ground acceleration constant.</summary>
    public const float BaseAcceleration = 30f;

    /// <summary>Default ground friction/deceleration constant.</summary>
    public const float BaseFriction = 10f;

    /// <summary>Default move speed for new player spawns (twice <see cref="BaseMoveSpeed"/>).</summary>
    public static float ResolveBaseMoveSpeed()
    {
        // Spawn speed is twice BaseMoveSpeed: 7.477875·2 = 14.95575.
        return BaseMoveSpeed * 2f;
    }

    /// <summary>Default ground acceleration for new player spawns.</summary>
    public static float ResolveBaseAcceleration()
    {
        // Acceleration gets snappier hand-in-hand with the speed bump — a heftier max speed
        // should feel responsive, not sluggish.
        return 60f;
    }

    /// <summary>Default ground friction/deceleration for new player spawns.</summary>
    public static float ResolveBaseFriction()
    {
        // Friction is the simulation's damping coefficient.
        // While input is zero, friction controls speed decay.
        // While input is held, friction acts as the control limit during acceleration.
        return 20f;
    }



    /// <summary>Default walk speed before per-player/class overrides (tuned walk pace).</summary>
    public static float BaseMoveSpeed = 7.477875f;
}
