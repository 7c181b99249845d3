// Stands in for Stride (Stride.Animations): key-framed curves and the samplers that hold them.
using Stride.Core.Mathematics;

namespace Stride.Animations;

public interface IComputeCurve<T> where T : struct
{
}

public abstract class ComputeAnimationCurve<T> : IComputeCurve<T> where T : struct
{
    public List<AnimationKeyFrame<T>> KeyFrames { get; } = new();
}

public sealed class ComputeAnimationCurveColor4 : ComputeAnimationCurve<Color4>
{
}

public sealed class ComputeAnimationCurveFloat : ComputeAnimationCurve<float>
{
}

public sealed class AnimationKeyFrame<T> where T : struct
{
    public float Key { get; set; }
    public T Value { get; set; }
    public AnimationKeyTangentType TangentType { get; set; }
}

public enum AnimationKeyTangentType
{
    Linear,
}

/// <summary>
/// Only holds the curve; Stride's sampler also evaluates it.
/// </summary>
public sealed class ComputeCurveSampler<T> where T : struct
{
    public IComputeCurve<T>? Curve { get; set; }
}
