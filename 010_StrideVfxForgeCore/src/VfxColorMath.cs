namespace StrideVfxForge.Core;

/// <summary>HSV conversions and the colour ramps the catalogs author particle stops with.</summary>
public static class VfxColorMath
{
    /// <summary>Hue in degrees 0..360, saturation and value 0..1 (value may exceed 1 for HDR input).</summary>
    public static void RgbToHsv(float r, float g, float b, out float hue, out float saturation, out float value)
    {
        float max = MathF.Max(r, MathF.Max(g, b));
        float min = MathF.Min(r, MathF.Min(g, b));
        float delta = max - min;
        value = max;
        saturation = max <= 0f ? 0f : delta / max;
        if (delta <= 0f)
        {
            hue = 0f;
            return;
        }

        if (max == r) hue = 60f * ((g - b) / delta);
        else if (max == g) hue = 60f * ((b - r) / delta + 2f);
        else hue = 60f * ((r - g) / delta + 4f);
        if (hue < 0f) hue += 360f;
    }

    public static VfxColor HsvToRgb(float hue, float saturation, float value, float alpha = 1f)
    {
        hue = ((hue % 360f) + 360f) % 360f;
        float chroma = value * saturation;
        float x = chroma * (1f - MathF.Abs(hue / 60f % 2f - 1f));
        float m = value - chroma;
        (float r, float g, float b) = (int)(hue / 60f) switch
        {
            0 => (chroma, x, 0f),
            1 => (x, chroma, 0f),
            2 => (0f, chroma, x),
            3 => (0f, x, chroma),
            4 => (x, 0f, chroma),
            _ => (chroma, 0f, x),
        };
        return new VfxColor(r + m, g + m, b + m, alpha);
    }

    /// <summary>
    /// Rotates the hue and scales saturation (clamped to 0..1) and value; alpha is kept.
    /// </summary>
    public static VfxColor Shift(VfxColor color, float hueDegrees, float saturationScale, float valueScale)
    {
        RgbToHsv(color.R, color.G, color.B, out float hue, out float saturation, out float value);
        return HsvToRgb(hue + hueDegrees, Math.Clamp(saturation * saturationScale, 0f, 1f), MathF.Max(0f, value * valueScale), color.A);
    }

    /// <summary>Brightness scaled by <paramref name="valueScale"/>, alpha replaced.</summary>
    public static VfxColor Tone(VfxColor color, float valueScale, float alpha) =>
        new(color.R * valueScale, color.G * valueScale, color.B * valueScale, alpha);

    /// <summary>
    /// Evenly keyed stops from <paramref name="from"/> to <paramref name="to"/>, interpolated in
    /// HSV along the shorter hue arc, alpha linearly.
    /// </summary>
    public static List<VfxColorStop> HsvGradient(VfxColor from, VfxColor to, int steps = 4)
    {
        steps = Math.Max(2, steps);
        RgbToHsv(from.R, from.G, from.B, out float h0, out float s0, out float v0);
        RgbToHsv(to.R, to.G, to.B, out float h1, out float s1, out float v1);
        // A grey end has no hue of its own, so it borrows the other end's hue.
        if (s0 <= 0f) h0 = h1;
        if (s1 <= 0f) h1 = h0;
        float hueDelta = ((h1 - h0 + 540f) % 360f) - 180f;
        var stops = new List<VfxColorStop>(steps);
        for (int i = 0; i < steps; i++)
        {
            float t = i / (float)(steps - 1);
            stops.Add(new VfxColorStop(t, HsvToRgb(
                h0 + hueDelta * t,
                VfxMath.Lerp(s0, s1, t),
                VfxMath.Lerp(v0, v1, t),
                VfxMath.Lerp(from.A, to.A, t))));
        }

        return stops;
    }

    /// <summary>
    /// Black-body style fire ramp: white-hot, yellow, orange, deep red, ember. RGB is scaled by
    /// <paramref name="intensity"/> and alpha falls from <paramref name="alpha"/> to 0.
    /// </summary>
    public static List<VfxColorStop> TemperatureRamp(float intensity = 1f, float alpha = 0.9f, int steps = 4)
    {
        ReadOnlySpan<(float R, float G, float B)> anchors =
        [
            (1f, 0.96f, 0.82f),
            (1f, 0.78f, 0.34f),
            (1f, 0.46f, 0.10f),
            (0.72f, 0.16f, 0.03f),
            (0.22f, 0.04f, 0.01f),
        ];
        steps = Math.Max(2, steps);
        var stops = new List<VfxColorStop>(steps);
        for (int i = 0; i < steps; i++)
        {
            float t = i / (float)(steps - 1);
            float position = t * (anchors.Length - 1);
            int index = Math.Min(anchors.Length - 2, (int)position);
            float local = position - index;
            var a = anchors[index];
            var b = anchors[index + 1];
            stops.Add(new VfxColorStop(t, new VfxColor(
                VfxMath.Lerp(a.R, b.R, local) * intensity,
                VfxMath.Lerp(a.G, b.G, local) * intensity,
                VfxMath.Lerp(a.B, b.B, local) * intensity,
                alpha * (1f - t))));
        }

        return stops;
    }

    /// <summary>
    /// Neighbouring hues: the base colour drifting by up to <paramref name="hueSpreadDegrees"/>,
    /// darkening slightly while alpha falls to 0.
    /// </summary>
    public static List<VfxColorStop> AnalogousRamp(VfxColor baseColor, float hueSpreadDegrees = 18f, int steps = 4)
    {
        steps = Math.Max(2, steps);
        var stops = new List<VfxColorStop>(steps);
        for (int i = 0; i < steps; i++)
        {
            float t = i / (float)(steps - 1);
            var shifted = Shift(baseColor, hueSpreadDegrees * t, 1f, 1f - 0.35f * t);
            stops.Add(new VfxColorStop(t, shifted with { A = baseColor.A * (1f - t) }));
        }

        return stops;
    }
}
