namespace StrideVfxForge.Core;

/// <summary>
/// Shape math for sampling emitter spawn points. Angles are measured per particle; in the local basis
/// the cross plane is wound with U = sin(phi), V = cos(phi).
/// Placement: Random = the uniform fill (cube-root radius for volumes), Surface = the rim/surface,
/// Shell = a thin band biased toward the surface.
/// </summary>
public static class VfxShapeSampling
{
    /// <summary>
    /// A basis whose W axis is the normalized axis, built without a cross product, so it never degenerates
    /// for a vertical axis. A straight-up axis returns the ground-plane basis.
    /// </summary>
    public static VfxBasis BasisFromAxis(VfxVec3 axis)
    {
        // A zero or unusable axis falls back to the forward axis, so the basis is always built
        // from a unit vector.
        VfxVec3 w = VfxMath.NormalizeOrForward(axis);
        if (MathF.Abs(w.X) < 1e-5f && MathF.Abs(w.Z) < 1e-5f && w.Y > 0f)
        {
            return VfxBasis.GroundPlane;
        }

        // The sign flip keeps sign + w.Z at magnitude one or more, so the division below never
        // approaches zero for any axis pointing toward -Z.
        float sign = w.Z >= 0f ? 1f : -1f;
        // Example: for w = (0, 0, 1), sign = 1 and a = -0.5, which gives u = (1, 0, 0) and v = (0,
        // 1, 0).
        float a = -1f / (sign + w.Z);
        float b = w.X * w.Y * a;
        var u = new VfxVec3(1f + sign * w.X * w.X * a, sign * b, -sign * w.X);
        var v = new VfxVec3(b, sign + w.Y * w.Y * a, -w.Y);

        return new VfxBasis(u, v, w);
    }

    /// <summary>
    /// Radial fraction given three uniforms and the distribution knob
    /// (Random / Gaussian = centered cluster / InverseGaussian = edge pile-up).
    /// </summary>
    public static float ShapeRadial01(float u1, float u2, float u3, VfxSpawnDistribution distribution)
    {
        return distribution switch
        {
            VfxSpawnDistribution.Gaussian => MathF.Abs((u1 + u2 + u3) / 3f * 2f - 1f),
            VfxSpawnDistribution.InverseGaussian => 1f - MathF.Abs((u1 + u2 + u3) / 3f * 2f - 1f),
            _ => u1
        };
    }

    // ---- Uniform directions on and inside shape primitives -------------------------------------
    public static VfxVec3 SphereDirection(float uPolar, float uAzimuth)
    {
        // A uniform z in [-1, 1] paired with a uniform azimuth gives uniform area on the sphere. Y
        // carries z here, so the pole lies on +Y.
        float z = 2f * uPolar - 1f;
        // The Max guards against a slightly negative 1 - z*z from rounding when uPolar is 0 or 1.
        float r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
        float phi = 2f * MathF.PI * uAzimuth;
        return new VfxVec3(r * MathF.Sin(phi), z, r * MathF.Cos(phi));
    }

    /// <summary>Radius for a sphere/cone-cross point. Random = uniform volume, Surface = rim, Shell = thin outer band.</summary>
    public static float SphereRadius(float radius, VfxEmitPlacement placement, float shellThickness, float t)
    {
        // With shellThickness 0 the inner radius equals the radius, so Shell collapses onto the
        // surface. With 1 it fills the whole volume.
        float inner = radius * (1f - Math.Clamp(shellThickness, 0f, 1f));
        return placement switch
        {
            VfxEmitPlacement.Surface => radius,
            VfxEmitPlacement.Shell => MathF.Cbrt(VfxMath.Lerp(
                inner * inner * inner,
                radius * radius * radius,
                t)),
            _ => radius * MathF.Cbrt(Math.Clamp(t, 0f, 1f))
        };
    }

    /// <summary>
    /// Square-root radius gives uniform area on a disc. For example, t = 0.25 lands at half the
    /// radius.
    /// </summary>
    public static float DiscRadius(float radius, VfxEmitPlacement placement, float shellThickness, float t)
    {
        return placement switch
        {
            VfxEmitPlacement.Surface => radius,
            VfxEmitPlacement.Shell => radius * MathF.Sqrt(VfxMath.Lerp(
                (1f - Math.Clamp(shellThickness, 0f, 1f)) * (1f - Math.Clamp(shellThickness, 0f, 1f)),
                1f,
                t)),
            _ => radius * MathF.Sqrt(Math.Clamp(t, 0f, 1f))
        };
    }

