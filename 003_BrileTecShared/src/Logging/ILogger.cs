namespace BrileTec.Shared.Logging;

/// <summary>Severity of a log entry. Higher = more important.</summary>
public enum LogLevel
{
    /// <summary>
    /// The summary's "higher = more important" rests on this declaration order, from Trace 0 to
    /// Critical 5. A new level is inserted by severity, not appended.
    /// </summary>
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    /// <summary>
    /// As the highest value, Critical used as MinimumLevel is the narrowest filter a sink can take.
    /// </summary>
    Critical,
}

/// <summary>
/// Functional category of a log entry. Every subsystem that logs uses exactly one
/// of these so the server can filter/search across all subsystems by concern.
/// Multiple subsystems (MonoBehaviours) may share a category — e.g. all gameplay
/// MonoBehaviours log under <see cref="LogCategory.World"/>, etc.
/// </summary>
public enum LogCategory
{
    /// <summary>Packet send/receive, serialization, connection lifecycle, timeouts.</summary>
    Network,

    /// <summary>
    /// Category values are positional (Network 0, Simulation 1, and so on), so anything indexing by
    /// the numeric category shifts if a member is inserted mid-list.
    /// </summary>
    Simulation,

    /// <summary>NPC agents, behavioral trees, pathfinding, environment probing, action execution.</summary>
    AI,

    /// <summary>Authoritative damage calculations, buff/debuff application, attack visuals driven by character configs.</summary>
    Combat,

    /// <summary>Input mapping, device polling, kinematics constraints, movement animation driven by character configs.</summary>
    Input,

    Rendering,

    /// <summary>Character Editor, UI controls, editor render, editor UI.</summary>
    UI,

    /// <summary>Fatal errors, settings mutation, gameplay singletons, startup failures.</summary>
    System,

    Tower,

    Player,

    /// <summary>Game world initialization, tick orchestration, game-mode loading, presentation sync.</summary>
    World,

    Visibility,

    /// <summary>
    /// This is the last member; new categories go after it so existing numeric values keep their
    /// meaning.
    /// </summary>
    ArtSpec,
}

/// <summary>
/// Contract every log sink implements. The <see cref="LogCategory"/> is a first-class
/// message property (not encoded in the string) so a sink may fan out per-subsystem,
/// re-order, or index by category without re-parsing text.
/// </summary>
public interface ILogger
{
    /// <summary>
    /// Record a log entry. Cheap when <see cref="IsEnabled"/> is false at this level,
    /// so callers guard with that check to avoid paying string-format cost on filtered messages.
    /// </summary>
    void Log(LogLevel level, LogCategory category, string message, Exception exception = null);

    /// <summary>True if an entry at this level would be emitted. Use to avoid string work when filtered.</summary>
    bool IsEnabled(LogLevel level);

    /// <summary>Minimum level this sink accepts. Runtime-mutable for live filter changes from a UI panel.</summary>
    LogLevel MinimumLevel { get; set; }
}
