// Stands in for GolgedarEngine (the host 2D game engine the Galtarex client runs on; not served by any registry):
// the engine itself. No window and no device: Run loads a room of the game's RoomData and runs its objects frame by
// frame (Loop, then Draw, then DrawGUI) at a fixed delta time until Stop() or the caller's condition. Keyboard and
// mouse report what the host feeds through SetKey/SetMouseButton/MousePosition, and nothing when nothing is fed;
// with EngineSettings.Terminal on, they also report what is typed on standard input (see Terminal.cs).
using System.Diagnostics;
using SFML.System;
using SFML.Window;

namespace GolgedarEngine;

/// <summary>The window the game asks for: its size in pixels and its frame rate.</summary>
public sealed class EngineSettings
{
    public int Width { get; init; } = 1280;
    public int Height { get; init; } = 720;

    /// <summary>Frames per second; each frame's delta time is its inverse.</summary>
    public int FrameRate { get; init; } = 60;

    /// <summary>
    /// True paces frames to the wall clock at <see cref="FrameRate"/>; false runs them back to back (the delta
    /// time stays 1 / FrameRate, so a run's simulated time is the same either way).
    /// </summary>
    public bool RealTime { get; init; } = true;

    /// <summary>
    /// True (a program's own start turns it on) makes Run take keys and clicks typed on standard input and print
    /// the text each frame lays out to standard output; see Terminal.cs. Off, nothing is read or printed.
    /// </summary>
    public bool Terminal { get; init; }
}

/// <summary>The world view: the centre it looks at and the size of world it shows, in world pixels.</summary>
public sealed class Camera
{
    internal Camera(Engine engine, Vector2f position, Vector2f size)
    {
        Engine = engine;
        Position = position;
        Size = size;
    }

    internal Engine Engine { get; }
    public Vector2f Position { get; set; }
    public Vector2f Size { get; set; }
}

public sealed class Engine
{
    /// <summary>The engine whose frame is running on this thread, for drawables that carry no engine.</summary>
    [ThreadStatic]
    private static Engine? _running;

    private readonly List<GameObject> _instances = [];
    private readonly HashSet<Keyboard.Key> _keys = [];
    private readonly HashSet<Keyboard.Key> _keysLastFrame = [];
    private readonly HashSet<Mouse.Button> _buttons = [];
    private readonly HashSet<Mouse.Button> _buttonsLastFrame = [];
    private RoomData? _rooms;
    private string? _pendingRoom;
    private volatile bool _stopRequested;
    private Terminal? _terminal;

    public Engine(EngineSettings? settings = null)
    {
        Settings = settings ?? new EngineSettings();
        if (Settings.Width <= 0 || Settings.Height <= 0 || Settings.FrameRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(settings), "Width, Height and FrameRate must be positive.");
        Camera = new Camera(this, new Vector2f(Settings.Width * 0.5f, Settings.Height * 0.5f),
            new Vector2f(Settings.Width, Settings.Height));
    }

    internal static Engine Running =>
        _running ?? throw new InvalidOperationException("Nothing can be drawn outside a running engine frame.");

    public EngineSettings Settings { get; }
    public Camera Camera { get; }

    /// <summary>The screen-space layer (DrawGUI draws here).</summary>
    public RenderSurface Window { get; } = new();

    /// <summary>The world layer, seen through <see cref="Camera"/> (Draw draws here).</summary>
    public RenderSurface Target { get; } = new();

    /// <summary>Seconds per frame.</summary>
    public float DeltaSeconds => 1f / Settings.FrameRate;

    /// <summary>The same frame time as <see cref="DeltaSeconds"/>.</summary>
    public float DeltaTime => DeltaSeconds;

    /// <summary>Frames completed in this run.</summary>
    public long Frame { get; private set; }

    /// <summary>The loaded room's name, null before the first.</summary>
    public string? Room { get; private set; }

    /// <summary>The cursor in window pixels.</summary>
    public Vector2f MousePosition { get; set; }

