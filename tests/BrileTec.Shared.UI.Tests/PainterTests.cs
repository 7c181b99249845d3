/*
 * Draws UI widgets into a live ImGui context and inspects the recorded primitives. The constructor
 * creates a context with a 1280x720 display and opens a frame, and Dispose destroys it, so each
 * test gets its own context. Painted counts the draw list's primitives before a paint call and
 * returns only the ones that call added. The tests cover the glyph's shapes and colours, the
 * shadow, fill, dim layers and clip of a window backdrop, and a button that clicks only on
 * release.
 */
using System.Numerics;
using Hexa.NET.ImGui;
using static Hexa.NET.ImGui.ImDrawPrimitiveKind;

namespace BrileTec.Shared.UI.Tests;

public sealed class PainterTests : IDisposable
{
    public PainterTests()
    {
        ImGui.CreateContext();
        ImGui.GetIO().DisplaySize = new Vector2(1280f, 720f);
        ImGui.NewFrame();
    }

    public void Dispose() => ImGui.DestroyContext();

    private static List<ImDrawPrimitive> Painted(ImDrawListPtr draw, Action paint)
    {
        var before = draw.Primitives.Count;
        paint();
        return draw.Primitives.Skip(before).ToList();
    }

    [Fact]
    public void GlyphPaintsItsShapesAtThePositionSizeAndColourGiven()
    {
        var draw = ImGui.GetWindowDrawList();
        var color = new Vector4(1f, 0.5f, 0f, 0.5f);
        // At position (100, 50) and size 10, the first triangle's first point lands at (91, 40).
        var shapes = Painted(draw, () => AggressionGlyph.Draw(draw, new Vector2(100f, 50f), 10f, color));

        Assert.Equal([TriangleFilled, TriangleFilled, QuadFilled, TriangleFilled, Line, Line, TriangleFilled, TriangleFilled], shapes.Select(s => s.Kind));
        Assert.Equal(91f, shapes[0].Points[0].X, 3);
        Assert.Equal(40f, shapes[0].Points[0].Y, 3);
        // The four body shapes use the given colour unchanged.
        Assert.All(shapes.Take(4), s => Assert.Equal(ImGui.GetColorU32(color), s.Color));
        // The eyes and teeth are ink, faded with the caller's alpha.
        Assert.All(shapes.Skip(4), s => Assert.Equal(ImGui.GetColorU32(UITheme.WithAlpha(UITheme.Colors.Ink, 0.5f)), s.Color));
        // The first line is 1.6 thick at size 10.
        Assert.Equal(1.6f, shapes[4].Thickness, 3);
    }

    [Fact]
    public void UnfocusedWindowBackdropCastsAShadowFillsAndDimsInsideTheViewportClip()
    {
        // The window is pinned at (100, 80). The shadow rectangle is offset from it by (2, 3) and
        // matches the window size.
        ImGui.SetNextWindowPos(new Vector2(100f, 80f));
        ImGui.Begin("panel");
        var draw = ImGui.GetWindowDrawList();
        var fill = new Vector4(0.2f, 0.3f, 0.3f, 1f);
        // An unfocused window gets three rectangles in this order: an ink shadow at alpha 0.29,
        // the given fill, then an ink dim overlay at alpha 0.10.
        var shapes = Painted(draw, () => WindowChromePainter.PaintCurrentWindowBackdrop(default, focused: false, shadowAlpha: 0.5f, backgroundFillColor: fill));
        var size = ImGui.GetWindowSize();
        ImGui.End();

        Assert.Equal([RectFilled, RectFilled, RectFilled], shapes.Select(s => s.Kind));
        Assert.Equal([new Vector2(102f, 83f), new Vector2(102f, 83f) + size], shapes[0].Points);
        Assert.Equal(ImGui.GetColorU32(UITheme.WithAlpha(UITheme.Colors.Ink, 0.29f)), shapes[0].Color);
        Assert.Equal(ImGui.GetColorU32(fill), shapes[1].Color);
        Assert.Equal(ImGui.GetColorU32(UITheme.WithAlpha(UITheme.Colors.Ink, 0.10f)), shapes[2].Color);
        // Every rectangle is clipped to the full 1280x720 viewport. The clip stack is empty
        // afterwards, so the painter leaves no clip rectangle pushed.
        Assert.All(shapes, s => Assert.Equal(new Vector4(0f, 0f, 1280f, 720f), s.ClipRect));
        Assert.Empty(draw.Handle.ClipRectStack);
    }

    [Fact]
    public void ButtonReportsAClickOnlyWhenTheMouseIsReleasedOverIt()
    {
        var io = ImGui.GetIO();
        // Each call runs one new frame with the given mouse position and left-button state and
        // returns whether the button reported a click in that frame.
        bool Frame(Vector2 mouse, bool down)
        {
            io.MousePos = mouse;
            io.MouseDown[0] = down;
            ImGui.NewFrame();
            return UIActionGlyphs.Button("bag", "Inventory", UIActionGlyph.Inventory);
        }

        // The button is laid out at the window cursor, so 5 px in from the cursor position is over
        // it.
        var over = ImGui.GetCursorScreenPos() + new Vector2(5f, 5f);
        // Hover, press, then release over the button: only the release frame reports a click.
        Assert.False(Frame(over, false));
        Assert.False(Frame(over, true));
        Assert.True(Frame(over, false));
        // Pressed over it but released elsewhere: no click.
        Assert.False(Frame(over, true));
        Assert.False(Frame(new Vector2(1000f, 600f), false));
        // With room to spare the label is drawn whole.
        Assert.Contains(ImGui.GetWindowDrawList().Primitives, p => p.Text == "Inventory");
    }
}
