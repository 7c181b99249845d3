// Stands in for Hexa.NET.ImGui (Dear ImGui bindings, not served by the package registry): the ImGui statics called by
// the BrileTec UI (008), the simulation host (002) and the UI tests. There is no renderer and no font atlas: windows,
// style colour/var stacks, fonts, the cursor layout, the last item and the mouse buttons are kept as plain state, and
// every draw call lands in the window's draw list (ImDrawListPtr.Primitives), where it can be read back.
// Text is measured with a fixed advance: half the font size per character, the full size per East Asian character
// (U+1100 and above); lines are FontSize tall and wrap by character.
using System.Numerics;

namespace Hexa.NET.ImGui;

public static class ImGui
{
    private static ImGuiContext? s_current;

    private static ImGuiContext G => s_current ?? throw new InvalidOperationException("No current ImGui context: call ImGui.CreateContext first.");

    private static ImGuiWindow Window => G.WindowStack.Count > 0 ? G.WindowStack.Peek() : throw new InvalidOperationException("No current window: call ImGui.NewFrame first.");

    // ---- context and frame ----

    /// <summary>Creates a context; as in Dear ImGui it becomes current only when none is.</summary>
    public static ImGuiContextPtr CreateContext()
    {
        var context = new ImGuiContext();
        s_current ??= context;
        return new ImGuiContextPtr(context);
    }

    public static void DestroyContext()
    {
        s_current = null;
    }

    public static ImGuiContextPtr GetCurrentContext() => new(s_current);

    /// <summary>
    /// Starts a frame: the main viewport takes the IO display size, mouse presses since the last frame become clicks, an
    /// active item that was not submitted last frame loses the mouse, and the implicit "Debug##Default" window begins.
    /// </summary>
    public static void NewFrame()
    {
        var g = G;
        g.FrameCount++;
        g.MainViewport.Pos = Vector2.Zero;
        g.MainViewport.Size = g.IO.DisplaySize;
        for (var i = 0; i < g.IO.MouseDown.Length; i++)
        {
            g.MouseClicked[i] = g.IO.MouseDown[i] && !g.MouseDownPrevious[i];
            g.MouseDownPrevious[i] = g.IO.MouseDown[i];
        }

        if (!g.ActiveIdIsAlive) g.ActiveId = null;
        g.ActiveIdIsAlive = false;
        g.WindowStack.Clear();
        Begin("Debug##Default");
    }

    public static ImGuiIOPtr GetIO() => new(G.IO);

    /// <summary>
    /// The draw lists of the windows begun this frame, in the order the windows were first made: what a renderer would
    /// draw. Dear ImGui builds them in Render; here the frame has no end, so they hold what was laid out so far.
    /// </summary>
    public static ImDrawData GetDrawData()
    {
        var g = G;
        var data = new ImDrawData();
        foreach (var window in g.Windows.Values)
        {
            if (window.LastFrameActive == g.FrameCount) data.CmdLists.Add(new ImDrawListPtr(window.DrawList));
        }

        return data;
    }

    public static ImGuiStylePtr GetStyle() => new(G.Style);

    public static ImGuiViewportPtr GetMainViewport() => new(G.MainViewport);

    // ---- windows ----

    public static void SetNextWindowPos(Vector2 pos, ImGuiCond cond = ImGuiCond.None, Vector2 pivot = default) => G.NextWindowPos = (pos, pivot);

    public static void SetNextWindowBgAlpha(float alpha) => G.NextWindowBgAlpha = alpha;

