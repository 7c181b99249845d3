using System.Numerics;

namespace CaptureDirector.Core;

/// <summary>Stages and releases the scene of a shot; implemented by the game that records.</summary>
public interface ISceneDirector
{
    SceneReceipt Prepare(ShotDefinition shot);
    /// <summary>Null when the scene is ready; otherwise the reason it is not.</summary>
    string? CheckReady(ShotDefinition shot);
    bool TryResolveSubject(string? subject, out Vector3 position);
    void Restore();
}

/// <summary>The game's virtual camera while a shot owns it.</summary>
public interface ICameraRig
{
    void Begin();
    void Apply(CameraPose pose);
    void Restore();
}

/// <summary>The game's overlays (HUD, labels, notifications, cursor, windows).</summary>
public interface IPresentationLayers
{
    void Apply(Presentation presentation);
    void Restore();
}

/// <summary>Records one process's audio to a WAV file.</summary>
public interface IAudioSource
{
    bool IsAvailable { get; }
    string? UnavailableReason { get; }
    AudioCaptureStatus Status { get; }
    Task StartAsync(int processId, string wavePath, CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
