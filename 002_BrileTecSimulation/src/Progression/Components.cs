/*
 * Per-entity progression and combat data: player level, experience, class and skill points;
 * profession levels kept apart from the combat level; class skill lists; resource amounts with
 * their caps; combo chaining; threat per entity; and raid encounter progress. Only
 * ProfessionProgressComponent and ThreatTable hold logic, and each changes its own private
 * dictionary while exposing it read-only.
 */
using System.Collections.Generic;
using CombatCore;
using CombatCore.Skills;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Components;

namespace BrileTec.Simulation.Progression
{
    /// <summary>
    /// Stores experience, class assignment, and skill point stock for a player.
    /// </summary>
    public sealed class PlayerProgressionComponent
    {
        public int Level { get; set; } = 1;
        public int Experience { get; set; } = 0;
        public string ClassId { get; set; } = string.Empty;
        public int SkillPoints { get; set; } = 0;
    }

    /// <summary>
    /// Stores profession-specific progression state separately from player combat levels.
    /// </summary>
    public sealed class ProfessionProgressComponent
    {
        /// <summary>
        /// Holds only professions that were set explicitly or have gained experience. A profession
        /// with no entry reads as level 1 with 0 experience.
        /// </summary>
        private readonly Dictionary<ProfessionType, ProfessionRuntimeState> _states =
            new Dictionary<ProfessionType, ProfessionRuntimeState>();

        public IReadOnlyDictionary<ProfessionType, ProfessionRuntimeState> States => _states;

        public int GetLevel(ProfessionType profession)
        {
            // None reports level 0 rather than the default of 1.
            if (profession == ProfessionType.None)
                return 0;

            // A missing entry and a stored level of 0 or below both read as level 1.
            return _states.TryGetValue(profession, out ProfessionRuntimeState state) && state.Level > 0
                ? state.Level
                : 1;
        }

        public int GetExperience(ProfessionType profession)
        {
            return _states.TryGetValue(profession, out ProfessionRuntimeState state) ? state.Experience : 0;
        }

        public void SetProgress(ProfessionType profession, int level, int experience)
        {
            if (profession == ProfessionType.None)
                return;

            // Replaces any existing entry. A level of 0 or less becomes 1 and negative experience
            // becomes 0, so stored values stay at level 1 or above and experience 0 or above.
            _states[profession] = new ProfessionRuntimeState
            {
                Level = level <= 0 ? 1 : level,
                Experience = experience < 0 ? 0 : experience,
            };
        }

        public bool AddExperience(ProfessionType profession, int amount)
        {
            if (profession == ProfessionType.None || amount <= 0)
                return false;

            // A profession seen for the first time starts at level 1 with 0 experience before the
            // amount is added.
            ProfessionRuntimeState state = _states.TryGetValue(profession, out ProfessionRuntimeState existing)
                ? existing
                : new ProfessionRuntimeState { Level = 1 };

            state.Experience += amount;
            bool leveledUp = false;
            // Overflow carries across several levels in one call. Example: level 1 with 0
            // experience gains 260. Reaching level 2 costs 100, leaving 160. Reaching level 3
            // costs 150, leaving 10. The loop stops there because level 3 needs 200.
            while (state.Experience >= GetExperienceForNextLevel(state.Level))
            {
                state.Experience -= GetExperienceForNextLevel(state.Level);
                state.Level++;
                leveledUp = true;
            }

            // Writes the state back, which also stores an entry that was just created.
            _states[profession] = state;
            return leveledUp;
        }

        public static int GetExperienceForNextLevel(int level)
        {
            level = level <= 0 ? 1 : level;
            // A linear curve: 100 at level 1, plus 50 for each level above that, so level 3 needs
            // 200. Levels of 0 or less are priced as level 1.
            return 100 + (level - 1) * 50;
        }
    }

    /// <summary>
    /// Defines a combat class and the skill set available to it.
    /// </summary>
    public sealed class SkillTreeDef
    {
        public string ClassId { get; set; } = string.Empty;
        public IReadOnlyList<string> NodeIds { get; set; } = System.Array.Empty<string>();
    }

    /// <summary>
    /// Mutable resource amounts together with their caps.
    /// </summary>
    public sealed class ResourcePoolComponent
    {
        public float Energy { get; set; } = 0f;
        public float MaxEnergy { get; set; }
        public float Mana { get; set; } = 0f;
        public float MaxMana { get; set; }
        public float Stamina { get; set; } = 0f;
        public float MaxStamina { get; set; }
        public float Rage { get; set; } = 0f;
        public float MaxRage { get; set; }
        public const float EnergyBlocksManaSeconds = 1.0f;
        public float ManaBlockSeconds { get; set; } = 0f;
    }

    public sealed class ComboState
    {
        public int ChainCount { get; set; } = 0;
        public string LastActionId { get; set; } = string.Empty;
        public int LastActionTick { get; set; }
    }

    public sealed class ThreatTable
    {
        private readonly Dictionary<int, float> _threatByEntityId = new();
        public IReadOnlyDictionary<int, float> ThreatByEntityId => _threatByEntityId;

        public void AddThreat(int entityId, float threat)
        {
            // For an unknown entity TryGetValue leaves current at 0, so the first hit is stored as
            // given. Negative amounts lower the total.
            _threatByEntityId.TryGetValue(entityId, out float current);
            _threatByEntityId[entityId] = current + threat;
        }

        public int GetHighestThreatTarget()
        {
            // Returns -1 when the table is empty. Only a strictly greater value replaces the pick,
            // so on a tie the entry met first in dictionary enumeration wins.
            int target = -1;
            float highest = float.MinValue;
            foreach (var (key, value) in _threatByEntityId)
            {
                if (value > highest)
                {
                    highest = value;
                    target = key;
                }
            }
            return target;
        }
    }

    public sealed class RaidEncounterState
    {
        public int EncounterId { get; set; }
        public int PhaseIndex { get; set; }
        public int StartTick { get; set; }
        public bool IsCompleted { get; set; }
    }
}
