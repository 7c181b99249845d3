/*
 * Holds per-level multiplier tables and turns one base effect spec into variants L1 to L4. `For`
 * picks an override slot or the default row for a clamped level. `AtLevel` drops layers and events
 * below their MinLevel, scales the surviving layers through `ScaleLayer`, then `CloneWith`
 * rebuilds the effect around the new lists. `Generate` runs this for all four levels and renames
 * every level except L2. When `Levels` is null or `AutoGenerate` is false, nothing is filtered or
 * scaled.
 */
using System;
using System.Collections.Generic;

namespace StrideVfxForge.Core;

// `VfxEffectSpec.Levels`'s payload; `null` on the effect, or `AutoGenerate` false, leaves the effect unscaled.
// `Overrides` replaces the table's multipliers per slot.
public sealed class VfxLevelSpec
{
    // Count/Size/Light/Velocity/Area per level.
    public static readonly VfxLevelMultipliers[] DefaultTable =
    {
        new(0.65f, 0.8f, 0.85f, 0.75f, 0.85f), // L1
        new(1, 1, 1, 1, 1),                    // L2 -- the base.
        new(1.5f, 1.2f, 1.15f, 1.3f, 1.15f),   // L3
        new(2.2f, 1.45f, 1.35f, 1.7f, 1.35f),  // L4
    };

    /// <summary>
    /// Defaults to true, so a `Levels` object that is present scales the effect unless this is set
    /// to false.
    /// </summary>
    public bool AutoGenerate { get; init; } = true;

    // Per-slot replacements for `DefaultTable`, index = level - 1, a `null` slot falls through to the table.
    public VfxLevelMultipliers[] Overrides { get; init; } = new VfxLevelMultipliers[4];

    public VfxLevelMultipliers For(int level)
    {
        // Out-of-range levels clamp: level 0 reads L1's row and level 9 reads L4's.
        int index = Math.Clamp(level, 1, 4) - 1;
        // The length check lets a shorter `Overrides` array fall back to `DefaultTable` instead of
        // throwing on index.
        return index < Overrides.Length && Overrides[index] is { } overridden ? overridden : DefaultTable[index];
    }
}

// Derives the L1..L4 variants of an effect from its base spec.
public static class VfxLevelGenerator
{
    /// <summary>
    /// Level 2 is the table's all-ones row and is also the level whose id `Generate` leaves
    /// unsuffixed.
    /// </summary>
    public const int DefaultLevel = 2;

    // One level's spec. A `Levels` of `null`, or `AutoGenerate=false`, returns `baseSpec` itself.
    // Otherwise layers and events below their own `MinLevel` are dropped and the remaining layers
    // are scaled by `For(level)`.
    public static VfxEffectSpec AtLevel(VfxEffectSpec baseSpec, int level)
    {
        ArgumentNullException.ThrowIfNull(baseSpec);
        var levelSpec = baseSpec.Levels;
        if (levelSpec is null || !levelSpec.AutoGenerate)
        {
            // This is the same instance, not a copy, so callers must not treat the result as
            // independent of the base.
            return baseSpec;
        }

        int levelNumber = Math.Clamp(level, 1, 4);
        var multipliers = baseSpec.Levels!.For(levelNumber);

        var layers = new List<VfxLayerSpec>(baseSpec.Layers.Count);
        foreach (var layer in baseSpec.Layers)
        {
            // A layer with MinLevel 3 survives only at L3 and L4. A MinLevel of 1 or less keeps
            // the layer at every level.
            if (levelNumber < layer.MinLevel)
            {
                continue;
            }
            layers.Add(ScaleLayer(layer, multipliers));
        }

        var events = new List<VfxTimedEventSpec>(baseSpec.Events.Count);
        foreach (var timedEvent in baseSpec.Events)
        {
            // Events follow the same MinLevel rule as layers but are passed through unscaled.
            if (levelNumber >= timedEvent.MinLevel)
            {
                events.Add(timedEvent);
            }
        }

        // Passes the base id through. `Generate` renames the result afterwards when it needs a
        // suffixed id.
        return CloneWith(baseSpec, layers, events, baseSpec.Id);
    }

