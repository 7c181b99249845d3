/*
 * Byte-backed telegraph profiles an attack can show, with Default as zero.
 */
namespace BrileTec.Simulation.Combat;

public enum AttackTelegraphProfile : byte
{
    Default = 0,
    LateralSweep = 1,
    ForwardStab = 2,
    HeavyChop = 3,
    WideArc = 4,
    Encircle = 5,
    ShortPop = 6,
    MediumSwing = 7,
    PolearmDrive = 8,
    SpearOverhead = 9,
    GroundPlunge = 10
}
