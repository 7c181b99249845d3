using System.Collections.Generic;
using Stride.Core;
using Stride.Core.Mathematics;
using Stride.Particles;
using Stride.Particles.Modules;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

/// <summary>
/// Sways particles sideways: X and Z follow sines of the running time, each particle with its own
/// seeded phase, so the offset stays within ±Amplitude.
/// </summary>
[DataContract("ForgeParticleWiggleUpdater")]
public sealed class ForgeParticleWiggleUpdater : ParticleUpdater
{
    private float _time;

    public ForgeParticleWiggleUpdater()
    {
        RequiredFields.Add(ParticleFields.Position);
        RequiredFields.Add(ParticleFields.RandomSeed);
    }

    public float Amplitude { get; set; }
    public float Frequency { get; set; } = 1f;
    public float PhaseOffset { get; set; }

    public override void ResetSimulation() => _time = 0f;

    public override void Update(float dt, ParticlePool pool)
    {
        var previous = _time;
        _time += dt;
        var positionField = pool.GetField(ParticleFields.Position);
        var seedField = pool.GetField(ParticleFields.RandomSeed);
        if (!positionField.IsValid() || !seedField.IsValid())
        {
            return;
        }

        var omega = MathF.PI * 2f * Frequency;
        foreach (var particle in pool)
        {
            var phase = particle.Get(seedField).GetFloat(51) * MathF.PI * 2f + PhaseOffset;
            // Moving by the change of the offset keeps the sway bounded whatever the frame rate.
            var dx = MathF.Sin(omega * _time + phase) - MathF.Sin(omega * previous + phase);
            var dz = MathF.Cos(omega * _time + phase * 1.3f) - MathF.Cos(omega * previous + phase * 1.3f);
            particle.Set(positionField, particle.Get(positionField) + new Vector3(dx, 0f, dz) * Amplitude);
        }
    }
}

/// <summary>Turns each particle's velocity about the vertical axis; a negative strength turns it clockwise.</summary>
[DataContract("ForgeParticleSwirlUpdater")]
public sealed class ForgeParticleSwirlUpdater : ParticleUpdater
{
    public ForgeParticleSwirlUpdater()
    {
        RequiredFields.Add(ParticleFields.Velocity);
    }

    /// <summary>Radians per second.</summary>
    public float Strength { get; set; }

    public override void Update(float dt, ParticlePool pool)
    {
        var velocityField = pool.GetField(ParticleFields.Velocity);
        if (!velocityField.IsValid())
        {
            return;
        }

        var (sin, cos) = MathF.SinCos(Strength * dt);
        foreach (var particle in pool)
        {
            var v = particle.Get(velocityField);
            particle.Set(velocityField, new Vector3(v.X * cos - v.Z * sin, v.Y, v.X * sin + v.Z * cos));
        }
    }
}

/// <summary>Pushes particles through a drifting noise field sampled at their positions.</summary>
[DataContract("ForgeParticleTurbulenceUpdater")]
public sealed class ForgeParticleTurbulenceUpdater : ParticleUpdater
{
    private float _time;

    public ForgeParticleTurbulenceUpdater()
    {
        RequiredFields.Add(ParticleFields.Position);
        RequiredFields.Add(ParticleFields.Velocity);
    }

    public float Strength { get; set; }

    /// <summary>Spatial frequency of the field: higher values give tighter eddies.</summary>
    public float Swirliness { get; set; } = 1f;

    public float PhaseOffset { get; set; }

    public override void ResetSimulation() => _time = 0f;

    public override void Update(float dt, ParticlePool pool)
    {
        _time += dt;
        var positionField = pool.GetField(ParticleFields.Position);
        var velocityField = pool.GetField(ParticleFields.Velocity);
        if (!positionField.IsValid() || !velocityField.IsValid())
        {
            return;
        }

        var drift = _time + PhaseOffset;
        foreach (var particle in pool)
        {
            var p = particle.Get(positionField) * Swirliness;
            var push = new Vector3(
                VfxNoise.SignedFbm(p.Y + drift, p.Z, 2),
                VfxNoise.SignedFbm(p.Z + drift, p.X + 17.3f, 2),
                VfxNoise.SignedFbm(p.X + drift, p.Y + 41.9f, 2));
            particle.Set(velocityField, particle.Get(velocityField) + push * (Strength * dt));
        }
    }
}

/// <summary>
/// Adds the curl of a horizontal noise potential, a divergence-free flow that curls particles
/// around without bunching them.
/// </summary>
[DataContract("ForgeParticleCurlNoiseUpdater")]
public sealed class ForgeParticleCurlNoiseUpdater : ParticleUpdater
{
    private const float Step = 0.05f;

