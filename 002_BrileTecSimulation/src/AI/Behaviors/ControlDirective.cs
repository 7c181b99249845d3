/*
 * Outcomes of a control override check. NeutralBehavior ends its update early when it gets
 * Handled.
 */
namespace BrileTec.Simulation.AI.Behaviors
{
    public enum ControlDirective : byte
    {
        None = 0,
        Handled = 1,
        Pursue = 2,
        PursueAndStrike = 3,
    }
}
