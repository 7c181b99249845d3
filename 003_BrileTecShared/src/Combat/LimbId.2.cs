/*
 * Limb identifiers as byte values numbered implicitly from LeftArm = 0 to SpiderLeg8 = 16, so
 * inserting a member shifts every later number.
 */
using System.Numerics;
using BrileTec.Shared.AI;

namespace BrileTec.Shared.Combat;

public enum LimbId : byte
{
    LeftArm,
    RightArm,
    LeftLeg,
    RightLeg,
    FrontLeftLeg,
    FrontRightLeg,
    RearLeftLeg,
    RearRightLeg,
    Tail,
    SpiderLeg1,
    SpiderLeg2,
    SpiderLeg3,
    SpiderLeg4,
    SpiderLeg5,
    SpiderLeg6,
    SpiderLeg7,
    SpiderLeg8,
}
