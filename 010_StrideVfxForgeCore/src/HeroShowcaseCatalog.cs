using System;
using System.Collections.Generic;

namespace StrideVfxForge.Core;

/// <summary>
/// Resolves a hand-tuned hero-shot loadout for an effect id and materializes the
/// matching spawn context. Pure data + math (no Stride dependency) so it is
/// unit-testable and reusable outside the editor.
/// </summary>
public static class HeroShowcaseCatalog
{
    /// <summary>
    /// The default camera distance the hero-shot presets are tuned at.
    /// </summary>
    public const float DefaultCameraDistance = 8f;

    /// <summary>
    /// The full, curated catalog: every sample and hero effect gets a tuned cue so the
    /// player is never spawned into an unframed emitter. The hero.* and sample.* cues
    /// come first and the aldeto.skill.* cues close the list, so the picker and
    /// TryResolve cover the whole library.
    /// </summary>
    public static IReadOnlyList<HeroShowcaseCue> Cues { get; } =
    [
        new("hero.arcblade.enchant-slash",
            new VfxVec3(-3.3f, 1.0f, 0.0f), new VfxVec3(1.0f, 0.0f, 0.2f),
            VfxQualityTier.Balanced, "Arcblade Enchant Slash", "Arc"),

        new("hero.supernova.shockwave",
            new VfxVec3(0.0f, 0.38f, -0.15f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Supernova Shockwave", "Solar Shock"),

        new("hero.elemental.dissolve-triad",
            new VfxVec3(3.3f, 1.0f, 0.0f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Elemental Dissolve Triad", "Status"),

        new("hero.inferno.detonation",
            new VfxVec3(0.0f, 0.4f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Inferno Detonation", "Fire Explosion"),

        new("hero.brazier.eternal-flame",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Balanced, "Eternal Flame Brazier", "Fire Loop"),

        new("hero.prism.lance",
            new VfxVec3(-3.0f, 0.2f, 0.8f), new VfxVec3(1.0f, 0.0f, 0.0f),
            VfxQualityTier.Quality, "Prism Lance", "Beam"),

        new("hero.aegis.ward",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Aegis Ward", "Shield"),

        new("hero.tempest.chain-lightning",
            new VfxVec3(-0.6f, 0.3f, 0.8f), new VfxVec3(1.0f, 0.0f, 0.2f),
            VfxQualityTier.Quality, "Tempest Chain Lightning", "Storm"),

        new("hero.void.rift",
            new VfxVec3(0.0f, 0.3f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Void Rift", "Void"),

        new("hero.verdant.bloom",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Balanced, "Verdant Bloom", "Heal"),

        new("hero.frost.nova",
            new VfxVec3(0.0f, 0.25f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Frost Nova", "Frost"),

        new("hero.glass.prison",
            new VfxVec3(0.0f, 0.25f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Glass Prison", "Crystal"),

        new("hero.radiant.pillar",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Radiant Pillar", "Holy"),

        new("sample.easy.ember-hearth",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Balanced, "Ember Hearth", "Fire Loop"),

        new("sample.easy.frost-sigil",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Balanced, "Frost Sigil", "Frost"),

        new("sample.moderate.venom-surge",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Venom Surge", "Poison"),

        new("sample.moderate.frost-barrier",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Frost Barrier", "Shield Frost"),

        new("sample.hard.meteor-impact",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Meteor Impact", "Fire Explosion"),

        new("sample.hard.void-nova",
            new VfxVec3(0.0f, 0.3f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Void Nova", "Void"),

        new("hero.arcane.bolt",
            new VfxVec3(-2.6f, 1.1f, 0.8f), new VfxVec3(1.0f, 0.0f, 0.0f),
            VfxQualityTier.Quality, "Arcane Bolt", "Projectile"),

        new("hero.theme.aura",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Balanced, "Theme Aura", "Buff"),

        new("hero.arcane.portal",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Arcane Portal", "Gate"),

        new("hero.starfall.barrage",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Starfall Barrage", "Boss Fire"),

        new("hero.charred.detonation",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Charred Detonation", "Fire Shadow"),

        new("hero.backdraft.vortex",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Backdraft Vortex", "Dark Fire"),

        new("hero.cinder.shockfront",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Cinder Shockfront", "Fire Ring"),

        new("hero.area.impact",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Area Impact", "AoE Skill"),

        new("hero.ground.sigil",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Balanced, "Ground Sigil", "Zone"),

        new("sample.easy.ember-cone",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Balanced, "Ember Cone", "Fire Fountain"),

        new("sample.moderate.fairy-swarm",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Fairy Swarm", "Lissajous"),

        new("sample.hard.nova-implosion",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Cinematic, "Nova Implosion", "Shell Collapse"),

        new("hero.helix.lance",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Helix Lance", "Double Helix"),

        new("hero.rose.bloom",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Rose Bloom", "Rhodonea"),

        new("hero.ward.spinning-block",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Spinning Ward Block", "Proxy Body"),

        new("aldeto.skill.nova",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Skill Nova", "Skill AoE"),

        new("aldeto.skill.beam",
            new VfxVec3(-3.0f, 0.2f, 0.8f), new VfxVec3(1.0f, 0.0f, 0.2f),
            VfxQualityTier.Quality, "Skill Beam", "Skill Beam"),

        new("aldeto.skill.stormlink",
            new VfxVec3(-3.0f, 0.2f, 0.8f), new VfxVec3(1.0f, 0.0f, 0.0f),
            VfxQualityTier.Quality, "Skill Storm Link", "Skill Lightning"),

        new("aldeto.skill.blink",
            new VfxVec3(-3.0f, 0.2f, 0.8f), new VfxVec3(1.0f, 0.0f, 0.0f),
            VfxQualityTier.Quality, "Skill Blink", "Skill Shadow"),

        new("aldeto.skill.warcry",
            new VfxVec3(0.0f, 0.2f, 0.8f), new VfxVec3(0.0f, 0.0f, 1.0f),
            VfxQualityTier.Quality, "Skill Warcry", "Skill Shout"),
    ];

    /// <summary>
    /// Looks up the tuned loadout for an effect id (case-insensitive). Returns false
    /// when the effect has no curated framing, so the caller can fall back gracefully.
    /// </summary>
    public static bool TryResolve(string effectId, out HeroShowcaseCue cue)
    {
        // This is a linear scan in catalog order, so if two entries ever shared an id (even
        // differing only in case) the earlier one would always win and the later one could never
        // be resolved. Ids must therefore stay unique ignoring case. With about forty entries a
        // scan is cheap, so lookups need no dictionary.
        foreach (var candidate in Cues)
        {
            // Matching is ordinal and ignores case, so "HERO.VOID.RIFT" finds "hero.void.rift",
            // but no trimming or culture rules apply and surrounding whitespace causes a miss. A
            // null effectId matches no entry, because string.Equals with a null on one side is
            // false for the non-null ids in the table.
            if (string.Equals(candidate.EffectId, effectId, StringComparison.OrdinalIgnoreCase))
            {
                // The match is returned by value. It is a readonly record struct, so the caller
                // gets a copy and cannot change the catalog entry through it.
                cue = candidate;
                // The scan returns at the first hit and does not look at the remaining entries.
                return true;
            }
        }

        // On a miss the cue is left as the default struct, so EffectId, Description and
        // PresetGroup are null and both vectors are zero. Callers must check the return value
        // before reading any field or passing the cue to CreateSpawnContext.
        cue = default;
        // False means the effect has no curated framing. The caller picks its own fallback, and
        // nothing here throws for an unknown or null id.
        return false;
    }

    /// <summary>
    /// Materializes the cue into a spawn context: anchored at the cue position and
    /// pointed along the cue direction, at the cue's tuned quality tier. The caller
    /// supplies its current normal-spawn seed and orbit distance so the result flows
    /// straight into the editor's existing spawn path. <paramref name="cameraDistance"/>
    /// is caller-supplied (no Stride type behind the contract), matching every other
    /// numeric the core exposes (seed, magnitude).
    /// </summary>
    public static VfxSpawnContext CreateSpawnContext(in HeroShowcaseCue cue, int seed = 0, float cameraDistance = DefaultCameraDistance) =>
        new(
            cue.Position,
            VfxMath.NormalizeOrForward(cue.Direction),
            1f,
            seed,
            CameraDistance: cameraDistance,
            QualityTier: cue.QualityTier);
}
