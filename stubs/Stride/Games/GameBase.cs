// Stands in for Stride (Stride.Games): the game loop, its clock, context, window and game systems.
using System.Collections.ObjectModel;
using System.Diagnostics;
using Stride.Core;
using Stride.Graphics;
using Stride.Input;

namespace Stride.Games;

/// <summary>Time of one update or draw: total game time so far and the step just taken.</summary>
public class GameTime
{
    public GameTime(TimeSpan totalTime, TimeSpan elapsedTime)
    {
        Total = totalTime;
        Elapsed = elapsedTime;
    }

    public TimeSpan Total { get; }
    public TimeSpan Elapsed { get; }
}

/// <summary>
/// Runs Initialize, LoadContent, then fixed steps of Update and Draw until Exit. With a
/// user-managed context, Run returns after LoadContent and the caller pumps frames through
/// <see cref="GameContext.RunCallback"/>. A game that runs its own loop opens a <see cref="TerminalWindow"/>: keys and
/// clicks typed on standard input reach it, and the text its ImGui windows lay out is printed.
/// </summary>
public abstract class GameBase : ComponentBase
{
    /// <summary>A frame that falls this many steps behind drops the rest of its backlog.</summary>
    private const int MaxUpdatesPerFrame = 5;

    private readonly Stopwatch _clock = new();
    private TimeSpan _lastFrame;
    private TimeSpan _accumulated;
    private TimeSpan _total;
    private volatile bool _isExiting;
    private int _ended;
    private TerminalWindow? _terminal;

    protected GameBase()
    {
        Services = new ServiceRegistry();
        GameSystems = new GameSystemCollection();
    }

    public ServiceRegistry Services { get; }
    public GameSystemCollection GameSystems { get; }
    public bool IsFixedTimeStep { get; set; }
    public TimeSpan TargetElapsedTime { get; set; } = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
    public GameWindow? Window { get; private set; }
    public abstract GraphicsDevice? GraphicsDevice { get; }
    public bool IsExiting => _isExiting;

    /// <summary>The time of the update that ran last.</summary>
    public GameTime UpdateTime { get; private set; } = new(TimeSpan.Zero, TimeSpan.Zero);

    public event EventHandler<EventArgs>? Exiting;

    public void Run(GameContext? gameContext = null)
    {
        var context = gameContext ?? GameContextFactory.NewGameContext(AppContextType.DesktopSDL);
        Window = new GameWindow();
        CreateDevice();
        Initialize();
        LoadContent().GetAwaiter().GetResult();
        _clock.Restart();
        _lastFrame = TimeSpan.Zero;
        if (context.IsUserManagingRun)
        {
            context.RunCallback = Tick;
            context.ExitCallback = EndRun;
            return;
        }

        _terminal = TerminalWindow.Open();
        try
        {
            while (!IsExiting)
            {
                Tick();
            }
        }
        finally
        {
            EndRun();
        }
    }

    public void Exit() => _isExiting = true;

    private protected abstract void CreateDevice();

    /// <summary>The input manager that keys typed into the terminal window press.</summary>
    private protected virtual InputManager? WindowInput => null;

    protected virtual void Initialize() => GameSystems.Initialize();

    protected virtual Task LoadContent() => Task.CompletedTask;

    protected virtual void Update(GameTime gameTime) => GameSystems.Update(gameTime);

    protected virtual void Draw(GameTime gameTime) => GameSystems.Draw(gameTime);

    protected virtual void OnExiting(object sender, EventArgs args) => Exiting?.Invoke(this, args);