    /// <summary>
    /// Begins (or appends to) a window. The first Begin of a frame clears its draw list and paints its background and
    /// border from the current style; an AlwaysAutoResize window takes the size of last frame's content.
    /// </summary>
    public static bool Begin(string name, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        var g = G;
        if (!g.Windows.TryGetValue(name, out var window)) g.Windows[name] = window = new ImGuiWindow(name);
        var style = g.Style;
        window.Flags = flags;
        window.Padding = style.WindowPadding;
        if ((flags & ImGuiWindowFlags.AlwaysAutoResize) != 0 && window.ContentSize != Vector2.Zero)
            window.Size = window.ContentSize + style.WindowPadding * 2f;
        if (g.NextWindowPos is { } next) window.Pos = next.Pos - next.Pivot * window.Size;
        g.NextWindowPos = null;

        if (window.LastFrameActive != g.FrameCount)
        {
            window.LastFrameActive = g.FrameCount;
            window.DrawList.Clear();
            var draw = new ImDrawListPtr(window.DrawList);
            var background = style.Colors[ImGuiCol.WindowBg];
            background.W = g.NextWindowBgAlpha ?? background.W;
            draw.AddRectFilled(window.Pos, window.Pos + window.Size, GetColorU32(background), style.WindowRounding);
            if (style.WindowBorderSize > 0f)
                draw.AddRect(window.Pos, window.Pos + window.Size, GetColorU32(style.Colors[ImGuiCol.Border]), style.WindowRounding, ImDrawFlags.None, style.WindowBorderSize);
        }

        g.NextWindowBgAlpha = null;
        window.CursorStartPos = window.CursorPos = window.CursorMaxPos = window.Pos + window.Padding;
        window.SameLineHeight = 0f;
        g.WindowStack.Push(window);
        return true;
    }

    public static void End()
    {
        var window = G.WindowStack.Pop();
        window.ContentSize = window.CursorMaxPos - window.CursorStartPos;
    }

    public static ImDrawListPtr GetWindowDrawList() => new(Window.DrawList);

    public static Vector2 GetWindowPos() => Window.Pos;

    public static Vector2 GetWindowSize() => Window.Size;

    public static Vector2 GetContentRegionAvail()
    {
        var window = Window;
        return window.Pos + window.Size - window.Padding - window.CursorPos;
    }

    // ---- style stacks ----

    public static void PushStyleColor(ImGuiCol idx, Vector4 col)
    {
        var colors = G.Style.Colors;
        G.ColorStack.Push((idx, colors[idx]));
        colors[idx] = col;
    }

    public static void PopStyleColor(int count = 1)
    {
        for (var i = 0; i < count; i++)
        {
            var (index, previous) = G.ColorStack.Pop();
            G.Style.Colors[index] = previous;
        }
    }

    public static void PushStyleVar(ImGuiStyleVar idx, float val) => PushStyleVar(idx, new Vector2(val, 0f));

    /// <summary>Float variables travel in X.</summary>
    public static void PushStyleVar(ImGuiStyleVar idx, Vector2 val)
    {
        G.StyleVarStack.Push((idx, GetStyleVar(idx)));
        SetStyleVar(idx, val);
    }

    public static void PopStyleVar(int count = 1)
    {
        for (var i = 0; i < count; i++)
        {
            var (index, previous) = G.StyleVarStack.Pop();
            SetStyleVar(index, previous);
        }
    }

    private static Vector2 GetStyleVar(ImGuiStyleVar idx) => idx switch
    {
        ImGuiStyleVar.WindowPadding => G.Style.WindowPadding,
        ImGuiStyleVar.WindowRounding => new Vector2(G.Style.WindowRounding, 0f),
        ImGuiStyleVar.WindowBorderSize => new Vector2(G.Style.WindowBorderSize, 0f),
        _ => throw new ArgumentOutOfRangeException(nameof(idx)),
    };

    private static void SetStyleVar(ImGuiStyleVar idx, Vector2 val)
    {
        switch (idx)
        {
            case ImGuiStyleVar.WindowPadding: G.Style.WindowPadding = val; break;
            case ImGuiStyleVar.WindowRounding: G.Style.WindowRounding = val.X; break;
            case ImGuiStyleVar.WindowBorderSize: G.Style.WindowBorderSize = val.X; break;
            default: throw new ArgumentOutOfRangeException(nameof(idx));
        }
    }

