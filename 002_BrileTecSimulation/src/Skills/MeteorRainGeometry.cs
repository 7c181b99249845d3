/*
 * Places meteor-rain impacts on a fixed spiral around a centre and limits their count, spacing and
 * size.
 */
using BrileTec.Shared.GameData;
using System; using BrileTec.Simulation.Skills.Effects; using System.Numerics;
namespace BrileTec.Simulation.Skills;

/// <summary>Deterministic impact layout and impact-load guardrails.</summary>
public static class MeteorRainGeometry
{
    private const float GoldenAngleRadians = 2.399963f;
    /// <summary>
    /// The base angle comes from instanceId, so each rain keeps its own rotation. Each impact is
    /// then turned by GoldenAngleRadians, and the radius grows with sqrt((index+0.5)/count).
    /// Example: 4 impacts with spread 8 put index 0 at about 2.83.
    /// </summary>
    public static (float X, float Z) ResolveImpactPoint(int instanceId, int impactIndex, int impactCount, float centerX, float centerZ, float spreadRadius)
    {
        var seed = unchecked((uint)instanceId * 0x9E3779B1u);
        var baseAngle = (seed % 360u) * (float)(Math.PI / 180.0);
        var angle = baseAngle + impactIndex * GoldenAngleRadians;
        var radius = MathF.Sqrt((impactIndex + 0.5f) / Math.Max(1, impactCount)) * MathF.Max(0, spreadRadius);
        return (centerX + MathF.Cos(angle) * radius, centerZ + MathF.Sin(angle) * radius);
    }

    /// <summary>
    /// Count is held to 1–32 and the interval to at least one tick. An unset radius becomes 2, then
    /// it is capped by the cast radius (at least 0.5) and by 64.
    /// </summary>
    public static (int ImpactCount, int IntervalTicks, float ImpactRadius) ResolveShape(MeteorRainSpec spec, float castRadius, int ticksPerSecond)
        => (Math.Clamp(spec.ImpactCount, 1, 32), Math.Max(1, SkillEffectContext.SecondsToTicks(spec.ImpactIntervalSeconds, ticksPerSecond)),
            MathF.Min(MathF.Min(spec.ImpactRadius > 0.01f ? spec.ImpactRadius : 2f, MathF.Max(0.5f, castRadius)), 64f));
}