    public ForgeParticleCurlNoiseUpdater()
    {
        RequiredFields.Add(ParticleFields.Position);
        RequiredFields.Add(ParticleFields.Velocity);
    }

    public float Strength { get; set; }

    /// <summary>Size of the flow's eddies, in world units.</summary>
    public float Scale { get; set; } = 1f;

    public override void Update(float dt, ParticlePool pool)
    {
        var positionField = pool.GetField(ParticleFields.Position);
        var velocityField = pool.GetField(ParticleFields.Velocity);
        if (!positionField.IsValid() || !velocityField.IsValid())
        {
            return;
        }

        foreach (var particle in pool)
        {
            var p = particle.Get(positionField) / Scale;
            // Central differences of the potential; the curl of (0, psi, 0) lies in the XZ plane.
            var dPsiDx = (VfxNoise.ValueNoise(p.X + Step, p.Z) - VfxNoise.ValueNoise(p.X - Step, p.Z)) / (2f * Step);
            var dPsiDz = (VfxNoise.ValueNoise(p.X, p.Z + Step) - VfxNoise.ValueNoise(p.X, p.Z - Step)) / (2f * Step);
            particle.Set(velocityField, particle.Get(velocityField) + new Vector3(dPsiDz, 0f, -dPsiDx) * (Strength * dt));
        }
    }
}

/// <summary>
/// Moves particles along a closed-form path (<see cref="VfxParametricMath"/>) by its change over
/// each step; each particle runs with its own seeded phase.
/// </summary>
[DataContract("ForgeParticleParametricUpdater")]
public sealed class ForgeParticleParametricUpdater : ParticleUpdater
{
    private float _time;

    public ForgeParticleParametricUpdater()
    {
        RequiredFields.Add(ParticleFields.Position);
        RequiredFields.Add(ParticleFields.RandomSeed);
    }

    public VfxParametricKind Kind { get; set; }
    public float Amplitude { get; set; } = 0.5f;

    /// <summary>Per-axis amplitude; zero means <see cref="Amplitude"/> on every axis.</summary>
    public Vector3 AmplitudeVector { get; set; }

    public float FrequencyHz { get; set; } = 1f;
    public float FrequencyRatio { get; set; } = 2f;
    public float Phase { get; set; }

    /// <summary>Scale of the per-particle random phase (1 = a full turn).</summary>
    public float PhaseJitter { get; set; } = 1f;

    public Vector3 Axis { get; set; } = Vector3.UnitY;
    public float RadialGrowth { get; set; }
    public float AxialRise { get; set; }

    public override void ResetSimulation() => _time = 0f;

    public override void Update(float dt, ParticlePool pool)
    {
        var previous = _time;
        _time += dt;
        var positionField = pool.GetField(ParticleFields.Position);
        var seedField = pool.GetField(ParticleFields.RandomSeed);
        if (!positionField.IsValid() || !seedField.IsValid())
        {
            return;
        }

        var basis = VfxShapeSampling.BasisFromAxis(Axis.ToVfx());
        var amplitude = AmplitudeVector == Vector3.Zero ? new Vector3(Amplitude) : AmplitudeVector;
        foreach (var particle in pool)
        {
            var particlePhase = particle.Get(seedField).GetFloat(61) * MathF.PI * 2f * PhaseJitter;
            var delta = Evaluate(_time, particlePhase, basis, amplitude) + Evaluate(previous, particlePhase, basis, amplitude) * -1f;
            particle.Set(positionField, particle.Get(positionField) + delta.ToStride());
        }
    }

    private VfxVec3 Evaluate(float time, float particlePhase, in VfxBasis basis, Vector3 amplitude)
        => VfxParametricMath.Evaluate(Kind, time, particlePhase, basis, amplitude.X, amplitude.Y, amplitude.Z, FrequencyHz, FrequencyRatio, Phase, RadialGrowth, AxialRise);
}

/// <summary>Spins billboards: each particle's angle turns at its seeded rate, shaped over its life by the rate curve.</summary>
[DataContract("ForgeParticleSpinUpdater")]
public sealed class ForgeParticleSpinUpdater : ParticleUpdater
{
    public ForgeParticleSpinUpdater()
    {
        RequiredFields.Add(ParticleFields.Angle);
        RequiredFields.Add(ParticleFields.Life);
        RequiredFields.Add(ParticleFields.RandomSeed);
    }

    public float RadiansPerSecond { get; set; }

    /// <summary>0..1: each particle's rate varies by up to this fraction either way.</summary>
    public float SpeedJitter { get; set; }