    // All four levels; L2 keeps the base id, the others get their ids suffixed `#L1`, `#L3`, `#L4`.
    public static VfxEffectSpec[] Generate(VfxEffectSpec baseSpec)
    {
        ArgumentNullException.ThrowIfNull(baseSpec);
        // The array order is L1, L2, L3, L4. When levels are disabled, the L2 entry is `baseSpec`
        // itself.
        return
        [
            AtLevelWithId(baseSpec, 1, baseSpec.Id + "#L1"),
            AtLevel(baseSpec, 2),
            AtLevelWithId(baseSpec, 3, baseSpec.Id + "#L3"),
            AtLevelWithId(baseSpec, 4, baseSpec.Id + "#L4"),
        ];
    }

    private static VfxEffectSpec AtLevelWithId(VfxEffectSpec baseSpec, int level, string id)
    {
        var scaled = AtLevel(baseSpec, level);
        // This second copy only swaps the id. When levels are disabled, it reuses the base spec's
        // own layer and event list objects.
        return CloneWith(scaled, scaled.Layers, scaled.Events, id);
    }

    private static VfxLayerSpec ScaleLayer(VfxLayerSpec layer, VfxLevelMultipliers multipliers)
    {
        var scaled = layer;
        // Area 1 (level 2) skips the transform copy. Otherwise Transform.Scale is multiplied, for
        // example by 1.35 at L4.
        if (MathF.Abs(multipliers.Area - 1f) > 0.0001f)
        {
            scaled = scaled with
            {
                Transform = scaled.Transform with { Scale = scaled.Transform.Scale * multipliers.Area },
            };
        }

        // MathF.Round sends halves to even, so 7 particles at L3 (×1.5 = 10.5) become 10. The
        // floors keep Count at least 1 and rate, sizes and radius above zero. Velocities get no
        // floor.
        if (scaled.Particle is { } particle)
        {
            scaled = scaled with
            {
                Particle = particle with
                {
                    Count = Math.Max(1, (int)MathF.Round(particle.Count * multipliers.Count)),
                    SpawnRate = MathF.Max(0.001f, particle.SpawnRate * multipliers.Count),
                    SizeMin = MathF.Max(0.001f, particle.SizeMin * multipliers.Size),
                    SizeMax = MathF.Max(0.001f, particle.SizeMax * multipliers.Size),
                    VelocityBase = particle.VelocityBase * multipliers.Velocity,
                    VelocitySpread = particle.VelocitySpread * multipliers.Velocity,
                    EmitRadius = MathF.Max(0.001f, particle.EmitRadius * multipliers.Area),
                },
            };
        }

        // Lights scale their peak intensity with `Light` and their radius with `Area`.
        if (scaled.Light is { } light)
        {
            // The light is rebuilt field by field rather than with `with`, so any light property
            // not listed here keeps its default instead of the source value. Intensity and radius
            // get no floor.
            scaled = scaled with
            {
                Light = new LightLayerSpec
                {
                    Kind = light.Kind,
                    Color = light.Color,
                    PeakIntensity = light.PeakIntensity * multipliers.Light,
                    Radius = light.Radius * multipliers.Area,
                    SpotInnerAngleDegrees = light.SpotInnerAngleDegrees,
                    SpotOuterAngleDegrees = light.SpotOuterAngleDegrees,
                    IntensityCurve = light.IntensityCurve,
                    IntensityCurveEase = light.IntensityCurveEase,
                    FlickerAmount = light.FlickerAmount,
                    PulseShape = light.PulseShape,
                    PulseFrequencyHz = light.PulseFrequencyHz,
                    PulseDepth = light.PulseDepth,
                    EndColor = light.EndColor,
                },
            };
        }

        return scaled;
    }

    /// <summary>
    /// Only Id, Layers and Events differ from the source. Every other listed property is assigned
    /// straight across, not deep-copied.
    /// </summary>
    private static VfxEffectSpec CloneWith(VfxEffectSpec baseSpec, List<VfxLayerSpec> layers, List<VfxTimedEventSpec> events, string id)
        => new()
        {
            Id = id,
            SchemaVersion = baseSpec.SchemaVersion,
            Category = baseSpec.Category,
            DurationSeconds = baseSpec.DurationSeconds,
            QualityTier = baseSpec.QualityTier,
            PaletteId = baseSpec.PaletteId,
            PrimaryColor = baseSpec.PrimaryColor,
            SecondaryColor = baseSpec.SecondaryColor,
            IntensityScale = baseSpec.IntensityScale,
            Intent = baseSpec.Intent,
            Parameters = baseSpec.Parameters,
            Layers = layers,
            Events = events,
            Budget = baseSpec.Budget,
            Optimization = baseSpec.Optimization,
            Levels = baseSpec.Levels,
            Proxies = baseSpec.Proxies,
        };
}
