using Hexa.NET.ImGui;
using System.Numerics;

namespace BrileTec.Shared.UI;

/// <summary>
/// Applies a <see cref="UISkinProfile"/> to the ImGui context.
/// </summary>
public sealed class ImGuiSkinApplicator {
    private readonly UISkinProfile _profile;
    private bool _styleInitialized;
    private float _appliedStyleScale = 1.0f;
    /// <summary>
    /// LastAppliedDpiScale reports this value, which is 1.0 until a different scale is applied.
    /// ResolveFontSize takes its DPI scale as an argument, not from this field.
    /// </summary>
    private float _appliedDpiScale = 1.0f;

    public UISkinProfile Profile => _profile;
    public float LastAppliedDpiScale => _appliedDpiScale;

    public ImGuiSkinApplicator(UISkinProfile profile) {
        _profile = profile;
    }

    /// <summary>
    /// Compute font size accounting for DPI scale.
    /// </summary>
    public float ResolveFontSize(float dpiScale)
        => MathF.Max(10f, _profile.BaseFontSize * _profile.FontScale * dpiScale);
}
