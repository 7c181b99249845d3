// Stands in for Hexa.NET.ImGui (Dear ImGui bindings, not served by the package registry): the context and the
// IO, style, viewport, font and window state behind the ImGui statics, with the *Ptr handles callers hold.
// Values start at Dear ImGui's defaults (dark style, 13 px default font, 400x400 new windows at 60,60).
using System.Numerics;

namespace Hexa.NET.ImGui;

public sealed class ImGuiIO
{
    public Vector2 DisplaySize = new(-1f, -1f);
    // Dear ImGui's "no mouse" position.
    public Vector2 MousePos = new(-float.MaxValue, -float.MaxValue);
    public readonly bool[] MouseDown = new bool[5];
    public bool NavVisible;
}

public readonly struct ImGuiIOPtr
{
    public ImGuiIOPtr(ImGuiIO handle) => Handle = handle;
    public ImGuiIO Handle { get; }
    public ref Vector2 DisplaySize => ref Handle.DisplaySize;
    public ref Vector2 MousePos => ref Handle.MousePos;
    public Span<bool> MouseDown => Handle.MouseDown;
    public ref bool NavVisible => ref Handle.NavVisible;
}

public sealed class ImGuiStyle
{
    public float Alpha = 1f;
    public float DisabledAlpha = 0.6f;
    public Vector2 WindowPadding = new(8f, 8f);
    public float WindowRounding;
    public float WindowBorderSize = 1f;
    public Vector2 FramePadding = new(4f, 3f);
    public float FrameRounding;
    public Vector2 ItemSpacing = new(8f, 4f);
    /// <summary>
    /// Only Text, WindowBg and Border have entries in this stub, so reading any other ImGuiCol from
    /// it throws KeyNotFoundException, unlike Dear ImGui, whose style holds a colour for every
    /// ImGuiCol.
    /// </summary>
    public readonly Dictionary<ImGuiCol, Vector4> Colors = new()
    {
        [ImGuiCol.Text] = new(1f, 1f, 1f, 1f),
        [ImGuiCol.WindowBg] = new(0.06f, 0.06f, 0.06f, 0.94f),
        [ImGuiCol.Border] = new(0.43f, 0.43f, 0.50f, 0.50f),
    };
}

public readonly struct ImGuiStylePtr
{
    public ImGuiStylePtr(ImGuiStyle handle) => Handle = handle;
    public ImGuiStyle Handle { get; }
    public ref Vector2 FramePadding => ref Handle.FramePadding;
    public ref float FrameRounding => ref Handle.FrameRounding;
    public ref float WindowRounding => ref Handle.WindowRounding;
}

public sealed class ImGuiViewport
{
    public Vector2 Pos;
    public Vector2 Size;
}

public readonly struct ImGuiViewportPtr
{
    public ImGuiViewportPtr(ImGuiViewport handle) => Handle = handle;
    public ImGuiViewport Handle { get; }
    public ref Vector2 Pos => ref Handle.Pos;
    public ref Vector2 Size => ref Handle.Size;
}

public sealed class ImFont
{
    public ImFont(float fontSize) => FontSize = fontSize;
    public float FontSize { get; }
}

public readonly struct ImFontPtr
{
    public ImFontPtr(ImFont? handle) => Handle = handle;
    public ImFont? Handle { get; }
}

public readonly struct ImGuiContextPtr
{
    public ImGuiContextPtr(ImGuiContext? handle) => Handle = handle;
    public ImGuiContext? Handle { get; }
    public bool IsNull => Handle is null;
}

public sealed class ImGuiContext
{
    internal readonly ImGuiIO IO = new();
    internal readonly ImGuiStyle Style = new();
    internal readonly ImGuiViewport MainViewport = new();
    internal readonly ImFont DefaultFont = new(13f);
    internal readonly Stack<ImFont> FontStack = new();
    internal readonly Dictionary<string, ImGuiWindow> Windows = new();
    internal readonly Stack<ImGuiWindow> WindowStack = new();
    internal readonly Stack<(ImGuiCol Index, Vector4 Previous)> ColorStack = new();
    internal readonly Stack<(ImGuiStyleVar Index, Vector2 Previous)> StyleVarStack = new();
    internal readonly Stack<bool> DisabledStack = new();
    internal int DisabledDepth;
    internal int FrameCount;
    internal (Vector2 Pos, Vector2 Pivot)? NextWindowPos;
    internal float? NextWindowBgAlpha;
    internal readonly bool[] MouseDownPrevious = new bool[5];
    internal readonly bool[] MouseClicked = new bool[5];
    internal string? ActiveId;
    internal bool ActiveIdIsAlive;
    internal ImGuiLastItem LastItem;

    internal ImFont CurrentFont => FontStack.Count > 0 ? FontStack.Peek() : DefaultFont;
}

internal readonly record struct ImGuiLastItem(string? Id, Vector2 Min, Vector2 Max, bool Hovered, bool Disabled);

internal sealed class ImGuiWindow
{
    public ImGuiWindow(string name) => Name = name;

    public string Name { get; }
    public Vector2 Pos = new(60f, 60f);
    public Vector2 Size = new(400f, 400f);
    public ImGuiWindowFlags Flags;
    public Vector2 Padding;
    public Vector2 CursorStartPos;
    public Vector2 CursorPos;
    public Vector2 CursorMaxPos;
    public Vector2 ContentSize;
    public Vector2 PrevItemPos;
    public Vector2 PrevItemSize;
    public float SameLineHeight;
    public int LastFrameActive = -1;
    public readonly Stack<float> TextWrapPosStack = new();
    public readonly ImDrawList DrawList = new();
}
