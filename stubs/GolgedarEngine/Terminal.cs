// Stands in for GolgedarEngine (the host 2D game engine; not served by any registry): the window's keyboard, mouse
// and screen for a program run in a terminal (EngineSettings.Terminal). Each line typed on standard input is split
// into tokens that Run applies in order, one a frame; the text a frame lays out is printed to standard output with
// its window position when it changed, at most once a second of simulated time.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using SFML.System;
using SFML.Window;

namespace GolgedarEngine;

internal sealed class Terminal
{
    private static readonly Dictionary<string, Keyboard.Key> KeyNames = Enum.GetValues<Keyboard.Key>()
        .Where(key => key != Keyboard.Key.Unknown).ToDictionary(key => key.ToString());

    private readonly Engine _engine;
    private readonly ConcurrentQueue<Step> _steps = new();
    private readonly Dictionary<Keyboard.Key, int> _held = [];
    private Step? _down;
    private string _printed = string.Empty;
    private double? _printedAt;

    /// <summary>One token: the mouse moved to <paramref name="At"/>, then the keys and the button pressed for one
    /// frame, or the keys held down for <paramref name="Seconds"/> when that is above zero.</summary>
    private sealed record Step(Keyboard.Key[] Keys, Mouse.Button? Button = null, Vector2f? At = null, double Seconds = 0);

    /// <summary>Starts reading standard input on a background thread; a closed or empty input just ends it.</summary>
    public Terminal(Engine engine)
    {
        _engine = engine;
        new Thread(() =>
        {
            while (Console.In.ReadLine() is { } line)
                Parse(line);
        }) { IsBackground = true, Name = "terminal keys" }.Start();
    }

    /// <summary>
    /// Before the frame's Loop: lets go of held keys whose time is over, then either releases what the last
    /// token pressed (that frame applies nothing else, so the same key typed twice is seen twice) or applies the
    /// next token. A hold does not wait: the tokens after it go on while its key stays down.
    /// </summary>
    public void BeforeFrame()
    {
        foreach (var (key, frames) in _held.ToArray())
        {
            if (frames > 1)
                _held[key] = frames - 1;
            else if (_held.Remove(key))
                _engine.SetKey(key, false);
        }

        if (_down is { } down)
        {
            foreach (var key in down.Keys.Where(key => !_held.ContainsKey(key)))
                _engine.SetKey(key, false);
            if (down.Button is { } released)
                _engine.SetMouseButton(released, false);
            _down = null;
            return;
        }

        if (!_steps.TryDequeue(out var step))
            return;
        if (step.At is { } at)
            _engine.MousePosition = at;
        foreach (var key in step.Keys)
        {
            _engine.SetKey(key, true);
            if (step.Seconds > 0)
                _held[key] = Math.Max(1, (int)Math.Round(step.Seconds * _engine.Settings.FrameRate));
        }

        if (step.Button is { } pressed)
            _engine.SetMouseButton(pressed, true);
        if (step.Seconds <= 0)
            _down = step;
    }

    /// <summary>After the frame's DrawGUI: prints the text laid out, when it changed and a second has passed.</summary>
    public void AfterFrame()
    {
        var now = _engine.Frame * (double)_engine.DeltaSeconds;
        if (now - _printedAt < 1.0)
            return;

        var camera = _engine.Camera;
        var topLeft = camera.Position - camera.Size * 0.5f;
        var block = new StringBuilder();
        foreach (var item in _engine.Target.Drawn)
        {
            // World text goes through the camera to the window.
            if (item is DrawnText text)
                Append(block, text, new Vector2f((text.Position.X - topLeft.X) * _engine.Settings.Width / camera.Size.X,
                    (text.Position.Y - topLeft.Y) * _engine.Settings.Height / camera.Size.Y));
        }

        foreach (var item in _engine.Window.Drawn)
        {
            if (item is DrawnText text)
                Append(block, text, text.Position);
        }

        var printed = block.ToString();
        if (printed == _printed)
            return;
        _printed = printed;
        _printedAt = now;
        Console.Out.Write(string.Create(CultureInfo.InvariantCulture, $"-- screen at {now:0.0} s --\n{printed}"));
    }

    /// <summary>One line per line of the label, each placed a line height (1.2 × the size) below the one before;
    /// blank lines are left out.</summary>
    private static void Append(StringBuilder block, DrawnText text, Vector2f at)
    {
        var lines = text.Value.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length == 0)
                continue;
            block.Append(CultureInfo.InvariantCulture,
                $"({Math.Round(at.X)},{Math.Round(at.Y + i * text.Size * 1.2f)}) {lines[i].TrimEnd()}\n");
        }
    }

    private void Parse(string line)
    {
        var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            if (word is "hold" or "click" or "rclick")
            {
                var (a, b) = i + 2 < words.Length ? (words[i + 1], words[i + 2]) : (string.Empty, string.Empty);
                i += 2;
                if (word == "hold" && KeyNames.TryGetValue(a, out var held) && Number(b) is double seconds and > 0)
                    _steps.Enqueue(new Step([held], Seconds: seconds));
                else if (word != "hold" && Number(a) is { } x && Number(b) is { } y)
                    _steps.Enqueue(new Step([], word == "click" ? Mouse.Button.Left : Mouse.Button.Right,
                        new Vector2f((float)x, (float)y)));
                else
                    Log.Warn($"'{word} {a} {b}' wants {(word == "hold" ? "a key name and seconds" : "a window point X Y")}; ignored");
            }
            else if (KeyNames.TryGetValue(word, out var key))
            {
                _steps.Enqueue(new Step([key]));
            }
            else if (word.All(char.IsAsciiLetterOrDigit))
            {
                // Letters as their key, Shift held for capitals; digits on the number row.
                foreach (var c in word)
                {
                    _steps.Enqueue(new Step(char.IsAsciiDigit(c) ? [Keyboard.Key.Num0 + (c - '0')]
                        : char.IsAsciiLetterUpper(c) ? [Keyboard.Key.LShift, Keyboard.Key.A + (c - 'A')]
                        : [Keyboard.Key.A + (c - 'a')]));
                }
            }
            else
            {
                Log.Warn($"typed '{word}' is not a key name, letters and digits, 'hold KEY SECONDS' or 'click X Y'; ignored");
            }
        }
    }

    private static double? Number(string word) =>
        double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value
            : null;
}
