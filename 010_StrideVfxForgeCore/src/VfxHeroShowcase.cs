using System;
using System.Collections.Generic;

namespace StrideVfxForge.Core;

/// <summary>
/// One hand-tuned camera / placement / spawn loadout for a built-in effect — the
/// data half of the visual editor's curated "hero shots". Each entry pairs an effect
/// id with the tuning that makes it read well, so the editor can spawn it with the
/// proper, repeatable context.
/// </summary>
public readonly record struct HeroShowcaseCue(
    string EffectId,
    VfxVec3 Position,
    VfxVec3 Direction,
    VfxQualityTier QualityTier,
    string Description,
    string PresetGroup);
