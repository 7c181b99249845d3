using System.Collections.Generic;

namespace BrileTec.Simulation.World
{
    /// <summary>
    /// Admission rule for an arena zone gated behind a quest.
    /// </summary>
    /// <param name="Arena">Zone id of the arena.</param>
    /// <param name="RequiredQuestId">Quest an entrant must hold to be admitted.</param>
    /// <param name="SealedMessage">Refusal text for an entrant without that quest.</param>
    public sealed record ArenaAdmissionRule(int Arena, int RequiredQuestId, string SealedMessage);

    /// <summary>
    /// The registry is static and read-only. An arena without a rule has no quest gate.
    /// </summary>
    public static class ArenaAdmissionCatalog
    {
        /// <summary>Registry rule for <paramref name="arena"/>, or null when none exists.</summary>
        public static ArenaAdmissionRule For(int arena)
        {
            // Linear scan in list order. If two rules share an arena id, the first one wins, and
            // an ungoverned arena gets null.
            foreach (var rule in All)
            {
                if (rule.Arena == arena) return rule;
            }
            return null;
        }

        /// <summary>
        /// Every governed arena. Frostwatch Redoubt (2) admits only entrants sent on the
        /// First Watch expedition.
        /// </summary>
        public static IReadOnlyList<ArenaAdmissionRule> All { get; } = System.Array.AsReadOnly(new[]
        {
            new ArenaAdmissionRule(2, 62,
                "Frostwatch Redoubt admits only those sent on the First Watch expedition.")
        });
    }
}
