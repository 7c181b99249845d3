using BrileTec.Shared.Procedural;

namespace BrileTec.Simulation.World;

/// <summary>
/// A raised mound that dresses a decorated arena.  Gameplay geometry (walls, floors,
/// portals, pickups) stays flat and is authored independently, so the hills deliberately
/// leave every obstacle, footprint, placement sweep, and spawn where it was — entities
/// keep standing on the flat ground plane even when a hill rises under them.  Keeping
/// hills out of the authored geometry is what guarantees no gate, platform, or spawn
/// ever floats.
/// </summary>
public readonly record struct TerrainHill(
    int ArenaIndex,
    float CenterX,
    float CenterZ,
    float RadiusX,
    float RadiusZ,
    float RotationRadians,
    float Height,
    float Flank,
    ulong RimSeed)
{
    /// <summary>
    /// Height a decoration's ground sits at: full height over the top, zero beyond the
    /// flank, smoothstep-eased down the flank between them.  The smooth rolloff means
    /// nothing reads as a step, and the rim wobble (±12% of the radius) keeps the
    /// silhouette organic.
    /// </summary>
    public float Sample(float worldX, float worldZ)
    {
        float dx = worldX - CenterX;
        float dz = worldZ - CenterZ;
        // Rotating the offset by the negative angle moves it into the hill's own frame, where the
        // radii are axis-aligned.
        if (RotationRadians != 0f)
        {
            float cos = MathF.Cos(-RotationRadians);
            float sin = MathF.Sin(-RotationRadians);
            float rx = dx * cos - dz * sin;
            dz = dx * sin + dz * cos;
            dx = rx;
        }

        float normalizedX = dx / RadiusX;
        float normalizedZ = dz / RadiusZ;
        // 1 on the unwobbled ellipse rim, below 1 inside it.
        float distance = MathF.Sqrt(normalizedX * normalizedX + normalizedZ * normalizedZ);
        // The exact center returns full height without sampling the rim noise.
        if (distance <= 0f)
        {
            return Height;
        }

        float wobble = 1f + 0.12f * EnvironmentNoise.SampleHeight(worldX, worldZ, RimSeed, 0.035f, 1f);
        // Flank is scaled into normalized units by the smaller radius, at least 1, with a floor of
        // 0.5. For example, Flank 3 with radii 6 and 4 gives 0.75.
        float localScale = MathF.Max(1f, MathF.Min(RadiusX, RadiusZ));
        float flank = MathF.Max(0.5f, Flank / localScale);
        float t = (distance - wobble) / flank;
        if (t <= 0f)
        {
            return Height;
        }

        if (t >= 1f)
        {
            return 0f;
        }

        // Smoothstep mirrored: t=0 gives 1, t=1 gives 0, and t=0.5 gives exactly 0.5, with zero
        // slope at both ends.
        float eased = 1f - t * t * (3f - 2f * t);
        return Height * eased;
    }

    /// <summary>
    /// Outer bound of the hill: the larger ellipse radius widened by the maximum rim
    /// wobble, plus the flank.
    /// </summary>
    public float OuterRadius => MathF.Max(RadiusX, RadiusZ) * 1.12f + Flank;
}