    /// <summary>Disabled items are drawn at Style.DisabledAlpha and cannot be activated.</summary>
    public static void BeginDisabled(bool disabled = true)
    {
        G.DisabledStack.Push(disabled);
        if (disabled) G.DisabledDepth++;
    }

    public static void EndDisabled()
    {
        if (G.DisabledStack.Pop()) G.DisabledDepth--;
    }

    // ---- fonts and text ----

    public static ImFontPtr GetFont() => new(G.CurrentFont);

    public static float GetFontSize() => G.CurrentFont.FontSize;

    /// <summary>A null font keeps the current one, so a push always has its pop.</summary>
    public static void PushFont(ImFontPtr font) => G.FontStack.Push(font.Handle ?? G.CurrentFont);

    public static void PopFont() => G.FontStack.Pop();

    public static float GetTextLineHeight() => GetFontSize();

    public static float GetFrameHeight() => GetFontSize() + G.Style.FramePadding.Y * 2f;

    public static Vector2 GetFontTexUvWhitePixel() => Vector2.Zero; // the stand-in atlas keeps its white texel at the origin

    public static Vector2 CalcTextSize(string text, bool hideTextAfterDoubleHash = false, float wrapWidth = -1f)
    {
        if (hideTextAfterDoubleHash && text.IndexOf("##", StringComparison.Ordinal) is var cut and >= 0) text = text[..cut];
        var fontSize = GetFontSize();
        float width = 0f, line = 0f;
        var lines = 1;
        foreach (var rune in text.EnumerateRunes())
        {
            if (rune.Value == '\n')
            {
                width = MathF.Max(width, line);
                line = 0f;
                lines++;
                continue;
            }

            var advance = rune.Value >= 0x1100 ? fontSize : fontSize * 0.5f;
            if (wrapWidth > 0f && line > 0f && line + advance > wrapWidth)
            {
                width = MathF.Max(width, line);
                line = 0f;
                lines++;
            }

            line += advance;
        }

        return new Vector2(MathF.Max(width, line), lines * fontSize);
    }

    public static void PushTextWrapPos(float wrapLocalPosX = 0f) => Window.TextWrapPosStack.Push(wrapLocalPosX);

    public static void PopTextWrapPos() => Window.TextWrapPosStack.Pop();

    /// <summary>Text at the cursor in the Text colour, wrapped at the pushed wrap position (0 = the content edge).</summary>
    public static void TextUnformatted(string text)
    {
        var window = Window;
        var wrapPos = window.TextWrapPosStack.Count > 0 ? window.TextWrapPosStack.Peek() : -1f;
        var wrapWidth = wrapPos < 0f
            ? -1f
            : MathF.Max(1f, (wrapPos == 0f ? window.Pos.X + window.Size.X - window.Padding.X : window.Pos.X + wrapPos) - window.CursorPos.X);
        var size = CalcTextSize(text, false, wrapWidth);
        new ImDrawListPtr(window.DrawList).AddText(window.CursorPos, GetColorU32(G.Style.Colors[ImGuiCol.Text]), text);
        AddItem(size, null);
    }

    public static void TextColored(Vector4 col, string text)
    {
        PushStyleColor(ImGuiCol.Text, col);
        TextUnformatted(text);
        PopStyleColor();
    }

    // ---- colours ----

    public static uint ColorConvertFloat4ToU32(Vector4 col)
    {
        static uint Channel(float v) => (uint)(Math.Clamp(v, 0f, 1f) * 255f + 0.5f);
        return Channel(col.X) | (Channel(col.Y) << 8) | (Channel(col.Z) << 16) | (Channel(col.W) << 24);
    }

    /// <summary>The colour with its alpha scaled by the style alpha (and the disabled alpha inside BeginDisabled).</summary>
    public static uint GetColorU32(Vector4 col)
    {
        var style = G.Style;
        col.W *= style.Alpha * (G.DisabledDepth > 0 ? style.DisabledAlpha : 1f);
        return ColorConvertFloat4ToU32(col);
    }

    // ---- cursor and layout ----

