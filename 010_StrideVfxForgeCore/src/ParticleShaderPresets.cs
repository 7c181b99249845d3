/*
 * Picks a shader effect spec for each particle mask shape, grouping related shapes onto one shared
 * preset and building every spec through one helper so names and file paths stay consistent.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Maps particle mask shapes to Stride color-effect shader presets.
/// </summary>
public static class ParticleShaderPresets
{
    /// <summary>
    /// Several shapes share one preset (for example Ring and ThinRing both give the ring-shock
    /// effect), and any shape not listed falls to the discard arm and yields null, so callers must
    /// handle a missing preset.
    /// </summary>
    public static ShaderEffectSpec? ForMask(VfxParticleMaskShape mask) => mask switch
    {
        VfxParticleMaskShape.FlameTongue or VfxParticleMaskShape.FlameLick => Make("ForgeParticleFlameColor", "particle-flame"),
        VfxParticleMaskShape.Smoke or VfxParticleMaskShape.SmokeCurl => Make("ForgeParticleSmokeColor", "particle-smoke"),
        VfxParticleMaskShape.Star or VfxParticleMaskShape.Streak or VfxParticleMaskShape.SparkCross or VfxParticleMaskShape.EmberStreak => Make("ForgeParticleEmberColor", "particle-ember"),
        VfxParticleMaskShape.SoftCircle or VfxParticleMaskShape.GlowOrb => Make("ForgeParticleGlowOrbColor", "particle-glow"),
        VfxParticleMaskShape.Ring or VfxParticleMaskShape.ThinRing => Make("ForgeParticleRingShockColor", "particle-ringshock"),
        VfxParticleMaskShape.Shard => Make("ForgeParticleShardColor", "particle-shard"),
        VfxParticleMaskShape.PlasmaLobe => Make("ForgeParticlePlasmaCoreColor", "particle-plasma-core"),
        VfxParticleMaskShape.DitherMote => Make("ForgeParticleDitherFadeColor", "particle-dither"),
        VfxParticleMaskShape.AerialHaze => Make("ForgeAerialHazeColor", "particle-aerial-haze"),
        VfxParticleMaskShape.Leaf => Make("ForgeParticleLeafColor", "particle-leaf"),
        VfxParticleMaskShape.Petal => Make("ForgeParticlePetalColor", "particle-petal"),
        _ => null
    };

    /// <summary>
    /// The path comes only from the effect name: "ForgeParticleLeafColor" becomes
    /// "Assets/Shaders/ForgeParticleLeafColor.sdsl". Renaming an effect therefore also changes the
    /// file it points to.
    /// </summary>
    private static ShaderEffectSpec Make(string effectName, string family) => new()
    {
        EffectName = effectName,
        ShaderFamily = family,
        SdslPath = $"Assets/Shaders/{effectName}.sdsl"
    };
}