    /// <summary>The cursor mapped through the camera into world pixels.</summary>
    public Vector2f MouseWorldPosition
    {
        get
        {
            var topLeft = Camera.Position - Camera.Size * 0.5f;
            return new Vector2f(
                topLeft.X + MousePosition.X * Camera.Size.X / Settings.Width,
                topLeft.Y + MousePosition.Y * Camera.Size.Y / Settings.Height);
        }
    }

    public bool IsKeyDown(Keyboard.Key key) => _keys.Contains(key);

    /// <summary>Down this frame and up the frame before.</summary>
    public bool IsKeyPressed(Keyboard.Key key) => _keys.Contains(key) && !_keysLastFrame.Contains(key);

    /// <summary>Down this frame and up the frame before.</summary>
    public bool IsMouseButtonPressed(Mouse.Button button) =>
        _buttons.Contains(button) && !_buttonsLastFrame.Contains(button);

    /// <summary>What the window would report: a key going down or up.</summary>
    public void SetKey(Keyboard.Key key, bool down)
    {
        if (down) _keys.Add(key);
        else _keys.Remove(key);
    }

    public void SetMouseButton(Mouse.Button button, bool down)
    {
        if (down) _buttons.Add(button);
        else _buttons.Remove(button);
    }

    /// <summary>Switches to the named room when the current frame ends.</summary>
    public void LoadRoom(string name)
    {
        if (_rooms is null)
            throw new InvalidOperationException("No rooms: LoadRoom works inside Run.");
        if (!_rooms.GetRooms().Contains(name))
            throw new ArgumentException($"'{name}' is not one of the rooms.", nameof(name));
        _pendingRoom = name;
    }

    /// <summary>Ends the run after the current frame; safe from any thread.</summary>
    public void Stop() => _stopRequested = true;

    /// <summary>
    /// Loads <paramref name="room"/> from <paramref name="rooms"/> and runs frames until <see cref="Stop"/> or until
    /// <paramref name="until"/> (checked after each frame) returns true.
    /// </summary>
    public void Run(RoomData rooms, string room, Func<bool>? until = null)
    {
        ArgumentNullException.ThrowIfNull(rooms);
        var outer = _running;
        _rooms = rooms;
        _stopRequested = false;
        Frame = 0;
        _running = this;
        if (Settings.Terminal)
            _terminal ??= new Terminal(this);
        try
        {
            LoadRoom(room);
            SwitchRoom();
            var clock = Stopwatch.StartNew();
            while (!_stopRequested)
            {
                RunFrame();
                Frame++;
                _terminal?.AfterFrame();
                if (_pendingRoom is not null)
                    SwitchRoom();
                if (until?.Invoke() == true)
                    break;
                if (Settings.RealTime)
                {
                    var due = TimeSpan.FromSeconds(Frame * (double)DeltaSeconds) - clock.Elapsed;
                    if (due > TimeSpan.Zero)
                        Thread.Sleep(due);
                }
            }
        }
        finally
        {
            _running = outer;
        }
    }

    private void RunFrame()
    {
        Target.Clear();
        Window.Clear();
        _terminal?.BeforeFrame();
        // Lowest depth runs first, so a director runs ahead of the views that read it; drawing goes deepest first,
        // so the nearer layers cover it. Equal depths keep the order they were put in.
        foreach (var instance in _instances.OrderBy(o => o.Depth).ToArray()) instance.Loop();
        var deepestFirst = _instances.OrderByDescending(o => o.Depth).ToArray();
        foreach (var instance in deepestFirst) instance.Draw();
        foreach (var instance in deepestFirst) instance.DrawGUI();
        _keysLastFrame.Clear();
        _keysLastFrame.UnionWith(_keys);
        _buttonsLastFrame.Clear();
        _buttonsLastFrame.UnionWith(_buttons);
    }

    private void SwitchRoom()
    {
        var name = _pendingRoom!;
        _pendingRoom = null;
        _instances.Clear();
        Room = name;
        _rooms!.Engine = this;
        _rooms.SetDesign(name);
    }

    internal void Add(GameObject instance) => _instances.Add(instance);
}
