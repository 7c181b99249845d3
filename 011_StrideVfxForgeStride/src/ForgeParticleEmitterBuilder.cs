/*
 * Converts a ParticleEmitterSpec into a configured Stride ParticleEmitter. Build sets the core
 * emitter properties and asks the injected material factory for a material. It then adds a
 * spawner, the initializers (spawn order, position, velocity, size, rotation or direction, color)
 * and the updaters (gravity, motion effects, size and color curves) in a fixed order. When a
 * nonzero spawn seed is given, it stamps one seed offset onto every seeded initializer. Size and
 * color stops become animation curves with keys clamped to 0..1: they are copied, split into step
 * pairs, or resampled at fixed points for eased curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Stride.Animations;
using Stride.Core.Collections;
using Stride.Core.Mathematics;
using Stride.Particles;
using Stride.Particles.Initializers;
using Stride.Particles.Modules;
using Stride.Particles.ShapeBuilders;
using Stride.Particles.Spawners;
using Stride.Particles.Updaters;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride
{
    public sealed class ForgeParticleEmitterBuilder
    {
        /// <summary>
        /// The only instance state; every helper below is static and works from the spec alone.
        /// </summary>
        private readonly ForgeParticleMaterialFactory _materials;
        /// <summary>
        /// Seventeen samples put eased curve keys at t = 0, 1/16, 2/16 … 1, a step of 0.0625.
        /// </summary>
        private const int EasedCurveSamples = 17;

        public ForgeParticleEmitterBuilder(ForgeParticleMaterialFactory materials)
        {
            _materials = materials ?? throw new ArgumentNullException(nameof(materials));
        }

        /// <summary>
        /// A spawnSeed of 0 leaves the emitter on its default random seeding; any other value fixes
        /// the seed for repeatable playback.
        /// </summary>
        public ParticleEmitter Build(ParticleEmitterSpec spec, int spawnSeed = 0)
        {
            // The resolved capacity serves as both the particle cap and, for non-looping specs,
            // the burst size in CreateSpawner.
            var capacity = VfxSpecValidator.ResolveParticleCapacity(spec);
            // Ribbons and trails join particles into one strip, so they need a spawn-order group
            // and order-based sorting below.
            var hasSpawnShape = spec.ShapeKind is VfxParticleShapeKind.Ribbon or VfxParticleShapeKind.Trail;
            var hasDirectionInitializer = spec.ShapeKind == VfxParticleShapeKind.VelocityAligned;
            // Only LocalStick anchoring simulates in emitter-local space; every other anchor space
            // simulates in world space.
            var emitter = new ParticleEmitter
            {
                EmitterName = spec.Id,
                ParticleLifetime = new Vector2(spec.LifetimeMinSeconds, spec.LifetimeMaxSeconds),
                MaxParticlesOverride = capacity,
                SimulationSpace = spec.AnchorSpace == VfxAnchorSpace.LocalStick
                    ? EmitterSimulationSpace.Local
                    : EmitterSimulationSpace.World,
                ShapeBuilder = CreateShapeBuilder(spec),
                Material = _materials.Create(new ForgeParticleMaterialSpec(
                    spec.MaskShape,
                    spec.BlendMode,
                    spec.AlphaAdditive,
                    spec.SoftEdgeDistance,
                    spec.Shader,
                    spec.EmissionGain,
                    spec.Stretch,
                    spec.NoiseScale,
                    spec.PhaseOffset)),
            };

            if (hasSpawnShape)
            {
                // Stride's ribbon and trail builders connect particles by spawn order, which this
                // group records and ByOrder sorting preserves.
                emitter.Initializers.Add(new InitialSpawnOrderGroup());
                emitter.SortingPolicy = EmitterSortingPolicy.ByOrder;
            }

            emitter.Spawners.Add(CreateSpawner(spec, capacity));

            // The motion plan supplies the velocity base and spread, the size scale and the
            // position jitter that the initializers below consume.
            var motion = ParticleMotionPolicy.Resolve(spec);
            AddPositionInitializer(emitter, spec, motion);
            // The velocity box is base ± spread per axis, e.g. base (0,2,0) with spread (1,0.5,1)
            // gives min (-1,1.5,-1) and max (1,2.5,1).
            emitter.Initializers.Add(new InitialVelocitySeed
            {
                VelocityMin = (motion.VelocityBase + motion.VelocitySpread * -1f).ToStride(),
                VelocityMax = (motion.VelocityBase + motion.VelocitySpread).ToStride(),
            });
            // Added only for a positive variance, and always after InitialVelocitySeed in the
            // initializer list.
            if (spec.SpeedVariance > 0f)
            {
                emitter.Initializers.Add(new ForgeSpeedScaledVelocityInitializer
                {
                    Variance = spec.SpeedVariance,
                });
            }
            // Both size bounds are scaled by the motion plan, e.g. sizes 0.1..0.2 with SizeScale
            // 1.5 become 0.15..0.3.
            emitter.Initializers.Add(new InitialSizeSeed
            {
                RandomSize = new Vector2(spec.SizeMin * motion.SizeScale, spec.SizeMax * motion.SizeScale),
            });
            // Rotation seeding is skipped for strip shapes and velocity-aligned quads, whose
            // orientation comes from their shape builder or direction.
            if (!hasSpawnShape && !hasDirectionInitializer)
            {
                // Explicit angles win only when both bounds are set; with just one set, control
                // falls through to the RandomInitialAngle check.
                if (spec is
                    {
                        InitialAngleMinDegrees: { } angleMin,
                        InitialAngleMaxDegrees: { } angleMax,
                    })
                {
                    emitter.Initializers.Add(new InitialRotationSeed
                    {
                        AngularRotation = new Vector2(angleMin, angleMax),
                    });
                }
                else if (spec.RandomInitialAngle)
                {
                    // A random angle covers the full circle, -180 to 180 degrees.
                    emitter.Initializers.Add(new InitialRotationSeed
                    {
                        AngularRotation = new Vector2(-180f, 180f),
                    });
                }
            }
            // Velocity-aligned quads take their direction from the same base ± spread box as the
            // velocity, and UpdaterSpeedToDirection keeps it following the speed afterwards.
            if (hasDirectionInitializer)
            {
                emitter.Initializers.Add(new InitialDirectionSeed
                {
                    DirectionMin = (motion.VelocityBase + motion.VelocitySpread * -1f).ToStride(),
                    DirectionMax = (motion.VelocityBase + motion.VelocitySpread).ToStride(),
                });
                emitter.Updaters.Add(new UpdaterSpeedToDirection());
            }
            // The first color stop seeds the starting color range, and white is used when there
            // are no stops.
            var (colorMin, colorMax) = ComputeColorSeedRange(spec.ColorStops.Count > 0
                ? spec.ColorStops[0].Color.ToStride()
                : Color4.White);
            emitter.Initializers.Add(new InitialColorSeed
            {
                ColorMin = colorMin,
                ColorMax = colorMax,
            });

            // Gravity acts only on the Y axis, and a zero value adds no updater.
            if (spec.GravityY != 0f)
            {
                emitter.Updaters.Add(new UpdaterGravity
                {
                    GravitationalAcceleration = new Vector3(0f, spec.GravityY, 0f),
                });
            }

            // Motion updaters go after gravity and before the size and color curves, in the order
            // AddMotionUpdaters adds them.
            AddMotionUpdaters(emitter, spec);

            if (spec.SizeCurve.Count > 0)
            {
                emitter.Updaters.Add(BuildSizeUpdater(spec.SizeCurve, spec.SizeCurveEase));
            }

            if (spec.ColorStops.Count > 0)
            {
                emitter.Updaters.Add(BuildColorUpdater(spec.ColorStops, spec.ColorStopsEase));
            }

            if (spawnSeed != 0)
            {
                // The seed is applied last, so every initializer added above is already in the
                // list and receives the offset.
                ApplySeed(emitter, ResolveSeedOffset(spawnSeed, spec.Id));
            }

            return emitter;
        }

        /// <summary>
        /// Looping specs emit SpawnRate particles per second; all other specs fire one burst of the
        /// full capacity once.
        /// </summary>
        internal static ParticleSpawner CreateSpawner(ParticleEmitterSpec spec, int capacity)
        {
            ParticleSpawner spawner = spec.Looping
                ? new SpawnerPerSecond { SpawnCount = spec.SpawnRate }
                : new SpawnerBurst
                {
                    LoopCondition = SpawnerLoopCondition.OneShot,
                    SpawnCount = capacity,
                };
            if (spec.DelaySeconds > 0f)
            {
                // Minimum and maximum delay are equal, so the start delay has no random spread.
                spawner.Delay = new Vector2(spec.DelaySeconds, spec.DelaySeconds);
            }

            return spawner;
        }

        /// <summary>
        /// Derives a deterministic per-emitter seed value from a user-facing spawn seed and the
        /// emitter identifier, so a multi-emitter effect does not replay identical motion across
        /// every emitter.
        /// </summary>
        public static uint ResolveSeedOffset(int seed, string emitterId)
        {
            // Zero means "no seed" and is the only input that maps to 0.
            if (seed == 0)
            {
                return 0u;
            }

            // 32-bit FNV-1a over the UTF-16 characters of the id; a null id hashes the same as an
            // empty one.
            var hash = 2166136261u;
            foreach (var ch in emitterId ?? string.Empty)
            {
                hash = (hash ^ ch) * 16777619u;
            }

            // The user seed is XORed with the id hash and then mixed by xor-shift and multiply
            // rounds, so nearby seeds or ids give well-spread values.
            var value = (uint)seed ^ hash;
            value ^= value >> 16;
            value *= 0x7feb352du;
            value ^= value >> 15;
            value *= 0x846ca68bu;
            value ^= value >> 16;
            // The result lies in 1..1,000,000,000, so a real seed can never collide with the 0
            // that means "unseeded".
            return 1u + (value % 1_000_000_000u);
        }

        /// <summary>
        /// Switches the emitter to a fixed seed method and gives each recognised seeded initializer
        /// the same offset; other initializers, such as the spawn-order group, and all updaters are
        /// left unchanged.
        /// </summary>
        internal static void ApplySeed(ParticleEmitter emitter, uint offset)
        {
            emitter.RandomSeedMethod = EmitterRandomSeedMethod.Fixed;
            foreach (var initializer in emitter.Initializers)
            {
                switch (initializer)
                {
                    case ForgeShapePositionInitializer initial:
                        initial.SeedOffset = offset;
                        break;
                    case ForgeRingPositionInitializer ring:
                        ring.SeedOffset = offset;
                        break;
                    case ForgeDistributedPositionInitializer distributed:
                        distributed.SeedOffset = offset;
                        break;
                    case ForgeSpeedScaledVelocityInitializer speedVelocity:
                        speedVelocity.SeedOffset = offset;
                        break;
                    case InitialPositionSeed positionSeed:
                        positionSeed.SeedOffset = offset;
                        break;
                    case InitialVelocitySeed velocitySeed:
                        velocitySeed.SeedOffset = offset;
                        break;
                    case InitialSizeSeed sizeSeed:
                        sizeSeed.SeedOffset = offset;
                        break;
                    case InitialRotationSeed rotationSeed:
                        rotationSeed.SeedOffset = offset;
                        break;
                    case InitialDirectionSeed directionSeed:
                        directionSeed.SeedOffset = offset;
                        break;
                    case InitialColorSeed colorSeed:
                        colorSeed.SeedOffset = offset;
                        break;
                }
            }
        }

        /// <summary>
        /// Each updater is added only when its parameters make it active, and it runs in the order
        /// it is appended here.
        /// </summary>
        private static void AddMotionUpdaters(ParticleEmitter emitter, ParticleEmitterSpec spec)
        {
            // Wiggle needs both a positive amplitude and a positive frequency.
            if (spec.WiggleAmplitude > 0f && spec.WiggleFrequency > 0f)
            {
                emitter.Updaters.Add(new ForgeParticleWiggleUpdater
                {
                    Amplitude = spec.WiggleAmplitude,
                    Frequency = spec.WiggleFrequency,
                    PhaseOffset = spec.PhaseOffset,
                });
            }

            // Any nonzero swirl strength counts, so a negative value presumably reverses the
            // swirl.
            if (spec.SwirlStrength != 0f)
            {
                emitter.Updaters.Add(new ForgeParticleSwirlUpdater
                {
                    Strength = spec.SwirlStrength,
                });
            }

            if (spec.TurbulenceStrength > 0f)
            {
                emitter.Updaters.Add(new ForgeParticleTurbulenceUpdater
                {
                    Strength = spec.TurbulenceStrength,
                    Swirliness = MathF.Max(0.4f, spec.NoiseScale * 1.4f),
                    PhaseOffset = spec.PhaseOffset,
                });
            }

            if (spec.CurlStrength > 0f)
            {
                emitter.Updaters.Add(new ForgeParticleCurlNoiseUpdater
                {
                    Strength = spec.CurlStrength,
                    Scale = MathF.Max(0.05f, spec.CurlScale),
                });
            }

            // A parametric path is added only when it has some amplitude, either a positive scalar
            // or a nonzero vector.
            if (spec.Parametric is { } parametric &&
                (parametric.Amplitude > 0f || parametric.AmplitudeVector != VfxVec3.Zero))
            {
                emitter.Updaters.Add(new ForgeParticleParametricUpdater
                {
                    Kind = parametric.Kind,
                    Amplitude = parametric.Amplitude,
                    AmplitudeVector = parametric.AmplitudeVector.ToStride(),
                    FrequencyHz = parametric.FrequencyHz,
                    FrequencyRatio = parametric.FrequencyRatio,
                    Phase = parametric.Phase,
                    PhaseJitter = parametric.PhaseJitter,
                    Axis = parametric.Axis.ToStride(),
                    RadialGrowth = parametric.RadialGrowth,
                    AxialRise = parametric.AxialRise,
                });
            }

            // Spin applies to billboards only; degrees become radians (90 → about 1.571), and
            // jitter is clamped to 0..1.
            if (spec.SpinDegreesPerSecond != 0f && spec.ShapeKind == VfxParticleShapeKind.Billboard)
            {
                emitter.Updaters.Add(new ForgeParticleSpinUpdater
                {
                    RadiansPerSecond = MathUtil.DegreesToRadians(spec.SpinDegreesPerSecond),
                    SpeedJitter = Math.Clamp(spec.SpinSpeedJitter, 0f, 1f),
                    RateCurve = spec.SpinCurve,
                });
            }

            // The bend frequency is floored at 0.05, so only the strength decides whether bending
            // is added.
            if (spec.BendStrength > 0f)
            {
                emitter.Updaters.Add(new ForgeParticleBendUpdater
                {
                    Strength = spec.BendStrength,
                    Frequency = MathF.Max(0.05f, spec.BendFrequency),
                });
            }

            // A nonzero strength of either sign adds the attractor.
            if (spec.AttractorStrength != 0f)
            {
                emitter.Updaters.Add(new ForgeParticleAttractorUpdater
                {
                    Center = spec.AttractorCenter.ToStride(),
                    Strength = spec.AttractorStrength,
                    FalloffPower = spec.AttractorFalloffPower,
                });
            }

            // Drag is added only when positive, with its jitter passed through unclamped.
            if (spec.Drag > 0f)
            {
                emitter.Updaters.Add(new ForgeParticleDragUpdater
                {
                    Drag = spec.Drag,
                    DragJitter = spec.DragJitter,
                });
            }
        }

        /// <summary>
        /// Ribbon and trail builders use 15 segments and stretched UVs with the UV factor floored
        /// at 0.05; every other shape kind, not only Billboard, falls back to a billboard.
        /// </summary>
        private static ShapeBuilder CreateShapeBuilder(ParticleEmitterSpec spec)
        {
            return spec.ShapeKind switch
            {
                VfxParticleShapeKind.Ribbon => new ShapeBuilderRibbon
                {
                    SmoothingPolicy = SmoothingPolicy.Fast,
                    Segments = 15,
                    TextureCoordinatePolicy = TextureCoordinatePolicy.Stretched,
                    TexCoordsFactor = MathF.Max(0.05f, spec.RibbonUvFactor),
                },
                VfxParticleShapeKind.Trail => new ShapeBuilderTrail
                {
                    SmoothingPolicy = SmoothingPolicy.Fast,
                    Segments = 15,
                    EdgePolicy = EdgePolicy.Vertical,
                    TextureCoordinatePolicy = TextureCoordinatePolicy.Stretched,
                    TexCoordsFactor = MathF.Max(0.05f, spec.RibbonUvFactor),
                },
                VfxParticleShapeKind.VelocityAligned => new ShapeBuilderOrientedQuad
                {
                    ScaleLength = true,
                    LengthFactor = MathF.Max(0.05f, spec.VelocityStretchFactor),
                },
                _ => new ShapeBuilderBillboard(),
            };
        }

        /// <summary>
        /// Builds a random color range around a seed color: RGB runs from 82% to 112% and alpha
        /// from 94% to 100%, with the upper RGB bound capped at 1, or at the seed value when the
        /// seed exceeds 1. For example, seed (0.5, 1, 1.2, 1) gives min (0.41, 0.82, 0.984, 0.94)
        /// and max (0.56, 1, 1.2, 1).
        /// </summary>
        internal static (Color4 Min, Color4 Max) ComputeColorSeedRange(Color4 seed)
        {
            var colorMin = new Color4(
                seed.R * 0.82f,
                seed.G * 0.82f,
                seed.B * 0.82f,
                seed.A * 0.94f);
            var colorMax = new Color4(
                MathF.Min(seed.R * 1.12f, MathF.Max(1f, seed.R)),
                MathF.Min(seed.G * 1.12f, MathF.Max(1f, seed.G)),
                MathF.Min(seed.B * 1.12f, MathF.Max(1f, seed.B)),
                seed.A);
            return (colorMin, colorMax);
        }

        /// <summary>
        /// Decides which position initializer a spec uses, in the same priority order
        /// <see cref="AddPositionInitializer"/> applies them: an explicit emitter shape, then the
        /// orbital/ascending ring motion, then a non-uniform <c>SpawnDistribution</c>, then the
        /// default box.
        /// </summary>
        public static ForgePositionInitializerKind ResolvePositionInitializer(ParticleEmitterSpec spec)
        {
            ArgumentNullException.ThrowIfNull(spec);

            // Any non-point emit shape wins, whatever the motion pattern or distribution.
            if (spec.EmitShape != VfxParticleEmitShape.Point)
            {
                return ForgePositionInitializerKind.Shape;
            }

            if (spec.MotionPattern is ParticleMotionPattern.OrbitalCore or
                ParticleMotionPattern.AscendingSpiral)
            {
                return ForgePositionInitializerKind.Ring;
            }

            if (spec.SpawnDistribution != VfxSpawnDistribution.Uniform)
            {
                return ForgePositionInitializerKind.Distributed;
            }

            return ForgePositionInitializerKind.Box;
        }

        private static void AddPositionInitializer(
            ParticleEmitter emitter,
            ParticleEmitterSpec spec,
            ParticleMotionPlan motion)
        {
            switch (ResolvePositionInitializer(spec))
            {
                case ForgePositionInitializerKind.Shape:
                    emitter.Initializers.Add(new ForgeShapePositionInitializer
                    {
                        Center = spec.SpawnOffset.ToStride(),
                        Shape = spec.EmitShape,
                        Placement = spec.EmitPlacement,
                        Distribution = spec.SpawnDistribution,
                        Radius = MathF.Max(0.001f, spec.EmitRadius),
                        InnerRadius = spec.EmitInnerRadius,
                        ShellThickness = spec.EmitShellThickness,
                        ConeAngleDegrees = spec.EmitConeAngleDegrees,
                        Height = spec.EmitHeight,
                        Axis = spec.EmitAxis.ToStride(),
                        PositionJitter = spec.PositionJitter.ToStride(),
                    });
                    break;

                case ForgePositionInitializerKind.Ring:
                {
                    // The ring radius is the larger of EmitRadius and the X jitter, but at least
                    // 0.15; a radius of 0.5 gets a radius jitter of 0.15 (30%).
                    var ringRadius = MathF.Max(0.15f, MathF.Max(spec.EmitRadius, motion.PositionJitter.X));
                    emitter.Initializers.Add(new ForgeRingPositionInitializer
                    {
                        Center = spec.SpawnOffset.ToStride(),
                        Radius = ringRadius,
                        RadiusJitter = ringRadius * 0.3f,
                        HeightJitter = MathF.Max(0.02f, motion.PositionJitter.Y),
                        SpiralRise = spec.MotionPattern == ParticleMotionPattern.AscendingSpiral ? 0.35f : 0f,
                    });
                    break;
                }

                case ForgePositionInitializerKind.Distributed:
                    emitter.Initializers.Add(new ForgeDistributedPositionInitializer
                    {
                        Center = spec.SpawnOffset.ToStride(),
                        Extents = motion.PositionJitter.ToStride(),
                        Distribution = spec.SpawnDistribution,
                    });
                    break;

                default:
                    // The default box spans spawn offset ± jitter on each axis.
                    emitter.Initializers.Add(new InitialPositionSeed
                    {
                        PositionMin = (spec.SpawnOffset + motion.PositionJitter * -1f).ToStride(),
                        PositionMax = (spec.SpawnOffset + motion.PositionJitter).ToStride(),
                    });
                    break;
            }
        }

        /// <summary>
        /// Returns the input itself when keys are already non-decreasing, otherwise a sorted copy;
        /// OrderBy is stable, so stops with equal keys keep their order. Empty and one-element
        /// lists are returned unchanged.
        /// </summary>
        private static IReadOnlyList<T> EnsureSortedByKey<T>(IReadOnlyList<T> stops, Func<T, float> key)
        {
            for (var i = 1; i < stops.Count; i++)
            {
                if (key(stops[i - 1]) > key(stops[i]))
                {
                    return stops.OrderBy(key).ToArray();
                }
            }

            return stops;
        }

        private static UpdaterColorOverTime BuildColorUpdater(IReadOnlyList<VfxColorStop> stops, VfxCurveEase ease)
        {
            var curve = new ComputeAnimationCurveColor4();
            var sorted = EnsureSortedByKey(stops, s => s.Key);

            // Linear curves, and lists of fewer than two stops, copy the stops directly; the
            // Stride curve interpolates between them linearly. Keys outside 0..1 are clamped and
            // may stack at the ends.
            if (ease == VfxCurveEase.Linear || sorted.Count < 2)
            {
                foreach (var stop in sorted)
                {
                    AddColorKey(curve, Math.Clamp(stop.Key, 0f, 1f), stop.Color);
                }
            }
            else if (ease == VfxCurveEase.Step)
            {
                AddColorKey(curve, Math.Clamp(sorted[0].Key, 0f, 1f), sorted[0].Color);
                for (var i = 1; i < sorted.Count; i++)
                {
                    var key = Math.Clamp(sorted[i].Key, 0f, 1f);
                    // Each boundary gets a key 0.0001 earlier that holds the previous color, so
                    // linear interpolation jumps almost instantly, e.g. red at 0 and blue at 0.5
                    // give keys 0 red, 0.4999 red and 0.5 blue.
                    AddColorKey(curve, MathF.Max(0f, key - 0.0001f), sorted[i - 1].Color);
                    AddColorKey(curve, key, sorted[i].Color);
                }
            }
            else
            {
                // Eased curves are approximated by 17 evenly spaced samples joined by linear
                // segments, because the keys use only linear tangents.
                for (var sample = 0; sample < EasedCurveSamples; sample++)
                {
                    var t = sample / (float)(EasedCurveSamples - 1);
                    AddColorKey(curve, t, SampleColorStops(sorted, t, ease));
                }
            }

            return new UpdaterColorOverTime
            {
                SamplerMain = { Curve = curve },
            };
        }

        /// <summary>
        /// Mirrors BuildColorUpdater for float size keys, with eased samples taken from
        /// VfxMath.SampleCurve.
        /// </summary>
        private static UpdaterSizeOverTime BuildSizeUpdater(IReadOnlyList<VfxFloatKey> stops, VfxCurveEase ease)
        {
            var curve = new ComputeAnimationCurveFloat();
            var sorted = EnsureSortedByKey(stops, s => s.Key);

            if (ease == VfxCurveEase.Linear || sorted.Count < 2)
            {
                foreach (var stop in sorted)
                {
                    AddFloatKey(curve, Math.Clamp(stop.Key, 0f, 1f), stop.Value);
                }
            }
            else if (ease == VfxCurveEase.Step)
            {
                AddFloatKey(curve, Math.Clamp(sorted[0].Key, 0f, 1f), sorted[0].Value);
                for (var i = 1; i < sorted.Count; i++)
                {
                    var key = Math.Clamp(sorted[i].Key, 0f, 1f);
                    // As with color, the 0.0001 pre-key holds the previous size until the
                    // boundary, so the size changes in one step.
                    AddFloatKey(curve, MathF.Max(0f, key - 0.0001f), sorted[i - 1].Value);
                    AddFloatKey(curve, key, sorted[i].Value);
                }
            }
            else
            {
                for (var sample = 0; sample < EasedCurveSamples; sample++)
                {
                    var t = sample / (float)(EasedCurveSamples - 1);
                    AddFloatKey(curve, t, VfxMath.SampleCurve(sorted, t, ease));
                }
            }

            return new UpdaterSizeOverTime
            {
                SamplerMain = { Curve = curve },
            };
        }

        private static void AddColorKey(ComputeAnimationCurveColor4 curve, float key, VfxColor color)
        {
            // Linear tangents make the curve a straight line between keys, which the step and
            // sampled modes above rely on.
            curve.KeyFrames.Add(new AnimationKeyFrame<Color4>
            {
                Key = key,
                Value = color.ToStride(),
                TangentType = AnimationKeyTangentType.Linear,
            });
        }

        private static void AddFloatKey(ComputeAnimationCurveFloat curve, float key, float value)
        {
            curve.KeyFrames.Add(new AnimationKeyFrame<float>
            {
                Key = key,
                Value = value,
                TangentType = AnimationKeyTangentType.Linear,
            });
        }

        /// <summary>
        /// Expects a non-empty list sorted by key. Values of t before the first stop return the
        /// first color, and values past the last stop return the last color.
        /// </summary>
        private static VfxColor SampleColorStops(IReadOnlyList<VfxColorStop> stops, float t, VfxCurveEase ease)
        {
            if (t <= stops[0].Key)
            {
                return stops[0].Color;
            }

            for (var i = 1; i < stops.Count; i++)
            {
                if (t <= stops[i].Key)
                {
                    var range = stops[i].Key - stops[i - 1].Key;
                    // For duplicate keys the span is zero, so local becomes 1 and the later stop's
                    // color is used, avoiding a division by zero.
                    var local = range <= 0f
                        ? 1f
                        : (t - stops[i - 1].Key) / range;
                    // The local position is eased before the lerp, e.g. stops at 0.2 and 0.6 with
                    // t = 0.4 give a local value of 0.5, which the ease then reshapes.
                    return VfxMath.Lerp(
                        stops[i - 1].Color,
                        stops[i].Color,
                        VfxMath.Ease(ease, local));
                }
            }

            return stops[stops.Count - 1].Color;
        }
    }
}
