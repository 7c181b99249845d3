/*
 * Handle for one distortion layer whose position, size, strength, age, opacity and visibility the
 * caller updates, and disposing it runs the release action once.
 */
using Stride.Core.Mathematics;

namespace StrideVfxForge.Stride;

public sealed class ForgeDistortionLease : IDisposable
{
    public ForgeDistortionLease(Action release)
    {
        Release = release;
    }

    internal Action Release { get; set; }
    public Vector3 Position { get; set; }
    public float WorldRadius { get; set; } = 2.65f;
    public float Strength { get; set; } = 0.008f;
    public float Age { get; set; }
    public float Opacity { get; set; }
    public bool Visible { get; set; } = true;
    public bool Handled { get; internal set; }

    public void Dispose()
    {
        Release();
        Release = () => { };
    }
}
