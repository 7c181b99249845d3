// Stands in for Hexa.NET.ImGui (Dear ImGui bindings, not served by the package registry): the draw list. Nothing is
// tessellated or rendered; each primitive a caller adds is kept as an ImDrawPrimitive (with the clip rectangle in force),
// and PrimWriteVtx/PrimWriteIdx fill real vertex and index buffers, so a painter's output can be read back.
using System.Numerics;

namespace Hexa.NET.ImGui;

public enum ImDrawPrimitiveKind
{
    Line,
    Rect,
    RectFilled,
    Circle,
    CircleFilled,
    Triangle,
    TriangleFilled,
    Quad,
    QuadFilled,
    BezierCubic,
    BezierQuadratic,
    Text,
    PathStroke,
    PathFillConvex,
}

/// <summary>One recorded draw call. Points are the call's corners, end points, control points or path; circles keep
/// their centre in Points[0]. ClipRect is (min.x, min.y, max.x, max.y).</summary>
public sealed record ImDrawPrimitive(
    ImDrawPrimitiveKind Kind,
    Vector2[] Points,
    uint Color,
    float Thickness = 0f,
    float Rounding = 0f,
    ImDrawFlags Flags = ImDrawFlags.None,
    float Radius = 0f,
    int Segments = 0,
    string? Text = null,
    float FontSize = 0f)
{
    public Vector4 ClipRect { get; init; }
}

public struct ImDrawVert
{
    public Vector2 Pos;
    public Vector2 Uv;
    public uint Col;
}

public sealed class ImDrawList
{
    // Dear ImGui's "no clipping" rectangle.
    internal static readonly Vector4 FullscreenClip = new(-8192f, -8192f, 8192f, 8192f);

    public List<ImDrawPrimitive> Primitives { get; } = new();
    public List<ImDrawVert> VtxBuffer { get; } = new();
    public List<ushort> IdxBuffer { get; } = new();
    public Stack<Vector4> ClipRectStack { get; } = new();
    internal List<Vector2> Path { get; } = new();

    public Vector4 CurrentClipRect => ClipRectStack.Count > 0 ? ClipRectStack.Peek() : FullscreenClip;

    internal void Clear()
    {
        Primitives.Clear();
        VtxBuffer.Clear();
        IdxBuffer.Clear();
        ClipRectStack.Clear();
        Path.Clear();
    }
}

/// <summary>A frame's draw lists, one per window drawn (<see cref="ImGui.GetDrawData"/>).</summary>
public sealed class ImDrawData
{
    public List<ImDrawListPtr> CmdLists { get; } = new();
}

