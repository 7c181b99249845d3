/*
 * Lists per-arena admission rules, each pairing an arena number with a required quest id and a
 * sealed message; For scans the list in order and returns null when no rule names that arena.
 */
namespace BrileTec.Simulation.World;

public sealed record ArenaAdmissionRule(int Arena, int RequiredQuestId, string SealedMessage);

public static class ArenaAdmissionCatalog
{
    public static IReadOnlyList<ArenaAdmissionRule> All { get; } = Array.AsReadOnly(new[]
    {
        new ArenaAdmissionRule(2, 62,
            "Frostwatch Redoubt admits only those sent on the First Watch expedition."),
    });

    public static ArenaAdmissionRule For(int arena)
    {
        foreach (var rule in All)
            if (rule.Arena == arena) return rule;
        return null;
    }
}
