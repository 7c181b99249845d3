using System.Numerics;
using BrileTec.Shared.Procedural;

namespace BrileTec.Simulation.World;

/// The arena birds' habitat as pure data: which tree species belongs in which arena
/// theme, and how tree scales, yaws and twig seats are derived from a point's own
/// coordinates.
public static class BirdHabitat
{
    // Ground contour: the flat base, the sine relief frequency and amplitude, and
    // the foot-to-body offset.
    public const float GroundBase = 0.07f, ReliefFrequency = 0.055f, ReliefAmplitude = 0.425f,
        FootToBody = 0.105f;

    /// Picks a tree species for an arena theme from a unit draw.
    public static int Species(ArenaTheme theme,
        float unit)
    {
        // Clamping below 1 keeps the fallback's (int)(u * 8) within 0..7. Each theme's thresholds
        // are cumulative: in Forest, species 0 takes 24% of draws, species 2 the next 20%, and
        // species 8 only 6%.
        float u = Math.Clamp(unit, 0f, 0.999999f);
        return theme switch
        {
            ArenaTheme.Forest or ArenaTheme.FortressForest
                => u < 0.24f ? 0 : u < 0.44f ? 2 : u < 0.62f ? 4 : u < 0.68f ? 8
                    : u < 0.72f ? 7 : u < 0.84f ? 1 : u < 0.94f ? 3 : 6,
            ArenaTheme.Ice or ArenaTheme.FortressIce or ArenaTheme.ForestIce
                => u < 0.4f ? 1 : u < 0.55f ? 5 : u < 0.75f ? 2 : u < 0.86f ? 6 : 3,
            ArenaTheme.Lava or ArenaTheme.ForestLava or ArenaTheme.IceLava
                => u < 0.3f ? 1 : u < 0.5f ? 5 : u < 0.75f ? 2 : u < 0.9f ? 7 : 3,
            ArenaTheme.WaystoneNeutral
                => u < 0.24f ? 0 : u < 0.42f ? 1 : u < 0.58f ? 2 : u < 0.74f ? 3
                    : u < 0.88f ? 4 : 6,
            _ => Math.Clamp((int)(u * 8f), 0, 7),
        };
    }

    /// Maps a unit draw to a scale factor between 0.7 and 0.9, biased small.
    public static float VisualScaleFactor(float unit)
    {
        float u = Math.Clamp(unit, 0f, 1f);
        // The polynomial stays at or below u on [0, 1], so scales lean small: u = 0.5 gives 0.785
        // rather than 0.8.
        return 0.7f + 0.2f * (0.3f * u * u + 0.7f * u); // 0.7 + 2/10(0.3u² + 0.7u)
    }

    /// A tree's visual draws descend from its own position, quarter-metre cell, so
    /// no index can desynchronise trunk, twigs and perches.
    public static ulong PositionSeed(float x,
        float z,
        int salt)
    {
        // These are the FNV-1a 64-bit constants, mixing whole 32-bit words instead of bytes.
        // Coordinates are rounded to quarter units, so x = 1.3 and x = 1.2 both hash as 5, and
        // points within the same quarter cell share draws.
        ulong h = 14695981039346656037ul;
        h = (h ^ (uint)(int)MathF.Round(x * 4f)) * 1099511628211ul;
        h = (h ^ (uint)(int)MathF.Round(z * 4f)) * 1099511628211ul;
        return (h ^ (uint)salt) * 1099511628211ul;
    }

    /// <summary>
    /// Distinct salts keep scale and yaw from drawing the same number at one position.
    /// </summary>
    public static float TreeScale(float x,
        float z,
        float plannedScale) =>
        plannedScale * VisualScaleFactor(
            new DeterministicRng(
                    PositionSeed(x, z, 1958), 0xDA3E39CB94B95BDBul)
                .NextUnit());

    public static float TreeYaw(float x,
        float z) =>
        new DeterministicRng(
                PositionSeed(x, z, 1955), 0xDA3E39CB94B95BDBul)
            .NextRange(0f, MathF.Tau);

    /// Species whose twigs can seat a bird.
    public static bool SupportsBirds(int species) =>
        species is 0 or 2 or 3 or 4 or 7 or 8;

    /// Unscaled trunk height per species.
    public static float TrunkHeight(int species) =>
        species switch
        {
            0 or 7 => 1.1f,
            1 or 8 => 1.28f,
            2 => 1.18f,
            3 => 1.36f,
            4 => 0.88f,
            5 => 1.34f,
            _ => 1.12f,
        };

    /// One of the trunk's 3 twigs (4 when leafy) in the tree's own units:
    /// start, end and radius.
    public static (Vector3 Start, Vector3 End, float Radius) Twig(float height,
        bool leafy,
        int branch)
    {
        // Twigs are spread evenly around the trunk, offset by 0.4 radians.
        int steps = leafy ? 4 : 3;
        float yaw = branch * MathF.Tau / steps + 0.4f;
        var direction = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        // Leafy twigs start farther out and higher: 0.39 units out at 1.07 of trunk height,
        // against 0.3 units at 0.92. Every twig is 0.42 units long.
        var start = direction * (leafy ? 0.39f : 0.3f) +
            new Vector3(0f, height * (leafy ? 1.07f : 0.92f), 0f);
        return (start, start + direction * 0.42f, 0.012f);
    }

    public static Vector3 LocalSeat(int species,
        int branch)
    {
        var (start, end, radius) = Twig(TrunkHeight(species), species == 8, branch);
        // The seat is 82% along the twig, lifted by 0.713 of the twig radius. Species 8 is the
        // only leafy one.
        return Vector3.Lerp(start, end, 0.82f) + Vector3.UnitY * (radius * 0.713f);
    }

    /// <summary>
    /// Scale is applied before the yaw rotation, and the result is then moved to the ground point.
    /// </summary>
    public static Vector3 WorldSeat(int species, int branch, Vector3 ground, float scale, float yaw) =>
        ground + Vector3.Transform(LocalSeat(species, branch) * scale,
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw));

    /// Heading of a bird seated on the twig, including the tree's yaw.
    public static float SeatHeading(int species, int branch, float yaw)
    {
        var (start, end, _) = Twig(TrunkHeight(species), species == 8, branch);
        Vector3 direction = end - start;
        return MathF.Atan2(direction.X, direction.Z) + yaw + MathF.PI * 0.5f;
    }
}
