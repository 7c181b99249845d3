// Stands in for Stride (Stride.Particles.Updaters): Stride's built-in particle updaters, as settings.
using Stride.Animations;
using Stride.Core.Mathematics;
using Stride.Particles.Modules;

namespace Stride.Particles.Updaters;

/// <summary>
/// Empty in this stub, so no direction is set; Stride's updater sets each particle's direction from
/// its speed.
/// </summary>
public sealed class UpdaterSpeedToDirection : ParticleUpdater
{
}

public sealed class UpdaterGravity : ParticleUpdater
{
    public Vector3 GravitationalAcceleration { get; set; } = new(0f, -9.81f, 0f);
}

public sealed class UpdaterColorOverTime : ParticleUpdater
{
    public ComputeCurveSampler<Color4> SamplerMain { get; } = new();
}

public sealed class UpdaterSizeOverTime : ParticleUpdater
{
    public ComputeCurveSampler<float> SamplerMain { get; } = new();
}