    public static Vector2 GetCursorScreenPos() => Window.CursorPos;

    public static void SetCursorScreenPos(Vector2 pos)
    {
        var window = Window;
        window.CursorPos = pos;
        window.CursorMaxPos = Vector2.Max(window.CursorMaxPos, pos);
    }

    public static float GetCursorPosX() => Window.CursorPos.X - Window.Pos.X;

    /// <summary>Puts the next item on the line of the previous one, after spacing (or at offsetFromStartX from the window).</summary>
    public static void SameLine(float offsetFromStartX = 0f, float spacing = -1f)
    {
        var window = Window;
        var x = offsetFromStartX != 0f
            ? window.Pos.X + offsetFromStartX
            : window.PrevItemPos.X + window.PrevItemSize.X + (spacing < 0f ? G.Style.ItemSpacing.X : spacing);
        window.CursorPos = new Vector2(x, window.PrevItemPos.Y);
        window.SameLineHeight = MathF.Max(window.SameLineHeight, window.PrevItemSize.Y);
    }

    public static void Dummy(Vector2 size) => AddItem(size, null);

    // ---- items ----

    /// <summary>
    /// A button without visuals. As in Dear ImGui it is pressed when the left mouse button, clicked over it, is released
    /// over it; a disabled button never becomes active.
    /// </summary>
    public static bool InvisibleButton(string strId, Vector2 size)
    {
        var g = G;
        var window = Window;
        var avail = GetContentRegionAvail();
        size = new Vector2(size.X < 0f ? MathF.Max(4f, avail.X + size.X) : size.X, size.Y < 0f ? MathF.Max(4f, avail.Y + size.Y) : size.Y);
        var item = AddItem(size, window.Name + "/" + strId);
        if (item.Disabled)
        {
            if (g.ActiveId == item.Id) g.ActiveId = null;
            return false;
        }

        var hovered = item.Hovered && (g.ActiveId is null || g.ActiveId == item.Id);
        if (hovered && g.MouseClicked[0]) g.ActiveId = item.Id;
        if (g.ActiveId != item.Id) return false;
        g.ActiveIdIsAlive = true;
        if (g.IO.MouseDown[0]) return false;
        g.ActiveId = null;
        return hovered;
    }

    public static bool IsItemHovered(ImGuiHoveredFlags flags = ImGuiHoveredFlags.None)
    {
        var item = G.LastItem;
        if (!item.Hovered) return false;
        if (item.Disabled && (flags & ImGuiHoveredFlags.AllowWhenDisabled) == 0) return false;
        // Another item holding the mouse blocks hover.
        return G.ActiveId is null || G.ActiveId == item.Id;
    }

    public static bool IsItemActive() => G.ActiveId is not null && G.ActiveId == G.LastItem.Id;

    public static Vector2 GetItemRectMin() => G.LastItem.Min;

    public static Vector2 GetItemRectMax() => G.LastItem.Max;

    /// <summary>Places an item of the given size at the cursor, advances the layout and makes it the last item.</summary>
    private static ImGuiLastItem AddItem(Vector2 size, string? id)
    {
        var g = G;
        var window = Window;
        var min = window.CursorPos;
        var max = min + size;
        window.PrevItemPos = min;
        window.PrevItemSize = size;
        window.CursorMaxPos = Vector2.Max(window.CursorMaxPos, max);
        var lineHeight = MathF.Max(size.Y, window.SameLineHeight);
        window.SameLineHeight = 0f;
        window.CursorPos = new Vector2(window.Pos.X + window.Padding.X, min.Y + lineHeight + g.Style.ItemSpacing.Y);
        var mouse = g.IO.MousePos;
        var hovered = (window.Flags & ImGuiWindowFlags.NoMouseInputs) == 0
            && mouse.X >= min.X && mouse.Y >= min.Y && mouse.X < max.X && mouse.Y < max.Y;
        return g.LastItem = new ImGuiLastItem(id, min, max, hovered, g.DisabledDepth > 0);
    }
}
