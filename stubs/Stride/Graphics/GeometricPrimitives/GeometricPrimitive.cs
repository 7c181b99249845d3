// Stands in for Stride (Stride.Graphics.GeometricPrimitives): primitive shapes made on a device. They hold no vertices.
namespace Stride.Graphics.GeometricPrimitives;

/// <summary>
/// Every New here ignores its size, tessellation, texture-scale and handedness arguments and
/// returns a primitive with no geometry, where Stride generates vertex and index buffers from them.
/// </summary>
public sealed class GeometricPrimitive : GraphicsResourceBase
{
    private GeometricPrimitive(GraphicsDevice device)
        : base(device)
    {
    }

    public static class Capsule
    {
        public static GeometricPrimitive New(GraphicsDevice device, float length = 1f, float radius = 0.5f, int tessellation = 8, float uScale = 1f, float vScale = 1f, bool toLeftHanded = false)
            => new(device);
    }

    public static class Cube
    {
        public static GeometricPrimitive New(GraphicsDevice device, float size = 1f, float uScale = 1f, float vScale = 1f, bool toLeftHanded = false)
            => new(device);

        public static GeometricPrimitive New(GraphicsDevice device, Core.Mathematics.Vector3 size, float uScale = 1f, float vScale = 1f, bool toLeftHanded = false)
            => new(device);
    }

    public static class Cylinder
    {
        public static GeometricPrimitive New(GraphicsDevice device, float height = 1f, float radius = 0.5f, int tessellation = 32, float uScale = 1f, float vScale = 1f, bool toLeftHanded = false)
            => new(device);
    }

    public static class Plane
    {
        public static GeometricPrimitive New(GraphicsDevice device, float sizeX = 1f, float sizeY = 1f, int tessellationX = 1, int tessellationY = 1, float uFactor = 1f, float vFactor = 1f, bool generateBackFace = false, bool toLeftHanded = false, NormalDirection normalDirection = NormalDirection.UpZ)
            => new(device);
    }

    public static class Sphere
    {
        public static GeometricPrimitive New(GraphicsDevice device, float radius = 0.5f, int tessellation = 16, float uScale = 1f, float vScale = 1f, bool toLeftHanded = false)
            => new(device);
    }

    public static class Torus
    {
        public static GeometricPrimitive New(GraphicsDevice device, float majorRadius = 0.5f, float minorRadius = 0.16666f, int tessellation = 32, float uScale = 1f, float vScale = 1f, bool toLeftHanded = false)
            => new(device);
    }
}

public enum NormalDirection
{
    UpZ,
    UpY,
}
