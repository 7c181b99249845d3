/*
 * Per-slot passive skill state, including trigger count and remaining cooldown ticks.
 */
namespace BrileTec.Shared.Networking;

public readonly record struct PassiveSkillSlotSnapshot(
    int SkillId,
    int Rank,
    int TriggerCounter,
    int InternalCooldownRemainingTicks,
    int ArmedRemainingTicks,
    int TriggerFlashTick = 0);
