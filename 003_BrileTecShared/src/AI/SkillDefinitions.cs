/*
 * Declares the AI behavior types, the fixed trait skill ids 2901 to 2904, and trait tiers numbered
 * 1 to 3.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.AI
{
    public enum AIBehaviorType : byte
    {
        None,
        Aggressive,
        Neutral,
        Creature,
        FreeRoamer,
    }
}

namespace BrileTec.Shared.Combat
{
    public static class TraitSkillIds
    {
        public const int Guard = 2901;
        public const int Blink = 2902;
        public const int RepulsionAura = 2903;
        public const int Remedy = 2904;
    }

    public enum TraitTier : byte
    {
        /// <summary>
        /// Tiers start at 1, so default(TraitTier) is 0 and matches no named tier.
        /// </summary>
        I = 1,
        II = 2,
        III = 3,
    }
}