    /// <summary>Cone interior/surface point: axial offset along +W and radial distance in the cross plane.</summary>
    public static void ConePoint(float radius, float coneAngleRadians, float height, VfxEmitPlacement placement, float shellThickness, float t, float uCross, out float axial, out float radial)
    {
        // The clamp keeps the tangent finite and positive. 1.553 rad sits just under pi/2.
        float tanHalf = MathF.Tan(Math.Clamp(coneAngleRadians, 0.001f, 1.553f));
        // A non-positive height derives the height from the base radius, so the base rim has
        // exactly that radius.
        float h = height > 0f ? height : radius / tanHalf;
        float clampedT = Math.Clamp(t, 0f, 1f);
        switch (placement)
        {
            case VfxEmitPlacement.Surface:
                // On the lateral surface, area grows with axial distance squared, so square-root
                // axial sampling keeps surface points uniform.
                axial = h * MathF.Sqrt(clampedT);
                radial = axial * tanHalf;
                break;
            case VfxEmitPlacement.Shell:
                axial = h * MathF.Sqrt(clampedT);
                radial = axial * tanHalf * (1f - Math.Clamp(shellThickness, 0f, 1f) * uCross);
                break;
            default:
                // Cone volume grows with axial distance cubed, hence the cube root. Square-root
                // radial sampling then fills each cross-section disc uniformly.
                axial = h * MathF.Cbrt(clampedT);
                radial = axial * tanHalf * MathF.Sqrt(Math.Clamp(uCross, 0f, 1f));
                break;
        }
    }

    /// <summary>
    /// The inner radius is clamped to [0, radius]. t is not clamped, so values outside [0, 1]
    /// extrapolate.
    /// </summary>
    public static float RingRadius(float radius, float innerRadius, float t) =>
        VfxMath.Lerp(MathF.Min(MathF.Max(0f, innerRadius), radius), radius, t);

    /// <summary>
    /// t = 0 maps to -halfLength, 0.5 to the centre, and 1 to +halfLength.
    /// </summary>
    public static float LineOffset(float halfLength, float t) => (2f * Math.Clamp(t, 0f, 1f) - 1f) * halfLength;

    /// <summary>Point on the torus tube: major circle lies in the basis plane, the tube circles into +W.</summary>
    public static VfxVec3 TorusPoint(in VfxBasis basis, float majorRadius, float minorRadius, VfxEmitPlacement placement, float shellThickness, float t, float uTheta, float uPhi)
    {
        // A non-positive minor radius defaults to a quarter of the major radius.
        float tubeRadius = DiscRadius(minorRadius > 0f ? minorRadius : 0.25f * majorRadius, placement, shellThickness, t);
        float theta = 2f * MathF.PI * uTheta;
        float phi = 2f * MathF.PI * uPhi;
        float crossOffset = majorRadius + tubeRadius * MathF.Cos(phi);
        return basis.U * (crossOffset * MathF.Sin(theta))
            + basis.V * (crossOffset * MathF.Cos(theta))
            + basis.W * (tubeRadius * MathF.Sin(phi));
    }

    /// <summary>Unified point sampler for the shapes the preview draws; t/uTheta/uAux are the per-particle uniforms.</summary>
    public static VfxVec3 SamplePoint(
        VfxParticleEmitShape shape,
        VfxEmitPlacement placement,
        in VfxBasis basis,
        float radius,
        float innerRadius,
        float shellThickness,
        float coneAngleRadians,
        float height,
        float t,
        float uTheta,
        float uAux)
    {
        switch (shape)
        {
            case VfxParticleEmitShape.Sphere:
            {
                // Argument order matters: uAux drives the polar angle and uTheta the azimuth. The
                // sphere ignores the basis and stays in world axes.
                VfxVec3 direction = SphereDirection(uAux, uTheta);
                return direction * SphereRadius(radius, placement, shellThickness, t);
            }

            case VfxParticleEmitShape.Disc:
            {
                float r = DiscRadius(radius, placement, shellThickness, t);
                float phi = 2f * MathF.PI * uTheta;
                return basis.U * (r * MathF.Sin(phi)) + basis.V * (r * MathF.Cos(phi));
            }

            case VfxParticleEmitShape.Cone:
            {
                ConePoint(radius, coneAngleRadians, height, placement, shellThickness, t, uAux, out float axial, out float crossRadial);
                float phi = 2f * MathF.PI * uTheta;
                return basis.W * axial + basis.U * (crossRadial * MathF.Sin(phi)) + basis.V * (crossRadial * MathF.Cos(phi));
            }

            case VfxParticleEmitShape.Ring:
            {
                float r = RingRadius(radius, innerRadius, t);
                float phi = 2f * MathF.PI * uTheta;
                return basis.U * (r * MathF.Sin(phi)) + basis.V * (r * MathF.Cos(phi));
            }

            case VfxParticleEmitShape.Line:
            {
                // A line uses height as its half-length when height is set, otherwise radius. The
                // line is centred on the origin along W.
                float half = height > 0f ? height : radius;
                return basis.W * LineOffset(half, t);
            }

            case VfxParticleEmitShape.Torus:
                // For a torus, innerRadius is passed as the tube (minor) radius, not a ring hole.
                return TorusPoint(basis, radius, innerRadius, placement, shellThickness, t, uTheta, uAux);

            default:
                return VfxVec3.Zero;
        }
    }
}
