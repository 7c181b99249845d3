namespace BrileTec.Shared.Procedural;

/// <summary>
/// Small, deterministic per-instance variation (size/color jitter) derived from
/// a spec seed and a caller-supplied instance seed. Reproducible: same inputs
/// always yield the same variant.
/// </summary>
public static class CreatureVariation
{
    /// <summary>
    /// Produces a varied clone of <paramref name="spec"/> seeded by
    /// <paramref name="instanceSeed"/>. Returns the spec unchanged when the mixed seed is zero.
    /// </summary>
    public static CreatureSpec Apply(CreatureSpec spec, int instanceSeed, float sizeJitter = 0.06f, int colorJitter = 8)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // XOR mixing: an instance seed equal to the spec seed gives 0 and returns the same spec
        // object. An instance seed of 0 still varies a spec whose seed is non-zero.
        var mixedSeed = spec.Seed ^ instanceSeed;
        if (mixedSeed == 0) return spec;

        var hash = DeterministicRng.HashSeed(spec.Id, mixedSeed);
        var rng = new DeterministicRng(hash);

        var varied = new List<PartSpec>(spec.Parts.Count);
        // Two draws per part, in list order; reordering the parts or adding a draw changes every
        // later part.
        foreach (var part in spec.Parts)
        {
            // Jitter size uniformly, then bias coarse color slightly.
            var scale = 1f + rng.NextRange(-sizeJitter, sizeJitter);
            // With the defaults, scale lies in [0.94, 1.06) and colorDelta in -8..8; PartSpec then
            // clamps both again.
            var colorDelta = (int)MathF.Round(rng.NextRange(-colorJitter, colorJitter));

            varied.Add(new PartSpec(
                id: part.Id,
                primitive: part.Primitive,
                bone: part.Bone,
                size: part.Size * scale,
                offset: part.Offset,
                rotationEuler: part.RotationEuler,
                colorOffset: part.ColorOffset + colorDelta,
                bobAmplitude: part.BobAmplitude,
                wiggleDegrees: part.WiggleDegrees,
                wigglePhase: part.WigglePhase));
        }

        return new CreatureSpec(spec.SpecVersion, spec.Id, mixedSeed, varied, spec.MotionStyle, spec.RigId);
    }
}
