/*
 * Computes how much of each construction material is returned when a build piece is salvaged at a
 * given fraction.
 */
namespace BrileTec.Simulation.Settlement;

/// <summary>
/// 露营地冲突规则类。
/// </summary>
internal static class SettlementConflictRules
{
    public static IReadOnlyList<(int TemplateId, int Quantity)> ComputeSalvage(
        IReadOnlyList<Shared.GameData.BuildPieceMaterialDefinition> materials,
        float fraction)
    {
        ArgumentNullException.ThrowIfNull(materials);
        // NaN and infinite fractions count as zero, and any other value is clamped to the range 0
        // to 1.
        float normalized = float.IsFinite(fraction) ? Math.Clamp(fraction, 0f, 1f) : 0f;
        if (normalized <= 0f || materials.Count == 0)
            return [];

        var salvage = new List<(int TemplateId, int Quantity)>(materials.Count);
        foreach (Shared.GameData.BuildPieceMaterialDefinition material in materials)
        {
            if (material.ItemTemplateId <= 0 || material.Quantity <= 0)
                continue;

            // Rounds up with a floor of 1 and caps at the original amount. For example, 7 units at
            // 0.3 gives ceil(2.1) = 3, and 5 units at 0.01 still gives 1.
            int quantity = Math.Min(
                material.Quantity,
                Math.Max(
                    1,
                    (int)MathF.Ceiling(material.Quantity * normalized)));
            salvage.Add((material.ItemTemplateId, quantity));
        }
        return salvage;
    }
}
