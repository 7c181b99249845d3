/*
 * Requests a cast of the skill bound to a hotbar slot, aimed at a world point given as separate X
 * and Y floats.
 */
namespace BrileTec.Simulation.Input;

public sealed class CastSkillInputCommand : PlayerOrderedInputCommand
{
    public int HotbarSlot { get; }
    public float TargetX { get; }
    public float TargetY { get; }

    public CastSkillInputCommand(int tick, int playerId, int hotbarSlot, float targetX, float targetY, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        HotbarSlot = hotbarSlot;
        TargetX = targetX;
        TargetY = targetY;
    }
}
