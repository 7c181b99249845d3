/*
 * An immutable ordered movement command for one player at one tick: a planar delta (DeltaX,
 * DeltaY) plus run, jump and crouch flags. The flags default to false, so a caller that passes
 * only the delta gets a plain move.
 */
namespace BrileTec.Simulation.Input;

public sealed class MoveCommand : IOrderedCommand
{
    public MoveCommand(int tick, int playerId, float deltaX, float deltaY, int commandId = 0,
        bool runHeld = false, bool jumpPressed = false, bool crouchHeld = false)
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

    public int Tick { get; }
    public int PlayerId { get; }
    public float DeltaX { get; }
    public float DeltaY { get; }
    public int CommandId { get; }
    public bool RunHeld { get; }
    public bool JumpPressed { get; }
    public bool CrouchHeld { get; }

    public int SourceEntityId => PlayerId;
}