    /// <summary>Rate multiplier over the particle's normalized age; empty = constant.</summary>
    public IReadOnlyList<VfxFloatKey> RateCurve { get; set; } = [];

    public override void Update(float dt, ParticlePool pool)
    {
        var angleField = pool.GetField(ParticleFields.Angle);
        var lifeField = pool.GetField(ParticleFields.Life);
        var seedField = pool.GetField(ParticleFields.RandomSeed);
        if (!angleField.IsValid() || !lifeField.IsValid() || !seedField.IsValid())
        {
            return;
        }

        foreach (var particle in pool)
        {
            var jitter = 1f + SpeedJitter * (particle.Get(seedField).GetFloat(71) * 2f - 1f);
            // Life runs from 1 at birth to 0 at death, so the age is its complement.
            var rate = VfxMath.SampleCurve(RateCurve, 1f - particle.Get(lifeField));
            particle.Set(angleField, particle.Get(angleField) + RadiansPerSecond * jitter * rate * dt);
        }
    }
}

/// <summary>Bends particle paths with a slowly turning sideways push, so columns sway.</summary>
[DataContract("ForgeParticleBendUpdater")]
public sealed class ForgeParticleBendUpdater : ParticleUpdater
{
    private float _time;

    public ForgeParticleBendUpdater()
    {
        RequiredFields.Add(ParticleFields.Velocity);
    }

    public float Strength { get; set; }

    /// <summary>Turns of the push direction per second.</summary>
    public float Frequency { get; set; } = 1f;

    public override void ResetSimulation() => _time = 0f;

    public override void Update(float dt, ParticlePool pool)
    {
        _time += dt;
        var velocityField = pool.GetField(ParticleFields.Velocity);
        if (!velocityField.IsValid())
        {
            return;
        }

        var (sin, cos) = MathF.SinCos(MathF.PI * 2f * Frequency * _time);
        var push = new Vector3(sin, 0f, cos) * (Strength * dt);
        foreach (var particle in pool)
        {
            particle.Set(velocityField, particle.Get(velocityField) + push);
        }
    }
}

/// <summary>
/// Pulls particles toward <see cref="Center"/> (a negative strength pushes them away), weakening
/// with distance by <see cref="FalloffPower"/>.
/// </summary>
[DataContract("ForgeParticleAttractorUpdater")]
public sealed class ForgeParticleAttractorUpdater : ParticleUpdater
{
    public ForgeParticleAttractorUpdater()
    {
        RequiredFields.Add(ParticleFields.Position);
        RequiredFields.Add(ParticleFields.Velocity);
    }

    public Vector3 Center { get; set; }
    public float Strength { get; set; }
    public float FalloffPower { get; set; } = 1f;

    public override void Update(float dt, ParticlePool pool)
    {
        var positionField = pool.GetField(ParticleFields.Position);
        var velocityField = pool.GetField(ParticleFields.Velocity);
        if (!positionField.IsValid() || !velocityField.IsValid())
        {
            return;
        }

        foreach (var particle in pool)
        {
            var toCenter = Center - particle.Get(positionField);
            var distance = toCenter.Length();
            // Particles at the centre get no push, and the falloff distance is floored at 0.1.
            if (distance < 1e-5f)
            {
                continue;
            }

            var pull = Strength / MathF.Pow(MathF.Max(0.1f, distance), FalloffPower);
            particle.Set(velocityField, particle.Get(velocityField) + toCenter / distance * (pull * dt));
        }
    }
}

/// <summary>Slows particles exponentially; each particle's drag varies by its seed.</summary>
[DataContract("ForgeParticleDragUpdater")]
public sealed class ForgeParticleDragUpdater : ParticleUpdater
{
    public ForgeParticleDragUpdater()
    {
        RequiredFields.Add(ParticleFields.Velocity);
        RequiredFields.Add(ParticleFields.RandomSeed);
    }

    /// <summary>Velocity decay rate per second.</summary>
    public float Drag { get; set; }

    /// <summary>0..1: each particle's drag varies by up to this fraction either way.</summary>
    public float DragJitter { get; set; }

    public override void Update(float dt, ParticlePool pool)
    {
        var velocityField = pool.GetField(ParticleFields.Velocity);
        var seedField = pool.GetField(ParticleFields.RandomSeed);
        if (!velocityField.IsValid() || !seedField.IsValid())
        {
            return;
        }

        foreach (var particle in pool)
        {
            var drag = Drag * (1f + DragJitter * (particle.Get(seedField).GetFloat(81) * 2f - 1f));
            particle.Set(velocityField, particle.Get(velocityField) * MathF.Exp(-MathF.Max(0f, drag) * dt));
        }
    }
}
