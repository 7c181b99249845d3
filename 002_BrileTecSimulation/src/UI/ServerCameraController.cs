using System;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Input;

namespace BrileTec.Simulation.UI;

/// <summary>
/// Moves the server's overhead camera: WASD pans over the ground, the mouse wheel zooms along the view, Home restores
/// the start pose, and a followed player keeps the camera at its pan offset from that player.
/// </summary>
public sealed class ServerCameraController
{
    private const float PanSpeed = 60f;
    private const float ZoomStep = 8f;
    private readonly Entity _camera;
    private readonly InputManager _input;
    private readonly Vector3 _defaultPosition;
    private readonly Quaternion _defaultRotation;
    private Func<int, Vector3?>? _playerPositionResolver;

    public ServerCameraController(Entity camera, InputManager input)
    {
        _camera = camera ?? throw new ArgumentNullException(nameof(camera));
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _defaultPosition = camera.Transform.Position;
        _defaultRotation = camera.Transform.Rotation;
    }

    public bool IsFollowing => FollowPlayerId >= 0;

    public int FollowPlayerId { get; private set; } = -1;

    public void SetPlayerPositionResolver(Func<int, Vector3?> resolver) => _playerPositionResolver = resolver;

    public void SetFollowTarget(int playerId) => FollowPlayerId = playerId;

    public void ClearFollow() => FollowPlayerId = -1;

    public void ResetToDefault()
    {
        ClearFollow();
        _camera.Transform.Position = _defaultPosition;
        _camera.Transform.Rotation = _defaultRotation;
    }

    /// <summary>Applies this frame's input; a pan key drops the follow target.</summary>
    public void Update(float deltaSeconds)
    {
        if (_input.IsKeyPressed(Keys.Home))
        {
            ResetToDefault();
            return;
        }

        var pan = Vector3.Zero;
        if (_input.IsKeyDown(Keys.W)) pan.Z -= 1f;
        if (_input.IsKeyDown(Keys.S)) pan.Z += 1f;
        if (_input.IsKeyDown(Keys.A)) pan.X -= 1f;
        if (_input.IsKeyDown(Keys.D)) pan.X += 1f;
        if (pan != Vector3.Zero)
        {
            ClearFollow();
            _camera.Transform.Position += Vector3.Normalize(pan) * PanSpeed * deltaSeconds;
        }

        var wheel = _input.MouseWheelDelta;
        if (wheel != 0f)
        {
            // Zoom moves the camera along its view direction, never below ground level.
            var forward = Vector3.Transform(-Vector3.UnitZ, _camera.Transform.Rotation);
            var zoomed = _camera.Transform.Position + forward * wheel * ZoomStep;
            if (zoomed.Y > 1f) _camera.Transform.Position = zoomed;
        }

        if (IsFollowing && _playerPositionResolver?.Invoke(FollowPlayerId) is { } target)
        {
            // The default pose looks at the origin from its offset, so the same offset centres the player.
            _camera.Transform.Position = new Vector3(target.X + _defaultPosition.X, _camera.Transform.Position.Y, target.Z + _defaultPosition.Z);
        }
    }
}
