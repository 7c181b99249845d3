/*
 * Assigns each wave number a fixed modifier and supplies display text for each modifier.
 * GetModifier makes the final wave and every multiple of three below it MiniBoss waves, with fixed
 * picks for waves 5, 7, 8 and 11. GetNextMajorWave scans forward with GetModifier to find the next
 * MiniBoss wave.
 */
namespace BrileTec.Shared.Wave;

public static class WaveDesign
{
    public const int MaxWave = 13;

    public static WaveModifier GetModifier(int waveNumber)
    {
        if (waveNumber == MaxWave)
        {
            return WaveModifier.MiniBoss;
        }

        // This gives waves 3, 6, 9 and 12; zero, negatives and multiples of three above MaxWave
        // are excluded.
        if (waveNumber is > 0 and < MaxWave && waveNumber % 3 == 0)
        {
            return WaveModifier.MiniBoss;
        }

        // Hazard is never returned here; it only has label and effect text.
        return waveNumber switch
        {
            5 => WaveModifier.Swift,
            7 => WaveModifier.Tanky,
            8 => WaveModifier.EliteHeavy,
            11 => WaveModifier.EliteHeavy,
            _ => WaveModifier.None
        };
    }

    public static string GetModifierLabel(WaveModifier modifier)
    {
        return modifier switch
        {
            WaveModifier.None => "Standard",
            WaveModifier.Swift => "Swift",
            WaveModifier.Tanky => "Tanky",
            WaveModifier.EliteHeavy => "Elite Heavy",
            WaveModifier.MiniBoss => "Mini-Boss",
            WaveModifier.Hazard => "Hazard",
            _ => "Unknown"
        };
    }

    public static string GetModifierEffect(WaveModifier modifier)
    {
        return modifier switch
        {
            WaveModifier.None => "Baseline enemy mix.",
            WaveModifier.Swift => "Enemies move faster.",
            WaveModifier.Tanky => "Enemies have more health.",
            WaveModifier.EliteHeavy => "Elite enemies appear more often.",
            WaveModifier.MiniBoss => "Opens with a boss-class enemy.",
            WaveModifier.Hazard => "Hazard wave reserved.",
            _ => "Unknown wave modifier."
        };
    }

    public static int GetNextMajorWave(int currentWave, int finalWave = MaxWave)
    {
        // A finalWave of zero or less falls back to 13. Waves past 13 are never MiniBoss, so a
        // larger limit finds nothing further: currentWave 4 gives 6, 12 gives 13, and 13 gives 0.
        int lastWave = finalWave <= 0 ? MaxWave : finalWave;
        for (int wave = currentWave + 1; wave <= lastWave; wave++)
        {
            if (GetModifier(wave) == WaveModifier.MiniBoss)
            {
                return wave;
            }
        }

        // 0 means no MiniBoss wave remains up to the limit.
        return 0;
    }
}