public readonly struct ImDrawListPtr
{
    public ImDrawListPtr(ImDrawList handle) => Handle = handle;

    public ImDrawList Handle { get; }
    public IReadOnlyList<ImDrawPrimitive> Primitives => Handle.Primitives;

    public uint VtxCurrentIdx => (uint)Handle.VtxBuffer.Count;

    private void Add(ImDrawPrimitive primitive) => Handle.Primitives.Add(primitive with { ClipRect = Handle.CurrentClipRect });

    public void AddLine(Vector2 p1, Vector2 p2, uint col, float thickness = 1f)
        => Add(new(ImDrawPrimitiveKind.Line, [p1, p2], col, thickness));

    public void AddRect(Vector2 pMin, Vector2 pMax, uint col, float rounding = 0f, ImDrawFlags flags = ImDrawFlags.None, float thickness = 1f)
        => Add(new(ImDrawPrimitiveKind.Rect, [pMin, pMax], col, thickness, rounding, flags));

    public void AddRectFilled(Vector2 pMin, Vector2 pMax, uint col, float rounding = 0f, ImDrawFlags flags = ImDrawFlags.None)
        => Add(new(ImDrawPrimitiveKind.RectFilled, [pMin, pMax], col, 0f, rounding, flags));

    public void AddCircle(Vector2 center, float radius, uint col, int numSegments = 0, float thickness = 1f)
        => Add(new(ImDrawPrimitiveKind.Circle, [center], col, thickness, Radius: radius, Segments: numSegments));

    public void AddCircleFilled(Vector2 center, float radius, uint col, int numSegments = 0)
        => Add(new(ImDrawPrimitiveKind.CircleFilled, [center], col, Radius: radius, Segments: numSegments));

    public void AddTriangle(Vector2 p1, Vector2 p2, Vector2 p3, uint col, float thickness = 1f)
        => Add(new(ImDrawPrimitiveKind.Triangle, [p1, p2, p3], col, thickness));

    public void AddTriangleFilled(Vector2 p1, Vector2 p2, Vector2 p3, uint col)
        => Add(new(ImDrawPrimitiveKind.TriangleFilled, [p1, p2, p3], col));

    public void AddQuad(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, uint col, float thickness = 1f)
        => Add(new(ImDrawPrimitiveKind.Quad, [p1, p2, p3, p4], col, thickness));

    public void AddQuadFilled(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, uint col)
        => Add(new(ImDrawPrimitiveKind.QuadFilled, [p1, p2, p3, p4], col));

    public void AddBezierCubic(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, uint col, float thickness, int numSegments = 0)
        => Add(new(ImDrawPrimitiveKind.BezierCubic, [p1, p2, p3, p4], col, thickness, Segments: numSegments));

    public void AddBezierQuadratic(Vector2 p1, Vector2 p2, Vector2 p3, uint col, float thickness, int numSegments = 0)
        => Add(new(ImDrawPrimitiveKind.BezierQuadratic, [p1, p2, p3], col, thickness, Segments: numSegments));

    /// <summary>Text in the current font at the current font size.</summary>
    public void AddText(Vector2 pos, uint col, string text)
        => Add(new(ImDrawPrimitiveKind.Text, [pos], col, Text: text, FontSize: ImGui.GetFontSize()));

    /// <summary>
    /// The font argument is ignored here and only fontSize is kept, whereas Dear ImGui draws the
    /// text with the given font.
    /// </summary>
    public void AddText(ImFontPtr font, float fontSize, Vector2 pos, uint col, string text)
        => Add(new(ImDrawPrimitiveKind.Text, [pos], col, Text: text, FontSize: fontSize));

    public void PathClear() => Handle.Path.Clear();

    public void PathLineTo(Vector2 pos) => Handle.Path.Add(pos);

    public void PathArcTo(Vector2 center, float radius, float aMin, float aMax, int numSegments = 0)
    {
        // Like Dear ImGui, a radius under half a pixel collapses the arc to its centre.
        if (radius < 0.5f)
        {
            Handle.Path.Add(center);
            return;
        }

        // Dear ImGui works out a segment count from the radius when numSegments is zero or less;
        // this stub always uses 12 then.
        var segments = numSegments > 0 ? numSegments : 12;
        for (var i = 0; i <= segments; i++)
        {
            var a = aMin + (aMax - aMin) * i / segments;
            Handle.Path.Add(center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius);
        }
    }

    /// <summary>Continues the path from its last point along a cubic Bézier through p2, p3 to p4.</summary>
    public void PathBezierCubicCurveTo(Vector2 p2, Vector2 p3, Vector2 p4, int numSegments = 0)
    {
        var p1 = Handle.Path.Count > 0 ? Handle.Path[^1] : p2;
        // A zero count here also gives a fixed 12 steps, where Dear ImGui picks the count from its
        // curve tessellation tolerance.
        var segments = numSegments > 0 ? numSegments : 12;
        for (var i = 1; i <= segments; i++)
        {
            float t = i / (float)segments, u = 1f - t;
            Handle.Path.Add(u * u * u * p1 + 3f * u * u * t * p2 + 3f * u * t * t * p3 + t * t * t * p4);
        }
    }

    public void PathFillConvex(uint col)
    {
        Add(new(ImDrawPrimitiveKind.PathFillConvex, Handle.Path.ToArray(), col));
        Handle.Path.Clear();
    }

    public void PathStroke(uint col, ImDrawFlags flags = ImDrawFlags.None, float thickness = 1f)
    {
        Add(new(ImDrawPrimitiveKind.PathStroke, Handle.Path.ToArray(), col, thickness, Flags: flags));
        Handle.Path.Clear();
    }

    public void PushClipRect(Vector2 clipRectMin, Vector2 clipRectMax, bool intersect = false)
    {
        var rect = new Vector4(clipRectMin.X, clipRectMin.Y, clipRectMax.X, clipRectMax.Y);
        if (intersect)
        {
            var current = Handle.CurrentClipRect;
            rect = new Vector4(MathF.Max(rect.X, current.X), MathF.Max(rect.Y, current.Y),
                MathF.Min(rect.Z, current.Z), MathF.Min(rect.W, current.W));
        }

        Handle.ClipRectStack.Push(rect);
    }

    public void PopClipRect() => Handle.ClipRectStack.Pop();

    /// <summary>
    /// Only list capacity is raised here, and PrimWriteVtx and PrimWriteIdx append by themselves,
    /// so unlike Dear ImGui, vertices and indices can be written without reserving room first.
    /// </summary>
    public void PrimReserve(int idxCount, int vtxCount)
    {
        Handle.IdxBuffer.Capacity = Math.Max(Handle.IdxBuffer.Capacity, Handle.IdxBuffer.Count + idxCount);
        Handle.VtxBuffer.Capacity = Math.Max(Handle.VtxBuffer.Capacity, Handle.VtxBuffer.Count + vtxCount);
    }

    public void PrimWriteVtx(Vector2 pos, Vector2 uv, uint col) => Handle.VtxBuffer.Add(new ImDrawVert { Pos = pos, Uv = uv, Col = col });

    public void PrimWriteIdx(ushort idx) => Handle.IdxBuffer.Add(idx);
}
