/*
 * Contracts that connect motion logic to a host: a body driver for state, mass and impulses, and
 * disposable per-frame playback around a GuidedMotionPlayer.
 */
using System.Numerics;

namespace StrideVfxForge.Core.Motion;

public interface IMotionBodyDriver
{
    MotionBodyState ReadState();
    void ApplyLinearImpulse(Vector3 impulse);
    void ApplyAngularImpulse(Vector3 impulse);
    float Mass { get; }
}

public interface IMotionPlayback : IDisposable
{
    GuidedMotionPlayer Core { get; }
    void UpdateFrame(float deltaTime);
    void SetMode(MotionMode mode);
}
