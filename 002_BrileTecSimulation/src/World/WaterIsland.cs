using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// 水域の島の楕円形状。中心と X・Z 各軸の半径を持ち、XZ 平面上での内外判定を行う。
/// 中心 Y と形状だけを持ち、ワールドの原点オフセットは介さないので呼出側が座標を揃える。
/// </summary>
public readonly record struct WaterIsland(Vector3 Center, float RadiusX, float RadiusZ)
{
    /// <summary>点 (worldX, worldZ) が楕円内（境界を含む）なら真。いずれかの半径が 0 以下なら偽。</summary>
    public bool Contains(float worldX, float worldZ)
    {
        if (RadiusX <= 0 || RadiusZ <= 0) return false;
        // Scaling by each radius maps the ellipse to a unit circle: radii 4 and 2 with offset (2,
        // 1) give 0.5, inside.
        float nx = (worldX - Center.X) / RadiusX;
        float nz = (worldZ - Center.Z) / RadiusZ;
        return nx * nx + nz * nz <= 1f;
    }
}
