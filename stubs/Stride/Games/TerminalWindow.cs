// Stands in for Stride (Stride.Games): the window of a game that runs its own loop, with its keyboard and mouse, and for
// ImGui's platform and renderer layers on it. The terminal plays the window: lines typed on standard input are its
// keys and clicks, and the text that ImGui lays out in it is printed.
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Text;
using Hexa.NET.ImGui;
using Stride.Input;

namespace Stride.Games;

/// <summary>
/// Each line typed on standard input is split into tokens, applied in order, one a frame: a <see cref="Keys"/> name
/// (any case) is pressed for that frame; "click X Y" moves ImGui's mouse to that window point and holds its left button
/// for that frame, and the next frame releases it and takes no token. After each draw the text of the frame's ImGui
/// windows, one "(x,y) text" line each, is printed when it differs from what was printed last, at most once a second of
/// game time. A closed or empty standard input ends the reading and the game plays on.
/// </summary>
internal sealed class TerminalWindow
{
    private static readonly TimeSpan PrintInterval = TimeSpan.FromSeconds(1);
    private readonly ConcurrentQueue<(Keys? Key, Vector2 Click)> _tokens = new();
    private bool _mouseHeld;
    private string? _printed;
    private TimeSpan? _printedAt;

    private TerminalWindow()
    {
    }

    public static TerminalWindow Open()
    {
        var window = new TerminalWindow();
        new Thread(window.ReadLines) { IsBackground = true, Name = "TerminalWindowInput" }.Start();
        return window;
    }

    private void ReadLines()
    {
        while (Console.In.ReadLine() is { } line)
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < words.Length; i++)
            {
                if (words[i].Equals("click", StringComparison.OrdinalIgnoreCase)
                    && i + 2 < words.Length
                    && float.TryParse(words[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(words[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    _tokens.Enqueue((null, new Vector2(x, y)));
                    i += 2;
                }
                else if (Enum.GetNames<Keys>().FirstOrDefault(name => name.Equals(words[i], StringComparison.OrdinalIgnoreCase)) is { } name)
                {
                    _tokens.Enqueue((Enum.Parse<Keys>(name), default));
                }
                else
                {
                    Console.Error.WriteLine($"window: '{words[i]}' is neither a key ({string.Join(", ", Enum.GetNames<Keys>())}) nor 'click X Y'");
                }
            }
        }
    }

    /// <summary>Releases last frame's key (and a held mouse button), then applies the next token.</summary>
    public void BeginFrame(InputManager? input)
    {
        if (input is not null) input.PressedKey = null;
        var hasImGui = !ImGui.GetCurrentContext().IsNull;
        if (_mouseHeld)
        {
            _mouseHeld = false;
            if (hasImGui) ImGui.GetIO().MouseDown[0] = false;
            return;
        }

        if (!_tokens.TryDequeue(out var token)) return;
        if (token.Key is { } key)
        {
            if (input is not null) input.PressedKey = key;
        }
        else if (hasImGui)
        {
            ImGui.GetIO().MousePos = token.Click;
            ImGui.GetIO().MouseDown[0] = true;
            _mouseHeld = true;
        }
    }

    /// <summary>Prints the text of the frame's ImGui windows when it changed and a second of game time has passed.</summary>
    public void Present(TimeSpan gameTime)
    {
        if (ImGui.GetCurrentContext().IsNull || (_printedAt is { } at && gameTime - at < PrintInterval)) return;
        var block = new StringBuilder();
        foreach (var list in ImGui.GetDrawData().CmdLists)
        {
            foreach (var primitive in list.Primitives)
            {
                if (primitive.Kind == ImDrawPrimitiveKind.Text && !string.IsNullOrEmpty(primitive.Text))
                    block.Append(CultureInfo.InvariantCulture, $"({MathF.Round(primitive.Points[0].X)},{MathF.Round(primitive.Points[0].Y)}) {primitive.Text}\n");
            }
        }

        var text = block.ToString();
        if (text.Length == 0 || text == _printed) return;
        _printed = text;
        _printedAt = gameTime;
        Console.Write(string.Create(CultureInfo.InvariantCulture, $"window at {gameTime.TotalSeconds:F1} s:\n{text}"));
    }
}
