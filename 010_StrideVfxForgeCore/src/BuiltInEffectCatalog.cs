/*
 * Assembles the built-in catalog: one method lists every effect factory from the partial class
 * parts in a fixed order, with the child payloads last.
 */
namespace StrideVfxForge.Core;

public static partial class BuiltInEffectCatalog
{
    /// <summary>
    /// Each call runs all 24 factories again. AegisWard alone first passes through
    /// SkillVisualAuthoring.Orchestrate with SkillVisualFamily.Ward.
    /// </summary>
    public static IReadOnlyList<VfxEffectSpec> CreateDefaultEffects()
    {
        return
        [
            ArcbladeEnchantSlash(),
            ElementalDissolveTriad(),
            SupernovaShockwave(),
            InfernoDetonation(),
            BrazierEternalFlame(),
            PrismLance(),
            SkillVisualAuthoring.Orchestrate(AegisWard(), SkillVisualFamily.Ward),
            TempestChainLightning(),
            VoidRift(),
            VerdantBloom(),
            FrostNova(),
            GlassPrison(),
            RadiantPillar(),
            HelixLance(),
            RoseBloom(),
            SpinningWardBlock(),
            ChildBlastCore(),
            ChildSmolderAftermath(),
            ChildBeamScorch(),
            ChildImpactSpark(),
            ChildShatterShards(),
            ChildFrostNovaImpact(),
            ChildGlassPrisonShatter(),
            ChildRadiantPillarBurst()
        ];
    }
}
