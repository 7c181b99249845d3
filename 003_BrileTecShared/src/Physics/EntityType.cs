namespace BrileTec.Shared.Physics;

/// <summary>
/// Values are implicit: Player 0, AIAgent 1, Tower 2, Projectile 3.
/// </summary>
public enum EntityType
{
    Player,

    /// <summary>Generic AI-driven unit (combatants, scouts, workers — variations differentiate behavior).</summary>
    AIAgent,

    Tower,
    Projectile
}
