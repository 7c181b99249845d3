// Stands in for Stride (Stride.Extensions): turning a primitive into a mesh draw.
using Stride.Graphics;
using Stride.Graphics.GeometricPrimitives;
using Stride.Rendering;

namespace Stride.Extensions;

public static class GeometricPrimitiveExtensions
{
    public static MeshDraw ToMeshDraw(this GeometricPrimitive primitive)
    {
        ArgumentNullException.ThrowIfNull(primitive);
        return new MeshDraw { PrimitiveType = PrimitiveType.TriangleList };
    }
}
