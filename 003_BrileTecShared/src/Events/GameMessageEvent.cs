/*
 * Builds game message events through static factories, each fixing the message type and, for most,
 * the text and display duration. WaveStarted is the one factory that consults other code: it asks
 * WaveDesign for the wave's modifier, adds a bracketed label unless the modifier is None, and adds
 * a title chosen by wave number. None of the factories sets TargetPlayerId, so every message they
 * build keeps the default.
 */
using BrileTec.Shared.Networking;
using BrileTec.Shared.Wave;

namespace BrileTec.Shared.Events;

/// <summary>
/// Semantic game message event. Dispatched when a player needs to be
/// informed about something, such as wave progression, the end of a game,
/// or general info and warnings. A <c>TargetPlayerId</c> of 0 addresses
/// all players.
/// </summary>
public readonly record struct GameMessageEvent(
    GameMessageType MessageType,
    string Message,
    float DurationSeconds,
    int Tick,
    int TargetPlayerId = 0) : ISimulationEvent
{
    /// <summary>
    /// Welcome, Info, Warning and ConfigGovernance take text and duration from the caller; the
    /// other factories fix both.
    /// </summary>
    public static GameMessageEvent Welcome(string message, float duration, int tick)
        => new(GameMessageType.Welcome, message, duration, tick);

    public static GameMessageEvent WaveStarted(int waveNumber, int tick)
    {
        var modifier = WaveDesign.GetModifier(waveNumber);
        // The suffix starts with two spaces, so the label sits apart from the title; with no
        // modifier, wave 3 reads "Wave 3 - Warriors Advance" and is shown for 4 seconds.
        var suffix = modifier == WaveModifier.None
            ? string.Empty
            : $"  [{WaveDesign.GetModifierLabel(modifier)}]";
        return new(GameMessageType.WaveStarted, $"Wave {waveNumber} - {GetWaveTitle(waveNumber)}{suffix}", 4f, tick);
    }

    public static GameMessageEvent WaveCompleted(int waveNumber, int tick)
        => new(GameMessageType.WaveCompleted, $"Wave {waveNumber} Cleared!", 3f, tick);

    /// <summary>
    /// Waves 1 to 13 each get their own title; any other number, including 0 or a negative, falls
    /// to "Enemies Incoming".
    /// </summary>
    private static string GetWaveTitle(int waveNumber) => waveNumber switch
    {
        1 => "Scouts Incoming",
        2 => "Raiders Approach",
        3 => "Warriors Advance",
        4 => "Brutes Charge",
        5 => "The Swarm",
        6 => "Veterans Rally",
        7 => "Elites Deploy",
        8 => "Juggernauts March",
        9 => "The Horde Descends",
        10 => "Overlord's Vanguard",
        11 => "Wardens' Muster",
        12 => "The Gatebreakers",
        13 => "Final Signal",
        _ => "Enemies Incoming"
    };

    /// <summary>
    /// Victory shows for 10 seconds, the longest fixed duration here; Defeat gets 5 and a reset 2.
    /// </summary>
    public static GameMessageEvent Victory(int tick)
        => new(GameMessageType.Victory, "VICTORY! You survived all waves!", 10f, tick);

    public static GameMessageEvent Defeat(int tick)
        => new(GameMessageType.Defeat, "DEFEAT! Game Over", 5f, tick);

    public static GameMessageEvent GameReset(int tick)
        => new(GameMessageType.GameReset, "Game Resetting...", 2f, tick);

    public static GameMessageEvent Info(string message, float duration, int tick)
        => new(GameMessageType.Info, message, duration, tick);

    public static GameMessageEvent Warning(string message, float duration, int tick)
        => new(GameMessageType.Warning, message, duration, tick);

    public static GameMessageEvent ConfigGovernance(string message, float duration, int tick)
        => new(GameMessageType.ConfigGovernance, message, duration, tick);
}
