/*
 * Immutable movement input for one player on one tick: a 2D delta plus run, jump and crouch flags,
 * attributed to the player through SourceEntityId.
 */
namespace BrileTec.Simulation.Input;

/// <summary>
/// Player input: a move delta command.
/// </summary>
public sealed class MoveCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public float DeltaX { get; }
    public float DeltaY { get; }
    public int CommandId { get; }
    public bool RunHeld { get; }
    public bool JumpPressed { get; }
    public bool CrouchHeld { get; }
    public int SourceEntityId => PlayerId;

    /// <summary>
    /// Only tick, player and delta are required; an omitted commandId is 0 and every modifier flag
    /// defaults to false, which gives a plain walk.
    /// </summary>
    public MoveCommand(
        int tick,
        int playerId,
        float deltaX,
        float deltaY,
        int commandId = 0,
        bool runHeld = false,
        bool jumpPressed = false,
        bool crouchHeld = false)
    {
        Tick = tick;
        PlayerId = playerId;
        DeltaX = deltaX;
        DeltaY = deltaY;
        CommandId = commandId;
        RunHeld = runHeld;
        JumpPressed = jumpPressed;
        CrouchHeld = crouchHeld;
    }
}
