/*
 * Pushes a water disturbance texture, its world window, an on/off flag and a wave origin into
 * every pass of a material, sanitising each input first. Bind is the only writer, and the four
 * keys name the shader parameters it sets.
 */
using System;
using Stride.Core.Mathematics;
using Stride.Graphics;
using Stride.Rendering;

namespace StrideVfxForge.Stride;

/// <summary>
/// Explicit material-pass bridge for water disturbance fields.
/// </summary>
public static class ForgeWaterWaveBindings
{
    public static readonly ObjectParameterKey<Texture> DisturbanceFieldKey = new ObjectParameterKey<Texture>("ForgeWaterWaveModel.DisturbanceField");

    /// <summary>Texture XY occupies world XZ: min.xy and one-over-size.zw.</summary>
    public static readonly ValueParameterKey<Vector4> DisturbanceWindowKey = new ValueParameterKey<Vector4>("ForgeWaterWaveModel.DisturbanceWindow");
    public static readonly ValueParameterKey<float> DisturbanceEnabledKey = new ValueParameterKey<float>("ForgeWaterWaveModel.DisturbanceEnabled");

    /// <summary>
    /// The window counts as valid only with a texture and finite, positive reciprocal sizes; for
    /// example, a 20-unit field starting at (-10,-10) is passed as (-10,-10,0.05,0.05). An invalid
    /// window is replaced by (0,0,1,1) and forces the flag to 0, and a non-finite origin becomes
    /// zero.
    /// </summary>
    public static void Bind(Material material, Texture? field, Vector4 window, bool enabled, Vector2 origin)
    {
        ArgumentNullException.ThrowIfNull(material);
        var validWindow = field is not null &&
            float.IsFinite(window.X) && float.IsFinite(window.Y) && float.IsFinite(window.Z) && float.IsFinite(window.W) &&
            window.Z > 0f && window.W > 0f;
        var origin2 = float.IsFinite(origin.X) && float.IsFinite(origin.Y) ? origin : Vector2.Zero;
        foreach (var pass in material.Passes)
        {
            // A null field leaves in place any texture a pass already holds; only the flag turns
            // it off.
            if (field is not null)
                pass.Parameters.Set(DisturbanceFieldKey, field);
            pass.Parameters.Set(DisturbanceWindowKey, validWindow ? window : new Vector4(0, 0, 1, 1));
            pass.Parameters.Set(DisturbanceEnabledKey, enabled && validWindow ? 1f : 0f);
            pass.Parameters.Set(WaveOriginKey, origin2);
        }
    }

    public static readonly ValueParameterKey<Vector2> WaveOriginKey =
        new ValueParameterKey<Vector2>("ForgeWaterWaveModel.WaveOrigin");
}
