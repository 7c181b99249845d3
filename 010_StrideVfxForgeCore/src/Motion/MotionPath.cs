using System;
using System.Collections.Generic;
using System.Numerics;

namespace StrideVfxForge.Core.Motion;

/// <summary>Rigid-body pose plus velocities.</summary>
public readonly record struct MotionBodyState(
   Vector3 Position,
   Quaternion Rotation,
   Vector3 LinearVelocity,
   Vector3 AngularVelocity)
{
   /// <summary>
   /// Body at rest at the given position, with identity rotation and zero linear and angular
   /// velocity.
   /// </summary>
   public static MotionBodyState At(Vector3 position) => new(position, Quaternion.Identity, Vector3.Zero, Vector3.Zero);
}

/// <summary>
/// Position the path should reach at Time; a path's waypoints are an IReadOnlyList, so their order
/// and any duplicate times stay as the caller supplied them.
/// </summary>
public sealed record MotionWaypoint(float Time, Vector3 Position);

/// <summary>
/// Compact path definition. It carries no singleton and no unmanaged memory; callers own it and can freely reuse it across instances or threads.
/// </summary>
public sealed record MotionPathSpec
{
   /// <summary>Primary analytic/hand family.</summary>
   public MotionPathKind Kind { get; init; } = MotionPathKind.Parametric;
   /// <summary>Emitter creation point before the per-instance VFX anchor is applied.</summary>
   public Vector3 Start { get; init; }
   /// <summary>Relative destination/target and the scale of the parametric curve.</summary>
   public Vector3 Offset { get; init; }
   /// <summary>Arc-height control point. Defaults lift the arc relative to start→offset.</summary>
   public Vector3 ControlOffset { get; init; } = new(0, 0.24f, 0);
   /// <summary>Physical launch velocity for ProjectilePhysical.</summary>
   public Vector3 InitialVelocity { get; init; }
   /// <summary>Gravity used by ProjectilePhysical.</summary>
   public Vector3 Gravity { get; init; } = new(0, -9.81f, 0);
   /// <summary>Base 3D angular law applied around Start during flight.</summary>
   public VfxParametricKind Parametric { get; init; } = VfxParametricKind.Lissajous;
   /// <summary>Primary angular axis.</summary>
   public Vector3 Axis { get; init; } = Vector3.UnitY;
   /// <summary>Component angular magnitudes in radians.</summary>
   public Vector3 Amplitude { get; init; } = Vector3.One;
   /// <summary>Base angular frequency in Hz.</summary>
   public float FrequencyHz { get; init; } = 0.6f;
   /// <summary>Secondary angular frequency ratio.</summary>
   public float FrequencyRatio { get; init; } = 2f;
   /// <summary>Angular phase in radians.</summary>
   public float Phase { get; init; }
   /// <summary>Outward residual before forward satisfies the endpoint.</summary>
   public float RadialGrowth { get; init; }
   /// <summary>Upward Cartesian residual before forward satisfies the endpoint.</summary>
   public float AxialRise { get; init; }
   /// <summary>Ease applied to the solved primary angle.</summary>
   public VfxCurveEase Ease { get; init; } = VfxCurveEase.Linear;
   /// <summary>Timed waypoints of the path.</summary>
   public IReadOnlyList<MotionWaypoint> Waypoints { get; init; } = Array.Empty<MotionWaypoint>();
   /// <summary>Short additive/sequential motions.</summary>
   public IReadOnlyList<ParametricMotionSpec> AdditiveMotion { get; init; } = Array.Empty<ParametricMotionSpec>();
   /// <summary>Fades additive motions at local 0 and local 1.</summary>
   public bool FadeAdditiveAtEndpoints { get; init; }
   /// <summary>Start is the creation point and the anchor supplies runtime translation.</summary>
   public bool RelativeToAnchor { get; init; } = true;
   /// <summary>Animate bounce height with a timing contract.</summary>
   public bool TimedBounce { get; init; }
   /// <summary>
   /// Height of the ground plane that bounces are measured against.
   /// </summary>
   public float GroundHeight { get; init; }
   /// <summary>
   /// Fraction of vertical speed kept after each bounce; the default keeps 62%, so a 5 m/s impact
   /// leaves at 3.1 m/s.
   /// </summary>
   public float BounceRestitution { get; init; } = 0.62f;
   /// <summary>
   /// Cap on timed bounces; only meaningful when TimedBounce is set.
   /// </summary>
   public int MaxTimedBounces { get; init; } = 3;
}
