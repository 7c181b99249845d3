/*
 * Carries, as immutable values, two step identifiers, two rectangles given by position and size,
 * two fraction thresholds, and optional search and luminance settings for one assertion.
 */
namespace BrileTec.Shared.Testing;

/// <summary>
/// As a record, two instances with equal members compare equal, and every optional member defaults
/// to null so callers can leave it unset.
/// </summary>
public sealed record RuntimeTestLuminanceAssertion(
    string BeforeStepId,
    string AfterStepId,
    float ShadowX,
    float ShadowY,
    float ShadowWidth,
    float ShadowHeight,
    float ControlX,
    float ControlY,
    float ControlWidth,
    float ControlHeight,
    float MinShadowDarkeningFraction,
    float MaxControlChangeFraction,
    float? ShadowSearchRadiusX = null,
    float? ShadowSearchRadiusY = null,
    float? ShadowSearchStep = null,
    bool? SearchForBestSample = null,
    float? MinAbsoluteDarkening = null,
    float? MinBeforeShadowLuminance = null,
    float? MaxAfterShadowLuminance = null);
