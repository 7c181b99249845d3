/*
 * Builds one MeshDraw per VfxMeshKind from Stride geometric primitives and caches it, so every
 * request after the first for a kind returns the same instance.
 */
using System;
using System.Collections.Generic;
using Stride.Extensions;
using Stride.Graphics;
using Stride.Graphics.GeometricPrimitives;
using Stride.Rendering;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

public sealed class ForgeMeshAssets
{
    private readonly GraphicsDevice _device;
    /// <summary>
    /// Filled lazily by GetDraw, with one entry per kind that has been requested.
    /// </summary>
    private readonly Dictionary<VfxMeshKind, MeshDraw> _draws = new();

    public ForgeMeshAssets(GraphicsDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public MeshDraw GetDraw(VfxMeshKind kind)
    {
        if (_draws.TryGetValue(kind, out var existing)) return existing;

        // Plane and SoftGlowDisc build identical planes but are cached separately. Disc and Beam
        // are both cylinders with different arguments. Any unlisted kind gets a default cube.
        var draw = kind switch
        {
            VfxMeshKind.Plane => GeometricPrimitive.Plane.New(_device, 1f, 1f, 1, 1, 1f, 1f, false, false, NormalDirection.UpY).ToMeshDraw(),
            VfxMeshKind.Disc => GeometricPrimitive.Cylinder.New(_device, 1f, 0.5f, 14).ToMeshDraw(),
            VfxMeshKind.Sphere => GeometricPrimitive.Sphere.New(_device, 1f, 24).ToMeshDraw(),
            VfxMeshKind.Beam => GeometricPrimitive.Cylinder.New(_device, 1f, 1f, 64).ToMeshDraw(),
            VfxMeshKind.Ring => GeometricPrimitive.Torus.New(_device, 1f, 0.05f, 96).ToMeshDraw(),
            VfxMeshKind.SoftGlowDisc => GeometricPrimitive.Plane.New(_device, 1f, 1f, 1, 1, 1f, 1f, false, false, NormalDirection.UpY).ToMeshDraw(),
            _ => GeometricPrimitive.Cube.New(_device).ToMeshDraw(),
        };
        _draws[kind] = draw;
        return draw;
    }
}
