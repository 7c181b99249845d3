namespace Galtarex.Game;

/// <summary>
/// Action surface the game app exposes for the master's input wiring:
/// firing traps, possessing and releasing creatures, steering and attacking
/// with a possessed body. Input wires against this so it never reaches into
/// simulation internals.
/// </summary>
public interface IMasterVerbs
{
    /// <summary>
    /// Try to place the trap selected by hotbar/number-key slot index at the
    /// ground point under the cursor.
    /// </summary>
    void FireTrigger(int slotIndex, float cursorX, float cursorZ);

    /// <summary>
    /// Takes control of the creature with this entity id, subject to the possession cooldown the
    /// view reports.
    /// </summary>
    void Possess(int entityId);
    /// <summary>
    /// Gives control of the possessed body back to the simulation.
    /// </summary>
    void Release();

    /// <summary>
    /// Feed a WASD steering intent for a possessed body, world-space.
    /// </summary>
    void Steer(float directionX, float directionZ);

    /// <summary>
    /// The possessed body's attack verb against the given target entity.
    /// </summary>
    void AttackNow(int targetEntityId);
}
