namespace StrideVfxForge.Core;

public static partial class AldetoEffectCatalog
{
    /// <summary>The longest the Beam skill normally is.</summary>
    public const float BeamMaxLength = 24f;
    /// <summary>
    /// Also the default value of the beam's length parameter, so changing it changes where a
    /// freshly placed beam ends, not only the blink skill.
    /// </summary>
    public const float BlinkMaxLength = 12f;
}