    /// <summary>One frame: waits out the rest of the fixed step, runs the due updates, then draws.</summary>
    private void Tick()
    {
        if (IsExiting)
        {
            return;
        }

        var elapsed = _clock.Elapsed - _lastFrame;
        while (IsFixedTimeStep && _accumulated + elapsed < TargetElapsedTime)
        {
            Thread.Sleep(TargetElapsedTime - _accumulated - elapsed);
            elapsed = _clock.Elapsed - _lastFrame;
        }

        _lastFrame += elapsed;
        _terminal?.BeginFrame(WindowInput);
        if (IsFixedTimeStep)
        {
            _accumulated += elapsed;
            var updates = 0;
            while (_accumulated >= TargetElapsedTime && updates < MaxUpdatesPerFrame && !IsExiting)
            {
                _accumulated -= TargetElapsedTime;
                _total += TargetElapsedTime;
                Update(UpdateTime = new GameTime(_total, TargetElapsedTime));
                updates++;
            }

            if (updates == MaxUpdatesPerFrame)
            {
                _accumulated = TimeSpan.Zero;
            }
        }
        else
        {
            _total += elapsed;
            Update(UpdateTime = new GameTime(_total, elapsed));
        }

        if (!IsExiting)
        {
            Draw(new GameTime(_total, elapsed));
            _terminal?.Present(_total);
        }
    }

    private void EndRun()
    {
        if (Interlocked.Exchange(ref _ended, 1) == 0)
        {
            OnExiting(this, EventArgs.Empty);
        }
    }
}

public enum AppContextType
{
    DesktopSDL,
}

/// <summary>How a game is hosted. A user-managed context gets its frame and exit callbacks from Run.</summary>
public class GameContext
{
    internal GameContext(bool isUserManagingRun)
    {
        IsUserManagingRun = isUserManagingRun;
    }

    public bool IsUserManagingRun { get; }
    public Action? RunCallback { get; set; }
    public Action? ExitCallback { get; set; }
}

public static class GameContextFactory
{
    public static GameContext NewGameContext(AppContextType type, int requestedWidth = 0, int requestedHeight = 0, bool isUserManagingRun = false)
        => new(isUserManagingRun);
}

/// <summary>The game's window. It has no surface; its message loop yields a frame until disposed.</summary>
public class GameWindow
{
    internal GameWindow()
    {
    }

    public IMessageLoop CreateUserManagedMessageLoop() => new MessageLoop();

    private sealed class MessageLoop : IMessageLoop
    {
        private bool _disposed;

        public bool NextFrame() => !_disposed;

        public void Dispose() => _disposed = true;
    }
}

public interface IMessageLoop : IDisposable
{
    bool NextFrame();
}

/// <summary>Back-buffer settings and the device made for them when the game runs.</summary>
public class GraphicsDeviceManager
{
    internal GraphicsDeviceManager()
    {
    }

    public int PreferredBackBufferWidth { get; set; } = 1280;
    public int PreferredBackBufferHeight { get; set; } = 720;
    public bool SynchronizeWithVerticalRetrace { get; set; } = true;
    public GraphicsDevice? GraphicsDevice { get; internal set; }
}

public abstract class GameSystemBase : ComponentBase
{
    protected GameSystemBase(IServiceRegistry registry)
    {
        Services = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public IServiceRegistry Services { get; }

    public virtual void Initialize()
    {
    }

    public virtual void Update(GameTime time)
    {
    }

    public virtual void Draw(GameTime time)
    {
    }
}

public abstract class GameSystem : GameSystemBase
{
    protected GameSystem(IServiceRegistry registry)
        : base(registry)
    {
    }
}

/// <summary>The game's systems, updated and drawn in the order added. A system added after start is initialized on add.</summary>
public sealed class GameSystemCollection : Collection<GameSystemBase>
{
    private bool _initialized;

    internal GameSystemCollection()
    {
    }

    internal void Initialize()
    {
        _initialized = true;
        foreach (var system in this.ToArray())
        {
            system.Initialize();
        }
    }

    internal void Update(GameTime time)
    {
        foreach (var system in this.ToArray())
        {
            system.Update(time);
        }
    }

    internal void Draw(GameTime time)
    {
        foreach (var system in this.ToArray())
        {
            system.Draw(time);
        }
    }

    protected override void InsertItem(int index, GameSystemBase item)
    {
        ArgumentNullException.ThrowIfNull(item);
        base.InsertItem(index, item);
        if (_initialized)
        {
            item.Initialize();
        }
    }
}
