namespace StrideVfxForge.Core;

/// <summary>
/// Per-dimension upgrade multipliers applied by the in-game Spell level system
/// (CAST initiation-tree upgrades). Multiplied with the authored value.
/// </summary>
/// <param name="Count">Scales emit count and burst count.</param>
/// <param name="Size">Scales particle size (and the xy spawn radius by sqrt).</param>
/// <param name="Velocity">Scales initial speed proportionally.</param>
/// <param name="Light">Scales the <c>Light</c> sweep time,
/// <c>length_scale</c> and, for Ribbons, hop height via <c>VfxRibbons</c>.</param>
/// <param name="Area">Scales the ring's base <c>shape_radius</c> and its
/// hop/depth geometry (<c>height_scale</c> → <c>ground_offset_scale</c>,
/// <c>thickness_scale</c>). Commonly driven by the spell's "Need" upgrade so
/// a tier grants both "more" (Count) and "bigger" (Area).</param>
public sealed record VfxLevelMultipliers(
    float Count,
    float Size,
    float Velocity,
    float Light,
    float Area);
