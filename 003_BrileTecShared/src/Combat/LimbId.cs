using System.Buffers.Binary;

namespace BrileTec.Shared.Combat
{
    public enum LimbId : byte
    {
        /// <summary>
        /// Implicit values: arms and biped legs are 0-3, four-legged legs are 4-7, Tail is 8 and
        /// spider legs are 9-16.
        /// </summary>
        LeftArm, RightArm, LeftLeg, RightLeg,
        // These 4-legged forms keep their old authored shape only in the shared
        // model-relative contract; the creature client now renders box bodies.
        FrontLeftLeg, FrontRightLeg, RearLeftLeg, RearRightLeg,
        Tail,
        SpiderLeg1, SpiderLeg2, SpiderLeg3, SpiderLeg4,
        SpiderLeg5, SpiderLeg6, SpiderLeg7, SpiderLeg8
    }
}
