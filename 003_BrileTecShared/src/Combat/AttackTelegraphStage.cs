/*
 * Names the four phases of one attack, stored as a byte.
 */
namespace BrileTec.Shared.Combat;

public enum AttackTelegraphStage : byte
{
    Idle = 0,
    Windup = 1,
    Strike = 2,
    Recovery = 3,
}
